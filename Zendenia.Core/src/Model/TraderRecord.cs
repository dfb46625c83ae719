/*
 * Holds one trader's state: kind, position and two route endpoints, spawn and expiry times, stock
 * with restock time and price scales, plus a Russian title chosen by kind.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.Model
{
    /// <summary>
    /// NPC merchant record: position, route, lifetime and stock.
    /// </summary>
    [Serializable]
    public sealed class TraderRecord
    {
        public uint NetId;
        public TraderKind Kind;
        public Vec3 Position;
        public float Yaw;
        public float Speed = 0.55f;
        public Vec3 RouteA;
        public Vec3 RouteB;
        public byte RouteTarget;
        public long SpawnedAtUnix;
        public long ExpiresAtUnix;
        public bool DespawnWarned;
        public List<TraderStockSlot> Stock = new List<TraderStockSlot>(18);
        public long NextRestockUnix;
        public float PriceScale = 1f;
        public float BuyScale = 1f;
        /// <summary>Постоянный торговец.</summary>
        public bool Permanent;
        public uint Version = 1;

        /// <summary>
        /// Only the Scavenger kind counts as mobile.
        /// </summary>
        public bool IsMobile { get { return Kind == TraderKind.Scavenger; } }

        public string Title
        {
            get
            {
                // Scavenger and MillKeeper have their own titles; every other kind gets the
                // equipment and property trader title.
                switch (Kind)
                {
                    case TraderKind.Scavenger: return "Скупщик хлама";
                    case TraderKind.MillKeeper: return "Смотритель мельниц";
                    default: return "Торговец снаряжением и недвижимостью";
                }
            }
        }

        /// <summary>
        /// Linear search using ordinal string equality that returns the first slot with exactly
        /// this item id, or null.
        /// </summary>
        public TraderStockSlot FindStock(string itemId)
        {
            for (int i = 0; i < Stock.Count; i++)
                if (Stock[i].ItemId == itemId) return Stock[i];
            return null;
        }
    }

    [Serializable]
    public sealed class TraderStockSlot
    {
        public string ItemId = string.Empty;
        public int Count;
        public int MaxCount;
        /// <summary>
        /// A slot with no item id or a count of 0 or less is empty even when MaxCount is positive.
        /// </summary>
        public bool IsEmpty { get { return Count <= 0 || string.IsNullOrEmpty(ItemId); } }
    }
}
