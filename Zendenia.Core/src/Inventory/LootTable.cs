using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// Weighted loot roll over the item catalog by loot tier (0 common .. 3 rare).
    /// </summary>
    public static class LootTable
    {
        const int MaxTier = 3;
        /// <summary>Stream salt ("LOOT"), so loot draws never follow another feature's stream.</summary>
        const ulong Stream = 0x4C4F4F54UL;

        /// <summary>
        /// Rolls one stack from the items whose LootTier lies in minTier..tier (tier clamped to
        /// 0..3). Cheap items are more common, and a higher LootTier raises an item's share. The
        /// same seed always gives the same result. Unless guaranteed, the roll comes up empty
        /// with a chance of 20 % at tier 0 down to 5 % at tier 3; it is also false when no item
        /// qualifies.
        /// </summary>
        public static bool RollLoot(ulong seed, int tier, int minTier, bool guaranteed, out string itemId, out int count)
        {
            itemId = string.Empty;
            count = 0;
            tier = System.Math.Max(0, System.Math.Min(MaxTier, tier));
            var rng = new Pcg32(Pcg32.Mix64(seed), Stream ^ (ulong)tier);
            if (!guaranteed && rng.Chance((MaxTier + 1 - tier) * 0.05f)) return false;

            long total = 0;
            IReadOnlyList<ItemDef> all = ItemCatalog.All;
            for (int i = 0; i < all.Count; i++) total += WeightOf(all[i], tier, minTier);
            if (total <= 0) return false;

            long pick = (long)(rng.NextFloat() * total);
            ItemDef chosen = null;
            for (int i = 0; i < all.Count; i++)
            {
                pick -= WeightOf(all[i], tier, minTier);
                if (pick < 0) { chosen = all[i]; break; }
            }
            if (chosen == null) return false;

            // A value budget of 12 per tier step sets the largest stack: at tier 0, scrap (price
            // 2) gives 3..6 and tickets (price 1) 6..12. Dear items come singly.
            int budget = (tier + 1) * 12;
            int most = System.Math.Max(1, System.Math.Min(chosen.StackMax, budget / System.Math.Max(1, chosen.BasePrice)));
            itemId = chosen.Id;
            count = rng.Range((most + 1) / 2, most + 1);
            return true;
        }

        /// <summary>
        /// 0 for items outside the tier window and for items that never drop: survivor notes need
        /// a cache to point to, and the compass is only given for loyalty.
        /// </summary>
        private static int WeightOf(ItemDef def, int tier, int minTier)
        {
            if (def == null || def.LootTier > tier || def.LootTier < minTier) return 0;
            if (def.Id == ItemCatalog.NoteSurvivor || def.Id == ItemCatalog.Compass) return 0;
            // Weight 1000 / (price + 10), scaled by 1 + LootTier: scrap 83, medkit 114, carbine 8.
            return System.Math.Max(1, (1 + def.LootTier) * 1000 / (System.Math.Max(0, def.BasePrice) + 10));
        }
    }
}
