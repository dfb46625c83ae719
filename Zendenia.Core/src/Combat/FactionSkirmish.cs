/*
 * Pure helpers for a skirmish between a patrol and a camp. A seed built from the world seed, NPC
 * id and game minute drives the duration, the loss count and the exchanged damage, while CanStart
 * and IsNear decide whether one may begin. ExchangeDamage hands the hit roll and the damage amount
 * to NpcHitscan.
 */
using Zendenia.Core.Math;
using Zendenia.Core.Services;

namespace Zendenia.Core.Combat
{
    public static class FactionSkirmish
    {
        public const int MaxActive = 1;
        public const float TriggerRadius = 25f;
        public const float MinDurationSeconds = 20f;
        public const float MaxDurationSeconds = 40f;

        public static ulong Seed(long worldSeed, int npcId, float gameHour)
        {
            // Game hour is floored to a whole minute and clamped at zero, so every call within one
            // minute gives the same seed; e.g. hour 7.51 becomes minute 450.
            ulong minute = (ulong)System.Math.Max(0L, (long)System.Math.Floor(gameHour * 60f));
            return Pcg32.Mix64(Pcg32.Mix64((ulong)worldSeed ^ (uint)npcId) ^
                               (minute * 11400714819323198485UL));
        }

        public static float DurationSeconds(ulong seed)
        {
            uint bits = (uint)(Pcg32.Mix64(seed) >> 32);
            // bits % 21 yields 0..20, so duration is a whole number of seconds from 20 to 40,
            // matching MaxDurationSeconds.
            return MinDurationSeconds + (bits % 21U);
        }

        public static bool CanStart(int activeCount, bool cooldownPassed)
        {
            return activeCount < MaxActive && cooldownPassed;
        }

        public static bool IsNear(Vec3 patrol, Vec3 camp)
        {
            return NpcPerception.FlatDistance(patrol, camp) <= TriggerRadius;
        }

        // One or two patrol losses per contact; the second is a seeded 50 % roll.
        public static int PatrolLosses(ulong seed)
        {
            return 1 + (int)((Pcg32.Mix64(seed) >> 17) & 1UL);
        }

        public static bool RestoredNextDay(int downUntilDay, int currentDay)
        {
            return currentDay >= downUntilDay;
        }

        public static int ExchangeDamage(byte role, float distance, ulong seed)
        {
            if (role == 1) return 0;
            if (!NpcHitscan.RollHit(seed, role, distance)) return 0;
            return (int)NpcHitscan.Damage(role);
        }

        public static int HelperRepReward(bool friendlyToCamp)
        {
            return friendlyToCamp ? 2 : 0;
        }
    }
}
