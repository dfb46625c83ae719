using System;
using System.Globalization;
using Newtonsoft.Json;
using Zendenia.Core.Inventory;
using Zendenia.Core.Model;
using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    /// <summary>Цель квеста v1.1 (спец. 12.2): предмет + количество ИЛИ устранение NPC.</summary>
    [Serializable]
    public sealed class AiQuestTarget
    {
        /// <summary>Существующий предмет Тальвена — обязателен для типов deliver/collect.</summary>
        [JsonProperty("itemId")] public string ItemId = string.Empty;
        /// <summary>Сколько единиц принести/собрать (deliver/collect).</summary>
        [JsonProperty("count")] public int Count;
        /// <summary>Фракция убираемых для eliminate: "order" или "bandits".</summary>
        [JsonProperty("npcFaction")] public string NpcFaction = string.Empty;
        /// <summary>Сколько NPC устранить для eliminate.</summary>
        [JsonProperty("npcCount")] public int NpcCount;
    }

    /// <summary>Награда квеста v1.1 (спец. 12.2): талоны + опциональный предмет + репутация.</summary>
    [Serializable]
    public sealed class AiQuestReward
    {
        /// <summary>
        /// Validate requires 0 ≤ talons ≤ max(1, MaxRewardTalons) and no more than 1.5× the market
        /// value of the target.
        /// </summary>
        [JsonProperty("talons")] public int Talons;
        /// <summary>id предмета-награды или пусто/null — без предмета.</summary>
        [JsonProperty("itemId")] public string ItemId = string.Empty;
        /// <summary>
        /// Used only when ItemId is set; then the count must be 1..max(1, RewardItemMaxCount).
        /// </summary>
        [JsonProperty("itemCount")] public int ItemCount;
        /// <summary>Репутация с фракцией выдавшего лидера.</summary>
        [JsonProperty("rep")] public int Rep;
    }

    /// <summary>JSON-квест лидера v1.1 (спец. 12.2) — доступные для выдачи уже после строгой валидации.</summary>
    [Serializable]
    public sealed class AiQuest
    {
        /// <summary>
        /// Checked after Trim: not blank and at most TitleMaxChars.
        /// </summary>
        [JsonProperty("title")] public string Title = string.Empty;
        [JsonProperty("description")] public string Description = string.Empty;
        /// <summary>"deliver" / "collect" / "eliminate".</summary>
        [JsonProperty("type")] public string Type = string.Empty;
        /// <summary>
        /// The default instances stay when the JSON omits the object or sets it to null, because
        /// the parse ignores nulls.
        /// </summary>
        [JsonProperty("target")] public AiQuestTarget Target = new AiQuestTarget();
        [JsonProperty("reward")] public AiQuestReward Reward = new AiQuestReward();
        /// <summary>
        /// Must be 30..240 game minutes, or Validate rejects the quest.
        /// </summary>
        [JsonProperty("deadlineGameMinutes")] public int DeadlineGameMinutes;
    }

    /// <summary>
    /// AI-NPC v1.1 (спец. 12.2 / 12.3) — чистая (без Unity/Mirror) логика JSON-квестов: схема, парсинг
    /// с защитой от свободного текста, строгая серверная валидация (спец. 14) и нормализация.
    /// Вызывается из пула worker-потока — НЕ обращается к игровому состоянию.
    /// </summary>
    public static partial class AiQuestValidator
    {
        /// <summary>Лимит целей квеста deliver/collect (спец. 12). v1.1 — до 12 кг суммарно (контракт развоза).</summary>
        public const float MaxTargetWeightKg = 12f;   // контракт развоза тяжёлого (v1.1)
        /// <summary>Базовый лимит количества для deliver/collect. v1.1 — 5..30 (контракт развоза).</summary>
        public const int MinTargetCount = 5;          // контракт развоза (v1.1)
        /// <summary>Базовый лимит количества для deliver/collect. v1.1 — 5..30 (контракт развоза).</summary>
        public const int MaxTargetCount = 30;         // контракт развоза (v1.1)
        /// <summary>Лимит количества целей для eliminate.</summary>
        public const int MinEliminateCount = 1;
        /// <summary>
        /// Inclusive bounds: one to five NPCs.
        /// </summary>
        public const int MaxEliminateCount = 5;
        /// <summary>Срок в игровых минутах (спец. 12).</summary>
        public const int MinDeadlineMinutes = 30;
        /// <summary>
        /// Inclusive bounds, also shown to the model in the prompt.
        /// </summary>
        public const int MaxDeadlineMinutes = 240;
        /// <summary>Репутация с фракцией выдавшего лидера за сданное поручение.</summary>
        public const int MinRepReward = 10;
        public const int MaxRepReward = 20;
        /// <summary>
        /// Limits count characters after Trim. Normalize cuts with the same limits.
        /// </summary>
        public const int TitleMaxChars = 60;
        public const int DescriptionMaxChars = 240;
        /// <summary>v1.2 — потолок награды: талоны не больше 1.5× рыночной цены цели.</summary>
        public const float RewardToMarketRatio = 1.5f;
        /// <summary>v1.2 — рыночная цена «головы» для подряда-ликвидации (без каталога цен — фиксированный номинал).</summary>
        public const int EliminateBountyBase = 40;

        /// <summary>Разбор JSON-ответа модели. Отсутствующие цель и награда заменяются пустыми структурами — далее
        /// <see cref="Validate"/> их отвергнет как невалидные. Не выдаёт решение о квесте.</summary>
        public static bool TryParse(string rawJson, out AiQuest quest, out string reason)
        {
            quest = null;
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(rawJson)) { reason = "empty"; return false; }
            // Keeps the span from the first '{' to the last '}'. For example "```json {...} ```"
            // yields just the object. Two objects in one reply yield one span that includes the
            // text between them.
            string candidate = ExtractJsonObject(rawJson);
            if (string.IsNullOrEmpty(candidate)) { reason = "not_json"; return false; }

            try
            {
                // NullValueHandling.Ignore keeps field initialisers when the model sends null. For
                // example "itemId": null leaves string.Empty.
                quest = JsonConvert.DeserializeObject<AiQuest>(candidate, new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore,
                });
            }
            catch (Exception ex)
            {
                // The parser message is kept after the "json:" prefix so the rejection can be
                // diagnosed.
                reason = "json:" + ex.Message;
                quest = null;
                return false;
            }
            if (quest == null) { reason = "json_null"; return false; }
            // Callers can rely on non-null Target and Reward after a successful parse.
            if (quest.Target == null) quest.Target = new AiQuestTarget();
            if (quest.Reward == null) quest.Reward = new AiQuestReward();
            return true;
        }

        /// <summary>Выделить первый JSON-объект из текста — модель может обернуть его в маркдаун/кавычки.</summary>
        public static string ExtractJsonObject(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            int open = raw.IndexOf('{');
            int close = raw.LastIndexOf('}');
            // The closing brace must come after the opening one. "}{" or a lone brace yields an
            // empty string.
            if (open < 0 || close <= open) return string.Empty;
            return raw.Substring(open, close - open + 1);
        }

        /// <summary>Строгая серверная валидация (спец. 14.1). true — годен к выдаче, false — отвергнут.</summary>
        public static bool Validate(AiQuest quest, AiQuestsConfig config, FactionId giver, out string reason)
        {
            reason = string.Empty;
            // A null config falls back to default limits instead of rejecting the quest.
            if (config == null) config = new AiQuestsConfig();
            // Checks stop at the first failure, so reason names only that first failing rule.
            if (quest == null) { reason = "empty"; return false; }

            // --- Постоянные поля (домен квеста) ---
            if (string.IsNullOrWhiteSpace(quest.Title) || quest.Title.Trim().Length > TitleMaxChars)
            { reason = "title"; return false; }
            if (string.IsNullOrWhiteSpace(quest.Description) || quest.Description.Trim().Length > DescriptionMaxChars)
            { reason = "description"; return false; }

            // Only Order and Bandits leaders may give quests; other givers are rejected before the
            // type is read.
            if (giver != FactionId.Order && giver != FactionId.Bandits)
            { reason = "giver"; return false; }

            // The type is matched case-insensitively after trimming. Normalize writes the
            // lowercase form back, which BuildRecord's exact comparisons depend on.
            string type = (quest.Type ?? string.Empty).Trim().ToLowerInvariant();
            if (type != "deliver" && type != "collect" && type != "eliminate")
            { reason = "type"; return false; }

            var target = quest.Target ?? new AiQuestTarget();
            var reward = quest.Reward ?? new AiQuestReward();

            // --- Цель ---
            if (type == "eliminate")
            {
                if (!TryParseQuestFaction(target.NpcFaction, out FactionId victimFaction))
                { reason = "target_faction"; return false; }
                // The victim must be the giver's enemy. An Order giver can only target Bandits,
                // and the reverse.
                if (victimFaction != HostileTo(giver))
                { reason = "target_not_hostile"; return false; }
                if (target.NpcCount < MinEliminateCount || target.NpcCount > MaxEliminateCount)
                { reason = "npc_count"; return false; }
            }
            else
            {
                // The catalog lookup comes first; the category and weight checks need the item
                // definition.
                if (!ItemCatalog.TryGet(target.ItemId, out ItemDef def))
                { reason = "item_unknown"; return false; }
                if (!IsAllowedCategory(def.Category))
                { reason = "item_category"; return false; }
                if (target.Count < MinTargetCount || target.Count > MaxTargetCount)
                { reason = "item_count"; return false; }
                // Total weight is unit weight times count. At 0.5 kg a count of 24 gives 12 kg and
                // passes, while 25 gives 12.5 kg and fails.
                if (ItemCatalog.WeightOf(target.ItemId) * target.Count > MaxTargetWeightKg)
                { reason = "item_weight"; return false; }
            }

            // --- Награда ---
            int market = MarketValue(quest);
            // Талоны не отрицательны, не выше лимита конфигурации и рыночной цены цели.
            if (reward.Talons < 0)
            { reason = "talons_negative"; return false; }
            // The config cap is floored at 1, so a MaxRewardTalons of 0 still allows 1 talon.
            if (reward.Talons > Math.Max(1, config.MaxRewardTalons))
            { reason = "talons_limit"; return false; }
            // Three eliminations give a market value of 120, so up to 180 talons pass this check.
            // A market value of 0 skips the check.
            if (market > 0 && reward.Talons > market * RewardToMarketRatio)
            { reason = "talons_market"; return false; }

            // A blank reward item means no item reward, and its count is then not checked.
            if (!string.IsNullOrWhiteSpace(reward.ItemId))
            {
                if (!ItemCatalog.Exists(reward.ItemId))
                { reason = "reward_item_unknown"; return false; }
                if (reward.ItemCount < 1 || reward.ItemCount > Math.Max(1, config.RewardItemMaxCount))
                { reason = "reward_item_count"; return false; }
            }

            // Inclusive bounds: 30 and 240 both pass.
            if (quest.DeadlineGameMinutes < MinDeadlineMinutes || quest.DeadlineGameMinutes > MaxDeadlineMinutes)
            { reason = "deadline"; return false; }

            return true;
        }

        /// <summary>
        /// Нормализует уже валидный квест перед выдачей — обрезает строки и целочисленные поля в нужных пределах,
        /// чтобы <see cref="QuestRecord"/> всегда укладывался в границы регистратора без повторной проверки.
        /// </summary>
        public static AiQuest Normalize(AiQuest quest, AiQuestsConfig config)
        {
            if (quest == null) return null;
            if (config == null) config = new AiQuestsConfig();

            // Lowercase is required because BuildRecord compares quest types with ==.
            quest.Type = (quest.Type ?? string.Empty).Trim().ToLowerInvariant();
            quest.Title = TrimTo(quest.Title, TitleMaxChars);
            quest.Description = TrimTo(quest.Description, DescriptionMaxChars);
            if (quest.Target == null) quest.Target = new AiQuestTarget();
            if (quest.Reward == null) quest.Reward = new AiQuestReward();

            quest.DeadlineGameMinutes = Clamp(quest.DeadlineGameMinutes, MinDeadlineMinutes, MaxDeadlineMinutes);
            if (quest.Type == "eliminate")
            {
                quest.Target.NpcCount = Clamp(quest.Target.NpcCount, MinEliminateCount, MaxEliminateCount);
                // An eliminate quest carries no item target, so BuildRecord stores an empty
                // TargetItemId and zero count.
                quest.Target.ItemId = string.Empty;
                quest.Target.Count = 0;
            }
            else
            {
                quest.Target.Count = Clamp(quest.Target.Count, MinTargetCount, MaxTargetCount);
                // Item quests drop NPC fields, so BuildRecord stores TargetFaction as Neutral.
                quest.Target.NpcCount = 0;
                quest.Target.NpcFaction = string.Empty;
            }
            quest.Reward.Talons = Clamp(quest.Reward.Talons, 0, Math.Max(1, config.MaxRewardTalons));
            // The minimum is at least 1 and the maximum never falls below it, so Clamp always gets
            // ordered bounds. A config of 0/0 yields rep 1.
            int minRep = Math.Max(1, config.RepRewardMin);
            int maxRep = Math.Max(minRep, config.RepRewardMax);
            quest.Reward.Rep = Clamp(quest.Reward.Rep, minRep, maxRep);
            // A blank or unknown reward item is dropped with count 0, which TryTurnIn treats as no
            // item reward.
            if (string.IsNullOrWhiteSpace(quest.Reward.ItemId) || !ItemCatalog.Exists(quest.Reward.ItemId))
            {
                quest.Reward.ItemId = string.Empty;
                quest.Reward.ItemCount = 0;
            }
            else quest.Reward.ItemCount = Clamp(quest.Reward.ItemCount, 1, Math.Max(1, config.RewardItemMaxCount));

            return quest;
        }

        /// <summary>Собрать сохраняемую структуру квеста для выдачи игроку (ещё не принят).</summary>
        public static QuestRecord BuildRecord(AiQuest quest, FactionId giver, int playerId, byte questId, double nowTotalGameHours)
        {
            if (quest == null) return null;
            // Any type other than deliver or eliminate is stored as Collect.
            byte type = (byte)DailyQuestType.Collect;
            if (quest.Type == "deliver") type = (byte)DailyQuestType.Deliver;
            else if (quest.Type == "eliminate") type = (byte)DailyQuestType.Eliminate;

            // TargetCount holds NpcCount for eliminate and the item count otherwise. The deadline
            // is absolute: 90 minutes given at hour 10 gives 11.5. Accepted starts false, and
            // TryTurnIn refuses the quest until the player accepts it.
            var record = new QuestRecord
            {
                PlayerId = playerId,
                QuestId = questId,
                Type = type,
                Title = quest.Title ?? string.Empty,
                Description = quest.Description ?? string.Empty,
                TargetItemId = quest.Target?.ItemId ?? string.Empty,
                TargetCount = type == (byte)DailyQuestType.Eliminate
                    ? quest.Target?.NpcCount ?? 0
                    : quest.Target?.Count ?? 0,
                TargetFaction = type == (byte)DailyQuestType.Eliminate && TryParseQuestFaction(quest.Target?.NpcFaction, out FactionId victim)
                    ? (byte)victim
                    : (byte)FactionId.Neutral,
                Talons = quest.Reward?.Talons ?? 0,
                RewardItemId = quest.Reward?.ItemId ?? string.Empty,
                RewardCount = quest.Reward?.ItemCount ?? 0,
                Rep = quest.Reward?.Rep ?? 0,
                Faction = (byte)giver,
                DeadlineTotalGameHours = nowTotalGameHours + quest.DeadlineGameMinutes / 60d,
                Accepted = false,
            };
            return record;
        }

        /// <summary>Рыночная цена цели — для лимита награды 1.5×. Только для предмета из каталога; устранение — фиксированный номинал (v1.2, спец. 12.5).</summary>
        public static int MarketValue(AiQuest quest)
        {
            if (quest == null) return 0;
            string type = (quest.Type ?? string.Empty).Trim().ToLowerInvariant();
            // A fixed bounty per head, so three NPCs give 3 × 40 = 120.
            if (type == "eliminate") return Math.Max(0, quest.Target?.NpcCount ?? 0) * EliminateBountyBase;
            if (quest.Target == null || string.IsNullOrWhiteSpace(quest.Target.ItemId)) return 0;
            if (!ItemCatalog.Exists(quest.Target.ItemId)) return 0;
            // Base price times count. A price of 4 with a count of 10 gives 40, which caps talons
            // at 60.
            return EconomyService.BasePriceOf(quest.Target.ItemId) * Math.Max(0, quest.Target.Count);
        }

        /// <summary>Враг лидера выдачи — для eliminate (Орден Сбежавших ↔ Вольные).</summary>
        public static FactionId HostileTo(FactionId giver)
        {
            if (giver == FactionId.Order) return FactionId.Bandits;
            if (giver == FactionId.Bandits) return FactionId.Order;
            // Neutral for any giver other than Order or Bandits. Validate rejects such givers
            // earlier.
            return FactionId.Neutral;
        }

        /// <summary>Разрешённые категории целей квеста v1.1 (спец. 12.3): материалы/ингредиенты/тара.</summary>
        public static bool IsAllowedCategory(ItemCategory category)
            => category == ItemCategory.Material || category == ItemCategory.Parts
            || category == ItemCategory.Food || category == ItemCategory.Medical
            || category == ItemCategory.Material || category == ItemCategory.Tool || category == ItemCategory.Water;

        private static bool Fail(string value, out string reason)
        {
            reason = value;
            return false;
        }

        /// <summary>
        /// Trims, cuts to max, then trims again so the cut never ends in spaces. The result can
        /// therefore be shorter than max.
        /// </summary>
        private static string TrimTo(string value, int max)
        {
            string s = (value ?? string.Empty).Trim();
            return s.Length > max ? s.Substring(0, max).TrimEnd() : s;
        }

        /// <summary>
        /// Expects min ≤ max; the callers above ensure this.
        /// </summary>
        private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        /// <summary>Краткая запись весов цели для подстановки квестов.</summary>
        public static string FormatWeight(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
