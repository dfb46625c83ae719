/*
 * Drives the inventory window and HUD end to end through simulated keys and button clicks, then
 * checks both the networked player state and the UI text. Cell, CellText and SlotOf find a slot's
 * button, its label and an item's slot index, so the test can address cells by item instead of by
 * fixed position. Each step clicks or presses, advances a few server frames so the command reaches
 * the server and the state comes back, and then asserts on PlayerNet fields.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zendenia.Client.UI;
using Zendenia.Client.World;
using Zendenia.Core.Inventory;
using Zendenia.Net.Adapters;
using static Zendenia.Tests.Client.MenuAndPlayerTests;
using Object = UnityEngine.Object;

namespace Zendenia.Tests.Client
{
    public class InventoryAndHudTests
    {
        /// <summary>The inventory window's cell for a slot.</summary>
        internal static Button Cell(int slot) =>
            Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(b => b.name == "Slot_" + slot);

        internal static string CellText(int slot) => Cell(slot).transform.Find("Name").GetComponent<Text>().text;

        /// <summary>
        /// Returns -1 when no slot holds the item, which the final pick-up assertion depends on.
        /// </summary>
        internal static int SlotOf(PlayerNet net, string itemId) => System.Array.IndexOf(net.InvItemIds, itemId);

        [Fact]
        public void TheWindowMovesUsesBindsAndDropsTheHudFollowsAndEPicksUp()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server, "Volkov");
            server.Console($"give {me.PlayerId} canned 2");
            server.Console($"give {me.PlayerId} revolver 1");
            server.Console($"give {me.PlayerId} ammo_pistol 8");
            // Food is lowered on the server body so that eating a can has room to raise it above
            // 40.
            server.Runtime.Players.Get(me.PlayerId).Body.Food = 40f;
            server.Frames(40);

            // The HUD: body stats, money and weight.
            Assert.True(Shows("ЗДОРОВЬЕ"));
            Assert.True(Shows($"Талоны: {me.Currency}   ·   Вес: {me.InvWeight:0.0} / {me.InvMaxWeight:0} кг"));

            Keyboard.current.tabKey.Tap();
            server.Frames(3);
            Assert.True(InventoryUI.IsOpen);
            int canned = SlotOf(me, ItemCatalog.Canned);
            Assert.Equal(ItemCatalog.DisplayName(ItemCatalog.Canned), CellText(canned));

            // Move: pick the cans up and put them into slot 9.
            Cell(canned).onClick.Invoke();
            Cell(9).onClick.Invoke();
            server.Frames(4);
            Assert.Equal(ItemCatalog.Canned, me.InvItemIds[9]);
            Assert.Equal(ItemCatalog.DisplayName(ItemCatalog.Canned), CellText(9));

            // Use: one can is eaten.
            Cell(9).onClick.Invoke();
            ClientStartTests.Button("ИСПОЛЬЗОВАТЬ").onClick.Invoke();
            server.Frames(4);
            Assert.Equal(1, me.InvCounts[9]);
            Assert.True(me.Food > 40f);
            // The food readout updates a few frames later, so this polls for up to 20 frames until
            // the Value_1 text matches Food rounded to a whole number.
            Assert.True(server.RunUntil(() => Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.name == "Value_1" && t.text == me.Food.ToString("0")), 20));

            // Quick slot: the can is put back, the revolver goes to key 2.
            Cell(9).onClick.Invoke();
            // The revolver cell is selected while the window is open, so the digit 2 key binds it.
            // QuickSlotAt(1) is the zero-based entry for key 2.
            int revolver = SlotOf(me, ItemCatalog.Revolver);
            Cell(revolver).onClick.Invoke();
            Keyboard.current.digit2Key.Tap();
            server.Frames(4);
            Assert.Equal(revolver, me.QuickSlotAt(1));
            Assert.Equal("2", Cell(revolver).transform.Find("Key").GetComponent<Text>().text);

            // Drop: the last can lands in front of the player.
            int onGround = server.Runtime.Items.WorldItemCount;
            Cell(revolver).onClick.Invoke();
            Cell(9).onClick.Invoke();
            ClientStartTests.Button("ВЫБРОСИТЬ").onClick.Invoke();
            server.Frames(4);
            Assert.Equal(onGround + 1, server.Runtime.Items.WorldItemCount);
            Assert.Equal(string.Empty, me.InvItemIds[9]);
            // The dropped item must also appear as a client-side view before the window is closed.
            Assert.True(server.RunUntil(() => WorldItemViewManager.Instance.Count > 0, 20));
            Keyboard.current.tabKey.Tap();
            server.Frames(2);
            Assert.False(InventoryUI.IsOpen);

            // The held revolver's ammo on the HUD.
            Keyboard.current.digit2Key.Tap();
            server.Frames(4);
            // With the window closed, pressing 2 equips the bound revolver. The HUD shows the
            // loaded rounds against six, and the 8 rounds given at the start as reserve.
            Assert.True(Shows($"0 / 6  ·  запас 8 ({ItemCatalog.DisplayName(ItemCatalog.PistolAmmo)})"));

            // E picks up the can under the gaze.
            Mouse.current.delta.Set(new Vector2(0f, -300f));
            server.Frames(1);
            Mouse.current.delta.Set(Vector2.zero);
            Keyboard.current.eKey.Tap();
            server.Frames(4);
            // The item count returns to its earlier value and the can is back in some slot, which
            // together show that E picked up the dropped item.
            Assert.Equal(onGround, server.Runtime.Items.WorldItemCount);
            Assert.True(SlotOf(me, ItemCatalog.Canned) >= 0);
        }
    }
}
