/*
 * Builds a fence, two side checkpoints and their gate records around the start region, once per
 * seed, and hands the props out chunk by chunk. The enclosed box runs from the fixed west and east
 * X lines, north from the tide shoreline (moved inland by ShoreInset), up to a line just past the
 * StartRegion checkpoint. EnsureLayout fills the shared static lists and stores the seed it used.
 * Props, Gates and PropCount report empty until a layout exists, and Reset clears everything so
 * the next EnsureLayout rebuilds. Collect calls EnsureLayout itself, so chunk generation needs no
 * separate setup step.
 */
namespace Zendenia.Core.World.Generation;

using System.Collections.Generic;
using Zendenia.Core.Math;

public static class StartFenceGen {
   #region Fields
   public const float WestX = -138f;
   public const float EastX = 160f;
   public const float ShoreInset = 0.45f;
   public const float FenceHeight = 2.6f;
   public const float FenceStep = 2.2f;
   public const float GateHalfWidth = 2.5f;
   public const int WestGateId = 1003;
   public const int EastGateId = 1004;
   public const int WestControlPointId = 2;
   public const int EastControlPointId = 3;
   public const string WestCheckpointName = "Западные ворота";
   public const string EastCheckpointName = "Восточные ворота";
   /// <summary>
   /// layoutSeed and built together decide whether the cached lists already match a requested seed;
   /// built also gates the public accessors.
   /// </summary>
   static long layoutSeed;
   static bool built;
   static readonly List<PropRecord> props = new List<PropRecord>(384);
   static readonly List<GateRecord> gates = new List<GateRecord>(2);
   /// <summary>
   /// Returned by the accessors while no layout is built.
   /// </summary>
   static readonly List<PropRecord> empty = new List<PropRecord>(0);
   static readonly List<GateRecord> emptyGates = new List<GateRecord>(0);

   public static System.Collections.Generic.IReadOnlyList<PropRecord> Props
   {
      get
      {
         if (!built) {
            return empty;
         }
         return props;
      }
   }

   public static System.Collections.Generic.IReadOnlyList<GateRecord> Gates
   {
      get
      {
         if (!built) {
            return emptyGates;
         }
         return gates;
      }
   }

   public static int PropCount
   {
      get
      {
         if (!built) {
            return 0;
         }
         return props.Count;
      }
   }

   public static void Reset() {
      props.Clear();
      gates.Clear();
      built = false;
   }

   /// <summary>
   /// The northern fence line sits 3 units north of the checkpoint point; IsInside, Center and the
   /// gate search all bound themselves by it.
   /// </summary>
   public static float NorthZ(long seed) {
      return StartRegion.CheckpointPoint(seed).Z + 3f;
   }

   public static Vec3 WestGateCenter(long seed) {
      // The gate is centred where the road crosses the west fence line, so the gap in the fence
      // lines up with the road.
      var z = FindRoadCrossingZ(seed, WestX);
      return new Vec3(WestX, 0f, z);
    }

    public static Vec3 EastGateCenter(long seed) {
      var z = FindRoadCrossingZ(seed, EastX);
      return new Vec3(EastX, 0f, z);
    }

   public static Vec3 NorthGateCenter(long seed) {
      return StartRegion.CheckpointPoint(seed);
   }

   /// <summary>
   /// Every bound is strict, so a point exactly on a fence line or on the inset shore counts as
   /// outside; for example, x = -138 returns false whatever z is.
   /// </summary>
   public static bool IsInside(float x, float z, long seed) {
      if (x <= WestX || x >= EastX) {
         return false;
      }
      float shore = StartRegion.TideShoreZ(x) + ShoreInset;
      if (z <= shore) {
         return false;
      }
      return z < NorthZ(seed);
   }

   public static bool IsInside(Vec3 point, long seed) {
      return IsInside(point.X, point.Z, seed);
   }

   public static Vec3 Center(long seed) {
      // (-138 + 160) / 2 = 11, so the centre's Z is the midpoint between the inset shore at x = 11
      // and the north line.
      float cx = (WestX + EastX) * 0.5f;
      float shore = StartRegion.TideShoreZ(cx) + ShoreInset;
      float cz = (shore + NorthZ(seed)) * 0.5f;
      return new Vec3(cx, 0f, cz);
   }

