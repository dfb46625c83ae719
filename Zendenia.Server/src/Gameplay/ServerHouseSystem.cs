/*
 * Keeps the server's house records, their saving to disk and their collision shapes in step with
 * each other. The constructor builds the store and the ownership and container services, and both
 * services report edits through OnChanged. Initialize must then run once: it loads records, sets
 * up the public inn, hooks the loot spawner's claim check, publishes colliders, registers commands
 * and starts networking. Tick runs barrel and stove updates on one-second timers and saves only
 * when something changed, waiting at least five seconds of accumulated time. The remaining methods
 * answer world queries: finding a building by id, finding the nearest unclaimed doorway, and
 * checking whether a point is near a road.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Persistence;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Adapters;

namespace Zendenia.Server.Gameplay
{
    public sealed class ServerHouseSystem
    {
        /// <summary>
        /// Measured in seconds of accumulated Tick time; they gate barrel updates, stove updates
        /// and deferred saves.
        /// </summary>
        private const float BarrelTickInterval = 1f;
        private const float SaveDelay = 5f;
        private const float StoveTickInterval = 1f;

        private readonly ServerRuntime runtime;
        private readonly HouseStore store;
        /// <summary>
        /// Created in Initialize and null until then, which is why Shutdown checks it.
        /// </summary>
        private ServerHouseNet net;
        private float barrelTimer;
        private float stoveTimer;
        /// <summary>
        /// Keeps counting while nothing is dirty, so the first change after a quiet spell of five
        /// seconds or more is saved on the very next Tick.
        /// </summary>
        private float saveTimer;
        private bool dirty;
        /// <summary>
        /// Scratch collections are reused between calls instead of being allocated each time.
        /// </summary>
        private readonly List<Aabb> colliderScratch = new List<Aabb>(16);
        /// <summary>
        /// Ids whose "house:&lt;id&gt;" dynamic collider is currently registered with the collision
        /// world.
        /// </summary>
        private readonly HashSet<int> knownHouses = new HashSet<int>();
        private readonly List<int> staleHouses = new List<int>(8);
        /// <summary>
        /// Holds buildings from all loaded chunks keyed by id, so a building listed in several
        /// chunks is checked once; each claim search clears it.
        /// </summary>
        private readonly Dictionary<uint, BuildingRecord> buildingScratch =
            new Dictionary<uint, BuildingRecord>(32);

        public OwnershipService Ownership { get; private set; }
        public HouseContainerService Containers { get; private set; }
        public string StorePath { get { return store.Path; } }
        public int HouseCount { get { return Ownership == null ? 0 : Ownership.Count; } }
        public event Action Changed;

        public ServerHouseSystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException("runtime");
            store = new HouseStore(runtime.DataDirectory, "houses.jsonl");
            // Passing OnChanged as the callback means every edit made through either service marks
            // the data dirty and refreshes colliders.
            Ownership = new OwnershipService(runtime.Items.Inventories, OnChanged);
            Containers = new HouseContainerService(Ownership, runtime.Items.Inventories, OnChanged);
        }

        public void Initialize()
        {
            List<HouseRecord> loaded = store.Load();
            Ownership.Load(loaded);
            EnsureMillInn();
            // From here on the loot spawner asks this system whether a point lies inside a claimed
            // house.
            runtime.Items.LootSpawner.IsPointClaimed = IsPointClaimed;
            RefreshColliders();
            Commands.HouseCommands.Register(runtime.Commands, runtime);
            // Networking starts last, after records, colliders and commands are ready.
            net = new ServerHouseNet(runtime, this);
            net.Initialize();
            Log.Info("[Houses] Загружено домов: " + Ownership.Count + " (" + store.Path + ")");
        }

        private void EnsureMillInn()
        {
            // The layout depends on the world seed; Inn may still be null, in which case setup
            // stops.
            MillHillGen.EnsureLayout(runtime.Config.WorldSeed);
            BuildingRecord inn = MillHillGen.Inn;
            if (inn == null) return;
            HouseRecord rec = Ownership.AddPublicHouse(
                inn, "Дом сдачи спальников", 1, false);
            if (rec == null) return;
            if (rec.DoorOpen) { rec.DoorOpen = false; MarkChanged(); }
            // Existing beds and sleeping bags are removed before six bags are added, so running
            // this on every start does not pile up duplicates.
            rec.Structures.RemoveAll(
                s => s.Kind == HouseStructureKind.Bed
                  || s.Kind == HouseStructureKind.SleepingBag);
            // b is the middle of the footprint on the ground plane, the average of its minimum and
            // maximum X and Z.
            Vec3 b = new Vec3(inn.Footprint.X + inn.Footprint.MaxX,
                              0f, inn.Footprint.Z + inn.Footprint.MaxZ) * 0.5f;
            // o points from the door toward the centre, flattened to the ground plane.
            Vec3 o = b - rec.DoorPosition;
            o.Y = 0f;
            // If the door sits on the centre there is no usable direction, so +Z is used.
            if (o.LengthSquared < 0.01f) o = new Vec3(0f, 0f, 1f);
            o = o.Normalized;
            // Snaps to the dominant axis; for example (0.6, 0, 0.8) becomes (0, 0, 1).
            o = System.Math.Abs(o.X) >= System.Math.Abs(o.Z)
                ? new Vec3(o.X >= 0f ? 1f : -1f, 0f, 0f)
                : new Vec3(0f, 0f, o.Z >= 0f ? 1f : -1f);
            // right is o turned a quarter turn on the ground plane; for o = (0, 0, 1) it is (1, 0,
            // 0).
            Vec3 right = new Vec3(o.Z, 0f, -o.X);
            float rot = o.X != 0f ? 90f : 0f;
            // Two rows, 2.2 and 4.2 units in from the door, each with three bags at -2.2, 0 and
            // +2.2 to the side, raised 0.03 units.
            for (int b2 = 0; b2 < 2; b2++)
                for (int side = -1; side <= 1; side++)
                {
                    Vec3 at = rec.DoorPosition + o * (2.2f + b2 * 2.0f)
                            + right * (side * 2.2f) + new Vec3(0f, 0.03f, 0f);
                    rec.AddStructure(HouseStructureKind.SleepingBag, at, rot,
                        HouseItems.StructureHp(HouseStructureKind.SleepingBag));
                }
            // Called every time, so each Initialize leaves the data dirty and causes a save.
            MarkChanged();
            Log.Info("[Houses] Холм Мельниц: гостиница с кроватью готова к аренде.");
        }

        public void Tick(float deltaSeconds)
        {
            // Barrels are timed by wall-clock Unix seconds, not by the accumulated delta.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A negative delta is clamped to zero so the timers never run backwards.
            barrelTimer += UnityEngine.Mathf.Max(0f, deltaSeconds);
            if (barrelTimer >= BarrelTickInterval)
            {
                // The timer is reset rather than reduced, so a long frame gives only one update
                // and the extra time is dropped.
                barrelTimer = 0f;
                Ownership.TickBarrels(now);
            }
            stoveTimer += UnityEngine.Mathf.Max(0f, deltaSeconds);
            if (stoveTimer >= StoveTickInterval)
            {
                stoveTimer = 0f;
                // Stoves always advance by exactly one second per update, whatever the real
                // elapsed time was.
                TickStoves(1f);
            }
            saveTimer += UnityEngine.Mathf.Max(0f, deltaSeconds);
            if (dirty && saveTimer >= SaveDelay) Save();
        }

        public void Shutdown()
        {
            if (net != null) net.Shutdown();
            // Saves even when nothing is dirty.
            Save();
        }

        private void TickStoves(float deltaSeconds)
        {
            bool changed = false;
            foreach (HouseRecord rec in Ownership.All)
            {
                if (rec == null || rec.Structures == null) continue;
                for (int i = 0; i < rec.Structures.Count; i++)
                {
                    HouseStructureRecord s = rec.Structures[i];
                    // Only lit stoves are updated; unlit stoves keep their fuel unchanged.
                    if (s != null && s.Kind == HouseStructureKind.Stove && s.Lit)
                    {
                        int fuelBefore = s.Fuel;
                        bool litBefore = s.Lit;
                        HomeModuleService.TickStove(s, deltaSeconds);
                        // A change counts only if fuel or the lit flag differs after the update.
                        if (s.Fuel != fuelBefore || s.Lit != litBefore) changed = true;
                    }
                }
            }
            // Marks the data changed once per pass, however many stoves changed.
            if (changed) MarkChanged();
        }

        public void Save()
        {
            store.Save(Ownership.All);
            dirty = false;
            saveTimer = 0f;
        }

        private void OnChanged()
        {
            dirty = true;
            // Every change rebuilds colliders for all houses, so the cost grows with the number of
            // houses.
            RefreshColliders();
            Changed?.Invoke();
        }

        public void MarkChanged()
        {
            OnChanged();
        }

        private void RefreshColliders()
        {
            // Drops ids of houses that no longer exist, so their keys are found as stale below.
            knownHouses.RemoveWhere(
                id => Ownership.Get(id) == null);
            foreach (HouseRecord rec in Ownership.All)
            {
                colliderScratch.Clear();
                Ownership.CollectColliders(rec, colliderScratch);
                // Copied into a new list because colliderScratch is cleared and reused for the
                // next house.
                GameWorld.Collision.SetDynamic(
                    "house:" + rec.Id,
                    new List<Aabb>(colliderScratch));
                knownHouses.Add(rec.Id);
            }
            staleHouses.Clear();
            // Any "house:" key whose id is not in knownHouses belongs to a removed house and gets
            // unregistered.
            foreach (string key in GameWorld.Collision.DynamicKeys)
            {
                if (!key.StartsWith("house:", StringComparison.Ordinal)) continue;
                int id;
                // Keys with a non-numeric suffix are left alone.
                if (!int.TryParse(key.Substring("house:".Length), out id)) continue;
                if (!knownHouses.Contains(id)) staleHouses.Add(id);
            }
            for (int i = 0; i < staleHouses.Count; i++)
            {
                GameWorld.Collision.RemoveDynamic("house:" + staleHouses[i]);
                knownHouses.Remove(staleHouses[i]);
            }
            GameWorld.Collision.RebuildIfDirty();
        }

        public bool IsPointClaimed(Vec3 point)
        {
            return Ownership.IsPointClaimed(point);
        }

        public bool TryFindBuilding(uint buildingId, out BuildingRecord building)
        {
            building = null;
            // Id 0 is treated as "no building".
            if (buildingId == 0U) return false;
            // Searches only loaded chunks; the first match wins, with Buildings checked before
            // OwnedBuildings in each chunk.
            foreach (ChunkLayout layout in runtime.World.LoadedChunkLayouts)
            {
                if (layout == null) continue;
                if (TryFindIn(layout.Buildings, buildingId, out building)) return true;
                if (TryFindIn(layout.OwnedBuildings, buildingId, out building)) return true;
            }
            return false;
        }

        private static bool TryFindIn(
            List<BuildingRecord> list, uint buildingId, out BuildingRecord building)
        {
            building = null;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                BuildingRecord rec = list[i];
                if (rec != null && rec.Id == buildingId)
                {
                    building = rec;
                    return true;
                }
            }
            return false;
        }

        public bool TryFindClaimTarget(
            Vec3 position, out BuildingRecord building, out int doorwayIndex)
        {
            building = null;
            doorwayIndex = -1;
            // Only doorways within 2.0 units count; a later doorway at exactly the same distance
            // replaces the earlier one.
            float bestDistance = 2.0f;
            foreach (ChunkLayout layout in runtime.World.LoadedChunkLayouts)
                if (layout != null) CollectBuildings(layout);
            foreach (BuildingRecord rec in buildingScratch.Values)
            {
                if (rec == null || rec.IsRuined) continue;
                HouseRecord owned;
                // Buildings that already belong to a house cannot be claimed.
                if (Ownership.TryGetByBuilding(rec.Id, out owned)) continue;
                DoorwayRecord[] doorways = rec.Doorways ?? Array.Empty<DoorwayRecord>();
                for (int i = 0; i < doorways.Length; i++)
                {
                    float dx = doorways[i].Position.X - position.X;
                    float dz = doorways[i].Position.Z - position.Z;
                    // Uses horizontal distance only; height is ignored.
                    float distance = UnityEngine.Mathf.Sqrt(dx * dx + dz * dz);
                    if (distance > bestDistance) continue;
                    bestDistance = distance;
                    building = rec;
                    doorwayIndex = i;
                }
            }
            // Cleared so the next call starts with an empty set.
            buildingScratch.Clear();
            return building != null;
        }

        private void CollectBuildings(ChunkLayout chunk)
        {
            if (chunk.Buildings != null)
                for (int i = 0; i < chunk.Buildings.Count; i++)
                {
                    BuildingRecord rec = chunk.Buildings[i];
                    if (rec != null && !buildingScratch.ContainsKey(rec.Id))
                        buildingScratch[rec.Id] = rec;
                }
            if (chunk.OwnedBuildings != null)
                for (int i = 0; i < chunk.OwnedBuildings.Count; i++)
                {
                    BuildingRecord rec = chunk.OwnedBuildings[i];
                    if (rec != null && !buildingScratch.ContainsKey(rec.Id))
                        buildingScratch[rec.Id] = rec;
                }
        }

        public bool IsRoad(Vec3 point)
        {
            // Chunks are 32 units wide and floor is used, so X = -1 falls in chunk -1 and X = 31.9
            // in chunk 0.
            int cx = UnityEngine.Mathf.FloorToInt(point.X / 32f);
            int cz = UnityEngine.Mathf.FloorToInt(point.Z / 32f);
            foreach (ChunkLayout chunk in runtime.World.LoadedChunkLayouts)
            {
                if (chunk == null || chunk.ChunkX != cx || chunk.ChunkZ != cz) continue;
                // Local cell index, clamped to 0–31 to guard against rounding at the chunk edge.
                int x = UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.FloorToInt(point.X - chunk.WorldMinX), 0, 31);
                int z = UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.FloorToInt(point.Z - chunk.WorldMinZ), 0, 31);
                // RoadCells is stored row by row, 32 cells per row, indexed z * 32 + x.
                if (chunk.RoadCells[z * 32 + x] != 0) return true;
                const int margin = 1;
                // Checks the 3×3 block of cells around the point, but only inside this chunk;
                // neighbours across a chunk border are skipped.
                for (int dz = -margin; dz <= margin; dz++)
                    for (int dx = -margin; dx <= margin; dx++)
                    {
                        int px = x + dx, pz = z + dz;
                        if (px < 0 || pz < 0 || px >= 32 || pz >= 32) continue;
                        if (chunk.RoadCells[pz * 32 + px] != 0) return true;
                    }
                return false;
            }
            // Returns false when the point's chunk is not loaded.
            return false;
        }

        public PlayerNet FindPlayerNet(int playerId)
        {
            // Looks the player up among players currently online in the runtime.
            return runtime.FindOnline(playerId);
        }

        public Vec3 NetPosition(PlayerNet net)
        {
            // Converts the player object's engine transform position into the core Vec3 type.
            return PlayerNet.ToVec3(net.transform.position);
        }

        public InventoryService Inventories
        {
            get { return runtime.Items.Inventories; }
        }
    }
}
