/*
 * DistrictGen keeps a fixed, hand-placed layout of district buildings and props in two static
 * lists, which are filled on the first call to either public method. Collect finds the building
 * specs that overlap a chunk, skipping any that hit collision already in that chunk or a camp
 * square. It turns each remaining spec into a BuildingRecord with a seeded random stream, then
 * adds the building's collision boxes. Next it adds the hospital shell walls, then places each
 * prop whose point lies in the window and clears water, roads, camps and the collision gathered so
 * far. CollectLamps reads the same prop list but keeps only lamp posts and applies fewer filters.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    public static class DistrictGen
    {
        /// <summary>
        /// Each building's id and random feature id are this base plus its index in the buildings
        /// list. For example, the fourth spec added gets 7203. Adding specs only at the end keeps
        /// the ids of earlier buildings unchanged.
        /// </summary>
        private const int BuildingIdBase = 7200;
        private const float RoadClearance = 7.5f;

        /// <summary>
        /// This rect is the same as the first HospitalLane block, X 84, Z 16, 15 by 12. It is used
        /// only to decide whether a chunk gets the hand-built hospital shell boxes.
        /// </summary>
        private static readonly IntRect HospitalRect = new IntRect(84, 16, 15, 12);

        /// <summary>
        /// Set to true before the district methods run, so EnsureLayout fills the lists only once
        /// and later calls return at once.
        /// </summary>
        private static bool built;
        /// <summary>
        /// The list order fixes every building's index, and so its id and random stream. The
        /// capacity is only an initial size.
        /// </summary>
        private static readonly List<BuildingSpec> buildings = new List<BuildingSpec>(48);
        private static readonly List<PropSpec> props = new List<PropSpec>(256);

        /// <summary>
        /// A spec is built in every chunk whose chunkRect it overlaps, but it is added to
        /// OwnedBuildings only where its footprint point falls in the half-open window [minX, maxX)
        /// × [minZ, maxZ). Props also use that window, so a point on the border between two
        /// adjacent windows goes to only one of them. treeClearance may be null, in which case it
        /// is left alone.
        /// </summary>
        public static void Collect(long seed, ChunkLayout chunk, IntRect chunkRect,
            float minX, float minZ, float maxX, float maxZ, List<BuildingRecord> treeClearance)
        {
            EnsureLayout();

            for (int i = 0; i < buildings.Count; i++)
            {
                BuildingSpec spec = buildings[i];
                // A building that spans several chunks passes this test in each of them. Its boxes
                // are then added to each chunk, but ownership is still decided by the footprint
                // test below.
                if (!spec.Rect.Overlaps(chunkRect)) continue;
                // This checks the chunk's current boxes, which include those from buildings
                // already added earlier in this loop. A spec that collides with an earlier one is
                // dropped, so the list order decides which one wins.
                if (OverlapsExisting(chunk, spec.Rect)) continue;
                // The test uses a square of half-width 42 around each camp centre, which is wider
                // than the 40 used for props.
                if (OverlapsCamp(seed, spec.Rect)) continue;
                // The stream's only inputs are the world seed, the index-based id and two fixed
                // constants. So a building rebuilt in a neighbouring chunk is given the same
                // stream and the same ids.
                var rng = Pcg32.ForFeature(seed, BuildingIdBase + i, 0x44495354, 0x000D0C45UL);
                BuildingRecord building = BuildingGen.Create(ref rng,
                    unchecked((uint)(BuildingIdBase + i)), spec.Archetype, spec.Rect,
                    spec.Floors, spec.Door, spec.Ruined, spec.Material, 0, spec.Quarter);
                chunk.Buildings.Add(building);
                // Every building placed for this chunk is passed on here, including ones that are
                // not owned by this window.
                if (treeClearance != null) treeClearance.Add(building);
                // The boxes are added right away, so later specs in this loop and the props below
                // are tested against them.
                for (int b = 0; b < building.Boxes.Length; b++)
                {
                    chunk.CollisionBoxes.Add(building.Boxes[b]);
                }
                // Only the footprint's X and Z decide ownership. With a window of 0..32, a
                // footprint at X 32 is not owned here but can be owned by the next window.
                if (building.Footprint.X >= minX && building.Footprint.X < maxX &&
                    building.Footprint.Z >= minZ && building.Footprint.Z < maxZ)
                {
                    chunk.OwnedBuildings.Add(building);
                }
            }

            // The shell is added whenever the chunk overlaps the hospital rect, whether or not the
            // hospital spec was placed above. It comes after the building loop, so it blocks props
            // in this call but not buildings.
            if (chunkRect.Overlaps(HospitalRect)) AddHospitalShellCollision(chunk);

            for (int i = 0; i < props.Count; i++)
            {
                PropSpec spec = props[i];
                // Props are placed by point rather than by rect. A prop lands only in the window
                // that holds its X and Z, even if its size reaches past the edge.
                if (spec.X < minX || spec.X >= maxX || spec.Z < minZ || spec.Z >= maxZ) continue;
                if (StartRegion.IsWater(spec.X, spec.Z)) continue;
                if (RoadNetwork.IsRoad(seed, spec.X, spec.Z)) continue;
                if (InsideCamp(seed, spec.X, spec.Z)) continue;
                // This test runs last, so it sees the building and hospital boxes added earlier in
                // this call as well as any boxes the chunk already had.
                if (IsBlocked(chunk, spec.X, spec.Z)) continue;
                chunk.Props.Add(new PropRecord
                {
                    Kind = spec.Kind,
                    Position = new Vec3(spec.X, 0.02f, spec.Z),
                    Yaw = spec.Yaw,
                    Size = spec.Size,
                    Height = spec.Height,
                    Tilt = spec.Tilt,
                    Variant = spec.Variant
                });
            }
        }

        /// <summary>
        /// The window is a 32 by 32 cell taken from chunk coordinates. For example, chunkX -2 gives
        /// minX -64 and maxX -32. Unlike Collect, this method has no camp or collision test, so it
        /// can return lamps that Collect leaves out of the same area.
        /// </summary>
        public static void CollectLamps(long seed, int chunkX, int chunkZ, List<PropRecord> target)
        {
            EnsureLayout();
            float minX = chunkX * 32;
            float minZ = chunkZ * 32;
            float maxX = minX + 32f;
            float maxZ = minZ + 32f;
            for (int i = 0; i < props.Count; i++)
            {
                PropSpec spec = props[i];
                if (spec.Kind != PropKind.LampPost) continue;
                if (spec.X < minX || spec.X >= maxX || spec.Z < minZ || spec.Z >= maxZ) continue;
                if (StartRegion.IsWater(spec.X, spec.Z)) continue;
                if (RoadNetwork.IsRoad(seed, spec.X, spec.Z)) continue;
                target.Add(new PropRecord
                {
                    Kind = PropKind.LampPost,
                    Position = new Vec3(spec.X, 0.02f, spec.Z),
                    Yaw = spec.Yaw,
                    Size = spec.Size,
                    Height = spec.Height,
                    Tilt = spec.Tilt,
                    Variant = spec.Variant
                });
            }
        }

        /// <summary>
        /// The rect counts as a closed range [X, MaxX] × [Z, MaxZ] and height is ignored. A box
        /// that only touches an edge, such as one with Max.X equal to rect.X, still counts as an
        /// overlap.
        /// </summary>
        private static bool OverlapsExisting(ChunkLayout chunk, IntRect rect)
        {
            float minX = rect.X;
            float maxX = rect.MaxX;
            float minZ = rect.Z;
            float maxZ = rect.MaxZ;
            for (int i = 0; i < chunk.CollisionBoxes.Count; i++)
            {
                Aabb b = chunk.CollisionBoxes[i];
                if (b.Max.X < minX || b.Min.X > maxX) continue;
                if (b.Max.Z < minZ || b.Min.Z > maxZ) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both camp centres come from the seed, so the excluded areas move with the world seed.
        /// </summary>
        private static bool OverlapsCamp(long seed, IntRect rect)
        {
            return OverlapsCampRect(rect, StartRegion.OrderCampCenter(seed), 40f)
                || OverlapsCampRect(rect, StartRegion.BanditCampCenter(seed), 40f);
        }

        private static bool OverlapsCampRect(IntRect rect, Vec3 center, float halfExtent)
        {
            // A half-extent of 40 becomes 42 here, which gives a two-unit margin. The centre is
            // cut to an int toward zero first. For example, a centre X of 100.7 becomes 100, and
            // the rect then spans 58 to 142.
            int halfInt = (int)halfExtent + 2;
            var campRect = new IntRect((int)center.X - halfInt, (int)center.Z - halfInt,
                halfInt * 2, halfInt * 2);
            return rect.Overlaps(campRect);
        }

        private static bool InsideCamp(long seed, float x, float z)
        {
            return InsideCampPoint(x, z, StartRegion.OrderCampCenter(seed), 40f)
                || InsideCampPoint(x, z, StartRegion.BanditCampCenter(seed), 40f);
        }

        /// <summary>
        /// This is an inclusive square test with no margin. A prop between 40 and 42 units from a
        /// camp centre can still be placed, although a building rect in that band is rejected.
        /// </summary>
        private static bool InsideCampPoint(float x, float z, Vec3 center, float halfExtent)
        {
            return x >= center.X - halfExtent && x <= center.X + halfExtent
                && z >= center.Z - halfExtent && z <= center.Z + halfExtent;
        }

        /// <summary>
        /// The prop is treated as a square of half-width 0.45 around its point, tested against
        /// every box on X and Z only. A box edge just touching the square still blocks the prop.
        /// </summary>
        private static bool IsBlocked(ChunkLayout chunk, float x, float z)
        {
            for (int i = 0; i < chunk.CollisionBoxes.Count; i++)
            {
                Aabb b = chunk.CollisionBoxes[i];
                if (x + 0.45f < b.Min.X || x - 0.45f > b.Max.X) continue;
                if (z + 0.45f < b.Min.Z || z - 0.45f > b.Max.Z) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The call order sets each building's index, so it also sets ids, random streams and which
        /// spec wins an overlap in Collect. Moving a district earlier shifts the index of every
        /// building added after it.
        /// </summary>
        private static void EnsureLayout()
        {
            if (built) return;
            built = true;
            TinAlley();
            Chancery();
            OldCourtyards();
            Weavers();
            AccountSquare();
            HospitalLane();
            Smokehouses();
            LowerWarehouses();
            PortQuay();
            OldDocks();
        }

        /// <summary>
        /// Holds one building's settings exactly as written in the district methods. Collect passes
        /// them unchanged to BuildingGen.Create.
        /// </summary>
        private readonly struct BuildingSpec
        {
            public readonly BuildingArchetype Archetype;
            public readonly IntRect Rect;
            public readonly int Floors;
            public readonly byte Door;
            public readonly bool Ruined;
            public readonly byte Material;
            public readonly QuarterType Quarter;

            public BuildingSpec(BuildingArchetype archetype, IntRect rect, int floors, byte door,
                bool ruined, byte material, QuarterType quarter)
            {
                Archetype = archetype;
                Rect = rect;
                Floors = floors;
                Door = door;
                Ruined = ruined;
                Material = material;
                Quarter = quarter;
            }
        }

        /// <summary>
        /// Holds one prop's settings. Collect and CollectLamps copy them into a PropRecord at
        /// height 0.02.
        /// </summary>
        private readonly struct PropSpec
        {
            public readonly PropKind Kind;
            public readonly float X;
            public readonly float Z;
            public readonly float Yaw;
            public readonly float Size;
            public readonly float Height;
            public readonly float Tilt;
            public readonly byte Variant;

            /// <summary>
            /// The defaults give a prop size 1, height 1, no yaw, no tilt and variant 0 when a
            /// district call leaves them out.
            /// </summary>
            public PropSpec(PropKind kind, float x, float z, float yaw = 0f,
                float size = 1f, float height = 1f, float tilt = 0f, byte variant = 0)
            {
                Kind = kind;
                X = x;
                Z = z;
                Yaw = yaw;
                Size = size;
                Height = height;
                Tilt = tilt;
                Variant = variant;
            }
        }

        /// <summary>
        /// x and z are the rect's corner and w and d are its extents. For example, x 44 with w 16
        /// spans 44 to 60. Door and material codes are stored unchanged.
        /// </summary>
        private static void B(BuildingArchetype archetype, int x, int z, int w, int d,
            int floors, byte door, bool ruined, byte material, QuarterType quarter)
        {
            buildings.Add(new BuildingSpec(archetype, new IntRect(x, z, w, d),
                floors, door, ruined, material, quarter));
        }

        /// <summary>
        /// Props are added in call order. Unlike buildings, props have no id, so their order only
        /// changes the order of the output lists.
        /// </summary>
        private static void P(PropKind kind, float x, float z, float yaw = 0f,
            float size = 1f, float height = 1f, float tilt = 0f, byte variant = 0)
        {
            props.Add(new PropSpec(kind, x, z, yaw, size, height, tilt, variant));
        }

        // ── x 40..78, z 100..148 — Tin Alley resettlement maze.
        private static void TinAlley()
        {
            // constrained tin shacks in a maze
            B(BuildingArchetype.Warehouse, 44, 114, 16, 9, 1, 2, false, 3, QuarterType.Industrial);
            // Tin Alley's six buildings all fall inside the x 40..78, z 100..148 band named above,
            // with the first Shack right beside the Warehouse at x 60.
            B(BuildingArchetype.Shack, 62, 116, 6, 6, 1, 3, false, 3, QuarterType.Industrial);
            B(BuildingArchetype.Shack, 64, 126, 6, 6, 1, 0, false, 3, QuarterType.Industrial);
            B(BuildingArchetype.House, 40, 126, 9, 8, 2, 1, false, 2, QuarterType.Residential);
            B(BuildingArchetype.Ruin, 52, 132, 8, 7, 1, 0, true, 1, QuarterType.Wasteland);
            B(BuildingArchetype.Shack, 44, 104, 6, 6, 1, 3, false, 3, QuarterType.Industrial);
            // concrete blocks as road barriers at the south exit
            P(PropKind.ConcreteBlock, 50f, 108f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 54f, 108f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 58f, 108f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 62f, 108f, 0f, 1.2f, 0.9f);
            P(PropKind.Signpost, 56f, 106f, 0f, 1f, 2.2f);
            P(PropKind.LampPost, 52f, 106f, 0f, 0.3f, 3.2f);
            // narrow iron-sheet walls along the alley
            for (int i = 0; i < 5; i++) P(PropKind.IronSheet, 42.5f, 116f + i * 4f, 90f, 1.2f, 1.1f);
            // The east wall uses the same spacing, shifted to z 118 through 134 along x 69.5.
            for (int i = 0; i < 5; i++) P(PropKind.IronSheet, 69.5f, 118f + i * 4f, 90f, 1.2f, 1.1f);
            // barrels and junk stacked casually
            P(PropKind.Barrel, 60f, 118f);
            P(PropKind.Barrel, 60f, 121f);
            P(PropKind.Barrel, 62f, 124f);
            P(PropKind.Barrel, 68f, 124f);
            P(PropKind.Barrel, 50f, 136f);
            P(PropKind.Barrel, 44f, 112f);
            // trash piles throughout the alley mouth and the lanes
            P(PropKind.TrashPile, 42f, 112f);
            P(PropKind.TrashPile, 48f, 124f);
            P(PropKind.TrashPile, 60f, 130f);
            P(PropKind.TrashPile, 66f, 134f);
            P(PropKind.TrashPile, 40f, 138f);
            P(PropKind.TrashPile, 70f, 110f);
            P(PropKind.Debris, 52f, 136f);
            P(PropKind.Debris, 56f, 138f);
            P(PropKind.Debris, 60f, 137f);
            P(PropKind.Debris, 50f, 134f);
            P(PropKind.Debris, 62f, 136f);
            // wood piles and tire stacks as alley landmarks
            P(PropKind.WoodPile, 42f, 124f);
            P(PropKind.WoodPile, 48f, 112f);
            P(PropKind.WoodPile, 66f, 118f);
            P(PropKind.TireStack, 40f, 120f);
            P(PropKind.TireStack, 68f, 136f);
            // lean-to awnings
            P(PropKind.Awning, 46f, 110f, 0f, 2f, 2.2f);
            P(PropKind.Awning, 65f, 116f, 0f, 2f, 2.2f);
        }

        // ── x 80..114, z 88..122 — the Chancery's narrow municipal ground floor.
        private static void Chancery()
        {
            // This first Chancery block is flagged as ruined. The larger two-floor block at z 112
            // is not.
            B(BuildingArchetype.Block, 84, 96, 12, 10, 1, 0, true, 1, QuarterType.Civic);
            B(BuildingArchetype.Warehouse, 102, 98, 9, 8, 1, 2, false, 1, QuarterType.Civic);
            B(BuildingArchetype.Block, 88, 112, 16, 9, 2, 1, false, 1, QuarterType.Civic);
            // concrete barriers forming narrow chokepoints around the block
            P(PropKind.ConcreteBlock, 95f, 100f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 95f, 104f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 95f, 108f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 103f, 100f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 103f, 104f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 103f, 108f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 92f, 94f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 104f, 94f, 0f, 1.2f, 0.9f);
            // barricade barriers across the east approach
            P(PropKind.Barrier, 96f, 110f);
            P(PropKind.Barrier, 98f, 110f);
            P(PropKind.Barrier, 100f, 110f);
            P(PropKind.Barrier, 102f, 110f);
            // sandbags in low stacks behind the barriers
            P(PropKind.Sandbags, 104f, 111f, 0f, 1.5f, 0.6f);
            P(PropKind.Sandbags, 105f, 112f, 0f, 1.5f, 0.6f);
            P(PropKind.Sandbags, 103f, 113f, 0f, 1.5f, 0.6f);
            P(PropKind.Booth, 105f, 108f, 90f, 2f, 2.4f);
            // power poles at the chokepoints
            P(PropKind.PowerPole, 94f, 98f, 0f, 0.3f, 5f);
            P(PropKind.PowerPole, 94f, 103f, 0f, 0.3f, 5f);
            P(PropKind.PowerPole, 94f, 108f, 0f, 0.3f, 5f);
            P(PropKind.Signpost, 97f, 94f, 0f, 1f, 2.2f);
            P(PropKind.Signpost, 101f, 94f, 0f, 1f, 2.2f);
            // scattered trash and debris around the block
            P(PropKind.TrashPile, 84f, 94f, 0f, 1f, 1f);
            P(PropKind.TrashPile, 110f, 104f, 0f, 1f, 1f);
            P(PropKind.TrashPile, 100f, 120f, 0f, 1f, 1f);
            P(PropKind.Debris, 85f, 100f);
            P(PropKind.Debris, 86f, 105f);
            P(PropKind.Debris, 90f, 108f);
            P(PropKind.Debris, 84f, 111f);
            // lamp posts at the chokepoints
            P(PropKind.LampPost, 94f, 96f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, 104f, 96f, 0f, 0.3f, 3.2f);
        }

        // ── x -60..-20, z 36..78 — Old Courtyards, short courts made claustrophobic
        // by low fences and narrow passes.
        private static void OldCourtyards()
        {
            B(BuildingArchetype.House, -56, 40, 10, 9, 2, 1, false, 2, QuarterType.Residential);
            B(BuildingArchetype.Ruin, -30, 70, 8, 8, 1, 0, true, 1, QuarterType.Wasteland);
            B(BuildingArchetype.Shack, -22, 44, 6, 7, 1, 3, false, 3, QuarterType.Residential);
            B(BuildingArchetype.House, -60, 64, 9, 10, 2, 1, false, 2, QuarterType.Residential);
            // low fences boxing two small courtyards
            for (int i = 0; i < 7; i++) P(PropKind.FenceSegment, -50f + i * 2.4f, 40f, 0f, 2.2f, 1.1f);
            // The second fence row repeats the first at z 56, closing the court between z 40 and z
            // 56.
            for (int i = 0; i < 7; i++) P(PropKind.FenceSegment, -50f + i * 2.4f, 56f, 0f, 2.2f, 1.1f);
            P(PropKind.Well, -42f, 48f, 0f, 1.4f, 1f);
            P(PropKind.Well, -30f, 62f, 0f, 1.4f, 1f);
            // benches, wood piles, trash, awnings scattered through the courts
            P(PropKind.Bench, -46f, 44f);
            P(PropKind.Bench, -38f, 44f);
            P(PropKind.Bench, -46f, 52f);
            P(PropKind.Bench, -38f, 52f);
            P(PropKind.Bench, -34f, 60f);
            P(PropKind.Bench, -26f, 60f);
            P(PropKind.Bench, -44f, 68f);
            P(PropKind.Bench, -36f, 68f);
            P(PropKind.WoodPile, -52f, 44f);
            P(PropKind.WoodPile, -52f, 52f);
            P(PropKind.WoodPile, -34f, 52f);
            P(PropKind.WoodPile, -24f, 48f);
            P(PropKind.WoodPile, -58f, 70f);
            P(PropKind.WoodPile, -50f, 72f);
            P(PropKind.TrashPile, -52f, 56f);
            P(PropKind.TrashPile, -36f, 38f);
            P(PropKind.TrashPile, -28f, 44f);
            P(PropKind.TrashPile, -24f, 70f);
            P(PropKind.TrashPile, -44f, 76f);
            P(PropKind.TrashPile, -58f, 60f);
            P(PropKind.Awning, -42f, 42f, 0f, 2f, 2.2f);
            P(PropKind.Awning, -32f, 40f, 0f, 2f, 2.2f);
            P(PropKind.Awning, -56f, 66f, 0f, 2f, 2.2f);
            P(PropKind.Awning, -22f, 46f, 0f, 2f, 2.2f);
            // fence remnants and rubble along the courtyard walls
            P(PropKind.FenceRemnant, -48f, 60f);
            P(PropKind.FenceRemnant, -34f, 64f);
            P(PropKind.FenceRemnant, -26f, 54f);
            P(PropKind.FenceRemnant, -56f, 54f);
            P(PropKind.FenceRemnant, -20f, 52f);
            P(PropKind.FenceRemnant, -48f, 70f);
            // small craters
            P(PropKind.Crater, -30f, 50f, 0f, 2f, 0.2f);
            P(PropKind.Crater, -50f, 66f, 0f, 2f, 0.2f);
            // Three lamp posts light these courts, and CollectLamps also returns them for the
            // chunks that hold them.
            P(PropKind.LampPost, -40f, 44f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, -34f, 60f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, -50f, 64f, 0f, 0.3f, 3.2f);
        }

        // ── x 8..46, z 48..84 — Weavers' Corner, market.
        private static void Weavers()
        {
            // Weavers' buildings are flagged Industrial except the Ruin, which uses Wasteland like
            // the ruins in the other districts.
            B(BuildingArchetype.House, 26, 56, 10, 8, 1, 1, false, 2, QuarterType.Industrial);
            B(BuildingArchetype.Ruin, 30, 72, 8, 7, 1, 0, true, 1, QuarterType.Wasteland);
            B(BuildingArchetype.Shack, 14, 58, 6, 6, 1, 3, false, 3, QuarterType.Industrial);
            // market awnings in two rows with a pass between them
            P(PropKind.MarketAwning, 20f, 64f, 0f, 2.5f, 2.4f);
            P(PropKind.MarketAwning, 28f, 64f, 0f, 2.5f, 2.4f);
            P(PropKind.MarketAwning, 36f, 64f, 0f, 2.5f, 2.4f);
            P(PropKind.MarketAwning, 44f, 64f, 0f, 2.5f, 2.4f);
            P(PropKind.Awning, 12f, 52f, 0f, 2f, 2.2f);
            P(PropKind.Awning, 18f, 52f, 0f, 2f, 2.2f);
            P(PropKind.Awning, 24f, 52f, 0f, 2f, 2.2f);
            P(PropKind.Awning, 30f, 52f, 0f, 2f, 2.2f);
            P(PropKind.Awning, 38f, 52f, 0f, 2f, 2.2f);
            P(PropKind.Awning, 44f, 52f, 0f, 2f, 2.2f);
            // barrels flanking the market pass
            P(PropKind.Barrel, 18f, 70f);
            P(PropKind.Barrel, 22f, 70f);
            P(PropKind.Barrel, 26f, 70f);
            P(PropKind.Barrel, 30f, 70f);
            P(PropKind.Barrel, 36f, 70f);
            P(PropKind.Barrel, 40f, 70f);
            P(PropKind.Barrel, 16f, 62f);
            P(PropKind.Barrel, 44f, 72f);
            // benches along the pass
            P(PropKind.Bench, 22f, 58f);
            P(PropKind.Bench, 28f, 58f);
            P(PropKind.Bench, 34f, 58f);
            P(PropKind.Bench, 40f, 58f);
            P(PropKind.Bench, 20f, 76f);
            P(PropKind.Bench, 38f, 76f);
            // stalls: wood piles and trash where goods were flipped
            P(PropKind.WoodPile, 10f, 54f);
            P(PropKind.WoodPile, 46f, 54f);
            P(PropKind.WoodPile, 12f, 72f);
            P(PropKind.WoodPile, 42f, 80f);
            P(PropKind.TrashPile, 8f, 64f);
            P(PropKind.TrashPile, 16f, 74f);
            P(PropKind.TrashPile, 32f, 62f);
            P(PropKind.TrashPile, 44f, 58f);
            P(PropKind.TrashPile, 24f, 80f);
            P(PropKind.TrashPile, 40f, 48f);
            // stall sheds squeezed against walls
            P(PropKind.Shed, 18f, 48f, 0f, 2.2f, 2f);
            P(PropKind.Shed, 38f, 84f, 0f, 2.2f, 2f);
        }

        // ── x 80..110, z 66..92 — Account Square, civic yard open to the north.
        private static void AccountSquare()
        {
            // Account Square's Block spans x 80 to 92 and z 68 to 79, along the west side of the
            // yard.
            B(BuildingArchetype.Block, 80, 68, 12, 11, 2, 1, false, 1, QuarterType.Civic);
            B(BuildingArchetype.Shack, 102, 70, 7, 6, 1, 3, false, 1, QuarterType.Civic);
            // a real enclosed yard: barrier rows forming walls of the square
            for (int i = 0; i < 5; i++) P(PropKind.Barrier, 86f + i * 2.2f, 74f);
            for (int i = 0; i < 5; i++) P(PropKind.Barrier, 86f + i * 2.2f, 86f);
            // central benches and a well
            P(PropKind.Bench, 82f, 82f);
            P(PropKind.Bench, 82f, 86f);
            P(PropKind.Bench, 96f, 68f);
            P(PropKind.Bench, 98f, 68f);
            P(PropKind.Bench, 100f, 88f);
            P(PropKind.Bench, 104f, 88f);
            P(PropKind.Well, 96f, 80f, 0f, 1.4f, 1f);
            // lamp posts around the edge for readability
            P(PropKind.LampPost, 84f, 72f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, 108f, 72f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, 84f, 88f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, 108f, 88f, 0f, 0.3f, 3.2f);
            // concrete blocks as the square's hard edges at the north opening
            P(PropKind.ConcreteBlock, 90f, 66f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 94f, 66f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 98f, 66f, 0f, 1.2f, 0.9f);
            P(PropKind.ConcreteBlock, 102f, 66f, 0f, 1.2f, 0.9f);
            // scattered public litter and two signposts
            P(PropKind.TrashPile, 104f, 80f, 0f, 1f, 1f);
            P(PropKind.TrashPile, 88f, 90f, 0f, 1f, 1f);
            P(PropKind.Signpost, 94f, 66f, 0f, 1f, 2.2f);
            P(PropKind.Signpost, 98f, 92f, 0f, 1f, 2.2f);
            // a low booth at the inner corner
            P(PropKind.Booth, 102f, 84f, 90f, 2f, 2.4f);
        }

        // ── shell collision for the hospital block (x 84..99, z 16..28).
        private static void AddHospitalShellCollision(ChunkLayout chunk)
        {
            // Front wall in two pieces leaving a doorway near x≈91.
            HospitalBox(chunk, 84f, 0f, 15.81f, 90f, 1.95f, 16.19f);
            HospitalBox(chunk, 93f, 0f, 15.81f, 99f, 1.95f, 16.19f);
            // Rear wall.
            HospitalBox(chunk, 84f, 0f, 27.81f, 99f, 1.95f, 28.19f);
            // End walls.
            HospitalBox(chunk, 83.81f, 0f, 16f, 84.19f, 1.95f, 28f);
            HospitalBox(chunk, 98.81f, 0f, 16f, 99.19f, 1.95f, 28f);
            // Cross-shaped markers on the front and east walls.
            HospitalBox(chunk, 87.975f, 1.12f, 15.72f, 89.025f, 1.38f, 15.82f);
            HospitalBox(chunk, 88.37f, 0.725f, 15.72f, 88.63f, 1.775f, 15.82f);
            // The east wall uses the same cross design, centred on z 22, with a depth of 0.1
            // running from x 99.18 to 99.28.
            HospitalBox(chunk, 99.18f, 1.12f, 21.475f, 99.28f, 1.38f, 22.525f);
            HospitalBox(chunk, 99.18f, 0.725f, 21.87f, 99.28f, 1.775f, 22.13f);
        }

        /// <summary>
        /// The first three values are the minimum corner and the last three are the maximum corner.
        /// Each caller here passes smaller values first.
        /// </summary>
        private static void HospitalBox(ChunkLayout chunk, float x0, float y0, float z0,
            float x1, float y1, float z1)
        {
            chunk.CollisionBoxes.Add(new Aabb(new Vec3(x0, y0, z0), new Vec3(x1, y1, z1)));
        }

        // ── x 84..112, z 14..39 — Hospital Lane, civic with a triage spur.
        private static void HospitalLane()
        {
            // This spec's rect is the same as HospitalRect. Its BuildingGen boxes and the shell
            // boxes are separate sets, and both can end up in the same chunk.
            B(BuildingArchetype.Block, 84, 16, 15, 12, 1, 2, true, 1, QuarterType.Civic);
            B(BuildingArchetype.Warehouse, 102, 18, 10, 7, 1, 2, false, 1, QuarterType.Civic);
            B(BuildingArchetype.Shack, 100, 30, 6, 6, 1, 3, false, 1, QuarterType.Civic);
            B(BuildingArchetype.Ruin, 86, 32, 8, 7, 1, 0, true, 1, QuarterType.Wasteland);
            // burnt-out cars in front of the hospital
            P(PropKind.CarHusk, 92f, 14f, 0f, 4f, 1.4f);
            P(PropKind.CarHusk, 97f, 14f, 180f, 4f, 1.4f);
            // a barrier line closing the courtyard mouth
            P(PropKind.Barrier, 90f, 30f, 0f, 1f, 1f);
            P(PropKind.Barrier, 92f, 30f, 0f, 1f, 1f);
            P(PropKind.Barrier, 94f, 30f, 0f, 1f, 1f);
            P(PropKind.Barrier, 96f, 30f, 0f, 1f, 1f);
            // sandbag stacks at the chokepoint
            P(PropKind.Sandbags, 98f, 30f, 0f, 1.5f, 0.6f);
            P(PropKind.Sandbags, 99f, 31f, 0f, 1.5f, 0.6f);
            // waiting benches and a water tank
            P(PropKind.Bench, 84f, 24f);
            P(PropKind.Bench, 84f, 28f);
            P(PropKind.Bench, 100f, 26f);
            P(PropKind.Bench, 100f, 24f);
            P(PropKind.WaterTank, 106f, 26f, 0f, 1.6f, 1.6f);
            // shaded triage alcove
            P(PropKind.Awning, 88f, 16f, 0f, 2f, 2.2f);
            P(PropKind.Awning, 92f, 16f, 0f, 2f, 2.2f);
            // trash and lamps
            P(PropKind.TrashPile, 86f, 38f, 0f, 1f, 1f);
            P(PropKind.TrashPile, 104f, 34f, 0f, 1f, 1f);
            P(PropKind.TrashPile, 98f, 14f, 0f, 1f, 1f);
            // Lamps at x 94 and 98 stand on the wall line z 16. The IsBlocked test can reject them
            // in Collect once the shell boxes are added. CollectLamps has no such test.
            P(PropKind.LampPost, 94f, 16f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, 98f, 16f, 0f, 0.3f, 3.2f);
        }

        // ── x 42..74, z -40..-14 — Smokehouses (service industry).
        private static void Smokehouses()
        {
            // Smokehouses lie entirely at negative z. All of the district's props are also within
            // that range.
            B(BuildingArchetype.Shack, 46, -34, 7, 6, 1, 3, false, 3, QuarterType.Industrial);
            B(BuildingArchetype.Shack, 58, -34, 7, 6, 1, 3, false, 3, QuarterType.Industrial);
            B(BuildingArchetype.Warehouse, 52, -24, 12, 8, 1, 2, false, 1, QuarterType.Industrial);
            B(BuildingArchetype.Ruin, 68, -30, 7, 6, 1, 0, true, 1, QuarterType.Wasteland);
            // barrel-and-wood cluster outside the smoke sheds
            P(PropKind.Barrel, 44f, -26f);
            P(PropKind.Barrel, 44f, -22f);
            P(PropKind.Barrel, 50f, -20f);
            P(PropKind.Barrel, 56f, -20f);
            P(PropKind.Barrel, 62f, -22f);
            P(PropKind.Barrel, 62f, -26f);
            P(PropKind.Barrel, 48f, -30f);
            P(PropKind.Barrel, 60f, -30f);
            // Five wood piles from x 46 to 62 step by 4 along z -38, and a sixth sits at x 66, z
            // -36.
            P(PropKind.WoodPile, 46f, -38f);
            P(PropKind.WoodPile, 50f, -38f);
            P(PropKind.WoodPile, 54f, -38f);
            P(PropKind.WoodPile, 58f, -38f);
            P(PropKind.WoodPile, 62f, -38f);
            P(PropKind.WoodPile, 66f, -36f);
            // trash and junk piles between the sheds
            P(PropKind.TrashPile, 42f, -32f);
            P(PropKind.TrashPile, 56f, -40f);
            P(PropKind.TrashPile, 64f, -40f);
            P(PropKind.TrashPile, 70f, -26f);
            P(PropKind.TrashPile, 44f, -18f);
            // a water tank beside the sheds
            P(PropKind.WaterTank, 66f, -22f, 0f, 1.6f, 1.6f);
            // ruined house debris and a crater around the ruin
            P(PropKind.Debris, 68f, -34f);
            P(PropKind.Debris, 70f, -32f);
            P(PropKind.Debris, 66f, -34f);
            P(PropKind.Debris, 72f, -28f);
            // The crater is low, 0.2 high, but IsBlocked uses the same 0.45 test for every prop
            // kind.
            P(PropKind.Crater, 74f, -36f, 0f, 2f, 0.2f);
            P(PropKind.LampPost, 54f, -18f, 0f, 0.3f, 3.2f);
            P(PropKind.Signpost, 54f, -14f, 0f, 1f, 2.2f);
        }

        // ── x 104..158, z 100..140 — Lower Warehouses (industrial spawn).
        private static void LowerWarehouses()
        {
            // the real lower warehouses that already exist are protected —
            // only their surroundings here
            P(PropKind.Container, 110f, 110f, 0f, 6f, 2.6f);
            // This district adds props only and no buildings. These props can still be dropped by
            // IsBlocked when they overlap boxes the chunk already holds.
            P(PropKind.Container, 115f, 110f, 0f, 6f, 2.6f);
            P(PropKind.Container, 120f, 140f, 90f, 6f, 2.6f);
            P(PropKind.Container, 150f, 140f, 0f, 6f, 2.6f);
            P(PropKind.TireStack, 112f, 100f, 0f, 1f, 0.8f);
            P(PropKind.TireStack, 152f, 118f, 0f, 1f, 0.8f);
            P(PropKind.TireStack, 150f, 132f, 0f, 1f, 0.8f);
            P(PropKind.TrashPile, 108f, 120f);
            P(PropKind.TrashPile, 112f, 140f);
            P(PropKind.TrashPile, 152f, 140f);
            P(PropKind.TrashPile, 155f, 120f);
            P(PropKind.TrashPile, 156f, 108f);
            P(PropKind.CarHusk, 106f, 130f, 0f, 4f, 1.4f);
            P(PropKind.CarHusk, 158f, 126f, 180f, 4f, 1.4f);
            // Lamps at the district's corners are the only props here that CollectLamps returns.
            P(PropKind.LampPost, 112f, 108f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, 154f, 136f, 0f, 0.3f, 3.2f);
        }

        // ── x -120..40, z -30..-12 — Port Quay waterfront clutter.
        private static void PortQuay()
        {
            // Four lamps spaced 40 units apart along z -30. Both lamp paths drop any that
            // StartRegion reports as water.
            P(PropKind.LampPost, -100f, -30f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, -60f, -30f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, -20f, -30f, 0f, 0.3f, 3.2f);
            P(PropKind.LampPost, 20f, -30f, 0f, 0.3f, 3.2f);
            P(PropKind.Barrel, -110f, -22f);
            P(PropKind.Barrel, -90f, -18f);
            P(PropKind.Barrel, -50f, -22f);
            P(PropKind.Barrel, -30f, -20f);
            P(PropKind.Barrel, 0f, -22f);
            P(PropKind.Barrel, 30f, -20f);
            P(PropKind.TrashPile, -120f, -14f);
            P(PropKind.TrashPile, -80f, -12f);
            P(PropKind.TrashPile, -40f, -14f);
            P(PropKind.TrashPile, 0f, -14f);
            P(PropKind.TrashPile, 20f, -12f);
            P(PropKind.TrashPile, 40f, -14f);
            // The two husks face opposite ways through the 180 yaw, matching the pair in
            // HospitalLane.
            P(PropKind.CarHusk, -70f, -18f, 0f, 4f, 1.4f);
            P(PropKind.CarHusk, 10f, -18f, 180f, 4f, 1.4f);
        }

        // ── x -95..-30, z -45..-5 — Old Docks (port).
        private static void OldDocks()
        {
            // The containers at z -45 use the same size and height as those in LowerWarehouses,
            // and the second one is turned 90 degrees.
            P(PropKind.Container, -40f, -45f, 0f, 6f, 2.6f);
            P(PropKind.Container, -80f, -45f, 90f, 6f, 2.6f);
            P(PropKind.Debris, -40f, -40f);
            P(PropKind.Debris, -80f, -40f);
            P(PropKind.Debris, -30f, -10f);
            P(PropKind.Debris, -90f, -10f);
            P(PropKind.TrashPile, -95f, -5f);
            P(PropKind.TrashPile, -40f, -45f);
            P(PropKind.TrashPile, -85f, -45f);
            // This district has a single lamp post, placed between the two containers at x -60.
            P(PropKind.LampPost, -60f, -45f, 0f, 0.3f, 3.2f);
        }
    }
}
