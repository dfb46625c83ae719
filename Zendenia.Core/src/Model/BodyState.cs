/*
 * Keeps one character's survival meters as plain public fields, with a full copy and a slow tick
 * that lowers food, raises fatigue and drains health while starving.
 */
using System;

namespace Zendenia.Core.Model {
    /// <summary>
    /// Health, calories, warmth, morale, fatigue, illness, wetness, suspicion, and trauma.
    /// </summary>
    [Serializable]
    public sealed class BodyState {
        /// <summary>
        /// Hp, Food, Water and Warmth start full at 100, Morale at 60, and the other meters, the
        /// trauma mask and both timers at zero.
        /// </summary>
        public float Hp = 100.0f;
        public float Food = 100.0f;
        public float Water = 100.0f;
        public float Warmth = 100.0f;
        public float Morale = 60.0f;
        public float Fatigue;
        public float Illness;
        public float Wet;
        public float Suspicion;
        public byte TraumaMask;
        /// <summary>Seconds of bleeding remaining.</summary>
        public float BleedTimer;
        /// <summary>Seconds until a fracture heals.</summary>
        public float FractureHealTimer;

        /// <summary>
        /// Every field is a value type copied by assignment, so later changes to the copy never
        /// reach this instance.
        /// </summary>
        public BodyState Clone() {
            return new BodyState {
                Hp = Hp,
                Food = Food,
                Water = Water,
                Warmth = Warmth,
                Morale = Morale,
                Fatigue = Fatigue,
                Illness = Illness,
                Wet = Wet,
                Suspicion = Suspicion,
                TraumaMask = TraumaMask,
                BleedTimer = BleedTimer,
                FractureHealTimer = FractureHealTimer
            };
        }

        private static float Clamp(float value, float min, float max) {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// Tick only slow survival needs.
        /// </summary>
        public void TickLight(float deltaSeconds) {
            // Rates are per second: with deltaSeconds 60, Food falls by 0.6 and Fatigue rises by
            // 0.36, each clamped to 0–100; Food changes first, so the starvation check below sees
            // the new value, and while Food is under 15 Hp loses 1.2 over that minute.
            Food = Clamp(Food - 0.010f * deltaSeconds, 0f, 100f);
            Fatigue = Clamp(Fatigue + 0.006f * deltaSeconds, 0f, 100f);
            if (Food < 15f) Hp = Clamp(Hp - 0.020f * deltaSeconds, 0f, 100f);
        }
    }
}
