/*
 * Exercises server gameplay the way clients do: remote players send raw commands, built from a
 * name and a writer callback, and console lines set up state. Results are read from the players'
 * synced fields, the last messages they received, or the server's records. Attack turns a target
 * point into the yaw and pitch a client would send, FindInSight moves the attacker to an
 * unobstructed spot near an NPC, and ClaimHouse claims the nearest free building. Two tests build
 * the economy and combat services directly, with a clock or time value the test controls. Values
 * in each command writer must follow the order the server reads them, and most steps wait a few
 * frames for replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Zendenia.Core.Combat;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Physics;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Messages;

namespace Zendenia.Tests.Server
{
    public class GameplayTests
    {
        /// <summary>
        /// Looks up the server-side record behind a remote player's synced id.
        /// </summary>
        static PlayerRecord Record(TestServer server, RemotePlayer player) => server.Runtime.Players.Get(player.Player.PlayerId);

        /// <summary>
        /// Returns the first synced slot holding the item, or -1 when there is none.
        /// </summary>
        static int SlotOf(RemotePlayer player, string itemId) => Array.IndexOf(player.Player.InvItemIds, itemId);

        [Fact]
        public void InventoryIsSentMovedUsedAndBoundToAQuickSlot()
        {
            using var server = new TestServer();
            RemotePlayer p = server.Enter("Volkov");
            int id = p.Player.PlayerId;
            server.Console($"give {id} canned 1");
            p.Command("CmdInventoryRequest");
            server.Frames(2);
            int canned = SlotOf(p, ItemCatalog.Canned);
            Assert.True(canned >= 0);
            // The synced inventory has 60 slots and 5 quick slots.
            Assert.Equal(60, p.Player.InvItemIds.Length);
            Assert.Equal(5, p.Player.InvQuick.Length);
            Assert.True(p.Player.InvWeight > 0f);
            // The version sent with a move must match the current one.
            uint version = p.Player.InvVersion;

            // A move built on an older version is refused; the current one moves the stack.
            p.Command("CmdMoveItem", w => { w.WriteVarInt(canned); w.WriteVarInt(9); w.WriteVarInt(0); w.WriteVarUInt(version - 1); });
            server.Frames(2);
            // The stack is still where it was.
            Assert.Equal(ItemCatalog.Canned, p.Player.InvItemIds[canned]);
            p.Command("CmdMoveItem", w => { w.WriteVarInt(canned); w.WriteVarInt(9); w.WriteVarInt(0); w.WriteVarUInt(version); });
            server.Frames(2);
            Assert.Equal(ItemCatalog.Canned, p.Player.InvItemIds[9]);
            // A successful move raises the version.
            Assert.True(p.Player.InvVersion > version);

            // Eating reaches the body and the client's stats.
            Record(server, p).Body.Food = 40f;
            p.Command("CmdUseItem", w => w.WriteVarInt(9));
            server.Frames(2);
            // The single can is eaten, so slot 9 becomes an empty string.
            Assert.Equal(string.Empty, p.Player.InvItemIds[9]);
            Assert.True(Record(server, p).Body.Food > 40f);
            // The client's Food equals the server's exact value.
            Assert.Equal(Record(server, p).Body.Food, p.Player.Food);

            // The knife goes to quick slot 2; selecting it puts it in hand.
            int knife = SlotOf(p, ItemCatalog.Knife);
            // Writes the inventory slot, then the quick slot index.
            p.Command("CmdQuickSlot", w => { w.WriteVarInt(knife); w.WriteVarInt(2); });
            server.Frames(2);
            Assert.Equal(knife, p.Player.InvQuick[2]);
            p.Command("CmdSelectQuick", w => w.WriteVarInt(2));
            server.Frames(2);
            Assert.Equal(2, p.Player.ActiveQuick);
            Assert.Equal(ItemCatalog.Knife, p.Player.EquippedWeapon);
            // The ammo state message names the knife as the selected weapon.
            Assert.Equal(ItemCatalog.Knife, p.Last<AmmoStateMessage>().WeaponId);
        }

        [Fact]
        public void ItemsAreDroppedPickedUpSnapshottedAndKeptAcrossARestart()
        {
            // The world holds at most 3 items for this test.
            using var server = new TestServer(cfg => cfg.MaxWorldItems = 3);
            RemotePlayer a = server.Enter("Volkov");
            RemotePlayer b = server.Enter("Sokol");
            server.Console($"tp {a.Player.PlayerId} 0 0 20");
            // The second player stands 30 m away along x, out of pickup range.
            server.Console($"tp {b.Player.PlayerId} 30 0 20");
            server.Console($"give {a.Player.PlayerId} cloth 4");
            server.Frames(2);
            int cloth = SlotOf(a, ItemCatalog.Cloth);

            // Drops one cloth toward +x from x = 0. The spawn lands at x 1.15.
            a.Command("CmdDropItem", w => { w.WriteVarInt(cloth); w.WriteVarInt(1); w.WriteVector3(new Vector3(1f, 0f, 0f)); });
            server.Frames(2);
            // The distant player still receives the spawn event.
            WorldItemEventMessage spawned = b.Last<WorldItemEventMessage>();
            Assert.Equal(WorldItemEventKind.Spawn, spawned.Kind);
            Assert.Equal(ItemCatalog.Cloth, spawned.ItemId);
            Assert.Equal(1.15f, spawned.Position.x, 2);
            // 4 - 1 leaves 3 in the slot.
            Assert.Equal(3, a.Player.InvCounts[cloth]);

            // Too far away to pick up; close by it goes into the inventory and leaves the ground.
            b.Command("CmdPickupItem", w => w.WriteVarUInt(spawned.NetId));
            server.Frames(2);
            // The pickup from 30 m is refused and the item stays in the world.
            Assert.True(server.Runtime.Items.WorldItems.Contains(spawned.NetId));
            // From x = 2 the item at 1.15 is 0.85 m away, close enough to pick up.
            server.Console($"tp {b.Player.PlayerId} 2 0 20");
            b.Command("CmdPickupItem", w => w.WriteVarUInt(spawned.NetId));
            server.Frames(2);
            Assert.Equal(1, b.Player.InvCounts[SlotOf(b, ItemCatalog.Cloth)]);
            // The dropper is told the item was removed.
            Assert.Equal(WorldItemEventKind.Remove, a.Last<WorldItemEventMessage>().Kind);

            // Past the world limit of 3 the oldest drop goes.
            for (int i = 0; i < 3; i++)
                a.Command("CmdDropItem", w => { w.WriteVarInt(cloth); w.WriteVarInt(1); w.WriteVector3(new Vector3(0f, 0f, 1f)); });
            server.Frames(2);
            // After three more drops the world holds exactly the limit of 3.
            Assert.Equal(3, server.Runtime.Items.WorldItemCount);

            server.Restart();
            // Items survive a restart of the server.
            Assert.Equal(3, server.Runtime.Items.WorldItemCount);
            RemotePlayer c = server.Connect("Sokol", "secret-pass");
            c.Command("CmdWorldItemsRequest");
            server.Frames(2);
            WorldItemsSnapshotMessage snapshot = c.Last<WorldItemsSnapshotMessage>();
            // Reset tells the client to replace everything it had with this snapshot.
            Assert.True(snapshot.Reset);
            Assert.Equal(3, snapshot.Ids.Length);
            Assert.All(snapshot.ItemIds, item => Assert.Equal(ItemCatalog.Cloth, item));
        }

        [Fact]
        public void LootSpawnsAwayFromPlayersAndOldItemsAreCleanedUp()
        {
            // Loot spawns every 5 s, and items older than 1 minute are cleaned up.
            using var server = new TestServer(cfg => { cfg.LootSpawnIntervalSeconds = 5f; cfg.WorldItemCleanupMinutes = 1; });
            RemotePlayer p = server.Enter("Volkov");
            // Out of the start region, where the fields have loot points.
            server.Console($"tp {p.Player.PlayerId} 300 0 300");
            // Waits for at least two items so loot[1] exists.
            Assert.True(server.RunUntil(() => server.Runtime.Items.WorldItemCount > 1, 200));
            server.Frames(2);
            var loot = server.Runtime.Items.WorldItems.Snapshot();
            Assert.All(loot, item =>
            {
                Assert.True(item.FromLoot);
                // Every loot item lies at least the configured radius from the player's feet.
                Assert.True(Vec3.Distance(item.Position, Feet(p.Player)) >= server.Config.LootNearbyRadius);
            });
            Assert.Contains(p.All<WorldItemEventMessage>(), m => m.Kind == WorldItemEventKind.Spawn && m.NetId == loot[0].NetId);

            // An item older than the cleanup age goes at the next cleanup; a fresh one stays.
            loot[0].CreatedUnix -= 120;
            // Runs past the next cleanup while loot[1], created moments ago, is still under the
            // age.
            server.Frames(62, 1f);
            Assert.False(server.Runtime.Items.WorldItems.Contains(loot[0].NetId));
            Assert.True(server.Runtime.Items.WorldItems.Contains(loot[1].NetId));
            Assert.Contains(p.All<WorldItemEventMessage>(), m => m.Kind == WorldItemEventKind.Remove && m.NetId == loot[0].NetId);
        }

        [Fact]
        public void AttacksHurtPlayersCampNpcsAndPatrolsUnderGodModeAndFriendlyFireAndDeathRespawns()
        {
            using var server = new TestServer();
            RemotePlayer a = server.Enter("Volkov");
            RemotePlayer b = server.Enter("Sokol");
            int bid = b.Player.PlayerId;
            server.Console($"tp {a.Player.PlayerId} 300 0 300");
            // Puts the victim 1.2 m in front of the attacker along +z.
            server.Console($"tp {bid} 300 0 301.2");
            server.Frames(2);

            // The starter knife sits in quick slot 0: the view tilted down at the chest hits, over the head misses.
            Attack(server, a, 0, Feet(b.Player));
            // One knife hit takes exactly the knife's damage from 100.
            Assert.Equal(100f - ItemCatalog.Get(ItemCatalog.Knife).Damage, Record(server, b).Body.Hp, 1);
            Assert.True(a.Last<CombatEventMessage>().Hit);
            // Aiming 2.6 m above the feet pitches over the head, so the swing misses.
            Attack(server, a, 0, Feet(b.Player), 2.6f);
            Assert.False(a.Last<CombatEventMessage>().Hit);
            // A swing that meets nothing ends at its reach in front of the attacker.
            Assert.InRange(a.Last<CombatEventMessage>().End.z, 300.5f, 301.5f);
            Assert.Equal(100f - ItemCatalog.Get(ItemCatalog.Knife).Damage, Record(server, b).Body.Hp, 1);

            // A revolver fires only after a timed reload from the reserve.
            server.Console($"give {a.Player.PlayerId} revolver 1");
            server.Console($"give {a.Player.PlayerId} ammo_pistol 8");
            server.Frames(2);
            // The revolver goes to quick slot 1.
            a.Command("CmdQuickSlot", w => { w.WriteVarInt(SlotOf(a, ItemCatalog.Revolver)); w.WriteVarInt(1); });
            server.Frames(2);
            Attack(server, a, 1, Feet(b.Player));
            // The first shot is refused because nothing is loaded.
            Assert.Equal(0, a.Last<AmmoStateMessage>().Loaded);
            a.Command("CmdReload", w => w.WriteVarInt(1));
            server.Frames(2);
            Assert.True(a.Last<AmmoStateMessage>().Reloading);
            // Forty frames let the reload finish: 6 rounds loaded from 8 leaves 2 in reserve.
            server.Frames(40);
            Assert.Equal(6, a.Last<AmmoStateMessage>().Loaded);
            Assert.Equal(2, a.Last<AmmoStateMessage>().Reserve);
            server.Console($"tp {bid} 300 0 306");
            server.Frames(2);
            float before = Record(server, b).Body.Hp;
            Attack(server, a, 1, Feet(b.Player));
            // A revolver hit deals 22.
            Assert.Equal(before - 22f, Record(server, b).Body.Hp, 1);

            // God mode and a party with friendly fire off both keep the hp (a bleed from the hits above is stopped first).
            TraumaSystem.CureAll(Record(server, b).Body);
            before = Record(server, b).Body.Hp;
            // The same god command is sent twice: on for this shot, then off again.
            server.Console($"god {bid}");
            Attack(server, a, 1, Feet(b.Player));
            Assert.Equal(before, Record(server, b).Body.Hp);
            server.Console($"god {bid}");
            // Each party action writes an action code and an argument; the second one passes the
            // victim's id.
            a.Command("CmdPartyAction", w => { w.WriteVarInt(0); w.WriteVarInt(0); });
            server.Frames(2);
            a.Command("CmdPartyAction", w => { w.WriteVarInt(1); w.WriteVarInt(bid); });
            server.Frames(2);
            b.Command("CmdPartyAction", w => { w.WriteVarInt(2); w.WriteVarInt(0); });
            server.Frames(2);
            Attack(server, a, 1, Feet(b.Player));
            Assert.Equal(before, Record(server, b).Body.Hp);
            // The shot is reported as blocked rather than as a miss.
            Assert.True(a.Last<CombatEventMessage>().Blocked);
            b.Command("CmdPartyAction", w => { w.WriteVarInt(4); w.WriteVarInt(0); });
            server.Frames(2);

            // A camp fighter and a patrol take the shot's damage.
            foreach (var system in new Action<List<CombatNpcTarget>, PlayerRecord>[] { server.Runtime.Factions.BuildCombatNpcTargets, server.Runtime.Atmosphere.BuildCombatNpcTargets })
            {
                var npcs = new List<CombatNpcTarget>();
                system(npcs, Record(server, a));
                CombatNpcTarget npc = FindInSight(server, a, system, npcs);
                // The target is re-read when the shot is fired, since NPCs move.
                Attack(server, a, 1, () =>
                {
                    npcs.Clear();
                    system(npcs, Record(server, a));
                    return npcs.First(n => n.NpcId == npc.NpcId).Feet;
                });
                Assert.True(a.Last<CombatEventMessage>().TargetIsNpc);
                Assert.Equal(npc.NpcId, a.Last<CombatEventMessage>().TargetId);
                npcs.Clear();
                system(npcs, Record(server, a));
                // The NPC lost exactly one revolver hit of 22 from the hp it had when found.
                Assert.Equal(npc.Hp - 22, npcs.First(n => n.NpcId == npc.NpcId).Hp);
                // A fighter of a faction that holds the player as an ally takes none.
                if (npc.FactionId == (byte)FactionId.Oversight) continue;
                // Reputation 1000 with the NPC's own faction makes it treat the player as an ally.
                server.Console($"set_rep {a.Player.PlayerId} {(npc.FactionId == (byte)FactionId.Order ? "order" : "bandits")} 1000");
                Attack(server, a, 1, () =>
                {
                    npcs.Clear();
                    system(npcs, Record(server, a));
                    return npcs.First(n => n.NpcId == npc.NpcId).Feet;
                });
                Assert.True(a.Last<CombatEventMessage>().Blocked);
                npcs.Clear();
                system(npcs, Record(server, a));
                // Hp is unchanged after the blocked shot, still one hit down.
                Assert.Equal(npc.Hp - 22, npcs.First(n => n.NpcId == npc.NpcId).Hp);
            }
            // Reloads after the loop's shots so the killing shot below has rounds.
            a.Command("CmdReload", w => w.WriteVarInt(1));
            server.Frames(40);

            // The killing shot drops the victim's things where it fell; respawn is at the safe spawn.
            server.Console($"tp {a.Player.PlayerId} 300 0 300");
            server.Console($"tp {bid} 300 0 305");
            server.Frames(2);
            // Hp 10 is below the revolver's 22, so the next hit kills.
            Record(server, b).Body.Hp = 10f;
            int onGround = server.Runtime.Items.WorldItemCount;
            Attack(server, a, 1, Feet(b.Player));
            Assert.True(Record(server, b).IsDead);
            Assert.True(b.Player.IsDead);
            // The victim's items go to the ground, and every one of his slots is empty.
            Assert.True(server.Runtime.Items.WorldItemCount > onGround);
            Assert.All(b.Player.InvItemIds, id => Assert.Equal(string.Empty, id));
            b.Command("CmdRespawn");
            server.Frames(2);
            Assert.False(b.Player.IsDead);
            Assert.Equal(100f, b.Player.Hp);
            Vec3 spawn = GameWorld.FindSafeSpawn();
            // Respawn places the player within 0.5 m of the safe spawn point.
            Assert.True(Vec3.Distance(spawn, Feet(b.Player)) < 0.5f);
        }

        [Fact]
        public void CraftingNearAWorkbenchOrALitStoveNeedsTheParts()
        {
            using var server = new TestServer();
            RemotePlayer p = server.Enter("Volkov");
            int id = p.Player.PlayerId;
            HouseRecord house = ClaimHouse(server, p);
            Vec3 center = house.Bounds.Center;
            server.Console($"give {id} workbench 1");
            server.Console($"give {id} stove 1");
            // The workbench and stove are placed 1.6 m along x from the centre, 1.5 m either side
            // on z.
            Say(server, p, $"/place workbench {center.X + 1.6f} {center.Z + 1.5f}");
            Say(server, p, $"/place stove {center.X + 1.6f} {center.Z - 1.5f}");
            Assert.Equal(2, house.Structures.Count);
            // The player stands 0.5 m from the centre, near both structures.
            server.Console($"tp {id} {center.X + 0.5f} 0 {center.Z}");

            p.Command("CmdCraftOpen");
            server.Frames(2);
            CraftStateMessage state = p.Last<CraftStateMessage>();
            Assert.True(state.NearWorkbench);
            Assert.False(state.StoveLit);
            Assert.Contains("knife", state.RecipeIds);
            Assert.DoesNotContain("clean_water", state.RecipeIds);
            // The knife is listed but cannot be crafted yet, and the stove recipe is absent while
            // the stove is unlit.
            Assert.False(state.Craftable[Array.IndexOf(state.RecipeIds, "knife")]);

            // Without the parts the knife is refused; with them it replaces them.
            p.Command("CmdCraft", w => w.WriteString("knife"));
            server.Frames(2);
            Assert.Contains("Не хватает", p.Last<NotificationMessage>().Text);
            // The refused craft leaves only the starter knife.
            Assert.Equal(1, Record(server, p).Inventory.CountOf("knife"));
            server.Console($"give {id} scrap 3");
            server.Console($"give {id} cloth 1");
            p.Command("CmdCraft", w => w.WriteString("knife"));
            server.Frames(2);
            Assert.Equal(2, p.Player.InvItemIds.Count(item => item == "knife"));
            // The recipe used all three scrap, so no scrap slot is left.
            Assert.Equal(-1, SlotOf(p, "scrap"));

            // A lit stove adds the cooking recipes.
            server.Console($"give {id} coal 1");
            HouseStructureRecord stove = house.Structures.First(st => st.Kind == HouseStructureKind.Stove);
            // Coal is given before the module action, so the stove has fuel to light.
            p.Command("CmdModuleAction", w => { w.WriteVarInt(house.Id); w.WriteVarInt(stove.Id); w.WriteByte(0); });
            p.Command("CmdCraftOpen");
            server.Frames(2);
            state = p.Last<CraftStateMessage>();
            Assert.True(state.StoveLit);
            Assert.True(state.Craftable[Array.IndexOf(state.RecipeIds, "clean_water")]);
        }

        [Fact]
        public void TradersComeWalkAndGoAndTradeAtTheShownPrices()
        {
            using var server = new TestServer();
            RemotePlayer p = server.Enter("Volkov");
            int id = p.Player.PlayerId;
            TraderScheduler scheduler = server.Runtime.Traders.Scheduler;

            // The admin command puts a supplier before the player; its panel shows prices that buy and sell keep.
            server.Console($"admin {id} mod");
            Say(server, p, "/spawn_trader supplier");
            // The newly spawned trader is the last one in the list.
            TraderRecord supplier = scheduler.All.Last();
            Assert.Equal(TraderKind.Supplier, supplier.Kind);
            p.Command("CmdTradeOpen", w => w.WriteVarUInt(supplier.NetId));
            server.Frames(2);
            TradeStateMessage panel = p.Last<TradeStateMessage>();
            Assert.Equal(supplier.NetId, panel.TraderNetId);
            // The player's starting wallet is 25.
            Assert.Equal(25, panel.Wallet);
            // Takes the first stocked row the wallet can afford. First throws if there is none.
            NetTradeStock goods = panel.Stock.First(row => row.Count > 0 && row.UnitPrice <= 25);
            p.Command("CmdTradeBuy", w => { w.WriteVarUInt(supplier.NetId); w.WriteVarInt(goods.Slot); w.WriteVarInt(1); });
            server.Frames(2);
            Assert.Equal(25 - goods.UnitPrice, p.Last<TradeStateMessage>().Wallet);
            // The trader's own stock drops by one.
            Assert.Equal(goods.Count - 1, supplier.Stock[goods.Slot].Count);
            Assert.True(Record(server, p).Inventory.CountOf(goods.ItemId) >= 1);
            // The bandage comes from the starter kit. Its sell row carries the price and inventory
            // slot to use.
            NetTradeSell bandage = p.Last<TradeStateMessage>().Sell.First(row => row.ItemId == ItemCatalog.Bandage);
            int wallet = p.Last<TradeStateMessage>().Wallet;
            p.Command("CmdTradeSell", w => { w.WriteVarUInt(supplier.NetId); w.WriteVarInt(bandage.InventorySlot); w.WriteVarInt(1); });
            server.Frames(2);
            Assert.Equal(wallet + bandage.UnitPrice, p.Last<TradeStateMessage>().Wallet);
            Assert.Equal(bandage.Count - 1, Record(server, p).Inventory.CountOf(ItemCatalog.Bandage));

            // The first try comes before the chunks around the new player have loaded; the retry a
            // minute later on the wall clock is brought forward.
            server.Frames(20);
            // The private field name must match the scheduler's, or GetField returns null and this
            // line throws. Setting it to 0 makes the next spawn due at once.
            typeof(TraderScheduler).GetField("nextSpawnAtUnix", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scheduler, 0L);
            Assert.True(server.RunUntil(() => scheduler.Count == TraderScheduler.MaxTraders, 20));
            TraderRecord scavenger = scheduler.All.First(t => t.Kind == TraderKind.Scavenger);
            Assert.Contains(p.All<TraderEventMessage>(), m => m.Kind == TraderEventKind.Spawn && m.NetId == scavenger.NetId);
            Vec3 start = scavenger.Position;
            server.Frames(20);
            TraderEventMessage walk = p.All<TraderEventMessage>().Last(m => m.NetId == scavenger.NetId);
            Assert.Equal(TraderEventKind.Update, walk.Kind);
            // The scavenger moved more than 0.3 m in 20 frames.
            Assert.True(Vec3.Distance(start, Zendenia.Net.Adapters.PlayerNet.ToVec3(walk.Position)) > 0.3f);

            // A standing trader whose time is up is moved to another road spot.
            supplier.ExpiresAtUnix = 0;
            server.Frames(2);
            TraderEventMessage moved = p.All<TraderEventMessage>().Last(m => m.NetId == supplier.NetId);
            Assert.Equal(TraderEventKind.Update, moved.Kind);
            // The update carries the supplier's new position.
            Assert.Equal(supplier.Position.X, moved.Position.x);

            // Out of reach the panel closes; far from any road the traders' time runs out and they leave.
            Vec3 wild = Enumerable.Range(1, 200).Select(k => new Vec3(40f * k, 0f, 300f))
                .First(v => RoadNetwork.DistanceToRoad(server.Config.WorldSeed, v.X, v.Z, out _) > 70f);
            server.Console($"tp {id} {wild.X} 0 {wild.Z}");
            p.Command("CmdTradeBuy", w => { w.WriteVarUInt(supplier.NetId); w.WriteVarInt(goods.Slot); w.WriteVarInt(1); });
            server.Frames(20);
            // A buy attempted from that far away closes the panel.
            Assert.True(p.Last<TradeStateMessage>().Close);
            foreach (TraderRecord trader in scheduler.All) trader.ExpiresAtUnix = 0;
            server.Frames(2);
            // With every trader expired, one remains and the supplier is despawned.
            Assert.Equal(1, scheduler.Count);
            Assert.Contains(p.All<TraderEventMessage>(), m => m.Kind == TraderEventKind.Despawn && m.NetId == supplier.NetId);
        }

        [Fact]
        public void BodyStatsReachThePlayerAndSleepersVoteTheNightAway()
        {
            using var server = new TestServer();
            RemotePlayer a = server.Enter("Volkov");
            RemotePlayer b = server.Enter("Sokol");
            PlayerRecord record = Record(server, a);

            // Each second the body advances and is pushed to its owner.
            server.Frames(50);
            Assert.True(record.Body.Food < 100f);
            Assert.True(record.Body.Warmth < 100f);
            Assert.Equal(record.Body.Food, a.Player.Food);
            Assert.Equal(record.Body.Warmth, a.Player.Warmth);
            Assert.Equal(record.Body.Fatigue, a.Player.Fatigue);

            // One of two asleep is short of 70 %; once the other has left, the night is skipped.
            HouseRecord house = ClaimHouse(server, a);
            Vec3 center = house.Bounds.Center;
            server.Console($"give {a.Player.PlayerId} bed 1");
            Say(server, a, $"/place bed {center.X + 1.5f} {center.Z}");
            HouseStructureRecord bed = house.Structures.First(st => st.Kind == HouseStructureKind.Bed);
            server.Console($"tp {a.Player.PlayerId} {center.X} 0 {center.Z}");
            server.Console("time 22");
            // Fatigue is set to 50 before sleeping so the drop afterwards is visible.
            record.Body.Fatigue = 50f;
            // Module action 2 on the bed puts the player to sleep.
            a.Command("CmdModuleAction", w => { w.WriteVarInt(house.Id); w.WriteVarInt(bed.Id); w.WriteByte(2); });
            server.Frames(30);
            Assert.True(a.Player.Sleeping);
            // One of two players asleep is 50 %, so the hour is not skipped.
            Assert.InRange(server.Runtime.GameHour, 22f, 23f);
            b.Client.Disconnect();
            server.Frames(30);
            // With the other player gone, one of one is asleep and the clock jumps to morning.
            Assert.InRange(server.Runtime.GameHour, 6f, 7f);
            Assert.False(a.Player.Sleeping);
            Assert.True(a.Player.Fatigue < 5f);
            Assert.Equal(house.Id, record.BedSpawnHouseId);

            // Death now brings the player back at that bed.
            record.Body.Hp = 0f;
            server.Frames(2);
            Assert.True(a.Player.IsDead);
            a.Command("CmdRespawn");
            server.Frames(2);
            // Respawn is within 0.9 m of the bed.
            Assert.InRange(Vec3.Distance(bed.Position, Feet(a.Player)), 0f, 0.9f);
        }

        [Fact]
        public void PricesFollowShortagesDiscountsAndHousesOwned()
        {
            long now = 1_000_000L;
            // Both services read the time from `now`, so advancing the variable moves their clock.
            var economy = new EconomyService(1UL, () => now);
            var scheduler = new TraderScheduler(economy, 1UL, () => now);
            Assert.True(scheduler.TrySpawn(TraderKind.Supplier, Vec3.Zero, Vec3.Zero, out TraderRecord supplier, out _));
            var inventories = new InventoryService();
            var buyer = new PlayerRecord { Id = 1, Name = "buyer" };
            // The buyer's wallet is 100 tickets.
            inventories.TryAdd(buyer, ItemCatalog.Ticket, 100, out _, out _);
            int canned = supplier.Stock.FindIndex(slot => slot.ItemId == ItemCatalog.Canned);

            // A shortage lifts the price by its share until it runs out; a discount lowers the total.
            Assert.Equal(14, economy.SellToPlayerPrice(ItemCatalog.Canned, 0, supplier));
            economy.StartShortage(EconomyService.CategoryOf(ItemCatalog.Canned), 0.5f, now, 600f);
            // A 0.5 shortage lifts the price by half: 14 × 1.5 = 21.
            Assert.Equal(21, economy.SellToPlayerPrice(ItemCatalog.Canned, 0, supplier));
            int tickets = buyer.Inventory.CountOf(ItemCatalog.Ticket);
            Assert.True(economy.TryBuy(buyer, supplier, canned, 2, inventories, 0, 10, out int paid, out _));
            // Two cans at 21 with a 10 % discount: 42 × 90 / 100 = 37 in integer division.
            Assert.Equal(21 * 2 * 90 / 100, paid);
            Assert.Equal(tickets - paid, buyer.Inventory.CountOf(ItemCatalog.Ticket));
            now += 601;
            // At 601 s the 600 s shortage is over, and Tick clears it.
            economy.Tick(0f, now);
            Assert.Equal(14, economy.SellToPlayerPrice(ItemCatalog.Canned, 0, supplier));

            // A door costs more for each house owned; a price past the wallet takes nothing.
            Assert.Equal(350 * 8, economy.SellToPlayerPrice(ItemCatalog.DoorTier1, 1, supplier));
            tickets = buyer.Inventory.CountOf(ItemCatalog.Ticket);
            int door = supplier.Stock.FindIndex(slot => slot.ItemId == ItemCatalog.DoorTier1);
            Assert.False(economy.TryBuy(buyer, supplier, door, 1, inventories, 1, out _, out string refused));
            Assert.NotEmpty(refused);
            // A refused buy takes no tickets and gives no door.
            Assert.Equal(tickets, buyer.Inventory.CountOf(ItemCatalog.Ticket));
            Assert.Equal(0, buyer.Inventory.CountOf(ItemCatalog.DoorTier1));

            // A supplier buys medicine back at 40 % and no raw goods; the scavenger takes those.
            Assert.Equal(2, economy.BuyFromPlayerPrice(ItemCatalog.Bandage, TraderKind.Supplier));
            // A supplier pays 0 for scrap while a scavenger pays 2.
            Assert.Equal(0, economy.BuyFromPlayerPrice(ItemCatalog.Scrap, TraderKind.Supplier));
            Assert.Equal(2, economy.BuyFromPlayerPrice(ItemCatalog.Scrap, TraderKind.Scavenger));
        }

        [Fact]
        public void PelletsAddUpWallsStopShotsAndHpEndsAtZero()
        {
            var combat = new CombatService(new DamageService());
            var grid = new AabbGrid(4f);
            // A wall 4 m wide and 3 m high spans z 5 to 5.5.
            grid.Add(new Aabb(new Vec3(-2f, 0f, 5f), new Vec3(2f, 3f, 5.5f)));
            var shooter = new PlayerRecord { Id = 1, Name = "a", Inventory = InventoryData.CreateStarterKit() };
            shooter.Inventory.Add(ItemCatalog.SawedOff, 1);
            shooter.Inventory.Add(ItemCatalog.ShellAmmo, 2);
            int gun = shooter.Inventory.FindSlot(ItemCatalog.SawedOff);
            var victim = new PlayerRecord { Id = 2, Name = "b", Body = new BodyState() };
            var target = new CombatTarget { PlayerId = 2, Feet = new Vec3(0f, 0f, 3f), Payload = victim };
            var targets = new List<CombatTarget> { target };
            Vec3 eye = new Vec3(0f, 1.62f, 0f);

            // With nothing loaded the attack is not accepted.
            Assert.False(combat.Attack(shooter, gun, eye, new Vec3(0f, 0f, 1f), targets, grid, 0d).Accepted);
            Assert.True(combat.Reload(shooter, gun).Success);
            // Aims at the victim's chest, 1.1 m above its feet at z 3.
            AttackResult close = combat.Attack(shooter, gun, eye, new Vec3(0f, 1.1f, 3f) - eye, targets, grid, 0d);
            // All 6 pellets are fired, and together they deal more than 9 damage.
            Assert.Equal(6, close.PelletsFired);
            Assert.True(close.DamageDealt > 9f);
            Assert.Equal(100f - close.DamageDealt, victim.Body.Hp, 1);

            target.Feet = new Vec3(0f, 0f, 8f);
            // A victim at z 8 stands behind the wall, so the shot does not hit and hp is
            // unchanged.
            Assert.False(combat.Attack(shooter, gun, eye, new Vec3(0f, 1.1f, 8f) - eye, targets, grid, 2d).Hit);
            Assert.Equal(100f - close.DamageDealt, victim.Body.Hp, 1);

            shooter.Inventory.Add(ItemCatalog.ShellAmmo, 2);
            Assert.True(combat.Reload(shooter, gun).Success);
            target.Feet = new Vec3(0f, 0f, 3f);
            victim.Body.Hp = 5f;
            // With hp 5, the hit kills and hp stops at 0, not below it.
            AttackResult kill = combat.Attack(shooter, gun, eye, new Vec3(0f, 1.1f, 3f) - eye, targets, grid, 4d);
            Assert.True(kill.KilledTarget);
            Assert.Equal(0f, victim.Body.Hp);
        }

        static void Say(TestServer server, RemotePlayer player, string line)
        {
            player.Command("CmdChat", w => w.WriteString(line));
            server.Frames(2);
        }

        /// <summary>Claims the nearest intact building with a doorway through /claim, as a player does.</summary>
        static HouseRecord ClaimHouse(TestServer server, RemotePlayer player)
        {
            int id = player.Player.PlayerId;
            // The door item is what the claim command consumes.
            server.Console($"give {id} door_1 1");
            // The chunks around the new player load first.
            server.Frames(20);
            Vec3 feet = Feet(player.Player);
            // Takes buildings from loaded chunks, both Buildings and OwnedBuildings, that are
            // intact, have a doorway and are not yet owned, nearest first.
            var buildings = server.Runtime.World.LoadedChunkLayouts.SelectMany(c => c.Buildings.Concat(c.OwnedBuildings))
                .Where(b => b != null && !b.IsRuined && b.Doorways != null && b.Doorways.Length > 0 && !server.Runtime.Houses.Ownership.TryGetByBuilding(b.Id, out _))
                .OrderBy(b => Vec3.Distance(b.Bounds.Center, feet)).ToList();
            foreach (var building in buildings)
            {
                Vec3 door = building.Doorways[0].Position;
                // Teleports to the first doorway and tries a claim. It returns as soon as
                // ownership is recorded, otherwise it tries the next building.
                server.Console($"tp {id} {door.X} 0 {door.Z}");
                Say(server, player, "/claim door_1");
                if (server.Runtime.Houses.Ownership.TryGetByBuilding(building.Id, out HouseRecord house)) return house;
            }
            throw new InvalidOperationException("no house claimed");
        }

        /// <summary>Puts the attacker 3 m from a mortal NPC with a clear line to it, once the walls around have loaded.</summary>
        static CombatNpcTarget FindInSight(TestServer server, RemotePlayer attacker, Action<List<CombatNpcTarget>, PlayerRecord> system, List<CombatNpcTarget> npcs)
        {
            // The ids are copied into a list because `npcs` is cleared and refilled inside the
            // loop.
            foreach (int npcId in npcs.Where(n => !n.Immortal).Select(n => n.NpcId).ToList())
            {
                Vec3 feet = npcs.First(n => n.NpcId == npcId).Feet;
                // Standing 8 m away first lets the walls around the NPC load before the line of
                // sight is checked.
                server.Console($"tp {attacker.Player.PlayerId} {feet.X} 0 {feet.Z + 8f}");
                server.Frames(20);
                npcs.Clear();
                system(npcs, server.Runtime.Players.Get(attacker.Player.PlayerId));
                CombatNpcTarget npc = npcs.First(n => n.NpcId == npcId);
                for (int k = 0; k < 8; k++)
                {
                    // Eight spots 45° apart at 3 m. For example, k = 2 gives angle π/2 and a spot
                    // 3 m along +x.
                    float angle = k * Mathf.PI / 4f;
                    Vec3 spot = npc.Feet + new Vec3(Mathf.Sin(angle) * 3f, 0f, Mathf.Cos(angle) * 3f);
                    // Skips a spot that a 0.3 by 1.7 body would not fit, or where an obstacle lies
                    // between eye height and the NPC's chest.
                    if (GameWorld.Collision.IsBlocked(spot + new Vec3(0f, 0.1f, 0f), 0.3f, 1.7f)
                        || Ballistics.IsObstacleCloser(GameWorld.Collision.Grid, spot + new Vec3(0f, 1.62f, 0f), npc.Feet + new Vec3(0f, 1.1f, 0f), out _, out _)) continue;
                    // The caller re-reads the NPC's feet when firing, since the returned copy is
                    // from before the teleport.
                    server.Console($"tp {attacker.Player.PlayerId} {spot.X} 0 {spot.Z}");
                    return npc;
                }
            }
            throw new InvalidOperationException("no NPC in sight");
        }

        static Vec3 Feet(Zendenia.Net.Adapters.PlayerNet net) => Zendenia.Net.Adapters.PlayerNet.ToVec3(net.transform.position);

        /// <summary>
        /// Aims from the attacker's eyes at a point above the target's feet (its chest unless told) and
        /// attacks with a quick slot. A positive pitch looks down, as the client's view does.
        /// </summary>
        static void Attack(TestServer server, RemotePlayer attacker, int quick, Vec3 target, float height = 1.1f) => Attack(server, attacker, quick, () => target, height);

        static void Attack(TestServer server, RemotePlayer attacker, int quick, Func<Vec3> targetNow, float height = 1.1f)
        {
            // Every attack first waits 20 frames, so calls made back to back are spaced apart.
            server.Frames(20);
            Vec3 target = targetNow();
            Vec3 eye = Feet(attacker.Player) + new Vec3(0f, 1.62f, 0f);
            Vec3 to = target + new Vec3(0f, height, 0f) - eye;
            // Yaw uses the same Atan2(x, z) convention as the client.
            float yaw = Mathf.Atan2(to.X, to.Z) * Mathf.Rad2Deg;
            // The elevation is negated so a positive pitch looks down. For example, a chest 1.2 m
            // ahead and 0.52 m below the eye gives Atan2(-0.52, 1.2) ≈ -23.4°, so pitch ≈ +23.4.
            float pitch = -Mathf.Atan2(to.Y, Mathf.Sqrt(to.X * to.X + to.Z * to.Z)) * Mathf.Rad2Deg;
            // Writes the quick slot, then the yaw, then the pitch.
            attacker.Command("CmdAttack", w => { w.WriteVarInt(quick); w.WriteFloat(yaw); w.WriteFloat(pitch); });
            server.Frames(2);
        }
    }
}
