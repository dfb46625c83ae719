/*
 * Drives squads (parties) on a test server through the party command and the party chat commands,
 * checking chat replies, the state and invite messages each player receives, and the party
 * service's own records. Await, Say, ClaimShack, Tp and Cmd are not defined here and resolve
 * through the static import of HouseTests. The first three tests connect players and send party
 * commands through Party, which waits for the chat reply. The last test drives PartyService
 * directly with plain integer ids and no server.
 */
using System;
using System.Linq;
using Mirror;
using Xunit;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net.Messages;
using static Zendenia.Tests.Server.HouseTests;

namespace Zendenia.Tests.Server
{
    /// <summary>Squads through player connections: PlayerNet's party command and the /party and /p chat commands.</summary>
    public class PartyTests
    {
        /// <summary>
        /// Packs a party command as two var-ints, the action code and then the target player id; a
        /// target of 0 is sent when an action needs no one.
        /// </summary>
        static Action<NetworkWriter> Op(byte op, int target = 0) => w => { w.WriteVarInt(op); w.WriteVarInt(target); };

        /// <summary>
        /// Sends one party action and blocks on Await until a ChatMessage arrives, returning its
        /// text; a null target becomes id 0.
        /// </summary>
        static string Party(TestServer server, RemotePlayer player, byte op, RemotePlayer target = null)
            => Await<ChatMessage>(server, player, () => player.Command("CmdPartyAction", Op(op, target?.Player.PlayerId ?? 0)), m => m.Text);

        static int Id(RemotePlayer player) => player.Player.PlayerId;

        [Fact]
        public void InvitesAreAcceptedDeclinedOrExpireAndPartyChatReachesMembersOnly()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna"), bob = server.Enter("Bob"), cara = server.Enter("Cara");

            Assert.Contains("Отряд создан", Party(server, anna, PartyAction.Create));
            Assert.True(anna.Last<PartyStateMessage>().InParty);
            Assert.Contains("Приглашение отправлено", Say(server, anna, $"/party invite {Id(bob)}"));
            PartyInviteMessage invite = bob.Last<PartyInviteMessage>();
            Assert.Equal(Id(anna), invite.FromId);
            // The invite lives 30 s, so right after sending, the remaining time must sit just
            // below or at 30.
            Assert.InRange(invite.ExpiresIn, 29f, 30f);
            Assert.Contains("Вы вступили", Party(server, bob, PartyAction.Accept));
            // Accepting withdraws the invite on the client, marked by a message whose Clear flag
            // is set.
            Assert.True(bob.Last<PartyInviteMessage>().Clear);
            foreach (RemotePlayer member in new[] { anna, bob })
                Assert.Equal(new[] { Id(anna), Id(bob) }, member.Last<PartyStateMessage>().Members.Select(m => m.PlayerId));

            Party(server, anna, PartyAction.Invite, cara);
            Assert.Contains("отклонено", Say(server, cara, "/party decline"));
            Assert.True(cara.Last<PartyInviteMessage>().Clear);

            // The second invite's 30 s are set as gone; the next tick withdraws it.
            Party(server, anna, PartyAction.Invite, cara);
            Assert.False(cara.Last<PartyInviteMessage>().Clear);
            Assert.True(server.Runtime.Parties.Party.TryGetInvite(Id(cara), out PartyInvite pending));
            // Moving the expiry 31 s back puts it 1 s in the past, so the server's next tick
            // treats the invite as timed out.
            pending.ExpiresAtUnix -= 31;
            // Two frames give the server room to run the tick that withdraws the invite.
            server.Frames(2);
            Assert.True(cara.Last<PartyInviteMessage>().Clear);
            Assert.Contains(cara.All<ChatMessage>(), m => m.Text.Contains("истекло"));
            // Once expired, the invite is gone from the service, so a later accept finds nothing
            // to accept.
            Assert.Contains("Нет действующего приглашения", Party(server, cara, PartyAction.Accept));

            Say(server, anna, "/p сбор у колодца");
            Assert.Contains(bob.All<ChatMessage>(), m => m.Channel == ChatChannel.Party && m.Text == "сбор у колодца" && m.Sender == "Anna");
            // The third player, never a member, must receive no message on the Party channel.
            Assert.DoesNotContain(cara.All<ChatMessage>(), m => m.Channel == ChatChannel.Party);
        }

        [Fact]
        public void LeaderDecidesFriendlyFireKickPromoteAndDisband()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna"), bob = server.Enter("Bob"), cara = server.Enter("Cara");
            Party(server, anna, PartyAction.Create);
            foreach (RemotePlayer joiner in new[] { bob, cara })
            {
                Party(server, anna, PartyAction.Invite, joiner);
                Party(server, joiner, PartyAction.Accept);
            }

            // A plain member's toggle is refused, and the service still reports friendly fire off
            // between two members.
            Assert.Contains("только лидер", Party(server, bob, PartyAction.ToggleFriendlyFire));
            Assert.False(server.Runtime.Parties.Party.IsFriendlyFireEnabled(Id(bob), Id(cara)));
            Assert.Contains("включён", Party(server, anna, PartyAction.ToggleFriendlyFire));
            Assert.True(bob.Last<PartyStateMessage>().FriendlyFire);
            Assert.True(server.Runtime.Parties.Party.IsFriendlyFireEnabled(Id(bob), Id(cara)));

