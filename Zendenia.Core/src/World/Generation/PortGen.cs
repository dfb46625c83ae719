/*
 * Builds one harbour-district layout per seed, holds its buildings and props in two static lists,
 * and hands each chunk the parts that fall inside it. EnsureLayout places hand-set warehouse and
 * house footprints first. It then adds container, bollard, crane, pier, barge, vessel, quayside
 * and debris props. Later placements test against the buildings already added, so the order of
 * calls decides which candidates survive. Collect calls EnsureLayout itself, the public getters
 * report nothing until a layout exists, and Reset forces the next EnsureLayout to rebuild even for
 * the same seed.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
	public static class PortGen
	{
		public const uint BuildingIdBase = 3489660928u;

		/// <summary>
		/// Seed of the current layout; EnsureLayout compares against it only while layoutBuilt is
		/// true.
		/// </summary>
		private static long layoutSeed;

		private static bool layoutBuilt;

		private static readonly List<BuildingRecord> buildings = new List<BuildingRecord>(24);

		private static readonly List<PropRecord> props = new List<PropRecord>(192);

		/// <summary>
		/// Until a layout exists this returns a shared empty list; afterwards it returns the live
		/// backing list, so a rebuild for another seed changes what an earlier caller holds.
		/// </summary>
		public static IReadOnlyList<BuildingRecord> Buildings
		{
			get
			{
				if (!layoutBuilt)
				{
					return emptyBuildings;
				}
				return buildings;
			}
		}

		public static IReadOnlyList<PropRecord> Props
		{
			get
			{
				if (!layoutBuilt)
				{
					return emptyProps;
				}
				return props;
			}
		}

		public static int BuildingCount
		{
			get
			{
				if (!layoutBuilt)
				{
					return 0;
				}
				return buildings.Count;
			}
		}

		private static readonly List<BuildingRecord> emptyBuildings = new List<BuildingRecord>(0);

		private static readonly List<PropRecord> emptyProps = new List<PropRecord>(0);

		/// <summary>
		/// Setting layoutBuilt to false makes the next EnsureLayout rebuild, even when it is given
		/// the same seed as before.
		/// </summary>
		public static void Reset()
		{
			buildings.Clear();
			props.Clear();
			layoutBuilt = false;
		}

		/// <summary>
		/// Does nothing when a layout for this seed is already built; otherwise it discards both
		/// lists and regenerates everything in a fixed order.
		/// </summary>
		public static void EnsureLayout(long seed)
		{
			if (layoutBuilt && layoutSeed == seed)
			{
				return;
			}
			buildings.Clear();
			props.Clear();
			layoutSeed = seed;
			layoutBuilt = true;
			Vec3 banditCamp = StartRegion.BanditCampCenter(seed);
			// Next building id. AddWarehouse and AddHouse increment it only when a footprint is
			// accepted, so a rejected candidate shifts the id and random stream of every later
			// building.
			int feature = 1;
			// Warehouses are added before houses, so FootprintClear makes each house keep clear of
			// the warehouses already accepted.
			AddWarehouse(seed, ref feature, new IntRect(-118, -36, 18, 14), ruined: false, 1);
			AddWarehouse(seed, ref feature, new IntRect(-114, -6, 16, 12), ruined: false, 2);
			AddWarehouse(seed, ref feature, new IntRect(-32, -38, 15, 13), ruined: false, 1);
			AddWarehouse(seed, ref feature, new IntRect(26, -38, 13, 11), ruined: false, 2);
			AddWarehouse(seed, ref feature, new IntRect(-126, 10, 12, 9), ruined: false, 0);
			AddWarehouse(seed, ref feature, new IntRect(8, 46, 10, 9), ruined: true, 1);
			AddWarehouse(seed, ref feature, new IntRect(46, 46, 11, 9), ruined: true, 2);
			AddWarehouse(seed, ref feature, new IntRect(10, 78, 12, 10), ruined: true, 0);
			AddWarehouse(seed, ref feature, new IntRect(46, 78, 12, 9), ruined: true, 1);
			AddHouse(seed, ref feature, new IntRect(24, 2, 8, 7), BuildingArchetype.House, ruined: false, 0);
			AddHouse(seed, ref feature, new IntRect(46, 14, 9, 8), BuildingArchetype.House, ruined: false, 1);
			AddHouse(seed, ref feature, new IntRect(54, 0, 7, 6), BuildingArchetype.Shack, ruined: false, 3);
			AddHouse(seed, ref feature, new IntRect(20, 40, 8, 7), BuildingArchetype.House, ruined: false, 0);
			AddHouse(seed, ref feature, new IntRect(56, 38, 8, 7), BuildingArchetype.Shack, ruined: false, 3);
			// A 7 by 5 grid gives 35 container candidates. i + j picks the variant and yaw; for
			// example i=1, j=2 gives variant 3, and because 3 is odd the yaw is 90.
			float[] containerXs = new float[7] { -128f, -120f, -112f, -46f, -38f, -30f, -22f };
			float[] containerZs = new float[5] { -30f, -22f, -14f, -4f, 6f };
			for (int i = 0; i < containerXs.Length; i++)
			{
				for (int j = 0; j < containerZs.Length; j++)
				{
					AddContainer(seed, containerXs[i], containerZs[j], i + j);
				}
			}
			// Bollards are spaced 14 apart starting at -128, which gives 13 positions ending at
			// 40, each set 0.9 inland of the shoreline at its x.
			for (float x = -128f; x <= 48f; x += 14f)
			{
				float z = StartRegion.ShoreZ(x);
				AddQuayBollard(x, z + 0.9f);
			}
			float[] craneXs = new float[5] { -120f, -80f, -40f, 0f, 40f };
			for (int k = 0; k < craneXs.Length; k++)
			{
				float x = craneXs[k];
				// Cranes sit 3.4 inland of the shore and alternate between yaw 0 and yaw 90 by
				// index.
				AddCrane(x, StartRegion.ShoreZ(x) + 3.4f, (k % 2 == 0) ? 0f : 90f);
			}
			for (int l = 0; l < StartRegion.PierX.Length; l++)
			{
				float x = StartRegion.PierX[l];
				// Each pier centre sits 12.5 seaward of the shore, and each barge sits 29 seaward,
				// alternating between yaw 0 and yaw 90.
				AddPier(x, StartRegion.ShoreZ(x) - 12.5f, 26f, 0f);
				AddBarge(x, StartRegion.ShoreZ(x) - 29f, (l % 2 == 0) ? 0f : 90f);
			}
			Vec3 mooring = StartRegion.MooringPoint(seed);
			AddVessel(mooring.X, mooring.Z, 90f);
			// Quayside props are placed 7 inland at x = -120, -96, ..., 24 (seven positions).
			for (float x = -120f; x <= 40f; x += 24f)
			{
				float z = StartRegion.ShoreZ(x) + 7f;
				// Rounding keeps the slot index exact even if the float steps drift. For example,
				// x = -72 gives index 2, which makes a WoodPile of size 1.8, height 0.9 and
				// variant 2.
				int index = (int)System.Math.Round((x + 120f) / 24f);
				PropKind kind = ((index % 3 == 0) ? PropKind.Bench : ((index % 3 == 1) ? PropKind.Barrel : PropKind.WoodPile));
				float size = ((kind == PropKind.Bench) ? 1.7f : ((kind == PropKind.WoodPile) ? 1.8f : 0.7f));
				float height = ((kind == PropKind.Bench) ? 0.4f : ((kind == PropKind.WoodPile) ? 0.9f : 1f));
				props.Add(new PropRecord
				{
					Position = new Vec3(x, 0f, z),
					Kind = kind,
					Size = size,
					Height = height,
					Yaw = 0f,
					Tilt = 0f,
					Variant = (byte)(index & 3)
				});
			}
			// banditCamp was captured at the start of the method and is only used here.
			AddDockDebris(seed, banditCamp);
		}

		/// <summary>
		/// Appends to the chunk and to treeClearanceBuildings without clearing either, so the
		/// caller owns both and must reset them beforehand.
		/// </summary>
		public static void Collect(long seed, ChunkLayout chunk, IntRect chunkRect, float minX, float minZ, float maxX, float maxZ, List<BuildingRecord> treeClearanceBuildings)
		{
			EnsureLayout(seed);
			for (int i = 0; i < buildings.Count; i++)
			{
				BuildingRecord buildingRecord = buildings[i];
				// A building counts for tree clearance if it lies within 8 cells of the chunk,
				// even when it does not touch the chunk itself.
				if (buildingRecord.Footprint.Expanded(8).Overlaps(chunkRect))
				{
					treeClearanceBuildings.Add(buildingRecord);
				}
				if (!buildingRecord.Footprint.Overlaps(chunkRect))
				{
					continue;
				}
				chunk.Buildings.Add(buildingRecord);
				for (int j = 0; j < buildingRecord.Boxes.Length; j++)
				{
					chunk.CollisionBoxes.Add(buildingRecord.Boxes[j]);
				}
				// Ownership goes by the footprint origin on half-open bounds, so on a tiling of
				// chunks each building is owned by the one chunk that holds its origin, even if
				// several chunks list it.
				if (buildingRecord.Footprint.X >= minX && buildingRecord.Footprint.X < maxX && buildingRecord.Footprint.Z >= minZ && buildingRecord.Footprint.Z < maxZ)
				{
					chunk.OwnedBuildings.Add(buildingRecord);
				}
			}
			for (int k = 0; k < props.Count; k++)
			{
				PropRecord prop = props[k];
				// Props use the same half-open test on their position, so a prop lands in exactly
				// one chunk of a tiling.
				if (!(prop.Position.X < minX) && !(prop.Position.X >= maxX) && !(prop.Position.Z < minZ) && !(prop.Position.Z >= maxZ))
				{
					chunk.Props.Add(prop);
				}
			}
		}

		/// <summary>
		/// Adds the warehouse only if FootprintClear accepts it; its yard is the footprint grown by
		/// 2 on each side.
		/// </summary>
		private static void AddWarehouse(long seed, ref int id, IntRect footprint, bool ruined, byte material)
		{
			if (FootprintClear(seed, footprint, 4.5f))
			{
				Pcg32 random = Pcg32.ForFeature(seed, id, 1347375700, 855109uL);
				BuildingRecord building = BuildingGen.Create(ref random, (uint)(-805306368 | id), BuildingArchetype.Warehouse, footprint, 1, 2, ruined, material, 0, QuarterType.Industrial);
				building.Yard = footprint.Expanded(2);
				buildings.Add(building);
				id++;
			}
		}

		private static void AddHouse(long seed, ref int id, IntRect footprint, BuildingArchetype archetype, bool ruined, byte material)
		{
			if (FootprintClear(seed, footprint, 4f))
			{
				Pcg32 random = Pcg32.ForFeature(seed, id, 1213158739, 855109uL);
				BuildingRecord building = BuildingGen.Create(ref random, (uint)(-805306368 | id), archetype, footprint, 1, 2, ruined, material, 0, QuarterType.Residential);
				building.Yard = footprint.Expanded(2);
				buildings.Add(building);
				id++;
			}
		}

		/// <summary>
		/// Rejects a footprint for any of these reasons: one of its four corners is water, it is
		/// too close to a road, it overlaps a camp square, or it comes within 2 cells of an
		/// accepted building.
		/// </summary>
		private static bool FootprintClear(long seed, IntRect footprint, float roadClearance)
		{
			if (StartRegion.IsWater(footprint.X, footprint.Z) || StartRegion.IsWater(footprint.MaxX, footprint.Z) || StartRegion.IsWater(footprint.X, footprint.MaxZ) || StartRegion.IsWater(footprint.MaxX, footprint.MaxZ))
			{
				return false;
			}
			Vec3 center = new Vec3(footprint.CenterX, 0f, footprint.CenterZ);
			RoadKind kind;
			// The centre must be a full roadClearance from the road edge. The two opposite corners
			// only need 60% of it, for example 2.7 for a warehouse's 4.5.
			if (RoadNetwork.DistanceToRoad(seed, center.X, center.Z, out kind) < roadClearance)
			{
				return false;
			}
			if (RoadNetwork.DistanceToRoad(seed, footprint.X, footprint.Z, out kind) < roadClearance * 0.6f)
			{
				return false;
			}
			if (RoadNetwork.DistanceToRoad(seed, footprint.MaxX, footprint.MaxZ, out kind) < roadClearance * 0.6f)
			{
				return false;
			}
			if (OverlapsCamp(footprint, StartRegion.OrderCampCenter(seed)))
			{
				return false;
			}
			if (OverlapsCamp(footprint, StartRegion.BanditCampCenter(seed)))
			{
				return false;
			}
			for (int i = 0; i < buildings.Count; i++)
			{
				if (footprint.Expanded(2).Overlaps(buildings[i].Footprint))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Treats the camp as an 80 by 80 square around its truncated centre.
		/// </summary>
		private static bool OverlapsCamp(IntRect rect, Vec3 campCenter)
		{
			int halfExtent = 40;
			return rect.Overlaps(new IntRect((int)campCenter.X - halfExtent, (int)campCenter.Z - halfExtent, halfExtent * 2, halfExtent * 2));
		}

		private static void AddContainer(long seed, float x, float z, int variant)
		{
			if (StartRegion.IsWater(x, z))
			{
				return;
			}
			RoadKind kind;
			// A container is skipped if it lies within 4 of a road edge, within 43 of either camp
			// centre, or inside any building footprint grown by 1.
			if (RoadNetwork.DistanceToRoad(seed, x, z, out kind) < 4f || NearCamp(seed, x, z, 3f) || InsideBuilding(x, z, 1f))
			{
				return;
			}
			props.Add(new PropRecord
			{
				Position = new Vec3(x, 0f, z),
				Kind = PropKind.Container,
				Size = 6.1f,
				Height = 2.6f,
				Yaw = ((variant % 2 == 0) ? 0f : 90f),
				Tilt = 0f,
				Variant = (byte)(variant % 4)
			});
		}

		private static void AddQuayBollard(float x, float z)
		{
			props.Add(new PropRecord
			{
				Position = new Vec3(x, 0f, z),
				Kind = PropKind.QuayBollard,
				Size = 0.36f,
				Height = 0.85f,
				Yaw = 0f,
				Variant = 0
			});
		}

		private static void AddCrane(float x, float z, float yaw)
		{
			props.Add(new PropRecord
			{
				Position = new Vec3(x, 0f, z),
				Kind = PropKind.Crane,
				Size = 6f,
				Height = 18f,
				Yaw = yaw,
				Variant = 0
			});
		}

		private static void AddPier(float x, float z, float size, float yaw)
		{
			props.Add(new PropRecord
			{
				Position = new Vec3(x, 0f, z),
				Kind = PropKind.Pier,
				Size = size,
				Height = 0.32f,
				Yaw = yaw,
				Variant = 0
			});
		}

		private static void AddBarge(float x, float z, float yaw)
		{
			props.Add(new PropRecord
			{
				Position = new Vec3(x, 0f, z),
				Kind = PropKind.Barge,
				Size = 18f,
				Height = 5.2f,
				Yaw = yaw,
				Variant = 0
			});
		}

		private static void AddVessel(float x, float z, float yaw)
		{
			props.Add(new PropRecord
			{
				Position = new Vec3(x, 0f, z),
				Kind = PropKind.Vessel,
				Size = 26f,
				Height = 6.2f,
				Yaw = yaw,
				Variant = 0
			});
		}

		private static void AddLamp(float x, float z)
		{
			props.Add(new PropRecord
			{
				Position = new Vec3(x, 0f, z),
				Kind = PropKind.Barrel,
				Size = 0.7f,
				Height = 1f,
				Yaw = 0f,
				Tilt = 0f,
				Variant = 1
			});
		}

		/// <summary>
		/// Places up to six concrete blocks 4.2 apart along X, 15.5 below the camp centre in Z. It
		/// leaves the centre slot (i = 0) open and skips water and spots within 2.5 of a road.
		/// </summary>
		private static void AddDockBarricades(long seed, Vec3 camp)
		{
			for (int i = -3; i <= 3; i++)
			{
				if (i != 0)
				{
					float x = camp.X + i * 4.2f;
					float z = camp.Z - 15.5f;
					RoadKind kind;
					if (!StartRegion.IsWater(x, z) && !(RoadNetwork.DistanceToRoad(seed, x, z, out kind) < 2.5f))
					{
						props.Add(new PropRecord
						{
							Position = new Vec3(x, 0f, z),
							Kind = PropKind.ConcreteBlock,
							Size = 1.4f,
							Height = 1.6f,
							Yaw = 0f,
							Variant = 1
						});
					}
				}
			}
		}

		/// <summary>
		/// Tests eight points on a radius-17 ring around the camp, spaced roughly evenly by angle.
		/// Each point is kept only if it passes the water, road-distance and NearCamp checks, and
		/// every third one becomes a BrickPile.
		/// </summary>
		private static void AddDockDebris(long seed, Vec3 camp)
		{
			for (int i = 0; i < 8; i++)
			{
				float angle = i * 0.785f;
				float x = camp.X + (float)System.Math.Cos(angle) * 17f;
				float z = camp.Z + (float)System.Math.Sin(angle) * 17f;
				RoadKind kind;
				if (!StartRegion.IsWater(x, z) && !(RoadNetwork.DistanceToRoad(seed, x, z, out kind) < 3f) && !NearCamp(seed, x, z, 1.5f))
				{
					props.Add(new PropRecord
					{
						Position = new Vec3(x, 0f, z),
						Kind = ((i % 3 != 0) ? PropKind.Debris : PropKind.BrickPile),
						Size = 1.2f,
						Height = 0.5f,
						Yaw = i % 4 * 90,
						Variant = (byte)(i % 3)
					});
				}
			}
		}

		/// <summary>
		/// Uses a circle of radius 40 + margin around each camp and compares squared distances to
		/// avoid a square root.
		/// </summary>
		private static bool NearCamp(long seed, float x, float z, float margin)
		{
			Vec3 orderCamp = StartRegion.OrderCampCenter(seed);
			Vec3 banditCamp = StartRegion.BanditCampCenter(seed);
			float radius = 40f + margin;
			return Vec3.DistanceSquared(new Vec3(x, 0f, z), orderCamp) <= radius * radius || Vec3.DistanceSquared(new Vec3(x, 0f, z), banditCamp) <= radius * radius;
		}

		private static bool InsideBuilding(float x, float z, float margin)
		{
			for (int i = 0; i < buildings.Count; i++)
			{
				// The margin is rounded up to whole cells, and the bounds are inclusive on every
				// side.
				IntRect bounds = buildings[i].Footprint.Expanded((int)System.Math.Ceiling(margin));
				if (x >= bounds.X && x <= bounds.MaxX && z >= bounds.Z && z <= bounds.MaxZ)
				{
					return true;
				}
			}
			return false;
		}
	}
}
