using System;
using System.Linq;
using Mirror;
using Xunit;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Auth;
using Zendenia.Net.Messages;

namespace Zendenia.Tests.Server
{
    /// <summary>
    /// Houses through the server's start, player connections, PlayerNet's commands and chat
    /// commands. The world is the default seed's: the intact shack #3489660932 near the arrival
    /// point spans (54, 0)-(61, 6) with its doorway at (58.41, 0).
    /// </summary>
    public class HouseTests
    {
        /// <summary>
        /// Shared password for accounts the tests create.
        /// </summary>
        internal const string Pass = "secret-pass";
        /// <summary>
        /// Building id of the shack described in the summary above.
        /// </summary>
        const uint Shack = 3489660932u;
        const uint NearHouse = 3489660931u; // (46, 14)-(55, 22), doorway (49.51, 14)
        const uint Warehouse = 3489660929u; // (-118, -36)-(-100, -22), doorway (-110.44, -36), 31 m from control point 2

        /// <summary>Console teleport, then frames for the chunks around the spot to load.</summary>
        internal static void Tp(TestServer server, RemotePlayer player, float x, float z)
        {
            // Invariant formatting keeps the decimal point a dot whatever the machine's culture,
            // so the console can parse the coordinates; y is 0.
            server.Console(FormattableString.Invariant($"tp {player.Player.PlayerId} {x} 0 {z}"));
            // Twelve frames give the chunks around the new spot time to load before the next
            // command.
            server.Frames(12);
        }

        /// <summary>
        /// Console give; the count defaults to one.
        /// </summary>
        internal static void Give(TestServer server, RemotePlayer player, string item, int count = 1)
            => server.Console($"give {player.Player.PlayerId} {item} {count}");

        /// <summary>A chat line; returns the system replies that came back.</summary>
        internal static string Say(TestServer server, RemotePlayer player, string line)
            => Await<ChatMessage>(server, player, () => player.Command("CmdChat", w => w.WriteString(line)), m => m.Text);

        /// <summary>One of PlayerNet's commands; returns the notifications that came back.</summary>
        internal static string Cmd(TestServer server, RemotePlayer player, string command, Action<NetworkWriter> args = null)
            => Await<NotificationMessage>(server, player, () => player.Command(command, args), m => m.Text);

        internal static string Await<T>(TestServer server, RemotePlayer player, Action send, Func<T, string> text)
        {
            // Counted before sending, so only replies to this send are returned.
            int before = player.All<T>().Count();
            send();
            // Runs until at least one new message of type T arrives, passing 40 as RunUntil's
            // second argument.
            server.RunUntil(() => player.All<T>().Count() > before, 40);
            // Two more frames collect any replies that follow the first; all new ones are joined
            // with newlines.
            server.Frames(2);
            return string.Join("\n", player.All<T>().Skip(before).Select(text));
        }

        internal static HouseRecord ClaimShack(TestServer server, RemotePlayer owner)
        {
            // Claiming needs a door item; door_1 gives the house a door I.
            Give(server, owner, "door_1");
            // Just outside the shack's doorway at (58.41, 0).
            Tp(server, owner, 58.4f, -1f);
            Assert.Contains("теперь ваш", Say(server, owner, "/claim"));
            // Looked up by building id, so callers get the server's house record.
            return server.Runtime.Houses.Ownership.FindByBuilding(Shack);
        }

        /// <summary>
        /// The player's server-side record, read from the player store.
        /// </summary>
        static PlayerRecord Record(TestServer server, RemotePlayer player) => server.Runtime.Players.Get(player.Player.PlayerId);

        static int Count(TestServer server, RemotePlayer player, string item) => Record(server, player).Inventory.CountOf(item);

        /// <summary>CmdPlaceHouseItem's arguments, at the player's height (the floor inside).</summary>
        static Action<NetworkWriter> PlaceArgs(RemotePlayer player, HouseRecord house, string item, float x, float z) => w =>
        {
            // Writes house id, item id, position and a rotation of 0. The player's own height puts
            // the item on the floor the player stands on.
            w.WriteVarInt(house.Id); w.WriteString(item); w.WriteVector3(new UnityEngine.Vector3(x, player.Player.transform.position.y, z)); w.WriteFloat(0f);
        };

