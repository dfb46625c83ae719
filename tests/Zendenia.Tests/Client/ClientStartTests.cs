/*
 * Logs in through the real main menu in a process that runs the server and the client together. It
 * supplies LogIn, Enter and Button to the other client tests, which start their scenarios from
 * Enter. LogIn only submits the form, so callers wait for the outcome. The right password ends in
 * a spawned local player; a wrong one leaves no player and shows a refusal on the menu.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Net.Adapters;

namespace Zendenia.Tests.Client
{
    public class ClientStartTests
    {
        /// <summary>Skips the intro with a key and types the name and password into the menu's fields.</summary>
        internal static void LogIn(TestServer server, string name, string password)
        {
            server.Frames(20);
            Keyboard.current.spaceKey.Tap();
            Assert.True(server.RunUntil(() => Object.FindFirstObjectByType<MainMenuUI>() != null, 600), "no main menu");
            server.Frames(2);
            // The name field has the focus and holds the profile's name.
            for (int i = 0; i < 12; i++) { Keyboard.current.backspaceKey.Tap(); server.Frames(1); }
            // The twelve backspaces before this line clear a prefilled name of up to twelve
            // characters before the new name is typed.
            Keyboard.current.Type(name);
            server.Frames(1);
            // Tab moves the focus from the name field to the password field.
            Keyboard.current.tabKey.Tap();
            server.Frames(1);
            Keyboard.current.Type(password);
            server.Frames(1);
            // The connect button is pressed by invoking its click event directly, not by a mouse
            // click.
            Button("ПОДКЛЮЧИТЬСЯ").onClick.Invoke();
        }

        /// <summary>A registered account logged in through the menu, its player in the world.</summary>
        internal static PlayerNet Enter(TestServer server, string name = "Volkov")
        {
            // Every account registered here gets the password secret-pass.
            server.Register(name, "secret-pass");
            LogIn(server, name, "secret-pass");
            // Waits up to 200 frames for both the networked player and the local controller, then
            // ten more frames before returning.
            Assert.True(server.RunUntil(() => NetworkClient.localPlayer != null && PlayerController.Local != null, 200), "the player did not spawn");
            server.Frames(10);
            return NetworkClient.localPlayer.GetComponent<PlayerNet>();
        }

        /// <summary>
        /// First throws when no button shows exactly this label; buttons with no Text child are
        /// skipped by the null-conditional.
        /// </summary>
        internal static Button Button(string label) =>
            Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(b => b.GetComponentInChildren<Text>()?.text == label);

        static bool Shows(string text) =>
            Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.text != null && t.text.Contains(text));

        [Fact]
        public void MenuConnectLogsInAndThePlayerEntersTheWorld()
        {
            using var server = new TestServer(client: true);
            server.Register("Volkov", "secret-pass");
            LogIn(server, "Volkov", "secret-pass");
            Assert.True(server.RunUntil(() => NetworkClient.localPlayer != null, 200), "the player did not spawn");
            Assert.True(server.RunUntil(() => Object.FindFirstObjectByType<GameHud>() != null && ChatUI.Instance != null, 40));
            Assert.Equal("Volkov", NetworkClient.localPlayer.GetComponent<Zendenia.Net.Adapters.PlayerNet>().DisplayName);
        }

        [Fact]
        public void AWrongPasswordShowsTheRefusalOnTheMenu()
        {
            using var server = new TestServer(client: true);
            server.Register("Volkov", "secret-pass");
            LogIn(server, "Volkov", "wrong-pass");
            server.Frames(60);
            Assert.Null(NetworkClient.localPlayer);
            // Shows searches every Text in the scene, so the refusal can sit anywhere on the menu.
            Assert.True(Shows("Неверный ник или пароль."));
        }
    }
}
