/*
 * A plain data record for one item type. It holds the item's identity, price and loot tier, what
 * using it restores, its weapon stats and its carrying bonuses, and it derives convenience flags
 * from these fields.
 */
using System;

namespace Zendenia.Core.Inventory
{
    public sealed class ItemDef
    {
        public string Id = string.Empty, DisplayName = string.Empty, Description = string.Empty;
        public ItemCategory Category;
        public int StackMax = 1, BasePrice, LootTier;
        public float WeightKg;
        public ItemFlags Flags;
        /// <summary>
        /// A default of -1 means "no effect" for food, water, HP, warmth and morale, because
        /// ApplyEffects applies only positive values there.
        /// </summary>
        public float FoodRestore = -1f, WaterRestore = -1f, HpRestore = -1f, WarmthRestore = -1f;
        public float IllnessRestore = -1f, MoraleRestore = -1f;
        public WeaponKind Weapon;
        public float Damage, RangeMeters = 2f, CooldownSeconds = .6f;
        public int MagazineSize, Pellets = 1;
        public string AmmoItemId = string.Empty;
        public float ReloadSeconds = 1.5f, SpreadDegrees, DurabilityCost;
        public byte TraumaCure;
        public int SlotBonus;
        public float CarryBonusKg;
        /// <summary>
        /// Each flag property tests its single bit in Flags, so other bits don't matter.
        /// </summary>
        public bool IsUsable { get { return (Flags & ItemFlags.Usable) != 0; } }
        public bool IsCurrency { get { return (Flags & ItemFlags.Currency) != 0; } }
        /// <summary>
        /// Weapon status comes from Weapon alone, not from Damage or Flags.
        /// </summary>
        public bool IsWeapon { get { return Weapon != WeaponKind.None; } }
        public bool IsRanged { get { return Weapon == WeaponKind.Ranged; } }
        public bool IsReadable { get { return (Flags & ItemFlags.Readable) != 0; } }
        /// <summary>
        /// Only a positive SlotBonus makes an item a container; CarryBonusKg alone does not.
        /// </summary>
        public bool IsCarryContainer { get { return SlotBonus > 0; } }
    }
}
