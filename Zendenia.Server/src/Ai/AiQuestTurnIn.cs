using Zendenia.Core.Inventory;
using Zendenia.Core.Model;
using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    /// <summary>
    /// AI-NPC v1.1 (спец. 12.13) — сдача поручения возле лидера-выдатчика. ЧИСТАЯ логика (без
    /// Unity/Mirror/файлов) — успех/провал и награда. Самодостаточна и тестируема в EditMode.
    ///
    /// Порядок (спец. 20, критерий 18.12): проверить квест → проверить цель квеста →
    /// снять предметы / подтвердить устранения → выдать талоны/предмет/репутацию → только потом complete.
    /// </summary>
    public static class AiQuestTurnIn
    {
        /// <summary>Сдать квест. true — успех (список предметов снят с инвентаря, награда выдана). false —
        /// провал: квест не помечен completed, предметы на месте, репутация не изменена (и откат выдачи).
        /// После успеха вызывающий сбрасывает активный квест и сохраняет состояние.</summary>
        public static bool TryTurnIn(QuestRecord quest, PlayerRecord player, InventoryService inventories,
            double nowTotalGameHours, out string reply)
        {
            reply = string.Empty;
            // Null arguments fail before any state is touched.
            if (quest == null || player == null || inventories == null) { reply = "Поручение недоступно."; return false; }
            if (!quest.Accepted) { reply = "Сначала примите поручение."; return false; }
            if (quest.Completed) { reply = "Это поручение уже выполнено."; return false; }
            // This sets Expired as a side effect, so a caller that saves after a failed turn-in
            // keeps the quest expired.
            if (quest.Expired || quest.IsOverdue(nowTotalGameHours))
            {
                quest.Expired = true;
                reply = "Срок поручения истёк. Награды не будет.";
                return false;
            }

            // The giver faction is used only to decide whether reputation is granted below.
            FactionId giver = (FactionId)quest.Faction;

            // --- Цель квеста ---
            if (quest.Type == (byte)DailyQuestType.Eliminate)
            {
                // Eliminate quests check only Progress; nothing is taken from the inventory.
                if (quest.Progress < quest.TargetCount)
                {
                    reply = string.Format("Цели устранены не все: {0}/{1}.", quest.Progress, quest.TargetCount);
                    return false;
                }
                // The reward item is given here too; a partial add is taken back.
                if (!string.IsNullOrEmpty(quest.RewardItemId) && quest.RewardCount > 0
                    && (!inventories.TryAdd(player, quest.RewardItemId, quest.RewardCount, out int given, out string _) || given != quest.RewardCount))
                {
                    if (given > 0) inventories.TryRemoveItem(player, quest.RewardItemId, given, out string _);
                    reply = "В инвентаре нет места для награды. Освободите слот и попробуйте снова.";
                    return false;
                }
            }
            else
            {
                InventoryData inv = inventories.Ensure(player);
                if (inv == null) { reply = "Инвентарь недоступен."; return false; }
                // An empty target id fails here with a "need" reply, before any removal is
                // attempted.
                if (string.IsNullOrEmpty(quest.TargetItemId) || inv.CountOf(quest.TargetItemId) < quest.TargetCount)
                {
                    reply = string.Format("Нужно: {0} ×{1}.",
                        ItemCatalog.DisplayName(quest.TargetItemId), quest.TargetCount);
                    return false;
                }
                // Снять цель квеста из рюкзака (общая операция инвентаря).
                if (!inventories.TryRemoveItem(player, quest.TargetItemId, quest.TargetCount, out string why))
                {
                    reply = why;
                    return false;
                }
                // Награда-предмет — попытка добавить; если нет места, вернуть цель обратно (атомарность).
                if (!string.IsNullOrEmpty(quest.RewardItemId) && quest.RewardCount > 0)
                {
                    // TryAdd may place fewer than RewardCount, so a partial add counts as failure
                    // too.
                    if (!inventories.TryAdd(player, quest.RewardItemId, quest.RewardCount, out int added, out string fail)
                        || added != quest.RewardCount)
                    {
                        // Takes back whatever part of the reward was placed, then returns the
                        // target items. The turn-in fails with Completed still false.
                        if (added > 0) inventories.TryRemoveItem(player, quest.RewardItemId, added, out string _);
                        inventories.TryAdd(player, quest.TargetItemId, quest.TargetCount, out int _restored, out string _x);
                        reply = "В инвентаре нет места для награды. Освободите слот и попробуйте снова.";
                        return false;
                    }
                }
            }

            // --- Награда (только после успеха условий) ---
            if (quest.Talons > 0)
                player.Currency = System.Math.Max(0, player.Currency + quest.Talons);
            // Currency and reputation are granted only after every check and removal above has
            // passed. Reputation is granted only for Order or Bandits givers.
            if (quest.Rep != 0 && (giver == FactionId.Order || giver == FactionId.Bandits))
                FactionService.AddRep(player, giver, quest.Rep, "ИИ-поручение");
            // Completed is set last, so no failure path above leaves the quest marked done.
            quest.Completed = true;

            var sb = new System.Text.StringBuilder(160);
            sb.Append("Поручение сдано: «").Append(quest.Title).Append("».");
            if (quest.Talons > 0) sb.Append(" Талонов: +").Append(quest.Talons).Append('.');
            if (!string.IsNullOrEmpty(quest.RewardItemId) && quest.RewardCount > 0)
                sb.Append(' ').Append(ItemCatalog.DisplayName(quest.RewardItemId)).Append(" ×").Append(quest.RewardCount).Append('.');
            if (quest.Rep != 0) sb.Append(" Репутация: +").Append(quest.Rep).Append('.');
            reply = sb.ToString();
            return true;
        }
    }
}
