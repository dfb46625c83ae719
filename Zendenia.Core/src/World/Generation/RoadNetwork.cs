/*
 * Generates a seeded road grid with curving edges and answers spatial queries against it. Nodes
 * sit on a 128-cell lattice with noise jitter, and each right or down link between nodes exists or
 * not by hash. An edge is built lazily into nine bent points with a padded bounding box and kept
 * in a first-in, first-out cache. CollectSegments turns the edges near a rectangle into straight
 * segments. The distance, direction, centreline and rasterising queries all search those segments
 * for the nearest one.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
	public sealed class RoadEdge
	{
		public RoadKind Kind;

		public float HalfWidth;

		/// <summary>
		/// Nine centreline samples; consecutive pairs form the segments that AppendEdge emits.
		/// </summary>
		public Vec3[] Points;

		/// <summary>
		/// Bounding box of the points, padded by HalfWidth + 2 so that a box test alone can reject
		/// an edge.
		/// </summary>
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
		/// Together with EdgeOrder this forms a cache that evicts the oldest key once it holds
		/// EdgeCacheLimit entries.
		/// </summary>
		private static readonly Dictionary<long, RoadEdge> EdgeCache = new Dictionary<long, RoadEdge>(512);

		private static readonly Queue<long> EdgeOrder = new Queue<long>(512);

		/// <summary>
		/// One reusable list per thread. Each Scratch call clears it, so a caller must not keep it
		/// across another query.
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

		public static Vec3 NodePosition(long seed, int i, int j)
		{
			// If TerrainNoise.Value returns 0..1, each node moves up to 27 cells either way from
			// its lattice point.
			float jitterX = (TerrainNoise.Value(seed + 11, i * 7 + 1, j * 13 + 3) - 0.5f) * 54f;
			float jitterZ = (TerrainNoise.Value(seed + 29, i * 11 + 5, j * 17 + 7) - 0.5f) * 54f;
			return new Vec3(i * NodeSpacing + jitterX, 0f, j * NodeSpacing + jitterZ);
		}

		public static bool EdgeExists(long seed, int i, int j, bool horizontal)
		{
			// An edge exists when the low ten bits of the hash are below 830, which is 830 of the
			// 1024 possible values.
			return (TerrainNoise.Hash(seed + 5555, horizontal ? (i * 977 + 31) : (i * 613 + 71), horizontal ? (j * 613 + 17) : (j * 977 + 53)) & 0x3FF) < 830;
		}

		public static RoadKind KindOf(long seed, int i, int j, bool horizontal)
		{
			// Vertical edges are trunks on every third column, and horizontal ones on every second
			// row. Other edges become trunks when the hash modulo 100 falls in 0..6.
			bool isTrunk = ((!horizontal) ? (TerrainNoise.Mod(i, 3) == 0) : (TerrainNoise.Mod(j, 2) == 0));
			if (!isTrunk && TerrainNoise.Hash(seed + 9091, i * 37 + 5, j * 41 + 9) % 100 < 7)
			{
				isTrunk = true;
			}
			return isTrunk ? RoadKind.Trunk : RoadKind.Dirt;
		}

		private static long EdgeKey(long seed, int i, int j, bool horizontal)
		{
			unchecked
			{
				// Multiplies and XORs the seed, the indices and a per-direction constant, so a
				// horizontal edge and a vertical edge from the same node get different keys.
				return seed * 1099511628211L ^ (long)i * 2654435761L ^ (long)j * 2246822507L ^ ((!horizontal) ? 374761393L : 668265263L);
			}
		}

		public static RoadEdge GetEdge(long seed, int i, int j, bool horizontal)
		{
			long key = EdgeKey(seed, i, j, horizontal);
			if (EdgeCache.TryGetValue(key, out var cached))
			{
				return cached;
			}
			// A horizontal edge runs from node (i, j) to (i + 1, j), and a vertical one runs to
			// (i, j + 1).
			Vec3 start = NodePosition(seed, i, j);
			Vec3 end = (horizontal ? NodePosition(seed, i + 1, j) : NodePosition(seed, i, j + 1));
			RoadKind roadKind = KindOf(seed, i, j, horizontal);
			float dx = end.X - start.X;
			float dz = end.Z - start.Z;
			float length = (float)System.Math.Sqrt(dx * dx + dz * dz);
			if (length < 1E-3f)
			{
				length = 1E-3f;
			}
			// (normalX, normalZ) is the unit normal: the chord direction turned a quarter turn.
			float normalX = (0f - dz) / length;
			float normalZ = dx / length;
			// Dirt roads bend more than trunks, and each edge scales its bend by 0.45 plus a noise
			// value.
			float amplitude = ((roadKind == RoadKind.Trunk) ? 5.5f : 9.5f) * (0.45f + TerrainNoise.Value(seed + 3, i * 5 + 2, j * 3 + 8));
			float frequency = 0.55f + TerrainNoise.Value(seed + 17, i * 13 + 3, j * 17 + 5) * 1.15f;
			float phase = TerrainNoise.Value(seed + 23, i * 29 + 1, j * 31 + 2);
			Vec3[] points = new Vec3[PointsPerEdge];
			for (int k = 0; k < PointsPerEdge; k++)
			{
				float t = k / 8f;
				// If SinTurns takes its argument in turns, the envelope is zero at t = 0 and t =
				// 1, so the bend fades out and the curve meets both nodes.
				float envelope = TerrainNoise.SinTurns(t * 0.5f);
				float wave = TerrainNoise.SinTurns(t * frequency + phase);
				float noise = (TerrainNoise.Noise(seed + 4441, t * 3.5f, i * 0.37f + j * 0.91f) - 0.5f) * 0.7f;
				float offset = amplitude * (wave + noise) * envelope;
				points[k] = new Vec3(start.X + dx * t + normalX * offset, 0f, start.Z + dz * t + normalZ * offset);
			}
			RoadEdge roadEdge = new RoadEdge
			{
				Kind = roadKind,
				HalfWidth = ((roadKind == RoadKind.Trunk) ? TrunkHalfWidth : DirtHalfWidth),
				Points = points
			};
			roadEdge.MinX = float.MaxValue;
			roadEdge.MinZ = float.MaxValue;
			roadEdge.MaxX = float.MinValue;
			roadEdge.MaxZ = float.MinValue;
			for (int l = 0; l < points.Length; l++)
			{
				if (points[l].X < roadEdge.MinX)
				{
					roadEdge.MinX = points[l].X;
				}
				if (points[l].X > roadEdge.MaxX)
				{
					roadEdge.MaxX = points[l].X;
				}
				if (points[l].Z < roadEdge.MinZ)
				{
					roadEdge.MinZ = points[l].Z;
				}
				if (points[l].Z > roadEdge.MaxZ)
				{
					roadEdge.MaxZ = points[l].Z;
				}
			}
			roadEdge.MinX -= roadEdge.HalfWidth + 2f;
			roadEdge.MinZ -= roadEdge.HalfWidth + 2f;
			roadEdge.MaxX += roadEdge.HalfWidth + 2f;
			roadEdge.MaxZ += roadEdge.HalfWidth + 2f;
			// Evicts the oldest key when the cache is full, so memory stays bounded no matter how
			// far queries roam.
			if (EdgeCache.Count >= EdgeCacheLimit && EdgeOrder.Count > 0)
			{
				EdgeCache.Remove(EdgeOrder.Dequeue());
			}
			EdgeCache[key] = roadEdge;
			EdgeOrder.Enqueue(key);
			return roadEdge;
		}

		public static void CollectSegments(long seed, float minX, float minZ, float maxX, float maxZ, List<RoadSegment> output)
		{
			// The search widens by one node on each side because jitter and bending can push an
			// edge outside its own cell. For example, minX = -90 floors to -1, so minI is -2. The
			// bounding-box test in AppendEdge then discards the extra edges.
			int minI = TerrainNoise.Floor(minX / NodeSpacing) - 1;
			int maxI = TerrainNoise.Floor(maxX / NodeSpacing) + 1;
			int minJ = TerrainNoise.Floor(minZ / NodeSpacing) - 1;
			int maxJ = TerrainNoise.Floor(maxZ / NodeSpacing) + 1;
			for (int i = minI; i <= maxI; i++)
			{
				for (int j = minJ; j <= maxJ; j++)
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
			// Nine points give eight segments, and each segment carries the edge's kind and half
			// width.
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

		private static List<RoadSegment> Scratch()
		{
			if (scratchSegments == null)
			{
				scratchSegments = new List<RoadSegment>(64);
			}
			scratchSegments.Clear();
			return scratchSegments;
		}

		public static float DistanceToRoad(long seed, float x, float z, out RoadKind kind)
		{
			List<RoadSegment> segments = Scratch();
			// Searches segments within 90 cells. The result is float.MaxValue if none are found,
			// negative inside a road, and measured from the road edge, not the centreline.
			CollectSegments(seed, x - 90f, z - 90f, x + 90f, z + 90f, segments);
			float bestDistance = float.MaxValue;
			kind = RoadKind.None;
			for (int i = 0; i < segments.Count; i++)
			{
				RoadSegment roadSegment = segments[i];
				float distance = PointSegmentDistance(x, z, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1) - roadSegment.HalfWidth;
				if (distance < bestDistance)
				{
					bestDistance = distance;
					kind = roadSegment.Kind;
				}
			}
			return bestDistance;
		}

		public static bool IsRoad(long seed, float x, float z)
		{
			RoadKind kind;
			return DistanceToRoad(seed, x, z, out kind) <= 0f;
		}

		public static Vec3 DirectionNear(long seed, float x, float z, out RoadKind kind)
		{
			List<RoadSegment> segments = Scratch();
			CollectSegments(seed, x - 90f, z - 90f, x + 90f, z + 90f, segments);
			float bestDistance = float.MaxValue;
			kind = RoadKind.None;
			Vec3 result = new Vec3(1f, 0f, 0f);
			for (int i = 0; i < segments.Count; i++)
			{
				RoadSegment roadSegment = segments[i];
				// The choice uses centreline distance, so road width does not favour trunks. The
				// result points from X0 toward X1, and +X is the fallback when there are no
				// segments or a segment is degenerate.
				float distance = PointSegmentDistance(x, z, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1);
				if (distance < bestDistance)
				{
					bestDistance = distance;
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
			List<RoadSegment> segments = Scratch();
			CollectSegments(seed, x - 90f, z - 90f, x + 90f, z + 90f, segments);
			float bestDistanceSquared = float.MaxValue;
			kind = RoadKind.None;
			// If no segment is found, the query point itself is returned and kind stays None.
			Vec3 result = new Vec3(x, 0f, z);
			for (int i = 0; i < segments.Count; i++)
			{
				RoadSegment roadSegment = segments[i];
				float t = ClosestT(x, z, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1);
				float closestX = roadSegment.X0 + (roadSegment.X1 - roadSegment.X0) * t;
				float closestZ = roadSegment.Z0 + (roadSegment.Z1 - roadSegment.Z0) * t;
				float dx = closestX - x;
				float dz = closestZ - z;
				float distanceSquared = dx * dx + dz * dz;
				if (distanceSquared < bestDistanceSquared)
				{
					bestDistanceSquared = distanceSquared;
					kind = roadSegment.Kind;
					result = new Vec3(closestX, 0f, closestZ);
				}
			}
			return result;
		}

		private static float ClosestT(float px, float pz, float x0, float z0, float x1, float z1)
		{
			float dx = x1 - x0;
			float dz = z1 - z0;
			float lengthSquared = dx * dx + dz * dz;
			if (lengthSquared < 0.0001f)
			{
				return 0f;
			}
			// Projects the point onto the segment and clamps the result to the ends. A degenerate
			// segment returns its start.
			return TerrainNoise.Clamp(((px - x0) * dx + (pz - z0) * dz) / lengthSquared, 0f, 1f);
		}

		private static float PointSegmentDistance(float px, float pz, float x0, float z0, float x1, float z1)
		{
			float t = ClosestT(px, pz, x0, z0, x1, z1);
			float closestX = x0 + (x1 - x0) * t;
			float closestZ = z0 + (z1 - z0) * t;
			float dx = px - closestX;
			float dz = pz - closestZ;
			return (float)System.Math.Sqrt(dx * dx + dz * dz);
		}

		public static void RasterizeChunk(long seed, int chunkX, int chunkZ, int chunkSize, byte[] cells)
		{
			// Samples cell centres and writes cells in row-major order, so cells needs at least
			// chunkSize × chunkSize entries. Segments within 20 cells outside the chunk are
			// included so that roads crossing its border still mark cells.
			float originX = chunkX * chunkSize;
			float originZ = chunkZ * chunkSize;
			List<RoadSegment> collected = Scratch();
			CollectSegments(seed, originX - 20f, originZ - 20f, originX + chunkSize + 20f, originZ + chunkSize + 20f, collected);
			RoadSegment[] segments = new RoadSegment[collected.Count];
			collected.CopyTo(segments);
			for (int cellZ = 0; cellZ < chunkSize; cellZ++)
			{
				float pz = originZ + cellZ + 0.5f;
				for (int cellX = 0; cellX < chunkSize; cellX++)
				{
					float px = originX + cellX + 0.5f;
					byte cellValue = 0;
					float bestDistance = float.MaxValue;
					for (int k = 0; k < segments.Length; k++)
					{
						RoadSegment roadSegment = segments[k];
						float distance = PointSegmentDistance(px, pz, roadSegment.X0, roadSegment.Z0, roadSegment.X1, roadSegment.Z1) - roadSegment.HalfWidth;
						if (distance < bestDistance)
						{
							bestDistance = distance;
							// The nearest road edge decides each cell: 0 means outside every road,
							// 1 means dirt and 2 means trunk.
							cellValue = ((!(distance <= 0f)) ? ((byte)0) : ((roadSegment.Kind != RoadKind.Trunk) ? ((byte)1) : ((byte)2)));
						}
					}
					cells[cellZ * chunkSize + cellX] = cellValue;
				}
			}
		}
	}
}
