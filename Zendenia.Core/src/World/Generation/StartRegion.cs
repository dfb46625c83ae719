/*
 * Describes the start region's geography as pure functions of X and Z: a sine shoreline roughened
 * by fixed-seed noise, tests for water, quay, piers and pavement, rectangular reserved zones, and
 * a builder for water collision boxes. Spawn and checkpoint points come from probe points snapped
 * to the nearest RoadNetwork centerline. Those and the camp anchors are memoized per seed in
 * static dictionaries, which Reset empties. The noise seed is a constant rather than the world
 * seed, so TideShoreZ gives the same shoreline for every world and every caller.
 */
namespace Zendenia.Core.World.Generation;

using System.Collections.Generic;
using Zendenia.Core.Math;

/// <summary>
///   Start region: an east-west river with a tide-jittered shoreline, the
///   old docks with wooden piers, the spawn and checkpoint points and the
///   faction camp anchors.
///   "Старые Доки" (old docks): a row of wooden piers along the river.
/// </summary>
public static class StartRegion {
   #region Constants
   public const byte WaterGround = 6;
   public const byte PavementGround = 7;
   public const float ShoreBaseZ = -48f;
   public const float WaterMinX = -215f;
   public const float WaterMaxX = 195f;
   public const float WaterMinZ = -152f;
   public const float CampRadius = 20f;
   public const float QuayOffset = 0f;
   public const float QuayWidth = 2f;
   public const float PierLength = 26f;
   public const float PierHalfWidth = 4f;
   public const string OrderLocationName = "Старые Доки";
   public const string BanditLocationName = "КПП «Шлагбаумы»";
   public const string CheckpointName = "Шлагбаумы";
   #endregion

   #region Fields
   /// <summary>
   /// AddWaterCollision reads GroundCells as a 32×32 row-major grid indexed z * 32 + x.
   /// </summary>
   const int ChunkSize = 32;

   public static readonly Vec3 RiverAxis = new Vec3(1f, 0f, 0f);

   /// <summary>
   /// Pier centre X values; IsPierCell accepts |x - centre| &lt;= 4, so each pier is 8 units wide.
   /// </summary>
   public static readonly float[] PierX = new float[] { -104.0f, -52.0f, 4.0f };

   /// <summary>
   /// The probe is snapped to a road, and it is also the fallback position when no centerline is
   /// found.
   /// </summary>
   static readonly Vec3 SpawnProbe = new Vec3(2f, 0f, 12f);

   static readonly Vec3 CheckpointProbe = new Vec3(12f, 0f, 148f);

   static readonly Dictionary<long, Vec3> SpawnCache = new Dictionary<long, Vec3>(4);

   static readonly Dictionary<long, Vec3> CheckpointCache =
      new Dictionary<long, Vec3>(4);

   static readonly Dictionary<long, Vec3> OrderCampCache =
      new Dictionary<long, Vec3>(4);

   static readonly Dictionary<long, Vec3> BanditCampCache =
      new Dictionary<long, Vec3>(4);
   #endregion

   #region Methods
   public static void Reset() {
      SpawnCache.Clear();
      CheckpointCache.Clear();
      OrderCampCache.Clear();
      BanditCampCache.Clear();
   }

   /// <summary>
   ///   Base shore Z at a given X (before tide jitter). The river flows
   ///   east-west.
   /// </summary>
   public static float ShoreZ(float x) {
      // With amplitude 4, the base shore stays between -52 and -44; at x = 0 it is exactly -48,
      // and the wave repeats about every 209 units (2π / 0.03).
      return ShoreBaseZ + 4f * (float)System.Math.Sin((double)(x * 0.03f));
   }

   /// <summary>
   ///   Tide-jittered shoreline edge at X. Deterministic, so every caller
   ///   agrees on where the water's edge is.
   /// </summary>
   public static float TideShoreZ(float x) {
      // The noise is centred on 0.5 and scaled by 1.6, so a noise value of 0.5 adds nothing and
      // 1.0 would add 0.8.
      float t = (TerrainNoise.Noise(7717L, x * 0.05f, 0f) - 0.5f) * 1.6f;
      return ShoreZ(x) + t;
   }

   /// <summary>
   ///   True for open river water below the tide shoreline, within the
   ///   river's X span.
   /// </summary>
   public static bool IsWater(float x, float z) {
      if (x < WaterMinX || x > WaterMaxX) {
         return false;
      }
      if (z < WaterMinZ) {
         return false;
      }
      // Water reaches 0.35 past the tide line, so that strip also falls inside IsQuay's band.
      return z < TideShoreZ(x) + 0.35f;
   }

   public static bool IsQuay(float x, float z) {
      if (x < WaterMinX || x > WaterMaxX) {
         return false;
      }
      float s = TideShoreZ(x);
      // The quay band runs from 0.4 seaward of the tide line to QuayWidth (2) landward; unlike
      // IsWater, it has no lower Z limit.
      return z >= s - 0.4f && z <= s + QuayWidth;
   }

