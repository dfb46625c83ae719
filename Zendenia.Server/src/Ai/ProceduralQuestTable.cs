/*
 * Builds a quest without the AI service, seeded so that the same world seed, player, request index
 * and faction reproduce it. Generate seeds a Pcg32 stream and takes a 25% chance of an elimination
 * quest, otherwise a delivery quest. It passes the result to AiQuestValidator.Normalize with a
 * fresh default AiQuestsConfig, which may still adjust these values. The builders draw from the
 * shared rng in a fixed order, so reordering or adding draws changes every quest for existing
 * seeds.
 */
using System;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    /// <summary>Deterministic offline quest — still a quest, not a lack of one.</summary>
    public static class ProceduralQuestTable
    {
        private static readonly string[] CommonGoods = { "scrap", "cloth", "canned", "bandage", "board",
            "dirty_water", "parts", "crackers", "dried_fish", "copper" };
        private static readonly string[] RewardGoods = { "bandage", "canned", "parts", "cloth" };

        public static AiQuest Generate(FactionId faction, int playerId, long worldSeed, int requestIndex)
        {
            // Any faction other than Order or Bandits is treated as Order, both for the stream tag
            // and for the texts.
            if (faction != FactionId.Order && faction != FactionId.Bandits) faction = FactionId.Order;
            // Each faction has its own tag constant, so the two factions get different streams for
            // the same seed, player and index.
            var rng = Pcg32.ForFeature(worldSeed, playerId, requestIndex, faction == FactionId.Order ? 0xA1C0FFEEUL : 0xB2D0FFEEUL);
            bool hostile = rng.Chance(0.25f);
            AiQuest quest = hostile ? BuildEliminate(faction, ref rng) : BuildDelivery(faction, ref rng);
            return AiQuestValidator.Normalize(quest, new AiQuestsConfig());
        }

        private static AiQuest BuildDelivery(FactionId faction, ref Pcg32 rng)
        {
            string item = CommonGoods[rng.Range(0, CommonGoods.Length)];
            ItemDef def = ItemCatalog.Get(item);
            float weight = def != null ? Math.Max(0.01f, def.WeightKg) : 1f;
            // The count budget is 12 kg: a 0.5 kg item allows 24 and a 2 kg item allows 6. A
            // missing catalog entry counts as 1 kg (12), and the 0.01 floor keeps a weightless
            // item from dividing by zero.
            int maxByWeight = (int)Math.Floor(12f / weight);
            // Clamped to 5..30 before drawing, so a 4 kg item (3 by weight) still gets at least 5,
            // and a 0.2 kg item (60) is cut to 30.
            int count = Math.Min(30, Math.Max(5, maxByWeight));
            count = rng.Range(5, count + 1);
            int price = EconomyService.BasePriceOf(item) * count;
            // Talons are half the goods' base value, held between 8 and 60, then never above 1.5×
            // the value. Price 4 gives 8, capped to 6; price 10 gives 8; price 200 gives 60. A
            // zero or negative price pays nothing.
            int talons = price <= 0 ? 0 : Math.Min(60, Math.Max(8, price / 2));
            if (price > 0) talons = Math.Min(talons, (int)Math.Floor(price * 1.5f));

            string itemName = def != null ? def.DisplayName : item;
            string title = faction == FactionId.Order ? "Запас для общего котла" : "Доля для логова";
            string desc = faction == FactionId.Order
                ? string.Format("Принеси на пост {0} ×{1}. Лагерь держится на общих припасах, а не на обещаниях.", itemName, count)
                : string.Format("Добудь {0} ×{1} и принеси в логово. Кто приносит — тот и ест.", itemName, count);

            string rewardItem = RewardGoods[rng.Range(0, RewardGoods.Length)];
            int rewardCount = rng.Range(1, 3);

            // The deadline is 60 game minutes plus a drawn multiple of 15.
            return new AiQuest
            {
                Title = title,
                Description = desc,
                Type = "deliver",
                Target = new AiQuestTarget { ItemId = item, Count = count },
                Reward = new AiQuestReward { Talons = talons, ItemId = rewardItem, ItemCount = rewardCount, Rep = rng.Range(8, 15) },
                DeadlineGameMinutes = 60 + rng.Range(0, 6) * 15
            };
        }

        private static AiQuest BuildEliminate(FactionId faction, ref Pcg32 rng)
        {
            // The target is the faction HostileTo returns; it sets both the enemy wording and the
            // NpcFaction id.
            FactionId foes = AiQuestValidator.HostileTo(faction);
            int count = rng.Range(1, 4);
            string enemy = foes == FactionId.Bandits ? "ржавых налётчиков" : "орденских стражников";
            string title = faction == FactionId.Order ? "Проредить налётчиков" : "Отбить у Ордена";
            string desc = faction == FactionId.Order
                ? string.Format("Убери {0} у наших границ: {1}. Город должен знать, что лагерь ещё держится.", enemy, count)
                : string.Format("Разберись с {0}: {1}. Их патрули слишком близко к нашим тропам.", enemy, count);
            // Each enemy is worth 20 talons after halving, with a floor of 12 and a cap of 60: 1
            // enemy pays 20, 2 pay 40, 3 pay 60.
            int talons = count * 40;
            talons = Math.Min(60, Math.Max(12, talons / 2));
            return new AiQuest
            {
                Title = title,
                Description = desc,
                Type = "eliminate",
                Target = new AiQuestTarget { NpcFaction = foes == FactionId.Bandits ? "bandits" : "order", NpcCount = count },
                Reward = new AiQuestReward { Talons = talons, ItemId = "bandage", ItemCount = 1, Rep = rng.Range(10, 19) },
                DeadlineGameMinutes = 90 + rng.Range(0, 6) * 15
            };
        }
    }
}
