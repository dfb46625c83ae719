/*
 * Client tests for the main menu, saved settings, quitting, movement, the camera view and the
 * pause menu, each driving a TestServer with simulated keyboard and mouse input. Shows scans every
 * UI Text for a substring, and other test classes use it through using static. Logged captures
 * console output around an action, so menu actions whose only visible effect is a log line can
 * still be asserted. ProfileReset is declared in a using before the server, so it is disposed
 * after the server and puts the profile defaults back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zendenia.Client.Bootstrap;
using Zendenia.Client.Intro;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Net.Adapters;
using Object = UnityEngine.Object;

namespace Zendenia.Tests.Client
{
    public class MenuAndPlayerTests
    {
        /// <summary>
        /// Matches a substring anywhere in any Text, not only an exact text, and skips Text
        /// components whose text is null.
        /// </summary>
        internal static bool Shows(string text) =>
            Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.text != null && t.text.Contains(text));

        /// <summary>What the client logs while the action runs.</summary>
        internal static string Logged(Action action)
        {
            // The previous writer is kept so the finally block restores it even when the action
            // throws. Without this, later output would keep going into the StringWriter.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>Registers, logs in through the menu and waits for the local player and its controller.</summary>
        /// <summary>
        /// The client keeps its profile in memory when the next test's folder has none: a test
        /// that changes it puts the defaults back when it ends.
        /// </summary>
        internal sealed class ProfileReset : IDisposable
        {
            public void Dispose() => ClientProfile.Reset();
        }

        /// <summary>
        /// Looks the button up by its label and waits two frames, so the panel it opens or closes
        /// is in place before the next assertion.
        /// </summary>
        static void Click(TestServer server, string label)
        {
            ClientStartTests.Button(label).onClick.Invoke();
            server.Frames(2);
        }

        [Fact]
        public void TheMenuOpensTheSiteReplaysTheIntroSavesSettingsAndQuits()
        {
            // A fresh temporary root means the profile file written below is the only one the
            // client can find.
            string root = Directory.CreateTempSubdirectory("zendenia-srv").FullName;
            // A returning player's profile from before the site accounts: it has a link code.
            Directory.CreateDirectory(Path.Combine(root, "Zendenia"));
            File.WriteAllText(Path.Combine(root, "Zendenia", "profile.json"), "{\"PlayerId\":7,\"Token\":\"old-token\",\"Name\":\"Volkov\"}");
            using var profile = new ProfileReset();
            using var server = new TestServer(root: root, client: true);
            server.Frames(20);
            // Space skips the startup intro. The menu can take many frames to appear, which is why
            // the wait allows 600.
            Keyboard.current.spaceKey.Tap();
            Assert.True(server.RunUntil(() => Object.FindFirstObjectByType<MainMenuUI>() != null, 600), "no main menu");
            server.Frames(2);

            // Each site button is checked through the OpenURL line it writes to the console,
            // captured by Logged.
            Assert.Contains("[Application] OpenURL https://game.example/register.html", Logged(() => Click(server, "РЕГИСТРАЦИЯ НА САЙТЕ")));
            Assert.Contains("[Application] OpenURL https://game.example/link.html", Logged(() => Click(server, "ПРИВЯЗАТЬ СТАРЫЙ ПРОФИЛЬ")));
            // Linking the old profile puts that profile's stored token on the system clipboard.
            Assert.Equal("old-token", GUIUtility.systemCopyBuffer);

            // The intro plays again over a hidden menu; a key skips it.
            Click(server, "ПОСМОТРЕТЬ ВСТУПЛЕНИЕ");
            Assert.True(server.RunUntil(() => Object.FindFirstObjectByType<IntroSequence>() != null, 40), "the intro did not start");
            // FindFirstObjectByType skips inactive objects by default, so null means the menu is
            // inactive or destroyed while the intro plays.
            Assert.Null(Object.FindFirstObjectByType<MainMenuUI>());
            server.Frames(20);
            Keyboard.current.spaceKey.Tap();
            Assert.True(server.RunUntil(() => Shows("Вступление завершено. Можно подключаться."), 600), "the menu did not come back");

            // Settings: one step up for sensitivity and shake, two down for the volume.
            Click(server, "НАСТРОЙКИ");
            Assert.True(Shows("ЧУВСТВИТЕЛЬНОСТЬ МЫШИ"));
            // The buttons are picked by their position in the returned array. The assertions below
            // expect index 0 to be sensitivity, 1 volume and 2 camera shake.
            var plus = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Where(b => b.name == "Btn+").ToArray();
            var minus = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Where(b => b.name == "Btn-").ToArray();
            plus[0].onClick.Invoke();
            minus[1].onClick.Invoke();
            minus[1].onClick.Invoke();
            plus[2].onClick.Invoke();
            Click(server, "НАЗАД");
            // Sensitivity is read from GameSettings but volume from AudioListener, so the volume
            // change must already be applied to the audio, not only stored.
            Assert.Equal(1.09f, GameSettings.MouseSensitivity, 3);
            Assert.Equal(0.7f, AudioListener.volume, 3);

            // Saved: a new start reads them back.
            server.Restart();
            Assert.Equal(1.09f, GameSettings.MouseSensitivity, 3);
            Assert.Equal(0.7f, GameSettings.MasterVolume, 3);
            Assert.Equal(0.35f, GameSettings.CameraShake, 3);

            // Quit ends the frame loop: the server gets OnApplicationQuit and saves.
            server.Frames(20);
            Keyboard.current.spaceKey.Tap();
            Assert.True(server.RunUntil(() => Object.FindFirstObjectByType<MainMenuUI>() != null, 600), "no main menu");
            // Quit is clicked before the loop runs, and EngineLoop.Run on its own thread is
            // expected to return because of that request.
            ClientStartTests.Button("ВЫХОД ИЗ ИГРЫ").onClick.Invoke();
            var loop = new Thread(() => EngineLoop.Run(1000f));
            loop.Start();
            bool quit = loop.Join(TimeSpan.FromSeconds(30));
            // If the loop is still running after 30 seconds, a second quit request is issued so
            // the thread can stop before the assertion fails.
            if (!quit) Application.Quit();
            Assert.True(quit, "the game did not quit");
            // A null Runtime shows that the server shut down together with the application.
            Assert.Null(server.Runtime);
        }

        [Fact]
        public void KeysAndMouseWalkRunJumpCrouchLookAndVSwitchesTheSavedView()
        {
            // The V key writes the camera mode into the profile, so the defaults must be restored
            // afterwards.
            using var profile = new ProfileReset();
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server, "Volkov");
            PlayerController pc = PlayerController.Local;
            Vector3 start = me.transform.position;

            // Press holds the key across frames, unlike Tap, which releases it.
            Keyboard.current.wKey.Press();
            server.Frames(20);
            float walk = pc.PlanarSpeed;
            Keyboard.current.leftShiftKey.Press();
            server.Frames(20);
            // Running must be more than 1.5 times the walking speed, and walking must exceed 2, so
            // a zero walking speed cannot pass.
            Assert.True(pc.PlanarSpeed > walk * 1.5f && walk > 2f);
            Keyboard.current.leftShiftKey.Release();
            Keyboard.current.wKey.Release();
            server.Frames(20);
            // Yaw 0 faces +z; the server's transform is the one the client moved.
            Assert.True(me.transform.position.z - start.z > 6f);
            // There must be no sideways drift: x stays equal to two decimals.
            Assert.Equal(start.x, me.transform.position.x, 2);

            Keyboard.current.spaceKey.Tap();
            server.Frames(4);
            // Four frames after the tap the body is above 0.3 and not grounded. RunUntil then
            // waits up to 40 frames for it to land.
            Assert.True(me.transform.position.y > 0.3f && !pc.Grounded);
            Assert.True(server.RunUntil(() => pc.Grounded, 40));

            // Eye height is taken before crouching, and the camera must then drop by more than
            // 0.3.
            float eye = pc.PlayerCamera.transform.position.y;
            Keyboard.current.leftCtrlKey.Press();
            server.Frames(20);
            Assert.True(pc.IsCrouching);
            Assert.True(pc.PlayerCamera.transform.position.y < eye - 0.3f);
            Keyboard.current.leftCtrlKey.Release();
            server.Frames(2);

            // A mouse delta of 200 right and 100 up, applied for one frame, must give a yaw of 22
            // degrees and a pitch of -11. Moving the mouse up therefore lowers the pitch value.
            Mouse.current.delta.Set(new Vector2(200f, 100f));
            server.Frames(1);
            Mouse.current.delta.Set(Vector2.zero);
            server.Frames(1);
            Assert.Equal(22f, me.transform.eulerAngles.y, 1);
            Assert.Equal(-11f, pc.Pitch, 1);

            // V: third person, kept in the profile and on the next login.
            Keyboard.current.vKey.Tap();
            server.Frames(20);
            Assert.True(pc.IsThirdPerson);
            Assert.True(Vector3.Distance(pc.PlayerCamera.transform.position, me.transform.position + Vector3.up * 1.62f) > 2f);
            // The profile file is read before the restart, so the mode must be written to disk as
            // soon as V toggles it.
            Assert.Contains("\"CameraMode\": 1", File.ReadAllText(ClientProfile.FilePath));
            server.Restart();
            // After the restart the login runs again, and the new local controller must start in
            // third person, as read from the profile.
            ClientStartTests.LogIn(server, "Volkov", "secret-pass");
            Assert.True(server.RunUntil(() => PlayerController.Local != null, 200));
            Assert.True(PlayerController.Local.IsThirdPerson);
        }

        [Fact]
        public void EscapePausesResumesSwitchesTheViewOpensSettingsAndDisconnectsToTheMenu()
        {
            using var profile = new ProfileReset();
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server, "Volkov");
            Vector3 start = me.transform.position;

            Keyboard.current.escapeKey.Tap();
            server.Frames(2);
            Assert.True(PauseMenuUI.IsOpen);
            // Opening the pause menu also unlocks the cursor, and closing it locks the cursor
            // again.
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Paused, the keys do not walk.
            Keyboard.current.wKey.Press();
            server.Frames(10);
            Keyboard.current.wKey.Release();
            Assert.Equal(start.z, me.transform.position.z, 2);
            Click(server, "ПРОДОЛЖИТЬ");
            Assert.False(PauseMenuUI.IsOpen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            Keyboard.current.escapeKey.Tap();
            server.Frames(2);
            Click(server, "ПЕРЕКЛЮЧИТЬ ВИД");
            Assert.True(PlayerController.Local.IsThirdPerson);
            Assert.True(Shows("СЕЙЧАС: 3-Е ЛИЦО"));
            // V still toggles the view while the pause menu is open, and the menu's label follows
            // the change.
            Keyboard.current.vKey.Tap();
            server.Frames(2);
            Assert.True(Shows("СЕЙЧАС: 1-Е ЛИЦО"));

            // Escape closes the settings first, then the pause menu.
            Click(server, "НАСТРОЙКИ");
            Assert.True(SettingsPanel.AnyOpen);
            // Escape works in layers: the first press closes only the settings panel and the
            // second closes the pause menu.
            Keyboard.current.escapeKey.Tap();
            server.Frames(2);
            Assert.False(SettingsPanel.AnyOpen);
            Assert.True(PauseMenuUI.IsOpen);
            Keyboard.current.escapeKey.Tap();
            server.Frames(2);
            Assert.False(PauseMenuUI.IsOpen);

            Keyboard.current.escapeKey.Tap();
            server.Frames(2);
            Click(server, "ОТКЛЮЧИТЬСЯ В ГЛАВНОЕ МЕНЮ");
            server.Frames(4);
            // Disconnecting clears Mirror's local player, removes the player from the server's
            // online list and destroys the HUD.
            Assert.Null(NetworkClient.localPlayer);
            Assert.Null(server.Runtime.FindOnline(me.PlayerId));
            Assert.True(Shows("Вы вернулись в главное меню."));
            Assert.Null(Object.FindFirstObjectByType<GameHud>());
        }
    }
}
