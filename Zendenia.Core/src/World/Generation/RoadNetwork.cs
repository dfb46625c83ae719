using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
	/// <summary>
	/// One road between two grid nodes: a nine-point polyline plus an axis-aligned box padded by
	/// HalfWidth + 2 for quick rejection.
	/// </summary>
	public sealed class RoadEdge
	{
		public RoadKind Kind;

		public float HalfWidth;

		public Vec3[] Points;

		public float MinX;

		public float MaxX;

		public float MinZ;

		public float MaxZ;
	}

	public static class RoadNetwork
	{
		public const int NodeSpacing = 128;

		public const float TrunkHalfWidth = 3.6f;

		public const float DirtHalfWidth = 2.3f;

		private const int PointsPerEdge = 9;

		private const int EdgeCacheLimit = 384;

		/// <summary>
		/// Generated edges are keyed by EdgeKey, and EdgeOrder records insertion order for
		/// eviction.
		/// </summary>
		private static readonly Dictionary<long, RoadEdge> EdgeCache = new Dictionary<long, RoadEdge>(512);

		private static readonly Queue<long> EdgeOrder = new Queue<long>(512);

		/// <summary>
		/// Each thread gets its own segment buffer.
		/// </summary>
		[ThreadStatic]
		private static List<RoadSegment> scratchSegments;

		public static void ClearCache()
		{
			EdgeCache.Clear();
			while (EdgeOrder.Count > 0)
			{
				EdgeOrder.Dequeue();
			}
		}

		/// <summary>
		/// Node (i, j) sits on a 128-unit grid, jittered per axis by (Value - 0.5) * 54. A Value of
		/// 0.75 moves it 13.5.
		/// </summary>
		public static Vec3 NodePosition(long seed, int i, int j)
		{
			float num = (TerrainNoise.Value(seed + 11, i * 7 + 1, j * 13 + 3) - 0.5f) * 54f;
			float z = (TerrainNoise.Value(seed + 29, i * 11 + 5, j * 17 + 7) - 0.5f) * 54f;
			return new Vec3((float)(i * 128) + num, 0f, (float)(j * 128) + z);
		}

		public static bool EdgeExists(long seed, int i, int j, bool horizontal)
		{
			// The low 10 bits span 0..1023, so an edge exists when they fall below 830, about 81%
			// of the time. Horizontal and vertical use swapped multipliers so their draws differ.
			return (TerrainNoise.Hash(seed + 5555, horizontal ? (i * 977 + 31) : (i * 613 + 71), horizontal ? (j * 613 + 17) : (j * 977 + 53)) & 0x3FF) < 830;
		}

		public static RoadKind KindOf(long seed, int i, int j, bool horizontal)
		{
			// Horizontal edges on even rows and vertical edges on every third column are trunks.
			// Others become trunks when the hash falls below 7 of 100. That roll ignores
			// direction, so both edges leaving a node share it.
			bool flag = ((!horizontal) ? (TerrainNoise.Mod(i, 3) == 0) : (TerrainNoise.Mod(j, 2) == 0));
			if (!flag && TerrainNoise.Hash(seed + 9091, i * 37 + 5, j * 41 + 9) % 100 < 7)
			{
				flag = true;
			}
			return flag ? RoadKind.Trunk : RoadKind.Dirt;
		}

		private static long EdgeKey(long seed, int i, int j, bool horizontal)
		{
			unchecked
			{
				// Multiplications wrap instead of throwing. The direction flag gives the two edges
				// leaving one node different keys.
				return seed * 1099511628211L ^ (long)i * 2654435761L ^ (long)j * 2246822507L ^ ((!horizontal) ? 374761393L : 668265263L);
			}
		}

		/// <summary>
		/// Builds the edge from node (i, j) to (i+1, j) when horizontal, else to (i, j+1). Cached
		/// objects are shared by every caller, so they must not be modified.
		/// </summary>
		public static RoadEdge GetEdge(long seed, int i, int j, bool horizontal)
		{
			long key = EdgeKey(seed, i, j, horizontal);
			if (EdgeCache.TryGetValue(key, out var value))
			{
				return value;
			}
			Vec3 vec = NodePosition(seed, i, j);
			Vec3 b = (horizontal ? NodePosition(seed, i + 1, j) : NodePosition(seed, i, j + 1));
			RoadKind roadKind = KindOf(seed, i, j, horizontal);
			float num = b.X - vec.X;
			float num2 = b.Z - vec.Z;
			float num3 = (float)System.Math.Sqrt(num * num + num2 * num2);
			// Coincident nodes would divide by zero below; this floor keeps the normal finite.
			if (num3 < 1E-3f)
			{
				num3 = 1E-3f;
			}
			// (num4, num5) is the unit normal: the chord direction turned a quarter turn.
			float num4 = (0f - num2) / num3;
			float num5 = num / num3;
			// Sideways amplitude is 5.5 for trunks and 9.5 for dirt, scaled by 0.45 + Value, so
			// dirt roads wind more.
			float num6 = ((roadKind == RoadKind.Trunk) ? 5.5f : 9.5f) * (0.45f + TerrainNoise.Value(seed + 3, i * 5 + 2, j * 3 + 8));
			float num7 = 0.55f + TerrainNoise.Value(seed + 17, i * 13 + 3, j * 17 + 5) * 1.15f;
			float num8 = TerrainNoise.Value(seed + 23, i * 29 + 1, j * 31 + 2);
			Vec3[] array = new Vec3[9];
			for (int k = 0; k < 9; k++)
			{
				float num9 = (float)k / 8f;
				// At k = 0 and 8 this envelope is SinTurns(0) and SinTurns(0.5). Both must be zero
				// for the ends to land on the nodes shared with neighbouring edges.
				float turns = TerrainNoise.SinTurns(num9 * 0.5f);
				float turns2 = TerrainNoise.SinTurns(num9 * num7 + num8);
				float num10 = (TerrainNoise.Noise(seed + 4441, num9 * 3.5f, (float)i * 0.37f + (float)j * 0.91f) - 0.5f) * 0.7f;
				float num11 = num6 * (turns2 + num10) * turns;
				array[k] = new Vec3(vec.X + num * num9 + num4 * num11, 0f, vec.Z + num2 * num9 + num5 * num11);
			}
			RoadEdge roadEdge = new RoadEdge
			{
				Kind = roadKind,
				HalfWidth = ((roadKind == RoadKind.Trunk) ? 3.6f : 2.3f),
				Points = array
			};
			roadEdge.MinX = float.MaxValue;
			roadEdge.MinZ = float.MaxValue;
			roadEdge.MaxX = float.MinValue;
			roadEdge.MaxZ = float.MinValue;
			for (int l = 0; l < array.Length; l++)
			{
				if (array[l].X < roadEdge.MinX)
				{
					roadEdge.MinX = array[l].X;
				}
				if (array[l].X > roadEdge.MaxX)
				{
					roadEdge.MaxX = array[l].X;
				}
				if (array[l].Z < roadEdge.MinZ)
				{
					roadEdge.MinZ = array[l].Z;
				}
				if (array[l].Z > roadEdge.MaxZ)
				{
					roadEdge.MaxZ = array[l].Z;
				}
			}
			// Padding by the half width plus 2 makes the box cover the whole road surface, not
			// just the centerline.
			roadEdge.MinX -= roadEdge.HalfWidth + 2f;
			roadEdge.MinZ -= roadEdge.HalfWidth + 2f;
			roadEdge.MaxX += roadEdge.HalfWidth + 2f;
			roadEdge.MaxZ += roadEdge.HalfWidth + 2f;
			// Evicts only the oldest insertion, and cache hits do not refresh order. An evicted
			// edge is rebuilt identically from the seed on its next request.
			if (EdgeCache.Count >= 384 && EdgeOrder.Count > 0)
			{
				long key2 = EdgeOrder.Dequeue();
				EdgeCache.Remove(key2);
			}
			EdgeCache[key] = roadEdge;
			EdgeOrder.Enqueue(key);
			return roadEdge;
		}

		public static void CollectSegments(long seed, float minX, float minZ, float maxX, float maxZ, List<RoadSegment> output)
		{
			// Adds one extra cell per side because jitter and winding let edges from nodes outside
			// the window reach into it. The bounding box then drops edges that don't.
			int num = TerrainNoise.Floor(minX / 128f) - 1;
			int num2 = TerrainNoise.Floor(maxX / 128f) + 1;
			int num3 = TerrainNoise.Floor(minZ / 128f) - 1;
			int num4 = TerrainNoise.Floor(maxZ / 128f) + 1;
			for (int i = num; i <= num2; i++)
			{
				for (int j = num3; j <= num4; j++)
				{
					AppendEdge(seed, i, j, horizontal: true, minX, minZ, maxX, maxZ, output);
					AppendEdge(seed, i, j, horizontal: false, minX, minZ, maxX, maxZ, output);
				}
			}
		}

		private static void AppendEdge(long seed, int i, int j, bool horizontal, float minX, float minZ, float maxX, float maxZ, List<RoadSegment> output)
		{
			if (!EdgeExists(seed, i, j, horizontal))
			{
				return;
			}
			RoadEdge edge = GetEdge(seed, i, j, horizontal);
			if (edge.MaxX < minX || edge.MinX > maxX || edge.MaxZ < minZ || edge.MinZ > maxZ)
			{
				return;
			}
			Vec3[] points = edge.Points;
			for (int k = 0; k < points.Length - 1; k++)
			{
				output.Add(new RoadSegment
				{
					X0 = points[k].X,
					Z0 = points[k].Z,
					X1 = points[k + 1].X,
					Z1 = points[k + 1].Z,
					Kind = edge.Kind,
					HalfWidth = edge.HalfWidth
				});
			}
		}

		/// <summary>
		/// Returns the same cleared list on each call from a thread, so one query's result is
		/// overwritten by the next.
		/// </summary>
		private static List<RoadSegment> Scratch()
		{
			if (scratchSegments == null)
			{
				scratchSegments = new List<RoadSegment>(64);
			}
			scratchSegments.Clear();
			return scratchSegments;
		}

		/// <summary>
		/// Signed distance to the nearest road surface: negative inside, 0 at its edge. Only edges
		/// near a 180-unit square around the point are seen. With none, returns float.MaxValue and
		/// RoadKind.None.
		/// </summary>
		public static float DistanceToRoad(long seed, float x, float z, out RoadKind kind)
		{
			List<RoadSegment> list = Scratch();
			CollectSegments(seed, x - 90f, z - 90f, x + 90f, z + 90f, list);
			float num = float.MaxValue;
			kind = RoadKind.None;
			for (int i = 0; i < list.Count; i++)
			{
				RoadSegment roadSegment = list[i];
				float num2 = PointSegmentDistance(x, z, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1) - roadSegment.HalfWidth;
				if (num2 < num)
				{
					num = num2;
					kind = roadSegment.Kind;
				}
			}
			return num;
		}

		public static bool IsRoad(long seed, float x, float z)
		{
			RoadKind kind;
			return DistanceToRoad(seed, x, z, out kind) <= 0f;
		}

		public static Vec3 DirectionNear(long seed, float x, float z, out RoadKind kind)
		{
			List<RoadSegment> list = Scratch();
			CollectSegments(seed, x - 90f, z - 90f, x + 90f, z + 90f, list);
			float num = float.MaxValue;
			kind = RoadKind.None;
			Vec3 result = new Vec3(1f, 0f, 0f);
			for (int i = 0; i < list.Count; i++)
			{
				RoadSegment roadSegment = list[i];
				// Uses centerline distance without HalfWidth, so the nearest centerline wins even
				// where a wider road's surface is closer. The sign follows point order, with +X as
				// the fallback.
				float num2 = PointSegmentDistance(x, z, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1);
				if (num2 < num)
				{
					num = num2;
					kind = roadSegment.Kind;
					result = new Vec3(roadSegment.X1 - roadSegment.X0, 0f, roadSegment.Z1 - roadSegment.Z0).Normalized;
					if (result.LengthSquared < 0.0001f)
					{
						result = new Vec3(1f, 0f, 0f);
					}
				}
			}
			return result;
		}

		public static Vec3 NearestCenterline(long seed, float x, float z, out RoadKind kind)
		{
			List<RoadSegment> list = Scratch();
			CollectSegments(seed, x - 90f, z - 90f, x + 90f, z + 90f, list);
			float num = float.MaxValue;
			kind = RoadKind.None;
			// With no segment in range, the input point comes back and kind stays None.
			Vec3 result = new Vec3(x, 0f, z);
			for (int i = 0; i < list.Count; i++)
			{
				RoadSegment roadSegment = list[i];
				float num2 = ClosestT(x, z, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1);
				float num3 = roadSegment.X0 + (roadSegment.X1 - roadSegment.X0) * num2;
				float num4 = roadSegment.Z0 + (roadSegment.Z1 - roadSegment.Z0) * num2;
				float num5 = num3 - x;
				float num6 = num4 - z;
				float num7 = num5 * num5 + num6 * num6;
				if (num7 < num)
				{
					num = num7;
					kind = roadSegment.Kind;
					result = new Vec3(num3, 0f, num4);
				}
			}
			return result;
		}

		private static float ClosestT(float px, float pz, float x0, float z0, float x1, float z1)
		{
			float num = x1 - x0;
			float num2 = z1 - z0;
			float num3 = num * num + num2 * num2;
			// A degenerate segment projects onto its start point.
			if (num3 < 0.0001f)
			{
				return 0f;
			}
			return TerrainNoise.Clamp(((px - x0) * num + (pz - z0) * num2) / num3, 0f, 1f);
		}

		private static float PointSegmentDistance(float px, float pz, float x0, float z0, float x1, float z1)
		{
			float num = ClosestT(px, pz, x0, z0, x1, z1);
			float num2 = x0 + (x1 - x0) * num;
			float num3 = z0 + (z1 - z0) * num;
			float num4 = px - num2;
			float num5 = pz - num3;
			return (float)System.Math.Sqrt(num4 * num4 + num5 * num5);
		}

		/// <summary>
		/// Fills cells row-major as z * chunkSize + x, sampled at cell centers: 0 off road, 1 dirt,
		/// 2 trunk. cells must hold at least chunkSize * chunkSize bytes.
		/// </summary>
		public static void RasterizeChunk(long seed, int chunkX, int chunkZ, int chunkSize, byte[] cells)
		{
			float num = chunkX * chunkSize;
			float num2 = chunkZ * chunkSize;
			List<RoadSegment> list = Scratch();
			// The 20-unit margin exceeds the trunk half width of 3.6, so roads centered just
			// outside the chunk still paint cells inside it.
			CollectSegments(seed, num - 20f, num2 - 20f, num + (float)chunkSize + 20f, num2 + (float)chunkSize + 20f, list);
			RoadSegment[] array = new RoadSegment[list.Count];
			list.CopyTo(array);
			for (int i = 0; i < chunkSize; i++)
			{
				float num3 = num2 + (float)i + 0.5f;
				for (int j = 0; j < chunkSize; j++)
				{
					float px = num + (float)j + 0.5f;
					byte b = 0;
					float num4 = float.MaxValue;
					for (int k = 0; k < array.Length; k++)
					{
						RoadSegment roadSegment = array[k];
						float num5 = PointSegmentDistance(px, num3, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1) - roadSegment.HalfWidth;
						// Where roads overlap, the segment with the smallest signed distance
						// decides the kind.
						if (num5 < num4)
						{
							num4 = num5;
							b = ((!(num5 <= 0f)) ? ((byte)0) : ((roadSegment.Kind != RoadKind.Trunk) ? ((byte)1) : ((byte)2)));
						}
					}
					cells[i * chunkSize + j] = b;
				}
			}
		}
	}
}