            Assert.Contains("только лидер", Party(server, bob, PartyAction.Kick, cara));
            Assert.Contains("Лидерство передано", Party(server, anna, PartyAction.Promote, bob));
            Assert.Equal(Id(bob), cara.Last<PartyStateMessage>().LeaderId);
            // After promotion, the new leader may kick the former leader, who then receives a
            // state with InParty false.
            Assert.Contains("исключён", Party(server, bob, PartyAction.Kick, anna));
            Assert.False(anna.Last<PartyStateMessage>().InParty);

            Assert.Contains("покинули", Say(server, cara, "/party leave"));
            Assert.False(cara.Last<PartyStateMessage>().InParty);
            // After the third player leaves, the roster holds only the leader.
            Assert.Single(bob.Last<PartyStateMessage>().Members);
            Assert.Contains("распущен", Party(server, bob, PartyAction.Disband));
            Assert.False(bob.Last<PartyStateMessage>().InParty);
            // Disbanding removes the record, so a lookup of the former leader's party returns
            // null.
            Assert.Null(server.Runtime.Parties.Party.GetPartyOf(Id(bob)));
        }

        [Fact]
        public void AlliesHousesOpenToMembersWhenTheOwnerShares()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna"), bob = server.Enter("Bob");
            HouseRecord house = ClaimShack(server, anna);
            Party(server, anna, PartyAction.Create);
            Party(server, anna, PartyAction.Invite, bob);
            Party(server, bob, PartyAction.Accept);
            // Puts the member at fixed coordinates before the door attempts are made.
            Tp(server, bob, 58.4f, -1.5f);
            // Door command payload: the house id and true for the door's target state.
            Action<NetworkWriter> open = w => { w.WriteVarInt(house.Id); w.WriteBool(true); };

            // Before the owner shares, party membership alone does not open the owner's door.
            Assert.Contains("заперта", Cmd(server, bob, "CmdToggleDoor", open));
            Assert.Contains("Доступ отряда к вашим домам включён", Party(server, anna, PartyAction.ToggleHouseShare));
            // The member's roster marks the owner's entry with HouseShared.
            Assert.True(bob.Last<PartyStateMessage>().Members.Single(m => m.PlayerId == Id(anna)).HouseShared);
            Assert.Contains("Дверь открыта", Cmd(server, bob, "CmdToggleDoor", open));

            Party(server, anna, PartyAction.Leave);
            // Leaving the party ends the shared access, so the door is refused again.
            Assert.Contains("заперта", Cmd(server, bob, "CmdToggleDoor", open));
        }

        [Fact]
        public void SquadsHoldFourAndOnlyTheLeaderLeadsUntilLeadershipPassesOn()
        {
            // The service is driven on its own here, with integer ids and display names and no
            // server.
            var party = new PartyService();
            Assert.True(party.TryCreate(1, "A", out _, out _));
            foreach (int id in new[] { 2, 3 })
            {
                Assert.True(party.TryInvite(1, "A", id, "p" + id, out _, out _));
                Assert.True(party.TryAccept(id, "p" + id, out _, out _));
            }
            // A member who is not the leader can still invite, which fills the fourth place.
            Assert.True(party.TryInvite(2, "p2", 4, "p4", out _, out _));
            Assert.True(party.TryInvite(1, "A", 5, "p5", out _, out _));
            Assert.True(party.TryAccept(4, "p4", out PartyRecord squad, out _));
            // Four members make the squad full, so an invite sent earlier fails when accepted.
            Assert.False(party.TryAccept(5, "p5", out _, out string full));
            Assert.Contains("полон", full);
            Assert.False(party.TryInvite(1, "A", 6, "p6", out _, out _));
            // A player already in a squad cannot create another.
            Assert.False(party.TryCreate(2, "p2", out _, out _));

            // Kick, promote, disband and the friendly-fire toggle are each refused for a
            // non-leader.
            Assert.False(party.TryKick(2, 3, out _, out _));
            Assert.False(party.TryPromote(2, 3, out _, out _));
            Assert.False(party.TryDisband(2, out _, out _));
            Assert.False(party.ToggleFriendlyFire(2, out _, out _));
            Assert.True(party.AreAllied(3, 4));

            // The leader leaving hands the squad to the earliest member left.
            Assert.True(party.TryLeave(1, out PartyRecord remaining, out _));
            Assert.Equal(2, remaining.LeaderId);
            Assert.True(party.TryKick(2, 3, out _, out _));
            // The record returned by the accept is still read after later changes and shows the
            // current roster.
            Assert.Equal(new[] { 2, 4 }, PartyService.MemberIds(squad));
            Assert.True(party.TryLeave(2, out _, out _) && party.TryLeave(4, out _, out _));
            Assert.Null(party.GetPartyOf(4));
            // After the last members leave, the squad is gone and the two players no longer count
            // as allied.
            Assert.False(party.AreAllied(2, 4));
        }
    }
}
