/*
 * Keeps a client-side view of nearby claimed houses, keyed by house id and rebuilt from each
 * HouseStateMessage. Every house in a snapshot replaces its earlier drawing, and a reset snapshot
 * also drops houses that are absent from it. Update waits for the local player, asks for the house
 * list at once, and asks again after every 60 m of horizontal travel. The stored snapshots serve
 * three queries: a ray test that picks the nearest door, container or interactive structure (which
 * Highlight can enlarge), a search of generated city chunks for an unclaimed doorway, and a
 * placement check that repeats server limits and clearances. Container and stall messages are only
 * relayed through the static events.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Client.Houses
{
    /// <summary>
    /// Claimed houses near the player, from HouseStateMessage: draws their doors, containers and
    /// structures, finds what the player looks at, and answers the placement and door-claim
    /// questions of HouseInteraction. Container and stall windows are passed on through its two
    /// events.
    /// </summary>
    public sealed class HouseViewManager : MonoBehaviour
    {
        /// <summary>Gaze reach from the eye; the server allows 3.5–4 m from the feet.</summary>
        private const float GazeReach = 3.2f;
        /// <summary>The server sends houses within 120 m, so the list is asked again well before that.</summary>
        private const float RequestDistance = 60f;
        /// <summary>
        /// Cap on cached chunk layouts. TryFindEmptyDoorway reads a 3×3 block of 9 chunks, so one
        /// search fits. Reaching the cap empties the whole cache rather than evicting a single
        /// entry.
        /// </summary>
        private const int ChunkCacheLimit = 16;

        /// <summary>
        /// Static, so subscribers need no instance. Each event passes a ClientNetEvents message on
        /// unchanged, and nothing is raised when no handler is attached.
        /// </summary>
        public static event Action<ContainerStateMessage> ContainerStateReceived;
        public static event Action<StallStateMessage> StallStateReceived;

        /// <summary>Only its stateless rules are used (container limit per door tier).</summary>
        private static readonly OwnershipService Rules = new OwnershipService(null);

        /// <summary>
        /// Current views by HouseId. Each entry owns a GameObject hierarchy under this object,
        /// which RemoveHouse destroys.
        /// </summary>
        private readonly Dictionary<int, HouseView> houses = new Dictionary<int, HouseView>(16);
        /// <summary>
        /// Generated layouts keyed by WorldCollision.Key of the chunk coordinates. They are valid
        /// only for chunkSeed.
        /// </summary>
        private readonly Dictionary<long, ChunkLayout> chunks = new Dictionary<long, ChunkLayout>(ChunkCacheLimit);
        /// <summary>
        /// Seed the cached layouts belong to. It starts at 0, and any mismatch with GameWorld.Seed
        /// empties the cache.
        /// </summary>
        private long chunkSeed;
        /// <summary>
        /// Null until Update finds the local player. Until then queries use player id 0, which
        /// HasAccess treats as no access.
        /// </summary>
        private PlayerNet local;
        /// <summary>
        /// Where the last house request was sent from. Only its X and Z take part in the distance
        /// check.
        /// </summary>
        private Vector3 lastRequestAt;
        /// <summary>
        /// Piece currently enlarged by Highlight, with its house id (0 for none) in the next field.
        /// RemoveHouse resets both so a destroyed transform is not kept.
        /// </summary>
        private Transform highlighted;
        private int highlightedHouse;

        /// <summary>
        /// Creates an empty child under parent and adds the manager to it. Awake then subscribes to
        /// the network events.
        /// </summary>
        public static HouseViewManager Create(Transform parent)
        {
            GameObject root = new GameObject("HouseViews");
            root.transform.SetParent(parent, false);
            return root.AddComponent<HouseViewManager>();
        }

        private void Awake()
        {
            // Each subscription is removed again in OnDestroy, so the static events keep no
            // handler of a destroyed component.
            ClientNetEvents.HouseStateReceived += OnHouseState;
            ClientNetEvents.ContainerStateReceived += OnContainerState;
            ClientNetEvents.StallStateReceived += OnStallState;
        }

        private void OnDestroy()
        {
            ClientNetEvents.HouseStateReceived -= OnHouseState;
            ClientNetEvents.ContainerStateReceived -= OnContainerState;
            ClientNetEvents.StallStateReceived -= OnStallState;
        }

        private static void OnContainerState(ContainerStateMessage message) => ContainerStateReceived?.Invoke(message);
        private static void OnStallState(StallStateMessage message) => StallStateReceived?.Invoke(message);

        private void Update()
        {
            // The local player may not exist in the first frames, so the lookup repeats each frame
            // until it succeeds. The first request is then sent at once and marks the starting
            // point.
            if (local == null)
            {
                local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
                if (local == null) return;
                local.SendHouseRequest();
                lastRequestAt = local.transform.position;
                return;
            }
            // Height is ignored, so only horizontal travel counts. Example: moving 40 m east and
            // 45 m north gives 1600 + 2025 = 3625, which is at least 3600, so a new request goes
            // out.
            Vector3 delta = local.transform.position - lastRequestAt;
            delta.y = 0f;
            if (delta.sqrMagnitude < RequestDistance * RequestDistance) return;
            local.SendHouseRequest();
            lastRequestAt = local.transform.position;
        }

        private void OnHouseState(HouseStateMessage message)
        {
            // Null Houses counts as an empty list. With Reset set, an empty snapshot removes every
            // house.
            HouseNetInfo[] infos = message.Houses ?? Array.Empty<HouseNetInfo>();
            // A reset snapshot replaces the whole list, so houses now out of range drop off.
            if (message.Reset)
            {
                var keep = new HashSet<int>();
                foreach (HouseNetInfo info in infos) keep.Add(info.HouseId);
                var gone = new List<int>();
                foreach (int id in houses.Keys) if (!keep.Contains(id)) gone.Add(id);
                foreach (int id in gone) RemoveHouse(id);
            }
            foreach (HouseNetInfo info in infos)
            {
                // Ids of 0 or below are skipped and never stored.
                if (info.HouseId <= 0) continue;
                // A known house is torn down completely, losing its highlight, and rebuilt from
                // the new info; no piece is reused.
                RemoveHouse(info.HouseId);
                houses[info.HouseId] = Build(info);
            }
        }

        private void RemoveHouse(int houseId)
        {
            // Unknown ids are ignored, so removal is harmless for houses never built.
            if (!houses.TryGetValue(houseId, out HouseView view)) return;
            houses.Remove(houseId);
            // The highlight is cleared before the hierarchy goes, so ClearHighlight never touches
            // a destroyed transform.
            if (highlightedHouse == houseId) { highlighted = null; highlightedHouse = 0; }
            // Unity carries out Destroy after the current update. The view is already out of the
            // dictionary, so queries stop seeing it immediately.
            Destroy(view.Root);
        }

        // ----------------------------------------------------------------- drawing

        private HouseView Build(HouseNetInfo info)
        {
            // Builds one house: a root named after the id, a hinged door, then one piece per
            // container and per structure. Each piece is registered by id in the view so Highlight
            // can find it.
            var view = new HouseView { Info = info, Root = new GameObject("House_" + info.HouseId) };
            view.Root.transform.SetParent(transform, false);

            // The door turns on its hinge at one end of the doorway; the slab mesh spans 0..1 from
            // the hinge and is scaled to the doorway size.
            float width = info.DoorWidth > 0.1f ? info.DoorWidth : 1f;
            // Like the width, a height of 0.1 m or less falls back to a default, here 2 m.
            // TryGetTarget applies the same rule to find the door's centre.
            float height = info.DoorHeight > 0.1f ? info.DoorHeight : 2f;
            // DoorFacing counts quarter turns about the vertical axis; for example, 1 gives 90°.
            Quaternion facing = Quaternion.Euler(0f, info.DoorFacing * 90f, 0f);
            var hinge = new GameObject("Door").transform;
            hinge.SetParent(view.Root.transform, false);
            // The hinge sits half a width against the facing's right from the door centre. With
            // facing 0 and width 1.2, a door at (10, 0, 5) hinges at (9.4, 0, 5).
            hinge.position = info.DoorPosition - facing * Vector3.right * (width * 0.5f);
            // A broken lock leaves the door hanging open.
            hinge.rotation = facing * Quaternion.Euler(0f, info.DoorOpen || info.DoorBroken ? -90f : 0f, 0f);
            var panel = new GameObject("Panel").transform;
            panel.SetParent(hinge, false);
            // Scaling the panel rather than the hinge keeps the hinge at unit scale, which
            // Highlight sets and ClearHighlight restores.
            panel.localScale = new Vector3(width, height, 1f);
            AddPart(panel, "Slab", HouseVisualFactory.DoorSlab(info.DoorTier), HouseVisualFactory.Wood);
            AddPart(panel, "Trim", HouseVisualFactory.DoorTrim(info.DoorTier), HouseVisualFactory.Metal);
            view.Door = hinge;

            foreach (HouseContainerNet container in info.Containers ?? Array.Empty<HouseContainerNet>())
            {
                // An empty type falls back to "crate", the same default TryGetTarget uses, so the
                // drawn piece and the gaze box agree.
                string type = string.IsNullOrEmpty(container.Type) ? "crate" : container.Type;
                Transform piece = Piece(view.Root.transform, "Container_" + container.Id, container.Position, container.Yaw);
                // Only the "safe" type gets a metal body; every other container body is wood.
                AddPart(piece, "Body", HouseVisualFactory.ContainerBody(type), type == "safe" ? HouseVisualFactory.Metal : HouseVisualFactory.Wood);
                AddPart(piece, "Trim", HouseVisualFactory.ContainerTrim(type), HouseVisualFactory.Metal);
                view.Containers[container.Id] = piece;
            }
            foreach (HouseStructureNet structure in info.Structures ?? Array.Empty<HouseStructureNet>())
            {
                // The wire value is cast to the enum. None is skipped, so it is neither drawn nor
                // registered for highlighting.
                var kind = (HouseStructureKind)structure.Kind;
                if (kind == HouseStructureKind.None) continue;
                Transform piece = Piece(view.Root.transform, "Structure_" + structure.Id, structure.Position, structure.Yaw);
                AddPart(piece, "Body", HouseVisualFactory.StructureBody(kind), HouseVisualFactory.Wood);
                AddPart(piece, "Trim", HouseVisualFactory.StructureTrim(kind), HouseVisualFactory.Metal);
                view.Structures[structure.Id] = piece;
            }
            return view;
        }

        /// <summary>
        /// Parents first, then sets position and a yaw-only rotation in degrees. Because they are
        /// set after parenting, both are world values.
        /// </summary>
        private static Transform Piece(Transform parent, string name, Vector3 position, float yaw)
        {
            var piece = new GameObject(name).transform;
            piece.SetParent(parent, false);
            piece.position = position;
            piece.rotation = Quaternion.Euler(0f, yaw, 0f);
            return piece;
        }

        private static void AddPart(Transform parent, string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            // Assigns the shared mesh and material rather than instance copies, so every piece of
            // a kind uses the same assets.
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // ----------------------------------------------------------------- gaze target

        /// <summary>
        /// The nearest door, container, barrel, stall or interior module hit by the gaze ray within
        /// reach. Fences and barricades are not targets.
        /// </summary>
        public bool TryGetTarget(Vector3 eye, Vector3 forward, out HouseTarget target)
        {
            target = default;
            // best starts at the reach and shrinks with each hit. A later candidate replaces
            // target only when it is entered nearer, so the final value is the nearest piece
            // across all houses.
            float best = GazeReach;
            // Without a local player the id is 0, and HasAccess then denies every house.
            int me = local != null ? local.PlayerId : 0;
            foreach (HouseView view in houses.Values)
            {
                HouseNetInfo info = view.Info;
                // Access is worked out once per house and shared by its door, containers and
                // structures.
                bool access = HasAccess(info, me);
                if (RayHits(eye, forward, DoorBox(info), ref best))
                {
                    // The reported position is the middle of the doorway, half the height above
                    // the door position.
                    float height = info.DoorHeight > 0.1f ? info.DoorHeight : 2f;
                    target = Base(info, HouseTargetKind.Door, info.HouseId, access, info.DoorPosition + Vector3.up * (height * 0.5f));
                    target.DoorOpen = info.DoorOpen; target.DoorBroken = info.DoorBroken;
                    target.DoorHp = info.DoorHp; target.DoorTier = info.DoorTier;
                }
                foreach (HouseContainerNet container in info.Containers ?? Array.Empty<HouseContainerNet>())
                {
                    string type = string.IsNullOrEmpty(container.Type) ? "crate" : container.Type;
                    // The box comes from the same footprint helper the placement check uses, built
                    // from position, size and yaw.
                    Aabb box = HouseItems.Footprint(PlayerNet.ToVec3(container.Position), HouseItems.ContainerSize(type), container.Yaw);
                    if (!RayHits(eye, forward, box, ref best)) continue;
                    // An owner-only container (the safe) opens for the owner alone.
                    target = Base(info, HouseTargetKind.Container, container.Id, access && (!container.OwnerOnly || info.OwnerId == me),
                        HouseVisualFactory.ContainerCenter(type, container.Position));
                    target.ContainerType = type;
                    target.ContainerDisplayName = ItemCatalog.DisplayName(type);
                }
                foreach (HouseStructureNet structure in info.Structures ?? Array.Empty<HouseStructureNet>())
                {
                    var kind = (HouseStructureKind)structure.Kind;
                    // Rain barrels, stalls and interior modules map to their own kinds. Every
                    // other kind, such as fences and barricades, maps to None and is skipped.
                    HouseTargetKind targetKind = kind == HouseStructureKind.RainBarrel ? HouseTargetKind.Barrel
                        : kind == HouseStructureKind.Stall ? HouseTargetKind.Stall
                        : HouseItems.IsInteriorModule(kind) ? HouseTargetKind.Module : HouseTargetKind.None;
                    if (targetKind == HouseTargetKind.None) continue;
                    // The box comes from OwnershipService, the same shape the server checks
                    // against.
                    if (!RayHits(eye, forward, StructureBox(structure), ref best)) continue;
                    target = Base(info, targetKind, structure.Id, access, HouseVisualFactory.StructureCenter(kind, structure.Position));
                    target.StructureKind = kind;
                    target.Water = structure.Water; target.Fuel = structure.Fuel;
                    target.Lit = structure.Lit; target.Hp = structure.Hp;
                }
            }
            return target.Kind != HouseTargetKind.None;
        }

        /// <summary>
        /// Fills the fields common to every target; the caller adds the kind-specific ones.
        /// </summary>
        private static HouseTarget Base(HouseNetInfo info, HouseTargetKind kind, int targetId, bool access, Vector3 position)
        {
            return new HouseTarget
            {
                Kind = kind, HouseId = info.HouseId, OwnerId = info.OwnerId, TargetId = targetId,
                HasAccess = access, Position = position
            };
        }

        /// <summary>
        /// As on the server: camp houses (no owner) are open to all, otherwise the owner and the
        /// guests. Party access is decided by the server alone.
        /// </summary>
        private static bool HasAccess(HouseNetInfo info, int playerId)
        {
            // Ids of 0 or below have no access even to camp houses.
            if (playerId <= 0) return false;
            if (info.OwnerId == 0 || info.OwnerId == playerId) return true;
            // A null guest list counts as no guests.
            return info.Guests != null && Array.IndexOf(info.Guests, playerId) >= 0;
        }

        private static Aabb DoorBox(HouseNetInfo info)
        {
            // Wraps the snapshot in a temporary record so OwnershipService computes the box.
            // Fields not copied keep their defaults.
            return OwnershipService.DoorAabb(new HouseRecord
            {
                DoorPosition = PlayerNet.ToVec3(info.DoorPosition), DoorFacing = info.DoorFacing,
                DoorWidth = info.DoorWidth, DoorHeight = info.DoorHeight
            });
        }

        private static Aabb StructureBox(HouseStructureNet structure)
        {
            // Same approach for structures: only kind, position and yaw reach the box computation.
            return OwnershipService.StructureAabb(new HouseStructureRecord
            {
                Kind = (HouseStructureKind)structure.Kind, Position = PlayerNet.ToVec3(structure.Position), Yaw = structure.Yaw
            });
        }

        /// <summary>
        /// Slab test of a ray against a box. On a hit nearer than best, best becomes the entry
        /// distance (0 when the ray starts inside).
        /// </summary>
        private static bool RayHits(Vector3 origin, Vector3 direction, Aabb box, ref float best)
        {
            // enter starts at 0, cutting off hits behind the origin. exit starts at best,
            // rejecting boxes entered beyond the current nearest. Example: best 3.2, box entered
            // at 2.0 and left at 2.5; all three slabs leave 2.0 ≤ 2.5, so best becomes 2.0.
            float enter = 0f, exit = best;
            if (!Slab(origin.x, direction.x, box.Min.X, box.Max.X, ref enter, ref exit)) return false;
            if (!Slab(origin.y, direction.y, box.Min.Y, box.Max.Y, ref enter, ref exit)) return false;
            if (!Slab(origin.z, direction.z, box.Min.Z, box.Max.Z, ref enter, ref exit)) return false;
            // Distances are multiples of the direction's length, so they are metres only for a
            // unit direction.
            best = enter;
            return true;
        }

        /// <summary>Narrows the entry and exit distances to one axis' slab; false once they cross.</summary>
        private static bool Slab(float origin, float direction, float min, float max, ref float enter, ref float exit)
        {
            // A ray parallel to the slab hits only when it runs inside it.
            if (Mathf.Abs(direction) < 1e-6f) return origin >= min && origin <= max;
            // Where the ray crosses the two slab planes. Example: origin 0, direction 0.5, slab
            // 1..2 gives t1 = 2 and t2 = 4.
            float t1 = (min - origin) / direction, t2 = (max - origin) / direction;
            // Min and Max order the crossings, so a negative direction, where t1 exceeds t2, works
            // the same way.
            enter = Mathf.Max(enter, Mathf.Min(t1, t2));
            exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            return enter <= exit;
        }

        public void Highlight(HouseTarget target)
        {
            // Finds the piece for the target: the door hinge, or a container or structure by
            // TargetId. An unknown house or id leaves next null, which just clears the highlight.
            Transform next = null;
            if (houses.TryGetValue(target.HouseId, out HouseView view))
            {
                if (target.Kind == HouseTargetKind.Door) next = view.Door;
                else if (target.Kind == HouseTargetKind.Container) view.Containers.TryGetValue(target.TargetId, out next);
                else view.Structures.TryGetValue(target.TargetId, out next);
            }
            // Returns early for the same piece, so calling this every frame does not reset and
            // reapply the scale.
            if (next == highlighted) return;
            ClearHighlight();
            // A slight swell marks the piece under the gaze.
            highlighted = next;
            highlightedHouse = next != null ? target.HouseId : 0;
            // The door swells through its hinge, so the panel grows away from the hinge edge.
            if (highlighted != null) highlighted.localScale = Vector3.one * 1.04f;
        }

        public void ClearHighlight()
        {
            // Restores unit scale, the scale every piece and hinge is built with.
            if (highlighted != null) highlighted.localScale = Vector3.one;
            highlighted = null;
            highlightedHouse = 0;
        }

        // ----------------------------------------------------------------- ownership and placement

        /// <summary>Counts the houses this client knows of, i.e. those within the server's 120 m.</summary>
        public int CountHousesOwnedBy(int playerId)
        {
            // A player id of 0 or below always gives 0.
            int count = 0;
            foreach (HouseView view in houses.Values)
                if (playerId > 0 && view.Info.OwnerId == playerId) count++;
            return count;
        }

        /// <summary>
        /// The nearest doorway within range (horizontally) of an intact building that nobody has
        /// claimed yet, from the same generated layout the server uses.
        /// </summary>
        public bool TryFindEmptyDoorway(Vector3 origin, float range, out BuildingRecord building, out int doorwayIndex, out Vector3 doorwayPosition)
        {
            building = null; doorwayIndex = -1; doorwayPosition = Vector3.zero;
            // Only buildings of houses in the current snapshot count as claimed.
            var claimed = new HashSet<uint>();
            foreach (HouseView view in houses.Values) claimed.Add(view.Info.BuildingId);
            // Chunk coordinates of the origin, from the floored position and
            // CityGenerator.ChunkSize.
            int cx = CityGenerator.FloorDiv(Mathf.FloorToInt(origin.x), CityGenerator.ChunkSize);
            int cz = CityGenerator.FloorDiv(Mathf.FloorToInt(origin.z), CityGenerator.ChunkSize);
            // Doorways farther than range are never chosen. Ties go to the later doorway, because
            // only strictly greater distances are skipped.
            float best = range;
            // Buildings can reach over a chunk edge, so the neighbouring chunks are searched too.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    ChunkLayout layout = Layout(cx + dx, cz + dz);
                    Search(layout.Buildings, origin, claimed, ref best, ref building, ref doorwayIndex, ref doorwayPosition);
                    // Both building lists of each chunk are searched with the same rules.
                    Search(layout.OwnedBuildings, origin, claimed, ref best, ref building, ref doorwayIndex, ref doorwayPosition);
                }
            return building != null;
        }

        private static void Search(List<BuildingRecord> list, Vector3 origin, HashSet<uint> claimed, ref float best,
            ref BuildingRecord building, ref int doorwayIndex, ref Vector3 doorwayPosition)
        {
            foreach (BuildingRecord record in list)
            {
                // Skips null records, ruined buildings, buildings with no doorways and claimed
                // ones.
                if (record == null || record.IsRuined || record.Doorways == null || claimed.Contains(record.Id)) continue;
                for (int i = 0; i < record.Doorways.Length; i++)
                {
                    Vector3 door = PlayerNet.ToVector3(record.Doorways[i].Position);
                    float dx = door.x - origin.x, dz = door.z - origin.z;
                    // Horizontal distance only; a doorway on another floor counts as near.
                    float distance = Mathf.Sqrt(dx * dx + dz * dz);
                    if (distance > best) continue;
                    best = distance; building = record; doorwayIndex = i; doorwayPosition = door;
                }
            }
        }

        private ChunkLayout Layout(int chunkX, int chunkZ)
        {
            // Generated layouts are kept for a few chunks around the player; a new seed drops them.
            if (chunkSeed != GameWorld.Seed) { chunks.Clear(); chunkSeed = GameWorld.Seed; }
            // Chunk coordinates are combined into the single key the collision code uses.
            long key = WorldCollision.Key(chunkX, chunkZ);
            if (chunks.TryGetValue(key, out ChunkLayout layout)) return layout;
            // When the cache is full it is emptied, not trimmed, and the requested chunk is
            // regenerated into it.
            if (chunks.Count >= ChunkCacheLimit) chunks.Clear();
            layout = CityGenerator.GenerateChunk(GameWorld.Seed, chunkX, chunkZ);
            chunks[key] = layout;
            return layout;
        }

        /// <summary>
        /// The house with access that would take the item at this point: the one around the point
        /// for containers and interior modules, the nearest within 8 m of its walls for outdoor
        /// structures. fits repeats the server's checks it can make from the snapshot; the server
        /// still decides.
        /// </summary>
        public bool TryFindPlacementHouse(string itemId, Vector3 position, float yaw, out int houseId, out bool fits)
        {
            houseId = 0; fits = false;
            // Containers take their size from the container table. Other items must be known
            // structures, or the method returns false.
            bool container = HouseItems.IsContainerItem(itemId);
            HouseStructureKind kind = HouseStructureKind.None;
            Vec3 size;
            if (container) size = HouseItems.ContainerSize(itemId);
            else if (!HouseItems.TryGetStructure(itemId, out kind, out size)) return false;
            // Containers and interior modules must go inside a house; everything else goes
            // outside.
            bool interior = container || HouseItems.IsInteriorModule(kind);
            Vec3 point = PlayerNet.ToVec3(position);
            int me = local != null ? local.PlayerId : 0;

            HouseView found = null;
            float nearest = float.MaxValue;
            foreach (HouseView view in houses.Values)
            {
                // Houses the local player cannot use are never candidates.
                if (!HasAccess(view.Info, me)) continue;
                Aabb bounds = Bounds(view.Info);
                if (interior)
                {
                    // Indoors, the point must lie at least 0.3 m inside the walls in X and Z. The
                    // first such house wins.
                    if (bounds.ExpandedXZ(-0.3f).Contains(point)) { found = view; break; }
                    continue;
                }
                // Outdoors, the point must lie within StructureRadius of the bounds in X and Z.
                if (!bounds.ExpandedXZ(OwnershipService.StructureRadius).Contains(point)) continue;
                // Distance from the point to the footprint rectangle, 0 inside it. Example: bounds
                // X 0..10, point X 12, Z inside gives dx 2, dz 0, distance 4. Squared values are
                // enough for comparing.
                float dx = Mathf.Max(0f, Mathf.Max(bounds.Min.X - point.X, point.X - bounds.Max.X));
                float dz = Mathf.Max(0f, Mathf.Max(bounds.Min.Z - point.Z, point.Z - bounds.Max.Z));
                float distance = dx * dx + dz * dz;
                if (distance < nearest) { nearest = distance; found = view; }
            }
            if (found == null) return false;
            houseId = found.Info.HouseId;
            // The footprint uses the point, the item's size and the requested yaw.
            fits = Fits(found.Info, HouseItems.Footprint(point, size, yaw), point, container, interior);
            return true;
        }

        private bool Fits(HouseNetInfo info, Aabb box, Vec3 point, bool container, bool interior)
        {
            // Null arrays count as empty.
            int containers = info.Containers != null ? info.Containers.Length : 0;
            int structures = info.Structures != null ? info.Structures.Length : 0;
            // The container limit depends on the door tier, while structures share one fixed
            // limit. Reaching either limit fails at once.
            if (container ? containers >= Rules.MaxContainersFor(info.DoorTier) : structures >= OwnershipService.MaxStructuresPerHouse) return false;
            if (!interior)
            {
                // Outdoor pieces keep off every house and leave a gap to their own walls.
                if (box.Overlaps(Bounds(info).ExpandedXZ(OwnershipService.DoorThickness))) return false;
                // Checks every known house, its own included, so outdoor pieces never overlap any
                // house.
                foreach (HouseView other in houses.Values)
                    if (Bounds(other.Info).Overlaps(box)) return false;
            }
            // The doorway keeps a 2.4 m square clear plus 0.8 m (inside) or 1 m (outside) around it.
            float margin = interior ? 0.8f + 1.2f : 1f + 1.2f;
            Vec3 door = PlayerNet.ToVec3(info.DoorPosition);
            // Example: interior placement (margin 2) at a door at (5, 0, 5) with height 2.2 gives
            // a zone spanning X 3..7, Z 3..7 and Y 0..2.7.
            var zone = new Aabb(new Vec3(door.X - margin, door.Y, door.Z - margin),
                new Vec3(door.X + margin, door.Y + Mathf.Max(2f, info.DoorHeight) + 0.5f, door.Z + margin));
            if (zone.Overlaps(box)) return false;
            foreach (HouseContainerNet other in info.Containers ?? Array.Empty<HouseContainerNet>())
            {
                Aabb taken = HouseItems.Footprint(PlayerNet.ToVec3(other.Position), HouseItems.ContainerSize(other.Type), other.Yaw);
                // A 0.1 m gap is kept around every existing container.
                if (box.Overlaps(taken.ExpandedXZ(0.1f))) return false;
            }
            foreach (HouseStructureNet other in info.Structures ?? Array.Empty<HouseStructureNet>())
                if (box.Overlaps(StructureBox(other).ExpandedXZ(0.1f))) return false;
            // Walls and props of the world, probed just above the floor like the server does.
            float radius = container ? 0.3f : 0.35f, height = container ? 0.4f : 0.5f;
            // A capsule starting 0.05 m above the point, thinner and shorter for containers, is
            // tested against the world collision grid. Any overlap fails.
            return !GameWorld.Collision.Grid.OverlapsCapsule(new Vec3(point.X, point.Y + 0.05f, point.Z), radius, height, float.NegativeInfinity);
        }

        private static Aabb Bounds(HouseNetInfo info)
        {
            return new Aabb(PlayerNet.ToVec3(info.BoundsMin), PlayerNet.ToVec3(info.BoundsMax));
        }

        /// <summary>
        /// A snapshot plus the objects drawn for it. Door is the hinge transform, and both
        /// dictionaries map ids to their pieces for Highlight.
        /// </summary>
        private sealed class HouseView
        {
            public HouseNetInfo Info;
            public GameObject Root;
            public Transform Door;
            public readonly Dictionary<int, Transform> Containers = new Dictionary<int, Transform>();
            public readonly Dictionary<int, Transform> Structures = new Dictionary<int, Transform>();
        }
    }
}
