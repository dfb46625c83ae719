/*
 * Builds a view for every gate the catalogue yields for a seed, keeps each gate's collision box in
 * step with its open state, and animates the change. Awake builds from GameWorld.Seed as soon as
 * Create adds the component. Rebuild tears everything down, including the collision entries, and
 * builds again for a new seed. Apply takes a state message, stores the owner on the shared record,
 * retargets the view and switches collision at once. Update then moves the pose toward the target,
 * but only for gates within culling range. Nearest and IsOpen expose the stored state to other
 * code.
 */
using System.Collections.Generic;
using Zendenia.Core.Math;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zendenia.Client.World
{
    public sealed class GateViewManager : MonoBehaviour
    {
        // Open tilt of a boom; doors use their own swing angle.
        private const float OpenAngle = 78f;
        /// <summary>
        /// Boom tilt speed; going from 0 to 78 degrees takes about 0.33 s.
        /// </summary>
        private const float DegreesPerSecond = 240f;
        // Doors swing slower than a boom.
        private const float DoorDegreesPerSecond = 130f;
        /// <summary>
        /// Sliding panel speed, in local units per second.
        /// </summary>
        private const float SlideSpeed = 4.5f;

        /// <summary>
        /// Keyed by GateId; a later record with the same id replaces the entry.
        /// </summary>
        private readonly Dictionary<int, GateView> views = new Dictionary<int, GateView>(16);

        /// <summary>
        /// Created lazily and static, so every manager shares them; canvas doors reuse the white
        /// material and their cross reuses the red one.
        /// </summary>
        private static Material stripeRed;
        private static Material stripeWhite;

        public static GateViewManager Create(Transform parent)
        {
            GameObject host = new GameObject("GateViews");
            host.transform.SetParent(parent, false);
            return host.AddComponent<GateViewManager>();
        }

        private void Awake()
        {
            // Runs inside AddComponent, so the gates exist before Create returns.
            Build(GameWorld.Seed);
        }

        public void Rebuild(long seed)
        {
            // Each old root is destroyed and its collision key removed before Build adds boxes for
            // the new seed's gates.
            foreach (GateView old in views.Values)
            {
                if (old.Root != null)
                {
                    Destroy(old.Root);
                }

                GameWorld.Collision.RemoveDynamic(KeyOf(old.Record.GateId));
            }

            views.Clear();
            Build(seed);
        }

        private void OnDestroy()
        {
            // The shared collision world outlives this host.
            foreach (GateView view in views.Values)
            {
                if (view.Record != null)
                {
                    GameWorld.Collision.RemoveDynamic(KeyOf(view.Record.GateId));
                }
            }

            views.Clear();
            // RebuildIfDirty is called once, after all removals.
            GameWorld.Collision.RebuildIfDirty();
        }

        private void Build(long seed)
        {
            GateRecord[] records = GateCatalog.All(seed);
            for (int i = 0; i < records.Length; i++)
            {
                BuildGate(records[i]);
            }
        }

        private void BuildGate(GateRecord record)
        {
            GameObject root = new GameObject(string.Format("Gate_{0}", record.GateId));
            root.transform.SetParent(transform, false);
            // The record position sets only X and Z; every gate stands at height 0.
            root.transform.position = new Vector3(record.Position.X, 0f, record.Position.Z);
            root.transform.rotation = Quaternion.Euler(0f, -record.Yaw, 0f);

            // A door with at least two leaves is double-hinged unless GateStyle is 2, which gives
            // one sliding panel. A door with fewer leaves is one swinging leaf, and anything else
            // is a boom.
            bool hinged = record.Door && record.LeafCount >= 2;
            bool sliding = hinged && record.GateStyle == 2;
            bool double_ = hinged && !sliding;
            // A DoorHeight of 0.6 or less falls back to 2.35.
            float height = record.DoorHeight > 0.6f ? record.DoorHeight : 2.35f;

            // The leaf is built in the span-local frame; turning the root carries the whole
            // gate onto its line.
            GameObject pivotObject = new GameObject(double_ ? "LeafLeft" : sliding ? "SlidePanel" : "BoomPivot");
            pivotObject.transform.SetParent(root.transform, false);

            GateView view = new GateView { Record = record, Root = root, Pivot = pivotObject.transform };

            if (double_)
            {
                // Each leaf is hinged at its outer end. With BoomLength 4, the left pivot sits at
                // 0 and holds 0..2, while the right pivot sits at 4 and holds -2..0, so the leaves
                // meet at 2.
                float half = record.BoomLength * 0.5f;
                BuildDoorLeaf(pivotObject.transform, 0f, half, height, record.DoorCanvas);

                GameObject rightObject = new GameObject("LeafRight");
                rightObject.transform.SetParent(root.transform, false);
                rightObject.transform.localPosition = new Vector3(record.BoomLength, 0f, 0f);
                BuildDoorLeaf(rightObject.transform, -half, 0f, height, record.DoorCanvas);
                view.PivotRight = rightObject.transform;
            }
            else if (sliding)
            {
                // One panel gliding aside along the line.
                BuildDoorLeaf(pivotObject.transform, 0f, record.BoomLength, height, record.DoorCanvas);
                view.Sliding = true;
                view.ClosedLocal = Vector3.zero;
                // Open slides the panel 94% of the length, e.g. 3.76 of 4, so the last 0.24 still
                // overlaps the opening.
                view.OpenLocal = new Vector3(record.BoomLength * 0.94f, 0f, 0f);
            }
            else if (record.Door)
            {
                BuildDoorLeaf(pivotObject.transform, 0f, record.BoomLength, height, record.DoorCanvas);
            }
            else
            {
                BuildStripedBoom(pivotObject.transform, record.BoomLength);
            }

            // The start state is applied without animation, then the view is registered and its
            // collision set to match.
            ApplyState(view, record.StartOpen, false);
            views[record.GateId] = view;

            ApplyCollision(record, record.StartOpen);
        }

        /// <summary>
        /// One door leaf spanning <paramref name="x0"/>..<paramref name="x1"/> in the
        /// span-local frame: upright planks behind two iron tie bars and hinge straps.
        /// </summary>
        private static void BuildDoorLeaf(Transform pivot, float x0, float x1, float height, bool canvas)
        {
            // The span is taken in either order. A width under 0.1 is raised only for plank count
            // and pitch; lo and hi stay as given.
            float lo = Mathf.Min(x0, x1);
            float hi = Mathf.Max(x0, x1);
            float width = hi - lo;
            if (width < 0.1f)
            {
                width = 0.1f;
            }

            MeshBuilder planks = new MeshBuilder();
            MeshBuilder iron = new MeshBuilder();

            // About one plank per 0.55, never fewer than two: a width of 2 gives round(3.64) = 4
            // planks at pitch 0.5, each 0.488 wide with a 0.012 gap.
            int plankCount = Mathf.Max(2, Mathf.RoundToInt(width / 0.55f));
            float pitch = width / plankCount;
            for (int i = 0; i < plankCount; i++)
            {
                float pa = lo + pitch * i;
                float pb = pa + pitch - 0.012f;
                planks.AddBox(pa, 0.02f, -0.08f, pb, height, 0.08f, 0.45f);
            }

            // Two horizontal bars, deeper than the planks they clamp.
            iron.AddBox(lo + 0.05f, 0.35f, -0.1f, hi - 0.05f, 0.47f, 0.1f, 0.6f);
            // The second bar sits at 72% of the height and is 0.12 tall.
            iron.AddBox(lo + 0.05f, height * 0.72f, -0.1f, hi - 0.05f, height * 0.72f + 0.12f, 0.1f, 0.6f);

            // Hinge straps wrapping the upright edges.
            iron.AddBox(lo + 0.02f, 0.1f, -0.12f, lo + 0.12f, height - 0.05f, 0.12f, 0.7f);
            iron.AddBox(hi - 0.12f, 0.1f, -0.12f, hi - 0.02f, height - 0.05f, 0.12f, 0.7f);

            // Canvas leaves swap the wood planks for the shared white material; the iron stays
            // metal either way.
            AddRenderer(pivot, canvas ? "CanvasDoor" : "GateLeafPlanks", planks,
                canvas ? WhiteMaterial() : ProceduralMaterials.Get(SurfaceKind.Wood), 0.5f);
            AddRenderer(pivot, "GateLeafIron", iron, ProceduralMaterials.Get(SurfaceKind.Metal), 0.6f);

            if (canvas)
            {
                // Red cross on canvas leaves.
                MeshBuilder cross = new MeshBuilder();
                float cx = (lo + hi) * 0.5f;
                // The cross spans ±0.115 in depth, standing proud of the ±0.08 planks on both
                // faces, and is centred across the leaf.
                cross.AddBox(cx - 0.1f, 0.72f, -0.115f, cx + 0.1f, 1.72f, 0.115f, 0.4f);
                cross.AddBox(cx - 0.32f, 1.1f, -0.115f, cx + 0.32f, 1.32f, 0.115f, 0.4f);
                AddRenderer(pivot, "DoorRedCross", cross, RedMaterial(), 0.4f);
            }
        }

        /// <summary>Red and white striped boom with a counterweight.</summary>
        private static void BuildStripedBoom(Transform pivot, float length)
        {
            // Lengths of 0.5 or less fall back to 4.4, which gives 8 stripes of 0.55.
            float usedLength = length > 0.5f ? length : 4.4f;
            float stripe = usedLength / 8f;
            MeshBuilder red = new MeshBuilder();
            MeshBuilder white = new MeshBuilder();
            for (int i = 0; i < 8; i++)
            {
                float a = i * stripe;
                float b = a + stripe - 0.015f;
                // Even stripes are red and odd ones white, each shortened by 0.015 to leave a
                // seam; all sit 1.0 to 1.13 above the pivot.
                MeshBuilder target = (i % 2 == 0) ? red : white;
                target.AddBox(a, 1.0f, -0.09f, b, 1.13f, 0.09f, 0.5f);
            }

            AddRenderer(pivot, "BoomRed", red, RedMaterial(), 0.35f);
            AddRenderer(pivot, "BoomWhite", white, WhiteMaterial(), 0.35f);

            MeshBuilder weight = new MeshBuilder();
            // The counterweight straddles the pivot origin, below the bar.
            weight.AddBox(-0.12f, 0.35f, -0.12f, 0.12f, 0.72f, 0.12f, 0.5f);
            AddRenderer(pivot, "Counterweight", weight, ProceduralMaterials.Get(SurfaceKind.Metal), 0.4f);
        }

        public void Apply(GateStateMessage message)
        {
            // Unknown gate ids are ignored.
            if (!views.TryGetValue(message.GateId, out GateView view))
            {
                return;
            }

            if (view.Record != null)
            {
                // Record is the same object Nearest returns, so the new owner shows in the prompt
                // on the next frame.
                view.Record.OwnerFactionId = message.OwnerFactionId;
            }

            // With animate true only the target changes here and Update moves the pose, while the
            // collision below switches at once.
            ApplyState(view, message.Open, true);
            ApplyCollision(view.Record, message.Open);
        }

        private static void ApplyState(GateView view, bool open, bool animate)
        {
            // Sliding views only store Open; either Update or the snap below moves the panel.
            view.Open = open;
            if (view.Sliding)
            {
                if (!animate && view.Pivot != null)
                {
                    view.Pivot.localPosition = open ? view.OpenLocal : view.ClosedLocal;
                }

                return;
            }

            // Doors open to their own DoorSwing and booms to OpenAngle; closed is 0 for both.
            view.TargetAngle = open
                ? (view.Record != null && view.Record.Door ? view.Record.DoorSwing : OpenAngle)
                : 0f;

            if (!animate && view.Pivot != null)
            {
                view.Angle = view.TargetAngle;
                ApplyPivotRotation(view);
            }
        }

        /// <summary>
        /// A door leaf turns about the vertical axis; a double door's right leaf turns the
        /// other way. A boom tilts about its pivot.
        /// </summary>
        private static void ApplyPivotRotation(GateView view)
        {
            if (view.Pivot == null)
            {
                return;
            }

            if (view.Record != null && view.Record.Door)
            {
                // The right leaf gets the negated angle, which mirrors the left leaf about the
                // middle of the span, so both swing to the same side.
                view.Pivot.localRotation = Quaternion.Euler(0f, view.Angle, 0f);
                if (view.PivotRight != null)
                {
                    view.PivotRight.localRotation = Quaternion.Euler(0f, -view.Angle, 0f);
                }
            }
            else
            {
                // Booms turn about local Z, tilting within the vertical plane of the span.
                view.Pivot.localRotation = Quaternion.Euler(0f, 0f, view.Angle);
            }
        }

        private void Update()
        {
            Camera camera = Camera.main;
            // Clamped to 0.1 s, so a long frame cannot jump an animation far past its previous
            // pose.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            foreach (GateView view in views.Values)
            {
                if (view.Root == null)
                {
                    continue;
                }

                // Without a main camera, every gate counts as visible.
                bool visible = camera == null
                    || IsGateVisible(camera.transform.position, view.Root.transform.position,
                        view.Record != null ? view.Record.BoomLength : 0f);
                if (view.Root.activeSelf != visible)
                {
                    view.Root.SetActive(visible);
                }

                // Hidden gates keep their last pose; a gate that changed while out of range
                // animates once it is back in range.
                if (!visible)
                {
                    continue;
                }

                if (view.Sliding)
                {
                    if (view.Pivot != null)
                    {
                        Vector3 target = view.Open ? view.OpenLocal : view.ClosedLocal;
                        view.Pivot.localPosition = Vector3.MoveTowards(view.Pivot.localPosition, target, SlideSpeed * dt);
                    }

                    continue;
                }

                if (view.Pivot == null || Mathf.Approximately(view.Angle, view.TargetAngle))
                {
                    continue;
                }

                bool door = view.Record != null && view.Record.Door;
                // For example, if DoorSwing is 90, a door takes about 0.69 s to open at 130
                // degrees per second.
                view.Angle = Mathf.MoveTowards(view.Angle, view.TargetAngle,
                    (door ? DoorDegreesPerSecond : DegreesPerSecond) * dt);
                ApplyPivotRotation(view);
            }
        }

        private static bool IsGateVisible(Vector3 observer, Vector3 point, float extent)
        {
            // The range is padded by the gate's length because the root sits at one end of the
            // gate; height is ignored.
            float range = ChunkRenderer.CullingRadius + Mathf.Max(0f, extent);
            float dx = observer.x - point.x;
            float dz = observer.z - point.z;
            return dx * dx + dz * dz <= range * range;
        }

        public GateRecord Nearest(Vector3 position, float maxDistance, out bool open)
        {
            GateRecord best = null;
            open = false;
            // Distances are compared squared, and a gate must be strictly closer than maxDistance;
            // on a tie, the gate met first in enumeration wins.
            float bestDist = maxDistance * maxDistance;
            foreach (GateView view in views.Values)
            {
                // Distance is measured to GateCatalog.Center on X and Z, not to the root at the
                // gate's end.
                Vec3 center = GateCatalog.Center(view.Record);
                float dx = center.X - position.x;
                float dz = center.Z - position.z;
                float distance = dx * dx + dz * dz;
                if (distance < bestDist)
                {
                    bestDist = distance;
                    best = view.Record;
                    // open is the target state, set as soon as Apply runs, not the animated pose.
                    open = view.Open;
                }
            }

            return best;
        }

        public bool IsOpen(int gateId)
        {
            // False for an unknown id, and it reports the target state rather than the pose.
            return views.TryGetValue(gateId, out GateView view) && view.Open;
        }

        private static void ApplyCollision(GateRecord record, bool open)
        {
            string key = KeyOf(record.GateId);
            // Open gates have no box and closed gates get one BoomBox under their key, whether or
            // not the pose has finished moving.
            if (open)
            {
                GameWorld.Collision.RemoveDynamic(key);
            }
            else
            {
                GameWorld.Collision.SetDynamic(key, new List<Aabb> { GateCatalog.BoomBox(record) });
            }

            // Called after each change, so the collision update takes effect within the same call.
            GameWorld.Collision.RebuildIfDirty();
        }

        private static string KeyOf(int gateId)
        {
            return "gate:" + gateId;
        }

        private static void AddRenderer(Transform parent, string name, MeshBuilder builder, Material material, float smoothness)
        {
            // Empty builders add no part.
            if (builder == null || builder.VertexCount == 0)
            {
                return;
            }

            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            // Each part gets its own mesh; the material is shared.
            part.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh(name);
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private static Material RedMaterial()
        {
            if (stripeRed == null)
            {
                stripeRed = CreateMaterial("GateStripeRed", new Color(0.72f, 0.1f, 0.08f));
            }

            return stripeRed;
        }

        private static Material WhiteMaterial()
        {
            if (stripeWhite == null)
            {
                stripeWhite = CreateMaterial("GateStripeWhite", new Color(0.88f, 0.86f, 0.8f));
            }

            return stripeWhite;
        }

        private static Material CreateMaterial(string name, Color color)
        {
            // Falls back from URP Lit to Standard to Unlit/Color, taking the first shader that is
            // found.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            Material material = new Material(shader) { name = name };
            // The colour goes to whichever of _BaseColor and _Color the chosen shader has; if it
            // has both, both are set.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.25f);
            }

            return material;
        }

        private sealed class GateView
        {
            public GateRecord Record;
            public GameObject Root;
            public Transform Pivot;

            /// <summary>A double door's second leaf, turning about its own end post.</summary>
            public Transform PivotRight;

            public bool Sliding;
            /// <summary>
            /// ClosedLocal and OpenLocal are read only when Sliding is true.
            /// </summary>
            public Vector3 ClosedLocal;
            public Vector3 OpenLocal;
            /// <summary>
            /// Target state, set by ApplyState; for sliding gates it also picks the panel target in
            /// Update.
            /// </summary>
            public bool Open;
            /// <summary>
            /// Angle is the current pose in degrees; TargetAngle is where Update moves it.
            /// </summary>
            public float Angle;
            public float TargetAngle;
        }
    }
}
