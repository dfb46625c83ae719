using System.Collections.Generic;
using Zendenia.Core.Math;
using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    /// <summary>
    /// Pure proximity routing for AI traffic — no Mirror, no gameplay mutation.
    /// Distances are flat XZ metres, as used by NPC perception.
    /// </summary>
    public static class AiRouting
    {
        /// <summary>Flat (XZ) distance helper exposed for tests and callers.</summary>
        public static float FlatDistance(Vec3 a, Vec3 b) => NpcPerception.FlatDistance(a, b);

        /// <summary>Whether an interaction may be triggered from this position.</summary>
        public static bool CanTrigger(float distance, float triggerRadiusM) => distance <= triggerRadiusM;

        /// <summary>Whether a player should receive a speech bubble (`broadcastRadiusM`).</summary>
        public static bool ShouldReceive(float distance, float broadcastRadiusM) => distance <= broadcastRadiusM;

        /// <summary>Player ids that should receive a bubble from an NPC at
        /// <paramref name="origin"/>. Inclusive at the boundary.</summary>
        public static List<int> RecipientsWithin(IReadOnlyList<AiPlayerPoint> players, Vec3 origin, float broadcastRadiusM)
        {
            // A null list yields an empty list rather than null; capacity is capped at 24 so a
            // large roster doesn't preallocate.
            var ids = new List<int>(players == null ? 0 : System.Math.Min(players.Count, 24));
            if (players == null) return ids;
            for (int i = 0; i < players.Count; i++)
            {
                if (ShouldReceive(FlatDistance(players[i].Position, origin), broadcastRadiusM)) ids.Add(players[i].PlayerId);
            }
            return ids;
        }

        /// <summary>Index of the nearest point within <paramref name="radius"/>,
        /// or <c>-1</c> when none lands inside. Pure, deterministic pick.</summary>
        public static int NearestWithin(IReadOnlyList<AiPlayerPoint> points, Vec3 origin, float radius)
        {
            // Null or empty input means no candidate, the same result as nothing in range.
            if (points == null || points.Count == 0) return -1;
            int best = -1;
            // Starting the bound at radius keeps points outside it out. Each hit shrinks the
            // bound, and because the test is inclusive, a later point at equal distance replaces
            // the earlier one.
            float bestDist = radius;
            for (int i = 0; i < points.Count; i++)
            {
                float d = FlatDistance(points[i].Position, origin);
                if (CanTrigger(d, bestDist))
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }
    }
}
