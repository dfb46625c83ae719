/*
 * Turns an NPC role byte into ranged-fire numbers and resolves single shots and melee strikes
 * against a player. TryFire passes a chain of gates (nulls and HP, ranged role, range, faction
 * standing, line of sight, obstacle, seeded hit roll) before DamageService applies damage;
 * TryMelee checks only HP, distance and obstacle. Hit decisions come from the caller's seed, so
 * the same seed, role and distance repeat them.
 */
using System;
using Zendenia.Core.Physics;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;

namespace Zendenia.Core.Combat
{
    /// <summary>NPC hitscan fire: range, cadence, spread, damage and seeded hit rolls.</summary>
    public static class NpcHitscan
    {
        public const float MinInterval = 1.2f;
        public const float MaxInterval = 2.0f;

        /// <summary>
        /// Perception range times 1.3, capped at 26, which is also TryFire's default maxRange; e.g.
        /// a range of 15 gives 19.5.
        /// </summary>
        public static float FireRange(bool night, WeatherKind weather) =>
            MathF.Min(26f, NpcPerception.RangeFor(night, weather) * 1.3f);

        public static float ShotInterval(byte role) => role switch
        {
            3 => 1.35f,
            2 => 1.55f,
            1 => MaxInterval,
            4 => 0.95f,
            _ => 1.8f
        };

        public static float SpreadDegrees(byte role) => role switch
        {
            3 => 6.5f,
            2 => 2.5f,
            1 => 8f,
            4 => 0f,
            _ => 4f
        };

        /// <summary>
        /// Role 1 deals 0 here, a case that ExchangeDamage also returns early on.
        /// </summary>
        public static float Damage(float role) => role switch
        {
            2f => 12f,
            3f => 11f,
            1f => 0f,
            4f => 16f,
            _ => 9f
        };

        /// <summary>Hit chance at a given flat distance ([0.08, 0.92]).</summary>
        public static float HitChance(byte role, float distance)
        {
            float baseChance = role switch
            {
                2 => 0.78f,
                3 => 0.68f,
                1 => 0.35f,
                4 => 0.88f,
                _ => 0.62f
            };
            // Drops by 0.018 per metre, with negative distance read as 0; e.g. role 2 at 10 m
            // gives 0.78 − 0.18 = 0.60, and role 1 reaches the 0.08 floor at 15 m.
            float chance = baseChance - MathF.Max(0f, distance) * 0.018f;
            if (chance < 0.08f) chance = 0.08f;
            if (chance > 0.92f) chance = 0.92f;
            return chance;
        }

        /// <summary>Seeded roll — deterministic hit decision.</summary>
        public static bool RollHit(ulong seed, byte role, float distance)
        {
            // The stream id is offset by role, so different roles draw different numbers from the
            // same seed.
            var rng = new Pcg32(seed, 23063UL + role);
            return rng.NextFloat() < HitChance(role, distance);
        }

        /// <summary>
        /// Fires a single hitscan shot at the target; true when damage was dealt.
        /// </summary>
        public static bool TryFire(DamageService damage, PlayerRecord target,
            int npcId, byte factionId, byte role,
            Vec3 from, Vec3 targetFeet, AabbGrid grid, ulong seed,
            bool allowDamage, out float dealt, bool allowAlly = false, float maxRange = 26f)
        {
            // Cleared first so every false return reports zero damage.
            dealt = 0f;
            if (damage == null || target == null || target.Body == null) return false;
            if (!allowDamage || target.Body.Hp <= 0f) return false;
            if (!FactionNpcRules.IsRanged(role)) return false;

            float distance = NpcPerception.FlatDistance(from, targetFeet);
            if (distance > maxRange) return false;

            // Faction byte 2 means Bandits and any other value means Order; the target's
            // reputation with that faction drives the ally check.
            FactionId npcFaction = factionId == 2
                ? FactionId.Bandits : FactionId.Order;
            // Never fire on targets the NPC's faction counts as allies.
            if (!allowAlly && (sbyte)FactionService.Standing(FactionService.RepOf(target, npcFaction))
                >= (sbyte)FactionStanding.Ally)
            {
                return false;
            }

            Vec3 eye = NpcPerception.Eyes(from);
            Vec3 target_chest = NpcPerception.Chest(targetFeet);
            // The sight test and the obstacle test both run from eye to chest, and either one
            // failing blocks the shot before any hit roll.
            if (!NpcPerception.HasLineOfSight(grid, eye, target_chest)) return false;

            if (Ballistics.IsObstacleCloser(grid, eye, target_chest, out _, out _)) return false;

            if (!RollHit(seed, role, distance)) return false;

            float amount = Damage(role);
            // Mixes in the NPC id, the target id and a constant that differs from TryMelee's, so
            // the damage roll is not seeded like the hit roll.
            ulong dmg_seed = Pcg32.Mix64(seed ^ (uint)npcId ^ (uint)target.Id ^ 31249UL);
            if (!damage.TryDamage(target, -npcId, amount, out _, dmg_seed,
                    true, out _))
            {
                return false;
            }

            dealt = amount;
            return true;
        }

        /// <summary>Close-quarter melee hit at ≤1.5 m flat distance.</summary>
        public static bool TryMelee(DamageService damage, PlayerRecord target,
            int npcId, Vec3 from, Vec3 targetFeet, AabbGrid grid,
            ulong seed, out float dealt)
        {
            dealt = 0f;
            if (damage == null || target == null || target.Body == null) return false;
            if (target.Body.Hp <= 0f) return false;
            // There is no role, standing or hit-roll gate: within 1.5 m and unobstructed, melee
            // always attempts a fixed 16 damage.
            if (NpcPerception.FlatDistance(from, targetFeet) > 1.5f) return false;

            Vec3 eye = NpcPerception.Eyes(from);
            Vec3 target_chest = NpcPerception.Chest(targetFeet);
            if (Ballistics.IsObstacleCloser(grid, eye, target_chest, out _, out _)) return false;

            ulong dmg_seed = Pcg32.Mix64(seed ^ (uint)npcId ^ (uint)target.Id ^ 45324UL);
            if (!damage.TryDamage(target, -npcId, 16f, out _, dmg_seed, true,
                    out _))
            {
                return false;
            }

            dealt = 16f;
            return true;
        }
    }
}
