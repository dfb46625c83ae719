using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.Physics
{
    /// <summary>
    /// Uniform grid of static boxes over the XZ plane. A box is listed in every column cell it
    /// touches; BoxIndex is its insertion order since the last Clear.
    /// </summary>
    public sealed class AabbGrid
    {
        readonly float cellSize;
        readonly List<Aabb> boxes = new List<Aabb>(1024);
        readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>(1024);

        public AabbGrid(float cellSize)
        {
            this.cellSize = cellSize;
        }

        public void Clear()
        {
            boxes.Clear();
            cells.Clear();
        }

        public void Add(Aabb box)
        {
            int index = boxes.Count;
            boxes.Add(box);
            int x0 = Cell(box.Min.X), x1 = Cell(box.Max.X);
            int z0 = Cell(box.Min.Z), z1 = Cell(box.Max.Z);
            for (int cz = z0; cz <= z1; cz++)
            {
                for (int cx = x0; cx <= x1; cx++)
                {
                    long key = Key(cx, cz);
                    if (!cells.TryGetValue(key, out List<int> list))
                    {
                        list = new List<int>(8);
                        cells[key] = list;
                    }
                    list.Add(index);
                }
            }
        }

        /// <summary>
        /// Nearest box hit within maxDistance. dir need not be normalized.
        /// </summary>
        public bool Raycast(Vec3 origin, Vec3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return Cast(origin, dir, maxDistance, ref hit, false, default);
        }

        /// <summary>
        /// Same as the out form; hit is written only on a hit. Boxes lying inside ignore are
        /// skipped (e.g. a watchtower's own box inside its cage).
        /// </summary>
        public bool Raycast(Vec3 origin, Vec3 dir, float maxDistance, ref RaycastHit hit, Aabb ignore = default)
        {
            return Cast(origin, dir, maxDistance, ref hit, true, ignore);
        }

        /// <summary>
        /// True if a vertical capsule standing at feet touches a box, or reaches below minY
        /// (the ground plane; NegativeInfinity means no ground).
        /// </summary>
        public bool OverlapsCapsule(Vec3 feet, float radius, float height, float minY)
        {
            if (feet.Y < minY) return true;
            // Axis of the capsule: a vertical segment from y0 to y1.
            float y0 = feet.Y + radius;
            float y1 = MathF.Max(y0, feet.Y + height - radius);
            // Exact contact (a body resting against a face) does not count.
            float inner = radius - 1e-4f;
            float r2 = inner * inner;
            int x0 = Cell(feet.X - radius), x1 = Cell(feet.X + radius);
            int z0 = Cell(feet.Z - radius), z1 = Cell(feet.Z + radius);
            for (int cz = z0; cz <= z1; cz++)
            {
                for (int cx = x0; cx <= x1; cx++)
                {
                    if (!cells.TryGetValue(Key(cx, cz), out List<int> list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Aabb b = boxes[list[i]];
                        // The box is a product of intervals and the segment varies only in Y,
                        // so the squared distance splits into an XZ part and a Y part.
                        float dx = Gap(feet.X, feet.X, b.Min.X, b.Max.X);
                        float dz = Gap(feet.Z, feet.Z, b.Min.Z, b.Max.Z);
                        float dy = Gap(y0, y1, b.Min.Y, b.Max.Y);
                        if (dx * dx + dy * dy + dz * dz < r2) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adds each box that overlaps area to result once (used by the character mover).
        /// </summary>
        internal void Collect(Aabb area, List<Aabb> result)
        {
            int x0 = Cell(area.Min.X), x1 = Cell(area.Max.X);
            int z0 = Cell(area.Min.Z), z1 = Cell(area.Max.Z);
            for (int cz = z0; cz <= z1; cz++)
            {
                for (int cx = x0; cx <= x1; cx++)
                {
                    if (!cells.TryGetValue(Key(cx, cz), out List<int> list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Aabb b = boxes[list[i]];
                        // A box spanning several cells is reported only from its first cell
                        // inside the area.
                        if (cx != System.Math.Max(Cell(b.Min.X), x0) || cz != System.Math.Max(Cell(b.Min.Z), z0)) continue;
                        if (b.Max.X < area.Min.X || b.Min.X > area.Max.X ||
                            b.Max.Y < area.Min.Y || b.Min.Y > area.Max.Y ||
                            b.Max.Z < area.Min.Z || b.Min.Z > area.Max.Z) continue;
                        result.Add(b);
                    }
                }
            }
        }

        bool Cast(Vec3 origin, Vec3 dir, float maxDistance, ref RaycastHit hit, bool useIgnore, Aabb ignore)
        {
            float len = dir.Length;
            if (len < 1e-8f || !(maxDistance > 0f)) return false;
            Vec3 d = dir / len;

            // Walk the column cells along the ray (2D DDA over XZ).
            int cx = Cell(origin.X), cz = Cell(origin.Z);
            int stepX = d.X > 0f ? 1 : (d.X < 0f ? -1 : 0);
            int stepZ = d.Z > 0f ? 1 : (d.Z < 0f ? -1 : 0);
            float tMaxX = stepX != 0 ? ((cx + (stepX > 0 ? 1 : 0)) * cellSize - origin.X) / d.X : float.PositiveInfinity;
            float tMaxZ = stepZ != 0 ? ((cz + (stepZ > 0 ? 1 : 0)) * cellSize - origin.Z) / d.Z : float.PositiveInfinity;
            float tDeltaX = stepX != 0 ? cellSize / MathF.Abs(d.X) : float.PositiveInfinity;
            float tDeltaZ = stepZ != 0 ? cellSize / MathF.Abs(d.Z) : float.PositiveInfinity;

            bool found = false;
            float best = maxDistance;
            int bestIndex = -1;
            Vec3 bestNormal = default;
            while (true)
            {
                if (cells.TryGetValue(Key(cx, cz), out List<int> list))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        int index = list[i];
                        Aabb b = boxes[index];
                        if (useIgnore && Inside(b, ignore)) continue;
                        if (!RayBox(origin, d, b, best, out float t, out Vec3 normal)) continue;
                        if (found && t >= best) continue;
                        found = true;
                        best = t;
                        bestIndex = index;
                        bestNormal = normal;
                    }
                }
                float tExit = MathF.Min(tMaxX, tMaxZ);
                // Boxes in later cells start beyond tExit, so a hit before it is final.
                if ((found && best <= tExit) || tExit > maxDistance) break;
                if (tMaxX < tMaxZ)
                {
                    cx += stepX;
                    tMaxX += tDeltaX;
                }
                else
                {
                    cz += stepZ;
                    tMaxZ += tDeltaZ;
                }
            }
            if (!found) return false;
            hit.Point = origin + d * best;
            hit.Normal = bestNormal;
            hit.Distance = best;
            hit.BoxIndex = bestIndex;
            return true;
        }

        // Slab test. A ray starting inside the box hits at 0 with the normal facing the ray.
        static bool RayBox(Vec3 o, Vec3 d, Aabb b, float limit, out float t, out Vec3 normal)
        {
            float tMin = 0f, tMax = limit;
            normal = d * -1f;
            if (!Slab(o.X, d.X, b.Min.X, b.Max.X, ref tMin, ref tMax, out bool enterX)) { t = 0f; return false; }
            if (enterX) normal = new Vec3(d.X > 0f ? -1f : 1f, 0f, 0f);
            if (!Slab(o.Y, d.Y, b.Min.Y, b.Max.Y, ref tMin, ref tMax, out bool enterY)) { t = 0f; return false; }
            if (enterY) normal = new Vec3(0f, d.Y > 0f ? -1f : 1f, 0f);
            if (!Slab(o.Z, d.Z, b.Min.Z, b.Max.Z, ref tMin, ref tMax, out bool enterZ)) { t = 0f; return false; }
            if (enterZ) normal = new Vec3(0f, 0f, d.Z > 0f ? -1f : 1f);
            t = tMin;
            return true;
        }

        // Clips [tMin, tMax] to one axis slab; entered is true when this slab raised tMin.
        static bool Slab(float o, float d, float min, float max, ref float tMin, ref float tMax, out bool entered)
        {
            entered = false;
            if (MathF.Abs(d) < 1e-12f) return o >= min && o <= max;
            float inv = 1f / d;
            float t1 = (min - o) * inv;
            float t2 = (max - o) * inv;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tMin)
            {
                tMin = t1;
                entered = true;
            }
            if (t2 < tMax) tMax = t2;
            return tMin <= tMax;
        }

        // Distance between the intervals [a0, a1] and [b0, b1]; 0 when they overlap.
        static float Gap(float a0, float a1, float b0, float b1) =>
            a1 < b0 ? b0 - a1 : (a0 > b1 ? a0 - b1 : 0f);

        static bool Inside(Aabb a, Aabb b) =>
            a.Min.X >= b.Min.X && a.Min.Y >= b.Min.Y && a.Min.Z >= b.Min.Z &&
            a.Max.X <= b.Max.X && a.Max.Y <= b.Max.Y && a.Max.Z <= b.Max.Z;

        int Cell(float v) => (int)MathF.Floor(v / cellSize);

        static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;
    }
}
