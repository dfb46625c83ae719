/*
 * Drives houses, traders, crafting and stalls from the client side. Each test logs in with
 * ClientStartTests.Enter, moves the player by console teleport and turns the camera with Look. It
 * then acts through simulated keys or by invoking window buttons, and checks the server's own
 * records through server.Runtime. Every helper that sends input advances frames afterwards, so the
 * client and the in-process server handle it before the next step. The other account, which sells
 * from a stall and buys at one, is driven through the Server.HouseTests helpers.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Xunit;
using Zendenia.Client.Houses;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Core.Inventory;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;

namespace Zendenia.Tests.Client
{
    /// <summary>
    /// Crafting, traders and houses through the client: ClientEntry's start, the menu, the
    /// player's keys and the windows' buttons, the server in the same process. The houses are the
    /// default seed's (see Server/HouseTests): the shack spans (54, 0)-(61, 6), doorway (58.41, 0).
    /// </summary>
    public class HouseAndTradeTests
    {
        /// <summary>
        /// Building id of the shack, passed to FindByBuilding to get its house record once claimed.
        /// </summary>
        const uint Shack = 3489660932u;

        /// <summary>Logs in through the menu and waits for the player and its controller.</summary>
        internal static PlayerRecord Record(TestServer server, PlayerNet me) => server.Runtime.Players.Get(me.PlayerId);

        /// <summary>Console teleport, then frames for the chunks around the spot to load.</summary>
        internal static void Tp(TestServer server, PlayerNet me, float x, float z)
        {
            // Invariant formatting writes the coordinates with a decimal point, such as 58.4,
            // whatever the culture of the machine running the test.
            server.Console(FormattableString.Invariant($"tp {me.PlayerId} {x} 0 {z}"));
            server.Frames(12);
        }

        /// <summary>Turns the camera onto a point with one mouse motion.</summary>
        internal static void Look(TestServer server, Vector3 point)
        {
            // Aims from the camera's position rather than the player's, so a point at a given
            // height is seen from eye level.
            PlayerController player = PlayerController.Local;
            Vector3 eye = player.PlayerCamera.transform.position, to = point - eye;
            // Yaw is measured from +z towards +x: a point straight along +x gives atan2(1, 0),
            // which is 90 degrees.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Pitch is the negative of the elevation angle, so a point above the eye gives a
            // negative pitch.
            float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            // Degrees per unit of mouse delta at the current sensitivity; dividing the wanted
            // change in angle by it gives the delta to send.
            float scale = 0.11f * GameSettings.MouseSensitivity;
            // Wraps the yaw difference into [-180, 180) so the turn takes the short way: target
            // 170 and current -170 give Repeat(520, 360) - 180 = -20.
            float turn = Mathf.Repeat(yaw - player.Yaw + 180f, 360f) - 180f;
            // The vertical delta is the current pitch minus the wanted one, because pitch grows
            // downwards here.
            Mouse.current.delta.Set(new Vector2(turn / scale, (player.Pitch - pitch) / scale));
            server.Frames(3);
        }

        internal static void Press(TestServer server, ButtonControl key, int frames = 3)
        {
            key.Tap();
            server.Frames(frames);
        }

        /// <summary>A chat line typed into the chat: Enter, the text, Enter.</summary>
        internal static void Chat(TestServer server, string line)
        {
            Press(server, Keyboard.current.enterKey, 1);
            Keyboard.current.Type(line);
            server.Frames(1);
            Press(server, Keyboard.current.enterKey, 4);
        }

        internal static bool Shows(string text) =>
            UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.text != null && t.text.Contains(text));

        /// <summary>The active button of a window whose label starts with the text.</summary>
        internal static Button Row(Component window, string label) =>
            window.GetComponentsInChildren<Button>(false).First(b => b.GetComponentInChildren<Text>().text.StartsWith(label));

        internal static void Click(TestServer server, Button button)
        {
            // onClick.Invoke runs the listeners even on a disabled button, so this check keeps a
            // test from pressing what a player could not.
            Assert.True(button.interactable, "the button is disabled");
            button.onClick.Invoke();
            // Four frames let the request reach the server and its answer update the window before
            // the caller asserts.
            server.Frames(4);
        }

        /// <summary>The shack, claimed through the chat command with a door I.</summary>
        internal static HouseRecord OwnShack(TestServer server, PlayerNet me)
        {
            // The door is given, then the player stands 1 m outside the doorway at (58.41, 0)
            // along z before sending /claim.
            server.Console($"give {me.PlayerId} door_1 1");
            Tp(server, me, 58.4f, -1f);
            Chat(server, "/claim");
            HouseRecord house = server.Runtime.Houses.Ownership.FindByBuilding(Shack);
            Assert.NotNull(house);
            return house;
        }

        /// <summary>A cell of the container window: the inventory grid scrolls ("Content"), the container's sits on the panel.</summary>
        static Button Cell(string grid, int index) =>
            ContainerWindowUI.Instance.GetComponentsInChildren<Button>(false).First(b => b.name == "Slot_" + index && b.transform.parent.name == grid);

        /// <summary>Picks the item in the inventory window and presses УСТАНОВИТЬ: placement mode with its ghost.</summary>
        static void BeginPlacement(TestServer server, PlayerNet me, string item)
        {
            Press(server, Keyboard.current.tabKey);
            Assert.True(InventoryUI.IsOpen);
            // The inventory cell is named Slot_ plus the slot index that the server record reports
            // for the item.
            Click(server, InventoryUI.Instance.GetComponentsInChildren<Button>(false).First(b => b.name == "Slot_" + Record(server, me).Inventory.FindSlot(item)));
            Click(server, Row(InventoryUI.Instance, "УСТАНОВИТЬ"));
            Assert.False(InventoryUI.IsOpen);
            Assert.True(HouseInteraction.IsPlacementActive);
        }

        /// <summary>F, once the house interaction's cooldown (at most 0.8 s) from the last use has run out.</summary>
        static void F(TestServer server)
        {
            // The sixteen frames come before the press; the press itself gets one frame, so
            // callers wait for its effect with RunUntil.
            server.Frames(16);
            Press(server, Keyboard.current.fKey, 1);
        }

        [Fact]
        public void CNearAWorkbenchOpensCraftingAndARecipeIsMade()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            // The workbench is placed by chat command inside the owned shack, so the claim comes
            // first.
            OwnShack(server, me);
            Tp(server, me, 58.5f, 3.5f);
            server.Console($"give {me.PlayerId} workbench 1");
            Chat(server, "/place workbench 59.8 4.8");
            server.Console($"give {me.PlayerId} scrap 3");
            server.Console($"give {me.PlayerId} cloth 1");
            // Knives are counted first because the player may already hold one.
            int knives = Record(server, me).Inventory.CountOf("knife");

            Press(server, Keyboard.current.cKey, 1);
            Assert.True(server.RunUntil(() => CraftingUI.IsOpen, 10), "the crafting window did not open");
            // The window names the placed workbench as its station, which shows C found it.
            Assert.True(Shows("Станция: Верстак"));
            CraftingService.TryGet("knife", out CraftRecipe knife);
            Click(server, Row(CraftingUI.Instance, knife.OutputName));
            Assert.Equal(knives + 1, Record(server, me).Inventory.CountOf("knife"));
            Assert.Equal(0, Record(server, me).Inventory.CountOf("scrap"));
            // With all three scrap used, the knife row is disabled.
            Assert.False(Row(CraftingUI.Instance, knife.OutputName).interactable);

            // Escape closes crafting without also opening the pause menu.
            Press(server, Keyboard.current.escapeKey);
            Assert.False(CraftingUI.IsOpen);
            Assert.False(PauseMenuUI.IsOpen);
        }

        [Fact]
        public void FOnATraderOpensTradeBuysSellsAndCloses()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            TradeStateMessage shown = default;
            // Keeps the last trade state the server sent, so goods can be picked from the same
            // stock the window lists.
            ClientNetEvents.TradeStateReceived += m => shown = m;
            Chat(server, "/spawn_trader supplier");
            // The newest trader in the scheduler is the one just spawned.
            var trader = server.Runtime.Traders.Scheduler.All.Last();
            server.Frames(3);
            Look(server, new Vector3(trader.Position.X, 1.2f, trader.Position.Z));
            Assert.True(server.RunUntil(() => Shows("F — торговать: Торговец снаряжением"), 10), "no trader prompt");

            Press(server, Keyboard.current.fKey);
            Assert.True(TradeWindowUI.IsOpen, "the trade window did not open");
            Assert.Equal(trader.NetId, TradeWindowUI.Instance.CurrentTraderId);
            // A fresh player has 25 tickets and no houses, as the window header shows.
            Assert.True(Shows("Талоны: 25   ·   домов: 0"));

            // The first stocked item that 25 tickets can pay for; its row label is the display
            // name followed by the stock count.
            NetTradeStock goods = shown.Stock.First(s => s.Count > 0 && s.UnitPrice <= 25);
            int had = Record(server, me).Inventory.CountOf(goods.ItemId);
            Click(server, Row(TradeWindowUI.Instance, ItemCatalog.DisplayName(goods.ItemId) + "   ·   " + goods.Count));
            Assert.Equal(had + 1, Record(server, me).Inventory.CountOf(goods.ItemId));
            // The price comes off the 25 tickets: an item priced 10 would leave 15 in the header.
            Assert.True(Shows($"Талоны: {25 - goods.UnitPrice}   ·"));

            int bandages = Record(server, me).Inventory.CountOf(ItemCatalog.Bandage);
            // The row that starts with the bandage name and " ×" sells one bandage to the trader.
            Click(server, Row(TradeWindowUI.Instance, ItemCatalog.DisplayName(ItemCatalog.Bandage) + " ×"));
            Assert.Equal(bandages - 1, Record(server, me).Inventory.CountOf(ItemCatalog.Bandage));

            Click(server, Row(TradeWindowUI.Instance, "Закрыть"));
            Assert.False(TradeWindowUI.IsOpen);
        }

        [Fact]
        public void FClaimsADoorwayOpensTheDoorPlacesACrateMovesItemsAndUsesTheModules()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            PlayerRecord record = Record(server, me);
            server.Console($"give {me.PlayerId} door_1 1");
            Tp(server, me, 58.4f, -1f);
            // With a door in the inventory, the unclaimed doorway offers to fit it, and F claims
            // the house that way instead of by /claim.
            Assert.True(server.RunUntil(() => Shows("F — Установить дверь I"), 10), "no door prompt");
            F(server);
            Assert.True(server.RunUntil(() => server.Runtime.Houses.Ownership.FindByBuilding(Shack) != null, 10), "the house was not claimed");
            HouseRecord house = server.Runtime.Houses.Ownership.FindByBuilding(Shack);
            Assert.Equal(0, record.Inventory.CountOf("door_1"));

            // The door, seen from outside: F opens it, F again closes it.
            Look(server, new Vector3(58.4f, 1f, 0f));
            Assert.True(server.RunUntil(() => Shows("F — Открыть дверь"), 10), "no door prompt");
            F(server);
            // DoorOpen is read from the server record, so the check proves the press reached the
            // server.
            Assert.True(server.RunUntil(() => house.DoorOpen && Shows("F — Закрыть дверь"), 10), "the door did not open");
            F(server);
            Assert.True(server.RunUntil(() => !house.DoorOpen, 10), "the door did not close");

            // A crate from the inventory window, set down 1.9 m ahead with F.
            server.Console($"give {me.PlayerId} crate 1");
            // From (57.2, 4), facing -x, a spot 1.9 m ahead falls near x = 55.3, inside the
            // shack's x range, which starts at 54.
            Tp(server, me, 57.2f, 4f);
            Look(server, new Vector3(50f, 1.6f, 4f));
            BeginPlacement(server, me, "crate");
            Assert.True(Shows("ЛКМ / F — установить"), "the crate does not fit here");
            F(server);
            Assert.True(server.RunUntil(() => house.Containers.Count == 1, 10), "the crate was not placed");
            // The crate is recorded among the house's containers, not its structures.
            HouseContainerRecord crate = house.Containers[0];

            // The container window: one nail in, the rest of the stack with Shift, one back out.
            server.Console($"give {me.PlayerId} nails 5");
            Look(server, new Vector3(crate.Position.X, 0.3f, crate.Position.Z));
            Assert.True(server.RunUntil(() => Shows("F — Открыть ящик"), 10), "no crate prompt");
            F(server);
            Assert.True(server.RunUntil(() => ContainerWindowUI.IsOpen, 10), "the container window did not open");
            int nails = record.Inventory.FindSlot("nails");
            // A plain click on an inventory cell moves one nail into the crate, so 5 become 4.
            Click(server, Cell("Content", nails));
            Assert.Equal(4, record.Inventory.CountOf("nails"));
            // Shift is held across a frame so it counts as down during the next click, which moves
            // the remaining four.
            Keyboard.current.leftShiftKey.Press();
            server.Frames(1);
            Click(server, Cell("Content", nails));
            Keyboard.current.leftShiftKey.Release();
            server.Frames(1);
            Assert.Equal(0, record.Inventory.CountOf("nails"));
            Assert.Equal(5, crate.Slots[0].Count);
            // A click on crate slot 0 moves one nail back: the crate keeps 4 and the player gets
            // 1.
            Click(server, Cell("Panel", 0));
            Assert.Equal(1, record.Inventory.CountOf("nails"));
            Assert.Equal(4, crate.Slots[0].Count);
            Press(server, Keyboard.current.escapeKey);
            Assert.False(ContainerWindowUI.IsOpen);

            // Stove, bed and workbench, set up by chat command and used with F.
            foreach (string item in new[] { "stove", "bed", "workbench", "board" }) server.Console($"give {me.PlayerId} {item} 1");
            Chat(server, "/place stove 55.5 1.6");
            Chat(server, "/place bed 57.6 5.2");
            Chat(server, "/place workbench 59.8 4.8");
            // The crate sits in Containers, so only the stove, bed and workbench count here, in
            // that order, which makes the stove Structures[0].
            Assert.Equal(3, house.Structures.Count);

            Look(server, new Vector3(59.8f, 0.6f, 4.8f));
            Assert.True(server.RunUntil(() => Shows("F — Открыть верстак"), 10), "no workbench prompt");
            F(server);
            Assert.True(server.RunUntil(() => CraftingUI.IsOpen, 10), "the workbench did not open crafting");
            Press(server, Keyboard.current.escapeKey);

            HouseStructureRecord stove = house.Structures[0];
            Look(server, new Vector3(55.5f, 0.8f, 1.6f));
            Assert.True(server.RunUntil(() => Shows("F — Растопить печку"), 10), "no stove prompt");
            F(server);
            // Once lit, the stove's prompt changes from lighting it to cooking on it.
            Assert.True(server.RunUntil(() => stove.Lit && Shows("F — Готовить на печке"), 10), "the stove was not lit");
            F(server);
            Assert.True(server.RunUntil(() => CraftingUI.IsOpen, 10), "the lit stove did not open crafting");
            CraftingService.TryGet("clean_water", out CraftRecipe water);
            // Row throws when no row starts with the recipe name, so finding the row is the check
            // that the stove offers water.
            Assert.NotNull(Row(CraftingUI.Instance, water.OutputName));
            Press(server, Keyboard.current.escapeKey);

            server.Console("time 22");
            Look(server, new Vector3(57.6f, 0.3f, 5.2f));
            Assert.True(server.RunUntil(() => Shows("F — Лечь спать"), 10), "no bed prompt");
            F(server);
            Assert.True(server.RunUntil(() => record.HasBedSpawn, 20), "the bed was not slept in");
            Assert.Equal(house.Id, record.BedSpawnHouseId);
        }

        [Fact]
        public void TheBarrelGivesWaterAndTheStallWindowBuysListsAndCollects()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server);
            PlayerRecord record = Record(server, me);
            // Three hundred tickets cover the 100-ticket tin at Bob's stall, and the two tins
            // given here become three after the purchase.
            server.Console($"give {me.PlayerId} ticket 300");
            server.Console($"give {me.PlayerId} canned 2");

            // Bob's stall at the warehouse shows a tin for 100; the window buys it.
            RemotePlayer bob = server.Enter("Bob");
            Server.HouseTests.Give(server, bob, "door_1");
            Server.HouseTests.Tp(server, bob, -110.4f, -37f);
            Server.HouseTests.Say(server, bob, "/claim");
            // Building id of the house Bob claims; its first structure is the stall he lists from.
            HouseRecord bobs = server.Runtime.Houses.Ownership.FindByBuilding(3489660929u);
            Server.HouseTests.Tp(server, bob, -104f, -41f);
            Server.HouseTests.Give(server, bob, "street_stall");
            Server.HouseTests.Say(server, bob, "/place street_stall -104 -39.5");
            Server.HouseTests.Give(server, bob, "canned");
            int bobSlot = server.Runtime.Players.Get(bob.Player.PlayerId).Inventory.FindSlot("canned");
            Server.HouseTests.Say(server, bob, $"/stall list {bobs.Id} {bobs.Structures[0].Id} 1 {bobSlot} 1 100");

            Tp(server, me, -103f, -42f);
            Look(server, new Vector3(-104f, 1f, -39.5f));
            Assert.True(server.RunUntil(() => Shows("F — Открыть торговую лавку"), 10), "no stall prompt");
            // This is the first use of an interaction in this test, so one frame after F is enough
            // and RunUntil waits for the window.
            Press(server, Keyboard.current.fKey, 1);
            Assert.True(server.RunUntil(() => StallWindowUI.IsOpen, 10), "the stall window did not open");
            int tickets = record.Inventory.CountOf("ticket");
            Click(server, Row(StallWindowUI.Instance, "Консервы ×1"));
            Assert.Equal(3, record.Inventory.CountOf("canned"));
            // Tickets fall by exactly the listed price of 100.
            Assert.Equal(tickets - 100, record.Inventory.CountOf("ticket"));
            Press(server, Keyboard.current.escapeKey);
            Assert.False(StallWindowUI.IsOpen);

            // Own shack: a rain barrel set down in the yard in placement mode; rain fills it.
            OwnShack(server, me);
            server.Console($"give {me.PlayerId} rain_barrel 1");
            // (65.5, 3) lies past the shack's x range of 54–61, in the yard, and the camera then
            // faces -x.
            Tp(server, me, 65.5f, 3f);
            Look(server, new Vector3(50f, 1.6f, 3f));
            BeginPlacement(server, me, "rain_barrel");
            Assert.True(Shows("ЛКМ / F — установить"), "the barrel does not fit here");
            // A left click sets the barrel down, as F does in placement mode.
            Mouse.current.leftButton.Tap();
            HouseRecord house = server.Runtime.Houses.Ownership.FindByBuilding(Shack);
            Assert.True(server.RunUntil(() => house.Structures.Count == 1, 10), "the barrel was not placed");
            HouseStructureRecord barrel = house.Structures[0];
            server.Frames(25);
            // Backdating the last fill by two 120-second spans should leave two units in the
            // barrel, which the prompt shows as 2/10.
            barrel.LastFillUnix -= 2 * 120;
            Look(server, new Vector3(barrel.Position.X, 0.6f, barrel.Position.Z));
            Assert.True(server.RunUntil(() => Shows("F — Собрать воду из бочки (2/10)"), 40), "no barrel prompt");
            F(server);
            // Collecting the rain gives one clean_water item.
            Assert.True(server.RunUntil(() => record.Inventory.CountOf("clean_water") == 1, 10), "no water");

            // Own stall: a tin listed from the window, bought by Bob, the takings collected.
            server.Console($"give {me.PlayerId} street_stall 1");
            Chat(server, "/place street_stall 63.5 0");
            // The stall is the second structure, after the barrel.
            HouseStructureRecord stall = house.Structures[1];
            Look(server, new Vector3(63.5f, 1f, 0f));
            Assert.True(server.RunUntil(() => Shows("F — Управление торговой лавкой"), 10), "no owner's stall prompt");
            F(server);
            Assert.True(server.RunUntil(() => StallWindowUI.IsOpen, 10), "the owner's stall window did not open");
            Click(server, Row(StallWindowUI.Instance, "Консервы ×3"));
            // Picking the tin row and then showcase slot 0 lists one tin and takes it from the
            // three held.
            Click(server, StallWindowUI.Instance.GetComponentsInChildren<Button>(false).First(b => b.name == "Showcase_0"));
            Assert.Equal("canned", stall.Listings[0].ItemId);
            Assert.Equal(2, record.Inventory.CountOf("canned"));
            // The listing shows one tin at 10 tickets, with снять to take it down.
            Assert.True(Shows("Консервы ×1   ·   10 Талоны   ·   снять"));

            Server.HouseTests.Tp(server, bob, 63.5f, -1.5f);
            Server.HouseTests.Give(server, bob, "ticket", 10);
            // Bob buys listing 0 by chat command with the 10 tickets he was given.
            Server.HouseTests.Say(server, bob, $"/stall buy {house.Id} {stall.Id} 0");
            // Closing and reopening the window makes it show the stall as it is after Bob's
            // purchase.
            Press(server, Keyboard.current.escapeKey);
            F(server);
            Assert.True(server.RunUntil(() => StallWindowUI.IsOpen, 10));
            tickets = record.Inventory.CountOf("ticket");
            Click(server, Row(StallWindowUI.Instance, "ЗАБРАТЬ ВЫРУЧКУ"));
            // Collecting the takings moves tickets into the player's inventory, so the count
            // rises.
            Assert.True(record.Inventory.CountOf("ticket") > tickets, "no takings");
        }
    }
}
