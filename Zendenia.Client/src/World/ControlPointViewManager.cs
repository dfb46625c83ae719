/*
 * Builds and maintains in-world markers for control points. On Awake it rolls the point list from
 * the world seed, and for each record it creates a pole, a ground ring at the record's radius, a
 * recolourable banner and a floating label under one root. Views are stored by point id so that
 * later network messages can recolour the banner and rewrite the label. Update hides roots beyond
 * draw distance and turns visible labels toward the camera. Rebuild destroys every root and
 * repeats construction for a new seed.
 */
using System.Collections.Generic;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Client.World
{
    public sealed class ControlPointViewManager : MonoBehaviour
    {
        /// <summary>
        /// Keyed by cpId, which is how Apply(message) finds a view. The capacity of 6 is only an
        /// initial size, and the dictionary grows if more points are rolled.
        /// </summary>
        readonly Dictionary<int, PointView> views = new Dictionary<int, PointView>(6);

        /// <summary>
        /// Holds one point's scene objects and the record it was built from. Record is kept because
        /// the label title is read from its name on every Apply.
        /// </summary>
        sealed class PointView
        {
            public ControlPointRecord Record;
            public GameObject Root;
            public GameObject Flag;
            public Material FlagMaterial;
            public TextMesh Label;
        }

        /// <summary>
        /// If the new object is active in the hierarchy, Awake runs inside AddComponent, so the
        /// points already exist from GameWorld.Seed when this returns.
        /// </summary>
        public static ControlPointViewManager Create(Transform parent)
        {
            GameObject go = new GameObject("ControlPointViews");
            go.transform.SetParent(parent, false);
            return go.AddComponent<ControlPointViewManager>();
        }

        void Awake()
        {
            Build(ControlPointRules.Roll(GameWorld.Seed));
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so the old roots still exist alongside the
        /// new ones until then. Clearing the dictionary first keeps them out of Update and Apply.
        /// </summary>
        public void Rebuild(long seed)
        {
            foreach (PointView view in views.Values)
            {
                if (view.Root != null) Destroy(view.Root);
            }
            views.Clear();
            Build(ControlPointRules.Roll(seed));
        }

        void Build(ControlPointRecord[] points)
        {
            for (int i = 0; i < points.Length; i++) BuildPoint(points[i]);
        }

        /// <summary>
        /// The root sits at the record's centre on the ground plane (y = 0). Every part is
        /// positioned in the root's local space, so moving the root moves the whole marker.
        /// </summary>
        void BuildPoint(ControlPointRecord record)
        {
            GameObject root = new GameObject("Checkpoint_" + record.cpId);
            root.transform.SetParent(transform, false);
            root.transform.position = new Vector3(record.center.X, 0f, record.center.Z);

            MeshBuilder pole = new MeshBuilder();
            // The pole is 0.18 wide and 3.8 high, standing on the root's origin.
            pole.AddBox(-0.09f, 0f, -0.09f, 0.09f, 3.8f, 0.09f, 1f);
            AddRenderer(root, "Pole", pole, ProceduralMaterials.Get(SurfaceKind.Metal), true);

            // Низкое бетонное кольцо вокруг флага: на земле читается зона КПП.
            MeshBuilder ring = new MeshBuilder();
            // Twenty small blocks are spaced evenly on a circle of record.radius. For example, i =
            // 5 gives an angle of π/2, which puts a block at local (radius, 0).
            const int segments = 20;
            for (int i = 0; i < segments; i++)
            {
                float a0 = (i / (float)segments) * Mathf.PI * 2f;
                float x = Mathf.Sin(a0) * record.radius;
                float z = Mathf.Cos(a0) * record.radius;
                // Each block is 0.4 by 0.4 and 0.05 high, centred on its circle point.
                ring.AddBox(x - 0.2f, 0f, z - 0.2f, x + 0.2f, 0.05f, z + 0.2f, 1f);
            }
            AddRenderer(root, "ZoneRing", ring, ProceduralMaterials.Get(SurfaceKind.Concrete), false);

            GameObject flag = new GameObject("Flag");
            flag.transform.SetParent(root.transform, false);
            MeshBuilder banner = new MeshBuilder();
            // The banner starts at x = 0.09, just outside the pole's half-width, and spans y
            // 2.7–3.55, below the pole top at 3.8.
            banner.AddBox(0.09f, 2.7f, -0.02f, 1.05f, 3.55f, 0.02f, 0.6f);
            flag.AddComponent<MeshFilter>().sharedMesh = banner.ToMesh("CheckpointBanner");
            MeshRenderer bannerRenderer = flag.AddComponent<MeshRenderer>();
            // A separate material copy per point means recolouring one flag leaves the material
            // from ProceduralMaterials.Get, which the pole uses, unchanged.
            Material material = new Material(ProceduralMaterials.Get(SurfaceKind.Metal));
            material.name = "CheckpointFlag";
            bannerRenderer.sharedMaterial = material;

            GameObject labelObject = new GameObject("Label");
            labelObject.transform.SetParent(root.transform, false);
            // The label floats at 4.2, above the 3.8 pole top.
            labelObject.transform.localPosition = new Vector3(0f, 4.2f, 0f);
            TextMesh label = labelObject.AddComponent<TextMesh>();
            label.font = UI.UiFactory.Font;
            label.fontSize = 48;
            label.characterSize = 0.11f;
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;

            PointView view = new PointView
            {
                Record = record,
                Root = root,
                Flag = flag,
                FlagMaterial = material,
                Label = label,
            };
            // The initial state uses the record's owner with no capture under way, so no
            // percentage is shown until a message arrives.
            Apply(view, new ControlPointMessage
            {
                CpId = (byte)record.cpId,
                OwnerFactionId = record.ownerFactionId,
                CaptureFactionId = 0,
                CaptureProgress = 0,
            });
            views[record.cpId] = view;
        }

        /// <summary>
        /// Messages for ids that have no view are silently ignored.
        /// </summary>
        public void Apply(ControlPointMessage message)
        {
            PointView view;
            if (!views.TryGetValue(message.CpId, out view)) return;
            Apply(view, message);
        }

        void Apply(PointView view, ControlPointMessage message)
        {
            // The raw owner byte is cast to FactionId, and only Order and Bandits are compared.
            // Every other value falls through to the grey branch.
            FactionId owner = (FactionId)message.OwnerFactionId;
            // Any owner other than Order or Bandits gets neutral grey. The label below follows
            // the same three-way split.
            Color color = owner == FactionId.Order
                ? new Color(0.42f, 0.55f, 0.68f)
                : owner == FactionId.Bandits
                    ? new Color(0.6f, 0.28f, 0.18f)
                    : new Color(0.55f, 0.55f, 0.52f);
            if (view.FlagMaterial != null) SetColor(view.FlagMaterial, color);

            if (view.Label != null)
            {
                // CaptureProgress is scaled against ControlPointRules.CaptureSeconds. For example,
                // progress equal to half of CaptureSeconds shows "50%". Zero or less shows no
                // percentage at all.
                string progress = message.CaptureProgress > 0
                    ? "  " + Mathf.RoundToInt(message.CaptureProgress * 100f / ControlPointRules.CaptureSeconds) + "%"
                    : string.Empty;
                // The title uses the record's name in guillemets when it has one, otherwise "#"
                // followed by the message's id.
                string title = string.IsNullOrEmpty(view.Record.name)
                    ? "#" + message.CpId
                    : "«" + view.Record.name + "»";
                view.Label.text = "КПП " + title + " · " + ControlPointRules.OwnerName(message.OwnerFactionId) + progress;
                view.Label.color = owner == FactionId.Order
                    ? new Color(0.7f, 0.84f, 0.98f)
                    : owner == FactionId.Bandits
                        ? new Color(0.98f, 0.72f, 0.52f)
                        : new Color(0.82f, 0.82f, 0.78f);
            }
        }

        void Update()
        {
            // Та же дистанция отрисовки, что у чанков: кольцо+знак у дальнего КПП иначе
            // постоянно включали бы меш и облицовку знака всю длину пролёта.
            Camera camera = Camera.main;
            // Without a main camera nothing is culled or turned this frame, and roots keep their
            // last active state.
            if (camera == null) return;
            foreach (PointView view in views.Values)
            {
                // Unity's null check also catches roots that were destroyed but are still in the
                // dictionary.
                if (view.Root == null) continue;
                bool visible = ChunkRenderer.IsWithinDrawDistance(
                    camera.transform.position, view.Root.transform.position);
                // SetActive is only called when the state actually changes.
                if (view.Root.activeSelf != visible) view.Root.SetActive(visible);
                if (visible && view.Label != null)
                    view.Label.transform.rotation = camera.transform.rotation;
            }
        }

        /// <summary>
        /// The shadows flag sets both casting and receiving. The pole passes true and the ring
        /// passes false.
        /// </summary>
        static void AddRenderer(GameObject parent, string name, MeshBuilder builder, Material material, bool shadows)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh(name);
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = shadows;
        }

        /// <summary>
        /// Both _BaseColor and _Color are written when present, so the colour applies whichever of
        /// the two names the material's shader exposes.
        /// </summary>
        static void SetColor(Material material, Color color)
        {
            if (material == null) return;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }
    }
}
