/*
 * Checks world generation and collision using core code alone, with no server. A fixed seed must
 * give identical chunk layouts on two runs, and the layouts must hold buildings, props, collision
 * boxes and each owned building's loot points. The start village must lie on settlement ground,
 * and the collision grid's raycast must return the nearest box. Snapshot clears the generator's
 * cache first, so comparing two snapshots compares fresh generations.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;

namespace Zendenia.Tests.Core
{
    public class WorldGenerationTests
    {
        /// <summary>
        /// Every generator call in this class uses this seed.
        /// </summary>
        const long Seed = 20261116L;

        static string Snapshot(int radius)
        {
            // Clearing the cache makes each snapshot regenerate its chunks instead of reusing
            // earlier ones.
            CityGenerator.ClearCache();
            var chunks = new List<ChunkLayout>();
            for (int x = -radius; x <= radius; x++)
                for (int z = -radius; z <= radius; z++)
                    chunks.Add(CityGenerator.GenerateChunk(Seed, x, z));
            // The whole list is serialised to one string, so any differing field in any chunk
            // makes the two snapshots unequal.
            return JsonConvert.SerializeObject(chunks);
        }

        [Fact]
        public void ChunksAreTheSameForASeedAndHoldWhatTheGeneratorsPlace()
        {
            // Radius 3 covers 7 × 7 = 49 chunks.
            string first = Snapshot(3);
            Assert.Equal(first, Snapshot(3));

            int buildings = 0, props = 0, boxes = 0;
            for (int x = -3; x <= 3; x++)
                for (int z = -3; z <= 3; z++)
                {
                    ChunkLayout c = CityGenerator.GenerateChunk(Seed, x, z);
                    buildings += c.Buildings.Count;
                    props += c.Props.Count;
                    boxes += c.CollisionBoxes.Count;
                    foreach (PropRecord p in c.Props)
                        Assert.True(p.Position.X >= c.WorldMinX - 32 && p.Position.X <= c.WorldMinX + 64, "prop far outside its chunk");
                }
            Assert.True(buildings > 0 && props > 0 && boxes > 0, $"b{buildings} p{props} c{boxes}");

            // Every building's loot points are in the loot of the chunk that owns it, once: the start
            // village's and the districts' as well as the settlements'.
            int points = 0;
            for (int x = -3; x <= 3; x++)
                for (int z = -3; z <= 3; z++)
                {
                    ChunkLayout c = CityGenerator.GenerateChunk(Seed, x, z);
                    foreach (BuildingRecord b in c.OwnedBuildings)
                        foreach (LootPoint l in b.LootPoints)
                        {
                            // Exactly one equal point must be in the chunk's list: a missing copy
                            // or a duplicate both fail.
                            Assert.Single(c.LootPoints.FindAll(p => p.Equals(l)));
                            points++;
                        }
                }
            Assert.True(points > 0, "no building with loot points");

            // Off the roads, forest ground takes neither road code (4, 5).
            ChunkLayout forest = CityGenerator.GenerateChunk(Seed, -12, -12);
            // Chunk -12, -12 is expected to be forest, otherwise the road-code check below would
            // test nothing.
            Assert.Equal(BiomeKind.Forest, forest.Biome);
            for (int i = 0; i < forest.GroundCells.Length; i++)
                Assert.True(forest.RoadCells[i] != 0 || (forest.GroundCells[i] != 4 && forest.GroundCells[i] != 5), $"cell {i}");
        }

        [Fact]
        public void StartVillageStandsOnSettlementGround()
        {
            // Reset clears the generator's static state so the village centre is computed for this
            // test.
            StartVillageGen.Reset();
            Vec3 v = StartVillageGen.VillageCenter;
            Assert.True(StartVillageGen.IsSettlementGround(v.X, v.Z));
            // A point 500 m off on both axes is not settlement ground.
            Assert.False(StartVillageGen.IsSettlementGround(v.X + 500f, v.Z + 500f));
        }

        [Fact]
        public void CollisionRaycastHitsTheNearestWallThroughGameWorld()
        {
            WorldCollision collision = new WorldCollision();
            // The farther box is added first, so the hit cannot depend on insertion order.
            collision.SetChunk(WorldCollision.Key(0, 0), new List<Aabb>
            {
                new Aabb(new Vec3(10f, 0f, -2f), new Vec3(11f, 3f, 2f)),
                new Aabb(new Vec3(5f, 0f, -2f), new Vec3(6f, 3f, 2f)),
            });
            // The grid is rebuilt before querying so it holds the boxes just set.
            collision.RebuildIfDirty();

            Assert.True(collision.Grid.Raycast(new Vec3(0f, 1f, 0f), new Vec3(1f, 0f, 0f), 50f, out RaycastHit hit));
            // A ray from x = 0 along +x meets the near face of the box at x = 5; its normal points
            // back along -x.
            Assert.Equal(5f, hit.Distance, 3);
            Assert.Equal(-1f, hit.Normal.X, 3);
            Assert.False(collision.Grid.Raycast(new Vec3(0f, 1f, 0f), new Vec3(-1f, 0f, 0f), 50f, out _));
            // A 4 m range stops short of the wall at 5 m.
            Assert.False(collision.Grid.Raycast(new Vec3(0f, 1f, 0f), new Vec3(1f, 0f, 0f), 4f, out _));

            // x = 5.5 lies inside the nearer box, while x = 3 is in open space.
            Assert.True(collision.IsBlocked(new Vec3(5.5f, 0f, 0f)));
            Assert.False(collision.IsBlocked(new Vec3(3f, 0f, 0f)));
        }
    }
}
