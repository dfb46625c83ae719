/*
 * Narrows the item catalog to weapons and answers weapon questions about an inventory: which items
 * are weapons, how many rounds a slot has loaded and in reserve, which slot to arm from, and what
 * a quick slot holds. Every lookup goes through TryGet, so an item counts as a weapon only when
 * ItemCatalog knows it and its definition says IsWeapon.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;

namespace Zendenia.Core.Combat
{
    public static class WeaponCatalog
    {
        public static bool TryGet(string itemId, out ItemDef def)
        {
            return ItemCatalog.TryGet(itemId, out def) && def.IsWeapon;
        }

        public static bool IsWeapon(string itemId)
        {
            return TryGet(itemId, out _);
        }

        public static bool IsRanged(string itemId)
        {
            return TryGet(itemId, out ItemDef d) && d.IsRanged;
        }

        public static int LoadedOf(InventorySlot slot, ItemDef def)
        {
            if (slot == null || slot.IsEmpty || def == null || !def.IsRanged) return 0;
            // Loaded count is clamped to 0..MagazineSize, so a slot saved with 12 rounds in a
            // 10-round magazine reports 10; melee weapons report 0.
            return System.Math.Max(0, System.Math.Min(slot.Loaded, def.MagazineSize));
        }

        /// <summary>Reserve ammo for the gun: count of its AmmoItemId stack.</summary>
        public static int ReserveOf(InventoryData inventory, ItemDef def)
        {
            if (inventory == null || def == null || string.IsNullOrEmpty(def.AmmoItemId))
                return 0;
            return inventory.CountOf(def.AmmoItemId);
        }

        /// <summary>First weapon slot, preferring a ranged gun; -1 when unarmed.</summary>
        public static int FindWeaponSlot(InventoryData inventory, out ItemDef def)
        {
            def = null;
            if (inventory == null) return -1;
            // The first melee weapon is remembered but the scan goes on, so a ranged gun later in
            // the list still wins; e.g. melee in slot 1 and a gun in slot 4 returns 4.
            int meleeSlot = -1;
            ItemDef meleeDef = null;
            for (int i = 0; i < inventory.Slots.Count; i++)
            {
                InventorySlot slot = inventory.Slots[i];
                if (slot.IsEmpty) continue;
                if (!TryGet(slot.ItemId, out ItemDef d)) continue;
                if (d.IsRanged)
                {
                    def = d;
                    return i;
                }
                if (meleeSlot < 0)
                {
                    meleeSlot = i;
                    meleeDef = d;
                }
            }
            def = meleeDef;
            return meleeSlot;
        }

        /// <summary>Item id on a quick-slot index (0..4); empty when unassigned / empty.</summary>
        public static string HeldItemFor(InventoryData inventory, int quickIndex)
        {
            if (inventory == null) return string.Empty;
            // The index is checked against the fixed 0..4 range and again against the Quick array
            // length, which may be shorter.
            if (quickIndex < 0 || quickIndex >= 5) return string.Empty;
            if (inventory.Quick == null || quickIndex >= inventory.Quick.Length) return string.Empty;
            int slot = inventory.Quick[quickIndex];
            // Quick entries hold inventory slot indices; a negative or out-of-range entry counts
            // as unassigned and yields empty.
            if (slot < 0 || slot >= inventory.Slots.Count) return string.Empty;
            InventorySlot s = inventory.Slots[slot];
            return s == null || s.IsEmpty ? string.Empty : s.ItemId;
        }

        /// <summary>Weapon item id on a quick-slot index (0..4); empty when that slot holds food etc.</summary>
        public static string EquippedWeaponFor(InventoryData inventory, int quickIndex)
        {
            string id = HeldItemFor(inventory, quickIndex);
            // Non-weapon items such as food come back as an empty string.
            return IsWeapon(id) ? id : string.Empty;
        }

        /// <summary>Inventory slot index bound to quick slot `quickIndex` (0..4) whose item is a weapon, or -1.</summary>
        public static int ResolveEquipped(InventoryData inventory, int quickIndex, out ItemDef def)
        {
            // Repeats HeldItemFor's bounds checks but returns the inventory slot index and
            // definition instead of the id.
            def = null;
            if (inventory == null) return -1;
            if (quickIndex < 0 || quickIndex >= 5) return -1;
            if (inventory.Quick == null || quickIndex >= inventory.Quick.Length) return -1;
            int slot = inventory.Quick[quickIndex];
            if (slot < 0 || slot >= inventory.Slots.Count) return -1;
            InventorySlot s = inventory.Slots[slot];
            if (s == null || s.IsEmpty) return -1;
            if (!TryGet(s.ItemId, out def)) return -1;
            return slot;
        }

        public static string AmmoLabel(string ammoItemId)
        {
            // Falls back to a fixed generic label when the gun names no ammo item.
            return !string.IsNullOrEmpty(ammoItemId) ? ItemCatalog.DisplayName(ammoItemId) : "патроны";
        }

        public static List<ItemDef> AllWeapons()
        {
            var list = new List<ItemDef>(8);
            foreach (ItemDef def in ItemCatalog.All)
                if (def.IsWeapon) list.Add(def);
            return list;
        }
    }
}