   /// <summary>
   ///   True for the wooden pier decks reaching from the shore out over the
   ///   water.
   /// </summary>
   public static bool IsPierCell(float x, float z) {
      float zz = TideShoreZ(x);
      // The deck runs from 25.5 units seaward of the tide line (PierLength minus 0.5) to 0.6
      // landward. No X span is checked beyond the pier centres.
      if (z < zz - PierLength + 0.5f || z > zz + 0.6f) {
         return false;
      }
      for (int i = 0; i < PierX.Length; i++) {
         if (System.Math.Abs(x - PierX[i]) <= PierHalfWidth) {
            return true;
         }
      }
      return false;
   }

   public static bool IsPortPavement(float x, float z) {
      if (IsWater(x, z)) {
         return false;
      }
      // Pavement is land from the tide line up to z = 18; IsWater already removes the first 0.35
      // units above the shore.
      if (x < -135f || x > 58f) {
         return false;
      }
      if (z < TideShoreZ(x) || z > 18f) {
         return false;
      }
      return true;
   }

   public static bool IsReserved(float x, float z) {
      // Every bound is inclusive. The last rectangle is the fence box grown by 4 on the west and
      // east sides.
      if (x >= -225f && x <= 205f && z >= -135f && z <= -38f) {
         return true;
      }
      // Old docks
      if (x >= -150f && x <= 78f && z >= -58f && z <= 42f) {
         return true;
      }
      // Spawn block
      if (x >= -8f && x <= 82f && z >= -12f && z <= 72f) {
         return true;
      }
      if (x >= 0f && x <= 82f && z >= 30f && z <= 108f) {
         return true;
      }
      // Fenced start region
      if (x >= -142f && x <= 164f && z >= -58f && z <= 162f) {
         return true;
      }
      return false;
   }

   /// <summary>
   ///   True if a footprint of <paramref name="radius"/> would overlap the
   ///   start reservation or the water.
   /// </summary>
   public static bool OverlapsReserved(float x, float z, float radius) {
      // Tests the centre and the four points at distance radius along the axes; water is tested
      // only at the centre.
      return IsReserved(x, z)
             || IsWater(x, z)
             || IsReserved(x - radius, z)
             || IsReserved(x + radius, z)
             || IsReserved(x, z - radius)
             || IsReserved(x, z + radius);
   }

   /// <summary>True when the point is inside the old docks area.</summary>
   public static bool IsInsideOldDocks(float x, float z) {
      if (x < -140f || x > 62f) {
         return false;
      }
      // Uses the base ShoreZ, not TideShoreZ, so this southern edge can differ from the pavement
      // edge by the tide jitter.
      float shore = ShoreZ(x);
      return z >= shore && z <= 22f;
   }

   public static void AddWaterCollision(ChunkLayout chunk,
                                        List<Aabb> boxes) {
      if (chunk == null || boxes == null) {
         return;
      }
      // Each row is scanned once. Consecutive water cells merge into one box that is 1 cell deep
      // and 1.4 high, and a run that reaches the row end is closed at s. For example, water in
      // cells 3 to 6 gives a box from ox + 3 to ox + 7.
      int s = ChunkSize;
      float ox = chunk.WorldMinX;
      float oz = chunk.WorldMinZ;
      for (int z = 0; z < s; z++) {
         int runStartX = -1;
         for (int x = 0; x < s; x++) {
            bool water = chunk.GroundCells[z * s + x] == WaterGround;
            if (water && runStartX < 0) {
               runStartX = x;
            } else if (!water && runStartX >= 0) {
               boxes.Add(new Aabb(new Vec3(ox + runStartX, 0f, oz + z),
                                  new Vec3(ox + x, 1.4f, oz + z + 1f)));
               runStartX = -1;
            }
         }
         if (runStartX >= 0) {
            boxes.Add(new Aabb(new Vec3(ox + runStartX, 0f, oz + z),
                               new Vec3(ox + s, 1.4f, oz + z + 1f)));
         }
      }
   }

   /// <summary>
   /// The first call per seed snaps the probe to a road. A result within 0.1 of the origin is
   /// treated as no road and replaced by the probe, Y is zeroed, and the point is cached.
   /// </summary>
   public static Vec3 SpawnPoint(long seed) {
      Vec3 cached;
      if (SpawnCache.TryGetValue(seed, out cached)) {
         return cached;
      }

      Vec3 a = RoadNetwork.NearestCenterline(seed, SpawnProbe.X, SpawnProbe.Z, out _);
      if (a.LengthSquared < 0.01f) {
         a = SpawnProbe;
      }
      a.Y = 0f;
      SpawnCache[seed] = a;
      return a;
   }

