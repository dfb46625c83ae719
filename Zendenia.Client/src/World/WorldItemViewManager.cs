/*
 * Mirrors server-announced world items as spinning, bobbing marker meshes, one per net id, with
 * Mirror handlers registered on wake and again on each ClientStarted. A snapshot can reset the
 * whole set before adding or updating items in bulk. A single event either removes one item or
 * adds or updates it. When no server is active locally, each item also gets a box in the shared
 * collision grid under the key "item:<id>", kept in step on add, move, remove and clear.
 * TryGetLookTarget scores items within 4 m by gaze and distance, with rays through that grid.
 * Highlight scales and brightens one item, using uint.MaxValue as "none".
 */
using System.Collections.Generic;
using Zendenia.Net;
using Mirror;
using Zendenia.Net.Messages;
using Zendenia.Client.UI;
using Zendenia.Core.Inventory;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zendenia.Client.World
{
    public sealed class WorldItemViewManager : MonoBehaviour
    {
        /// <summary>
        /// Any other kind adds or updates the item.
        /// </summary>
        private const byte EventRemoved = 1;

        private readonly Dictionary<uint, View> views = new Dictionary<uint, View>(128);
        /// <summary>
        /// One mesh is shared by every item and outline; it is destroyed in OnDestroy.
        /// </summary>
        private Mesh mesh;
        /// <summary>
        /// uint.MaxValue means nothing is highlighted.
        /// </summary>
        private uint highlighted = uint.MaxValue;
        public static WorldItemViewManager Instance { get; private set; }
        public int Count { get { return views.Count; } }

        public static WorldItemViewManager Create(Transform parent)
        {
            GameObject root = new GameObject("WorldItems");
            root.transform.SetParent(parent, false);
            return root.AddComponent<WorldItemViewManager>();
        }

        private void Awake()
        {
            Instance = this;
            mesh = BuildMesh();
            // Регистрация и сейчас (ClientStarted мог уже сработать),
            // и на каждом следующем подключении.
            RegisterHandlers();
            ClientNetEvents.ClientStarted += RegisterHandlers;
        }

        public void RegisterHandlers()
        {
            // Unregistering first means repeated calls leave exactly one handler per message type;
            // the false argument lets them run without authentication.
            NetworkClient.UnregisterHandler<WorldItemEventMessage>();
            NetworkClient.UnregisterHandler<WorldItemsSnapshotMessage>();
            NetworkClient.RegisterHandler<WorldItemEventMessage>(OnWorldItemEvent, false);
            NetworkClient.RegisterHandler<WorldItemsSnapshotMessage>(OnWorldItemsSnapshot, false);
        }

        private void OnDestroy()
        {
            // Unsubscribing stops ClientStarted from calling back into a destroyed manager.
            ClientNetEvents.ClientStarted -= RegisterHandlers;
            NetworkClient.UnregisterHandler<WorldItemEventMessage>();
            NetworkClient.UnregisterHandler<WorldItemsSnapshotMessage>();
            foreach (KeyValuePair<uint, View> pair in views)
            {
                // Each item's collider is cleared before its view is dropped; the grid is rebuilt
                // once, after the loop.
                ClearCollider(pair.Key);
                if (pair.Value.Root != null) { Destroy(pair.Value.Root); }
            }
            views.Clear();
            // Коллайдеры предметов сняты — сетку надо явно перестроить.
            Zendenia.Core.World.GameWorld.Collision.RebuildIfDirty();
            if (mesh != null) { Destroy(mesh); }
            if (Instance == this) { Instance = null; }
        }

        private void Update()
        {
            float now = Time.time;
            Camera cam = Camera.main;
            foreach (KeyValuePair<uint, View> pair in views)
            {
                View view = pair.Value;
                if (view.Root == null) { continue; }
                bool visible = cam == null || ChunkRenderer.IsWithinDrawDistance(cam.transform.position, view.Root.transform.position);
                if (view.Root.activeSelf != visible) { view.Root.SetActive(visible); }
                if (!visible) { continue; }
                // Yaw is set outright each frame: a per-item offset of Phase × 20° plus 14° per
                // second.
                view.Root.transform.rotation = Quaternion.Euler(0f, view.Phase * 20f + now * 14f, 0f);
                Vector3 pos = view.Root.transform.position;
                // Bobs ±0.025 m around BaseY, with a period of 2π/1.8 ≈ 3.5 s; Phase keeps items
                // out of step.
                pos.y = view.BaseY + Mathf.Sin(now * 1.8f + view.Phase) * 0.025f;
                view.Root.transform.position = pos;
            }
        }

        private void OnWorldItemsSnapshot(WorldItemsSnapshotMessage message)
        {
            // A reset also forgets the highlight, since that view has just been destroyed.
            if (message.Reset) { ClearAll(); highlighted = uint.MaxValue; }
            int count = message.Ids != null ? message.Ids.Length : 0;
            for (int i = 0; i < count; i++)
            {
                // The loop stops at the first index missing from any required parallel array. Yaws
                // are optional and default to 0.
                if (message.ItemIds == null || i >= message.ItemIds.Length
                    || message.Counts == null || i >= message.Counts.Length
                    || message.Positions == null || i >= message.Positions.Length) { break; }
                AddOrUpdate(message.Ids[i], message.ItemIds[i], message.Counts[i], message.Positions[i],
                    message.Yaws != null && i < message.Yaws.Length ? message.Yaws[i] : 0f);
            }
        }

        private void OnWorldItemEvent(WorldItemEventMessage message)
        {
            if (message.Kind == EventRemoved) { RemoveView(message.NetId); return; }
            AddOrUpdate(message.NetId, message.ItemId, message.Count, message.Position, message.Yaw);
        }

        private void AddOrUpdate(uint netId, string itemId, int count, Vector3 position, float yaw)
        {
            // Entries with net id 0, an empty item id, a count of zero or less, or an id not in
            // the catalog are skipped. A zero count therefore does not remove an existing view.
            if (netId == 0 || string.IsNullOrEmpty(itemId) || count <= 0) { return; }
            ItemDef item;
            if (!ItemCatalog.TryGet(itemId, out item)) { return; }
            View view;
            if (views.TryGetValue(netId, out view))
            {
                // An existing view only gets new data, position and collider; its material, colour
                // and spin stay as first built.
                view.ItemId = itemId;
                view.Count = count;
                view.Root.transform.position = position;
                view.BaseY = position.y;
                ApplyCollider(netId, position);
                return;
            }
            GameObject root = new GameObject(string.Format("WorldItem_{0}_{1}", netId, itemId));
            root.transform.SetParent(transform, false);
            root.transform.position = position;
            // A random extra yaw is added so neighbouring items don't line up.
            root.transform.rotation = Quaternion.Euler(0f, yaw + Random.Range(0f, 360f), 0f);
            MeshFilter filter = root.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = ItemVisuals.WorldMaterial(item.Category);
            // Shadows and probes are turned off for these small markers.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

            GameObject outlineRoot = new GameObject("Outline");
            outlineRoot.transform.SetParent(root.transform, false);
            // The outline is a child of root, so the highlight scale multiplies it too: 1.16 ×
            // 1.12.
            outlineRoot.transform.localScale = Vector3.one * 1.12f;
            MeshFilter outlineFilter = outlineRoot.AddComponent<MeshFilter>();
            outlineFilter.sharedMesh = mesh;
            MeshRenderer outline = outlineRoot.AddComponent<MeshRenderer>();
            outline.sharedMaterial = ItemVisuals.WorldOutlineMaterial(item.Category);
            outline.shadowCastingMode = ShadowCastingMode.Off;
            outline.receiveShadows = false;
            outline.lightProbeUsage = LightProbeUsage.Off;
            outline.reflectionProbeUsage = ReflectionProbeUsage.Off;

            view = new View
            {
                NetId = netId, ItemId = itemId, Count = count, Root = root, Renderer = renderer, Outline = outline,
                Block = new MaterialPropertyBlock(), BaseColor = ItemVisuals.CategoryColor(item.Category),
                BaseY = position.y, Phase = Random.Range(0f, 10f)
            };
            views[netId] = view;
            // Sets the unhighlighted colour and alpha through the property block.
            ApplyHighlight(view, false);
            ApplyCollider(netId, position);
        }

        private void RemoveView(uint netId)
        {
            View view;
            if (!views.TryGetValue(netId, out view)) { return; }
            if (view.Root != null) { Destroy(view.Root); }
            views.Remove(netId);
            ClearCollider(netId);
            // Forgets the highlight so Highlight won't look up a removed id.
            if (highlighted == netId) { highlighted = uint.MaxValue; }
        }

        private void ClearAll()
        {
            foreach (KeyValuePair<uint, View> pair in views)
            {
                ClearCollider(pair.Key);
                if (pair.Value.Root != null) { Destroy(pair.Value.Root); }
            }
            views.Clear();
            // The grid is rebuilt once after every item's collider is removed.
            Zendenia.Core.World.GameWorld.Collision.RebuildIfDirty();
        }

        /// <summary>На хосте коллайдеры предметов ставит сервер; чистый клиент зеркалит их в своей сетке коллизий под ключом «item:&lt;id&gt;».</summary>
        private static void ApplyCollider(uint netId, Vector3 position)
        {
            // When a server is active locally, it places these colliders itself, so nothing is
            // mirrored here.
            if (NetworkServer.active) { return; }
            Zendenia.Core.Math.Aabb box = Zendenia.Core.Inventory.WorldItemCollision.Box(
                new Zendenia.Core.Math.Vec3(position.x, position.y, position.z));
            Zendenia.Core.World.WorldCollision collision = Zendenia.Core.World.GameWorld.Collision;
            string owner = "item:" + netId;
            System.Collections.Generic.List<Zendenia.Core.Math.Aabb> boxes = new System.Collections.Generic.List<Zendenia.Core.Math.Aabb>(1);
            boxes.Add(box);
            // Each item owns one box under its own key; the grid is rebuilt right away.
            collision.SetDynamic(owner, boxes);
            Zendenia.Core.World.GameWorld.Collision.RebuildIfDirty();
        }

        private static void ClearCollider(uint netId)
        {
            if (NetworkServer.active) { return; }
            // No rebuild happens here; TryGetLookTarget rebuilds before casting rays.
            Zendenia.Core.World.GameWorld.Collision.RemoveDynamic("item:" + netId);
        }

        /// <summary>Предмет, на который смотрит игрок (в 4 м, по конусу взгляда).</summary>
        public bool TryGetLookTarget(Vector3 eye, Vector3 forward, out uint netId, out string itemId, out int count)
        {
            netId = 0;
            itemId = string.Empty;
            count = 0;
            // With no items, or a near-zero forward vector, no target is possible.
            if (views.Count == 0 || forward.sqrMagnitude < 0.0001f) { return false; }
            // Сетка могла измениться после последнего события — перестраиваем перед лучами.
            Zendenia.Core.World.GameWorld.Collision.RebuildIfDirty();
            Vector3 dir = forward.normalized;
            float best = float.NegativeInfinity;
            foreach (KeyValuePair<uint, View> pair in views)
            {
                View view = pair.Value;
                if (view.Root == null) { continue; }
                // The aim point is 0.16 m above the root, level with the top of the mesh's box
                // body.
                Vector3 to = view.Root.transform.position + Vector3.up * 0.16f - eye;
                float dist = to.magnitude;
                if (dist > 4f) { continue; }
                float dot = Vector3.Dot(dir, to / Mathf.Max(0.001f, dist));
                // Within 1.4 m, a cosine of 0.15 (about 81°) is enough; farther away it must be
                // 0.55 (about 57°).
                if (dot < (dist <= 1.4f ? 0.15f : 0.55f)) { continue; }
                Zendenia.Core.Physics.RaycastHit ray = default(Zendenia.Core.Physics.RaycastHit);
                // The ray stops 0.35 m short of the aim point, but is never shorter than 0.1 m.
                // Any hit before that rejects the item.
                if (Zendenia.Core.World.GameWorld.Collision.Grid.Raycast(new Zendenia.Core.Math.Vec3(eye.x, eye.y, eye.z), new Zendenia.Core.Math.Vec3(to.x, to.y, to.z), Mathf.Max(0.1f, dist - 0.35f), ref ray))
                {
                    continue;
                }
                // For example, dot 0.9 at 2 m scores 1.8 − 0.16 = 1.64, beating dot 0.7 at 1 m,
                // which scores 1.4 − 0.08 = 1.32.
                float score = dot * 2f - dist * 0.08f;
                if (score <= best) { continue; }
                best = score;
                netId = view.NetId;
                itemId = view.ItemId;
                count = view.Count;
            }
            // AddOrUpdate never stores net id 0, so 0 here means no item was found.
            return netId != 0;
        }

        public void Highlight(uint netId)
        {
            if (highlighted == netId) { return; }
            View old;
            if (highlighted != uint.MaxValue && views.TryGetValue(highlighted, out old)) { ApplyHighlight(old, false); }
            highlighted = netId;
            View now;
            if (netId != uint.MaxValue && views.TryGetValue(netId, out now)) { ApplyHighlight(now, true); }
        }

        public void ClearHighlight() { Highlight(uint.MaxValue); }

        /// <summary>
        /// Only the main renderer is recoloured: ×1.55 brightness and alpha 0.62 when highlighted,
        /// 0.42 otherwise. Both colour property names are set to cover either shader convention.
        /// </summary>
        private static void ApplyHighlight(View view, bool highlighted)
        {
            if (view == null || view.Renderer == null) { return; }
            view.Root.transform.localScale = Vector3.one * (highlighted ? 1.16f : 1f);
            Color color = view.BaseColor * (highlighted ? 1.55f : 1f);
            color.a = highlighted ? 0.62f : 0.42f;
            // Clearing first means no earlier value lingers in the block.
            view.Block.Clear();
            view.Block.SetColor("_BaseColor", color);
            view.Block.SetColor("_Color", color);
            view.Renderer.SetPropertyBlock(view.Block);
        }

        private static Mesh BuildMesh()
        {
            MeshBuilder builder = new MeshBuilder();
            // A 0.26 m square box from y 0.01 to 0.16.
            builder.AddBox(-0.13f, 0.01f, -0.13f, 0.13f, 0.16f, 0.13f, 0.6f);
            // A four-sided pyramid caps the box: apex at 0.29, base corners at 0.15 reaching 0.16
            // out, slightly past the box sides.
            Vector3 top = new Vector3(0f, 0.29f, 0f);
            Vector3 east = new Vector3(0.16f, 0.15f, 0f);
            Vector3 north = new Vector3(0f, 0.15f, 0.16f);
            Vector3 west = new Vector3(-0.16f, 0.15f, 0f);
            Vector3 south = new Vector3(0f, 0.15f, -0.16f);
            builder.AddTriangle(top, north, east, Vector3.up, 0.6f);
            builder.AddTriangle(top, east, south, Vector3.up, 0.6f);
            builder.AddTriangle(top, south, west, Vector3.up, 0.6f);
            builder.AddTriangle(top, west, north, Vector3.up, 0.6f);
            Mesh result = builder.ToMesh("WorldItemMesh");
            // Bounds are recomputed after building.
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Per-item state: the catalog id and count reported by TryGetLookTarget, renderers, the
        /// colour block, and bob parameters.
        /// </summary>
        private sealed class View
        {
            public uint NetId;
            public string ItemId;
            public int Count;
            public GameObject Root;
            public MeshRenderer Renderer;
            public MeshRenderer Outline;
            public MaterialPropertyBlock Block;
            public Color BaseColor;
            public float BaseY, Phase;
        }
    }
}