        static HouseStructureRecord Place(TestServer server, RemotePlayer player, HouseRecord house, string item, float x, float z)
        {
            // Gives exactly the one item to place, asserts placement succeeded and returns the
            // newest structure, so it suits structures rather than containers.
            Give(server, player, item);
            Assert.Contains("Установлено", Cmd(server, player, "CmdPlaceHouseItem", PlaceArgs(player, house, item, x, z)));
            return house.Structures.Last();
        }

        /// <summary>
        /// The process's own client, made as ClientEntry makes it: the player is asked for once
        /// the client is ready.
        /// </summary>
        [Fact]
        public void ClaimListAndUnclaimHouses()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            server.Register("Bob", Pass);
            // Joined through the process's own client rather than as a RemotePlayer.
            PlayerNet bob = server.Join("Bob", Pass);
            HouseStateMessage seen = default;
            // The handler keeps the latest house list the main client receives.
            Action<HouseStateMessage> onHouses = m => seen = m;
            // The event is static, so the finally block must remove the handler or it would
            // outlive this test.
            ClientNetEvents.HouseStateReceived += onHouses;
            try
            {
                server.Console($"tp {bob.PlayerId} 50 0 -6");
                HouseRecord shack = ClaimShack(server, anna);
                // ClaimShack used door_1, so this house has door tier 1.
                Assert.Equal(1, shack.DoorTier);
                // The main client has a handler for the house list and stays connected.
                server.RunUntil(() => seen.Houses != null && seen.Houses.Any(h => h.HouseId == shack.Id));
                Assert.True(NetworkClient.active);
                // The owner's own client also lists the house, with the owner's id.
                Assert.Contains(anna.Last<HouseStateMessage>().Houses, h => h.HouseId == shack.Id && h.OwnerId == anna.Player.PlayerId);

                // The second house, with a door II, through the door command.
                Give(server, anna, "door_2");
                // Just outside the near house's doorway at (49.51, 14).
                Tp(server, anna, 49.5f, 13f);
                // CmdClaimDoor takes the building id, doorway index 0 and the door item.
                Assert.Contains("Дом #", Cmd(server, anna, "CmdClaimDoor", w => { w.WriteVarUInt(NearHouse); w.WriteVarInt(0); w.WriteString("door_2"); }));
                HouseRecord second = server.Runtime.Houses.Ownership.FindByBuilding(NearHouse);
                // door_2 gives the second house a door II.
                Assert.Equal(2, second.DoorTier);
                // 2/3: the owner holds two houses of at most three.
                Assert.Contains("Ваши дома: 2/3", Say(server, anna, "/house"));

                // /unclaim takes the house id; the record leaves both the ownership store and the
                // owner's house list.
                Assert.Contains("снесён", Say(server, anna, "/unclaim " + second.Id));
                Assert.Null(server.Runtime.Houses.Ownership.Get(second.Id));
                Assert.DoesNotContain(anna.Last<HouseStateMessage>().Houses, h => h.HouseId == second.Id);
                Assert.Contains("Ваши дома: 1/3", Say(server, anna, "/house"));
            }
            finally
            {
                ClientNetEvents.HouseStateReceived -= onHouses;
            }
        }

        [Fact]
        public void DoorsOpenForOwnerAndGuestsAndBreakUnderAStrangersAttack()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            RemotePlayer bob = server.Enter("Bob");
            HouseRecord house = ClaimShack(server, anna);
            // The second player stands outside the doorway with no access yet.
            Tp(server, bob, 58.4f, -1.5f);
            // CmdToggleDoor's arguments: house id, and true to open.
            Action<NetworkWriter> open = w => { w.WriteVarInt(house.Id); w.WriteBool(true); };

            // Refused while the player is neither owner nor guest.
            Assert.Contains("заперта", Cmd(server, bob, "CmdToggleDoor", open));
            Assert.Contains("выдан", Say(server, anna, $"/guest add {house.Id} {bob.Player.PlayerId}"));
            // As a guest, the same command opens the door.
            Assert.Contains("Дверь открыта", Cmd(server, bob, "CmdToggleDoor", open));
            Assert.True(house.DoorOpen);
            // The owner's /door closes it again.
            Assert.Contains("закрыта", Say(server, anna, "/door"));
            Assert.False(house.DoorOpen);
            Assert.Contains("отозван", Say(server, anna, $"/guest remove {house.Id} {bob.Player.PlayerId}"));
            // Removing the guest takes the access away at once.
            Assert.Contains("заперта", Cmd(server, bob, "CmdToggleDoor", open));

