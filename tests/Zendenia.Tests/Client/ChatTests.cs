/*
 * Tests chat end to end in one process that runs both server and client. Lines typed on the
 * simulated keyboard must reach a second connected player as ChatMessage values and come back to
 * the local chat coloured by channel. Type and ChatLine are internal so other client tests can
 * reuse them; ChatLine returns null when no "Line_" text matches. The steps run in order because
 * party chat needs the invite that Sokol accepted just before.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zendenia.Client.UI;
using Zendenia.Net.Messages;
using static Zendenia.Tests.Client.MenuAndPlayerTests;
using Object = UnityEngine.Object;

namespace Zendenia.Tests.Client
{
    public class ChatTests
    {
        /// <summary>Enter opens the line, the text is typed, Enter sends it.</summary>
        internal static void Type(TestServer server, string line)
        {
            // Each input is followed by frames so the client handles it before the next one; the
            // last four give the sent line time to reach the server and come back.
            Keyboard.current.enterKey.Tap();
            server.Frames(1);
            Keyboard.current.Type(line);
            server.Frames(1);
            Keyboard.current.enterKey.Tap();
            server.Frames(4);
        }

        /// <summary>The chat's newest line holding the text.</summary>
        internal static Text ChatLine(string text) =>
            Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Where(t => t.name.StartsWith("Line_") && t.text.Contains(text))
                .OrderBy(t => t.name).LastOrDefault();

        [Fact]
        public void TypedLinesAndCommandsReachTheServerAndComeBackInTheirChannelColours()
        {
            using var server = new TestServer(client: true);
            ClientStartTests.Enter(server, "Volkov");
            server.Register("Sokol", "secret-pass");
            RemotePlayer sokol = server.Connect("Sokol", "secret-pass");

            Type(server, "всем привет");
            // Sokol gets the line on the world channel under the local name, and the local chat
            // shows it in the ordinary ink colour.
            Assert.Contains(sokol.All<ChatMessage>(), m => m.Channel == ChatChannel.World && m.Sender == "Volkov" && m.Text == "всем привет");
            Assert.Equal(UiFactory.Ink, ChatLine("Volkov: всем привет").color);
            // Sending closes the chat again, so the next Enter opens it afresh.
            Assert.False(ChatUI.Instance.IsOpen);

            // A command answers in the system colour and is not broadcast.
            Type(server, "/help");
            Assert.DoesNotContain(sokol.All<ChatMessage>(), m => m.Text.Contains("/help"));
            Assert.Equal(new Color(0.86f, 0.66f, 0.28f), ChatLine("Тальвен: ").color);

            // Party chat is green, a staff announcement red.
            Type(server, $"/party invite {sokol.Player.PlayerId}");
            // Sokol accepts the invite by a raw command; the frames let the party form before the
            // party line goes out.
            sokol.Command("CmdPartyAction", w => { w.WriteVarInt(PartyAction.Accept); w.WriteVarInt(0); });
            server.Frames(4);
            Type(server, "/p сбор у колодца");
            Assert.Equal(new Color(0.60f, 0.80f, 0.60f), ChatLine("Volkov: сбор у колодца").color);
            Type(server, "/announce сбор у ворот");
            Assert.Equal(new Color(0.85f, 0.45f, 0.40f), ChatLine("сбор у ворот").color);
        }
    }
}
