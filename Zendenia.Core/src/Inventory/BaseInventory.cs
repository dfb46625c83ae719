/*
 * Item classification enums: broad category, weapon kind and usage flags. ItemFlags values are
 * single bits that combine, while category and weapon kind each hold one value.
 */
using System;
using Newtonsoft.Json;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Persistence;

namespace Zendenia.Core.Inventory
{
    public enum ItemCategory : byte
    {
        Metal, Cloth, Parts, Material, Food, Water, Medical, Currency, Tool, Clothing, Door, Container, Structure, Weapon, Ammo, Carry,
        // Kinds of the client's held-item fallback models; no catalog item has them.
        Document, Fuel, Equipment, Furnishing
    }

    public enum WeaponKind : byte
    {
        None = 0,
        Melee = 1,
        Ranged = 2
    }

    [Flags]
    public enum ItemFlags : byte
    {
        None = 0,
        Usable = 1 << 0,
        Food = 1 << 1,
        Water = 1 << 2,
        Medical = 1 << 3,
        Currency = 1 << 4,
        /// <summary>
        /// Six bits are used, so the byte holds them all with two to spare.
        /// </summary>
        Readable = 1 << 5
    }
}
