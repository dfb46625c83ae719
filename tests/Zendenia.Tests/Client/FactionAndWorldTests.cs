/*
 * Drives the whole client against a local test server with simulated keyboard, mouse and button
 * clicks, then checks both what the UI shows and what the server's records hold. StandFacing
 * teleports through the console and synthesises a horizontal mouse delta so the local controller
 * turns toward a point. Shows scans the active UI Text components for a substring. Click invokes a
 * button and then waits a fixed number of frames. Each test owns a fresh TestServer that is
 * disposed when the test ends. Steps inside a test depend on earlier ones, such as reputation set,
 * items given or a panel left open, so their order matters.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Client.World;
using Zendenia.Core.Combat;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;

namespace Zendenia.Tests.Client
{
    public class FactionAndWorldTests
    {
        /// <summary>Teleports the player with the console and turns the view to the point with the mouse.</summary>
        internal static void StandFacing(TestServer server, PlayerNet me, Vector3 at, Func<Vector3> look)
        {
            // Invariant formatting writes the coordinates with a dot as decimal separator whatever
            // the current culture.
            server.Console(FormattableString.Invariant($"tp {me.PlayerId} {at.x} {at.y} {at.z}"));
            // Three frames let the teleport land before the position is read back.
            server.Frames(3);
            // The yaw is measured from where the player actually stands after the teleport, not
            // from the requested point.
            at = me.transform.position;
            Vector3 target = look();
            // Atan2(dx, dz) gives 0° along +z and 90° along +x, the same convention as the
            // controller's Yaw.
            float yaw = Mathf.Atan2(target.x - at.x, target.z - at.z) * Mathf.Rad2Deg;
            // Wraps the difference into [-180, 180) so the turn takes the short way round. For
            // example, with target yaw 90 and current Yaw 350: Repeat(90 - 350 + 180, 360) =
            // Repeat(-80, 360) = 280, and 280 - 180 = 100°.
            float turn = Mathf.Repeat(yaw - PlayerController.Local.Yaw + 180f, 360f) - 180f;
            // The horizontal delta is the wanted turn divided by 0.11 × sensitivity, so a
            // controller that turns by that factor per unit of delta turns by exactly `turn`. The
            // vertical delta stays zero, so pitch is untouched.
            Mouse.current.delta.Set(new Vector2(turn / (0.11f * GameSettings.MouseSensitivity), 0f));
            server.Frames(2);
        }

        /// <summary>
        /// FindObjectsByType without an inactive flag only returns Text on active objects, so text
        /// on hidden panels does not count. Null texts are skipped.
        /// </summary>
        internal static bool Shows(string text) =>
            UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.text != null && t.text.Contains(text));

        /// <summary>Clicks at a player's pace: the server takes two leader requests a second.</summary>
        static void Click(TestServer server, string label)
        {
            // UnityEvent.Invoke calls the listeners even when the button is not interactable,
            // which is why a test checks interactable separately when that matters.
            ClientStartTests.Button(label).onClick.Invoke();
            // Twelve frames give the reply time to arrive and keep clicks within the server's
            // request rate, so the next click is not refused.
            server.Frames(12);
        }

        [Fact]
        public void TheLeaderPanelJoinsDonatesHealsSellsTheCompassGivesAQuestHearsALineAndLeaves()
        {
            // The client flag attaches a client to the server, which the UI and input checks need.
            // `using` disposes the server at the end of the test.
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            // The server-side record is read directly, so each assertion sees the authoritative
            // value once Click's frames have passed.
            PlayerRecord record = server.Runtime.Players.Get(me.PlayerId);
            // First throws if the Order has no leader NPC.
            var leader = server.Runtime.Factions.Npcs.First(n => n.factionId == (byte)FactionId.Order && n.role == FactionNpcRole.Leader);
            // Only X and Z of the post are used; y 0.2 puts the target just above the ground.
            var post = new Vector3(leader.post.X, 0.2f, leader.post.Z);
            // A side change is taken once 10 s of server time have passed.
            server.Frames(220);
            // He paces by his post: the player turns to where the client shows him.
            Func<Vector3> seen = () => { FactionNpcViewManager.Instance.TryGetView(leader.npcId, out Vector3 at, out _, out _); return at; };
            // Stands 1.5 m east of the post, then faces the leader's shown position, not the post
            // itself.
            StandFacing(server, me, post + new Vector3(1.5f, 0f, 0f), seen);
            Assert.True(server.RunUntil(() => Shows("F — говорить с лидером"), 20), "no leader prompt");
            // F is tapped only after the prompt is visible, so the press reaches the leader
            // interaction.
            Keyboard.current.fKey.Tap();
            Assert.True(server.RunUntil(() => FactionPanelUI.IsOpen, 5), "the panel did not open");

            // Joining sets Order reputation to exactly 100, and the gain shows as a "+100" text.
            Click(server, "Вступить в Орден Сбежавших");
            Assert.Equal(100, record.RepOrder);
            Assert.True(Shows("+100"));

            // Four cans are given first so the donation has goods to take; here it raises
            // reputation from 100 to 102.
            server.Console($"give {me.PlayerId} canned 4");
            Click(server, "Сдать припасы (+1..+2, дневной лимит)");
            Assert.Equal(102, record.RepOrder);

            // Hp is lowered on the server body directly. The medic's heal adds 25, so 40 becomes
            // 65.
            record.Body.Hp = 40f;
            Click(server, "Лечение у медика");
            Assert.Equal(65f, record.Body.Hp);

            // Reputation 300 and 200 currency meet the compass's 300-reputation, 150-currency
            // price. Three frames let the panel refresh the button before interactable is checked.
            server.Console($"set_rep {me.PlayerId} order 300");
            record.Currency = 200;
            server.Frames(3);
            Assert.True(ClientStartTests.Button("Компас · 300 реп. / 150 тал.").interactable);
            Click(server, "Компас · 300 реп. / 150 тал.");
            // The purchase leaves 200 - 150 = 50 currency, which the quest reward check below
            // relies on.
            Assert.Equal(1, record.Inventory.CountOf("compass"));

            // The offer opens the journal; J (with the panel closed) hides and shows it again.
            QuestNet quest = default;
            // The handler captures the offered quest. It is removed right after the click because
            // the event is static and would otherwise outlive this test.
            Action<QuestOfferMessage> offered = m => quest = m.Quest;
            ClientNetEvents.QuestOfferReceived += offered;
            Click(server, "Попросить поручение");
            ClientNetEvents.QuestOfferReceived -= offered;
            // If no offer arrived, quest stays default and this check cannot pass.
            Assert.True(QuestPanelUI.IsOpen && Shows(quest.Title));
            Click(server, "Принять");
            Click(server, "Закрыть");
            Assert.False(FactionPanelUI.IsOpen);
            Keyboard.current.jKey.Tap();
            server.Frames(2);
            Assert.False(QuestPanelUI.IsOpen);
            Keyboard.current.jKey.Tap();
            server.Frames(2);
            Assert.True(QuestPanelUI.IsOpen && Shows("Осталось: ~"));

            // The leader paces, so the player faces his currently shown position again before
            // pressing F.
            StandFacing(server, me, post + new Vector3(1.5f, 0f, 0f), seen);
            Keyboard.current.fKey.Tap();
            Assert.True(server.RunUntil(() => FactionPanelUI.IsOpen, 5));
            // Extra frames after the panel opens keep the hand-in click apart from the previous
            // leader request.
            server.Frames(12);
            // Gives exactly the quest's target item and count so the hand-in has what it asks for.
            server.Console($"give {me.PlayerId} {quest.TargetItemId} {quest.TargetCount}");
            Click(server, "Сдать поручение");
            Assert.True(Shows("Поручение сдано"));
            // After the compass the wallet held 50, so the reward equals Currency - 50.
            Assert.Equal(quest.Talons, record.Currency - 50);

            // A line typed into the panel goes to the local chat; the leader's answer replaces the hint.
            Keyboard.current.Type("Здорово, старшина.");
            server.Frames(1);
            Keyboard.current.enterKey.Tap();
            server.Frames(1);
            Assert.True(Shows("Реплика отправлена"));
            // Waits until the sent hint is gone and the leader's line has appeared, both on screen
            // at once.
            Assert.True(server.RunUntil(() => !Shows("Реплика отправлена") && Shows("Старшина Кремень: "), 10));
            // The player's own typed line is still shown alongside the answer.
            Assert.True(Shows("Здорово, старшина."));

            // Leaving waits 24 h after joining (reset here by a moderator) and 10 s after the last side change.
            server.Console($"fac_time {me.PlayerId}");
            // Two hundred frames are waited so the 10 s since the last side change (the join) have
            // passed.
            server.Frames(200);
            Click(server, "Выйти из фракции");
            // Leaving resets Order reputation to 0.
            Assert.Equal(0, record.RepOrder);
        }

        [Fact]
        public void FOpensAGateInReachAndDigsACacheWhoseLootAndNoteReachChatAndTheReader()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            var gates = UnityEngine.Object.FindFirstObjectByType<GateViewManager>();
            // The gate list is built from the world seed, so it matches the server's. First throws
            // if there is no non-checkpoint Order gate.
            GateRecord gate = GateCatalog.All(GameWorld.Seed).First(g => g.OwnerFactionId == (byte)FactionId.Order && !g.CheckpointGate);
            Vec3 center = GateCatalog.Center(gate);
            float yaw = gate.Yaw * Mathf.Deg2Rad;
            // A 2 m offset from the gate centre along (-sin yaw, 0, cos yaw). At yaw 0 that is 2 m
            // toward +z; at yaw 90 it is 2 m toward -x.
            var side = new Vector3(-Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)) * 2f;
            // Reputation 100 with the Order lets the player use an Order gate. The prompt names
            // the owning faction.
            server.Console($"set_rep {me.PlayerId} order 100");
            StandFacing(server, me, new Vector3(center.X, 0.2f, center.Z) + side, () => new Vector3(center.X, 0f, center.Z));
            Assert.True(Shows("F — ") && Shows("(Орден Сбежавших)"));
            Keyboard.current.fKey.Tap();
            Assert.True(server.RunUntil(() => gates.IsOpen(gate.GateId), 10), "the gate did not open");
            // Both the client's view and the server's gate state must be open.
            Assert.True(server.Runtime.Gates.IsOpen(gate.GateId));

            // A cache that holds a note: its loot goes to the chat, the note to the reader; N closes it and reads it
            // again, Esc closes it.
            var caches = UnityEngine.Object.FindFirstObjectByType<CacheViewManager>();
            // RollLoot is computed from the seed and the cache alone, so the test can pick a cache
            // that holds a note before digging it. First throws if no cache does.
            CacheRecord cache = caches.Caches.First(c => CacheService.RollLoot(GameWorld.Seed, c).HasNote);
            // Stands 1.5 m east of the cache and faces its centre.
            StandFacing(server, me, new Vector3(cache.position.X + 1.5f, 0.2f, cache.position.Z), () => new Vector3(cache.position.X, 0f, cache.position.Z));
            Assert.True(Shows($"F — раскопать тайник #{cache.cacheId}"));
            Keyboard.current.fKey.Tap();
            Assert.True(server.RunUntil(() => NoteReaderUI.IsOpen, 10), "no note");
            Assert.True(Shows($"Тайник #{cache.cacheId} раскопан: ") && Shows(ItemCatalog.DisplayName("note_survivor") + " ×1"));
            // The reader names the cache the note points to, not the one just dug.
            var note = server.Runtime.Players.Get(me.PlayerId).Inventory.Slots.Single(x => x.ItemId == "note_survivor");
            Assert.NotEqual(cache.cacheId, note.NoteCacheId);
            Assert.True(Shows($"ЗАПИСКА ВЫЖИВШЕГО · ТАЙНИК #{note.NoteCacheId}") && Shows("Координаты тайника:"));
            // The first N closes the reader and the second reopens it from the carried note.
            Keyboard.current.nKey.Tap();
            server.Frames(2);
            Assert.False(NoteReaderUI.IsOpen);
            Keyboard.current.nKey.Tap();
            Assert.True(server.RunUntil(() => NoteReaderUI.IsOpen, 10), "N did not read the note");
            // Escape closes the reader without also opening the pause menu.
            Keyboard.current.escapeKey.Tap();
            server.Frames(2);
            Assert.False(NoteReaderUI.IsOpen || PauseMenuUI.IsOpen);
            // The dug cache's view is marked looted: no prompt there any more.
            Assert.NotEqual(0, cache.looted);
            Assert.False(Shows($"F — раскопать тайник #{cache.cacheId}"));
        }

        [Fact]
        public void TheRadioTunesWithAHandsetTalksAndHearsTheNpcRumours()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            // The handset is given on the server; three frames let the inventory reach the client.
            server.Console($"give {me.PlayerId} radio_handset 1");
            server.Frames(3);
            // The inventory window puts the handset in quick slot 2.
            Keyboard.current.tabKey.Tap();
            server.Frames(2);
            // Searches the first 30 synced slots. First throws if the handset did not arrive.
            int slot = Enumerable.Range(0, 30).First(i => me.InventoryItemAt(i) == "radio_handset");
            // Clicking the slot button selects it, so the following 2 key binds that slot.
            UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(b => b.name == "Slot_" + slot).onClick.Invoke();
            Keyboard.current.digit2Key.Tap();
            server.Frames(3);
            Keyboard.current.tabKey.Tap();
            server.Frames(2);
            // Tab is pressed again first so the inventory window is closed before the quick bar is
            // checked.
            Assert.True(me.HasQuickItem("radio_handset"));

            // Y opens the radio panel while the handset is on the quick bar.
            Keyboard.current.yKey.Tap();
            server.Frames(3);
            Assert.True(RadioPanelUI.IsOpen && Shows("В ЭФИРЕ"));
            // Six +1 clicks move the channel from 1 to 7. Each click waits twelve frames so no
            // request is refused.
            for (int i = 0; i < 6; i++) Click(server, "+1  ▶");
            Assert.Equal(7, server.Runtime.Radio.Radio.ChannelOf(me.PlayerId));
            // The label pads the channel to two digits, out of 50 channels.
            Assert.True(Shows("КАНАЛ 07 / 50"));

            Keyboard.current.Type("Приём, кто на волне?");
            server.Frames(1);
            Keyboard.current.enterKey.Tap();
            // The sent line comes back prefixed with its channel tag, so the round trip through
            // the server is shown.
            Assert.True(server.RunUntil(() => Shows("[07] ") && Shows(": Приём, кто на волне?"), 10), "the line did not come back");

            // Channel 7 is the Order's: its radio operator passes rumours every 30 game minutes.
            Assert.True(server.RunUntil(() => Shows("Радист Ордена: "), 200, 1f), "no rumour");
        }

        [Fact]
        public void TheWorldViewsFollowWhatTheServerSends()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            // A second player joins through a separate connection, so the world events checked
            // below come from someone other than the client.
            server.Register("Petrov", "secret-pass");
            var other = server.Connect("Petrov", "secret-pass");
            int otherId = other.Player.PlayerId;
            server.Frames(5);

            // Traders: every trader the server announced has a view.
            Assert.True(TraderViewManager.Instance.Count > 0);
            // The client has exactly as many trader views as the scheduler has traders.
            Assert.Equal(server.Runtime.Traders.Scheduler.Count, TraderViewManager.Instance.Count);

            // Items another player drops appear, and vanish when he picks them up.
            var items = WorldItemViewManager.Instance;
            // Counts are compared against a baseline, since loot may already lie on the ground.
            int shown = items.Count;
            server.Console($"give {otherId} scrap 3");
            server.Frames(3);
            // Reads the other player's server inventory across its first 30 slots.
            int slot = Enumerable.Range(0, 30).First(i => server.Runtime.Players.Get(otherId).Inventory.Slots[i].ItemId == "scrap");
            // The raw command writes slot, amount and direction in the order the server reads
            // them.
            other.Command("CmdDropItem", w => { w.WriteVarInt(slot); w.WriteVarInt(3); w.WriteVector3(Vector3.forward); });
            Assert.True(server.RunUntil(() => items.Count == shown + 1, 10), "the dropped item is not shown");
            // The last world item event the other player received is the spawn of his drop, which
            // carries the item's network id.
            uint dropped = other.Last<WorldItemEventMessage>().NetId;
            other.Command("CmdPickupItem", w => w.WriteVarUInt(dropped));
            Assert.True(server.RunUntil(() => items.Count == shown, 10), "the picked item is still shown");

            // A gate another player opens and a cache he digs follow on this client.
            server.Console($"set_rep {otherId} order 100");
            GateRecord gate = GateCatalog.All(GameWorld.Seed).First(g => g.OwnerFactionId == (byte)FactionId.Order && !g.CheckpointGate);
            Vec3 center = GateCatalog.Center(gate);
            // Puts the other player 1 m off the gate centre on both axes before he sends the
            // interact message directly.
            server.Console(FormattableString.Invariant($"tp {otherId} {center.X + 1f} 0.2 {center.Z + 1f}"));
            other.Client.Send(new GateInteractMessage { GateId = gate.GateId });
            Assert.True(server.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<GateViewManager>().IsOpen(gate.GateId), 10), "the gate view stayed closed");
            var caches = UnityEngine.Object.FindFirstObjectByType<CacheViewManager>();
            // Takes the first cache whatever its loot, since only the looted state is checked.
            CacheRecord cache = caches.Caches[0];
            server.Console(FormattableString.Invariant($"tp {otherId} {cache.position.X + 1f} 0.2 {cache.position.Z}"));
            other.Client.Send(new CacheOpenMessage { CacheId = cache.cacheId });
            Assert.True(server.RunUntil(() => cache.looted != 0, 10), "the cache view is still buried");
            // Find returns null, and this line throws, if the cache has no marker child.
            Assert.False(caches.transform.Find($"Cache_{cache.cacheId}/Marker").gameObject.activeSelf);

            // NPCs: the view of the Order's leader, who paces by his post, keeps up with the server's deltas.
            var leader = server.Runtime.Factions.Npcs.First(n => n.factionId == (byte)FactionId.Order && n.role == FactionNpcRole.Leader);
            // Moves the client player 4 m east of the leader's post.
            server.Console(FormattableString.Invariant($"tp {me.PlayerId} {leader.post.X + 4f} 0.2 {leader.post.Z}"));
            var npcs = FactionNpcViewManager.Instance;
            // Returns the zero vector while no view exists, so the wait below first checks
            // TryGetView itself.
            Vector3 View() { npcs.TryGetView(leader.npcId, out Vector3 seen, out _, out _); return seen; }
            Assert.True(server.RunUntil(() => npcs.TryGetView(leader.npcId, out _, out _, out _), 20), "no view of the leader");
            Vector3 start = View();
            // The view must drift more than 1 m from where it was first seen.
            Assert.True(server.RunUntil(() => Vector3.Distance(start, View()) > 1f, 200), "the leader's view did not move");
            // The view ends within 0.5 m of the server's current position of the leader.
            Assert.True(Vector3.Distance(View(), new Vector3(leader.pos.X, leader.pos.Y, leader.pos.Z)) < 0.5f);

            // A control point this player holds as a faction member shows the capture on its flag label.
            server.Console($"set_rep {me.PlayerId} order 100");
            // The point is held by the Oversight, and the player is now an Order member, so
            // standing in it starts a capture.
            ControlPointRecord point = server.Runtime.ControlPoints.Points.First(p => p.ownerFactionId == (byte)FactionId.Oversight);
            server.Console(FormattableString.Invariant($"tp {me.PlayerId} {point.center.X} 0.2 {point.center.Z}"));
            // A label starting with its prefix and ending in a percent shows the capture progress.
            Assert.True(server.RunUntil(() => UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Any(t => t.text.StartsWith("КПП") && t.text.EndsWith("%")), 100), "no capture on the label");

            // A camp's alert flag rises with the skirmish a patrol starts there.
            server.Console($"tp {me.PlayerId} 0 0.2 17");
            var camps = UnityEngine.Object.FindFirstObjectByType<CampViewManager>().transform;
            // Camp children are named by id plus "Order" or "Bandits". Any single active alert
            // flag is enough.
            Assert.True(server.RunUntil(() => server.Runtime.Factions.Camps.Any(c => camps.Find($"Camp_{c.campId}_{(c.factionId == (byte)FactionId.Order ? "Order" : "Bandits")}/AlertFlag").gameObject.activeSelf), 300, 1f), "no alert flag");

            // The sun, the sky's light and the fog follow the clock and the weather.
            Light sun = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).First(l => l.type == LightType.Directional);
            server.Console("time 12");
            server.Console("weather clear");
            server.Frames(200);
            // Noon values in clear weather are the reference for the night and rain check.
            float noon = sun.intensity, noonSky = RenderSettings.ambientLight.b, clearFog = RenderSettings.fogEndDistance;
            server.Console("time 0");
            server.Console("weather rain");
            server.Frames(200);
            // At midnight in rain the sun must fall under a fifth of its noon intensity, the
            // ambient blue must be lower and the fog must end nearer.
            Assert.True(sun.intensity < noon * 0.2f && RenderSettings.ambientLight.b < noonSky && RenderSettings.fogEndDistance < clearFog);

            // Chunks are built around where the server puts the player, and dropped behind him.
            Transform chunks = ChunkRenderer.Instance.transform;
            // Chunk coordinates are floor(position / 32), so negatives round down: x = -5 gives
            // floor(-0.156) = -1.
            int cx = Mathf.FloorToInt(me.transform.position.x / 32f), cz = Mathf.FloorToInt(me.transform.position.z / 32f);
            Assert.NotNull(chunks.Find($"Chunk_{cx}_{cz}"));
            server.Console($"tp {me.PlayerId} 1000 0.2 1000");
            server.Frames(10);
            // 1000 / 32 = 31.25, so the player's new chunk is 31, 31.
            Assert.NotNull(chunks.Find("Chunk_31_31"));
            // The chunk the player stood in before the teleport has been removed.
            Assert.Null(chunks.Find($"Chunk_{cx}_{cz}"));

            // Each lamp post of a built chunk has its bulb among the chunk's glowing meshes.
            int lamps = 0;
            // Scans the 5×5 chunks centred on 31, 31 and skips any that have not been built.
            for (int x = 29; x <= 33; x++)
                for (int z = 29; z <= 33; z++)
                {
                    Transform chunk = chunks.Find($"Chunk_{x}_{z}");
                    if (chunk == null) continue;
                    // Regenerating the chunk from the seed gives the lamp posts the renderer
                    // placed, because generation is repeatable for a seed.
                    foreach (PropRecord lamp in CityGenerator.GenerateChunk(GameWorld.Seed, x, z).Props.Where(p => p.Kind == PropKind.LampPost))
                    {
                        // A height of 0.5 or less falls back to 4.6. The bulb sits 0.62 below the
                        // top: height 5 gives 4.38, and the fallback gives 3.98.
                        float bulb = (lamp.Height > 0.5f ? lamp.Height : 4.6f) - 0.62f;
                        // Mesh vertices are compared directly with world positions: one must lie
                        // within 0.01 of the bulb height and 0.9 m horizontally of the post.
                        Assert.Contains(chunk.Find("WindowsGlow").GetComponent<MeshFilter>().sharedMesh.vertices, v => Mathf.Abs(v.y - bulb) < 0.01f
                            && new Vector2(v.x - lamp.Position.X, v.z - lamp.Position.Z).magnitude < 0.9f);
                        lamps++;
                    }
                }
            // Guards against the loop passing without checking any lamp.
            Assert.True(lamps > 0, "no lamp post near the player");
        }
    }
}