            // A crowbar does 8 a blow: a door I (300) gives way at the 38th.
            Give(server, bob, "crowbar");
            int blows = 0;
            string last = string.Empty;
            // Capped at 100 blows, so a door that never breaks still ends the loop.
            while (!house.DoorBroken && blows < 100)
            {
                last = Cmd(server, bob, "CmdDoorAttack", w => w.WriteVarInt(house.Id));
                blows++;
            }
            // 300 / 8 = 37.5, rounded up to 38 blows.
            Assert.Equal((int)Math.Ceiling(HouseItems.DoorHpOfTier(1) / 8f), blows);
            Assert.Contains("Замок сломан", last);
            // A broken door is left open.
            Assert.True(house.DoorOpen);
        }

        [Fact]
        public void PlacesAContainerInsideAndAStructureInTheYard()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            HouseRecord house = ClaimShack(server, anna);
            // Inside the shack, which spans x 54-61 and z 0-6.
            Tp(server, anna, 57f, 3f);
            Give(server, anna, "crate");

            // z 6.5 is past the shack's far wall at z 6, so the container is refused as outside.
            Assert.Contains("только внутри", Cmd(server, anna, "CmdPlaceHouseItem", PlaceArgs(anna, house, "crate", 57f, 6.5f)));
            // (58.4, 1) lies just inside the doorway at (58.41, 0), and placement there is
            // refused.
            Assert.Contains("дверной проём", Cmd(server, anna, "CmdPlaceHouseItem", PlaceArgs(anna, house, "crate", 58.4f, 1f)));
            // (55.5, 4.5) is inside and clear, so the crate becomes a container and leaves the
            // inventory.
            Assert.Contains("хранилище #", Cmd(server, anna, "CmdPlaceHouseItem", PlaceArgs(anna, house, "crate", 55.5f, 4.5f)));
            Assert.Single(house.Containers);
            Assert.Equal(0, Count(server, anna, "crate"));

            // Outside, east of the wall at x 61, for the yard structure.
            Tp(server, anna, 63f, 3f);
            Give(server, anna, "rain_barrel");
            // x 61.2 is 0.2 m from the wall and is refused by the adjoining rule; x 63.5, 2.5 m
            // off, is accepted.
            Assert.Contains("примыкать", Say(server, anna, "/place rain_barrel 61.2 3"));
            Assert.Contains("RainBarrel установлена", Say(server, anna, "/place rain_barrel 63.5 3"));
            // A rain barrel becomes a structure, not a container.
            Assert.Equal(HouseStructureKind.RainBarrel, house.Structures.Single().Kind);
        }

        [Fact]
        public void ContainersOpenAndMoveItemsWithTheExpectedVersion()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            HouseRecord house = ClaimShack(server, anna);
            Tp(server, anna, 57f, 3f);
            Give(server, anna, "crate");
            Assert.Contains("хранилище #", Cmd(server, anna, "CmdPlaceHouseItem", PlaceArgs(anna, house, "crate", 55.5f, 4.5f)));
            HouseContainerRecord crate = house.Containers.Single();
            Give(server, anna, "nails", 10);
            // Ten nails; their slot index is sent with the transfer.
            int slot = Record(server, anna).Inventory.FindSlot("nails");

            // Opening returns the container's current version, which each transfer quotes.
            ContainerStateMessage opened = OpenContainer(server, anna, house.Id, crate.Id);
            Assert.False(opened.Close);
            Assert.Equal(crate.Version, opened.Version);
            // Writes house id, container id, direction, source slot, count and the version the
            // client last saw.
            Action<NetworkWriter> transfer(int direction, int from, int count, uint version) => w =>
            {
                w.WriteVarInt(house.Id); w.WriteVarInt(crate.Id); w.WriteVarInt(direction); w.WriteVarInt(from); w.WriteVarInt(count); w.WriteVarUInt(version);
            };
            // Direction 0 moves 6 of the 10 nails from the inventory slot into the crate.
            anna.Command("CmdContainerTransfer", transfer(0, slot, 6, opened.Version));
            server.Frames(4);
            ContainerStateMessage after = anna.Last<ContainerStateMessage>();
            // The move bumps the version by one.
            Assert.Equal(opened.Version + 1, after.Version);
            Assert.Equal(new[] { "nails" }, after.Slots.Where(s => s.Count > 0).Select(s => s.ItemId));
            // 10 − 6 = 4 nails left in the inventory.
            Assert.Equal(4, Count(server, anna, "nails"));

            // A move made on the old view is refused.
            Assert.Contains("изменилось", Cmd(server, anna, "CmdContainerTransfer", transfer(1, 0, 6, opened.Version)));
            // The chat command takes 2 from crate slot 0 with no version: the crate goes from 6 to
            // 4 and the inventory from 4 to 6.
            Assert.Contains("взято 2", Say(server, anna, $"/store take {house.Id} {crate.Id} 0 2"));
            Assert.Equal(6, Count(server, anna, "nails"));
            // The list shows the 4 nails left in the crate.
            Assert.Contains("×4", Say(server, anna, $"/store list {house.Id} {crate.Id}"));
            // Someone with no access to the house does not see what it keeps.
            RemotePlayer bob = server.Enter("Bob");
            // A player with no access to the house gets no listing of its contents.
            Assert.DoesNotContain("×4", Say(server, bob, $"/store list {house.Id} {crate.Id}"));
        }

        static ContainerStateMessage OpenContainer(TestServer server, RemotePlayer player, int houseId, int containerId)
        {
            // Waits for the container state; the text selector returns nothing because only the
            // message itself is used.
            Await<ContainerStateMessage>(server, player, () => player.Command("CmdOpenContainer", w => { w.WriteVarInt(houseId); w.WriteVarInt(containerId); }), m => string.Empty);
            return player.Last<ContainerStateMessage>();
        }

        [Fact]
        public void RainBarrelFillsOverTimeAndGivesCleanWater()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            HouseRecord house = ClaimShack(server, anna);
            Tp(server, anna, 63f, 3f);
            // East of the shack, in the yard, like the barrel in the placement test.
            HouseStructureRecord barrel = Place(server, anna, house, "rain_barrel", 63.5f, 3f);
            // A new barrel starts empty.
            Assert.Contains("пуста", Say(server, anna, $"/barrel {house.Id} {barrel.Id}"));

            // The barrel's clock is set two rain periods (2 × 120 s) back, as if they had passed.
            server.Frames(25);
            Assert.True(barrel.LastFillUnix > 0);
            // Moving the stamp back 240 s makes the next update count two 120 s rain periods, one
            // water each.
            barrel.LastFillUnix -= 2 * 120;
            server.Frames(25);
            Assert.Equal(2, barrel.Water);

            // The command takes 1 of the 2; the barrel holds at most 10.
            Assert.Contains("Собрано воды: 1. В бочке осталось 1/10", Cmd(server, anna, "CmdBarrelTake", w => { w.WriteVarInt(house.Id); w.WriteVarInt(barrel.Id); }));
            // Asking for 5 through chat yields only the 1 left, so the inventory holds 2 clean
            // water and the barrel none.
            Assert.Contains("Набрано чистой воды: 1", Say(server, anna, $"/barrel {house.Id} {barrel.Id} 5"));
            Assert.Equal(2, Count(server, anna, "clean_water"));
            Assert.Equal(0, barrel.Water);

            // A barrel that stood full for a long spell saves none of that time for after a take.
            barrel.Water = 10;
            barrel.LastFillUnix -= 5 * 120;
            server.Frames(25);
            Cmd(server, anna, "CmdBarrelTake", w => { w.WriteVarInt(house.Id); w.WriteVarInt(barrel.Id); });
            server.Frames(25);
            // After one is taken, the 25 frames add nothing back, leaving 9: the time spent full
            // did not carry over.
            Assert.Equal(9, barrel.Water);
        }

        [Fact]
        public void StallSellsToAnotherPlayerAndPaysTheTakingsLessTheTax()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            RemotePlayer bob = server.Enter("Bob");
            Give(server, anna, "door_1");
            // Just outside the warehouse doorway at (-110.44, -36).
            Tp(server, anna, -110.4f, -37f);
            Assert.Contains("теперь ваш", Say(server, anna, "/claim"));
            HouseRecord house = server.Runtime.Houses.Ownership.FindByBuilding(Warehouse);
            Tp(server, anna, -104f, -41f);
            // The stall stands in the warehouse yard.
            HouseStructureRecord stall = Place(server, anna, house, "street_stall", -104f, -39.5f);
            Give(server, anna, "canned", 3);
            int slot = Record(server, anna).Inventory.FindSlot("canned");
            // Arguments: house, stall, stall slot, inventory slot, count, a price of 100 and
            // ticket as the currency item.
            Action<NetworkWriter> list(int stallSlot, int count) => w =>
            {
                w.WriteVarInt(house.Id); w.WriteVarInt(stall.Id); w.WriteVarInt(stallSlot); w.WriteVarInt(slot); w.WriteVarInt(count); w.WriteVarInt(100); w.WriteString("ticket");
            };
            Assert.Contains("выставлен", Cmd(server, anna, "CmdStallList", list(0, 1)));
            Assert.Contains("выставлен", Cmd(server, anna, "CmdStallList", list(1, 1)));
            // Unlisting slot 1 returns its can to the inventory.
            Assert.Contains("снят", Cmd(server, anna, "CmdStallUnlist", w => { w.WriteVarInt(house.Id); w.WriteVarInt(stall.Id); w.WriteVarInt(1); }));
            // The chat form lists into slot 2. With slots 0 and 2 holding one can each, one of the
            // three stays in the inventory.
            Assert.Contains("выставлен в слот 2", Say(server, anna, $"/stall list {house.Id} {stall.Id} 2 {slot} 1 100"));
            Assert.Equal(1, Count(server, anna, "canned"));

            Give(server, bob, "ticket", 300);
            // Baselines taken after the give, so the checks measure only the sales.
            int bobTickets = Count(server, bob, "ticket"), annaTickets = Count(server, anna, "ticket");
            // Beside the stall for opening and buying.
            Tp(server, bob, -103f, -41.5f);
            Await<StallStateMessage>(server, bob, () => bob.Command("CmdOpenStall", w => { w.WriteVarInt(house.Id); w.WriteVarInt(stall.Id); }), m => string.Empty);
            StallStateMessage view = bob.Last<StallStateMessage>();
            Assert.Equal("canned", view.Listings[0].ItemId);
            Action<NetworkWriter> buy(int stallSlot, uint version) => w => { w.WriteVarInt(house.Id); w.WriteVarInt(stall.Id); w.WriteVarInt(stallSlot); w.WriteVarUInt(version); };
            // A version one behind the view is refused; the current one buys slot 0 for 100
            // tickets.
            Assert.Contains("изменилась", Cmd(server, bob, "CmdStallBuy", buy(0, view.Version - 1)));
            Assert.Contains("Покупка совершена", Cmd(server, bob, "CmdStallBuy", buy(0, view.Version)));
            Assert.Equal(1, Count(server, bob, "canned"));
            Assert.Equal(bobTickets - 100, Count(server, bob, "ticket"));

            // A buy made on an older view of the stall is refused, by the window and by the command alike.
            Assert.Contains("изменилась", Say(server, bob, $"/stall buy {house.Id} {stall.Id} 2 {view.Version}"));

            // Control point 2 held by the Order, whose ally Anna is: the 5 % tax is cut to 3.
            server.Console($"set_rep {anna.Player.PlayerId} order 1000");
            // Control point 2 is handed to the Order directly on the runtime state.
            server.Runtime.ControlPoints.Points.Single(p => p.cpId == 2).ownerFactionId = (byte)FactionId.Order;
            // A chat buy given no version goes through.
            Assert.Contains("Покупка совершена", Say(server, bob, $"/stall buy {house.Id} {stall.Id} 2"));
            // 192 matches 95 from the first can at 5 % tax plus 97 from the second at 3 %.
            Assert.Contains("Выручка получена: 192", Cmd(server, anna, "CmdStallCollect", w => w.WriteVarInt(house.Id)));
            Assert.Equal(annaTickets + 192, Count(server, anna, "ticket"));
        }

        [Fact]
        public void StoveCooksBedCountsTowardTheSleepVoteInnChargesAndWorkbenchRepairs()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            RemotePlayer bob = server.Enter("Bob");
            HouseRecord house = ClaimShack(server, anna);
            // Inside the shack, where the stove, bed and workbench go.
            Tp(server, anna, 57.5f, 3f);
            HouseStructureRecord stove = Place(server, anna, house, "stove", 55.2f, 1.2f);
            HouseStructureRecord bed = Place(server, anna, house, "bed", 56f, 4.8f);
            HouseStructureRecord bench = Place(server, anna, house, "workbench", 59.8f, 4.8f);
            // CmdModuleAction's arguments: house id, module id and an action byte. The calls below
            // use 0 to light, 1 to cook, 2 for a bed and 3 to repair.
            Action<NetworkWriter> use(HouseStructureRecord module, byte action) => w => { w.WriteVarInt(house.Id); w.WriteVarInt(module.Id); w.WriteByte(action); };

            // A board and a raw fish for the stove's two actions.
            Give(server, anna, "board");
            Give(server, anna, "raw_fish");
            Assert.Contains("растоплена", Cmd(server, anna, "CmdModuleAction", use(stove, 0)));
            Assert.Contains("Рыба приготовлена", Cmd(server, anna, "CmdModuleAction", use(stove, 1)));
            Assert.Equal(1, Count(server, anna, "cooked_fish"));

            Give(server, anna, "crowbar");
            Give(server, anna, "scrap", 2);
            PlayerRecord annaRecord = Record(server, anna);
            // Durability is lowered to 40, so the repair has something to restore.
            annaRecord.Inventory.Slots[annaRecord.Inventory.FindSlot("crowbar")].Durability = 40f;
            Assert.Contains("отремонтирован", Cmd(server, anna, "CmdModuleAction", use(bench, 3)));
            // Two scrap bring the crowbar back to 100.
            Assert.Equal(100f, annaRecord.Inventory.Slots[annaRecord.Inventory.FindSlot("crowbar")].Durability);
            Assert.Equal(0, Count(server, anna, "scrap"));

            // Bob takes a bedroll at the Mill Hill inn for 15 tickets; Anna's bed makes two of two.
            server.Console("time 22");
            HouseRecord inn = server.Runtime.Houses.Ownership.FindByBuilding(MillHillGen.InnBuildingId);
            // The inn's first structure is a bedroll.
            HouseStructureRecord roll = inn.Structures.First();
            Tp(server, bob, roll.Position.X + 1f, roll.Position.Z);
            // Action 2 on the bedroll rents it for the night.
            Action<NetworkWriter> rent = w => { w.WriteVarInt(inn.Id); w.WriteVarInt(roll.Id); w.WriteByte(2); };
            Give(server, bob, "ticket", 20);
            int tickets = Count(server, bob, "ticket");
            Assert.Contains("В кроватях: 1/2", Cmd(server, bob, "CmdModuleAction", rent));
            Assert.Equal(tickets - 15, Count(server, bob, "ticket"));
            // Renting alone does not move the clock.
            Assert.Equal(22f, server.Runtime.Clock.GameHour, 1);
            // The owner's own bed makes two sleepers of two players.
            Assert.Contains("В кроватях: 2/2", Cmd(server, anna, "CmdModuleAction", use(bed, 2)));
            server.Frames(2);
            // With both in bed, the clock jumps to 6.
            Assert.Equal(6f, server.Runtime.Clock.GameHour, 1);
            Assert.True(annaRecord.HasBedSpawn);
            // The used bed becomes the owner's spawn point.
            Assert.Equal(house.Id, annaRecord.BedSpawnHouseId);
        }

        [Fact]
        public void HousesAreKeptAcrossARestart()
        {
            using var server = new TestServer();
            RemotePlayer anna = server.Enter("Anna");
            HouseRecord house = ClaimShack(server, anna);
            Tp(server, anna, 57f, 3f);
            Give(server, anna, "crate");
            Assert.Contains("хранилище #", Cmd(server, anna, "CmdPlaceHouseItem", PlaceArgs(anna, house, "crate", 55.5f, 4.5f)));
            Give(server, anna, "nails", 7);
            int container = house.Containers.Single().Id;
            // Moves all seven nails into the crate by inventory slot.
            Say(server, anna, $"/store put {house.Id} {container} {Record(server, anna).Inventory.FindSlot("nails")} 7");
            // Player id 5 is added as a guest, to be checked after the restart.
            Say(server, anna, $"/guest add {house.Id} 5");

            // The inn's id, taken before the restart to check it is kept.
            int inn = server.Runtime.Houses.Ownership.FindByBuilding(MillHillGen.InnBuildingId).Id;

            server.Restart();
            // The Mill Hill inn, a house without an owner, is kept under its id with its six bedrolls.
            HouseRecord innAfter = server.Runtime.Houses.Ownership.FindByBuilding(MillHillGen.InnBuildingId);
            Assert.Equal(inn, innAfter.Id);
            Assert.Equal(6, innAfter.Structures.Count);
            HouseRecord loaded = server.Runtime.Houses.Ownership.Get(house.Id);
            Assert.NotNull(loaded);
            Assert.Equal(Shack, loaded.BuildingId);
            // 1 is the id of the first account created on this server.
            Assert.Equal(1, loaded.OwnerId);
            Assert.Equal(new[] { 5 }, loaded.Guests);
            Assert.Equal(7, loaded.FindContainer(container).CountOf("nails"));
            // The by-building index points to the loaded record itself.
            Assert.Same(loaded, server.Runtime.Houses.Ownership.FindByBuilding(Shack));
            // A point inside the shack's bounds must still test as inside.
            Assert.True(loaded.Contains(new Vec3(57f, 1f, 3f)));
        }

        // Rules under the jobs, on the core services: a hand-made 10 × 8 building per claim.

        static BuildingRecord Building(uint id, int x) => new BuildingRecord
        {
            Id = id,
            Footprint = new IntRect(x, 0, 10, 8),
            Bounds = new Aabb(new Vec3(x, 0f, 0f), new Vec3(x + 10, 3f, 8f)),
            Doorways = new[] { new DoorwayRecord { Position = new Vec3(x + 5, 0f, 0f), Facing = 2, Width = 1.2f, Height = 2f } }
        };

        /// <summary>
        /// Each item is added singly and must fit.
        /// </summary>
        static PlayerRecord Holding(InventoryService inventories, int id, params string[] items)
        {
            var record = new PlayerRecord { Id = id, Name = "p" + id };
            foreach (string item in items) Assert.True(inventories.TryAdd(record, item, 1, out _, out _));
            return record;
        }

        static HouseRecord Claim(OwnershipService ownership, PlayerRecord owner, BuildingRecord building, string door, out string error)
        {
            // Doorway 0, with the door item named or null; the house is null when the claim fails.
            ownership.TryClaim(owner, building, 0, door, building.Doorways[0].Position, out HouseRecord house, out error);
            return house;
        }

        [Fact]
        public void EachFurtherHouseNeedsAHigherDoorAndHigherDoorsHoldLonger()
        {
            var inventories = new InventoryService();
            var ownership = new OwnershipService(inventories);
            PlayerRecord owner = Holding(inventories, 1, "door_1", "door_1", "door_3", "door_3");

            // The first house takes a door I.
            HouseRecord first = Claim(ownership, owner, Building(1, 0), "door_1", out _);
            // A second house needs at least a door II, so door_1 is refused.
            Assert.Null(Claim(ownership, owner, Building(2, 20), "door_1", out string refused));
            Assert.Contains("дверь II", refused);
            // Without a named door the lowest one that will do is taken: door III for the second.
            Assert.Equal(3, Claim(ownership, owner, Building(2, 20), null, out _).DoorTier);
            HouseRecord third = Claim(ownership, owner, Building(3, 40), null, out _);
            Assert.Equal(3, third.DoorTier);
            // With three houses held, the fourth is refused on the house limit.
            Assert.Null(Claim(ownership, owner, Building(4, 60), "door_1", out string limit));
            Assert.Contains("Лимит домов", limit);
            // One of the two door_1 items was used; the refused claims took none.
            Assert.Equal(1, owner.Inventory.CountOf("door_1"));

            // Crowbar blows (8 each): the 38th breaks a door I; a door III still stands.
            for (int blow = 1; blow <= 38; blow++)
            {
                // ApplyDamage returns true only on the blow that breaks the door: 38 × 8 = 304 is
                // the first total past door I's 300.
                Assert.Equal(blow == 38, DoorBreachService.ApplyDamage(first, 8f));
                DoorBreachService.ApplyDamage(third, 8f);
            }
            Assert.True(first.DoorBroken && first.DoorOpen);
            Assert.False(third.DoorBroken);
            // Door III starts at 1000, so 1000 − 304 = 696 remains.
            Assert.Equal(1000f - 38 * 8f, third.DoorHp);
        }

        [Fact]
        public void PlacedThingsMustFitTheHouseOrItsYard()
        {
            var inventories = new InventoryService();
            var ownership = new OwnershipService(inventories);
            PlayerRecord owner = Holding(inventories, 1, "door_1", "stove", "rain_barrel", "crate", "crate", "crate", "crate", "crate", "crate", "crate");
            HouseRecord house = Claim(ownership, owner, Building(1, 0), null, out _);
            string Put(string item, float x, float z, Func<Vec3, bool> isRoad = null)
            {
                // Positions are on the 10 × 8 building at x 0; isRoad is passed through, null
                // where unused.
                ownership.TryPlaceItem(owner, house.Id, item, new Vec3(x, 0f, z), 0f, isRoad, null, out _, out _, out string error);
                return error;
            }

            Assert.Equal(string.Empty, Put("crate", 1f, 7f));
            // Half a metre from the first crate overlaps it.
            Assert.Contains("уже стоит", Put("crate", 1.5f, 7f));
            // Five more, each a metre apart, make six.
            foreach (float x in new[] { 2.5f, 3.5f, 6.5f, 7.5f, 8.5f })
                Assert.Equal(string.Empty, Put("crate", x, 7f));
            // A door I allows six containers.
            Assert.Contains("Лимит хранилищ для двери I: 6", Put("crate", 5f, 4f));
            // x 12 lies past the building's edge at x 10.
            Assert.Contains("только внутри", Put("stove", 12f, 4f));
            // x 18.5 is 8.5 m from the wall at x 10, beyond the 8 m yard.
            Assert.Contains("не дальше 8 м", Put("rain_barrel", 18.5f, 4f));
            // x 14 is 4 m out, within the yard, but the given road test marks everything past 13.5
            // as road.
            Assert.Contains("на дороге", Put("rain_barrel", 14f, 4f, p => p.X > 13.5f));
            // The same spot passes when nothing is road.
            Assert.Equal(string.Empty, Put("rain_barrel", 14f, 4f, p => false));
            Assert.Equal(6, house.Containers.Count);
            // One crate and the stove remain: the refused placements kept their items.
            Assert.Equal(2, owner.Inventory.CountOf("crate") + owner.Inventory.CountOf("stove"));
        }

        [Fact]
        public void AccessIsForTheOwnerAndUpToThreeGuestsAndTheSafeStaysTheOwners()
        {
            var inventories = new InventoryService();
            var ownership = new OwnershipService(inventories);
            var containers = new HouseContainerService(ownership, inventories);
            PlayerRecord owner = Holding(inventories, 1, "door_1", "crate", "safe");
            PlayerRecord guest = Holding(inventories, 2, "nails", "nails");
            PlayerRecord stranger = Holding(inventories, 3, "nails");
            HouseRecord house = Claim(ownership, owner, Building(1, 0), null, out _);
            ownership.TryPlaceItem(owner, house.Id, "crate", new Vec3(2f, 0f, 6f), 0f, null, null, out HouseContainerRecord crate, out _, out _);
            ownership.TryPlaceItem(owner, house.Id, "safe", new Vec3(8f, 0f, 6f), 0f, null, null, out HouseContainerRecord safe, out _, out _);

            // Only the owner may add guests.
            Assert.False(ownership.TryAddGuest(guest, house.Id, 3, out _));
            // The owner adds three guests, and a fourth is refused.
            foreach (int id in new[] { 2, 4, 5 }) Assert.True(ownership.TryAddGuest(owner, house.Id, id, out _));
            Assert.False(ownership.TryAddGuest(owner, house.Id, 6, out string full));
            Assert.Contains("Максимум гостей", full);
            Assert.True(ownership.HasAccess(house, 2) && !ownership.HasAccess(house, 3));
            // A house from AddPublicHouse grants access to anyone, here player 3.
            Assert.True(ownership.HasAccess(ownership.AddPublicHouse(Building(9, 40), "Лагерь"), 3));

            // A guest can deposit into the crate.
            Assert.True(containers.TryDeposit(guest, house.Id, crate.Id, guest.Inventory.FindSlot("nails"), 1, crate.Version, out _));
            // The safe is refused to a guest: only the owner may use it.
            Assert.False(containers.TryDeposit(guest, house.Id, safe.Id, guest.Inventory.FindSlot("nails"), 1, safe.Version, out string personal));
            Assert.Contains("Сейф", personal);
            // A stranger is refused as being in another's house.
            Assert.False(containers.TryDeposit(stranger, house.Id, crate.Id, stranger.Inventory.FindSlot("nails"), 1, crate.Version, out string foreign));
            Assert.Contains("чужой дом", foreign);
            // Only the guest's single nail went in.
            Assert.Equal(1, crate.CountOf("nails"));
        }
    }
}