   public static void EnsureLayout(long seed) {
      if (built && layoutSeed == seed) {
         return;
      }

      props.Clear();
      gates.Clear();
      layoutSeed = seed;
      // built is set before any panel is added; the lists are rebuilt from scratch on every seed
      // change.
      built = true;

      var spawn = StartRegion.CheckpointPoint(seed);
      float northZ = NorthZ(seed);

      var westGateZ = FindRoadCrossingZ(seed, WestX);
      var eastGateZ = FindRoadCrossingZ(seed, EastX);

      float westShore = StartRegion.TideShoreZ(WestX) + ShoreInset;
      float eastShore = StartRegion.TideShoreZ(EastX) + ShoreInset;

      // Each side run is split around its gate by GateHalfWidth on both sides, leaving a 5-unit
      // gap that the gate boom spans.
      AddFenceRunZ(WestX, westShore, westGateZ - GateHalfWidth);
      AddFenceRunZ(WestX, westGateZ + GateHalfWidth, northZ);

      AddFenceRunZ(EastX, eastShore, eastGateZ - GateHalfWidth);
      AddFenceRunZ(EastX, eastGateZ + GateHalfWidth, northZ);

      float step = FenceStep;
      // The north run stops one FenceStep short of the checkpoint X on each side, leaving a
      // 4.4-unit opening there.
      AddFenceRunX(WestX, spawn.X - step, northZ);
      AddFenceRunX(spawn.X + step, EastX, northZ);

      // Shore panels are centred at each x and made 0.15 longer than the step, so neighbours
      // overlap and follow the curving shoreline without gaps.
      for (float x = -136.9f; x < EastX; x += FenceStep) {
         float shore = StartRegion.TideShoreZ(x) + ShoreInset;
         AddFencePanel(x, shore, 0f, FenceStep + 0.15f);
      }

      AddPerimeterCheckpoint(WestX, westGateZ, 1f, WestGateId, WestControlPointId);
      AddPerimeterCheckpoint(EastX, eastGateZ, -1f, EastGateId, EastControlPointId);
   }

   /// <summary>
   /// Scans Z in 0.25 steps from 2 above the raw tide shore to 2 below the north line and keeps the
   /// first closest sample, since ties do not replace it. It then snaps to the nearest centerline's
   /// Z. A result within 0.1 of the origin is taken as no road, and the scanned Z is kept. If the
   /// range is empty, the midpoint is returned.
   /// </summary>
   public static float FindRoadCrossingZ(long seed, float x) {
      float minZ = StartRegion.TideShoreZ(x) + 2f;
      float maxZ = NorthZ(seed) - 2f;
      float bestZ = (minZ + maxZ) * 0.5f;
      float bestDist = float.MaxValue;
      for (float z = minZ; z <= maxZ; z += 0.25f) {
         RoadKind kind;
         float d = RoadNetwork.DistanceToRoad(seed, x, z, out kind);
         if (d < bestDist) {
            bestDist = d;
            bestZ = z;
         }
      }
      var center = RoadNetwork.NearestCenterline(seed, x, bestZ, out _);
      if (center.LengthSquared < 0.01f) {
         return bestZ;
      }
      return center.Z;
   }
   #endregion

