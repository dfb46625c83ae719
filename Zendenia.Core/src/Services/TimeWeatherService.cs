using System;
using Zendenia.Core.Math;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Time of day and global weather.
    /// Real time runs at 5 minutes per in-game hour (7200 s game day).
    /// </summary>
    public sealed class TimeWeatherService
    {
        /// <summary>Real-world minutes that pass for one in-game hour.</summary>
        public const float RealMinutesPerGameHour = 5f;

        /// <summary>Real seconds that pass for one in-game hour (5 min).</summary>
        public const float RealSecondsPerGameHour = 300f;

        /// <summary>Real seconds in a full game day (cycle).</summary>
        public const float RealSecondsPerGameDay = 7200f;

        /// <summary>
        /// In-game minutes advanced per real server second (24 h / 7200 s × 60).
        /// </summary>
        public const float GameMinutesPerRealSecond = 0.2f;

        /// <summary>Minimum real seconds between weather changes (20 min).</summary>
        public const float WeatherMinSeconds = 1200f;

        /// <summary>Maximum real seconds between weather changes (40 min).</summary>
        public const float WeatherMaxSeconds = 2400f;

        /// <summary>Curfew begins at 23:00 local game time.</summary>
        public const int CurfewStartHour = 23;

        /// <summary>Curfew ends at 05:00 local game time.</summary>
        public const int CurfewEndHour = 5;

        /// <summary>
        /// Seeded stream shared by weather rolls and interval rolls; the same seed and call
        /// sequence reproduce the same weather history.
        /// </summary>
        Pcg32 rng;
        float weatherTimer;

        /// <summary>Local game hour in [0, 24).</summary>
        public float GameHour { get; private set; }

        /// <summary>Total in-game hours elapsed since start (monotonic).</summary>
        public double TotalGameHours { get; private set; }

        /// <summary>Current global weather.</summary>
        public WeatherKind Weather { get; private set; }

        /// <summary>Real seconds remaining before the next weather roll.</summary>
        public float WeatherSecondsLeft { get { return weatherTimer; } }

        /// <summary>True during local curfew hours (23:00–05:00).</summary>
        public bool Curfew { get { return IsCurfewHour(GameHour); } }

        /// <summary>0..1440 minutes of the day, derived from GameHour.</summary>
        public float GameMinutes { get { return GameHour * 60f; } }

        public TimeWeatherService(float startHour = 8f, WeatherKind startWeather = WeatherKind.Drizzle,
            long seed = 20261116L)
        {
            // The long seed is reinterpreted as ulong, so a negative seed wraps instead of
            // failing; 977 selects the stream.
            rng = new Pcg32((ulong)seed, 977UL);
            SetHour(startHour);
            Weather = startWeather;
            // The first change comes after a fresh 1200–2400 s interval, whatever the starting
            // weather.
            weatherTimer = RollWeatherInterval();
        }

        /// <summary>
        /// Advances the in-game clock and occasionally changes weather.
        /// <paramref name="deltaSeconds"/> is real server seconds since the last tick.
        /// No effects are applied here — this is clock and weather state only.
        /// </summary>
        public void Tick(float deltaSeconds)
        {
            // Negative deltas count as zero so the clock and TotalGameHours never run backward.
            float delta = deltaSeconds > 0f ? deltaSeconds : 0f;
            // 300 real seconds make one game hour; a 60 s tick adds 0.2 h, i.e. 12 game minutes.
            float gameHours = delta * (1f / RealSecondsPerGameHour);
            TotalGameHours += gameHours;
            GameHour += gameHours;
            while (GameHour >= 24f) GameHour -= 24f;

            // At most one weather change per tick: after a change the timer restarts at a fresh
            // interval and any overshoot is dropped.
            weatherTimer -= delta;
            if (weatherTimer <= 0f) NextWeather();
        }

        /// <summary>Sets the local hour; wraps overflow into [0, 24) and clamps negatives to 0.</summary>
        public void SetHour(float hour)
        {
            // Overflow keeps the fraction (26.5 becomes 2.5), but negatives clamp to 0 rather than
            // wrap. TotalGameHours is not touched.
            if (hour >= 24f) hour %= 24f;
            if (hour < 0f) hour = 0f;
            GameHour = hour;
        }

        /// <summary>Advances game hours without a real-time tick.</summary>
        public void AdvanceHours(float hours)
        {
            // Zero or negative hours are ignored, so this never moves time backward.
            if (hours <= 0f) return;
            TotalGameHours += hours;
            GameHour += hours;
            while (GameHour >= 24f) GameHour -= 24f;
        }

        /// <summary>Force weather. Resets the roll timer.</summary>
        public void SetWeather(WeatherKind weather)
        {
            Weather = weather;
            weatherTimer = RollWeatherInterval();
        }

        /// <summary>Setter via byte index (0..3).</summary>
        public void SetWeather(byte index)
        {
            // Any byte maps onto the four kinds; 5 and 1 pick the same value.
            SetWeather((WeatherKind)(index % 4));
        }

        /// <summary>
        /// Rolls the next global weather. Never repeats the current kind.
        /// </summary>
        public void NextWeather()
        {
            float roll = rng.NextFloat();
            WeatherKind next;
            // A cold front is never followed directly by another cold front.
            if (Weather == WeatherKind.ColdFront)
            {
                // Cold front usually breaks into rain or drizzle rather than another front.
                if (roll < 0.55f) next = WeatherKind.Drizzle;
                else if (roll < 0.90f) next = WeatherKind.Rain;
                else next = WeatherKind.Clear;
            }
            else
            {
                // Weighted distribution: clear 42%, drizzle 32%, rain 19%, front 7%.
                if (roll < 0.42f) next = WeatherKind.Clear;
                else if (roll < 0.74f) next = WeatherKind.Drizzle;
                else if (roll < 0.93f) next = WeatherKind.Rain;
                else next = WeatherKind.ColdFront;
            }

            // Repeat guard: Clear becomes Drizzle, anything else becomes Clear. From Clear this
            // makes Drizzle 74%; from Drizzle, Clear 74%; from Rain, Clear 61%.
            if (next == Weather) next = Weather == WeatherKind.Clear ? WeatherKind.Drizzle : WeatherKind.Clear;

            Weather = next;
            weatherTimer = RollWeatherInterval();
        }

        float RollWeatherInterval()
        {
            return rng.Range(WeatherMinSeconds, WeatherMaxSeconds);
        }

        /// <summary>True when <paramref name="hour"/> falls inside 23:00–05:00.</summary>
        public static bool IsCurfewHour(float hour)
        {
            // Only one +24 is added, so -1 reads as 23:00 and counts as curfew.
            if (hour >= 24f) hour %= 24f;
            if (hour < 0f) hour += 24f;
            // The window wraps midnight, hence OR: 23:00–23:59 and 00:00–04:59 are curfew, exactly
            // 5.0 is not.
            return hour >= CurfewStartHour || hour < CurfewEndHour;
        }

        /// <summary>Short Russian label for the global weather enum.</summary>
        public static string NameOf(WeatherKind weather)
        {
            switch (weather)
            {
                case WeatherKind.Clear: return "Ясно";
                case WeatherKind.Drizzle: return "Морось";
                case WeatherKind.Rain: return "Дождь";
                // The default also catches any undefined enum value.
                default: return "Холодный фронт";
            }
        }

        /// <summary>Wetness gained per in-game minute of unsheltered exposure.</summary>
        public static float WetnessPerGameMinute(WeatherKind weather)
        {
            switch (weather)
            {
                case WeatherKind.Drizzle: return 0.6f;
                case WeatherKind.Rain: return 1.5f;
                case WeatherKind.ColdFront: return 3f;
                // Clear and undefined values add no wetness.
                default: return 0f;
            }
        }

        /// <summary>Cold drain per in-game minute outdoors.</summary>
        public static float ColdDrainPerGameMinute(WeatherKind weather)
        {
            switch (weather)
            {
                case WeatherKind.Drizzle: return 0.15f;
                case WeatherKind.Rain: return 0.4f;
                case WeatherKind.ColdFront: return 0.6f;
                default: return 0f;
            }
        }

        /// <summary>True for freezing weather (cold front).</summary>
        public static bool IsFreezing(WeatherKind weather)
        {
            return weather == WeatherKind.ColdFront;
        }

        /// <summary>True for rain and cold front.</summary>
        public static bool IsRainy(WeatherKind weather)
        {
            return weather == WeatherKind.Rain || weather == WeatherKind.ColdFront;
        }
    }
}
