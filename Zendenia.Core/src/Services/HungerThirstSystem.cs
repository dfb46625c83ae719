/*
 * Weather kinds, also read by NPC perception range, and a snapshot of a body's surroundings:
 * outdoors, near stove, running, sleeping and weather.
 */
using Zendenia.Core.Math;
using Zendenia.Core.Physics;

namespace Zendenia.Core.Services
{
    public enum WeatherKind : byte
    {
        Clear,
        Drizzle,
        Rain,
        ColdFront
    }

    public struct BodyEnvironment
    {
        public bool Outdoors;
        public bool NearStove;
        public bool Running;
        public bool Sleeping;
        public WeatherKind Weather;
    }
}
