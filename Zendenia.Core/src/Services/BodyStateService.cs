/*
 * Advances a survival body's six stats (food, warmth, wetness, fatigue, morale, illness) by
 * per-game-minute rates, then derives HP loss from the updated stats. Advance picks one of three
 * rate sets (at a stove, indoors, or outdoors with weather) and scales every rate by the elapsed
 * minutes. It clamps each stat and only afterwards tests the HP thresholds. ApplyFood and Sleep
 * apply fixed one-off deltas, and IsInDanger reports warning thresholds. Every write goes through
 * Clamp, so stats stay within 0–100.
 */
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    public static class BodyStateService
    {
        /// <summary>
        /// HP lost per game minute while the matching condition holds. The 0.05 value is also
        /// reused as the indoor morale gain, the rain fatigue and morale shift, and the
        /// warm-shelter illness recovery rate.
        /// </summary>
        public const float StarvationHpPerMinute = 0.05f;
        public const float FreezingHpPerMinute = 0.08f;
        public const float SevereIllnessHpPerMinute = 0.04f;
        public const float ExhaustionHpPerMinute = 0.01f;

        /// <summary>
        /// A null body or a zero or negative span leaves everything unchanged.
        /// </summary>
        public static void Advance(BodyState body, BodyEnvironment env, float gameMinutes)
        {
            if (body == null || gameMinutes <= 0f)
            {
                return;
            }

            float food;
            float warmth;
            float wet;
            float fatigue;
            float morale;
            float illness;
            // The stove case is tested first, so being near a stove overrides both the indoor and
            // outdoor rates even if Outdoors is also set.
            if (env.NearStove)
            {
                food = -0.35f;
                warmth = 2.5f;
                wet = -2f;
                fatigue = env.Sleeping ? -3f : -0.5f;
                morale = 0.15f;
                illness = -0.2f;
            }
            else if (!env.Outdoors)
            {
                food = -0.35f;
                warmth = 0.3f;
                wet = -1f;
                fatigue = env.Sleeping ? -3f : -0.2f;
                morale = StarvationHpPerMinute;
                illness = -0.1f;
            }
            else
            {
                food = env.Running ? -0.9f : -0.35f;
                warmth = env.Running ? -0.2f : -0.1f;
                wet = 0f;
                fatigue = env.Running ? 1.6f : 0.3f;
                morale = -0.05f;
                illness = 0f;
                // Weather adds its own wetness and cold drain on top of the base outdoor rates.
                // For example, running outside loses 0.2 warmth per minute plus the weather's
                // drain.
                wet += TimeWeatherService.WetnessPerGameMinute(env.Weather);
                warmth -= TimeWeatherService.ColdDrainPerGameMinute(env.Weather);
                if (env.Weather == WeatherKind.Drizzle) fatigue += 0.02f;
                else if (env.Weather == WeatherKind.Rain) { fatigue += StarvationHpPerMinute; morale -= StarvationHpPerMinute; }
                else if (env.Weather == WeatherKind.ColdFront) { fatigue += 0.10f; morale -= 0.20f; }
                // These read the body as it was before this call, so a threshold crossed during a
                // long span only takes effect on the next call.
                if (body.Wet > 60f) { warmth -= 0.35f; illness += 0.030f; }
                if (body.Warmth < 25f) illness += 0.15f;
            }
            // This applies indoors too, but not at a stove. Outdoors it stacks with the Warmth <
            // 25 rule above, for 0.30 illness per minute.
            if (env.Weather == WeatherKind.ColdFront && body.Warmth < 25f && !env.NearStove) illness += 0.15f;

            body.Food = Clamp(body.Food + food * gameMinutes);
            body.Warmth = Clamp(body.Warmth + warmth * gameMinutes);
            body.Wet = Clamp(body.Wet + wet * gameMinutes);
            body.Fatigue = Clamp(body.Fatigue + fatigue * gameMinutes);
            body.Morale = Clamp(body.Morale + morale * gameMinutes);
            body.Illness = Clamp(body.Illness + illness * gameMinutes);

            // HP thresholds use the freshly updated stats and their rates add up. For example,
            // food and warmth both at 0 for 10 minutes gives (0.05 + 0.08) × 10 = 1.3 HP lost.
            float hpDelta = 0f;
            // Starvation triggers at food at or below 0.01 and also costs an extra 0.1 morale per
            // minute.
            if (body.Food <= ExhaustionHpPerMinute)
            {
                hpDelta -= StarvationHpPerMinute;
                body.Morale = Clamp(body.Morale - 0.1f * gameMinutes);
            }

            if (body.Warmth <= ExhaustionHpPerMinute)
            {
                hpDelta -= FreezingHpPerMinute;
            }

            if (body.Illness >= 70f)
            {
                hpDelta -= SevereIllnessHpPerMinute;
            }

            if (body.Fatigue >= 95f)
            {
                hpDelta -= ExhaustionHpPerMinute;
            }

            if (hpDelta < 0f)
            {
                body.Hp = Clamp(body.Hp + hpDelta * gameMinutes);
            }

            // Recovery needs shelter (Outdoors false, which includes the stove case), warmth above
            // 70 and wetness below 20 after this update. It removes 0.05 illness per minute.
            if (body.Illness > 0f && body.Warmth > 70f && body.Wet < 20f && !env.Outdoors)
            {
                body.Illness = Clamp(body.Illness - StarvationHpPerMinute * gameMinutes);
            }
        }

        /// <summary>
        /// Raw food gives +18 food but adds 12 illness and costs 2 morale. Cooked food gives +38
        /// food, +6 warmth and +2 morale. Each stat is clamped, so eating at 95 food stops at 100.
        /// </summary>
        public static void ApplyFood(BodyState body, bool raw)
        {
            if (body == null)
            {
                return;
            }

            if (raw)
            {
                body.Food = Clamp(body.Food + 18f);
                body.Illness = Clamp(body.Illness + 12f);
                body.Morale = Clamp(body.Morale - 2f);
                return;
            }

            body.Food = Clamp(body.Food + 38f);
            body.Warmth = Clamp(body.Warmth + 6f);
            body.Morale = Clamp(body.Morale + 2f);
        }

        /// <summary>
        /// Zeroes fatigue outright and applies fixed bonuses regardless of how long the sleep
        /// lasted.
        /// </summary>
        public static void Sleep(BodyState body)
        {
            if (body == null)
            {
                return;
            }

            body.Fatigue = 0f;
            body.Illness = Clamp(body.Illness - 25f);
            body.Warmth = Clamp(body.Warmth + 18f);
            body.Morale = Clamp(body.Morale + 8f);
            body.Hp = Clamp(body.Hp + 5f);
        }

        /// <summary>
        /// True when any single stat crosses its warning line; a null body is never in danger.
        /// </summary>
        public static bool IsInDanger(BodyState body)
        {
            return body != null &&
                   (body.Warmth < 25f || body.Food < 15f || body.Illness > 60f || body.Fatigue > 85f);
        }

        /// <summary>
        /// Keeps every stat in 0–100. For example, −3 becomes 0 and 104 becomes 100.
        /// </summary>
        private static float Clamp(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }

            return value > 100f ? 100f : value;
        }
    }
}
