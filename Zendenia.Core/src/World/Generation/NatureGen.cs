/*
 * Places seeded countryside content: a biome for each sector, trees and ground props, rare
 * checkpoints on trunk roads, and roadside decor with street lamps for each chunk. Choices come
 * from Pcg32 streams, noise and hashes keyed by the seed and by sector or cell coordinates. Within
 * a sector, the order of rng draws is part of the result, so reordering draws shifts every later
 * placement. IsNaturalSpotAllowed is the shared filter that keeps nature off reserved land, water,
 * roads and settlements. Lamps come from one emitter, which AddRoadDecor calls inline and
 * CollectRoadLamps calls behind a bounded cache, so callers can get lamps without holding the
 * chunk's road mask.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    public static class NatureGen
    {
        /// <summary>
        /// Per-sector caps; once a cap is reached, further trees or props are skipped and earlier
        /// ones are never replaced.
        /// </summary>
        const int MaxTreesPerSector = 240;
        const int MaxPropsPerSector = 260;

        public static BiomeKind BiomeAt(long seed, int sectorX, int sectorZ)
        {
            // local is only consulted when large is at or below 0.5, so forest and mixed biomes
            // depend on large alone.
            float large = TerrainNoise.Fbm(seed + 777, sectorX * 0.33f, sectorZ * 0.33f, 3);
            float local = TerrainNoise.Fbm(seed + 313, sectorX * 0.19f + 9f, sectorZ * 0.19f - 4f, 2);
            if (large > 0.6f) return BiomeKind.Forest;
            if (large > 0.5f) return BiomeKind.Mixed;
            if (local < 0.36f) return BiomeKind.Wasteland;
            return BiomeKind.Field;
        }

        public static void Populate(long seed, int sectorX, int sectorZ, BiomeKind biome,
                                    SettlementData settlement, SectorData sector)
        {
            // All draws below come from this one per-sector stream, in a fixed order.
            Pcg32 rng = Pcg32.ForFeature(seed, sectorX * 13 + 5, sectorZ * 17 + 9, 41);
            float baseX = sectorX * SectorData.Size;
            float baseZ = sectorZ * SectorData.Size;
            // Forest gets two patches and mixed gets one; field and wasteland get one with a 30%
            // chance.
            int patches = biome == BiomeKind.Forest ? 2 : (biome == BiomeKind.Mixed ? 1 : (rng.Chance(0.3f) ? 1 : 0));
            for (int i = 0; i < patches; i++)
            {
                float cx = baseX + rng.Range(20, 108);
                float cz = baseZ + rng.Range(20, 108);
                float radius = biome == BiomeKind.Forest ? 26f + rng.Range(0, 22) : 16f + rng.Range(0, 14);
                AddForestPatch(seed, ref rng, biome, settlement, sector, cx, cz, radius);
            }
            int samples = biome == BiomeKind.Wasteland ? 14 : (biome == BiomeKind.Field ? 26 : 32);
            // Each sample adds at most one prop, so checking the cap before each sample keeps the
            // count at or below MaxPropsPerSector.
            for (int i = 0; i < samples && sector.NatureProps.Count < MaxPropsPerSector; i++)
            {
                float x = baseX + rng.Range(3, 125);
                float z = baseZ + rng.Range(3, 125);
                if (!IsNaturalSpotAllowed(seed, x, z, settlement, 5.5f)) continue;
                // Roll bands are: below 26 a tree, 26–57 a shrub, 58–73 a stump, 74–85 a log,
                // 86–93 a boulder outside forests, and the remainder a hay bale, in fields only. A
                // forest roll of 86 or more places nothing, and so does a mixed or wasteland roll
                // of 94 or more.
                int roll = rng.Range(0, 100);
                // Once the tree cap is reached, a roll below 26 fails this test and falls through
                // to the shrub branch.
                if (roll < 26 && sector.Trees.Count < MaxTreesPerSector)
                    sector.Trees.Add(SettlementGen.MakeTree(ref rng, x, z, (byte)rng.Range(0, 3)));
                else if (roll < 58)
                    sector.NatureProps.Add(new PropRecord { Position = new Vec3(x, 0f, z), Kind = PropKind.Shrub,
                        Size = 0.7f + rng.Range(0, 10) * 0.1f, Height = 0.8f, Yaw = rng.Range(0, 4) * 90f,
                        Variant = (byte)rng.Range(0, 3) });
                else if (roll < 74)
                    sector.NatureProps.Add(new PropRecord { Position = new Vec3(x, 0f, z), Kind = PropKind.Stump,
                        Size = 0.8f, Height = 0.5f, Variant = (byte)rng.Range(0, 2) });
                else if (roll < 86)
                    sector.NatureProps.Add(new PropRecord { Position = new Vec3(x, 0f, z), Kind = PropKind.Log,
                        Size = 3.4f + rng.Range(0, 16) * 0.1f, Height = 0.62f, Yaw = rng.Range(0, 2) * 90f,
                        Tilt = rng.Range(-3, 4), Variant = (byte)rng.Range(0, 2) });
                else if (roll < 94 && biome != BiomeKind.Forest)
                {
                    // The boulder's height is taken as a random fraction, at least 0.55, of its
                    // width.
                    float stoneSize = 1.1f + rng.Range(0, 22) * 0.1f;
                    sector.NatureProps.Add(new PropRecord { Position = new Vec3(x, 0f, z), Kind = PropKind.Boulder,
                        Size = stoneSize, Height = stoneSize * (0.55f + rng.Range(0, 40) * 0.01f),
                        Yaw = rng.Range(0, 4) * 90f, Variant = (byte)rng.Range(0, 2) });
                }
                else if (biome == BiomeKind.Field)
                    sector.NatureProps.Add(new PropRecord { Position = new Vec3(x, 0f, z), Kind = PropKind.HayBale,
                        Size = 1.6f, Height = 1.35f, Yaw = rng.Range(0, 4) * 90f, Variant = 0 });
            }
        }

        static void AddForestPatch(long seed, ref Pcg32 rng, BiomeKind biome, SettlementData settlement,
                                   SectorData sector, float cx, float cz, float radius)
        {
            // A patch whose center is reserved or under water is dropped entirely, even if its
            // edge would reach open ground.
            if (StartRegion.IsReserved(cx, cz) || StartRegion.IsWater(cx, cz)) return;
            float spacing = biome == BiomeKind.Forest ? 6.5f : 9.5f;
            float radius2 = radius * radius;
            byte family = (byte)rng.Range(0, 3);
            // Walks a square grid over the patch's bounding box; each point is then jittered and
            // clipped to the circle.
            for (float x = cx - radius; x <= cx + radius; x += spacing)
            for (float z = cz - radius; z <= cz + radius; z += spacing)
            {
                // Noise shifts each grid point by (noise − 0.5) × 1.5 × spacing on each axis,
                // which breaks up the grid while keeping neighbours about one spacing apart.
                float tx = x + (TerrainNoise.Noise(seed + 601, x * 0.21f, z * 0.21f) - 0.5f) * spacing * 1.5f;
                float tz = z + (TerrainNoise.Noise(seed + 613, x * 0.19f + 3f, z * 0.19f) - 0.5f) * spacing * 1.5f;
                float dx = tx - cx;
                float dz = tz - cz;
                // The circle test uses the jittered position, so the patch edge is ragged.
                if (dx * dx + dz * dz > radius2) continue;
                // Returning here also skips the deadwood pass for this patch.
                if (sector.Trees.Count >= MaxTreesPerSector) return;
                float density = biome == BiomeKind.Forest ? 0.86f : 0.62f;
                float edge = 1f - (float)System.Math.Sqrt(dx * dx + dz * dz) / radius;
                // The chance falls toward the rim. With forest density 0.86, a point at the center
                // keeps 0.86, a point at 80% of the radius (edge 0.2) keeps 0.86 × 0.44 ≈ 0.38,
                // and near the rim the 0.15 floor keeps about 0.13.
                if (!rng.Chance(density * TerrainNoise.Clamp(edge * 2.2f, 0.15f, 1f))) continue;
                if (!IsNaturalSpotAllowed(seed, tx, tz, settlement, 6.5f)) continue;
                // About 70% of trees reuse the patch's family, so each patch reads as mostly one
                // kind.
                byte variant = rng.Chance(0.7f) ? family : (byte)rng.Range(0, 3);
                if (variant == 3) variant = 0;
                sector.Trees.Add(SettlementGen.MakeTree(ref rng, tx, tz, variant));
            }
            int deadwood = biome == BiomeKind.Forest ? 10 : 5;
            for (int i = 0; i < deadwood && sector.NatureProps.Count < MaxPropsPerSector; i++)
            {
                // angle is in turns (0 to just under 1), as CosTurns and SinTurns expect.
                float angle = rng.Range(0, 100) * 0.01f;
                // Deadwood lies from 20% of the radius outward, which keeps the middle of the
                // patch clear.
                float dist = radius * (0.2f + rng.Range(0, 80) * 0.01f);
                float x = cx + TerrainNoise.CosTurns(angle) * dist;
                float z = cz + TerrainNoise.SinTurns(angle) * dist;
                if (!IsNaturalSpotAllowed(seed, x, z, settlement, 5f)) continue;
                bool log = rng.Chance(0.45f);
                sector.NatureProps.Add(new PropRecord { Position = new Vec3(x, 0f, z),
                    Kind = log ? PropKind.Log : PropKind.Shrub,
                    Size = log ? 3.6f + rng.Range(0, 14) * 0.1f : 0.8f + rng.Range(0, 8) * 0.1f,
                    Height = log ? 0.62f : 0.9f, Yaw = rng.Range(0, 2) * 90f, Tilt = rng.Range(-4, 5),
                    Variant = (byte)rng.Range(0, 3) });
            }
        }

        // Оборванная линия дальней связи поперёк сектора.
        static void AddPowerLine(long seed, ref Pcg32 rng, int sectorX, int sectorZ,
                                 SettlementData settlement, SectorData sector)
        {
            // This chance is drawn first, so it consumes a value from the caller's rng even when
            // no line is built.
            if (!rng.Chance(0.34f)) return;
            float baseX = sectorX * SectorData.Size;
            float baseZ = sectorZ * SectorData.Size;
            bool horizontal = rng.Chance(0.5f);
            // The line's offset from the sector edge on the cross axis; a horizontal line runs
            // parallel to X.
            float fixedCoord = (horizontal ? baseZ : baseX) + rng.Range(12, 116);
            PowerLine line = new PowerLine();
            // Pole stations fall at -24, 14, 52, 90 and 128 along the sector, so the line
            // overhangs both sector edges.
            for (float t = -24f; t < 152f; t += 38f)
            {
                float px = horizontal ? baseX + t : fixedCoord;
                float pz = horizontal ? fixedCoord : baseZ + t;
                // A blocked station leaves a gap in the line rather than moving the pole.
                if (!IsNaturalSpotAllowed(seed, px, pz, settlement, 6f)) continue;
                Vec3 pole = new Vec3(px, 0f, pz);
                line.Poles.Add(pole);
                sector.NatureProps.Add(new PropRecord { Position = pole, Kind = PropKind.PowerPole,
                    Size = 0.35f, Height = 7.5f, Yaw = horizontal ? 90f : 0f, Tilt = rng.Range(-3, 4),
                    Variant = (byte)rng.Range(0, 2) });
            }
            // A line record needs at least two poles to span; pole props already added stay either
            // way.
            if (line.Poles.Count >= 2) sector.PowerLines.Add(line);
        }

        static bool IsNaturalSpotAllowed(long seed, float x, float z, SettlementData settlement, float roadClearance)
        {
            if (StartRegion.IsReserved(x, z) || StartRegion.IsWater(x, z)) return false;
            RoadKind kind;
            // Keeps nature at least roadClearance away from the nearest road, as measured by
            // RoadNetwork.DistanceToRoad.
            if (RoadNetwork.DistanceToRoad(seed, x, z, out kind) < roadClearance) return false;
            if (settlement != null)
            {
                float dx = x - settlement.Center.X;
                float dz = z - settlement.Center.Z;
                // Clears a ring six units beyond the settlement radius.
                float clear = settlement.Radius + 6;
                if (dx * dx + dz * dz < clear * clear) return false;
                for (int i = 0; i < settlement.Buildings.Count; i++)
                {
                    // The footprint is grown by 2 and tested with inclusive bounds, so points on
                    // the grown edge are rejected too.
                    IntRect fp = settlement.Buildings[i].Footprint.Expanded(2);
                    if (x >= fp.X && x <= fp.MaxX && z >= fp.Z && z <= fp.MaxZ) return false;
                }
            }
            return true;
        }

        // Редкий блокпост на магистрали.
        public static bool TryBuildCheckpoint(long seed, int sectorX, int sectorZ, SectorData sector)
        {
            float scx = sectorX * SectorData.Size + SectorData.Size * 0.5f;
            float scz = sectorZ * SectorData.Size + SectorData.Size * 0.5f;
            // A sector whose center lies within 64 of reserved land never gets a checkpoint.
            if (StartRegion.OverlapsReserved(scx, scz, 64f)) return false;
            // A cheap hash gate before any rng work; only hashes whose remainder mod 100 is below
            // 17 go on.
            if (TerrainNoise.Hash(seed + 4242, sectorX * 71 + 3, sectorZ * 37 + 11) % 100 >= 17) return false;
            // A separate stream from Populate's, so building a checkpoint does not shift that
            // sector's nature draws.
            Pcg32 rng = Pcg32.ForFeature(seed, sectorX * 23 + 7, sectorZ * 29 + 3, 97);
            float baseX = sectorX * SectorData.Size;
            float baseZ = sectorZ * SectorData.Size;
            Vec3 center = Vec3.Zero;
            bool found = false;
            // Up to 26 random probes look for a point within 2.5 of a trunk road; the first hit is
            // snapped to the road's centerline.
            for (int attempt = 0; attempt < 26 && !found; attempt++)
            {
                float x = baseX + rng.Range(16, 112);
                float z = baseZ + rng.Range(16, 112);
                float distance = RoadNetwork.DistanceToRoad(seed, x, z, out RoadKind kind);
                if (kind != RoadKind.Trunk || System.Math.Abs(distance) > 2.5f) continue;
                center = RoadNetwork.NearestCenterline(seed, x, z, out kind);
                // The centerline lookup can report another road kind, and only a trunk result
                // counts.
                found = kind == RoadKind.Trunk;
            }
            if (!found) return false;
            Vec3 dir = RoadNetwork.DirectionNear(seed, center.X, center.Z, out RoadKind d2);
            // side is dir rotated a quarter turn in the XZ plane, so it points across the road.
            Vec3 side = new Vec3(-dir.Z, 0f, dir.X);
            // Props stay axis-aligned: yaw is 90 when the road runs mostly along X and 0
            // otherwise.
            float yaw = System.Math.Abs(dir.X) > System.Math.Abs(dir.Z) ? 90f : 0f;
            // flip mirrors the sandbags, booth, barrels and bench onto one roadside, while the
            // barrier and the pair of concrete blocks stay symmetric.
            float flip = rng.Chance(0.5f) ? 1f : -1f;
            sector.HasCheckpoint = true;
            sector.CheckpointPosition = center;
            AddCheckpointProp(sector, center, PropKind.Barrier, 3.4f, 1.05f, yaw, 0f);
            AddCheckpointProp(sector, center + side * 4.6f, PropKind.ConcreteBlock, 1.2f, 0.95f, yaw, 0f);
            AddCheckpointProp(sector, center - side * 4.6f, PropKind.ConcreteBlock, 1.2f, 0.95f, yaw, 0f);
            AddCheckpointProp(sector, center + side * (5.4f * flip), PropKind.Sandbags, 2.6f, 1f, yaw, 0f);
            AddCheckpointProp(sector, center + side * (8.6f * flip) - dir * 1.5f, PropKind.Booth, 2.6f, 2.5f, yaw, 0f);
            AddCheckpointProp(sector, center - dir * 4.5f + side * (4.2f * flip), PropKind.Barrel, 0.7f, 1f, yaw, 0f);
            AddCheckpointProp(sector, center + dir * 5.5f - side * (4.4f * flip), PropKind.Bench, 1.7f, 0.4f, yaw, rng.Range(-3, 4));
            AddCheckpointProp(sector, center + dir * 2.2f + side * (6.2f * flip), PropKind.Barrel, 0.7f, 1f, yaw, 0f);
            return true;
        }

        static void AddCheckpointProp(SectorData sector, Vec3 position, PropKind kind, float size, float height, float yaw, float tilt)
        {
            sector.NatureProps.Add(new PropRecord { Position = position, Kind = kind,
                Size = size, Height = height, Yaw = yaw, Tilt = tilt, Variant = 1 });
        }

        // Придорожные предметы ставятся по сетке занятых дорогой ячеек;
        // направление обочины определяется по маске чанка без обращения к соседям.
        public static void AddRoadDecor(long seed, int chunkX, int chunkZ, int chunkSize,
                                        byte[] roadCells, ChunkLayout chunk)
        {
            float baseX = chunkX * chunkSize;
            float baseZ = chunkZ * chunkSize;
            // Samples every sixth cell, starting at offset 1 on both axes; EmitRoadLamps walks the
            // same grid.
            for (int gz = 1; gz < chunkSize; gz += 6)
            for (int gx = 1; gx < chunkSize; gx += 6)
            {
                byte kind = roadCells[gz * chunkSize + gx];
                if (kind == 0) continue;
                float wx = baseX + gx + 0.5f;
                float wz = baseZ + gz + 0.5f;
                // Hashes the world cell rather than the chunk-local one, so a cell's outcome does
                // not depend on which chunk reads it.
                int h = TerrainNoise.Hash(seed + 8181, (int)System.Math.Floor(wx), (int)System.Math.Floor(wz));
                // For kind 2 cells the bands are: below 46 a roadside item, 46–53 a car husk,
                // 54–59 a crater, 60–65 a trash pile. Other kinds skip the item and crater
                // branches, so a roll below 54 gives a husk and 54–65 gives a trash pile.
                int roll = h % 100;
                Vec3 perp = RoadPerpendicular(seed, wx, wz, roadCells, chunkSize, gx, gz, chunkX, chunkZ);
                if (kind == 2 && roll < 46)
                {
                    // Different bits of h pick the side, type, yaw, tilt and variant, so one hash
                    // drives the whole item.
                    float side = (h & 2) == 0 ? 1f : -1f;
                    // Set 5.2 across the road from the sampled cell, on the side chosen by bit 1.
                    Vec3 spot = new Vec3(wx + perp.X * 5.2f * side, 0f, wz + perp.Z * 5.2f * side);
                    int type = (h >> 4) % 10;
                    PropKind prop;
                    float width = 1f, sizeY = 1f, yaw = (h & 1) == 0 ? 0f : 90f;
                    switch (type)
                    {
                        case 0: prop = PropKind.Bench; width = 1.7f; sizeY = 0.4f; break;
                        case 1: prop = PropKind.Barrel; width = 0.7f; sizeY = 1f; break;
                        case 2: prop = PropKind.WoodPile; width = 1.8f; sizeY = 0.9f; break;
                        case 3: prop = PropKind.TrashPile; width = 1.1f; sizeY = 0.4f; break;
                        case 4: prop = PropKind.BrickPile; width = 1.2f; sizeY = 0.5f; break;
                        case 5: prop = PropKind.Stump; width = 0.8f; sizeY = 0.5f; break;
                        // Logs turn with the road: yaw 0 when the across-road vector points along
                        // X, and 90 otherwise.
                        case 6: prop = PropKind.Log; width = 3.5f; sizeY = 0.62f; yaw = System.Math.Abs(perp.X) > 0.5f ? 0f : 90f; break;
                        case 7: prop = PropKind.Boulder; width = 1.2f; sizeY = 0.8f; break;
                        case 8: prop = PropKind.Shrub; width = 1.1f; sizeY = 0.8f; break;
                        default: prop = PropKind.TireStack; width = 1.1f; sizeY = 0.95f; break;
                    }
                    chunk.Props.Add(new PropRecord { Position = spot, Kind = prop, Size = width, Height = sizeY,
                        Yaw = yaw, Tilt = (h >> 3) % 8 - 4, Variant = (byte)((h >> 6) & 3) });
                }
                else if (roll < 54)
                {
                    float side = (h & 4) == 0 ? 1f : -1f;
                    // On kind 2 cells a husk sits 2.4 from the sample; on other kinds it sits 3.5
                    // away.
                    float offset = kind == 2 ? 2.4f : 3.5f;
                    Vec3 spot = new Vec3(wx + perp.X * offset * side, 0f, wz + perp.Z * offset * side);
                    chunk.Props.Add(new PropRecord { Position = spot, Kind = PropKind.CarHusk, Size = 4.3f, Height = 1.25f,
                        Yaw = System.Math.Abs(perp.X) > 0.5f ? 0f : 90f, Tilt = (h >> 5) % 7 - 3, Variant = (byte)((h >> 2) & 3) });
                }
                else if (roll < 60 && kind == 2)
                {
                    chunk.Props.Add(new PropRecord { Position = new Vec3(wx, 0f, wz), Kind = PropKind.Crater,
                        Size = 1.6f + (h % 5) * 0.25f, Height = 0.2f, Variant = (byte)(h & 1) });
                }
                else if (roll < 66)
                {
                    chunk.Props.Add(new PropRecord { Position = new Vec3(wx + perp.X * 1.5f, 0f, wz + perp.Z * 1.5f),
                        Kind = PropKind.TrashPile, Size = 1.1f, Height = 0.4f, Yaw = (h & 1) * 90f, Variant = (byte)(h & 3) });
                }
            }
            // Фонари ставит тот же эмиттер, что и в CollectRoadLamps, по сырым ячейкам чанка.
            EmitRoadLamps(seed, chunkX, chunkZ, chunkSize, roadCells, chunk.Props);
        }

        // Фонарь стоит на обочине магистрали в 3.6 от осевой, на каждой
        // четвёртой полосе сетки; сторону выбирает хеш позиции.
        static void EmitRoadLamps(long seed, int chunkX, int chunkZ, int chunkSize,
                                  byte[] roadCells, List<PropRecord> target)
        {
            float baseX = chunkX * chunkSize;
            float baseZ = chunkZ * chunkSize;
            for (int gz = 1; gz < chunkSize; gz += 6)
            for (int gx = 1; gx < chunkSize; gx += 6)
            {
                // Lamps go only on kind 2 cells.
                if (roadCells[gz * chunkSize + gx] != 2) continue;
                float wx = baseX + gx + 0.5f;
                float wz = baseZ + gz + 0.5f;
                // Road direction is read from this chunk's mask alone.
                Vec3 perp = RoadPerpendicular(seed, wx, wz, roadCells, chunkSize, gx, gz, chunkX, chunkZ);
                // Counts 6-unit bands along the road, using wx when the road runs along X (perp
                // mostly Z). With baseX 0, sample gx = 1 lands in band 0 and gx = 25 in band 4, so
                // the Mod 4 test keeps one sample in four, 24 units apart.
                int verticalBandNo = TerrainNoise.Floor(((System.Math.Abs(perp.Z) > 0.5f ? wx : wz) - 0.5f) / 6f);
                if (TerrainNoise.Mod(verticalBandNo, 4) != 0) continue;
                // Uses a separate hash seed from the decor pass, so a lamp's side is independent
                // of the decor side at the same cell.
                float side = (TerrainNoise.Hash(seed + 9191, (int)System.Math.Floor(wx), (int)System.Math.Floor(wz)) & 1) == 0 ? 1f : -1f;
                target.Add(new PropRecord
                {
                    Position = new Vec3(wx + perp.X * 3.6f * side, 0f, wz + perp.Z * 3.6f * side),
                    Kind = PropKind.LampPost, Size = 0.4f, Height = 4.6f,
                    Yaw = LampYaw(perp, side), Tilt = 0f, Variant = 0
                });
            }
        }

        // Фонари чанка, пересчитанные из геометрии дороги. Результаты кешируются
        // по ключу (seed, chunkX, chunkZ); при переполнении вытесняется самый старый ключ.
        static readonly Dictionary<long, List<PropRecord>> RoadLampCache
            = new Dictionary<long, List<PropRecord>>(512);
        /// <summary>
        /// Records insertion order for eviction; each key is enqueued once, when its lamps are
        /// first computed.
        /// </summary>
        static readonly Queue<long> RoadLampOrder = new Queue<long>(512);
        /// <summary>
        /// Once the cache holds this many entries, each new key first evicts the oldest, so the
        /// cache never grows past the limit.
        /// </summary>
        const int RoadLampCacheLimit = 1024;

        public static void CollectRoadLamps(long seed, int chunkX, int chunkZ, int chunkSize,
                                            List<PropRecord> target)
        {
            long key = RoadLampKey(seed, chunkX, chunkZ);
            List<PropRecord> cached;
            // On a miss, the chunk's road is rasterized into a scratch mask and passed through the
            // same emitter as AddRoadDecor. The lamps therefore match that pass whenever the
            // rasterization yields the same cells.
            if (!RoadLampCache.TryGetValue(key, out cached))
            {
                cached = new List<PropRecord>(8);
                // The mask holds chunkSize × chunkSize cells, matching the gz * chunkSize + gx
                // indexing in the emitter.
                byte[] cells = new byte[chunkSize * chunkSize];
                RoadNetwork.RasterizeChunk(seed, chunkX, chunkZ, chunkSize, cells);
                EmitRoadLamps(seed, chunkX, chunkZ, chunkSize, cells, cached);
                if (RoadLampCache.Count >= RoadLampCacheLimit && RoadLampOrder.Count > 0)
                    RoadLampCache.Remove(RoadLampOrder.Dequeue());
                RoadLampCache[key] = cached;
                RoadLampOrder.Enqueue(key);
            }
            // Appends to target instead of handing out the cached list.
            for (int i = 0; i < cached.Count; i++) target.Add(cached[i]);
        }

        static long RoadLampKey(long seed, int chunkX, int chunkZ)
        {
            // Spreads the seed with a 64-bit multiply and puts chunkX and chunkZ into different
            // bit ranges of the key.
            return seed * unchecked(6364136223846793005L) ^ ((long)chunkX << 40) ^ ((long)chunkZ << 20);
        }

        public static void ClearRoadLampCache()
        {
            // The dictionary and the queue are cleared together; a stale queue key would otherwise
            // evict an entry that had been added again later.
            RoadLampCache.Clear();
            while (RoadLampOrder.Count > 0) RoadLampOrder.Dequeue();
        }

        // Плафон повёрнут от обочины к проезжей части.
        static float LampYaw(Vec3 perp, float side)
        {
            // Points from the lamp back toward the road; e.g. perp (1,0,0) with side 1 gives xo =
            // −1 and yaw 270.
            float xo = -perp.X * side;
            float zo = -perp.Z * side;
            if (System.Math.Abs(xo) > 0.5f)
                return xo > 0 ? 90f : 270f;
            return zo > 0 ? 0f : 180f;
        }

        static Vec3 RoadPerpendicular(long seed, float wx, float wz, byte[] roadCells, int chunkSize,
                                      int gx, int gz, int chunkX, int chunkZ)
        {
            // Probes three cells out on each axis within this chunk only.
            bool east = SampleRoad(roadCells, chunkSize, gx + 3, gz);
            bool west = SampleRoad(roadCells, chunkSize, gx - 3, gz);
            bool north = SampleRoad(roadCells, chunkSize, gx, gz - 3);
            bool south = SampleRoad(roadCells, chunkSize, gx, gz + 3);
            // Road seen only to the east or west means it runs along X, so the across vector is Z;
            // crossings, roads along Z and isolated cells all fall back to X.
            if ((east || west) && !(north || south)) return new Vec3(0f, 0f, 1f);
            return new Vec3(1f, 0f, 0f);
        }

        static bool SampleRoad(byte[] cells, int size, int x, int z)
        {
            // Anything outside the mask counts as no road.
            if (x < 0 || z < 0 || x >= size || z >= size) return false;
            return cells[z * size + x] != 0;
        }
    }
}
