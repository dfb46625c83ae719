/*
 * Produces the world chunk by chunk from a seed. A chunk finds its 128 m sector, fetches or builds
 * that sector's data, and lays ground and road cells. It then gathers buildings, props, trees and
 * loot from its own sector, the eight neighbouring sectors and the separate start-area layers, and
 * ends by building collision boxes. Sectors are cached in a static dictionary with first-in,
 * first-out eviction, but every GenerateChunk call builds its chunk anew. IsBlocked, FindSpawn and
 * FindLandmarks are built on chunk and sector generation. ClearCache resets this cache together
 * with the static state of the other layers.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    // Чанкованный генератор мира. Мир бесконечный и детерминированный: один и тот же seed
    // и один и тот же чанк дают идентичный результат. Сектора кэшируются, чанк собирается
    // из своего сектора и восьми соседних.
    public static class CityGenerator
    {
        /// <summary>
        /// A sector is 128 / 32 = 4 chunks wide, so each sector covers 16 chunks.
        /// </summary>
        public const Int32 ChunkSize = 32;         // м
        public const Int32 SectorSize = 128;       // м
        public const Int32 SuperblockSize = 128;   // м
        public const Single FloorHeight = 3f;
        /// <summary>
        /// 3 + 0.2 = 3.2.
        /// </summary>
        public const Single UpperFloorY = FloorHeight + 0.2f;

        // Целочисленное деление с округлением вниз.
        public static Int32 FloorDiv(Int32 value, Int32 divisor)
        {
            // C# division truncates toward zero, so −1 / 32 gives q = 0; the remainder is nonzero
            // and the signs differ, so q drops to −1. A zero divisor throws DivideByZeroException.
            var q = value / divisor;
            if (value % divisor != 0 && (value < 0) != (divisor < 0)) q--;
            return q;
        }

        public static Int32 Mod(Int32 value, Int32 modulus) => TerrainNoise.Mod(value, modulus);

        /// <summary>
        /// Holds sectors by SectorKey; SectorOrder keeps their insertion order for eviction.
        /// </summary>
        static readonly Dictionary<Int64, SectorData> SectorCache = new Dictionary<Int64, SectorData>(64);
        static readonly Queue<Int64> SectorOrder = new Queue<Int64>(64);
        /// <summary>
        /// At 48 entries the oldest inserted sector is dropped; a cache hit does not refresh its
        /// place, so a sector in frequent use can still be evicted.
        /// </summary>
        const Int32 SectorCacheLimit = 48;

        // Полный сброс кэшей и состояния слоёв генерации (например, при смене сида).
        public static void ClearCache()
        {
            SectorCache.Clear();
            while (SectorOrder.Count > 0) SectorOrder.Dequeue();
            RoadNetwork.ClearCache();
            NatureGen.ClearRoadLampCache();
            CampGen.Reset();
            StartRegion.Reset();
            PortGen.Reset();
            CheckpointGen.Reset();
            StartFenceGen.Reset();
            StartVillageGen.Reset();
        }

        /// <summary>
        /// The seed is folded into the key along with both sector coordinates, so one static cache
        /// holds sectors per seed and sector.
        /// </summary>
        static Int64 SectorKey(Int64 seed, Int32 sx, Int32 sz) =>
            seed * 6364136223846793005L ^ ((Int64)sx << 40) ^ ((Int64)sz << 20);

        public static SectorData GetSector(Int64 seed, Int32 sectorX, Int32 sectorZ)
        {
            var key = SectorKey(seed, sectorX, sectorZ);
            // A hit returns the same SectorData instance, so every chunk of a sector reads one
            // shared object.
            if (SectorCache.TryGetValue(key, out var cached)) return cached;
            var sector = BuildSector(seed, sectorX, sectorZ);
            // Eviction happens before the insert, so the cache never holds more than 48 entries.
            if (SectorCache.Count >= SectorCacheLimit && SectorOrder.Count > 0)
            {
                var old = SectorOrder.Dequeue();
                SectorCache.Remove(old);
            }
            SectorCache[key] = sector;
            SectorOrder.Enqueue(key);
            return sector;
        }

        static SectorData BuildSector(Int64 seed, Int32 sectorX, Int32 sectorZ)
        {
            var biome = NatureGen.BiomeAt(seed, sectorX, sectorZ);
            var sector = new SectorData { SectorX = sectorX, SectorZ = sectorZ, Biome = biome };

            // Поселение сектора, затем природа вокруг кандидата и контрольная точка.
            var candidate = SettlementGen.Generate(seed, sectorX, sectorZ, biome, out var hasSettlement);
            // The candidate still goes to NatureGen.Populate when hasSettlement is false; only
            // sector.Settlement stays null.
            if (hasSettlement) sector.Settlement = candidate;
            NatureGen.Populate(seed, sectorX, sectorZ, biome, candidate, sector);
            NatureGen.TryBuildCheckpoint(seed, sectorX, sectorZ, sector);

            // Лут в поле: на пустошах попыток больше.
            var lrng = Pcg32.ForFeature(seed, sectorX * 41 + 3, sectorZ * 43 + 7, 151UL);
            Int32 fieldTries = biome == BiomeKind.Wasteland ? 4 : 2;
            for (Int32 i = 0; i < fieldTries; i++)
            {
                // Offsets of 6–122 m within the 128 m sector keep points away from the sector
                // edges.
                Single lx = sectorX * SectorSize + lrng.Range(6, 122);
                Single lz = sectorZ * SectorSize + lrng.Range(6, 122);
                if (RoadNetwork.DistanceToRoad(seed, lx, lz, out _) < 3f) continue;
                // Не в воду и не в зарезервированную стартовую зону.
                if (StartRegion.IsWater(lx, lz)) continue;
                if (StartRegion.IsReserved(lx, lz)) continue;
                sector.Loot.Add(new LootPoint { Position = new Vec3(lx, 0.05f, lz), Tier = (Byte)lrng.Range(0, 2) });
            }
            return sector;
        }

        // Генерация чанка: земля и дороги, постройки и объекты соседних секторов и слоёв старта,
        // лут, фонари, деревья и итоговая коллизия.
        public static ChunkLayout GenerateChunk(Int64 seed, Int32 chunkX, Int32 chunkZ)
        {
            var chunk = new ChunkLayout { ChunkX = chunkX, ChunkZ = chunkZ };
            float minX = chunkX * ChunkSize, minZ = chunkZ * ChunkSize;
            float maxX = minX + ChunkSize, maxZ = minZ + ChunkSize;

            // chunkX = −1 gives −32, which floors to sector −1; chunkX = 4 gives 128, which is
            // sector 1.
            Int32 sectorX = FloorDiv(chunkX * ChunkSize, SectorSize);
            Int32 sectorZ = FloorDiv(chunkZ * ChunkSize, SectorSize);
            var sector = GetSector(seed, sectorX, sectorZ);
            chunk.Biome = sector.Biome;
            chunk.Quarter = sector.Settlement != null ? QuarterOf(sector.Settlement.Kind) : QuarterOfBiome(sector.Biome);
            chunk.SettlementId = sector.Settlement != null ? sector.Settlement.Id : 0;

            // Road cells must exist before FillGroundCells and RowHasRoad read them.
            RoadNetwork.RasterizeChunk(seed, chunkX, chunkZ, ChunkSize, chunk.RoadCells);
            FillGroundCells(seed, chunk, sector, minX, minZ);
            // Only the middle line (index 16) is checked: RoadAlongX is true if any cell in row 16
            // is road, and RoadAlongZ if any cell in column 16 is.
            chunk.RoadAlongX = RowHasRoad(chunk.RoadCells, 16, true);
            chunk.RoadAlongZ = RowHasRoad(chunk.RoadCells, 16, false);

            var chunkRect = new IntRect((Int32)minX, (Int32)minZ, ChunkSize, ChunkSize);
            var treeClearanceBuildings = new List<BuildingRecord>(16);
            // dz offsets the sector X and dx the sector Z, but both run from −1 to 1, so all nine
            // sectors are visited once; only the center gets ownSector = true.
            for (Int32 dz = -1; dz <= 1; dz++)
                for (Int32 dx = -1; dx <= 1; dx++)
                {
                    // The center reuses the sector already fetched above.
                    var source = dz == 0 && dx == 0 ? sector : GetSector(seed, sectorX + dz, sectorZ + dx);
                    CollectSector(seed, source, chunk, chunkRect, minX, minZ, maxX, maxZ, dz == 0 && dx == 0, treeClearanceBuildings);
                }

            // Runs after CollectSector, so its inside-building test sees the settlement buildings
            // gathered there.
            AddFieldLoot(seed, chunk, minX, minZ, maxX, maxZ);
            PortGen.Collect(seed, chunk, chunkRect, minX, minZ, maxX, maxZ, treeClearanceBuildings);
            MillHillGen.Collect(seed, chunk, chunkRect, minX, minZ, maxX, maxZ, treeClearanceBuildings);
            DistrictGen.Collect(seed, chunk, chunkRect, minX, minZ, maxX, maxZ, treeClearanceBuildings);
            var treeClearanceProps = new List<PropRecord>(SectorCacheLimit);
            // Port props are read from PortGen.Props after PortGen.Collect has run for this chunk.
            CollectNearbyProps(PortGen.Props, chunkRect, treeClearanceProps);
            CheckpointGen.Collect(seed, chunk, chunkRect, minX, minZ, maxX, maxZ, treeClearanceProps);
            StartFenceGen.Collect(seed, chunk, chunkRect, minX, minZ, maxX, maxZ, treeClearanceProps);
            StartVillageGen.Collect(seed, chunk, chunkRect, minX, minZ, maxX, maxZ, treeClearanceBuildings, treeClearanceProps);
            // Every building's loot points, whichever layer made it, go to the one chunk that owns it.
            for (Int32 i = 0; i < chunk.OwnedBuildings.Count; i++) chunk.LootPoints.AddRange(chunk.OwnedBuildings[i].LootPoints);
            NatureGen.AddRoadDecor(seed, chunkX, chunkZ, ChunkSize, chunk.RoadCells, chunk);
            // Runs after AddRoadDecor, so the lamps it adds are deduplicated too.
            DedupeLamps(seed, chunkX, chunkZ, chunk);
            // Trees are filtered before collision is built, so a removed tree gets no trunk box.
            TreePlacement.FilterChunk(seed, chunk, CampGen.Cached(seed), treeClearanceBuildings, treeClearanceProps);

            // Collision comes after deduplication and filtering, so only props and trees that
            // survived get boxes.
            for (Int32 i = 0; i < chunk.Props.Count; i++)
                PropCatalog.AddCollision(chunk.Props[i], chunk.CollisionBoxes);
            for (Int32 i = 0; i < chunk.Trees.Count; i++)
                chunk.CollisionBoxes.Add(PropCatalog.TreeTrunkBox(chunk.Trees[i]));
            StartRegion.AddWaterCollision(chunk, chunk.CollisionBoxes);
            CampGen.InjectChunk(seed, chunk);
            return chunk;
        }

        // Фонари чанка и соседних чанков сортируются по координатам, из стоящих ближе 12 м друг к другу
        // остаётся первый; в чанк возвращаются только оставшиеся в его границах.
        static void DedupeLamps(Int64 seed, Int32 chunkX, Int32 chunkZ, ChunkLayout chunk)
        {
            float minX = chunkX * ChunkSize, minZ = chunkZ * ChunkSize;
            float maxX = minX + ChunkSize, maxZ = minZ + ChunkSize;
            var lamps = new List<PropRecord>(64);
            // This chunk's lamps come from chunk.Props, which already holds every layer's lamps;
            // lamps of the eight neighbours are regenerated from NatureGen and DistrictGen.
            for (Int32 i = 0; i < chunk.Props.Count; i++)
                if (chunk.Props[i].Kind == PropKind.LampPost) lamps.Add(chunk.Props[i]);
            for (Int32 dz = -1; dz <= 1; dz++)
                for (Int32 dx = -1; dx <= 1; dx++)
                {
                    if (dz == 0 && dx == 0) continue;
                    // Same axis swap as in GenerateChunk; all eight neighbours are still covered.
                    Int32 sx = chunkX + dz, sz = chunkZ + dx;
                    NatureGen.CollectRoadLamps(seed, sx, sz, ChunkSize, lamps);
                    DistrictGen.CollectLamps(seed, sx, sz, lamps);
                }
            // Sorting by X, then Z, fixes which lamp of a close pair survives: lamps at (10, 5)
            // and (18, 5) are 8 m apart, so (10, 5) comes first and is kept while (18, 5) is
            // dropped.
            lamps.Sort(LampCompare);
            var kept = new List<PropRecord>(lamps.Count);
            for (Int32 i = 0; i < lamps.Count; i++)
            {
                var a = lamps[i];
                bool near = false;
                for (Int32 k = 0; k < kept.Count; k++)
                {
                    float ex = kept[k].Position.X - a.Position.X, ez = kept[k].Position.Z - a.Position.Z;
                    // 144 = 12², so squared distances are compared without a square root.
                    if (ex * ex + ez * ez < 144f) { near = true; break; }
                }
                if (!near) kept.Add(a);
            }
            // All lamp posts are removed and only kept lamps inside this chunk are added back;
            // kept lamps belonging to neighbours stay out.
            chunk.Props.RemoveAll(p => p.Kind == PropKind.LampPost);
            for (Int32 i = 0; i < kept.Count; i++)
            {
                var p = kept[i];
                if (p.Position.X < minX || p.Position.X >= maxX || p.Position.Z < minZ || p.Position.Z >= maxZ) continue;
                chunk.Props.Add(p);
            }
        }

        /// <summary>
        /// Ties on X fall back to Z; identical positions compare equal.
        /// </summary>
        static Int32 LampCompare(PropRecord a, PropRecord b)
        {
            var cx = a.Position.X.CompareTo(b.Position.X);
            if (cx != 0) return cx;
            return a.Position.Z.CompareTo(b.Position.Z);
        }

        static void CollectSector(Int64 seed, SectorData sector, ChunkLayout chunk, IntRect chunkRect,
            float minX, float minZ, float maxX, float maxZ, Boolean ownSector, List<BuildingRecord> treeClearanceBuildings)
        {
            var set = sector.Settlement;
            if (set != null)
            {
                for (Int32 i = 0; i < set.Buildings.Count; i++)
                {
                    var b = set.Buildings[i];
                    // Buildings within 8 units of the chunk count for tree clearance even when
                    // they do not overlap it.
                    if (b.Footprint.Expanded(8).Overlaps(chunkRect)) treeClearanceBuildings.Add(b);
                    if (!b.Footprint.Overlaps(chunkRect)) continue;
                    chunk.Buildings.Add(b);
                    // Every overlapping chunk receives the building and its collision boxes, so a
                    // building across a chunk border blocks movement in each chunk.
                    for (Int32 j = 0; j < b.Boxes.Length; j++) chunk.CollisionBoxes.Add(b.Boxes[j]);
                    // Здание принадлежит чанку, в котором лежит начальная точка его основания.
                    if (b.Footprint.X >= minX && b.Footprint.X < maxX && b.Footprint.Z >= minZ && b.Footprint.Z < maxZ)
                        chunk.OwnedBuildings.Add(b);
                }
                CollectProps(set.Props, chunk, minX, minZ, maxX, maxZ);
                CollectTrees(set.Trees, chunk, minX, minZ, maxX, maxZ);
                CollectLoot(set.Loot, chunk, minX, minZ, maxX, maxZ);
            }
            CollectProps(sector.NatureProps, chunk, minX, minZ, maxX, maxZ);
            CollectTrees(sector.Trees, chunk, minX, minZ, maxX, maxZ);
            CollectLoot(sector.Loot, chunk, minX, minZ, maxX, maxZ);
            // Power lines are not clipped: every chunk of a sector gets all of that sector's lines
            // and none from its neighbours.
            if (!ownSector) return;
            for (Int32 i = 0; i < sector.PowerLines.Count; i++) chunk.PowerLines.Add(sector.PowerLines[i]);
        }

        static void CollectNearbyProps(IReadOnlyList<PropRecord> source, IntRect chunkRect, List<PropRecord> target)
        {
            // A null source or target makes this a no-op.
            if (source == null || target == null) return;
            // Same 8-unit margin and (Int32) truncation as CheckpointGen.Collect.
            var expanded = chunkRect.Expanded(8);
            for (Int32 i = 0; i < source.Count; i++)
            {
                var p = source[i];
                if (expanded.Contains((Int32)p.Position.X, (Int32)p.Position.Z)) target.Add(p);
            }
        }

        static void CollectProps(List<PropRecord> source, ChunkLayout chunk, float minX, float minZ, float maxX, float maxZ)
        {
            for (Int32 i = 0; i < source.Count; i++)
            {
                var p = source[i];
                // Half-open bounds: a prop at x = 32 belongs to chunk 1, not chunk 0, so each prop
                // lands in exactly one chunk.
                if (p.Position.X < minX || p.Position.X >= maxX || p.Position.Z < minZ || p.Position.Z >= maxZ) continue;
                chunk.Props.Add(p);
                // Debris, brick piles and trash piles also add a rubble record at 60% of their
                // size, so size 2 gives 1.2.
                if (p.Kind == PropKind.Debris || p.Kind == PropKind.BrickPile || p.Kind == PropKind.TrashPile)
                    chunk.Rubble.Add(new RubbleRecord { Position = p.Position, Size = p.Size * 0.6f, Kind = (Byte)p.Kind });
            }
        }

        static void CollectTrees(List<TreeRecord> source, ChunkLayout chunk, float minX, float minZ, float maxX, float maxZ)
        {
            for (Int32 i = 0; i < source.Count; i++)
            {
                var t = source[i];
                if (t.Position.X < minX || t.Position.X >= maxX || t.Position.Z < minZ || t.Position.Z >= maxZ) continue;
                chunk.Trees.Add(t);
            }
        }

        static void CollectLoot(List<LootPoint> source, ChunkLayout chunk, float minX, float minZ, float maxX, float maxZ)
        {
            for (Int32 i = 0; i < source.Count; i++)
            {
                var l = source[i];
                if (l.Position.X < minX || l.Position.X >= maxX || l.Position.Z < minZ || l.Position.Z >= maxZ) continue;
                chunk.LootPoints.Add(l);
            }
        }

        // Лут в поле чанка: не у дорог, не в воде, не в стартовой зоне и не внутри зданий.
        static void AddFieldLoot(Int64 seed, ChunkLayout chunk, float minX, float minZ, float maxX, float maxZ)
        {
            // The stream is keyed by chunk coordinates with its own salt, apart from the
            // sector-level loot stream.
            var rng = Pcg32.ForFeature(seed, chunk.ChunkX, chunk.ChunkZ, 6663UL);
            Int32 tries = chunk.Biome == BiomeKind.Wasteland ? 2 : 1;
            for (Int32 i = 0; i < tries; i++)
            {
                // Range(3, 29) keeps points 3 m inside the chunk edges.
                float x = minX + rng.Range(3f, ChunkSize - 3f);
                float z = minZ + rng.Range(3f, ChunkSize - 3f);
                // The road margin here is 4 m, against 3 m for sector-level loot.
                if (RoadNetwork.DistanceToRoad(seed, x, z, out _) < 4f) continue;
                if (StartRegion.IsWater(x, z)) continue;
                if (StartRegion.IsReserved(x, z)) continue;
                var point = new Vec3(x, 0.05f, z);
                bool inside = false;
                // Checked against the buildings in chunk.Buildings so far; null entries are
                // skipped.
                for (Int32 k = 0; k < chunk.Buildings.Count; k++)
                {
                    var b = chunk.Buildings[k];
                    if (b != null && b.Bounds.Contains(point)) { inside = true; break; }
                }
                if (inside) continue;
                chunk.LootPoints.Add(new LootPoint { Position = new Vec3(x, 0.05f, z), Tier = (Byte)rng.Range(0, 2) });
            }
        }

        // Клетки земли: основа по биому с шумом, поселения, вода и мощение порта, дороги поверх всего.
        static void FillGroundCells(Int64 seed, ChunkLayout chunk, SectorData sector, float minX, float minZ)
        {
            // Later steps overwrite earlier ones in this order: biome base, biome noise,
            // settlement disc (3), start village ground (3), water (6) or port pavement (7), and
            // roads (4 or 5) override everything.
            byte baseCell = GroundForBiome(sector.Biome);
            var set = sector.Settlement;
            for (Int32 cz = 0; cz < ChunkSize; cz++)
            {
                // Cells are sampled at their centers, so cz = 0 samples minZ + 0.5.
                float wz = minZ + cz + 0.5f;
                for (Int32 cx = 0; cx < ChunkSize; cx++)
                {
                    float wx = minX + cx + 0.5f;
                    // Row-major index: idx = cz × 32 + cx.
                    Int32 idx = cz * ChunkSize + cx;
                    byte cell = baseCell;

                    // Only Mixed (noise above 0.66 gives 1) and Wasteland (noise below 0.3 gives
                    // 2) use this noise, sampled at 0.06 per metre.
                    float noise = TerrainNoise.Noise(seed + 991, wx * 0.06f, wz * 0.06f);
                    if (sector.Biome == BiomeKind.Mixed && noise > 0.66f) cell = 1;
                    if (sector.Biome == BiomeKind.Wasteland && noise < 0.3f) cell = 2;
                    SettlementData s = set;
                    if (s != null)
                    {
                        float dx = wx - s.Center.X, dz = wz - s.Center.Z;
                        // A disc of the settlement radius plus 3 m: radius 20 marks cells within
                        // 23 m of the center.
                        float r = s.Radius + 3f;
                        if (dx * dx + dz * dz < r * r) cell = 3;
                    }
                    var road = chunk.RoadCells[idx];
                    // Start-area overlays apply only to cells off the road, and water wins over
                    // pavement. Road kind 2 gives cell 5; any other nonzero road value gives 4.
                    if (road == 0)
                    {
                        // Земля стартового поселения.
                        if (StartVillageGen.IsSettlementGround(wx, wz)) cell = 3;
                        // Вода и мощение порта перекрывают остальное.
                        if (StartRegion.IsWater(wx, wz)) cell = 6;
                        else if (StartRegion.IsPortPavement(wx, wz)) cell = 7;
                    }
                    else cell = road == 2 ? (byte)5 : (byte)4;
                    chunk.GroundCells[idx] = cell;
                }
            }
        }

        static byte GroundForBiome(BiomeKind biome)
        {
            switch (biome)
            {
                case BiomeKind.Forest: return 1;
                case BiomeKind.Wasteland: return 2;
                case BiomeKind.Mixed: return 0;
                default: return 0;
            }
        }

        /// <summary>
        /// With horizontal set it scans row index along X (index × 32 + i); otherwise it scans
        /// column index along Z.
        /// </summary>
        static Boolean RowHasRoad(byte[] cells, Int32 index, Boolean horizontal)
        {
            for (Int32 i = 0; i < ChunkSize; i++)
            {
                var idx = horizontal ? index * ChunkSize + i : i * ChunkSize + index;
                if (cells[idx] != 0) return true;
            }
            return false;
        }

        static QuarterType QuarterOf(SettlementKind kind)
        {
            switch (kind)
            {
                case SettlementKind.Industrial: return QuarterType.Industrial;
                case SettlementKind.RuinedOutskirts: return QuarterType.Wasteland;
                case SettlementKind.Farmstead: return QuarterType.OldYards;
                case SettlementKind.Village: return QuarterType.Residential;
                // Unlisted settlement kinds fall back to OldYards.
                default: return QuarterType.OldYards;
            }
        }

        static QuarterType QuarterOfBiome(BiomeKind biome)
        {
            switch (biome)
            {
                // Forest and Wasteland both map to the Wasteland quarter; any other biome maps to
                // Residential.
                case BiomeKind.Forest: return QuarterType.Wasteland;
                case BiomeKind.Wasteland: return QuarterType.Wasteland;
                default: return QuarterType.Residential;
            }
        }

        /// <summary>
        /// A point counts as road when DistanceToRoad reports zero or less.
        /// </summary>
        public static Boolean IsRoad(Int64 seed, Single x, Single z) => RoadNetwork.DistanceToRoad(seed, x, z, out _) <= 0f;

        public static Boolean IsRoad(Int64 seed, Single x, Single z, out RoadKind kind) => RoadNetwork.DistanceToRoad(seed, x, z, out kind) <= 0f;

        // Занята ли точка: бокс высотой 1.8 м с отступом padding проверяется против коллизий
        // чанка точки и восьми соседних чанков.
        public static Boolean IsBlocked(Int64 seed, Vec3 point, Single padding = 0.4f)
        {
            // Flooring before FloorDiv sends negative coordinates to the right chunk: X = −0.3
            // floors to −1, which gives chunk −1.
            Int32 centerX = FloorDiv((Int32)System.Math.Floor(point.X), ChunkSize);
            Int32 centerZ = FloorDiv((Int32)System.Math.Floor(point.Z), ChunkSize);
            // The box reaches padding to each side horizontally and 1.8 m up from point.Y.
            var box = new Aabb(new Vec3(point.X - padding, point.Y, point.Z - padding),
                new Vec3(point.X + padding, point.Y + 1.8f, point.Z + padding));
            for (Int32 dz = -1; dz <= 1; dz++)
                for (Int32 dx = -1; dx <= 1; dx++)
                {
                    // Each call runs GenerateChunk for up to nine chunks, because only sectors are
                    // cached, and returns at the first overlapping box.
                    var chunk = GenerateChunk(seed, centerX + dx, centerZ + dz);
                    for (Int32 i = 0; i < chunk.CollisionBoxes.Count; i++)
                        if (chunk.CollisionBoxes[i].Overlaps(box)) return true;
                }
            return false;
        }

        // Спавн: точка из StartRegion, иначе точка прибытия ближайшего к центру поселения,
        // иначе первая свободная дорожная точка при обходе колец с шагом 7 м.
        public static Vec3 FindSpawn(Int64 seed)
        {
            // First choice, checked with 0.6 padding like the fallbacks below.
            var lateral = StartRegion.SpawnPoint(seed);
            if (!IsBlocked(seed, new Vec3(lateral.X, 0, lateral.Z), 0.6f)) return lateral;

            SettlementData first = null;
            Single best = Single.MaxValue;
            Int32 bx = 0, bz = 0;
            // Searches 25 sectors around the origin for the settlement whose center is nearest the
            // world origin by squared distance.
            for (Int32 sectorX = -2; sectorX <= 2; sectorX++)
                for (Int32 sectorZ = -2; sectorZ <= 2; sectorZ++)
                {
                    var sector = GetSector(seed, sectorX, sectorZ);
                    if (sector.Settlement == null) continue;
                    Vec3 c = sector.Settlement.Center;
                    Single d = c.X * c.X + c.Z * c.Z;
                    if (d < best) { best = d; first = sector.Settlement; bx = sectorX; bz = sectorZ; }
                }
            if (first != null)
            {
                Vec3 arrival = first.ArrivalPoint;
                if (!IsBlocked(seed, new Vec3(arrival.X, 0, arrival.Z), 0.6f))
                {
                    Log.Info($"[World] Стартовое поселение #{first.Id} ({first.Kind}) в секторе ({bx},{bz}), прибытие {arrival}");
                    return arrival;
                }
            }
            // Square rings on a 7 m grid starting at (4, 4): ring 0 is only (4, 4), ring r visits
            // points with |i| or |j| equal to r, and ring 11 reaches x from −73 to 81.
            for (Int32 ring = 0; ring < 12; ring++)
                for (Int32 i = -ring; i <= ring; i++)
                    for (Int32 j = -ring; j <= ring; j++)
                    {
                        // Skips interior points, which earlier rings already visited.
                        if (ring > 0 && System.Math.Abs(i) != ring && System.Math.Abs(j) != ring) continue;
                        float tx = 4f + i * 7f, tz = 4f + j * 7f;
                        if (!IsRoad(seed, tx, tz)) continue;
                        if (IsBlocked(seed, new Vec3(tx, 0, tz), 0.6f)) continue;
                        return new Vec3(tx, 0, tz);
                    }
            // Last resort, returned without any road or blocking check.
            return new Vec3(4f, 0f, 4f);
        }

        // Ближайшие к центру мира ориентиры в секторах от -4 до 4 по каждой оси,
        // затем лагеря вокруг деревни и их зоны контроля.
        public static WorldLandmarks FindLandmarks(Int64 seed)
        {
            // The spawn is found first because it is the fallback for the village.
            var result = new WorldLandmarks();
            result.Spawn = FindSpawn(seed);
            Single bestVillage = Single.MaxValue, bestCheckpoint = Single.MaxValue, bestRuins = Single.MaxValue, bestForest = Single.MaxValue;
            // 9 × 9 = 81 sectors.
            for (Int32 sectorX = -4; sectorX <= 4; sectorX++)
                for (Int32 sectorZ = -4; sectorZ <= 4; sectorZ++)
                {
                    var sector = GetSector(seed, sectorX, sectorZ);
                    // Checkpoint and forest are ranked by distance d of the sector center, village
                    // and ruins by distance of the settlement center.
                    var center = new Vec3(sectorX * SectorSize + SectorSize / 2f, 0, sectorZ * SectorSize + SectorSize / 2f);
                    Single d = center.LengthSquared;
                    var set = sector.Settlement;
                    if (set != null)
                    {
                        Single distance = Vec3.DistanceSquared(set.Center, Vec3.Zero);
                        if (set.Kind == SettlementKind.Village && distance < bestVillage)
                        {
                            bestVillage = distance;
                            result.Village = set.Center;
                        }
                        Int32 ruined = 0, intact = 0;
                        for (Int32 i = 0; i < set.Buildings.Count; i++)
                            if (set.Buildings[i].IsRuined) ruined++; else intact++;
                        // A settlement counts as ruins once it has at least two ruined buildings.
                        if (ruined >= 2 && distance < bestRuins)
                        {
                            bestRuins = distance;
                            result.Ruins = set.Center;
                            result.HasRuins = true;
                        }
                    }
                    if (sector.HasCheckpoint && d < bestCheckpoint)
                    {
                        bestCheckpoint = d;
                        result.Checkpoint = sector.CheckpointPosition;
                        result.HasCheckpoint = true;
                    }
                    // A forest needs the Forest biome and more than 20 trees; the landmark is the
                    // position of the sector's first tree.
                    if (sector.Biome == BiomeKind.Forest && sector.Trees.Count > 20 && d < bestForest)
                    {
                        bestForest = d;
                        result.Forest = sector.Trees[0].Position;
                        result.HasForest = true;
                    }
                }
            // Without a village, Village stays at zero and the spawn is used instead; a village
            // exactly at the origin falls back the same way.
            if (result.Village.LengthSquared < 0.001f) result.Village = result.Spawn;
            // Camps are placed around the chosen village, and each becomes a kind-0 control zone
            // with the camp's id, center and radius.
            var camps = CampGen.EnsureCamps(seed, result.Village);
            for (Int32 i = 0; i < camps.Length; i++)
            {
                result.Camps.Add(camps[i]);
                result.ControlZones.Add(new ControlZone { zoneId = camps[i].campId, kind = 0, center = camps[i].center, radius = camps[i].radius });
            }
            return result;
        }
    }
}
