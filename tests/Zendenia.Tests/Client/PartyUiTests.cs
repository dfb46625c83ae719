/*
 * Exercises the party panel from the client side. Other players are simulated as RemotePlayer
 * objects that send CmdPartyAction commands, and the local player responds through the PartyUI
 * invite dialog and the H and J keys. Party writes an action code and a target id as two var-ints
 * and waits four frames for the server to apply them. Dialog finds a dialog button by its label
 * text. Click, Press, Look and Shows come from the statically imported HouseAndTradeTests.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zendenia.Client.UI;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using static Zendenia.Tests.Client.HouseAndTradeTests;

namespace Zendenia.Tests.Client
{
    /// <summary>The party panel through the client: the invite dialog's buttons, the roster, H and J, ally markers.</summary>
    public class PartyUiTests
    {
        static void Party(TestServer server, RemotePlayer player, byte op, int target = 0)
        {
            // The op is written before the target, and the target is 0 for actions that have none.
            player.Command("CmdPartyAction", w => { w.WriteVarInt(op); w.WriteVarInt(target); });
            server.Frames(4);
        }

        /// <summary>
        /// Passing false leaves out inactive children, so only buttons currently shown can match.
        /// First throws if no button has the label.
        /// </summary>
        static Button Dialog(string label) =>
            PartyUI.Instance.GetComponentsInChildren<Button>(false).First(b => b.GetComponentInChildren<Text>().text == label);

        [Fact]
        public void TheInviteDialogDeclinesAndAcceptsAndTheLeaderTogglesFireAndHouse()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            RemotePlayer bob = server.Enter("Bob"), cara = server.Enter("Cara");
            int bobId = bob.Player.PlayerId;
            // A direct handle on the server's party state lets the test check invites and friendly
            // fire without going through the UI.
            var parties = server.Runtime.Parties.Party;

            Party(server, cara, PartyAction.Create);
            Party(server, cara, PartyAction.Invite, me.PlayerId);
            Assert.True(PartyUI.HasPendingInvite, "no invite dialog");
            Assert.True(Shows($"#{cara.Player.PlayerId} Cara приглашает вас в отряд."));
            Click(server, Dialog("ОТКЛОНИТЬ"));
            Assert.False(PartyUI.HasPendingInvite);
            // Declining clears the invite on the server as well as closing the dialog.
            Assert.False(parties.TryGetInvite(me.PlayerId, out _));
            Assert.True(server.RunUntil(() => Shows("отклонено"), 10));

            Party(server, bob, PartyAction.Create);
            Party(server, bob, PartyAction.Invite, me.PlayerId);
            Click(server, Dialog("ПРИНЯТЬ"));
            Assert.False(PartyUI.HasPendingInvite);
            // The roster marks the leader with a leading asterisk and indents the other members
            // with two spaces.
            Assert.True(server.RunUntil(() => Shows($"* #{bobId} Bob") && Shows($"  #{me.PlayerId} Volkov"), 10), "no roster");

            // Led by the player now: H turns friendly fire on, J opens the house to the party.
            Party(server, bob, PartyAction.Promote, me.PlayerId);
            Assert.True(Shows("ОТРЯД · ВЫ ЛИДЕР"));
            Press(server, Keyboard.current.hKey);
            // H with the local player as leader turns on friendly fire between the two party
            // members on the server.
            Assert.True(parties.IsFriendlyFireEnabled(me.PlayerId, bobId));
            Assert.True(Shows("FF: ВКЛ"));
            Press(server, Keyboard.current.jKey);
            Assert.True(Shows("ДОМ: ОТКРЫТ"));

            // Bob in sight a few metres ahead carries a marker.
            Vector3 at = me.transform.position;
            // The ally is placed 4 units along x, so the distance on the marker reads 4.
            Server.HouseTests.Tp(server, bob, at.x + 4f, at.z);
            Look(server, bob.Player.transform.position + Vector3.up);
            Assert.True(server.RunUntil(() => Shows($"#{bobId} Bob  100 HP  4 м"), 20), "no ally marker");
        }
    }
}
