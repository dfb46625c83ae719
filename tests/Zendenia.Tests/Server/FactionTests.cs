/*
 * Exercises faction camps on a running test server. It covers NPC patrol movement, raider kills
 * with a carbine, loot, respawns and skirmishes, then joining a side, the leader's talk, donate,
 * heal and compass actions, leaving, and FactionService's daily donation cap. Each scenario
 * registers and connects a player and moves them with console teleports. It steps server frames
 * between commands and then reads the messages that arrived. ArmWithCarbine and ShootDead are
 * shared with AiTests: the first binds the carbine to quick slot 0, which ShootDead's reload and
 * attack commands use, so it must be called first.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Zendenia.Core.Combat;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net.Messages;
using Zendenia.Server.Gameplay;

namespace Zendenia.Tests.Server
{
    /// <summary>
    /// Client messages go over the player's connection as PlayerNet's Send* methods send them;
    /// chat and combat through PlayerNet's commands.
    /// </summary>
    public class FactionTests
    {
        [Fact]
        public void CampNpcsPatrolFightDieDropLootRespawnAndSkirmish()
        {
            using var server = new TestServer();
            server.Register("Volkov", "secret-pass");
            var me = server.Connect("Volkov", "secret-pass");
            int id = me.Player.PlayerId;
            var factions = server.Runtime.Factions;
            // Two frames deliver the join-time state: two camp states, reputation and an NPC
            // snapshot.
            server.Frames(2);
            Assert.Equal(2, me.All<CampStateMessage>().Count());
            Assert.True(me.Has<RepStateMessage>() && me.Has<NpcSnapshotMessage>());

            // Expedition NPCs walk their road route: their deltas move.
            var walker = factions.Npcs.First(n => n.expedition);
            // Forty frames are expected to carry an expedition NPC more than a metre between its
            // first and last delta.
            server.Frames(40);
            var first = me.All<NpcDeltaMessage>().First(d => d.NpcId == walker.npcId).Position;
            var last = me.All<NpcDeltaMessage>().Last(d => d.NpcId == walker.npcId).Position;
            Assert.True(Vector3.Distance(first, last) > 1f);

            // Two bandit raiders shot dead with a carbine: death events, reputation with the
            // Order, loot on the ground.
            ArmWithCarbine(server, me);
            // Kept as a list, so the same two raiders are checked again after they respawn.
            var raiders = factions.Npcs.Where(n => n.factionId == (byte)FactionId.Bandits && n.role == FactionNpcRole.Raider && !n.expedition).Take(2).ToList();
            // World item count before the kills; dropped loot must raise it.
            int items = server.Runtime.Items.WorldItemCount;
            foreach (var raider in raiders) ShootDead(server, me, raider);
            Assert.Equal(2, me.All<NpcEventMessage>().Count(e => e.Kind == NpcEventKind.Death && e.TargetId == id));
            Assert.Contains(me.All<NotificationMessage>(), n => n.Text == "Боец фракции выведен из строя.");
            // The two kills together bring Order reputation to 6.
            Assert.Equal(6, me.Last<RepStateMessage>().RepOrder);
            Assert.True(server.Runtime.Items.WorldItemCount > items && me.Has<WorldItemEventMessage>());

            // Away from the camp, the raiders come back after their respawn time; a patrol that
            // comes by a camp starts a skirmish, which ends after 20-40 s.
            server.Console($"tp {id} 0 0.2 17");
            // Teleporting away from the camp lets the raiders respawn. 200 frames at the step
            // given as the second argument must cover the respawn time and a skirmish's start and
            // end.
            server.Frames(200, 1f);
            // Each respawned raider is idle with 100 hp.
            Assert.All(raiders, r => Assert.True(r.state == FactionNpcState.Idle && r.hp == 100));
            Assert.Equal(2, me.All<NpcEventMessage>().Count(e => e.Kind == NpcEventKind.Respawn && raiders.Any(r => r.npcId == e.NpcId)));
            Assert.Contains(me.All<NpcEventMessage>(), e => e.Kind == NpcEventKind.SkirmishStart);
            Assert.Contains(me.All<NpcEventMessage>(), e => e.Kind == NpcEventKind.SkirmishEnd);
            Assert.Contains(me.All<CampStateMessage>(), c => c.AlertLevel == 1);

            // Cleared, so the reset's chat line and new snapshot are told apart from earlier ones.
            me.Inbox.Clear();
            Assert.Contains("сброшены", server.Console("npc_reset"));
            server.Frames(3);
            Assert.Contains(me.All<ChatMessage>(), c => c.Text.Contains("NPC лагерей сброшены"));
            Assert.True(me.Has<NpcSnapshotMessage>());
        }

        [Fact]
        public void JoinTalkDonateHealBuyCompassLeaveAndReputation()
        {
            using var server = new TestServer();
            server.Register("Volkov", "secret-pass");
            var me = server.Connect("Volkov", "secret-pass");
            int id = me.Player.PlayerId;
            PlayerRecord record = server.Runtime.Players.Get(id);
            var leader = server.Runtime.Factions.Npcs.First(n => n.factionId == (byte)FactionId.Order && n.role == FactionNpcRole.Leader);
            // Placed beside the leader, so the interact messages below are within reach.
            server.Console($"tp {id} {leader.post.X + 1.5f} 0.2 {leader.post.Z}");
            // A side change is taken once 10 s of server time have passed.
            server.Frames(220);

            me.Client.Send(new JoinFactionMessage { FactionId = (byte)FactionId.Order });
            server.Frames(3);
            // Joining the Order sets its reputation to 100 and the Bandits' to -100.
            Assert.Equal(100, me.Last<RepStateMessage>().RepOrder);
            Assert.Equal(-100, me.Last<RepStateMessage>().RepBandits);

            me.Client.Send(new NpcInteractMessage { NpcId = leader.npcId, Action = NpcInteractAction.Talk });
            server.Frames(3);
            Assert.Contains("«свой»", me.Last<NotificationMessage>().Text);
            Assert.Equal(leader.npcId, me.Last<NpcSayMessage>().NpcId);

            // Two units a donation for 2 reputation, up to 20 a day.
            server.Console($"give {id} canned 30");
            // Eleven donations, 25 frames apart. Each takes two cans for 2 reputation, so ten
            // reach the 20-a-day cap (100 to 120, 30 cans to 10), and the eleventh is refused with
            // a limit notice.
            for (int i = 0; i < 11; i++)
            {
                me.Client.Send(new NpcInteractMessage { NpcId = leader.npcId, Action = NpcInteractAction.Donate });
                server.Frames(25);
            }
            Assert.Equal(120, record.RepOrder);
            Assert.Equal(10, record.Inventory.CountOf("canned"));
            Assert.Contains("лимит", me.Last<NotificationMessage>().Text);

            // The leader's panel asks for the camp's medic.
            record.Body.Hp = 40f;
            // The medic restores 25 hp here: 40 to 65.
            me.Client.Send(new NpcInteractMessage { NpcId = leader.npcId, Action = NpcInteractAction.Heal });
            server.Frames(3);
            Assert.Equal(65f, record.Body.Hp);

            // The compass needs 300 reputation and 150 talons.
            Assert.Contains("= 300", server.Console($"set_rep {id} order 300"));
            // 150 of these 200 talons pay for the compass, leaving 50.
            record.Currency = 200;
            me.Client.Send(new NpcInteractMessage { NpcId = leader.npcId, Action = NpcInteractAction.BuyCompass });
            server.Frames(3);
            Assert.Equal(1, record.Inventory.CountOf("compass"));
            Assert.Equal(50, record.Currency);

            // Leaving waits 24 h after joining, unless a moderator resets the wait.
            me.Command("CmdChat", w => w.WriteString("/leave"));
            server.Frames(3);
            Assert.Contains("заблокирована", me.Last<ChatMessage>().Text);
            // The console resets the join time, so the 24 h wait no longer blocks leaving.
            server.Console($"fac_time {id}");
            // The second /leave succeeds, and /rep then reports Order reputation back at 0,
            // neutral.
            me.Command("CmdChat", w => w.WriteString("/leave"));
            me.Command("CmdChat", w => w.WriteString("/rep"));
            server.Frames(3);
            Assert.Equal(0, record.RepOrder);
            Assert.Contains("Орден Сбежавших: 0 (нейтрал)", me.Last<ChatMessage>().Text);
        }

        [Fact]
        public void DonationReputationIsCappedPerGameDayAcrossBothFactions()
        {
            // The last argument is the game day. Nine Order donations of 2 on day 3 give 18. The
            // cap of 20 is shared by both factions, so a Bandits donation of 1 gets 1, one of 2
            // gets only the remaining 1, and a further Order one gets 0. Day 4 starts a new
            // allowance.
            var player = new PlayerRecord();
            for (int i = 0; i < 9; i++) FactionService.AwardDonation(player, FactionId.Order, 2, 3);
            Assert.Equal(1, FactionService.AwardDonation(player, FactionId.Bandits, 1, 3));
            Assert.Equal(1, FactionService.AwardDonation(player, FactionId.Bandits, 2, 3));
            Assert.Equal(0, FactionService.AwardDonation(player, FactionId.Order, 2, 3));
            Assert.Equal(2, FactionService.AwardDonation(player, FactionId.Order, 2, 4));
            // Final totals: 18 + 2 with the Order, 1 + 1 with the Bandits, and 2 donated on the
            // new day.
            Assert.Equal((20, 2, 2), (player.RepOrder, player.RepBandits, player.DonateRepToday));
        }

        internal static void ArmWithCarbine(TestServer server, RemotePlayer me)
        {
            // Thirty rifle rounds go with the carbine.
            server.Console($"give {me.Player.PlayerId} carbine 1");
            server.Console($"give {me.Player.PlayerId} ammo_rifle 30");
            var inventory = server.Runtime.Players.Get(me.Player.PlayerId).Inventory;
            // Finds the inventory slot the carbine landed in.
            int slot = Enumerable.Range(0, inventory.Slots.Count).First(i => inventory.Slots[i].ItemId == "carbine");
            // Binds that slot to quick slot 0, the index ShootDead's reload and attack commands
            // pass.
            me.Command("CmdQuickSlot", w => { w.WriteVarInt(slot); w.WriteVarInt(0); });
        }

        /// <summary>Reloads, stands 14 m from the NPC's post and fires the carbine at its chest until it is down.</summary>
        internal static void ShootDead(TestServer server, RemotePlayer me, ServerFactionNpcSystem.FactionNpcRecord npc)
        {
            // 80 frames let the reload finish before the first shot.
            me.Command("CmdReload", w => w.WriteVarInt(0));
            server.Frames(80);
            // Stands 14 m along +Z from the NPC's post.
            server.Console($"tp {me.Player.PlayerId} {npc.post.X} 0.2 {npc.post.Z + 14f}");
            server.Frames(3);
            // At most 16 shots, seven frames apart; the loop ends early once the NPC is down.
            for (int shot = 0; shot < 16 && npc.state != FactionNpcState.Down; shot++)
            {
                // Aims from 1.62 m above the player's position.
                Vector3 eye = me.Player.transform.position + new Vector3(0f, 1.62f, 0f);
                float dx = npc.pos.X - eye.x, dz = npc.pos.Z - eye.z;
                // Yaw runs from +Z toward +X, hence Atan2(dx, dz). The aim uses the NPC's current
                // position, which can differ from its post.
                float yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                // Pitch looks down from the eye to 1.2 m up the NPC. With the feet at 0 and the
                // NPC 14 m off, that is atan2(0.42, 14), about 1.7 degrees.
                float pitch = Mathf.Atan2(eye.y - 1.2f, Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Rad2Deg;
                me.Command("CmdAttack", w => { w.WriteVarInt(0); w.WriteFloat(yaw); w.WriteFloat(pitch); });
                server.Frames(7);
            }
            Assert.Equal(FactionNpcState.Down, npc.state);
        }
    }
}
