/*
 * Builds and caches a world's two walled faction camps, and answers geometry questions about them.
 * EnsureCamps rolls both camps once per world seed through RollCamps, which calls the two fixed
 * prefab builders. Each builder fills a prop list and a gate list, lays out storage buildings from
 * a per-camp Pcg32, runs SealPerimeter to close uncovered wall stretches, and packs the result
 * into a CampRecord with CreateRecord. The static Cache and generating flag are shared by every
 * caller, and InjectChunk reads only camps that are already cached, so camps must be rolled before
 * chunks can get their collision boxes. The remaining public methods derive entrances, posts and
 * wall or passage gap widths from a finished record.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation;

// The docks camp and the bandit lair: two walled camps per world. Each is a
// ring of iron-sheet walls with a gate in the middle of the south and north
// runs, an interior of props and cover, and a few storage buildings.
//
// Deterministic: BuildDocksCamp and BuildBanditLair are fixed prefabs, all
// yaw 0 or 90; only the storage buildings take a seed-derived RNG of their
// own.
public static class CampGen
{
    // Faction ids.
    public const byte FactionOrder = 1;
    public const byte FactionBandits = 2;

    // Half-extent of each camp's wall ring.
    public const float CampHalfExtent = 40f;
    /// <summary>
    /// HalfExtentOf chooses between these two by faction. Giving one camp a different size means
    /// changing its constant here and also the literal 40s in its builder and in its SealPerimeter
    /// call.
    /// </summary>
    public const float DocksHalfExtent = CampHalfExtent;
    public const float LairHalfExtent = CampHalfExtent;
    public const float BarricadeLength = 2.0f;
    /// <summary>
    /// These are derived widths: 2 * 2 = 4 m here, then 2 * 2.6 = 5.2 m and 2 * 1.95 = 3.9 m on the
    /// next two lines.
    /// </summary>
    public const float PassageWidth = BarricadeLength * 2f;
    /// <summary>
    /// GateWidth (5.2 m) equals the main gap width 2 * MainGapHalf, so a gate boom of this length
    /// spans the whole gap.
    /// </summary>
    public const float GateWidth = BarricadeLength * 2.6f;
    public const float MazePassageWidth = BarricadeLength * 1.95f;
    public const float CampRadius = 20f;
    /// <summary>
    /// This is half the width of the gap left in the middle of the south and north runs. The
    /// builders, SealPerimeter and PerimeterGaps all read it, so changing it moves every one of
    /// them together.
    /// </summary>
    const float MainGapHalf = 2.6f;

    // Bumped when any camp prefab changes.
    public const int LayoutVersion = 14;

    /// <summary>
    /// Holds the camp arrays per seed. An entry stays until Reset or Configure removes it, so every
    /// later request for a seed returns the same array instance.
    /// </summary>
    static readonly Dictionary<long, CampRecord[]> Cache = new(4);
    /// <summary>
    /// Set only while EnsureCamps is rolling. EnsureCamps and InjectChunk check it so they do not
    /// work against a cache that is not yet filled.
    /// </summary>
    static bool generating;

    // Clear the cached camps (new-game reset).
    public static void Reset()
    {
        Cache.Clear();
        generating = false;
    }

    // Drop the cached camps of a world and roll them again.
    public static void Configure(long worldSeed, Vec3 cityCenter)
    {
        // Removing the entry first makes EnsureCamps miss its cache check, so the camps are
        // rebuilt instead of being returned from the cache.
        Cache.Remove(worldSeed);
        EnsureCamps(worldSeed, cityCenter);
    }

    // The world's camps, rolled on the first request at the city's spawn
    // point.
    public static CampRecord[] EnsureCamps(long worldSeed)
    {
        // FindSpawn is evaluated on every call, even when the seed is already cached.
        return EnsureCamps(worldSeed, CityGenerator.FindSpawn(worldSeed));
    }

    // EnsureCamps at a known city center; the camps are cached per world
    // seed.
    public static CampRecord[] EnsureCamps(long worldSeed, Vec3 cityCenter)
    {
        // A cache hit returns the stored array whatever center is passed now.
        if (Cache.TryGetValue(worldSeed, out var cached))
            return cached;

        // Re-entered while generating: return no camps rather than recurse
        // into another generation.
        if (generating) return Array.Empty<CampRecord>();

        // The finally block clears the guard even if RollCamps throws. In that case nothing is
        // cached, and the next call tries again instead of returning empty forever.
        generating = true;
        try
        {
            var camps = RollCamps(worldSeed, null, null);
            // The array is stored only after both camps are complete, so a half-built array is
            // never visible through the cache.
            Cache[worldSeed] = camps;
            return camps;
        }
        finally
        {
            generating = false;
        }
    }

    // The cached camps, or empty without forcing generation.
    public static CampRecord[] Cached(long worldSeed)
    {
        // Never triggers generation; InjectChunk relies on this so it cannot start or re-enter a
        // roll.
        return Cache.TryGetValue(worldSeed, out var camps) ? camps : Array.Empty<CampRecord>();
    }

    // Both camps, each at its StartRegion center; the chunks and landmarks
    // are not used.
    public static CampRecord[] RollCamps(long worldSeed,
        ChunkLayout[]? chunks, WorldLandmarks? landmarks)
    {
        // The camp ids 1 and 2 feed the gate ids (campId * 100 + n) and the storage RNG streams,
        // so changing an id changes both. The docks camp is always element 0.
        return
        [
            BuildDocksCamp(worldSeed, 1, StartRegion.OrderCampCenter(worldSeed)),
            BuildBanditLair(worldSeed, 2, StartRegion.BanditCampCenter(worldSeed)),
        ];
    }

    // Adds the collision boxes of the cached camps' buildings and props that
    // fall inside the chunk. Returns silently when nothing is cached or
    // nothing overlaps the chunk.
    public static void InjectChunk(long worldSeed, ChunkLayout chunk)
    {
        // Returning while generating keeps chunk work that runs during a camp roll from touching
        // the cache.
        if (chunk == null || generating) return;

        // Cached only, so this never starts a generation.
        var camps = Cached(worldSeed);
        if (camps.Length == 0) return;

        // The int casts truncate toward zero, so a chunk whose WorldMinX is -32.5 maps to -32.
        var chunkRect = new IntRect(
            (int)chunk.WorldMinX, (int)chunk.WorldMinZ, chunk.ChunkSize, chunk.ChunkSize);

        foreach (var camp in camps)
        {
            // Skip camps whose bounds miss the chunk; buildings count when
            // their footprint overlaps it, props when their position lies
            // inside it.
            if (!camp.bounds.Overlaps(chunkRect)) continue;

            // A building's boxes go into every chunk its footprint overlaps. A building that
            // crosses a chunk edge therefore adds all of its boxes to each of those chunks.
            foreach (var b in camp.buildings ?? Array.Empty<BuildingRecord>())
                if (b != null && b.Footprint.Overlaps(chunkRect))
                    for (int i = 0; i < b.Boxes.Length; i++)
                        chunk.CollisionBoxes.Add(b.Boxes[i]);

            for (int i = 0; i < camp.props.Length; i++)
            {
                var p = camp.props[i];
                // The test is half-open, [X, MaxX), on the prop's position. A prop exactly on an
                // edge belongs to the chunk on its positive side, and each prop's boxes land in
                // exactly one chunk even when its shape reaches into a neighbour.
                if (p.Position.X < chunkRect.X || p.Position.X >= chunkRect.MaxX ||
                    p.Position.Z < chunkRect.Z || p.Position.Z >= chunkRect.MaxZ) continue;
                PropCatalog.AddCollision(p, chunk.CollisionBoxes);
            }
        }
    }

    // The camp of a faction (1 Order, 2 Bandit), or null; the first match
    // wins.
    public static CampRecord? FindCamp(CampRecord[]? camps, byte factionId)
    {
        if (camps == null) return null;
        for (int i = 0; i < camps.Length; i++)
            if (camps[i] != null && camps[i].factionId == factionId) return camps[i];
        return null;
    }

    // The half-extent of a camp's wall ring - the distance from its center
    // to the walls.
    public static float HalfExtentOf(byte factionId) =>
        factionId == FactionOrder ? DocksHalfExtent : LairHalfExtent;

    /// <summary>
    /// A null camp falls back to the shared 40 m extent instead of failing.
    /// </summary>
    public static float HalfExtentOf(CampRecord? camp) =>
        camp == null ? CampHalfExtent : HalfExtentOf(camp.factionId);

    // The standard way in: 1.5 m outside the middle of the south (+Z) wall.
    public static Vec3 MainEntrance(CampRecord? camp)
    {
        if (camp == null) return Vec3.Zero;
        float e = HalfExtentOf(camp);
        // Example: a camp at Z = 100 gets its main entrance at Z = 100 + 40 + 1.5 = 141.5, on the
        // camp's own X.
        return new Vec3(camp.center.X, 0f, camp.center.Z + e + 1.5f);
    }

    // The other way in: 1.5 m outside the middle of the north (-Z) wall.
    public static Vec3 ReserveEntrance(CampRecord? camp)
    {
        if (camp == null) return Vec3.Zero;
        float e = HalfExtentOf(camp);
        // This mirrors MainEntrance; the same camp gets Z = 100 - 40 - 1.5 = 58.5.
        return new Vec3(camp.center.X, 0f, camp.center.Z - e - 1.5f);
    }

    // Whichever of the two entrances lies nearer to `from`; the south one
    // on a tie.
    public static Vec3 ApproachEntrance(CampRecord? camp, Vec3 from)
    {
        if (camp == null) return Vec3.Zero;
        float e = HalfExtentOf(camp);
        // These repeat the entrance formulas instead of calling MainEntrance and ReserveEntrance,
        // so a change to the 1.5 m offset must be made in all three places.
        var south = new Vec3(camp.center.X, 0f, camp.center.Z + e + 1.5f);
        var north = new Vec3(camp.center.X, 0f, camp.center.Z - e - 1.5f);
        // Squared distances compare the same way as real distances without a square root. A point
        // at the camp's own center is 41.5 m from both entrances, so the <= sends it to the south
        // entrance.
        return Vec3.DistanceSquared(from, south) <= Vec3.DistanceSquared(from, north) ? south : north;
    }

    /// <summary>
    /// Measures from GameWorld.SpawnPoint as it stands at the time of the call.
    /// </summary>
    public static Vec3 ApproachEntrance(CampRecord? camp) => ApproachEntrance(camp, GameWorld.SpawnPoint);

    // The leader's post inside the camp.
    public static Vec3 LeaderPost(CampRecord? camp)
    {
        if (camp == null) return Vec3.Zero;
        // The Order leader stands 16 m east and 5 m south (+Z) of the center; the bandit leader
        // stands 16 m west and 4 m south.
        return camp.factionId == FactionOrder
            ? new Vec3(camp.center.X + 16f, 0f, camp.center.Z + 5f)
            : new Vec3(camp.center.X - 16f, 0f, camp.center.Z + 4f);
    }

    // How far from a wall line a perimeter prop may stand and still block it.
    const float PerimeterTolerance = 2.2f;

    // The largest opening in the south and the north wall, in that order.
    public static float[] PassageGaps(CampRecord? camp)
    {
        var gaps = new float[2];
        if (camp == null) return gaps;
        float e = HalfExtentOf(camp);
        // gaps[0] is the south (+Z) line and gaps[1] the north line; a null camp yields {0, 0}.
        // LargestGapAlongX uses its own 2.6 m tolerance, not PerimeterTolerance.
        gaps[0] = LargestGapAlongX(camp, camp.center.Z + e, e);
        gaps[1] = LargestGapAlongX(camp, camp.center.Z - e, e);
        return gaps;
    }

    // The widest gap between the containers of the docks camp's two
    // container rows, 6 m and 12 m north of the center; zeros for any other
    // camp.
    public static float[] MazePassages(CampRecord? camp)
    {
        var gaps = new float[2];
        // Only the docks camp has these container rows. The rows lie 6 m apart and the tolerance
        // is 0.8 m, so each container counts toward its own row only.
        if (camp == null || camp.factionId != FactionOrder) return gaps;
        gaps[0] = LargestGapAlongZ(camp, camp.center.Z - 6f, 0.8f);
        gaps[1] = LargestGapAlongZ(camp, camp.center.Z - 12f, 0.8f);
        return gaps;
    }

    // ------------------------------------------------------------------
    // The camps
    // ------------------------------------------------------------------

    // The docks camp: a 2.8 m wall ring with a gate in the south and north
    // runs, a tent with its door, a pier, crane and vessel, rows of
    // containers, watch posts, sandbags and four storage buildings.
    static CampRecord BuildDocksCamp(long worldSeed, int campId, Vec3 center)
    {
        // The capacities are hints only; the lists grow as the prefab and SealPerimeter add more
        // entries.
        var props = new List<PropRecord>(220);
        var gates = new List<GateRecord>(6);
        float cx = center.X, cz = center.Z;
        // hx and hz match DocksHalfExtent. wy is the wall height, and it also sets the sandbags
        // half a wall height (1.4 m) inside the wall lines.
        const float hx = 40f, hz = 40f, wy = 2.8f;

        // The wall ring, with a gap in the middle of the south and north
        // runs.
        AddWallRunX(props, cz + hz, cx - hx - 1f, cx + hx + 1f, cx - MainGapHalf, cx + MainGapHalf, FactionOrder, wy);
        // Runs reach 1 m past each corner (from -41 to +41 about the center), so the X and Z runs
        // overlap at the corners. Example: the west stretch of the south run is 41 - 2.6 = 38.4 m
        // long, which gives ceil(38.4 / 5.5) = 7 sheets of about 5.49 m.
        AddWallRunX(props, cz - hz, cx - hx - 1f, cx + hx + 1f, cx - MainGapHalf, cx + MainGapHalf, FactionOrder, wy);
        // The Z runs have no gate gap. Each is 82 m long, cut into ceil(82 / 5.5) = 15 sheets of
        // about 5.47 m.
        AddWallRunZ(props, cx + hx, cz - hz - 1f, cz + hz + 1f, FactionOrder, wy);
        AddWallRunZ(props, cx - hx, cz - hz - 1f, cz + hz + 1f, FactionOrder, wy);

        // The gates in those two gaps.
        gates.Add(CreateGate(campId * 100 + 1, cx - MainGapHalf, cz + hz, 0f, FactionOrder, 1, 4.6f, 0, false));
        // Gate ids are campId * 100 + n: 101 is the south gate with a 4.6 m door, 102 the north
        // gate with a 4.2 m door. Each sits at the gap's west edge with yaw 0, so its GateWidth
        // boom covers the 5.2 m gap.
        gates.Add(CreateGate(campId * 100 + 2, cx - MainGapHalf, cz - hz, 0f, FactionOrder, 2, 4.2f, 0, false));

        // The tent, its barrels and cache, and the tent door all hang off the point (cx - 24, cz +
        // 28). MedicPost returns that same point for this camp.
        var PC = PropKind.Tent;
        AddProp(props, PC, cx - 24f, cz + 28f, 3.6f, 2.9f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.Barrel, cx - 21f, cz + 29f, 0.8f, 1f, 0f, FactionOrder, 1);
        AddProp(props, PropKind.Barrel, cx - 21f, cz + 27f, 0.8f, 1f, 0f, FactionOrder, 1);
        AddProp(props, PropKind.Cache, cx - 26f, cz + 30f, 0.9f, 0.55f, 0f, FactionOrder, 0);
        // The door position is derived from the tent center passed here, so moving the tent means
        // changing both calls.
        AddTentDoor(gates, cx - 24f, cz + 28f, campId * 100 + 11, FactionOrder);
        // Built directly instead of through AddProp, because AddProp always places props at Y 0
        // and this crater needs Y 0.02 and a variant.
        props.Add(
            new PropRecord
            {
                Kind = PropKind.Crater, Position = new Vec3(cx - 4f, 0.02f, cz - 2f),
                Size = 1.5f, Height = 0.18f, Variant = 1
            });

        AddProp(props, PropKind.Barrel, cx - 1f, cz - 1f, 0.8f, 1f, 0f, FactionOrder, 2);
        AddProp(props, PropKind.Barrel, cx - 7f, cz + 1f, 0.8f, 1f, 0f, FactionOrder, 1);
        // The pier, crane and vessel group in the north-west quarter. Concrete blocks sit 4.5 m
        // north and south of the vessel at (cx - 18, cz - 22), and 7.5 m east and west of it.
        AddProp(props, PropKind.Pier, cx - 26f, cz - 30f, 14f, 0.32f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.Crane, cx - 26f, cz - 18f, 6f, 16f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.ConcreteBlock, cx - 18f, cz - 17.5f, 1.2f, 1.6f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.ConcreteBlock, cx - 18f, cz - 26.5f, 1.2f, 1.6f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.ConcreteBlock, cx - 10.5f, cz - 22f, 1.2f, 1.6f, 90f, FactionOrder, 0);
        AddProp(props, PropKind.ConcreteBlock, cx - 25.5f, cz - 22f, 1.2f, 1.6f, 90f, FactionOrder, 0);
        AddProp(props, PropKind.Vessel, cx - 18f, cz - 22f, 16f, 6.2f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.Cache, cx - 12.5f, cz - 18f, 0.9f, 0.55f, 90f, FactionOrder, 0);
        AddProp(props, PropKind.Barrel, cx - 24f, cz - 18f, 0.8f, 1f, 0f, FactionOrder, 1);
        AddProp(props, PropKind.Barrel, cx - 24f, cz - 26f, 0.8f, 1f, 0f, FactionOrder, 1);

        // Two rows, three containers at cz - 6 and two at cz - 12, form the passages that
        // MazePassages measures. AddContainer fixes the size and height, so only the position, yaw
        // and variant differ.
        AddContainer(props, cx - 16f, cz - 6f, 0f, 2);
        AddContainer(props, cx - 6f, cz - 6f, 0f, 0);
        AddContainer(props, cx + 6f, cz - 6f, 0f, 1);
        AddContainer(props, cx - 11f, cz - 12f, 0f, 3);
        AddContainer(props, cx + 2f, cz - 12f, 0f, 2);
        AddProp(props, PropKind.Cache, cx - 2f, cz - 9f, 0.9f, 0.55f, 90f, FactionOrder, 0);
        // The remaining containers are scattered. Those at yaw 90 stand lengthwise along Z.
        AddContainer(props, cx - 16f, cz + 22f, 0f, 0);
        AddContainer(props, cx + 2f, cz + 22f, 0f, 1);
        AddContainer(props, cx + 28f, cz + 10f, 90f, 2);
        AddContainer(props, cx + 28f, cz - 10f, 90f, 3);
        AddContainer(props, cx - 30f, cz + 10f, 90f, 0);
        AddContainer(props, cx + 8f, cz - 30f, 0f, 1);

        AddProp(props, PropKind.WatchPost, cx - 30f, cz + 30f, 1.8f, 3.8f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.WatchPost, cx + 30f, cz - 30f, 1.8f, 3.8f, 0f, FactionOrder, 0);
        // Sandbags stand 5 m either side of each gate, 1.4 m inside the wall line. Sandbags are
        // not a perimeter kind, so SealPerimeter and the gap queries ignore them.
        AddProp(props, PropKind.Sandbag, cx - 5f, cz + hz - wy * 0.5f, 2f, 0.9f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.Sandbag, cx + 5f, cz + hz - wy * 0.5f, 2f, 0.9f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.Sandbag, cx - 5f, cz - hz + wy * 0.5f, 2f, 0.9f, 0f, FactionOrder, 0);
        AddProp(props, PropKind.Sandbag, cx + 5f, cz - hz + wy * 0.5f, 2f, 0.9f, 0f, FactionOrder, 0);

        AddProp(props, PropKind.CarHusk, cx - 30f, cz - 10f, 4f, 1.35f, 90f, FactionOrder, 0);
        AddProp(props, PropKind.CarHusk, cx + 22f, cz + 30f, 4f, 1.35f, 0f, FactionOrder, 0);

        // This lone block sits at (cx - 34, cz - 20). It is a perimeter kind, but it is 6 m from
        // the west line, outside PerimeterTolerance, so it closes no wall stretch.
        AddProp(props, PropKind.ConcreteBlock, cx - hx + 6f, cz - CampRadius, 1.2f, 1.6f, 0f, FactionOrder, 0);

        // Storage buildings, placed off the camp's own feature RNG: three
        // warehouses and a shack in the industrial palette.
        var storRng = Pcg32.ForFeature(worldSeed, campId, 1, 0xD0C5A1ul);
        // Footprints lie on integer tiles, so the center is floored first. With cx = 100.5, the
        // first warehouse starts at X = 76.
        int fx = (int)System.Math.Floor(cx), fz = (int)System.Math.Floor(cz);
        var shelters = new List<BuildingRecord>(4)
        {
            CreateCampBuilding(ref storRng, 0xC401_0000u, BuildingArchetype.Warehouse,
                new IntRect(fx - 24, fz - 2, 34, 20), false, 1, 0, campId, QuarterType.Industrial),
            CreateCampBuilding(ref storRng, 0xC402_0000u, BuildingArchetype.Warehouse,
                new IntRect(fx + 14, fz + 14, 10, 8), false, 1, 2, campId, QuarterType.Industrial),
            CreateCampBuilding(ref storRng, 0xC403_0000u, BuildingArchetype.Warehouse,
                new IntRect(fx - 38, fz + 4, 10, 8), false, 1, 1, campId, QuarterType.Industrial),
            CreateCampBuilding(ref storRng, 0xC404_0000u, BuildingArchetype.Shack,
                new IntRect(fx + 12, fz, 8, 10), false, 3, 0, campId, QuarterType.Industrial),
        };
        var storages = shelters;
        // Only the first warehouse gets a door gate; its id is 1 * 100 + 10 = 110.
        AddBuildingDoor(gates, storages[0], campId * 100 + 10, FactionOrder);

        // This must run after every wall and prop is placed, because it reads the perimeter props
        // already in the list to find uncovered stretches. Buildings are not consulted.
        SealPerimeter(props, center, 40f, FactionOrder);
        return CreateRecord(campId, FactionOrder, center, DocksHalfExtent, props, storages, gates);
    }

    // The bandit lair: a 2 m wall ring with barbed-wire gates in the south
    // and north runs, car husks, tire stacks, watch posts, market awnings,
    // benches and cages as cover, caches and barrels, and two storage
    // buildings.
    static CampRecord BuildBanditLair(long worldSeed, int campId, Vec3 center)
    {
        var props = new List<PropRecord>(150);
        var gates = new List<GateRecord>(4);
        float cx = center.X, cz = center.Z;
        // wy is 2 m here, so the sandbags stand 1 m inside the wall lines.
        const float hx = 40f, hz = 40f, wy = 2f;

        // The wall ring, with a gap in the middle of the south and north
        // runs.
        AddWallRunX(props, cz + hz, cx - hx - 1f, cx + hx + 1f, cx - MainGapHalf, cx + MainGapHalf, 2, wy);
        // Same ring layout as the docks camp, with the faction passed as the literal 2.
        AddWallRunX(props, cz - hz, cx - hx - 1f, cx + hx + 1f, cx - MainGapHalf, cx + MainGapHalf, 2, wy);
        AddWallRunZ(props, cx + hx, cz - hz - 1f, cz + hz + 1f, 2, wy);
        AddWallRunZ(props, cx - hx, cz - hz - 1f, cz + hz + 1f, 2, wy);

        // Barbed-wire gates in those two gaps.
        gates.Add(CreateGate(campId * 100 + 1, cx - MainGapHalf, cz - hz, 0f, FactionBandits, 1, 3.2f, 1, true));
        // Here id 201 is the north gate and 202 the south gate, the reverse of the docks camp's
        // numbering. Both are 3.2 m barbed-wire gates with style 1 and material style 1.
        gates.Add(CreateGate(campId * 100 + 2, cx - MainGapHalf, cz + hz, 0f, FactionBandits, 1, 3.2f, 1, true));

        AddProp(props, PropKind.CarHusk, cx - 32f, cz + 12f, 4f, 1.35f, 90f, FactionBandits, 0);
        AddProp(props, PropKind.CarHusk, cx + 32f, cz - 12f, 4f, 1.35f, 90f, FactionBandits, 0);
        AddProp(props, PropKind.TireStack, cx - 30f, cz + 22f, 1.1f, 0.95f, 0f, FactionBandits, 0);
        AddProp(props, PropKind.TireStack, cx + 30f, cz - 22f, 1.1f, 0.95f, 0f, FactionBandits, 0);
        AddProp(props, PropKind.WatchPost, cx - 30f, cz - 30f, 1.8f, 3.8f, 0f, FactionBandits, 0);
        AddProp(props, PropKind.WatchPost, cx + 30f, cz + 30f, 1.8f, 3.8f, 0f, FactionBandits, 0);
        // The third watch post stands on the camp's axis, 4 m inside the north wall line.
        AddProp(props, PropKind.WatchPost, cx, cz - 36f, 1.8f, 3.8f, 0f, FactionBandits, 0);
        props.Add(
            new PropRecord
            {
                Kind = PropKind.Crater, Position = new Vec3(cx, 0.02f, cz - 6f),
                Size = 1.8f, Height = 0.18f, Variant = 1
            });
        AddProp(props, PropKind.Barrel, cx + 3f, cz - 4f, 0.8f, 1f, 0f, FactionBandits, 2);

        // Central cover: two awnings and two benches.
        AddProp(props, PropKind.MarketAwning, cx - 6f, cz - 6f, 3.2f, MainGapHalf, 0f, FactionBandits, 0);
        AddProp(props, PropKind.MarketAwning, cx + 6f, cz - 6f, 3.2f, MainGapHalf, 0f, FactionBandits, 0);
        AddProp(props, PropKind.Bench, cx - 4f, cz - 10f, 1.7f, 0.34f, 0f, FactionBandits, 0);
        AddProp(props, PropKind.Bench, cx + 4f, cz - 10f, 1.7f, 0.34f, 0f, FactionBandits, 0);

        // A second awning pair to the east, with a cache under each.
        AddProp(props, PropKind.MarketAwning, cx + 18f, cz + 6f, 3.2f, MainGapHalf, 0f, FactionBandits, 0);
        AddProp(props, PropKind.MarketAwning, cx + 18f, cz - 6f, 3.2f, MainGapHalf, 0f, FactionBandits, 0);
        AddProp(props, PropKind.Cache, cx + 18f, cz + 6f, 0.9f, 0.55f, 0f, FactionBandits, 0);
        AddProp(props, PropKind.Cache, cx + 18f, cz - 6f, 0.9f, 0.55f, 0f, FactionBandits, 0);
        AddProp(props, PropKind.Barrel, cx + 22f, cz, 0.8f, 1f, 0f, FactionBandits, 1);
        AddProp(props, PropKind.TireStack, cx + 10f, cz + 8f, 1.1f, 0.95f, 0f, FactionBandits, 0);

        // Cages east and west.
        AddProp(props, PropKind.Cage, cx + 24f, cz + 2f, 2.4f, 2.2f, 0f, 2, 0);
        // The variant is omitted, so it takes the default 0, the same as the east cage.
        AddProp(props, PropKind.Cage, cx - 26f, cz - 2f, 2.4f, 2.2f, 0f, FactionBandits);

        // CampRadius serves here as a plain 20 m offset, for this barrel, the car husk and the
        // first iron sheet. Changing CampRadius moves all three.
        AddProp(props, PropKind.Barrel, cx - CampRadius, cz - 14f, 0.8f, 1f, 0f, FactionBandits, 1);
        AddProp(props, PropKind.Barrel, cx - 22f, cz - 14f, 0.8f, 1f, 0f, FactionBandits, 1);
        AddProp(props, PropKind.Barrel, cx - 24f, cz - 14f, 0.8f, 1f, 0f, FactionBandits, 1);
        AddProp(props, PropKind.CarHusk, cx - 22f, cz - CampRadius, 4f, 1.35f, 0f, FactionBandits, 0);

        // These are free-standing iron sheets at yaw 90. They are perimeter kinds, but they lie 20
        // m or more from every wall line, so they close no wall stretch.
        AddProp(props, PropKind.IronSheet, cx - CampRadius, cz + 12f,
            MainGapHalf, 2f, 90f, 2, 0);
        AddProp(props, PropKind.IronSheet, cx - 12f, cz + 12f,
            MainGapHalf, 2f, 90f, 2, 0);
        AddProp(props, PropKind.Cache, cx - 10f, cz + 2f, 0.9f, 0.55f, 0f, 2, 0);
        AddProp(props, PropKind.Barrel, cx - 22f, cz + 2f, 0.8f, 1f, 0f, 2, 1);

        AddProp(props, PropKind.Sandbag, cx - 5f, cz + hz - wy * 0.5f, 2f, 0.9f, 0f, 2, 0);
        AddProp(props, PropKind.Sandbag, cx + 5f, cz + hz - wy * 0.5f, 2f, 0.9f, 0f, 2, 0);
        AddProp(props, PropKind.Sandbag, cx - 5f, cz - hz + wy * 0.5f, 2f, 0.9f, 0f, 2, 0);
        AddProp(props, PropKind.Sandbag, cx + 5f, cz - hz + wy * 0.5f, 2f, 0.9f, 0f, 2, 0);

        // Storage buildings, placed off the camp's own feature RNG: a
        // warehouse and a shack in the wasteland palette.
        var hideRng = Pcg32.ForFeature(worldSeed, campId, 2, 0xBADA55ul);
        int fh = (int)System.Math.Floor(cx), fb = (int)System.Math.Floor(cz);
        var shelters = new List<BuildingRecord>(2)
        {
            CreateCampBuilding(ref hideRng, 0xC411_0000u, BuildingArchetype.Warehouse,
                new IntRect(fh - 22, fb, 12, 8), false, 2, 0, campId, QuarterType.Wasteland),
            CreateCampBuilding(ref hideRng, 0xC412_0000u, BuildingArchetype.Shack,
                new IntRect(fh + 8, fb + 12, 8, 6), false, 3, 2, campId, QuarterType.Wasteland),
        };

        // The door goes on the warehouse, the first list entry, with id 2 * 100 + 10 = 210.
        AddBuildingDoor(gates, shelters[0], campId * 100 + 10, FactionBandits);
        SealPerimeter(props, center, 40f, FactionBandits);
        return CreateRecord(campId, FactionBandits, center, LairHalfExtent, props, shelters, gates);
    }

    // ------------------------------------------------------------------

    static CampRecord CreateRecord(int campId, byte factionId, Vec3 center, float extent,
        List<PropRecord> props, List<BuildingRecord> buildings, List<GateRecord>? gates)
    {
        // he is the extent rounded up to whole tiles, and bounds is a square of side 2 * he from
        // the floored corner. Example: center X 100.5 with extent 40 gives bounds starting at X =
        // 60 and spanning 80 tiles.
        int he = (int)System.Math.Ceiling(extent);
        return new CampRecord
        {
            campId = campId,
            factionId = factionId,
            center = new Vec3(center.X, 0f, center.Z),
            radius = CampRadius,
            buildings = buildings.ToArray(),
            gates = gates?.ToArray() ?? Array.Empty<GateRecord>(),
            bounds = new IntRect(
                (int)System.Math.Floor(center.X - he), (int)System.Math.Floor(center.Z - he), he * 2, he * 2),
            props = props.ToArray(),
        };
    }

    // A camp storage building: the standard building pipeline without loot
    // points, with a yard one tile wide around the footprint.
    static BuildingRecord CreateCampBuilding(ref Pcg32 rng, uint id,
        BuildingArchetype archetype, IntRect footprint, bool ruined,
        byte material, byte doorFacing, int campId, QuarterType quarter)
    {
        // The rng advances by whatever BuildingGen.Create draws, which is why the order of the
        // calls matters to the caller.
        var b = BuildingGen.Create(ref rng, id, archetype, footprint, 1, doorFacing, ruined,
            material, campId, quarter);
        b.LootPoints = Array.Empty<LootPoint>();
        // The yard grows the footprint by one tile on every side. Example: a 34 by 20 footprint at
        // (76, 98) gets a 36 by 22 yard at (75, 97).
        b.Yard = new IntRect(footprint.X - 1, footprint.Z - 1,
            footprint.Width + 2, footprint.Depth + 2);
        return b;
    }

    /// <summary>
    /// Every prop made here stands at Y 0. Size and Height are stored as given, and what they mean
    /// depends on the prop kind.
    /// </summary>
    static void AddProp(List<PropRecord> props, PropKind kind, float x, float z,
        float size, float height, float yaw, byte factionId, byte variant = 0)
    {
        props.Add(new PropRecord
        {
            Kind = kind, Position = new Vec3(x, 0f, z), Size = size, Height = height,
            Yaw = yaw, Variant = variant,
        });
    }

    // Freight container: Size = length along the box, Height = box height.
    static void AddContainer(List<PropRecord> props, float x, float z, float yaw, byte variant)
        => AddProp(props, PropKind.Container, x, z, 6.1f, 2.6f, yaw, FactionOrder, variant);

    // Concrete block.
    static void AddBlock(List<PropRecord> props, float x, float z, float yaw)
        => AddProp(props, PropKind.ConcreteBlock, x, z, 1.2f, 1.6f, yaw, FactionOrder, 0);

    /// <summary>
    /// Every camp gate is a closed, two-leaf door with a GateWidth boom and a 100 degree swing.
    /// Callers choose the id, position, yaw, owner, style, height, material and barbed wire.
    /// </summary>
    static GateRecord CreateGate(int gateId, float x, float z, float yaw, byte owner,
        byte style, float height, byte materialStyle, bool barbedWire) => new()
        {
            GateId = gateId, Position = new Vec3(x, 0f, z), Yaw = yaw, OwnerFactionId = owner,
            StartOpen = false, BoomLength = GateWidth, Door = true, LeafCount = 2,
            GateStyle = style, DoorHeight = height, DoorSwing = 100f,
            MaterialStyle = materialStyle, BarbedWire = barbedWire,
        };

    // Wall runs: emit only the stretches outside [gapFrom, gapTo], each split
    // into equal iron sheets no longer than 5.5 m.

    static void AddWallRunX(List<PropRecord> props, float z, float from, float to, float gapFrom, float gapTo, byte factionId, float height)
    {
        // A gap counts only when gapTo > gapFrom; otherwise the whole run is built. The two sides
        // of a gap are split into sheets independently.
        if (gapTo > gapFrom)
        {
            AddWallPiecesX(props, z, from, gapFrom, factionId, height);
            AddWallPiecesX(props, z, gapTo, to, factionId, height);
        }
        else AddWallPiecesX(props, z, from, to, factionId, height);
    }

    static void AddWallPiecesX(List<PropRecord> props, float z, float from, float to, byte factionId, float height)
    {
        float len = to - from;
        if (len < 0.01f) return;
        // There is always at least one sheet, and all sheets on a stretch have equal length.
        // Example: 38.4 m gives n = 7 and step about 5.49 m, with the first center at from + 2.74.
        int n = System.Math.Max(1, (int)System.Math.Ceiling(len / 5.5f));
        float step = len / n;
        for (int i = 0; i < n; i++)
        {
            float x0 = from + step * i;
            // Each center lies half a step past its start, so the Size values tile [from, to] end
            // to end.
            AddProp(props, PropKind.IronSheet, x0 + step * 0.5f, z, step, height, 0f, factionId);
        }
    }

    /// <summary>
    /// Splits a run the same way as AddWallPiecesX but along Z, with yaw 90 and no gate gap.
    /// </summary>
    static void AddWallRunZ(List<PropRecord> props, float x, float from, float to, byte factionId, float height)
    {
        float len = to - from;
        if (len < 0.01f) return;
        int n = System.Math.Max(1, (int)System.Math.Ceiling(len / 5.5f));
        float step = len / n;
        for (int i = 0; i < n; i++)
        {
            float z0 = from + step * i;
            AddProp(props, PropKind.IronSheet, x, z0 + step * 0.5f, step, height, 90f, factionId);
        }
    }

    static void AddGatePost(List<PropRecord> props, float x, float z, float yaw)
        => AddProp(props, PropKind.BarrierGate, x, z, 0.3f, 1.55f, yaw, FactionOrder);

    // One door gate in a building's first doorway.
    static void AddBuildingDoor(List<GateRecord>? gates, BuildingRecord building, int gateId, byte factionId)
    {
        // Does nothing without a gate list or a doorway. Only Doorways[0] is used.
        if (gates == null || building?.Doorways == null || building.Doorways.Length == 0) return;
        var door = building.Doorways[0];
        // Doorways of 0.6 m or less fall back to GateWidth (5.2 m).
        float width = door.Width > 0.6f ? door.Width : GateWidth;
        // facingSouth is also true for north-facing doors: both put the leaf along X, starting
        // half a width west of the doorway center. East and west doors shift half a width toward
        // -Z instead and take yaw 90.
        bool facingSouth = door.Facing == Facing.South || door.Facing == Facing.North;
        var pos = facingSouth
            ? new Vec3(door.Position.X - width * 0.5f, 0f, door.Position.Z)
            : new Vec3(door.Position.X, 0f, door.Position.Z - width * 0.5f);
        // South and west doors swing -95 degrees; north and east doors swing +95.
        float swing = door.Facing == Facing.South || door.Facing == Facing.West ? -95f : 95f;
        gates.Add(new GateRecord
        {
            GateId = gateId, Position = pos, Yaw = facingSouth ? 0f : 90f,
            OwnerFactionId = factionId, StartOpen = false, BoomLength = width,
            Door = true, DoorSwing = swing,
        });
    }

    // The field tent's door: a canvas leaf that starts open.
    static void AddTentDoor(List<GateRecord> gates, float cx, float cz, int gateId, byte factionId)
        => gates.Add(new GateRecord
        {
            GateId = gateId, Position = new Vec3(cx + 1.8f, 0f, cz - 0.62f), Yaw = 90f,
            OwnerFactionId = factionId, StartOpen = true, BoomLength = 1.24f,
            Door = true, DoorSwing = 95f, DoorHeight = 2.05f, DoorCanvas = true,
        });

    // Fill every stretch of the four wall lines that no perimeter prop
    // covers with iron sheets, leaving the middle gate gap of the south and
    // north lines open.
    static void SealPerimeter(List<PropRecord> props, Vec3 center, float extent, byte factionId)
    {
        // Each side is handled on its own: 0 and 1 are the south (+Z) and north (-Z) lines, 2 and
        // 3 the east and west lines. Sheets added for an earlier side are already in props when a
        // later side collects its blockers, and they count if they lie within PerimeterTolerance
        // of that line.
        for (int side = 0; side < 4; side++)
        {
            bool horizontal = side < 2;
            float line = side switch
            {
                0 => center.Z + extent,
                1 => center.Z - extent,
                2 => center.X + extent,
                _ => center.X - extent,
            };
            float fenceMin = (horizontal ? center.X : center.Z) - extent;
            float fenceMax = (horizontal ? center.X : center.Z) + extent;
            // Vertical sides get an empty gate range (+infinity to -infinity). That fails the
            // gateTo > gateFrom test in AddPerimeterSheet, so the east and west lines are filled
            // end to end.
            float gateFrom = horizontal ? center.X - MainGapHalf : float.PositiveInfinity;
            float gateTo = horizontal ? center.X + MainGapHalf : float.NegativeInfinity;
            var minV = new List<float>(24);
            var maxV = new List<float>(24);
            // Blockers are the collision boxes of perimeter-kind props within 2.2 m of the line,
            // projected onto the line's axis and sorted by their start.
            CollectPerimeterIntervals(props, line, horizontal, minV, maxV);
            SortIntervals(minV, maxV);
            float from = fenceMin;
            // from marks the end of the ground covered so far. Example with extent 40 and blockers
            // [-41, -2.6] and [2.6, 41] about the center: the first blocker moves from to -2.6.
            // The second starts at 2.6, so [-2.6, 2.6] is offered as a sheet, but it lies wholly
            // in the gate range and is dropped. from then reaches 41 and the loop stops.
            for (int i = 0; i < minV.Count; i++)
            {
                float blockerMin = minV[i], blockerMax = maxV[i];
                // Blockers that end at or before from are already covered and skipped. Overlapping
                // blockers only push from further.
                if (blockerMax <= from) continue;
                if (blockerMin > from)
                    AddPerimeterSheet(props, horizontal, line, from, System.Math.Min(blockerMin, fenceMax), gateFrom, gateTo, factionId);
                if (blockerMax > from) from = blockerMax;
                if (from >= fenceMax) break;
            }
            // The stretch after the last blocker is filled too. A side with no blockers gets one
            // span from fenceMin to fenceMax, split at the gate on the south and north lines.
            if (from < fenceMax)
                AddPerimeterSheet(props, horizontal, line, from, fenceMax, gateFrom, gateTo, factionId);
        }
    }

    static void CollectPerimeterIntervals(IReadOnlyList<PropRecord> props, float line, bool horizontal,
        List<float> min, List<float> max)
    {
        // This box buffer is reused and cleared for each prop, so each prop's intervals are added
        // exactly once.
        var boxes = new List<Aabb>(4);
        for (int i = 0; i < props.Count; i++)
        {
            var prop = props[i];
            if (!IsPerimeter(prop.Kind)) continue;
            // Horizontal lines compare Z distance, vertical lines compare X distance.
            if (System.Math.Abs((horizontal ? prop.Position.Z : prop.Position.X) - line) > PerimeterTolerance) continue;
            boxes.Clear();
            // Intervals follow the prop's collision boxes from PropCatalog, not its Size.
            PropCatalog.AddCollision(prop, boxes);
            AddIntervals(boxes, min, max, horizontal);
        }
    }

    static void AddPerimeterSheet(List<PropRecord> props, bool horizontal, float line,
        float from, float to, float gateFrom, float gateTo, byte factionId)
    {
        if (to <= from) return;
        // A span that overlaps the gate range is cut into the parts before and after it. A span
        // lying wholly inside the gate adds nothing.
        if (gateTo > gateFrom && to > gateFrom && from < gateTo)
        {
            if (from < gateFrom) AddPerimeterSheetAt(props, horizontal, line, from, System.Math.Min(to, gateFrom), factionId);
            if (to > gateTo) AddPerimeterSheetAt(props, horizontal, line, System.Math.Max(from, gateTo), to, factionId);
            return;
        }
        AddPerimeterSheetAt(props, horizontal, line, from, to, factionId);
    }

    static void AddPerimeterSheetAt(List<PropRecord> props, bool horizontal, float line,
        float from, float to, byte factionId)
    {
        float len = to - from;
        // Stretches of 0.3 m or less are skipped. Size is set 0.4 m longer than the stretch,
        // reaching 0.2 m past each end. Example: a stretch from 10 to 13 becomes a sheet centered
        // at 11.5 with Size 3.4.
        if (len <= 0.3f) return;
        float collisionLength = len + 0.4f;
        float x = (from + to) * 0.5f;
        // Filler sheets are 2.6 m tall for the Order and 2 m for the bandits. The ring from
        // AddWallRunX uses wy instead, which is 2.8 m in the docks camp.
        float height = factionId == FactionOrder ? 2.6f : 2f;
        if (horizontal)
            AddProp(props, PropKind.IronSheet, x, line, collisionLength, height, 0f, factionId);
        else
            AddProp(props, PropKind.IronSheet, line, x, collisionLength, height, 90f, factionId);
    }

    /// <summary>
    /// Measures what SealPerimeter fills, without changing anything. For each side it returns the
    /// widest stretch that no perimeter prop covers, not counting the gate range on the south and
    /// north lines. Order is south, north, east, west; a null camp yields four zeros.
    /// </summary>
    public static float[] PerimeterGaps(CampRecord? camp)
    {
        var gaps = new float[4];
        if (camp == null) return gaps;
        float extent = HalfExtentOf(camp);
        for (int side = 0; side < 4; side++)
        {
            bool horizontal = side < 2;
            float line = side switch
            {
                0 => camp.center.Z + extent,
                1 => camp.center.Z - extent,
                2 => camp.center.X + extent,
                _ => camp.center.X - extent,
            };
            float from = (horizontal ? camp.center.X : camp.center.Z) - extent;
            float to = (horizontal ? camp.center.X : camp.center.Z) + extent;
            float gateFrom = horizontal ? camp.center.X - MainGapHalf : float.PositiveInfinity;
            float gateTo = horizontal ? camp.center.X + MainGapHalf : float.NegativeInfinity;
            var minV = new List<float>(24);
            var maxV = new List<float>(24);
            // Reads the finished camp's props, so the sheets added by SealPerimeter count as
            // blockers.
            CollectPerimeterIntervals(camp.props, line, horizontal, minV, maxV);
            SortIntervals(minV, maxV);
            for (int i = 0; i < minV.Count; i++)
            {
                float blockerMin = minV[i], blockerMax = maxV[i];
                if (blockerMax <= from) continue;
                if (blockerMin > from)
                    gaps[side] = System.Math.Max(gaps[side],
                        AllowedGap(from, System.Math.Min(blockerMin, to), gateFrom, gateTo));
                if (blockerMax > from) from = blockerMax;
                if (from >= to) break;
            }
            if (from < to)
                gaps[side] = System.Math.Max(gaps[side], AllowedGap(from, to, gateFrom, gateTo));
        }
        return gaps;
    }

    /// <summary>
    /// Returns the length of [from, to] outside the gate range, taking the larger part when the
    /// gate splits it. Example: -10 to 10 with the gate at -2.6 to 2.6 gives max(7.4, 7.4) = 7.4; a
    /// span wholly inside the gate gives 0.
    /// </summary>
    static float AllowedGap(float from, float to, float gateFrom, float gateTo)
    {
        if (to <= from) return 0f;
        if (gateTo > gateFrom && to > gateFrom && from < gateTo)
        {
            float largest = 0f;
            if (from < gateFrom) largest = System.Math.Max(largest, gateFrom - from);
            if (to > gateTo) largest = System.Math.Max(largest, to - gateTo);
            return largest;
        }
        return to - from;
    }

    public static Vec3 GuardPost(CampRecord? camp, int index)
    {
        if (camp == null) return Vec3.Zero;
        // The index wraps over three slots. C# % keeps the sign, so -1 % 3 is -1, which is lifted
        // to slot 2.
        int slot = index % 3;
        if (slot < 0) slot += 3;
        // Order slots are the north-west and north-east points 30 m out on both axes, then 18 m
        // north of center. Bandit slots are south-west, north-east, then 22 m north of center.
        return camp.factionId == FactionOrder
            ? slot switch
            {
                0 => new Vec3(camp.center.X - 30f, 0f, camp.center.Z - 30f),
                1 => new Vec3(camp.center.X + 30f, 0f, camp.center.Z - 30f),
                _ => new Vec3(camp.center.X, 0f, camp.center.Z - 18f),
            }
            : slot switch
            {
                0 => new Vec3(camp.center.X - 26f, 0f, camp.center.Z + 26f),
                1 => new Vec3(camp.center.X + 22f, 0f, camp.center.Z - 26f),
                _ => new Vec3(camp.center.X, 0f, camp.center.Z - 22f),
            };
    }

    public static Vec3 MedicPost(CampRecord? camp)
    {
        if (camp == null) return Vec3.Zero;
        // The Order medic stands at the tent center; bandits reuse guard slot 0.
        return camp.factionId == FactionOrder
            ? new Vec3(camp.center.X - 24f, 0f, camp.center.Z + 28f)
            : GuardPost(camp, 0);
    }

    // The largest gap along the wall line at sideZ, measured over
    // center.X +- extent. Perimeter props within the tolerance of the line
    // and buildings whose depth center lies within 5.5 m of it block the
    // line.
    static float LargestGapAlongX(CampRecord camp, float sideZ, float extent)
    {
        // This tolerance is wider than PerimeterTolerance (2.6 against 2.2 m), so a prop can count
        // here without counting when sealing.
        const float tolerance = 2.6f;
        var minV = new List<float>(16);
        var maxV = new List<float>(16);
        var boxes = new List<Aabb>(4);
        for (int i = 0; i < camp.props.Length; i++)
        {
            var prop = camp.props[i];
            if (!IsPerimeter(prop.Kind) || System.Math.Abs(prop.Position.Z - sideZ) > tolerance) continue;
            boxes.Clear();
            PropCatalog.AddCollision(prop, boxes);
            AddIntervals(boxes, minV, maxV, alongX: true);
        }
        // Buildings of any kind block the line when the Z center of their Bounds lies within 5.5 m
        // of it.
        AddBuildingIntervals(camp, sideZ, minV, maxV, alongX: true);
        SortIntervals(minV, maxV);
        float gap = 0f;
        float e0 = camp.center.X - extent;
        // Each gap is an interval's start minus the furthest end seen so far. Overlaps give
        // negative values that Max ignores, and the return checks the tail after the last
        // interval. With no intervals, the result is the full 2 * extent.
        for (int i = 0; i < minV.Count; i++)
        {
            gap = System.Math.Max(gap, minV[i] - e0);
            e0 = System.Math.Max(e0, maxV[i]);
        }
        return System.Math.Max(gap, camp.center.X + extent - e0);
    }

    /// <summary>
    /// Intervals run along X even though the name says Z. Only containers whose Z lies within
    /// tolerance of the row count, and only the gaps between them are measured, never the gap to a
    /// wall.
    /// </summary>
    static float LargestGapAlongZ(CampRecord camp, float sideZ, float tolerance)
    {
        var minV = new List<float>(16);
        var maxV = new List<float>(16);
        var boxes = new List<Aabb>(4);
        for (int i = 0; i < camp.props.Length; i++)
        {
            var prop = camp.props[i];
            if (prop.Kind != PropKind.Container || System.Math.Abs(prop.Position.Z - sideZ) > tolerance) continue;
            boxes.Clear();
            PropCatalog.AddCollision(prop, boxes);
            AddIntervals(boxes, minV, maxV, alongX: true);
        }
        SortIntervals(minV, maxV);
        // A row with fewer than two containers has no gap between containers, so 0 is returned.
        if (minV.Count < 2) return 0f;
        float gap = 0f;
        // Example, if each container's box spans its 6.1 m Size along X: the row at cz - 6 has
        // containers at -16, -6 and 6, which gives gaps of 3.9 and 5.9, so 5.9 is returned.
        float e0 = maxV[0];
        for (int i = 1; i < minV.Count; i++)
        {
            gap = System.Math.Max(gap, minV[i] - e0);
            e0 = System.Math.Max(e0, maxV[i]);
        }
        return gap;
    }

    static void AddBuildingIntervals(CampRecord camp, float sideZ, List<float> minX, List<float> maxX, bool alongX)
    {
        // Uses each building's Bounds, not its Footprint, over the whole extent along the chosen
        // axis; with alongX false it records Z extents.
        if (camp.buildings == null) return;
        for (int i = 0; i < camp.buildings.Length; i++)
        {
            var building = camp.buildings[i];
            if (building == null) continue;
            var b = building.Bounds;
            var depthCenter = (b.Min.Z + b.Max.Z) * 0.5f;
            if (System.Math.Abs(depthCenter - sideZ) > 5.5f) continue;
            if (alongX)
            {
                minX.Add(b.Min.X);
                maxX.Add(b.Max.X);
            }
            else
            {
                minX.Add(b.Min.Z);
                maxX.Add(b.Max.Z);
            }
        }
    }

    static void AddIntervals(List<Aabb> boxes, List<float> min, List<float> max, bool alongX)
    {
        for (int i = 0; i < boxes.Count; i++)
        {
            var box = boxes[i];
            min.Add(alongX ? box.Min.X : box.Min.Z);
            max.Add(alongX ? box.Max.X : box.Max.Z);
        }
    }

    static void SortIntervals(List<float> min, List<float> max)
    {
        // An insertion sort by interval start that moves min and max together, keeping each pair
        // aligned. Equal starts keep their insertion order.
        for (int i = 1; i < min.Count; i++)
        {
            float a = min[i], b = max[i];
            int j = i - 1;
            while (j >= 0 && min[j] > a)
            {
                min[j + 1] = min[j];
                max[j + 1] = max[j];
                j--;
            }
            min[j + 1] = a;
            max[j + 1] = b;
        }
    }

    /// <summary>
    /// These are the kinds that can stand in a wall line. Barrels, sandbags, tents, awnings,
    /// benches and cages never block the perimeter, wherever they stand.
    /// </summary>
    static bool IsPerimeter(PropKind kind)
        => kind is PropKind.CarHusk or PropKind.ConcreteBlock or PropKind.Container
            or PropKind.Barricade or PropKind.BarrierGate or PropKind.TireStack or PropKind.IronSheet;
}
