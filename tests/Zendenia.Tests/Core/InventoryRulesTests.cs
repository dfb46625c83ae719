/*
 * Unit tests for inventory rules on a bare PlayerRecord, covering stacking and capacity, versioned
 * moves, all-or-nothing removal, crafting from parts, and carry containers that add slots. Empty
 * builds a record whose inventory has had EnsureShape called, so its slots exist before anything
 * is added.
 */
using Xunit;
using Zendenia.Core.Inventory;
using Zendenia.Core.Model;
using Zendenia.Core.Services;

namespace Zendenia.Tests.Core
{
    public class InventoryRulesTests
    {
        static PlayerRecord Empty()
        {
            var record = new PlayerRecord { Id = 1, Name = "tester", Inventory = new InventoryData() };
            record.Inventory.EnsureShape();
            return record;
        }

        [Fact]
        public void AddStacksByCatalogAndStopsAtCapacity()
        {
            var service = new InventoryService();
            PlayerRecord record = Empty();
            int stack = ItemCatalog.Get(ItemCatalog.Nails).StackMax;
            Assert.True(stack > 1);

            // One more nail than a full stack needs two slots: a full stack in slot 0 and the
            // single extra nail in slot 1.
            Assert.True(service.TryAdd(record, ItemCatalog.Nails, stack + 1, out int added, out _));
            Assert.Equal(stack + 1, added);
            Assert.Equal(record.Inventory.Slots[0].ItemId, record.Inventory.Slots[1].ItemId);
            Assert.Equal(stack, record.Inventory.Slots[0].Count);

            // Two slots hold nails, and the room for knives is Capacity minus 2, so each knife
            // takes a whole slot.
            int room = record.Inventory.CapacityFor(ItemCatalog.Knife);
            Assert.Equal(record.Inventory.Capacity - 2, room);
            // Asking for 3 more than fit still succeeds, but only the room's worth is added and a
            // partial message is returned.
            Assert.True(service.TryAdd(record, ItemCatalog.Knife, room + 3, out added, out string partial));
            Assert.Equal(room, added);
            Assert.NotEmpty(partial);
            // Once the inventory is full even one more knife fails, and so does an unknown item
            // id.
            Assert.False(service.TryAdd(record, ItemCatalog.Knife, 1, out _, out _));
            Assert.False(service.TryAdd(record, "no_such_item", 1, out _, out _));
        }

        [Fact]
        public void MoveNeedsTheCurrentVersionAndRemoveIsAllOrNothing()
        {
            var service = new InventoryService();
            PlayerRecord record = Empty();
            service.TryAdd(record, ItemCatalog.Cloth, 3, out _, out _);
            // A move must quote this version, and a version one behind is rejected as stale.
            uint version = record.Inventory.Version;

            Assert.False(service.TryMove(record, 0, 5, 0, version - 1, out string stale));
            Assert.NotEmpty(stale);
            Assert.True(service.TryMove(record, 0, 5, 0, version, out _));
            Assert.True(record.Inventory.Slots[0].IsEmpty);
            Assert.Equal(3, record.Inventory.Slots[5].Count);

            // Asking for 4 when only 3 exist removes nothing, so the count stays at 3.
            Assert.False(service.TryRemoveItem(record, ItemCatalog.Cloth, 4, out _));
            Assert.Equal(3, record.Inventory.CountOf(ItemCatalog.Cloth));
            Assert.True(service.TryRemoveItem(record, ItemCatalog.Cloth, 3, out _));
            Assert.Equal(0, record.Inventory.CountOf(ItemCatalog.Cloth));
        }

        [Fact]
        public void CraftingConsumesPartsAndRefusesWithoutThem()
        {
            PlayerRecord record = Empty();
            var hand = new CraftContext();
            // With no parts in the inventory the tourniquet recipe is refused with a reason.
            Assert.False(CraftingService.TryCraft(record, "tourniquet", hand, out _, out string refused));
            Assert.NotEmpty(refused);

            record.Inventory.Add(ItemCatalog.Cloth, 2);
            record.Inventory.Add("scrap", 1);
            // Two cloth and one scrap make one tourniquet and leave none of either part.
            Assert.True(CraftingService.TryCraft(record, "tourniquet", hand, out _, out _));
            Assert.Equal(1, record.Inventory.CountOf("tourniquet"));
            Assert.Equal(0, record.Inventory.CountOf(ItemCatalog.Cloth));
            Assert.Equal(0, record.Inventory.CountOf("scrap"));
        }

        [Fact]
        public void ACarryContainerOpensSlotsAndCannotBeDroppedWhileTheyHoldItems()
        {
            PlayerRecord record = Empty();
            int before = record.Inventory.Capacity;
            record.Inventory.Add(ItemCatalog.Backpack, 1);
            Assert.True(record.Inventory.Capacity > before);
            // The last slot exists only because of the backpack, since Capacity grew when it was
            // added. Filling that slot makes the backpack impossible to remove.
            record.Inventory.Slots[record.Inventory.Capacity - 1].ItemId = ItemCatalog.Knife;
            record.Inventory.Slots[record.Inventory.Capacity - 1].Count = 1;
            Assert.False(record.Inventory.CanRemoveContainer(ItemCatalog.Backpack, 1));
        }
    }
}