   #region Methods
   /// <summary>
   /// Props sit symmetrically in Z around the gate centre. Booth and bench are moved 3.2 in X
   /// toward the interior by insideSign: +1 for the west gate, -1 for the east. The gate record is
   /// anchored at the southern post with yaw 90, and its BoomLength of 5 equals the 2 ×
   /// GateHalfWidth gap.
   /// </summary>
   static void AddPerimeterCheckpoint(float x,
                                      float z,
                                      float insideSign,
                                      int gateId,
                                      int controlPointId) {
      // Barrier posts on either side of the gate.
      Add(PropKind.BarrierGate, x, z - GateHalfWidth, 0.30f, 1.55f, 0f);
      Add(PropKind.BarrierGate, x, z + GateHalfWidth, 0.30f, 1.55f, 0f);

      // Concrete blocks and sandbags flanking the checkpoint.
      Add(PropKind.ConcreteBlock, x, z - GateHalfWidth - 0.9f, 1.2f, 1.6f, 90f);
      Add(PropKind.ConcreteBlock, x, z + GateHalfWidth + 0.9f, 1.2f, 1.6f, 90f);
      Add(PropKind.Sandbag, x, z - GateHalfWidth - 2.4f, 2.0f, 1.0f, 90f);
      Add(PropKind.Sandbag, x, z + GateHalfWidth + 2.4f, 2.0f, 1.0f, 90f);

      // Small guard hut inside the gate.
      Add(PropKind.Booth,
          x + insideSign * 3.2f,
          z + GateHalfWidth + 1.0f,
          FenceHeight,
          FenceHeight,
          90f);
      Add(PropKind.Bench,
          x + insideSign * 3.2f,
          z + GateHalfWidth + FenceHeight,
          1.7f,
          0.4f,
          0f);

      gates.Add(new GateRecord {
         GateId = gateId,
         Position = new Vec3(x, 0f, z - GateHalfWidth),
         Yaw = 90f,
         OwnerFactionId = 3,
         StartOpen = false,
         BoomLength = 5f,
         CheckpointGate = true,
         ControlPointId = controlPointId
      });
   }

   /// <summary>
   /// Walks from 'from' to 'to' in FenceStep pieces, with a shorter last piece. It stops when under
   /// 0.05 remains, so no sliver panel is made. For example, a 5-unit run gives pieces of 2.2, 2.2
   /// and 0.6. Each panel is 0.12 longer than its piece so that panels overlap, and from &gt;= to
   /// adds nothing.
   /// </summary>
   static void AddFenceRunX(float from, float to, float z) {
      float x = from;
      while (x < to - 0.05f) {
         float seg = System.Math.Min(FenceStep, to - x);
         AddFencePanel(x + seg * 0.5f, z, 0f, seg + 0.12f);
         x += seg;
      }
   }

   /// <summary>
   /// Same walk along Z, with panels turned 90 degrees.
   /// </summary>
   static void AddFenceRunZ(float x, float from, float to) {
      float z = from;
      while (z < to - 0.05f) {
         float seg = System.Math.Min(FenceStep, to - z);
         AddFencePanel(x, z + seg * 0.5f, 90f, seg + 0.12f);
         z += seg;
      }
   }

   static void AddFencePanel(float x, float z, float yaw, float length) {
      Add(PropKind.IronSheet, x, z, length, FenceHeight, yaw);
   }

   /// <summary>
   /// Every prop is placed at Y = 0; height is carried separately.
   /// </summary>
   static void Add(PropKind kind, float x, float z, float size, float height, float yaw = 0f) {
      props.Add(new PropRecord {
         Kind = kind, Position = new Vec3(x, 0f, z), Size = size, Height = height, Yaw = yaw
      });
   }

   /// <summary>
   /// Props within the chunk rectangle grown by 8 go to treeClearanceProps, when it is given, even
   /// if they lie outside this chunk. Their coordinates are cast to int, which truncates toward
   /// zero. Only props inside the half-open [minX, maxX) × [minZ, maxZ) go into the chunk, so
   /// chunks sharing an edge never both take the same prop.
   /// </summary>
   public static void Collect(long seed,
                              ChunkLayout chunk,
                              IntRect chunkRect,
                              float minX,
                              float minZ,
                              float maxX,
                              float maxZ,
                              List<PropRecord> treeClearanceProps) {
      EnsureLayout(seed);

      var band = chunkRect.Expanded(8);
      for (int i = 0; i < props.Count; i++) {
         var p = props[i];
         if (treeClearanceProps != null
             && band.Contains((int)p.Position.X, (int)p.Position.Z)) {
            treeClearanceProps.Add(p);
         }
         if (p.Position.X < minX || p.Position.X >= maxX) {
            continue;
         }
         if (p.Position.Z < minZ || p.Position.Z >= maxZ) {
            continue;
         }
         chunk.Props.Add(p);
      }
   }

   #endregion
}
