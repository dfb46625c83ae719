/*
 * Runs gameplay systems end to end. Each test but the last starts a TestServer, enters registered
 * players on their own in-process connections, moves them with the console's tp command and runs
 * frames. It then checks the messages in each player's inbox against server state or the files
 * saved in DataDir. Chat and Teleport wrap the slash-command and console paths, and Units totals a
 * player's inventory. The last test calls ControlPointRules directly with no server, pinning the
 * capture arithmetic that the first test depends on.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Messages;

namespace Zendenia.Tests.Server
{
    /// <summary>Control points, gates, radio, trauma, caches and the atmosphere, through the server and its players.</summary>
    public class WorldSystemsTests
    {
        [Fact]
        public void StandingInTheRingCapturesThePointItsGatesAndTheTaxBonus()
        {
            using var server = new TestServer();
            var order = server.Enter("Volkov");
            Chat(order, "/join order");
            ControlPointRecord point = server.Runtime.ControlPoints.Get(1);
            // Three units from the centre on Z keeps the player inside the point's ring, at the
            // height Teleport always gives, 0.
            Teleport(server, order, point.center.X, point.center.Z + 3f);
            server.Frames(2);

            // The point's gate stays shut to a faction member while the Oversight holds it.
            order.Client.Send(new GateInteractMessage { GateId = 1002 });
            server.Frames(2);
            Assert.False(server.Runtime.Gates.IsOpen(1002));

            // Frames here are one second each, and up to 200 are run until some message reports
            // faction 1 as owner of point 1.
            Assert.True(server.RunUntil(() => order.All<ControlPointMessage>().Any(m => m.CpId == 1 && m.OwnerFactionId == 1), 200, 1f));
            var progress = order.All<ControlPointMessage>().Where(m => m.CpId == 1 && m.CaptureFactionId == 1).ToList();
            // A lone attacker is expected to add one progress per report, so 179 reports (1
            // through 179) come before the one that flips ownership. That fits the 180 implied by
            // the last test: 60 ticks at the capped speed of three.
            Assert.Equal(179, progress.Count);
            Assert.Equal(179, progress.Max(m => m.CaptureProgress));
            Assert.Contains(order.All<GateStateMessage>(), m => m.GateId == 1002 && m.OwnerFactionId == 1);
            // The ownership change must already be written to control_points.jsonl, not only
            // broadcast.
            Assert.Contains("\"ownerFactionId\":1", File.ReadAllText(Path.Combine(server.DataDir, "control_points.jsonl")));
            // Near the centre of the point their faction now holds, the capturing player's tax
            // multiplier is expected to be 0.75.
            Assert.Equal(0.75f, OwnershipService.TerritoryTaxMultiplier(order.Player.PlayerId, point.center));

            // The same gate request that was refused before the capture now has to open the gate.
            // The /cp chat command is queried in the same frames.
            order.Client.Send(new GateInteractMessage { GateId = 1002 });
            Chat(order, "/cp");
            server.Frames(3);
            Assert.True(server.Runtime.Gates.IsOpen(1002));
            // The /cp reply is matched by its opening text and by the owner label it prints.
            Assert.Contains(order.All<ChatMessage>(), m => m.Text.StartsWith("КПП #1") && m.Text.Contains("владелец: Орден"));
        }

        [Fact]
        public void GatesOpenForTheirFactionInRangeForStaffAnywhereAndNotTooOften()
        {
            using var server = new TestServer();
            var member = server.Enter("Volkov");
            var stranger = server.Enter("Orlov");
            Chat(member, "/join order");
            // The gate's position is looked up from the catalog built from the world seed, so the
            // players stand 2.5 units from its real centre.
            Vec3 gate = GateCatalog.Center(GateCatalog.All(server.Config.WorldSeed).Single(g => g.GateId == 101));
            Teleport(server, member, gate.X, gate.Z + 2.5f);
            Teleport(server, stranger, gate.X, gate.Z + 2.5f);
            server.Frames(2);

            stranger.Client.Send(new GateInteractMessage { GateId = 101 });
            server.Frames(2);
            // The stranger has not joined the faction, so the request is ignored.
            Assert.False(server.Runtime.Gates.IsOpen(101));
            member.Client.Send(new GateInteractMessage { GateId = 101 });
            server.Frames(2);
            Assert.True(server.Runtime.Gates.IsOpen(101));
            // The state change is broadcast, so a player who did not open the gate also receives
            // it.
            Assert.Contains(stranger.All<GateStateMessage>(), m => m.GateId == 101 && m.Open);

            // Three toggles a burst: the fourth is dropped.
            server.Frames(20);
            int before = stranger.All<GateStateMessage>().Count(m => m.GateId == 101);
            for (int i = 0; i < 4; i++) member.Client.Send(new GateInteractMessage { GateId = 101 });
            server.Frames(2);
            // Only three of the four toggles are applied. Starting open, they go closed, open,
            // closed, which is why the gate ends up shut.
            Assert.Equal(before + 3, stranger.All<GateStateMessage>().Count(m => m.GateId == 101));
            Assert.False(server.Runtime.Gates.IsOpen(101));

            // Fifteen units from the centre puts both players out of the range that worked at 2.5
            // units.
            Teleport(server, member, gate.X, gate.Z + 15f);
            Teleport(server, stranger, gate.X, gate.Z + 15f);
            // The console grants the stranger the mod role, so the stranger now counts as staff.
            server.Console($"admin {stranger.Player.PlayerId} mod");
            server.Frames(20);
            member.Client.Send(new GateInteractMessage { GateId = 101 });
            server.Frames(2);
            // Out of range, even a faction member is refused.
            Assert.False(server.Runtime.Gates.IsOpen(101));
            stranger.Client.Send(new GateInteractMessage { GateId = 101 });
            server.Frames(2);
            // Staff can open the gate from the same distance where the member was refused.
            Assert.True(server.Runtime.Gates.IsOpen(101));
        }

        [Fact]
        public void RadioCarriesTalkToItsChannelAndRumoursToTheFactionChannels()
        {
            using var server = new TestServer();
            var speaker = server.Enter("Volkov");
            var listener = server.Enter("Orlov");
            var elsewhere = server.Enter("Petrov");
            foreach (var player in new[] { speaker, listener, elsewhere })
            {
                // Each player is given a handset, and the slot it landed in is found in the
                // server-side inventory. That slot is then passed to CmdQuickSlot as two var-ints,
                // the slot and 0.
                server.Console($"give {player.Player.PlayerId} radio_handset 1");
                server.Frames(2);
                int slot = server.Runtime.Items.Inventories.Ensure(server.Runtime.Players.Get(player.Player.PlayerId)).Slots.FindIndex(s => s.ItemId == "radio_handset");
                player.Command("CmdQuickSlot", w => { w.WriteVarInt(slot); w.WriteVarInt(0); });
            }
            server.Frames(2);
            // Two players share channel 7 and the third listens on channel 9, as the control.
            speaker.Client.Send(new RadioTuneMessage { Channel = 7 });
            listener.Client.Send(new RadioTuneMessage { Channel = 7 });
            elsewhere.Client.Send(new RadioTuneMessage { Channel = 9 });
            server.Frames(2);
            Assert.Equal(7, listener.Last<RadioStateMessage>().Channel);

            speaker.Client.Send(new RadioChatInputMessage { Text = "Сбор у моста" });
            server.Frames(2);
            RadioChatMessage heard = listener.Last<RadioChatMessage>();
            Assert.Equal("Сбор у моста", heard.Text);
            // The listener sees a name derived only from the channel number, not the speaker's
            // player name.
            Assert.Equal(RadioService.AnonymousName(7), heard.Speaker);
            Assert.False(elsewhere.Has<RadioChatMessage>());

            // Thirty game minutes later the Order's radio man speaks on channel 7.
            Assert.True(server.RunUntil(() => listener.All<RadioChatMessage>().Any(m => m.Npc), 60, 5f));
            Assert.Equal(7, listener.All<RadioChatMessage>().First(m => m.Npc).Channel);
            // The NPC line did not reach channel 9 either.
            Assert.False(elsewhere.Has<RadioChatMessage>());
        }

        [Fact]
        public void AHardFallRollsATraumaThatIsSaved()
        {
            using var server = new TestServer(cfg => cfg.AutoSaveSeconds = 3600);
            var faller = server.Enter("Volkov");
            var watcher = server.Enter("Orlov");
            int id = faller.Player.PlayerId;
            // The roll is seeded by the landing speed; a few heights give one.
            for (int height = 20; height < 40 && !watcher.Has<TraumaEventMessage>(); height++)
            {
                // Each pass drops the player at the same x and z from one unit higher. The
                // invariant culture keeps the decimal point in the console line. The loop ends at
                // the first trauma the watcher sees, or at height 40.
                server.Console(string.Format(CultureInfo.InvariantCulture, "tp {0} 0.67 {1} 17.67", id, height));
                // Up to 100 frames are allowed for the fall to end on the ground (y below 0.01).
                Assert.True(server.RunUntil(() => faller.Player.transform.position.y < 0.01f, 100));
                server.Frames(2);
            }
            TraumaEventMessage trauma = watcher.Last<TraumaEventMessage>();
            Assert.Equal(id, trauma.PlayerId);
            Assert.True(TraumaSystem.HasFracture(trauma.Trauma));
            // players.jsonl can hold several lines for one Id, so the last line for this player is
            // taken as the saved state.
            string saved = File.ReadLines(Path.Combine(server.DataDir, "players.jsonl")).Last(l => (int)JObject.Parse(l)["Id"] == id);
            // The saved trauma mask must equal the byte broadcast in the event.
            Assert.Equal(trauma.Trauma, (byte)JObject.Parse(saved)["Body"]["TraumaMask"]);
        }

        [Fact]
        public void CachesGiveAllOrNothingLeaveANoteAndRespawn()
        {
            using var server = new TestServer();
            var finder = server.Enter("Volkov");
            var loaded = server.Enter("Orlov");
            // The test picks the first cache whose loot, rolled from the world seed, includes a
            // note, so the note steps below always have one to read.
            CacheRecord cache = server.Runtime.Caches.Caches.First(c => CacheService.RollLoot(server.Config.WorldSeed, c).HasNote);
            Teleport(server, finder, cache.position.X + 1f, cache.position.Z);
            Teleport(server, loaded, cache.position.X - 1f, cache.position.Z);
            // 100000 scrap is given so that the loot cannot fit in this player's inventory.
            server.Console($"give {loaded.Player.PlayerId} scrap 100000");
            server.Frames(2);

            loaded.Client.Send(new CacheOpenMessage { CacheId = cache.cacheId });
            server.Frames(2);
            // Because the loot did not fit, nothing is given: no loot message arrives, a
            // notification about lack of space is sent, and the cache stays unlooted (looted is
            // still 0).
            Assert.False(loaded.Has<CacheLootMessage>());
            Assert.Contains(loaded.All<NotificationMessage>(), m => m.Text.Contains("нет места"));
            Assert.Equal(0, cache.looted);

            finder.Client.Send(new CacheOpenMessage { CacheId = cache.cacheId });
            server.Frames(2);
            CacheLootMessage loot = finder.Last<CacheLootMessage>();
            Assert.True(loot.HasNote);
            // The looted state (1) is broadcast, so the other player sees it too.
            Assert.Contains(loaded.All<CacheStateMessage>(), m => m.CacheId == cache.cacheId && m.State == 1);
            var inventory = server.Runtime.Items.Inventories.Ensure(server.Runtime.Players.Get(finder.Player.PlayerId));
            // Every stack in the loot message must be present in the finder's inventory in at
            // least that count.
            Assert.All(loot.Items, stack => Assert.True(inventory.CountOf(stack.ItemId) >= stack.Count));

            // A read request with slot -1 is expected to answer with the note from this loot.
            finder.Client.Send(new NoteReadRequestMessage { Slot = -1 });
            server.Frames(2);
            NoteTextMessage note = finder.Last<NoteTextMessage>();
            Assert.True(note.HasCache);
            // The note points to a different cache, and its text carries that cache's number.
            Assert.NotEqual(cache.cacheId, note.CacheId);
            Assert.Contains("Тайник #" + note.CacheId, note.Text);

            // The clock is moved forward by exactly the respawn period, and a few frames let the
            // service notice. The cache's latest broadcast state must be back to 0.
            server.Runtime.Clock.AdvanceHours(CacheService.RespawnGameHours);
            server.Frames(25);
            Assert.Equal(0, loaded.All<CacheStateMessage>().Last(m => m.CacheId == cache.cacheId).State);
        }

        [Fact]
        public void CurfewSearchlightsAndPatrolsSpotChaseAndPunish()
        {
            using var server = new TestServer();
            var walker = server.Enter("Volkov");
            int id = walker.Player.PlayerId;
            // At 23:00 with rain set, the next world state must report curfew on, hour 23 and
            // weather code 2.
            server.Console("time 23");
            server.Console("weather rain");
            server.Frames(2);
            WorldStateMessage world = walker.Last<WorldStateMessage>();
            Assert.True(world.Curfew);
            Assert.Equal(23f, world.GameHour, 1);
            Assert.Equal(2, world.Weather);

            PlayerRecord record = server.Runtime.Players.Get(id);
            // The walker is placed 8 units off the first tower on both axes once any tower
            // appears. The test then waits, in half-second frames, for the tower to track the
            // walker and for suspicion to reach the search threshold.
            Assert.True(server.RunUntil(() => walker.Last<AtmosphereStateMessage>().Towers.Length > 0));
            var tower = walker.Last<AtmosphereStateMessage>().Towers[0].Position;
            Teleport(server, walker, tower.x + 8f, tower.z + 8f);
            Assert.True(server.RunUntil(() => walker.Last<AtmosphereStateMessage>().Towers[0].Tracking, 40, 0.5f));
            Assert.True(server.RunUntil(() => record.Body.Suspicion >= SuspicionMath.SearchThreshold, 40, 0.5f));
            Assert.Contains(walker.All<NotificationMessage>(), m => m.Text.StartsWith("Окрик"));

            // A melee patrol (role 4) closes in, strikes and searches the suspect: one or two units go.
            int units = Units(server, record);
            float hp = record.Body.Hp;
            // Only a patrol that is role 4 and in state 0 is chosen. The walker is put 5 units
            // from it on Z.
            var patrol = walker.Last<AtmosphereStateMessage>().Patrols.First(p => p.Role == 4 && p.State == 0);
            Teleport(server, walker, patrol.Position.x, patrol.Position.z + 5f);
            Assert.True(server.RunUntil(() => walker.All<NotificationMessage>().Any(m => m.Text.Contains("обыск")), 40, 0.5f));
            Assert.False(record.IsDead);
            Assert.True(record.Body.Hp < hp);
            // InRange is inclusive, so exactly one or two units lost both pass.
            Assert.InRange(units - Units(server, record), 1, 2);
        }

        [Fact]
        public void GarrisonPatrolsDownedInASkirmishReturnToTheSquare()
        {
            using var server = new TestServer();
            var watcher = server.Enter("Volkov");
            // The square is compared on the ground plane: each patrol's height is dropped to 0
            // before measuring the 12-unit radius, and exactly two patrols must be inside it.
            var square = new Vec3(94f, 0f, 79f);
            int[] garrison = watcher.Last<AtmosphereStateMessage>().Patrols
                .Where(p => Vec3.Distance(new Vec3(p.Position.x, 0f, p.Position.z), square) < 12f).Select(p => p.Id).ToArray();
            Assert.Equal(2, garrison.Length);

            // The square's radius of 12 is reused with a loss count of 2.
            server.Runtime.Atmosphere.ApplySkirmishPatrolLosses(square, 12f, 2);
            server.Frames(2);
            // Both garrison patrols are missing from the next atmosphere state.
            Assert.DoesNotContain(watcher.Last<AtmosphereStateMessage>().Patrols, p => garrison.Contains(p.Id));
            // They come back on their own 180 s timer, on the square.
            Assert.True(server.RunUntil(() => garrison.All(id => watcher.Last<AtmosphereStateMessage>().Patrols.Any(p => p.Id == id)), 400, 0.5f));
        }

        [Fact]
        public void CaptureSpeedIsCappedAtThreeAndADefenderResetsIt()
        {
            var point = new ControlPointRecord { cpId = 1 };
            int ticks = 1;
            while (!ControlPointRules.ApplyCapture(point, 5, 0, (byte)FactionId.Order)) ticks++;
            Assert.Equal(60, ticks);
            Assert.Equal((byte)FactionId.Order, point.ownerFactionId);

            // A new faction starting on an owned point with two attackers gets 2 progress in one
            // tick, less than the capped three.
            Assert.False(ControlPointRules.ApplyCapture(point, 2, 0, (byte)FactionId.Bandits));
            Assert.Equal(2, point.captureProgress);
            // A single defender clears both the progress and the capturing faction to 0, even with
            // two attackers present.
            Assert.False(ControlPointRules.ApplyCapture(point, 2, 1, (byte)FactionId.Bandits));
            Assert.Equal(0, point.captureProgress);
            Assert.Equal(0, point.captureFactionId);
        }

        /// <summary>
        /// Adds up the counts of all non-empty slots in the player's inventory, so removing one
        /// item from any stack lowers the total by one.
        /// </summary>
        static int Units(TestServer server, PlayerRecord record) =>
            server.Runtime.Items.Inventories.Ensure(record).Slots.Sum(slot => slot.IsEmpty ? 0 : slot.Count);

        /// <summary>
        /// Sends the line through PlayerNet's CmdChat command as the owning player, so slash
        /// commands take the same path as typed chat.
        /// </summary>
        static void Chat(RemotePlayer player, string line) => player.Command("CmdChat", w => w.WriteString(line));

        /// <summary>
        /// Coordinates are written with two decimals and the invariant culture, and the height is
        /// always 0.
        /// </summary>
        static void Teleport(TestServer server, RemotePlayer player, float x, float z) =>
            server.Console(string.Format(CultureInfo.InvariantCulture, "tp {0} {1:0.00} 0 {2:0.00}", player.Player.PlayerId, x, z));
    }
}
