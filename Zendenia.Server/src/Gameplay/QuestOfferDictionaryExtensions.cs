/*
 * Removes each quest offer whose record reports itself overdue at the given game-hour time, by
 * collecting keys first and deleting them after the scan.
 */
using System.Collections.Generic;
using Zendenia.Server.Ai;

namespace Zendenia.Server.Gameplay
{
    internal static class QuestOfferDictionaryExtensions
    {
        public static void RemoveAllExpired(this Dictionary<int, QuestRecord> offers, double nowGameHours)
        {
            if (offers == null || offers.Count == 0)
            {
                return;
            }

            // Keys are gathered separately because removing from a Dictionary during foreach
            // invalidates the enumerator, and the list is created only once an overdue offer
            // appears.
            List<int> expired = null;
            foreach (KeyValuePair<int, QuestRecord> kv in offers)
            {
                if (kv.Value.IsOverdue(nowGameHours))
                {
                    if (expired == null)
                    {
                        expired = new List<int>(4);
                    }
                    expired.Add(kv.Key);
                }
            }

            if (expired == null)
            {
                return;
            }

            for (int i = 0; i < expired.Count; i++)
            {
                offers.Remove(expired[i]);
            }
        }
    }
}
