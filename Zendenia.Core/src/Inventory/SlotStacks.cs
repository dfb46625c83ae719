/*
 * Counts, measures room for, adds and removes item stacks in a slot list. Add calls CapacityFor
 * first, so it places at most what fits, then tops up existing stacks of the item before filling
 * empty slots, both in slot order. CapacityFor and Add need the item in ItemCatalog and give 0
 * otherwise, while CountOf only compares ids.
 */
using System.Collections.Generic;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// Stack rules shared by InventoryData and HouseContainerRecord. Only the first open slots
    /// take new items; counting and removal look at every slot. Slots must not be null.
    /// </summary>
    internal static class SlotStacks
    {
        public static int CountOf(List<InventorySlot> slots, string itemId)
        {
            int total = 0;
            for (int i = 0; i < slots.Count; i++)
                if (!slots[i].IsEmpty && slots[i].ItemId == itemId) total += slots[i].Count;
            return total;
        }

        /// <summary>
        /// Each empty open slot adds StackMax and each open stack of the same item adds its free
        /// room, and the long sum is capped at int.MaxValue. With StackMax 10 and open slots [scrap
        /// 7, empty, medkit 1], scrap gets 3 + 10 = 13.
        /// </summary>
        public static int CapacityFor(List<InventorySlot> slots, int open, string itemId)
        {
            ItemDef item;
            if (!ItemCatalog.TryGet(itemId, out item) || item.StackMax <= 0) return 0;
            long capacity = 0;
            for (int i = 0; i < slots.Count && i < open; i++)
            {
                InventorySlot slot = slots[i];
                if (slot.IsEmpty) capacity += item.StackMax;
                else if (slot.ItemId == itemId) capacity += System.Math.Max(0, item.StackMax - slot.Count);
            }
            return capacity <= 0 ? 0 : (int)System.Math.Min(int.MaxValue, capacity);
        }

        /// <summary>
        /// Returns how many were placed, which can be below count. Adding 15 scrap to the slots
        /// above: allowed is 13, the first pass tops the 7 up to 10, and the second puts 10 in the
        /// empty slot, so 13 is returned.
        /// </summary>
        public static int Add(List<InventorySlot> slots, int open, string itemId, int count)
        {
            ItemDef item;
            if (count <= 0 || !ItemCatalog.TryGet(itemId, out item)) return 0;
            int allowed = System.Math.Min(count, CapacityFor(slots, open, itemId));
            int added = 0;
            for (int i = 0; i < slots.Count && i < open && added < allowed; i++)
            {
                InventorySlot slot = slots[i];
                if (slot.IsEmpty || slot.ItemId != itemId) continue;
                int fit = System.Math.Min(item.StackMax - slot.Count, allowed - added);
                if (fit <= 0) continue;
                slot.Count += fit;
                added += fit;
            }
            for (int i = 0; i < slots.Count && i < open && added < allowed; i++)
            {
                InventorySlot slot = slots[i];
                if (!slot.IsEmpty) continue;
                int fit = System.Math.Min(item.StackMax, allowed - added);
                // Clear first, so a reused slot starts fresh (no durability, rounds or note).
                slot.Clear();
                slot.ItemId = itemId;
                slot.Count = fit;
                added += fit;
            }
            return added;
        }

        /// <summary>
        /// All or nothing: a slot holding fewer than count is left unchanged and false is returned.
        /// </summary>
        public static bool TryRemoveAt(List<InventorySlot> slots, int slotIndex, int count, out int removed)
        {
            removed = 0;
            if (count <= 0 || slotIndex < 0 || slotIndex >= slots.Count) return false;
            InventorySlot slot = slots[slotIndex];
            if (slot.IsEmpty || slot.Count < count) return false;
            slot.Count -= count;
            removed = count;
            if (slot.Count <= 0) slot.Clear();
            return true;
        }
    }
}
