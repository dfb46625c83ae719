/*
 * Stores one player's AI quest. AiQuestValidator.BuildRecord fills it with the absolute deadline,
 * target and reward. AiQuestTurnIn checks Accepted, Completed, Expired and Progress, and calls
 * IsOverdue before paying out.
 */
using System;

namespace Zendenia.Server.Ai
{
    /// <summary>Сохраняемая запись ИИ-поручения игрока: цель, награда, срок и состояние.</summary>
    [Serializable]
    public sealed class QuestRecord
    {
        public int PlayerId;
        public byte QuestId;
        public byte Type;
        public int TargetCount;
        public int Progress;
        public byte TargetFaction;
        public int Talons;
        public int RewardCount;
        public int Rep;
        public byte Faction;
        /// <summary>
        /// Absolute total game hours, set as the issue time plus deadline minutes divided by 60.
        /// </summary>
        public double DeadlineTotalGameHours;
        public double RemainingGameMinutes;
        public bool Accepted;
        public bool Completed;
        public bool Expired;
        public int Version = 1;
        public string Title = string.Empty;
        public string Description = string.Empty;
        public string TargetItemId = string.Empty;
        public string RewardItemId = string.Empty;

        /// <summary>Остаток срока в игровых минутах (0..short.MaxValue).</summary>
        public short MinutesLeft(double nowTotalHours)
        {
            // Deadline 10.5 and now 10.0 give 30 minutes. A past deadline returns 0, and anything
            // above 32767 is capped at short.MaxValue.
            double minutes = (DeadlineTotalGameHours - nowTotalHours) * 60d;
            if (minutes <= 0d) return 0;
            if (minutes > short.MaxValue) return short.MaxValue;
            return (short)Math.Round(minutes);
        }

        /// <summary>
        /// The comparison is strict, so a quest is still on time at the exact deadline instant.
        /// </summary>
        public bool IsOverdue(double nowTotalHours) => nowTotalHours > DeadlineTotalGameHours;

        public bool IsReady(int ownedOrKilled) => ownedOrKilled >= TargetCount;
    }
}
