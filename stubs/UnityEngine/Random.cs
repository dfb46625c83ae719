// Stand-in for the game engine's random numbers (UnityEngine.Random), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Shared pseudo-random source for engine-side jitter.</summary>
    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        /// <summary>Uniform in [0, 1].</summary>
        public static float value => (float)source.NextDouble();

        /// <summary>Uniform in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }
    }
}
