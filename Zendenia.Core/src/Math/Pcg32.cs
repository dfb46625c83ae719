using System;

namespace Zendenia.Core.Math
{
    /// <summary>
    /// PCG32 (XSH-RR) generator. Mutable struct: pass it by ref to advance the caller's copy.
    /// </summary>
    public struct Pcg32
    {
        const ulong Multiplier = 6364136223846793005UL;

        ulong state;
        ulong inc;

        /// <summary>
        /// seed sets the start state, stream selects one of 2^63 sequences.
        /// </summary>
        public Pcg32(ulong seed, ulong stream)
        {
            state = 0UL;
            inc = (stream << 1) | 1UL;
            NextUInt();
            state += seed;
            NextUInt();
        }

        /// <summary>
        /// Deterministic stream for one world feature: (a, b) and salt pick the stream.
        /// </summary>
        public static Pcg32 ForFeature(long worldSeed, int a, int b, ulong salt)
        {
            ulong key = Mix64(((ulong)(uint)a << 32) | (uint)b);
            ulong seed = Mix64((ulong)worldSeed ^ key);
            ulong stream = Mix64(key ^ Mix64(salt));
            return new Pcg32(seed, stream);
        }

        /// <summary>
        /// SplitMix64 finalizer: 64-bit hash with full avalanche.
        /// </summary>
        public static ulong Mix64(ulong x)
        {
            x += 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        public uint NextUInt()
        {
            ulong old = state;
            state = old * Multiplier + inc;
            uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
        }

        /// <summary>
        /// Uniform in [0, 1).
        /// </summary>
        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

        /// <summary>
        /// Uniform int in [min, maxExclusive); returns min when the range is empty.
        /// </summary>
        public int Range(int min, int maxExclusive)
        {
            if (maxExclusive <= min) return min;
            uint bound = (uint)(maxExclusive - min);
            // Rejection sampling removes modulo bias.
            uint threshold = (uint)(-bound) % bound;
            uint r;
            do r = NextUInt(); while (r < threshold);
            return min + (int)(r % bound);
        }

        public float Range(float min, float max) => min + (max - min) * NextFloat();

        public bool Chance(float p) => NextFloat() < p;
    }
}
