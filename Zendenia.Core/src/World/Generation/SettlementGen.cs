/*
 * Generates deterministic rural settlements from a world seed: Generate decides per road-grid
 * sector whether a settlement appears, and GenerateFixed builds one at a given spot. Both run the
 * same pipeline on one Pcg32 stream. PlaceBuildings lays footprints along a street axis and marks
 * which stay intact, PlaceYards rings yards with fence or hedge props, and PlaceYardProps scatters
 * clutter and trees inside them. All rng draws follow a fixed order, so reordering or adding a
 * draw changes every settlement for the same seed. Placement queries RoadNetwork and StartRegion
 * so buildings keep clear of roads and faction camps.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    // Макросеттлменты: редкие деревни и посёлки за пределами деревенских маяков.
    /// <summary>
    /// Макро-поселения: разбросанные хутора, деревни и заброшки за пределами деревенских маяков.
    /// Стремление: не больше одного поселения на квартал 2x2 сектора (<see cref="MacroSectors"/>),
    /// чтобы мир давал разные типы поселений, но удерживал дальность прорисовки.
    /// Поселение ставится у узла дорожной сетки: дорога ведёт прямо к нему.
    /// </summary>
    public static class SettlementGen
    {
        /// <summary>Зазор между фасадами построек в посёлке, м.</summary>
        public const float MinBuildingGap = 4.0f;
        /// <summary>Минимальное расстояние от стены постройки до кромки любой дороги, м.</summary>
        public const float RoadClearance = 7.5f;
        /// <summary>Ширина проёма в ограде, м.</summary>
        public const float GateWidth = 2.6f;
        /// <summary>Макросектор для одной попытки поселка берётся как квартал 2x2.</summary>
        public const int MacroSectors = 2;

        /// <summary>
        /// Попытка создать поселение в этом секторе: из 4 секторов квартала пробует только
        /// детерминированный победитель.
        /// </summary>
        public static SettlementData Generate(long seed, int sectorX, int sectorZ, BiomeKind biome, out bool created)
        {
            // created starts false, so every early null return reports no settlement; it becomes
            // true only just before the final return.
            created = false;
            // The winner check runs before the rng is created, so the three losing sectors of a
            // quarter exit without any random draws.
            if (!IsMacrocellWinner(seed, sectorX, sectorZ)) return null;
            // The stream is keyed on the sector through fixed multipliers and offsets plus feature
            // number 7, so the same sector and seed always replay the same settlement.
            Pcg32 rng = Pcg32.ForFeature(seed, sectorX * 3 + 101, sectorZ * 5 + 211, 7);
            if (!TryFindAnchor(seed, sectorX, sectorZ, out Vec3 anchor, out Vec3 streetDir,
                out int edgeCount)) return null;
            // Better connected nodes are likelier to host a settlement: 3 or 4 edges give 84%, 2
            // give 72% and 1 gives 46%. TryFindAnchor has already rejected 0.
            int chance = edgeCount >= 3 ? 84 : edgeCount == 2 ? 72 : 46;
            // Wasteland lowers the odds by 12 points, so a 2-edge node there succeeds at 60%.
            if (biome == BiomeKind.Wasteland) chance -= 12;
            if (!rng.Chance(chance / 100.0f)) return null;
            SettlementKind kind = PickKind(ref rng, biome, edgeCount);
            // perp is streetDir turned a quarter turn in the XZ plane, pointing across the street.
            Vec3 perp = new Vec3(-streetDir.Z, 0.0f, streetDir.X);
            float side = rng.Chance(0.5f) ? 1.0f : -1.0f;
            float along = 15.0f + rng.Range(0, 12);
            // The center is pushed 15 m plus a random extra to one side of the road node and slid
            // along the street by a random amount, so the settlement sits beside the road rather
            // than on it.
            Vec3 center = anchor + perp * (side * along) + streetDir * rng.Range(-14, 15);
            SettlementData settlement = new SettlementData
            {
                Id = MakeSettlementId(sectorX, sectorZ),
                Kind = kind,
                Center = center,
                Radius = RadiusFor(kind, ref rng),
                StreetDirection = streetDir,
                Biome = (byte)biome,
            };
            // The 12 m margin matches the slack IsPlacementValid allows building centers beyond
            // the radius.
            if (StartRegion.OverlapsReserved(center.X, center.Z, settlement.Radius + 12.0f)) return null;
            // Building placement must come first because PlaceYards and PlaceYardProps read each
            // building's Yard, which PlaceBuildings sets.
            PlaceBuildings(seed, ref rng, settlement, kind);
            // Candidates can fail road, camp or spacing checks and leave no buildings; such a site
            // yields null.
            if (settlement.Buildings.Count == 0) return null;
            PlaceYards(ref rng, settlement, kind);
            PlaceYardProps(seed, ref rng, settlement, kind);
            // The arrival point is the road centerline point nearest the center, where the road
            // reaches the settlement.
            settlement.ArrivalPoint = RoadNetwork.NearestCenterline(seed, center.X, center.Z, out _);
            created = true;
            return settlement;
        }

        /// <summary>Фиксированное сельхозпоселение рядом с фермой (без шанса и без регистрации на перекрёстке).</summary>
        public static SettlementData GenerateFixed(long seed, int id, Vec3 center, SettlementKind kind,
            float radius, Vec3 streetDirection, float intactShare = -1.0f)
        {
            // The id is split into two 15-bit fields for the stream key, low bits then the next
            // 15, under a feature constant distinct from Generate's.
            Pcg32 rng = Pcg32.ForFeature(seed, id & 32767, (id >> 15) & 32767, 0x005714A9u);
            // The street direction is flattened to the ground plane, and a near-zero vector falls
            // back to +X before normalizing, so perp stays unit length.
            Vec3 dir = new Vec3(streetDirection.X, 0.0f, streetDirection.Z);
            if (dir.LengthSquared < 0.01f) dir = new Vec3(1, 0, 0);
            dir = dir.Normalized;
            // Unlike Generate, there is no winner check, spawn chance or reserved-region test.
            // Biome is fixed to 1, and the caller's radius is used as is.
            SettlementData settlement = new SettlementData
            {
                Id = id,
                Kind = kind,
                Center = new Vec3(center.X, 0.0f, center.Z),
                Radius = radius,
                StreetDirection = dir,
                Biome = 1,
            };
            // intactShare passes straight through; any value at or below zero keeps the per-kind
            // default derived from RuinShare.
            PlaceBuildings(seed, ref rng, settlement, kind, intactShare);
            if (settlement.Buildings.Count == 0) return null;
            PlaceYards(ref rng, settlement, kind);
            PlaceYardProps(seed, ref rng, settlement, kind);
            // Arrival is the center itself rather than a road point.
            settlement.ArrivalPoint = settlement.Center;
            return settlement;
        }

        /// <summary>
        /// Квартал 2x2: среди 4 секторов выбирается детерминированный победитель,
        /// поэтому в квартале может получиться не больше одного поселения.
        /// </summary>
        public static bool IsMacrocellWinner(long seed, int sectorX, int sectorZ)
        {
            // FloorDiv groups sectors into 2x2 quarters, rounding down for negatives: sector -3
            // gives quarter -2, whose sectors are -4 and -3.
            int qx = CityGenerator.FloorDiv(sectorX, MacroSectors);
            int qz = CityGenerator.FloorDiv(sectorZ, MacroSectors);
            int bestScore = -1;
            int bestX = 0;
            int bestZ = 0;
            for (int ox = 0; ox < MacroSectors; ox++)
            {
                for (int oz = 0; oz < MacroSectors; oz++)
                {
                    int candidateX = qx * MacroSectors + ox;
                    int candidateZ = qz * MacroSectors + oz;
                    // Offsetting the seed by 7919 keeps this hash separate from other hashes of
                    // the same sector coordinates.
                    int score = TerrainNoise.Hash(seed + 7919L, candidateX, candidateZ);
                    // Strict greater-than keeps the first candidate on ties, in order ox then oz,
                    // so every sector of a quarter agrees on one winner.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestX = candidateX;
                        bestZ = candidateZ;
                    }
                }
            }
            // Each sector recomputes the same four hashes, so all four reach the same answer
            // without any shared state.
            return sectorX == bestX && sectorZ == bestZ;
        }

        /// <summary>
        /// Якорь поселения: узел дорожной сетки в квартале; число примыкающих к нему рёбер
        /// задаёт шанс и тип поселения.
        /// </summary>
        private static bool TryFindAnchor(long seed, int sectorX, int sectorZ,
            out Vec3 anchor, out Vec3 streetDir, out int edgeCount)
        {
            // The anchor is the node at quarter*2+1 on each axis, so sector -3 gives node -3; all
            // four sectors of a quarter share it.
            int nodeX = CityGenerator.FloorDiv(sectorX, MacroSectors) * MacroSectors + 1;
            int nodeZ = CityGenerator.FloorDiv(sectorZ, MacroSectors) * MacroSectors + 1;
            edgeCount = 0;
            // Four EdgeExists queries cover the true-flag edge at the node and at nodeX-1, and the
            // false-flag edge at the node and at nodeZ-1, so edgeCount runs from 0 to 4.
            if (RoadNetwork.EdgeExists(seed, nodeX, nodeZ, true)) edgeCount++;
            if (RoadNetwork.EdgeExists(seed, nodeX - 1, nodeZ, true)) edgeCount++;
            if (RoadNetwork.EdgeExists(seed, nodeX, nodeZ, false)) edgeCount++;
            if (RoadNetwork.EdgeExists(seed, nodeX, nodeZ - 1, false)) edgeCount++;
            anchor = RoadNetwork.NodePosition(seed, nodeX, nodeZ);
            // A near-zero direction falls back to +X so later perpendiculars never collapse.
            streetDir = RoadNetwork.DirectionNear(seed, anchor.X, anchor.Z, out _);
            if (streetDir.LengthSquared < 0.01f) streetDir = new Vec3(1.0f, 0.0f, 0.0f);
            // The out values are set even when this returns false, but Generate uses them only on
            // true.
            return edgeCount >= 1;
        }

        /// <summary>
        /// Maps one roll from 0 to 99 onto a kind by cumulative thresholds: roll 50 gives
        /// Industrial in Wasteland and Hamlet in Forest or any other biome. Outside Wasteland and
        /// Forest the shares are Village 44, Hamlet 24, Farmstead 16, RuinedOutskirts 10 and
        /// Industrial 6.
        /// </summary>
        private static SettlementKind PickKind(ref Pcg32 rng, BiomeKind biome, int edgeCount)
        {
            int roll = rng.Range(0, 100);
            if (biome == BiomeKind.Wasteland)
            {
                if (roll < 46) return SettlementKind.RuinedOutskirts;
                if (roll < 78) return SettlementKind.Industrial;
                return SettlementKind.Hamlet;
            }
            if (biome == BiomeKind.Forest)
            {
                if (roll < 44) return SettlementKind.Farmstead;
                if (roll < 82) return SettlementKind.Hamlet;
                return SettlementKind.Village;
            }
            if (roll < 44) return SettlementKind.Village;
            if (roll < 68) return SettlementKind.Hamlet;
            if (roll < 84) return SettlementKind.Farmstead;
            if (roll < 94) return SettlementKind.RuinedOutskirts;
            return SettlementKind.Industrial;
        }

        /// <summary>Радиус взят с запасом: посёлку нужен простор под постройки со всех сторон от улицы.</summary>
        private static float RadiusFor(SettlementKind kind, ref Pcg32 rng)
        {
            // Each kind has a base radius plus a random extra. Village is widest at a 34 m base
            // and Farmstead smallest at 20 m; Hamlet and any unlisted kind use the 22 m default.
            switch (kind)
            {
                case SettlementKind.Village: return 34.0f + rng.Range(0, 14);
                case SettlementKind.RuinedOutskirts: return 30.0f + rng.Range(0, 16);
                case SettlementKind.Industrial: return 28.0f + rng.Range(0, 12);
                case SettlementKind.Farmstead: return 20.0f + rng.Range(0, 8);
                default: return 22.0f + rng.Range(0, 10);
            }
        }

        /// <summary>
        /// These are planned counts per kind; buildings that fail every placement attempt are
        /// dropped, so fewer may survive.
        /// </summary>
        private static int BuildingCountFor(SettlementKind kind, ref Pcg32 rng)
        {
            switch (kind)
            {
                case SettlementKind.Village: return rng.Range(4, 9);
                case SettlementKind.RuinedOutskirts: return rng.Range(4, 8);
                case SettlementKind.Industrial: return rng.Range(2, 5);
                case SettlementKind.Farmstead: return rng.Range(3, 6);
                default: return rng.Range(3, 6);
            }
        }

        private static void PlaceBuildings(long seed, ref Pcg32 rng, SettlementData settlement, SettlementKind kind,
            float intactShareOverride = -1.0f)
        {
            // Lays buildings out along the street axis through the center, decides which stay
            // intact only after all are placed, then turns each plan into a BuildingRecord through
            // BuildingGen.Create.
            int count = BuildingCountFor(kind, ref rng);
            Vec3 dir = settlement.StreetDirection;
            Vec3 perp = new Vec3(-dir.Z, 0.0f, dir.X);
            // frontage is the spacing between slot centers along the street, 17 m plus a random
            // extra.
            float frontage = 17.0f + rng.Range(0, 7);
            List<IntRect> placed = new List<IntRect>(count);
            List<PlannedBuilding> planned = new List<PlannedBuilding>(count);
            for (int i = 0; i < count; i++)
            {
                // Archetype and floors are drawn before the attempts, so the stream advances the
                // same way whether or not the building finds a spot.
                BuildingArchetype archetype = PickArchetype(ref rng, kind);
                int floors = FloorsFor(archetype, ref rng, kind);
                // Even indices start on the +perp side and odd ones on the -perp side, and one in
                // five flips, so houses mostly alternate across the street.
                float baseSide = i % 2 == 0 ? 1.0f : -1.0f;
                if (rng.Chance(0.2f)) baseSide = -baseSide;
                // Slots are centered on the settlement: with count 5 and frontage 20, index 0 sits
                // at -40 m and index 4 at +40 m, each jittered by up to 3 m.
                float slot = (i - (count - 1) * 0.5f) * frontage + rng.Range(-30, 31) * 0.1f;
                // Up to four tries are made. Even attempts use the base side and odd ones the
                // opposite side, attempts 2 and 3 sit 4 m further out, and a building that fails
                // all four is dropped.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    float side = attempt % 2 == 0 ? baseSide : -baseSide;
                    float depthOut = 13.0f + rng.Range(0, 7) + (attempt / 2) * 4.0f;
                    Vec3 bc = settlement.Center + dir * slot + perp * (side * depthOut);
                    // Y is zeroed so the footprint lies on the ground plane.
                    bc.Y = 0.0f;
                    IntRect candidate = MakeFootprint(ref rng, archetype, bc);
                    if (IsPlacementValid(seed, candidate, placed, settlement))
                    {
                        planned.Add(new PlannedBuilding
                        {
                            Footprint = candidate,
                            Archetype = archetype,
                            Floors = floors,
                            Side = side,
                        });
                        // Accepted footprints go into placed so later candidates are tested
                        // against them.
                        placed.Add(candidate);
                        break;
                    }
                }
            }
            // With nothing placed, no records are made and the caller sees an empty building list.
            if (planned.Count == 0) return;

            // The intact count comes from the number of buildings that actually fit, not the
            // planned count.
            int intactCount = IntactCount(planned.Count, kind, intactShareOverride);
            int[] order = new int[planned.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // A Fisher–Yates shuffle of indices marks the first intactCount shuffled entries as
            // intact, so intact buildings are spread at random rather than by street position.
            for (int i = order.Length - 1; i > 0; i--)
            {
                int swapIndex = rng.Range(0, i + 1);
                int swap = order[i];
                order[i] = order[swapIndex];
                order[swapIndex] = swap;
            }
            bool[] intact = new bool[planned.Count];
            for (int i = 0; i < intactCount; i++) intact[order[i]] = true;

            for (int i = 0; i < planned.Count; i++)
            {
                PlannedBuilding pb = planned[i];
                byte material = PickMaterial(ref rng, kind, pb.Archetype);
                // Facing uses the side of the attempt that succeeded, which may differ from the
                // base side.
                byte facing = FacingTowardStreet(pb.Footprint, settlement.Center, dir, perp, pb.Side);
                // Ids use the index in planned, so they stay dense even when some planned
                // buildings were dropped.
                uint id = MakeBuildingId(settlement.Id, i);
                BuildingRecord record = BuildingGen.Create(ref rng, id, pb.Archetype, pb.Footprint,
                    pb.Floors, facing, !intact[i], material, settlement.Id, QuarterOf(kind));
                // The yard is the footprint grown by 2 or 3 m, and both yard passes work inside
                // it.
                record.Yard = pb.Footprint.Expanded(rng.Range(2, 4));
                settlement.Buildings.Add(record);
            }
        }

        /// <summary>Доля разрушенных построек по типу поселения.</summary>
        private static float RuinShare(SettlementKind kind)
        {
            // Village and any unlisted kind fall to the 0.75 default, the same share as Hamlet.
            switch (kind)
            {
                case SettlementKind.RuinedOutskirts: return 0.80f;
                case SettlementKind.Industrial: return 0.72f;
                case SettlementKind.Farmstead: return 0.72f;
                case SettlementKind.Hamlet: return 0.75f;
                default: return 0.75f;
            }
        }

        private static int IntactCount(int count, SettlementKind kind, float intactShareOverride = -1.0f)
        {
            // Seven Village buildings give share 0.25, and 7*0.25+0.5 = 2.25 truncates to 2
            // intact. For three or more buildings the result is clamped to 1..count-1, so at least
            // one stands and at least one is ruined.
            if (count <= 0) return 0;
            // A lone building is always intact.
            if (count == 1) return 1;
            // Two buildings with no override are both ruined. An override of 0.5 gives 2*0.5+0.5 =
            // 1.5, which truncates to 1 intact.
            if (count == 2 && intactShareOverride <= 0.0f) return 0;
            float intactShare = intactShareOverride > 0.0f ? intactShareOverride : 1.0f - RuinShare(kind);
            int intactCount = (int)(count * intactShare + 0.5f);
            if (intactCount < 1) intactCount = 1;
            if (intactCount > count - 1) intactCount = count - 1;
            return intactCount;
        }

        private static QuarterType QuarterOf(SettlementKind kind)
        {
            // The quarter type is passed to BuildingGen.Create; Hamlet and Village both fall under
            // Residential.
            switch (kind)
            {
                case SettlementKind.Industrial: return QuarterType.Industrial;
                case SettlementKind.RuinedOutskirts: return QuarterType.Wasteland;
                case SettlementKind.Farmstead: return QuarterType.OldYards;
                default: return QuarterType.Residential;
            }
        }

        private static BuildingArchetype PickArchetype(ref Pcg32 rng, SettlementKind kind)
        {
            // Cumulative roll thresholds are set per kind; Hamlet and unlisted kinds take the
            // default, which yields only Shack or House.
            int roll = rng.Range(0, 100);
            switch (kind)
            {
                case SettlementKind.Industrial:
                    if (roll < 62) return BuildingArchetype.Warehouse;
                    if (roll < 88) return BuildingArchetype.Block;
                    return BuildingArchetype.Ruin;
                case SettlementKind.Farmstead:
                    if (roll < 55) return BuildingArchetype.Shack;
                    if (roll < 88) return BuildingArchetype.House;
                    return BuildingArchetype.Warehouse;
                case SettlementKind.RuinedOutskirts:
                    if (roll < 45) return BuildingArchetype.Ruin;
                    if (roll < 78) return BuildingArchetype.House;
                    return BuildingArchetype.Block;
                case SettlementKind.Village:
                    if (roll < 26) return BuildingArchetype.Shack;
                    if (roll < 76) return BuildingArchetype.House;
                    return BuildingArchetype.Block;
                default:
                    if (roll < 45) return BuildingArchetype.Shack;
                    return BuildingArchetype.House;
            }
        }

        private static int FloorsFor(BuildingArchetype archetype, ref Pcg32 rng, SettlementKind kind)
        {
            // Block always has two floors. A House gets two with 42% chance in a Village and 28%
            // elsewhere, and every other archetype has one; only House consumes a random draw.
            switch (archetype)
            {
                case BuildingArchetype.Block:
                    return 2;
                case BuildingArchetype.House:
                    return rng.Chance(kind == SettlementKind.Village ? 0.42f : 0.28f) ? 2 : 1;
                default:
                    return 1;
            }
        }

        private static byte PickMaterial(ref Pcg32 rng, SettlementKind kind, BuildingArchetype archetype)
        {
            // Material is a byte code chosen first by kind, where Industrial ignores archetype,
            // and then by archetype.
            if (kind == SettlementKind.Industrial) return (byte)(rng.Chance(0.65f) ? 2 : 1);
            if (archetype == BuildingArchetype.Shack) return (byte)(rng.Chance(0.6f) ? 3 : 0);
            if (archetype == BuildingArchetype.Block) return (byte)(rng.Chance(0.6f) ? 1 : 0);
            return (byte)(rng.Chance(0.55f) ? 0 : 1);
        }

        private static IntRect MakeFootprint(ref Pcg32 rng, BuildingArchetype archetype, Vec3 center)
        {
            int minW, maxW, minD, maxD;
            switch (archetype)
            {
                case BuildingArchetype.Shack: minW = 5; maxW = 7; minD = 6; maxD = 8; break;
                case BuildingArchetype.House: minW = 7; maxW = 10; minD = 8; maxD = 12; break;
                case BuildingArchetype.Block: minW = 11; maxW = 15; minD = 11; maxD = 15; break;
                case BuildingArchetype.Warehouse: minW = 9; maxW = 13; minD = 15; maxD = 22; break;
                default: minW = 6; maxW = 9; minD = 6; maxD = 9; break;
            }
            // The +1 makes the maximum reachable. The rectangle is centered on the rounded point,
            // so width 7 at X 10.4 gives X = 10 - 3 = 7.
            int width = rng.Range(minW, maxW + 1);
            int depth = rng.Range(minD, maxD + 1);
            int x = (int)System.Math.Round(center.X) - width / 2;
            int z = (int)System.Math.Round(center.Z) - depth / 2;
            return new IntRect(x, z, width, depth);
        }

        private static bool IsPlacementValid(long seed, IntRect candidate, List<IntRect> placed, SettlementData settlement)
        {
            // Cheap tests run before road queries: size, camp overlap, then distance from the
            // settlement center.
            if (candidate.Width < 5 || candidate.Depth < 5) return false;
            if (OverlapsFactionCamp(seed, candidate)) return false;
            Vec3 candidateCenter = new Vec3(candidate.CenterX, 0.0f, candidate.CenterZ);
            float centerDx = candidateCenter.X - settlement.Center.X;
            float centerDz = candidateCenter.Z - settlement.Center.Z;
            // A building center may lie up to Radius + 12 m from the settlement center; the
            // comparison is squared to avoid a square root.
            if (centerDx * centerDx + centerDz * centerDz > (settlement.Radius + 12.0f) * (settlement.Radius + 12.0f)) return false;
            // Фасад не должен упираться в дорогу: ни одна вершина постройки не стоит ближе допуска к дороге.
            for (int corner = 0; corner < 4; corner++)
            {
                // Corners 0 to 3 are (X,Z), (MaxX,Z), (MaxX,MaxZ) and (X,MaxZ).
                float cornerX = corner == 0 || corner == 3 ? candidate.X : candidate.MaxX;
                float cornerZ = corner < 2 ? candidate.Z : candidate.MaxZ;
                if (RoadNetwork.DistanceToRoad(seed, cornerX, cornerZ, out _) < RoadClearance) return false;
            }
            // The building center needs 2 m more clearance than the corners, 9.5 m in total.
            if (RoadNetwork.DistanceToRoad(seed, candidateCenter.X, candidateCenter.Z, out _) < RoadClearance + 2.0f) return false;
            // Only the candidate is grown, by ceil(4) = 4, and placed rectangles are stored
            // ungrown, which enforces MinBuildingGap between footprints.
            IntRect grown = candidate.Expanded((int)System.Math.Ceiling(MinBuildingGap));
            for (int i = 0; i < placed.Count; i++)
            {
                if (grown.Overlaps(placed[i])) return false;
            }
            return true;
        }

        private static bool OverlapsFactionCamp(long seed, IntRect rect)
        {
            // Both faction camps are treated as squares of half-extent 40 m around their centers.
            const float halfCampExtent = 40.0f;
            return OverlapsCampRect(rect, StartRegion.OrderCampCenter(seed), halfCampExtent) ||
                OverlapsCampRect(rect, StartRegion.BanditCampCenter(seed), halfCampExtent);
        }

        private static bool OverlapsCampRect(IntRect rect, Vec3 center, float halfExtent)
        {
            // Two more metres are added, so the tested square is 84 m a side, positioned from the
            // camp center truncated to integers.
            int half = (int)halfExtent + 2;
            IntRect camp = new IntRect((int)center.X - half, (int)center.Z - half, half * 2, half * 2);
            return rect.Overlaps(camp);
        }

        /// <summary>Фасад стоит к улице: грань кратчайшего пути наружу, к осевой дороге поселка.</summary>
        private static byte FacingTowardStreet(IntRect footprint, Vec3 settlementCenter, Vec3 dir, Vec3 perp, float side)
        {
            Vec3 bc = new Vec3(footprint.CenterX, 0.0f, footprint.CenterZ);
            // The target is the settlement center shifted 6 m further across the street from the
            // building's side, and the dominant axis picks the face. For example, toStreet (-5, 0,
            // 12) has the larger Z, which is positive, so the code is 0.
            Vec3 toStreet = settlementCenter - bc + perp * (-side * 6.0f);
            // X-dominant gives 1 for +X and 3 for -X; equal magnitudes go to the Z branch.
            if (System.Math.Abs(toStreet.X) > System.Math.Abs(toStreet.Z)) return toStreet.X > 0.0f ? (byte)1 : (byte)3;
            return toStreet.Z > 0.0f ? (byte)0 : (byte)2;
        }

        private static void PlaceYards(ref Pcg32 rng, SettlementData settlement, SettlementKind kind)
        {
            for (int i = 0; i < settlement.Buildings.Count; i++)
            {
                BuildingRecord record = settlement.Buildings[i];
                // Ruined buildings get a broken fence 55% of the time with a 0.45 hedge factor.
                // Intact ones are fenced with 80% chance in a Village and 60% elsewhere.
                if (record.IsRuined)
                {
                    if (rng.Chance(0.55f)) AddFenceRun(ref rng, settlement, record.Yard, true, 0.45f);
                    continue;
                }
                if (!rng.Chance(kind == SettlementKind.Village ? 0.8f : 0.6f)) continue;
                // Three in ten fenced intact yards pass a hedge factor of 1.0, making each piece a
                // hedge at 70%; the rest pass 0 and get plain fence only.
                bool hedge = rng.Chance(0.3f);
                AddFenceRun(ref rng, settlement, record.Yard, false, hedge ? 1.0f : 0.0f);
            }
        }

        private static void AddFenceRun(ref Pcg32 rng, SettlementData settlement, IntRect yard, bool ruined, float hedgeChance)
        {
            int minX = yard.X;
            int minZ = yard.Z;
            int maxX = yard.MaxX;
            int maxZ = yard.MaxZ;
            // The gate sits on the minimum-Z side near its middle, jittered by up to 1.5 m. The
            // 1.3 m gap each way adds up to GateWidth.
            float gateCenter = (minX + maxX) * 0.5f + rng.Range(-15, 16) * 0.1f;
            const float gateGap = 1.3f;
            // Five runs are added: the min-Z side split around the gate, the max-Z side, and both
            // X sides with yaw 90.
            AddFenceSide(settlement, minX, minZ, gateCenter - gateGap, minZ, 0.0f, ruined, hedgeChance, ref rng);
            AddFenceSide(settlement, gateCenter + gateGap, minZ, maxX, minZ, 0.0f, ruined, hedgeChance, ref rng);
            AddFenceSide(settlement, minX, maxZ, maxX, maxZ, 0.0f, ruined, hedgeChance, ref rng);
            AddFenceSide(settlement, minX, minZ, minX, maxZ, 90.0f, ruined, hedgeChance, ref rng);
            AddFenceSide(settlement, maxX, minZ, maxX, maxZ, 90.0f, ruined, hedgeChance, ref rng);
        }

        private static void AddFenceSide(SettlementData settlement, float ax, float az, float bx, float bz,
            float yaw, bool ruined, float hedgeChance, ref Pcg32 rng)
        {
            float length = (float)System.Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
            // Runs shorter than 1.6 m, such as a stub beside the gate, add nothing.
            if (length < 1.6f) return;
            // Pieces are at least 2.6 m unless the whole run is shorter: a 12 m side gives 4
            // pieces of 3 m, each placed at its midpoint.
            int segments = System.Math.Max(1, (int)(length / GateWidth));
            float piece = length / segments;
            for (int i = 0; i < segments; i++)
            {
                // Ruined runs drop each piece with 45% chance, leaving gaps.
                if (ruined && rng.Chance(0.45f)) continue;
                float t = (i + 0.5f) / segments;
                float px = ax + (bx - ax) * t;
                float pz = az + (bz - az) * t;
                // The hedge draw happens only when hedgeChance is above zero, so plain fences
                // consume one fewer random value per piece.
                bool hedge = hedgeChance > 0.0f && rng.Chance(hedgeChance * 0.7f);
                // Size adds 5 cm to the piece length so neighbouring pieces overlap slightly.
                settlement.Props.Add(new PropRecord
                {
                    Position = new Vec3(px, 0.0f, pz),
                    Kind = hedge ? PropKind.HedgeSegment : ruined ? PropKind.FenceRemnant : PropKind.FenceSegment,
                    Size = piece + 0.05f,
                    Height = hedge ? 1.2f : (ruined ? 0.85f : 1.3f),
                    Yaw = yaw,
                    Tilt = ruined ? rng.Range(-9, 10) : rng.Range(-2, 3),
                    Variant = (byte)rng.Range(0, 3),
                });
            }
        }

        private static void PlaceYardProps(long settlementSeed, ref Pcg32 rng, SettlementData settlement, SettlementKind kind)
        {
            // settlementSeed receives the world seed and is used only for the tree placement
            // check.
            bool placedWell = false;
            for (int i = 0; i < settlement.Buildings.Count; i++)
            {
                BuildingRecord record = settlement.Buildings[i];
                IntRect yard = record.Yard;
                // Each yard gets Range(3, 8) prop attempts; attempts that land on a building are
                // skipped before a kind is drawn.
                int count = rng.Range(3, 8);
                for (int p = 0; p < count; p++)
                {
                    // Positions start 1.2 m inside the yard's minimum corner, and Max(1, ...)
                    // keeps the range non-empty for narrow yards.
                    float px = yard.X + 1.2f + rng.Range(0, System.Math.Max(1, yard.Width - 2));
                    float pz = yard.Z + 1.2f + rng.Range(0, System.Math.Max(1, yard.Depth - 2));
                    // Points within 1 m of this building, or within 1.2 m of any building, are
                    // skipped; this includes neighbours whose yards overlap.
                    if (IsInsideFootprint(record.Footprint.Expanded(1), px, pz)) continue;
                    if (IsInsideAny(settlement.Buildings, px, pz, 1.2f)) continue;
                    PropKind pk = PickYardProp(ref rng, kind, record.IsRuined);
                    // Only one well is allowed per settlement, and every later well roll becomes a
                    // wood pile.
                    if (pk == PropKind.Well)
                    {
                        if (placedWell) pk = PropKind.WoodPile;
                        placedWell = true;
                    }
                    settlement.Props.Add(new PropRecord
                    {
                        Position = new Vec3(px, 0.0f, pz),
                        Kind = pk,
                        Size = 0.9f + rng.Range(0, 12) * 0.1f,
                        Height = 1.0f,
                        Yaw = rng.Range(0, 4) * 90.0f,
                        Tilt = rng.Range(-4, 5),
                        Variant = (byte)rng.Range(0, 3),
                    });
                }
                // Each yard gets one tree with 35% chance. Farmstead trees are species 2 and
                // others random, and TreePlacement may still reject the tree.
                if (rng.Chance(0.35f))
                {
                    TreeRecord tree = MakeTree(ref rng, yard.X + 1 + rng.Range(0, System.Math.Max(1, yard.Width - 2)),
                        yard.Z + 1 + rng.Range(0, System.Math.Max(1, yard.Depth - 2)), kind == SettlementKind.Farmstead ? (byte)2 : (byte)rng.Range(0, 3));
                    if (TreePlacement.IsAllowed(settlementSeed, tree, settlement.Buildings, settlement.Props, null)) settlement.Trees.Add(tree);
                }
            }
        }

        private static PropKind PickYardProp(ref Pcg32 rng, SettlementKind kind, bool ruined)
        {
            // Ruined yards draw from debris-heavy thresholds; intact yards yield Well only on
            // rolls below 8.
            int roll = rng.Range(0, 100);
            if (ruined)
            {
                if (roll < 30) return PropKind.Debris;
                if (roll < 48) return PropKind.BrickPile;
                if (roll < 62) return PropKind.Barrel;
                if (roll < 74) return PropKind.TrashPile;
                if (roll < 84) return PropKind.Log;
                if (roll < 92) return PropKind.WoodPile;
                if (roll < 97) return PropKind.Stump;
                return PropKind.Boulder;
            }
            if (roll < 8) return PropKind.Well;
            if (roll < 20) return PropKind.Shed;
            if (roll < 32) return PropKind.WoodPile;
            if (roll < 44) return PropKind.Barrel;
            if (roll < 54) return PropKind.Bench;
            if (roll < 64) return PropKind.Debris;
            if (roll < 72) return PropKind.Awning;
            if (roll < 82) return PropKind.TrashPile;
            if (roll < 90) return PropKind.HayBale;
            if (roll < 96) return PropKind.WaterTank;
            return PropKind.TireStack;
        }

        public static TreeRecord MakeTree(ref Pcg32 rng, float x, float z, byte species)
        {
            // The scale runs from 0.75 to 1.34 and multiplies trunk height, trunk radius and
            // canopy. At scale 1.0, species 2 gets a 5.5 m trunk of radius 0.34 with canopy 3.1,
            // and species 1 gets a 7.5 m trunk with canopy 1.9.
            float height = 0.75f + rng.Range(0, 60) * 0.01f;
            return new TreeRecord
            {
                Position = new Vec3(x, 0.0f, z),
                Species = species,
                TrunkHeight = (species == 1 ? 7.5f : species == 2 ? 5.5f : 6.5f) * height,
                TrunkRadius = (species == 2 ? 0.34f : 0.24f) * height,
                CanopyRadius = (species == 2 ? 3.1f : (species == 1 ? 1.9f : 2.3f)) * height,
                Lean = 0.0f,
                LeanYaw = 0.0f,
                Tilt = rng.Range(-5, 6),
            };
        }

        private static bool IsInsideFootprint(IntRect rect, float x, float z)
        {
            // Bounds are inclusive on all four edges.
            return x >= rect.X && x <= rect.MaxX && z >= rect.Z && z <= rect.MaxZ;
        }

        private static bool IsInsideAny(List<BuildingRecord> buildings, float x, float z, float margin)
        {
            for (int i = 0; i < buildings.Count; i++)
            {
                IntRect f = buildings[i].Footprint;
                // Each footprint is widened by margin on every side before the inclusive test, and
                // the loop returns on the first hit.
                if (x >= f.X - margin && x <= f.MaxX + margin && z >= f.Z - margin && z <= f.MaxZ + margin) return true;
            }
            return false;
        }

        // ===========================
        // Идентификаторы
        // ===========================

        /// <summary>Id поселения: координаты сектора со сдвигом на 2048, по 12 бит.</summary>
        public static int MakeSettlementId(int sectorX, int sectorZ)
        {
            // Sectors -2048 to 2047 map to 0..4095 in 12 bits each, X in bits 12-23 and Z in bits
            // 0-11. Sector (-3, 5) gives 2045*4096 + 2053 = 8378373; outside that range the two
            // fields overlap.
            return ((sectorX + 2048) << 12) | (sectorZ + 2048);
        }

        /// <summary>Id постройки: номер поселения и индекс постройки.</summary>
        public static uint MakeBuildingId(int settlementId, int index)
        {
            // Only the index's low 6 bits are kept, so indexes 0 to 63 stay distinct. Settlement
            // 8378373 with index 3 gives 536215875.
            return (uint)((settlementId << 6) | (index & 63));
        }

        /// <summary>
        /// Holds an accepted placement until every building is placed, so intact status can be
        /// chosen from the final count. Side records the side of the successful attempt.
        /// </summary>
        private struct PlannedBuilding
        {
            public IntRect Footprint;
            public BuildingArchetype Archetype;
            public int Floors;
            public float Side;
        }
    }
}
