using System;

namespace Zendenia.Core.Math
{
    /// <summary>
    /// Deterministic integer hashing and smooth value noise for world generation.
    /// </summary>
    public static class TerrainNoise
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);

        /// <summary>
        /// Modulo that is never negative for a positive m.
        /// </summary>
        public static int Mod(int v, int m)
        {
            int r = v % m;
            return r < 0 ? r + m : r;
        }

        /// <summary>
        /// Rounds toward negative infinity.
        /// </summary>
        public static int Floor(float v) => (int)MathF.Floor(v);

        /// <summary>
        /// Non-negative hash of a lattice point.
        /// </summary>
        public static int Hash(long seed, int x, int z)
        {
            ulong h = Pcg32.Mix64((ulong)seed ^ Pcg32.Mix64(((ulong)(uint)x << 32) | (uint)z));
            return (int)(h >> 33);
        }

        /// <summary>
        /// Lattice value in [0, 1).
        /// </summary>
        public static float Value(long seed, int i, int j) => (Hash(seed, i, j) >> 7) * (1f / 16777216f);

        /// <summary>
        /// Smooth value noise in [0, 1]: lattice values blended with a smoothstep.
        /// </summary>
        public static float Noise(long seed, float x, float z)
        {
            int i = Floor(x);
            int j = Floor(z);
            float fx = x - i;
            float fz = z - j;
            float u = fx * fx * (3f - 2f * fx);
            float w = fz * fz * (3f - 2f * fz);
            float a = Value(seed, i, j);
            float b = Value(seed, i + 1, j);
            float c = Value(seed, i, j + 1);
            float d = Value(seed, i + 1, j + 1);
            float bottom = a + (b - a) * u;
            float top = c + (d - c) * u;
            return bottom + (top - bottom) * w;
        }

        /// <summary>
        /// Fractal sum of Noise octaves (frequency x2, amplitude x0.5), normalized to [0, 1].
        /// </summary>
        public static float Fbm(long seed, float x, float z, int octaves)
        {
            float sum = 0f;
            float norm = 0f;
            float amp = 1f;
            float freq = 1f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(seed + o * 1013, x * freq, z * freq) * amp;
                norm += amp;
                amp *= 0.5f;
                freq *= 2f;
            }
            return norm > 0f ? sum / norm : 0f;
        }

        /// <summary>
        /// sin(2π·turns); exact at quarter turns.
        /// </summary>
        public static float SinTurns(float turns)
        {
            float r = turns * 4f;
            float q = MathF.Floor(r);
            float a = (r - q) * (MathF.PI * 0.5f);
            switch (Mod((int)q, 4))
            {
                case 0: return MathF.Sin(a);
                case 1: return MathF.Cos(a);
                case 2: return -MathF.Sin(a);
                default: return -MathF.Cos(a);
            }
        }

        /// <summary>
        /// cos(2π·turns); exact at quarter turns.
        /// </summary>
        public static float CosTurns(float turns) => SinTurns(turns + 0.25f);
    }
}
