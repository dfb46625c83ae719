/*
 * Builds a mound-and-stake object for each cache rolled from the world seed and keeps it in step
 * with server state. Rebuild destroys the previous objects and regenerates the cache list. Update
 * hides objects beyond draw distance. Apply writes each incoming state to the shared CacheRecord
 * and shows the marker only while the state is zero. Nearest reads the same records, so a cache
 * set non-zero by Apply is no longer offered to CacheInteraction.
 */
using System.Collections.Generic;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zendenia.Client.World
{
    /// <summary>
    /// Draws caches as a soil mound with a wooden marker. Positions and ids come
    /// from the roll for the world seed. The marker is hidden once a cache is
    /// no longer buried.
    /// </summary>
    public sealed class CacheViewManager : MonoBehaviour
    {
        /// <summary>
        /// Groups a cache's record with its root object and the marker child that Apply toggles.
        /// </summary>
        private sealed class CacheView
        {
            public CacheRecord Record;
            public GameObject Root;
            public GameObject Marker;
        }

        private readonly Dictionary<int, CacheView> views = new Dictionary<int, CacheView>(32);
        /// <summary>
        /// Stays empty until Rebuild runs in Awake; Nearest on an empty array returns null.
        /// </summary>
        private CacheRecord[] caches = System.Array.Empty<CacheRecord>();

        public CacheRecord[] Caches => caches;

        public static CacheViewManager Create(Transform parent)
        {
            GameObject go = new GameObject("CacheViews");
            go.transform.SetParent(parent, false);
            return go.AddComponent<CacheViewManager>();
        }

        private void Awake()
        {
            Rebuild(GameWorld.Seed);
        }

        public void Rebuild(long seed)
        {
            foreach (CacheView view in views.Values)
                if (view.Root != null) Destroy(view.Root);
            views.Clear();
            // Camps are ensured first and passed in, so the roll depends on both the seed and the
            // camps for that seed.
            caches = CacheService.Roll(seed, CampGen.EnsureCamps(seed));

            Material mound = ProceduralMaterials.Get(SurfaceKind.Dirt);
            Material wood = ProceduralMaterials.Get(SurfaceKind.Wood);
            for (int i = 0; i < caches.Length; i++)
            {
                CacheRecord record = caches[i];
                GameObject host = new GameObject("Cache_" + record.cacheId);
                host.transform.SetParent(transform, false);
                // Placed at ground height 0; the record's Y is not used.
                host.transform.position = new Vector3(record.position.X, 0f, record.position.Z);

                MeshBuilder moundMesh = new MeshBuilder();
                // Two stacked boxes: a 1.3 by 1.1 base 0.32 high, with a smaller top reaching
                // 0.48.
                moundMesh.AddBox(-0.65f, 0f, -0.55f, 0.65f, 0.32f, 0.55f, 1f);
                moundMesh.AddBox(-0.42f, 0.32f, -0.38f, 0.42f, 0.48f, 0.38f, 1f);
                AddRenderer(host, "Mound", moundMesh, mound);

                GameObject marker = new GameObject("Marker");
                marker.transform.SetParent(host.transform, false);
                MeshBuilder markerMesh = new MeshBuilder();
                markerMesh.AddBox(-0.045f, 0f, -0.045f, 0.045f, 1.05f, 0.045f, 1f);
                // A 0.09-thick stake 1.05 high, plus a flat board sticking out toward +X near its
                // top.
                markerMesh.AddBox(0.045f, 0.82f, -0.02f, 0.44f, 1.02f, 0.02f, 0.8f);
                AddRenderer(marker, "Stake", markerMesh, wood);

                // Keyed by cacheId. If two records share an id, the later one takes the dictionary
                // slot while both stay in caches.
                views[record.cacheId] = new CacheView { Record = record, Root = host, Marker = marker };
            }
        }

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            foreach (CacheView view in views.Values)
            {
                if (view.Root == null) continue;
                bool visible = ChunkRenderer.IsWithinDrawDistance(cam.transform.position, view.Root.transform.position);
                // SetActive is called only when visibility changes. Hiding the root also hides the
                // marker without changing the marker's own active flag.
                if (view.Root.activeSelf != visible) view.Root.SetActive(visible);
            }
        }

        public void Apply(CacheStateMessage message)
        {
            // Messages for ids not built here are ignored.
            if (!views.TryGetValue(message.CacheId, out CacheView view)) return;
            if (view.Record != null) view.Record.looted = message.State;
            if (view.Marker != null) view.Marker.SetActive(message.State == 0);
        }

        public CacheRecord Nearest(Vector3 position, float maxDistance, out int cacheId)
        {
            CacheRecord best = null;
            cacheId = 0;
            // Distances are compared squared, on X and Z only. With maxDistance 3.5 the limit is
            // 12.25: a cache 2 and 3 units away scores 13 and is skipped, while one 2 and 2 away
            // scores 8 and is kept.
            float bestSqr = maxDistance * maxDistance;
            for (int i = 0; i < caches.Length; i++)
            {
                CacheRecord record = caches[i];
                if (record.looted != 0) continue;
                float dx = record.position.X - position.x;
                float dz = record.position.Z - position.z;
                float sqr = dx * dx + dz * dz;
                // The strict comparison keeps the earlier cache on a tie and excludes one exactly
                // at maxDistance.
                if (sqr >= bestSqr) continue;
                bestSqr = sqr;
                best = record;
                cacheId = record.cacheId;
            }
            // Returns null with cacheId 0 when no unlooted cache is in range.
            return best;
        }

        private static void AddRenderer(GameObject parent, string name, MeshBuilder builder, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh(name);
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Cache pieces cast no shadows but still receive them.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }
    }
}
