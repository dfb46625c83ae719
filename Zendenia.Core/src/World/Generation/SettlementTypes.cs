/*
 * Holds the plain data records that world generation fills for trees, power lines, buildings,
 * settlements, sectors and 32-unit chunks, and turns props and tree trunks into axis-aligned
 * collision boxes. PropCatalog.AddCollision looks up a footprint per prop kind and appends boxes
 * to a caller's list, using IsSideways to swap X and Z extents for quarter-turned props.
 * AddOriented, AddLocal and the crane, pier and hollow-box builders all end in Box. Because every
 * box stays axis-aligned, yaw only ever chooses between two orientations.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    [Serializable]
    public sealed class TreeRecord
    {
        public Vec3 Position;
        public byte Species;
        /// <summary>
        /// These defaults apply when generation leaves the sizes unset; TreeTrunkBox reads only the
        /// trunk height and radius.
        /// </summary>
        public float TrunkHeight = 5f;
        public float TrunkRadius = 0.28f;
        public float CanopyRadius = 2.2f;
        public float Lean;
        public float LeanYaw;
        public float Tilt;
    }

    [Serializable]
    public sealed class PowerLine
    {
        /// <summary>
        /// Readonly fixes only the list reference; poles are added to the list in place.
        /// </summary>
        public readonly List<Vec3> Poles = new List<Vec3>(8);
    }

    [Serializable]
    public sealed class BuildingRecord
    {
        public uint Id;
        public BuildingArchetype Archetype;
        public BuildingShape Shape;
        public QuarterType Quarter;
        public IntRect Footprint;
        public Aabb Bounds;
        public int Floors;
        public float RoofTop;
        /// <summary>
        /// Each array member starts as the shared empty array, so Describe and other length reads
        /// see 0 instead of failing before generation fills them.
        /// </summary>
        public DoorwayRecord[] Doorways = Array.Empty<DoorwayRecord>();
        public WindowRecord[] Windows = Array.Empty<WindowRecord>();
        public LootPoint[] LootPoints = Array.Empty<LootPoint>();
        public Aabb[] Boxes = Array.Empty<Aabb>();
        public IntRect[] Rooms = Array.Empty<IntRect>();
        public IntRect[] Sections = Array.Empty<IntRect>();
        public Vec3 StairEntry, StairExit, StairLanding;
        public IntRect StairHole;
        public bool HasStairs;
        public bool IsRuined;
        public byte Material;
        public int SettlementId;
        public IntRect Yard;

        /// <summary>
        /// Shifting by 5 divides by the 32-unit chunk size, rounding toward negative infinity for
        /// negatives: X = 70 gives chunk 2 and X = -1 gives chunk -1, not 0. Only the footprint's X
        /// and Z are used, so a building is assigned to one chunk even if it spans several.
        /// </summary>
        public int ChunkX { get { return Footprint.X >> 5; } }
        public int ChunkZ { get { return Footprint.Z >> 5; } }

        /// <summary>
        /// Builds a one-line debug summary with counts of doorways, loot points and boxes.
        /// </summary>
        public string Describe()
        {
            return string.Format(
                "#{0} {1}/{2} {3} {4} doors={5} loot={6} boxes={7} stairs={8}",
                Id, Archetype, Shape, IsRuined ? "RUINED" : "intact", Footprint,
                Doorways.Length, LootPoints.Length, Boxes.Length, HasStairs);
        }
    }

    public sealed class SettlementData
    {
        public int Id;
        public SettlementKind Kind;
        public Vec3 Center;
        public Vec3 ArrivalPoint;
        public int Biome;
        /// <summary>
        /// Provides a default radius and a street along +X when generation sets neither.
        /// </summary>
        public float Radius = 34f;
        public Vec3 StreetDirection = new Vec3(1f, 0f, 0f);
        public readonly List<BuildingRecord> Buildings = new List<BuildingRecord>(8);
        public readonly List<PropRecord> Props = new List<PropRecord>(48);
        public readonly List<TreeRecord> Trees = new List<TreeRecord>(8);
        public readonly List<LootPoint> Loot = new List<LootPoint>(16);
    }

    public sealed class SectorData
    {
        /// <summary>
        /// Takes its value from the generator's sector size, so the two stay in step.
        /// </summary>
        public const int Size = CityGenerator.SectorSize;
        public int SectorX, SectorZ;
        public BiomeKind Biome;
        public SettlementData Settlement;
        public readonly List<PropRecord> NatureProps = new List<PropRecord>(96);
        public readonly List<TreeRecord> Trees = new List<TreeRecord>(160);
        public readonly List<LootPoint> Loot = new List<LootPoint>(16);
        public readonly List<PowerLine> PowerLines = new List<PowerLine>(2);
        public bool HasCheckpoint;
        /// <summary>
        /// This position is only meaningful when HasCheckpoint is set.
        /// </summary>
        public Vec3 CheckpointPosition;
    }

    public sealed class ChunkLayout
    {
        public int ChunkX, ChunkZ;
        public QuarterType Quarter;
        public BiomeKind Biome;
        public int SettlementId;
        public bool RoadAlongX, RoadAlongZ;

        /// <summary>
        /// Fixed at 32, matching the shift by 5 in BuildingRecord.ChunkX and the 32 × 32 cell
        /// arrays below.
        /// </summary>
        public int ChunkSize { get { return 32; } }
        /// <summary>
        /// Gives the world coordinate of the chunk's low corner; chunk -2 starts at -64.
        /// </summary>
        public float WorldMinX { get { return ChunkX * (float)ChunkSize; } }
        public float WorldMinZ { get { return ChunkZ * (float)ChunkSize; } }

        /// <summary>
        /// Stores one byte per cell, 1024 cells for the 32 × 32 chunk.
        /// </summary>
        public byte[] RoadCells = new byte[32 * 32];
        public byte[] GroundCells = new byte[32 * 32];

        public readonly List<BuildingRecord> OwnedBuildings = new List<BuildingRecord>(6);
        public readonly List<BuildingRecord> Buildings = new List<BuildingRecord>(8);
        public readonly List<PropRecord> Props = new List<PropRecord>(32);
        public readonly List<TreeRecord> Trees = new List<TreeRecord>(48);
        public readonly List<LootPoint> LootPoints = new List<LootPoint>(16);
        public readonly List<RubbleRecord> Rubble = new List<RubbleRecord>(16);
        public readonly List<PowerLine> PowerLines = new List<PowerLine>(2);
        /// <summary>
        /// The capacity is only a starting size; the list grows as collision boxes are appended.
        /// </summary>
        public readonly List<Aabb> CollisionBoxes = new List<Aabb>(512);
    }

    public static class PropCatalog
    {
        /// <summary>
        /// These kinds add no collision boxes at all.
        /// </summary>
        public static bool IsVisualOnly(PropKind kind)
        {
            return kind == PropKind.Awning || kind == PropKind.Crater || kind == PropKind.Shrub;
        }

        /// <summary>
        /// Appends to boxes and never clears the list, so one list can collect a whole chunk. A
        /// null prop, a visual-only kind or any kind without a case below adds nothing. Most boxes
        /// start at Y 0.
        /// </summary>
        public static void AddCollision(PropRecord prop, List<Aabb> boxes)
        {
            if (prop == null || IsVisualOnly(prop.Kind)) return;
            float x = prop.Position.X, z = prop.Position.Z;
            // Decided once here and passed to every oriented helper; symmetric kinds such as Well
            // and Barrel ignore it.
            bool sideways = IsSideways(prop.Yaw);
            switch (prop.Kind)
            {
                case PropKind.Well:
                    boxes.Add(Box(x - 0.8f, 0f, z - 0.8f, x + 0.8f, 1.1f, z + 0.8f));
                    break;
                case PropKind.Shed:
                    AddHollowBox(boxes, x, z, 3f, 2.4f, 2.3f, sideways, 0.18f);
                    break;
                case PropKind.WoodPile:
                    AddOriented(boxes, x, z, 1.8f, 0.9f, 0.9f, 0f, sideways);
                    break;
                case PropKind.Bench:
                    AddOriented(boxes, x, z, 1.7f, 0.34f, 0.55f, 0f, sideways);
                    break;
                case PropKind.Barrel:
                    boxes.Add(Box(x - 0.36f, 0f, z - 0.36f, x + 0.36f, 1f, z + 0.36f));
                    break;
                case PropKind.Debris:
                case PropKind.TrashPile:
                case PropKind.BrickPile:
                    AddRubbleCollision(boxes, prop);
                    break;
                case PropKind.LampPost:
                case PropKind.Signpost:
                    // Height falls back to 4.5 when it is 0.5 or less.
                    boxes.Add(Box(x - 0.16f, 0f, z - 0.16f, x + 0.16f, prop.Height > 0.5f ? prop.Height : 4.5f, z + 0.16f));
                    break;
                case PropKind.PowerPole:
                    boxes.Add(Box(x - 0.2f, 0f, z - 0.2f, x + 0.2f, 7.5f, z + 0.2f));
                    break;
                case PropKind.CarHusk:
                    AddOriented(boxes, x, z, 4.3f, 1.25f, 1.9f, 0f, sideways);
                    break;
                case PropKind.ConcreteBlock:
                    boxes.Add(Box(x - 0.6f, 0f, z - 0.5f, x + 0.6f, 0.95f, z + 0.5f));
                    break;
                case PropKind.Sandbags:
                    AddOriented(boxes, x, z, 2.4f, 1f, 0.75f, 0f, sideways);
                    break;
                case PropKind.Barrier:
                    AddOriented(boxes, x, z, 3.2f, 1.05f, 0.25f, 0f, sideways);
                    break;
                case PropKind.Booth:
                    AddHollowBox(boxes, x, z, 2.6f, 2.6f, 2.5f, sideways, 0.2f);
                    break;
                case PropKind.Stump:
                    boxes.Add(Box(x - 0.4f, 0f, z - 0.4f, x + 0.4f, 0.5f, z + 0.4f));
                    break;
                case PropKind.Log:
                    AddOriented(boxes, x, z, 4f, 0.62f, 0.62f, 0f, sideways);
                    break;
                case PropKind.Boulder:
                    {
                        // Boulders take Size as the side of the square and Height as the top, with
                        // no fallback for either.
                        float half = prop.Size * 0.5f;
                        boxes.Add(Box(x - half, 0f, z - half, x + half, prop.Height, z + half));
                        break;
                    }
                case PropKind.HayBale:
                    boxes.Add(Box(x - 0.8f, 0f, z - 0.8f, x + 0.8f, 1.35f, z + 0.8f));
                    break;
                case PropKind.WaterTank:
                    boxes.Add(Box(x - 0.8f, 0f, z - 0.8f, x + 0.8f, 2f, z + 0.8f));
                    break;
                case PropKind.Container:
                    AddOriented(boxes, x, z, 6.1f, 2.6f, 2.44f, 0f, sideways);
                    break;
                case PropKind.Crane:
                    AddCrane(boxes, x, z, sideways);
                    break;
                case PropKind.Pier:
                    // Pier lengths of 2 or less fall back to 22.
                    AddPier(boxes, x, z, prop.Size > 2f ? prop.Size : 22f, sideways);
                    break;
                case PropKind.Barge:
                    // Adds the hull, then a 4.4-long cabin whose base at 2.2 sits on the hull's
                    // top.
                    AddOriented(boxes, x, z, 18f, 2.2f, 6.5f, 0f, sideways);
                    AddOriented(boxes, x, z, 4.4f, 3f, 5.2f, 2.2f, sideways);
                    break;
                case PropKind.QuayBollard:
                    boxes.Add(Box(x - 0.18f, 0f, z - 0.18f, x + 0.18f, 0.85f, z + 0.18f));
                    break;
                case PropKind.FenceSegment:
                case PropKind.FenceRemnant:
                    // Size is the run length along the fence, and the thickness is fixed at 0.18.
                    AddOriented(boxes, x, z, prop.Size, prop.Height > 0.2f ? prop.Height : 1.25f, 0.18f, 0f, sideways);
                    break;
                case PropKind.HedgeSegment:
                    AddOriented(boxes, x, z, prop.Size, prop.Height > 0.2f ? prop.Height : 1.2f, 0.75f, 0f, sideways);
                    break;
                case PropKind.Barricade:
                    // Several kinds from here on substitute a default when Size or Height is at
                    // most a small bound; for example, a barricade of Size 0 becomes 2 long and
                    // 1.05 high.
                    AddOriented(boxes, x, z, prop.Size > 0.1f ? prop.Size : 2f, prop.Height > 0.1f ? prop.Height : 1.05f, 0.35f, 0f, sideways);
                    break;
                case PropKind.Sandbag:
                    AddOriented(boxes, x, z, prop.Size > 0.1f ? prop.Size : 2f, prop.Height > 0.1f ? prop.Height : 0.9f, 0.7f, 0f, sideways);
                    break;
                case PropKind.Tent:
                    {
                        float size = prop.Size > 0.1f ? prop.Size : 3.2f;
                        AddHollowBox(boxes, x, z, size, size, prop.Height > 0.1f ? prop.Height : 2.9f, sideways, 0.14f);
                        break;
                    }
                case PropKind.WatchPost:
                    AddOriented(boxes, x, z, prop.Size > 0.1f ? prop.Size : 1.8f, prop.Height > 0.1f ? prop.Height : 2.8f, 0.45f, 0f, sideways);
                    break;
                case PropKind.Cache:
                    boxes.Add(Box(x - 0.45f, 0f, z - 0.32f, x + 0.45f, 0.55f, z + 0.32f));
                    break;
                case PropKind.BarrierGate:
                    boxes.Add(Box(x - 0.14f, 0f, z - 0.14f, x + 0.14f, 1.55f, z + 0.14f));
                    break;
                case PropKind.TireStack:
                    boxes.Add(Box(x - 0.55f, 0f, z - 0.55f, x + 0.55f, 0.95f, z + 0.55f));
                    break;
                case PropKind.IronSheet:
                    AddOriented(boxes, x, z, prop.Size > 0.2f ? prop.Size : 2.6f, prop.Height > 0.2f ? prop.Height : 2f, 0.16f, 0f, sideways);
                    break;
                case PropKind.Cage:
                    AddHollowBox(boxes, x, z, 2.4f, 2.4f, prop.Height > 0.5f ? prop.Height : 2.2f, sideways, 0.12f);
                    break;
                case PropKind.MarketAwning:
                    // Four 0.16-square posts sit at the corners of a 3.1 square. There is no
                    // canopy box and yaw is not used, since the layout is the same after a quarter
                    // turn.
                    boxes.Add(Box(x - 1.55f, 0f, z - 1.55f, x - 1.39f, 2.45f, z - 1.39f));
                    boxes.Add(Box(x + 1.39f, 0f, z - 1.55f, x + 1.55f, 2.45f, z - 1.39f));
                    boxes.Add(Box(x - 1.55f, 0f, z + 1.39f, x - 1.39f, 2.45f, z + 1.55f));
                    boxes.Add(Box(x + 1.39f, 0f, z + 1.39f, x + 1.55f, 2.45f, z + 1.55f));
                    break;
                case PropKind.Vessel:
                    {
                        // Lengths of 4 or less fall back to 26; the 7-long superstructure starts
                        // at the hull's top at 1.8.
                        float length = prop.Size > 4f ? prop.Size : 26f;
                        AddOriented(boxes, x, z, length, 1.8f, 7f, 0f, sideways);
                        AddOriented(boxes, x, z, 7f, 4.4f, 5.6f, 1.8f, sideways);
                        break;
                    }
            }
        }

        public static Aabb TreeTrunkBox(TreeRecord tree)
        {
            // Builds a square column twice the radius wide; lean and tilt are not applied.
            float r = tree.TrunkRadius;
            return Box(tree.Position.X - r, 0f, tree.Position.Z - r,
                tree.Position.X + r, tree.TrunkHeight, tree.Position.Z + r);
        }

        public static int RubbleType(PropRecord prop)
        {
            // The casts truncate toward zero, so every prop in the same integer cell gets the same
            // type. x fills the high 32 bits and z the low 32 before mixing, and the remainder
            // keeps the result in 0..4, depending only on the truncated position.
            int xInt = (int)prop.Position.X;
            unchecked
            {
                // Unchecked lets a negative Z wrap into its two's-complement bit pattern instead
                // of throwing.
                uint zInt = (uint)(int)prop.Position.Z;
                ulong hash = Pcg32.Mix64(((ulong)(uint)xInt << 32) | zInt);
                return (int)(hash % 5UL);
            }
        }

        private static void AddRubbleCollision(List<Aabb> boxes, PropRecord prop)
        {
            int type = RubbleType(prop);
            float x = prop.Position.X, z = prop.Position.Z;
            bool sideways = IsSideways(prop.Yaw);
            // Type 4 shares the default branch, so each of the five hash values maps to a shape.
            switch (type)
            {
                case 0: AddOriented(boxes, x, z, 1.5f, 1f, 1.1f, 0f, sideways); break;
                case 1: AddOriented(boxes, x, z, 2.2f, 1.2f, 0.5f, 0f, sideways); break;
                case 2: boxes.Add(Box(x - 0.8f, 0f, z - 0.8f, x + 0.8f, 0.8f, z + 0.8f)); break;
                case 3: AddOriented(boxes, x, z, 2.5f, 0.7f, 0.7f, 0f, sideways); break;
                default: AddOriented(boxes, x, z, 1.8f, 1.1f, 1.3f, 0f, sideways); break;
            }
        }

        private static bool IsSideways(float yaw)
        {
            // Odd quarter turns count as sideways. With C#'s signed remainder, -90 gives -1, which
            // is still non-zero, so negative yaws work too; yaw 100 rounds to 1 and is sideways.
            return (int)System.Math.Round(yaw / 90f) % 2 != 0;
        }

        private static void AddOriented(List<Aabb> boxes, float x, float z, float length, float height, float width, float y0, bool sideways)
        {
            // Length runs along X and width along Z, or the reverse when sideways, with the box
            // centred on x, z and rising from y0. Example: length 4.3 and width 1.9 at (10, 5)
            // span X 7.85..12.15 and Z 4.05..5.95.
            float half = length * 0.5f, widthHalf = width * 0.5f;
            if (sideways) boxes.Add(Box(x - widthHalf, y0, z - half, x + widthHalf, y0 + height, z + half));
            else boxes.Add(Box(x - half, y0, z - widthHalf, x + half, y0 + height, z + widthHalf));
        }

        private static void AddCrane(List<Aabb> boxes, float x, float z, bool sideways)
        {
            // Four 0.42-square legs at the corners of a 4.4 square reach up to 16. A 5.4-square
            // platform tops them up to 16.9, with a cab hung below it from 12.8.
            boxes.Add(Box(x - 2.2f, 0f, z - 2.2f, x - 2.2f + 0.42f, 16f, z - 2.2f + 0.42f));
            boxes.Add(Box(x + 2.2f - 0.42f, 0f, z - 2.2f, x + 2.2f, 16f, z - 2.2f + 0.42f));
            boxes.Add(Box(x - 2.2f, 0f, z + 2.2f - 0.42f, x - 2.2f + 0.42f, 16f, z + 2.2f));
            boxes.Add(Box(x + 2.2f - 0.42f, 0f, z + 2.2f - 0.42f, x + 2.2f, 16f, z + 2.2f));
            boxes.Add(Box(x - 2.7f, 16f, z - 2.7f, x + 2.7f, 16.9f, z + 2.7f));
            boxes.Add(Box(x - 1.1f, 12.8f, z - 0.9f, x + 1.1f, 16f, z + 0.9f));
            // The jib and the counter piece sit above the platform. Their centre offsets are
            // always along Z, while sideways only turns their length.
            AddOriented(boxes, x, z - 7.2f, 11f, 0.55f, 0.7f, 16.95f, sideways);
            AddOriented(boxes, x, z + 3.2f, 3.4f, 1.1f, 1f, 16.4f, sideways);
        }

        private static void AddPier(List<Aabb> boxes, float x, float z, float length, bool sideways)
        {
            AddOriented(boxes, x, z, length, 0.32f, 8f, 0f, sideways);
            // The supports sit 1.5 in from each end, so a 22-long pier gets stations at -9.5 and
            // 9.5. Each station gets two 0.7-square posts 3 out from the centre line, reaching
            // from -1.2 below ground to just above the deck base.
            float half = length * 0.5f - 1.5f, edge = 3f;
            float[] stations = { -half, half };
            for (int i = 0; i < 2; i++)
            {
                float station = stations[i];
                if (sideways)
                {
                    boxes.Add(Box(x - edge, -1.2f, z + station - 0.35f, x - edge + 0.7f, 0.05f, z + station + 0.35f));
                    boxes.Add(Box(x + edge - 0.7f, -1.2f, z + station - 0.35f, x + edge, 0.05f, z + station + 0.35f));
                }
                else
                {
                    boxes.Add(Box(x + station - 0.35f, -1.2f, z - edge, x + station + 0.35f, 0.05f, z - edge + 0.7f));
                    boxes.Add(Box(x + station - 0.35f, -1.2f, z + edge - 0.7f, x + station + 0.35f, 0.05f, z + edge));
                }
            }
        }

        /// <summary>
        /// Three walls are solid. The +X wall (the +Z wall when sideways, with the extents swapped)
        /// leaves a 1.7-wide doorway centred on the prop. A 0.18 roof slab sits at the top of the
        /// walls.
        /// </summary>
        private static void AddHollowBox(List<Aabb> boxes, float x, float z, float sizeX, float sizeZ, float height, bool sideways, float wall)
        {
            float halfX = sizeX * 0.5f, halfZ = sizeZ * 0.5f;
            // The near and far walls span the full X width, and the -X wall spans the full Z
            // depth, overlapping their ends.
            AddLocal(boxes, x, z, -halfX, 0f, -halfZ, halfX, height, -halfZ + wall, sideways);
            AddLocal(boxes, x, z, -halfX, 0f, halfZ - wall, halfX, height, halfZ, sideways);
            AddLocal(boxes, x, z, -halfX, 0f, -halfZ, -halfX + wall, height, halfZ, sideways);
            float doorHalf = 0.85f;
            AddLocal(boxes, x, z, halfX - wall, 0f, -halfZ, halfX, height, -doorHalf, sideways);
            AddLocal(boxes, x, z, halfX - wall, 0f, doorHalf, halfX, height, halfZ, sideways);
            // The roof rests on the tops of the walls and covers the full footprint, doorway
            // included.
            AddLocal(boxes, x, z, -halfX, height, -halfZ, halfX, height + 0.18f, halfZ, sideways);
        }

        private static void AddLocal(List<Aabb> boxes, float x, float z, float a0, float y0, float b0, float a1, float y1, float b1, bool sideways)
        {
            // Swaps the local axes instead of rotating them, so local +a lands on +Z when
            // sideways, which is why the doorway moves to the +Z wall.
            if (sideways) boxes.Add(Box(x + b0, y0, z + a0, x + b1, y1, z + a1));
            else boxes.Add(Box(x + a0, y0, z + b0, x + a1, y1, z + b1));
        }

        public static Aabb Box(float x0, float y0, float z0, float x1, float y1, float z1)
        {
            // Arguments are the minimum corner x, y, z followed by the maximum corner x, y, z, the
            // order every helper here passes.
            return new Aabb(new Vec3(x0, y0, z0), new Vec3(x1, y1, z1));
        }
    }
}
