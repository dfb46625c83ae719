using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// A player's bag: 60 slots, of which the first Capacity are open, and five quick slots.
    /// Carry containers (pouch, backpack, bag) open more slots and raise the carry weight.
    /// </summary>
    [Serializable]
    public sealed class InventoryData
    {
        /// <summary>Hard slot bound; Slots always holds this many entries after EnsureShape.</summary>
        const int SlotBound = 60;
        const int QuickCount = 5;
        /// <summary>Open slots without any carry container: 30 + 5 + 15 + 10 reaches the bound.</summary>
        const int BaseCapacity = 30;
        const float BaseMaxWeightKg = 25f;

        public uint Version = 1;
        /// <summary>
        /// Replaced, not appended to, when JSON is read into an existing object (such as the
        /// starter kit a new PlayerRecord holds), so loaded slots never stack on the kit's.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<InventorySlot> Slots = new List<InventorySlot>();
        /// <summary>Slot index per quick slot, -1 when unbound.</summary>
        public int[] Quick = { -1, -1, -1, -1, -1 };

        /// <summary>Number of open slots, counted from slot 0.</summary>
        [JsonIgnore]
        public int Capacity
        {
            get
            {
                string[] ids = new string[Slots != null ? Slots.Count : 0];
                for (int i = 0; i < ids.Length; i++)
                    ids[i] = Slots[i] == null || Slots[i].IsEmpty ? null : Slots[i].ItemId;
                return CapacityForItemIds(ids);
            }
        }

        /// <summary>
        /// Each kind of carry container counts once, so a second backpack opens nothing. For
        /// example, a pouch and a backpack give 30 + 5 + 15 = 50.
        /// </summary>
        public static int CapacityForItemIds(string[] itemIds)
        {
            int capacity = BaseCapacity;
            foreach (string id in DistinctCarryIds(itemIds)) capacity += ItemCatalog.SlotBonusOf(id);
            return System.Math.Min(SlotBound, capacity);
        }

        /// <summary>
        /// Same counting as CapacityForItemIds: 25 kg plus each carried container kind's bonus.
        /// Only shown to the player; Add does not check weight.
        /// </summary>
        public static float MaxWeightForItemIds(string[] itemIds)
        {
            float weight = BaseMaxWeightKg;
            foreach (string id in DistinctCarryIds(itemIds)) weight += ItemCatalog.CarryBonusOf(id);
            return weight;
        }

        private static HashSet<string> DistinctCarryIds(string[] itemIds)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (itemIds == null) return ids;
            for (int i = 0; i < itemIds.Length; i++)
                if (ItemCatalog.IsCarryContainer(itemIds[i])) ids.Add(itemIds[i]);
            return ids;
        }

        public static InventoryData CreateStarterKit()
        {
            var data = new InventoryData();
            data.EnsureShape();
            data.Add(ItemCatalog.Knife, 1);
            data.Add(ItemCatalog.Crackers, 4);
            data.Add(ItemCatalog.DirtyWater, 2);
            data.Add(ItemCatalog.Bandage, 2);
            data.Add(ItemCatalog.Matches, 1);
            data.Add(ItemCatalog.Ticket, 25);
            // The knife lands in slot 0 and sits on the first quick slot.
            data.Quick[0] = data.FindSlot(ItemCatalog.Knife);
            return data;
        }

        /// <summary>
        /// Deep copy: slots and quick bindings are new objects, so changing the copy leaves this
        /// one untouched.
        /// </summary>
        public InventoryData Clone()
        {
            var copy = new InventoryData { Version = Version };
            if (Slots != null)
            {
                copy.Slots = new List<InventorySlot>(Slots.Count);
                for (int i = 0; i < Slots.Count; i++)
                {
                    InventorySlot slot = Slots[i];
                    copy.Slots.Add(slot == null ? new InventorySlot() : new InventorySlot
                    {
                        ItemId = slot.ItemId,
                        Count = slot.Count,
                        Durability = slot.Durability,
                        Loaded = slot.Loaded,
                        NoteCacheId = slot.NoteCacheId
                    });
                }
            }
            if (Quick != null) copy.Quick = (int[])Quick.Clone();
            return copy;
        }

        /// <summary>
        /// Pads Slots to 60 with empty slots, cuts extra slots together with their items, replaces
        /// null slots, and gives Quick exactly five entries (new ones unbound).
        /// </summary>
        public void EnsureShape()
        {
            if (Slots == null) Slots = new List<InventorySlot>(SlotBound);
            while (Slots.Count < SlotBound) Slots.Add(new InventorySlot());
            if (Slots.Count > SlotBound) Slots.RemoveRange(SlotBound, Slots.Count - SlotBound);
            for (int i = 0; i < Slots.Count; i++) if (Slots[i] == null) Slots[i] = new InventorySlot();
            if (Quick == null || Quick.Length != QuickCount)
            {
                int[] quick = { -1, -1, -1, -1, -1 };
                if (Quick != null) Array.Copy(Quick, quick, System.Math.Min(Quick.Length, QuickCount));
                Quick = quick;
            }
            if (Version == 0) Version = 1;
        }

        /// <summary>
        /// EnsureShape, then clears empty slots of leftover state and unbinds quick slots that
        /// point outside the 60 slots. Unknown item ids are kept.
        /// </summary>
        public void Normalize()
        {
            EnsureShape();
            for (int i = 0; i < Slots.Count; i++) if (Slots[i].IsEmpty) Slots[i].Clear();
            for (int q = 0; q < Quick.Length; q++)
                if (Quick[q] < -1 || Quick[q] >= SlotBound) Quick[q] = -1;
        }

        public bool CanAdd(string itemId, int count)
        {
            return count > 0 && CapacityFor(itemId) >= count;
        }

        /// <summary>
        /// Partial add into open slots: returns how many units fit, topping up stacks first.
        /// </summary>
        public int Add(string itemId, int count)
        {
            if (count <= 0 || !ItemCatalog.Exists(itemId)) return 0;
            EnsureShape();
            return SlotStacks.Add(Slots, Capacity, itemId, count);
        }

        /// <summary>Counts every slot, closed ones included.</summary>
        public int CountOf(string itemId)
        {
            EnsureShape();
            return SlotStacks.CountOf(Slots, itemId);
        }

        /// <summary>Room for the item in open slots only.</summary>
        public int CapacityFor(string itemId)
        {
            EnsureShape();
            return SlotStacks.CapacityFor(Slots, Capacity, itemId);
        }

        /// <summary>
        /// False when removing n units takes the last carry container of its kind and some other
        /// item would then sit in a slot that closes. Any other item always passes.
        /// </summary>
        public bool CanRemoveContainer(string itemId, int count)
        {
            if (!ItemCatalog.IsCarryContainer(itemId)) return true;
            EnsureShape();
            if (CountOf(itemId) - count > 0) return true;
            string[] ids = new string[Slots.Count];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = Slots[i].IsEmpty || Slots[i].ItemId == itemId ? null : Slots[i].ItemId;
            int after = CapacityForItemIds(ids);
            for (int i = after; i < ids.Length; i++)
                if (ids[i] != null) return false;
            return true;
        }

        /// <summary>
        /// All or nothing: removes count units across slots, starting from the last slot, or
        /// nothing when fewer are held.
        /// </summary>
        public bool TryRemove(string itemId, int count, out int removed)
        {
            removed = 0;
            if (count <= 0 || string.IsNullOrEmpty(itemId)) return false;
            if (CountOf(itemId) < count) return false;
            for (int i = Slots.Count - 1; i >= 0 && removed < count; i--)
            {
                InventorySlot slot = Slots[i];
                if (slot.IsEmpty || slot.ItemId != itemId) continue;
                int take = System.Math.Min(slot.Count, count - removed);
                slot.Count -= take;
                removed += take;
                if (slot.Count <= 0) slot.Clear();
            }
            return true;
        }

        /// <summary>
        /// All or nothing: if the slot holds fewer than count, nothing is removed.
        /// </summary>
        public bool TryRemoveAt(int slotIndex, int count, out int removed)
        {
            EnsureShape();
            return SlotStacks.TryRemoveAt(Slots, slotIndex, count, out removed);
        }

        /// <summary>
        /// Moves count units (0 or less, or the whole stack, moves the whole stack) from any slot
        /// into an open slot. Onto an empty slot it moves or splits; onto the same stackable item
        /// it merges what fits; otherwise a whole stack swaps places, and quick bindings follow
        /// swapped or moved stacks.
        /// </summary>
        public bool TryMove(int from, int to, int count, out int moved)
        {
            moved = 0;
            EnsureShape();
            if (from < 0 || from >= Slots.Count || to < 0 || to >= Capacity || from == to) return false;
            InventorySlot source = Slots[from];
            InventorySlot target = Slots[to];
            if (source.IsEmpty) return false;
            bool whole = count <= 0 || count >= source.Count;
            int amount = whole ? source.Count : count;
            ItemDef def;
            int stackMax = ItemCatalog.TryGet(source.ItemId, out def) ? def.StackMax : 1;

            if (!target.IsEmpty && target.ItemId == source.ItemId && stackMax > 1)
            {
                int fit = System.Math.Min(amount, stackMax - target.Count);
                if (fit <= 0) return false;
                target.Count += fit;
                source.Count -= fit;
                if (source.Count <= 0) source.Clear();
                moved = fit;
                return true;
            }
            if (target.IsEmpty && !whole)
            {
                target.Clear();
                target.ItemId = source.ItemId;
                target.Count = amount;
                target.Durability = source.Durability;
                source.Count -= amount;
                moved = amount;
                return true;
            }
            // A part of a stack cannot swap with another item.
            if (!whole) return false;
            Slots[from] = target;
            Slots[to] = source;
            for (int q = 0; q < Quick.Length; q++)
            {
                if (Quick[q] == from) Quick[q] = to;
                else if (Quick[q] == to) Quick[q] = from;
            }
            moved = amount;
            return true;
        }

        /// <summary>First slot holding the item, or -1.</summary>
        public int FindSlot(string itemId)
        {
            if (Slots == null || string.IsNullOrEmpty(itemId)) return -1;
            for (int i = 0; i < Slots.Count; i++)
                if (Slots[i] != null && !Slots[i].IsEmpty && Slots[i].ItemId == itemId) return i;
            return -1;
        }

        /// <summary>
        /// Puts one survivor note linked to cacheId into the first empty open slot. Returns the
        /// slot index, or -1 when no open slot is empty.
        /// </summary>
        public int AddNote(int cacheId)
        {
            EnsureShape();
            int open = Capacity;
            for (int i = 0; i < Slots.Count && i < open; i++)
            {
                InventorySlot slot = Slots[i];
                if (!slot.IsEmpty) continue;
                slot.Clear();
                slot.ItemId = ItemCatalog.NoteSurvivor;
                slot.Count = 1;
                slot.NoteCacheId = cacheId;
                return i;
            }
            return -1;
        }

        /// <summary>Clears every note linked to cacheId and returns how many were removed.</summary>
        public int RemoveNotesForCache(int cacheId)
        {
            EnsureShape();
            int removed = 0;
            for (int i = 0; i < Slots.Count; i++)
            {
                InventorySlot slot = Slots[i];
                if (slot.IsEmpty || slot.ItemId != ItemCatalog.NoteSurvivor || slot.NoteCacheId != cacheId) continue;
                removed += slot.Count;
                slot.Clear();
            }
            return removed;
        }

        /// <summary>Carried weight in kg; unknown ids weigh nothing.</summary>
        public float TotalWeight()
        {
            float total = 0f;
            if (Slots == null) return total;
            for (int i = 0; i < Slots.Count; i++)
                if (Slots[i] != null && !Slots[i].IsEmpty) total += ItemCatalog.WeightOf(Slots[i].ItemId) * Slots[i].Count;
            return total;
        }
    }
}
