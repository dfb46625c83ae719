/*
 * Axis-aligned box given by its Min and Max corners. Contains counts points on a face as inside,
 * while Overlaps uses strict comparisons, so boxes that only touch at a face do not overlap.
 */
using System;
using Newtonsoft.Json;

namespace Zendenia.Core.Math
{
    /// <summary>
    /// Axis-aligned box in world space.
    /// </summary>
    [Serializable]
    public struct Aabb
    {
        public Vec3 Min;
        public Vec3 Max;

        public Aabb(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Center and Size take Min as the lower corner on each axis; if it is not, Size has
        /// negative parts.
        /// </summary>
        [JsonIgnore]
        public Vec3 Center => (Min + Max) * 0.5f;

        [JsonIgnore]
        public Vec3 Size => Max - Min;

        public bool Contains(Vec3 p) =>
            p.X >= Min.X && p.X <= Max.X &&
            p.Y >= Min.Y && p.Y <= Max.Y &&
            p.Z >= Min.Z && p.Z <= Max.Z;

        public bool Overlaps(Aabb o) =>
            Min.X < o.Max.X && o.Min.X < Max.X &&
            Min.Y < o.Max.Y && o.Min.Y < Max.Y &&
            Min.Z < o.Max.Z && o.Min.Z < Max.Z;

        /// <summary>
        /// Grows X and Z by margin on each side (negative shrinks); Y stays.
        /// </summary>
        public Aabb ExpandedXZ(float margin) =>
            new Aabb(new Vec3(Min.X - margin, Min.Y, Min.Z - margin),
                     new Vec3(Max.X + margin, Max.Y, Max.Z + margin));

        public override string ToString() => $"[{Min} .. {Max}]";
    }
}
