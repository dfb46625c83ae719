using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    // Стартовая деревня за западными воротами и развалины за восточными: два фиксированных поселения
    // SettlementGen.GenerateFixed, детерминированно по сиду.
    public static class StartVillageGen
    {
        /// <summary>
        /// Above the 24-bit range of sector settlement ids, so the building ids (id &lt;&lt; 6 | index)
        /// clash with no sector, port, district or inn building.
        /// </summary>
        public const int VillageId = 0x01000001;
        public const int RuinsId = 0x01000002;
        public const float VillageRadius = 30f;
        public const float RuinsRadius = 26f;

        /// <summary>
        /// Fixed for every seed; only the buildings around them depend on the seed. Buildings stand
        /// up to radius + 12 m from the center, so both settlements stay outside the start fence
        /// (x -138..160) and north of the river.
        /// </summary>
        public static readonly Vec3 VillageCenter = new Vec3(-196f, 0f, 34f);
        public static readonly Vec3 RuinsCenter = new Vec3(214f, 0f, 60f);

        // The village street runs east-west like the road out of the west gate; the ruins line up
        // north-south beside the east fence.
        static readonly Vec3 VillageStreet = new Vec3(1f, 0f, 0f);
        static readonly Vec3 RuinsStreet = new Vec3(0f, 0f, 1f);

        static long layoutSeed;
        static bool built;
        static readonly List<BuildingRecord> buildings = new List<BuildingRecord>(16);
        static readonly List<PropRecord> props = new List<PropRecord>(160);
        static readonly List<TreeRecord> trees = new List<TreeRecord>(8);

        public static void Reset()
        {
            buildings.Clear();
            props.Clear();
            trees.Clear();
            built = false;
        }

        /// <summary>
        /// Ground cell 3 within radius + 3 m of either center, the same reach CityGenerator gives
        /// sector settlements.
        /// </summary>
        public static bool IsSettlementGround(float wx, float wz)
        {
            return IsWithin(wx, wz, VillageCenter, VillageRadius + 3f) || IsWithin(wx, wz, RuinsCenter, RuinsRadius + 3f);
        }

        static bool IsWithin(float x, float z, Vec3 center, float radius)
        {
            float dx = x - center.X, dz = z - center.Z;
            return dx * dx + dz * dz < radius * radius;
        }

        // Деревня почти целая, развалины — с долей целых построек по умолчанию для заброшек.
        public static void EnsureLayout(long seed)
        {
            // Same seed: already built. Another seed discards the layout and rebuilds it.
            if (built && layoutSeed == seed) return;
            buildings.Clear();
            props.Clear();
            trees.Clear();
            layoutSeed = seed;
            built = true;

            AddSettlement(seed, SettlementGen.GenerateFixed(seed, VillageId, VillageCenter, SettlementKind.Village,
                VillageRadius, VillageStreet, 0.9f));
            AddSettlement(seed, SettlementGen.GenerateFixed(seed, RuinsId, RuinsCenter, SettlementKind.RuinedOutskirts,
                RuinsRadius, RuinsStreet));
        }

        /// <summary>
        /// A sector settlement may grow up to the start reservation, so it can reach these spots.
        /// Its buildings win: a start building too close to one is dropped with its yard's props
        /// and trees, and start props and trees inside sector buildings are dropped too.
        /// </summary>
        static void AddSettlement(long seed, SettlementData settlement)
        {
            // GenerateFixed returns null when no building fits.
            if (settlement == null) return;
            var droppedYards = new List<IntRect>(2);
            int gap = (int)System.Math.Ceiling(SettlementGen.MinBuildingGap);
            for (int i = 0; i < settlement.Buildings.Count; i++)
            {
                var b = settlement.Buildings[i];
                if (OverlapsSectorBuilding(seed, b.Footprint.Expanded(gap))) droppedYards.Add(b.Yard);
                else buildings.Add(b);
            }
            for (int i = 0; i < settlement.Props.Count; i++)
            {
                var p = settlement.Props[i];
                if (IsDropped(seed, droppedYards, p.Position)) continue;
                props.Add(p);
            }
            for (int i = 0; i < settlement.Trees.Count; i++)
            {
                var t = settlement.Trees[i];
                if (IsDropped(seed, droppedYards, t.Position)) continue;
                trees.Add(t);
            }
        }

        static bool IsDropped(long seed, List<IntRect> droppedYards, Vec3 p)
        {
            // Yard bounds are inclusive, since the fences stand on the yard edge.
            for (int i = 0; i < droppedYards.Count; i++)
            {
                var y = droppedYards[i];
                if (p.X >= y.X && p.X <= y.MaxX && p.Z >= y.Z && p.Z <= y.MaxZ) return true;
            }
            int x = (int)System.Math.Floor(p.X), z = (int)System.Math.Floor(p.Z);
            return OverlapsSectorBuilding(seed, new IntRect(x, z, 1, 1));
        }

        // Пересекается ли прямоугольник с постройками поселений секторов, которые он задевает.
        static bool OverlapsSectorBuilding(long seed, IntRect rect)
        {
            int sx0 = CityGenerator.FloorDiv(rect.X, CityGenerator.SectorSize);
            int sx1 = CityGenerator.FloorDiv(rect.MaxX - 1, CityGenerator.SectorSize);
            int sz0 = CityGenerator.FloorDiv(rect.Z, CityGenerator.SectorSize);
            int sz1 = CityGenerator.FloorDiv(rect.MaxZ - 1, CityGenerator.SectorSize);
            for (int sx = sx0; sx <= sx1; sx++)
                for (int sz = sz0; sz <= sz1; sz++)
                {
                    var set = CityGenerator.GetSector(seed, sx, sz).Settlement;
                    if (set == null) continue;
                    for (int i = 0; i < set.Buildings.Count; i++)
                        if (set.Buildings[i].Footprint.Overlaps(rect)) return true;
                }
            return false;
        }

        /// <summary>
        /// Buildings go to every chunk they overlap and are owned by the chunk holding their
        /// footprint origin; props and trees go to the chunk holding their position (half-open
        /// bounds). Buildings and props within 8 m of the chunk go to the tree clearance lists.
        /// Sector props that fell inside a start building (1 m margin) are removed from the chunk
        /// first, with their rubble.
        /// </summary>
        public static void Collect(long seed, ChunkLayout chunk, IntRect chunkRect, float minX, float minZ, float maxX, float maxZ,
            List<BuildingRecord> treeClearanceBuildings, List<PropRecord> treeClearanceProps)
        {
            EnsureLayout(seed);
            for (int i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                if (treeClearanceBuildings != null && b.Footprint.Expanded(8).Overlaps(chunkRect)) treeClearanceBuildings.Add(b);
                if (!b.Footprint.Overlaps(chunkRect)) continue;
                chunk.Buildings.Add(b);
                for (int j = 0; j < b.Boxes.Length; j++) chunk.CollisionBoxes.Add(b.Boxes[j]);
                if (b.Footprint.X >= minX && b.Footprint.X < maxX && b.Footprint.Z >= minZ && b.Footprint.Z < maxZ)
                    chunk.OwnedBuildings.Add(b);
                var f = b.Footprint.Expanded(1);
                chunk.Props.RemoveAll(p => Inside(f, p.Position));
                chunk.Rubble.RemoveAll(r => Inside(f, r.Position));
            }

            var band = chunkRect.Expanded(8);
            for (int i = 0; i < props.Count; i++)
            {
                var p = props[i];
                if (treeClearanceProps != null && band.Contains((int)p.Position.X, (int)p.Position.Z)) treeClearanceProps.Add(p);
                if (p.Position.X < minX || p.Position.X >= maxX || p.Position.Z < minZ || p.Position.Z >= maxZ) continue;
                // Collision comes later from CityGenerator, which boxes every chunk prop.
                chunk.Props.Add(p);
                // Rubble at 0.6 of the prop size, as for the props of sector settlements.
                if (p.Kind == PropKind.Debris || p.Kind == PropKind.BrickPile || p.Kind == PropKind.TrashPile)
                    chunk.Rubble.Add(new RubbleRecord { Position = p.Position, Size = p.Size * 0.6f, Kind = (byte)p.Kind });
            }
            for (int i = 0; i < trees.Count; i++)
            {
                var t = trees[i];
                if (t.Position.X < minX || t.Position.X >= maxX || t.Position.Z < minZ || t.Position.Z >= maxZ) continue;
                chunk.Trees.Add(t);
            }
        }

        static bool Inside(IntRect r, Vec3 p)
        {
            return p.X >= r.X && p.X <= r.MaxX && p.Z >= r.Z && p.Z <= r.MaxZ;
        }
    }
}