   public static Vec3 MooringPoint(long seed) {
      // Ignores the seed. It lies 7.5 west of the middle pier and 13 seaward of the base shore
      // there: x = -59.5, and z ≈ -52.0 - 13 ≈ -65.0.
      float x = PierX[1] - 7.5f;
      float z = ShoreZ(PierX[1]) - 13f;
      return new Vec3(x, 0f, z);
   }

   public static Vec3 CheckpointCenter(long seed) {
      return CheckpointPoint(seed);
   }

   public static Vec3 OrderLeaderSpot(long seed) {
      Vec3 c = OrderCampCenter(seed);
      // With the fixed camp anchor (-60, -6), this gives (-44, -1); the bandit spot below gives
      // (74, 84) from (90, 80).
      return new Vec3(c.X + 16f, 0f, c.Z + 5f);
   }

   public static Vec3 BanditLeaderSpot(long seed) {
      Vec3 c = BanditCampCenter(seed);
      return new Vec3(c.X - 16f, 0f, c.Z + 4f);
   }

   public static Vec3 CheckpointPoint(long seed) {
      Vec3 cached;
      if (CheckpointCache.TryGetValue(seed, out cached)) {
         return cached;
      }

      Vec3 a = RoadNetwork.NearestCenterline(seed,
                                             CheckpointProbe.X,
                                             CheckpointProbe.Z,
                                             out _);
      if (a.LengthSquared < 0.01f) {
         a = CheckpointProbe;
      }
      a.Y = 0f;
      CheckpointCache[seed] = a;
      return a;
   }

   /// <summary>
   /// The anchor is fixed and does not depend on the seed; the cache only stores it.
   /// </summary>
   public static Vec3 OrderCampCenter(long seed) {
      Vec3 cached;
      if (OrderCampCache.TryGetValue(seed, out cached)) {
         return cached;
      }

      var anchor = new Vec3(-60f, 0f, -6f);
      OrderCampCache[seed] = anchor;
      return anchor;
   }

   public static Vec3 BanditCampCenter(long seed) {
      Vec3 cached;
      if (BanditCampCache.TryGetValue(seed, out cached)) {
         return cached;
      }

      var anchor = new Vec3(90f, 0f, 80f);
      BanditCampCache[seed] = anchor;
      return anchor;
   }

   public static bool IsBeyondShlagbaumy(Vec3 banditCenter, Vec3 checkpoint) {
      if (banditCenter.Z < checkpoint.Z + 12f) {
         return false;
      }
      // The camp must be at least 12 north of the checkpoint and within 110 units of it, since
      // 12100 = 110².
      return (banditCenter - checkpoint).LengthSquared <= 12100f;
   }

   /// <summary>
   /// Returns the base point if it is valid. Otherwise it searches a 13×13 grid in steps of 4
   /// within ±24 and picks the valid point nearest the base by squared offset. Ties keep the first
   /// found, in dz-then-dx order. If no point is valid, the base is returned unchanged.
   /// </summary>
   static Vec3 FindCampCenter(long seed, float baseX, float baseZ) {
      if (IsValidAnchor(seed, baseX, baseZ)) {
         return new Vec3(baseX, 0f, baseZ);
      }

      var best = new Vec3(baseX, 0f, baseZ);
      float bestScore = float.MaxValue;
      for (int dz = -24; dz <= 24; dz += 4) {
         for (int dx = -24; dx <= 24; dx += 4) {
            float ax = baseX + dx;
            float az = baseZ + dz;
            if (!IsValidAnchor(seed, ax, az)) {
               continue;
            }

            float score = dx * dx + dz * dz;
            if (score < bestScore) {
               bestScore = score;
               best = new Vec3(ax, 0f, az);
            }
         }
      }

      return best;
   }

   /// <summary>
   /// A valid anchor is not water, and its camp circle's southern edge (z - 20) lies at least 2
   /// above the tide shore. It must also be inside a reserved zone and more than 9 from any road.
   /// The four points 9 away along the axes must each be more than 5.4 from a road.
   /// </summary>
   static bool IsValidAnchor(long seed, float x, float z) {
      if (IsWater(x, z)) {
         return false;
      }
      if (z - CampRadius < TideShoreZ(x) + 2f) {
         return false;
      }
      if (!IsReserved(x, z)) {
         return false;
      }
      const float avoid = 9f;
      RoadKind kind;
      if (RoadNetwork.DistanceToRoad(seed, x, z, out kind) <= avoid) {
         return false;
      }
      if (RoadNetwork.DistanceToRoad(seed, x - avoid, z, out kind) <= avoid * 0.6f) {
         return false;
      }
      if (RoadNetwork.DistanceToRoad(seed, x + avoid, z, out kind) <= avoid * 0.6f) {
         return false;
      }
      if (RoadNetwork.DistanceToRoad(seed, x, z - avoid, out kind) <= avoid * 0.6f) {
         return false;
      }
      if (RoadNetwork.DistanceToRoad(seed, x, z + avoid, out kind) <= avoid * 0.6f) {
         return false;
      }
      return true;
   }
   #endregion
}
