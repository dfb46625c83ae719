/*
 * Builds a raised hill with three windmills and a nearby inn at a fixed spot on the map, and keeps
 * the result in static fields. GetGroundHeight supplies the hill's height field. EnsureLayout
 * turns that field into one collision column per unit cell, adds a box for each mill and creates
 * the inn. Collect then gives each chunk the boxes and the inn that touch its rectangle. The
 * layout is built only on the first EnsureLayout call, so the seed of that call decides the inn.
 * This includes the zero passed by the Inn getter.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    // Холм с мельницами в стороне от города и постоялый двор рядом с ним.
    public static class MillHillGen
    {
        public const string LocationName = "Холм Мельниц";
        public const float CenterX = -100f;
        public const float CenterZ = 118f;
        public const float MillBaseY = 3f;
        public const int BuildingIdBase = 7100;
        public const uint InnBuildingId = 7101u;
        /// <summary>
        /// Spans X -126..-74 and Z 92..144, which is the center ±HillBaseRadius, so every cell the
        /// height field can raise lies inside it.
        /// </summary>
        public static readonly IntRect HillRect = new IntRect(-126, 92, 52, 52);
        public const float HillBaseRadius = 26f;
        public const float HillTopRadius = 8.5f;

        /// <summary>
        /// All three sit within HillTopRadius of the center (e.g. (-107,114) is about 8.06 away),
        /// so they stand on the flat top at MillBaseY.
        /// </summary>
        static readonly Vec3[] Mills =
        {
            new Vec3(-107f, 3f, 114f),
            new Vec3(-93f, 3f, 114f),
            new Vec3(-100f, 3f, 125f),
        };

        static List<Aabb> boxes;
        static BuildingRecord inn;

        /// <summary>
        /// Empty until EnsureLayout has run.
        /// </summary>
        public static IReadOnlyList<Aabb> Boxes { get { return boxes ?? (IReadOnlyList<Aabb>)Array.Empty<Aabb>(); } }
        public static IReadOnlyList<Vec3> Windmills { get { return Mills; } }

        // Высота холма над уровнем дороги: 0 снаружи, MillBaseY на вершине. Уступы
        // появляются сами — клетки коллизии заполняются по высоте.
        public static float GetGroundHeight(float x, float z)
        {
            float dx = x - CenterX, dz = z - CenterZ;
            float distance = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // Early exit; the jittered radius below never exceeds HillBaseRadius, so nothing
            // farther out can be raised.
            if (distance >= HillBaseRadius) return 0f;
            float jitter = (TerrainNoise.Noise(9001, x * 0.06f, z * 0.06f) - 0.5f) * 5f;
            // Noise pulls the foot of the hill in to between 23 and 26, so the outline is ragged
            // while the flat top stays round.
            float baseRadius = TerrainNoise.Clamp(HillBaseRadius + jitter, 23f, HillBaseRadius);
            if (distance >= baseRadius) return 0f;
            if (distance <= HillTopRadius) return MillBaseY;
            float t = (distance - HillTopRadius) / (baseRadius - HillTopRadius);
            // Smoothstep from top to foot; e.g. distance 17.25 with a base radius of 26 gives t =
            // 0.5, smooth = 0.5 and a height of 1.5.
            float smooth = t * t * (3f - 2f * t);
            return MillBaseY * (1f - smooth);
        }

        public static BuildingRecord Inn
        {
            get { EnsureLayout(0); return inn; }
        }

        public static void Collect(long seed, ChunkLayout chunk, IntRect chunkRect,
                                   float minX, float minZ, float maxX, float maxZ, List<BuildingRecord> treeClearance)
        {
            EnsureLayout(seed);
            if (HillRect.Overlaps(chunkRect))
            {
                for (int i = 0; i < boxes.Count; i++)
                {
                    Aabb box = boxes[i];
                    // Uses strict comparisons, so a box that only touches the chunk edge is
                    // skipped.
                    if (box.Max.X <= chunkRect.X || box.Min.X >= chunkRect.MaxX
                        || box.Max.Z <= chunkRect.Z || box.Min.Z >= chunkRect.MaxZ) continue;
                    chunk.CollisionBoxes.Add(box);
                }
            }
            if (inn != null && inn.Footprint.Overlaps(chunkRect))
            {
                chunk.Buildings.Add(inn);
                if (treeClearance != null) treeClearance.Add(inn);
                for (int i = 0; i < inn.Boxes.Length; i++) chunk.CollisionBoxes.Add(inn.Boxes[i]);
                // Only the chunk whose [min, max) range holds the footprint's origin corner owns
                // the inn, so it is owned once, while every overlapping chunk still gets its
                // collision boxes and tree clearance.
                if (inn.Footprint.X >= minX && inn.Footprint.X < maxX && inn.Footprint.Z >= minZ && inn.Footprint.Z < maxZ)
                    chunk.OwnedBuildings.Add(inn);
            }
        }

        public static void EnsureLayout(long seed)
        {
            // The box list doubles as the built flag, and the seed of any later call is ignored.
            if (boxes != null) return;
            boxes = new List<Aabb>(2200);
            for (int px = HillRect.X; px < HillRect.MaxX; px++)
            for (int pz = HillRect.Z; pz < HillRect.MaxZ; pz++)
            {
                float height = GetGroundHeight(px + 0.5f, pz + 0.5f);
                // Cells with a negligible height get no box.
                if (height <= 0.05f) continue;
                boxes.Add(new Aabb(new Vec3(px, 0f, pz), new Vec3(px + 1f, height, pz + 1f)));
            }
            for (int i = 0; i < Mills.Length; i++)
            {
                Vec3 m = Mills[i];
                // A 5 by 5 block, 7 high, standing on the hill top.
                boxes.Add(new Aabb(new Vec3(m.X - 2.5f, m.Y, m.Z - 2.5f), new Vec3(m.X + 2.5f, m.Y + 7f, m.Z + 2.5f)));
            }
            IntRect footprint = new IntRect(-70, 118, 12, 9);
            Pcg32 rng = Pcg32.ForFeature(seed, 71, 0x4D494C4C, 0xD0C45);
            inn = BuildingGen.Create(ref rng, InnBuildingId, BuildingArchetype.House, footprint,
                1, 2, false, 1, 0, QuarterType.Residential);
        }
    }
}
