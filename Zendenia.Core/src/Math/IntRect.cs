using System;
using Newtonsoft.Json;

namespace Zendenia.Core.Math
{
    /// <summary>
    /// Axis-aligned rectangle on the integer XZ grid; MaxX/MaxZ are exclusive.
    /// </summary>
    [Serializable]
    public struct IntRect
    {
        public int X;
        public int Z;
        public int Width;
        public int Depth;

        public IntRect(int x, int z, int width, int depth)
        {
            X = x;
            Z = z;
            Width = width;
            Depth = depth;
        }

        [JsonIgnore]
        public int MaxX => X + Width;

        [JsonIgnore]
        public int MaxZ => Z + Depth;

        [JsonIgnore]
        public float CenterX => X + Width * 0.5f;

        [JsonIgnore]
        public float CenterZ => Z + Depth * 0.5f;

        /// <summary>
        /// Grows every side by n cells.
        /// </summary>
        public IntRect Expanded(int n) => new IntRect(X - n, Z - n, Width + 2 * n, Depth + 2 * n);

        /// <summary>
        /// Shrinks every side by n cells.
        /// </summary>
        public IntRect Inset(int n) => Expanded(-n);

        public bool Overlaps(IntRect other) =>
            X < other.MaxX && other.X < MaxX && Z < other.MaxZ && other.Z < MaxZ;

        public bool Contains(int x, int z) => x >= X && x < MaxX && z >= Z && z < MaxZ;

        public override string ToString() => $"[{X},{Z} {Width}x{Depth}]";
    }
}
