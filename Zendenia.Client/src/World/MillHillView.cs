/*
 * Builds the Mill Hill scenery as child objects of one host when created, then spins the windmill
 * sails every frame. The hill surface is a grid of triangles whose heights come from
 * MillHillGen.GetGroundHeight; flat cells are left out. Each windmill combines MeshBuilder meshes
 * (tower and roof) with collider-free Unity primitives (door, window, hub, sails) placed from
 * fixed offsets. Primitive colours share materials through a static cache keyed by colour. The
 * mills list, filled during Build, is what Update rotates.
 */
using System.Collections.Generic;
using Zendenia.Client.UI;
using Zendenia.Core.Math;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using UnityEngine;

namespace Zendenia.Client.World
{
    /// <summary>The Mill Hill district: a textured grassy hill, windmills with stone towers and turning sail cages,
    /// an inn lantern, and a sign. The hill surface is sampled from the Core generator's ground height so it matches the terrain.
    /// Purely visual: decorative parts carry no colliders.</summary>
    public sealed class MillHillView : MonoBehaviour
    {
        /// <summary>
        /// Filled during Build, one entry per windmill, and read by Update.
        /// </summary>
        private readonly List<Mill> mills = new List<Mill>(3);

        /// <summary>
        /// Build runs right after the component is added, so all children exist before Create
        /// returns.
        /// </summary>
        public static MillHillView Create(Transform parent)
        {
            GameObject host = new GameObject("MillHillView");
            host.transform.SetParent(parent, false);
            MillHillView view = host.AddComponent<MillHillView>();
            view.Build();
            return view;
        }

        private void Build()
        {
            // The hill is built first; windmills come next, one per position in
            // MillHillGen.Windmills, then the sign and the lantern.
            BuildHill();
            IReadOnlyList<Vec3> marks = MillHillGen.Windmills;
            for (int i = 0; i < marks.Count; i++)
            {
                // The mark's Y is passed along but BuildWindmill ignores it and resamples ground
                // height at x,z.
                BuildWindmill(i, new Vector3(marks[i].X, marks[i].Y, marks[i].Z));
            }

            BuildSign();
            BuildInnLantern();
        }

        private void BuildHill()
        {
            MeshBuilder builder = new MeshBuilder();
            int x0 = MillHillGen.HillRect.X, z0 = MillHillGen.HillRect.Z;
            int xMax = MillHillGen.HillRect.MaxX, zMax = MillHillGen.HillRect.MaxZ;
            // Cells are 2 units square, starting at HillRect's X/Z corner and stepping while below
            // MaxX/MaxZ.
            const int step = 2;
            for (int z = z0; z < zMax; z += step)
            {
                for (int x = x0; x < xMax; x += step)
                {
                    Vector3 p00 = SampleHill(x, z);
                    Vector3 p10 = SampleHill(x + step, z);
                    Vector3 p11 = SampleHill(x + step, z + step);
                    Vector3 p01 = SampleHill(x, z + step);
                    // A cell is skipped only when all four corners are below 0.05, leaving flat
                    // ground to the terrain underneath.
                    if (p00.y < 0.05f && p10.y < 0.05f && p11.y < 0.05f && p01.y < 0.05f) { continue; }
                    // Each cell becomes two triangles split along the p00–p11 diagonal, each with
                    // its own face normal.
                    builder.AddTriangle(p00, p11, p10, Normal(p00, p11, p10), 0.4f);
                    builder.AddTriangle(p00, p01, p11, Normal(p00, p01, p11), 0.4f);
                }
            }

            AddMesh("MillHill", builder, ProceduralMaterials.Get(SurfaceKind.Grass));
        }

        private Vector3 SampleHill(float x, float z)
        {
            return new Vector3(x, MillHillGen.GetGroundHeight(x, z), z);
        }

        /// <summary>
        /// Same zero-area fallback as MeshBuilder's Normal: near-degenerate triangles get an up
        /// normal.
        /// </summary>
        private static Vector3 Normal(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            return n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.up;
        }

        private void BuildInnLantern()
        {
            // The lantern sits at a fixed world position, independent of the windmill marks.
            Vector3 pos = new Vector3(-64f, 2.4f, 122.5f);
            GameObject glow = new GameObject("InnLantern");
            glow.transform.SetParent(transform, false);
            glow.transform.position = pos;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 11f;
            light.intensity = 1.7f;
            light.color = new Color(1f, 0.78f, 0.50f);
            Sphere("LanternGlass", pos, new Vector3(0.24f, 0.32f, 0.24f), new Color(1f, 0.86f, 0.60f));
            // The cap sits 0.22 above the glass, just over the top of the 0.32-tall sphere.
            Box("LanternCap", pos + new Vector3(0f, 0.22f, 0f), new Vector3(0.32f, 0.06f, 0.32f), Door);
        }

        private void BuildWindmill(int index, Vector3 basePosition)
        {
            // The base sits on the sampled ground height, so the tower follows the hill surface.
            float groundY = MillHillGen.GetGroundHeight(basePosition.x, basePosition.z);
            Vector3 pos = new Vector3(basePosition.x, groundY, basePosition.z);

            MeshBuilder tower = new MeshBuilder();
            // The 0.45-high drum of radius 2.4 is topped by a cone section narrowing from 2.2 to
            // 1.2 over 3.55, so the wall ends at 4.0 above ground.
            tower.AddCylinder(pos.x, pos.y, pos.z, 2.4f, 0.45f, 12, 0.3f);
            tower.AddTruncatedCone(pos.x, pos.y + 0.45f, pos.z, 2.2f, 1.2f, 3.55f, 12, 0.3f);
            AddMesh("MillTower_" + index, tower, ProceduralMaterials.Get(SurfaceKind.Stone));

            MeshBuilder cap = new MeshBuilder();
            // The roof cone starts at that 4.0 height with radius 1.5 over the 1.2 wall top,
            // giving a 0.3 overhang.
            cap.AddCone(pos.x, pos.y + 4f, pos.z, 1.5f, 1.6f, 12, 0.3f);
            AddMesh("MillRoof_" + index, cap, ProceduralMaterials.Get(SurfaceKind.RoofShingle));

            // Door (front, facing +z) and a tiny window.
            Box("MillDoor_" + index, pos + new Vector3(0f, 1.15f, 2.06f), new Vector3(0.9f, 2f, 0.22f), Door);
            // At height 1.15 the tapered wall is about 2.2 − 0.197 ≈ 2.00 out. A 12-sided ring has
            // a vertex at +z, so the door at 2.06 and its frame at 2.02 stand just proud of the
            // stone.
            Box("MillDoorFrame_" + index, pos + new Vector3(0f, 1.15f, 2.02f), new Vector3(1.1f, 2.2f, 0.16f), StoneLight);
            // At height 3 the wall radius is about 1.48, so the window at 1.53 and frame at 1.50
            // sit on the surface.
            Box("MillWindow_" + index, pos + new Vector3(0f, 3f, 1.53f), new Vector3(0.6f, 0.6f, 0.18f), Door);
            Box("MillWindowFrame_" + index, pos + new Vector3(0f, 3f, 1.50f), new Vector3(0.8f, 0.8f, 0.14f), StoneLight);

            // Sail cage that spins about +z at the hub above the door.
            GameObject spin = new GameObject("MillBlades_" + index);
            spin.transform.SetParent(transform, false);
            // The pivot is placed in world space after parenting, 3.9 up and 1.55 toward +z, in
            // line with the hub boxes below.
            spin.transform.position = pos + new Vector3(0f, 3.9f, 1.55f);
            for (int s = 0; s < 4; s++)
            {
                GameObject arm = new GameObject("Sail_" + index + "_" + s);
                arm.transform.SetParent(spin.transform, false);
                // Four arms are spaced 90° apart about the pivot's local z, the axis Update
                // rotates.
                arm.transform.localRotation = Quaternion.Euler(0f, 0f, s * 90f);
                // The spar is centred 2.3 up and 4.6 long, so it reaches from the hub out to 4.6.
                Part(arm.transform, "Spar", new Vector3(0f, 2.3f, 0f), new Vector3(0.14f, 4.6f, 0.12f), Timber);
                for (int i = 0; i < 6; i++)
                {
                    // Bars sit at 4.6 × (0.08 + 0.16·i): 0.368 for i=0 up to 4.048 for i=5.
                    float y = 4.6f * (0.08f + i * 0.16f);
                    Part(arm.transform, "Bar" + i, new Vector3(0f, y, 0f), new Vector3(0.55f, 0.08f, 0.07f), TimberLight);
                }
            }

            Box("MillHub_" + index, pos + new Vector3(0f, 3.9f, 1.78f), new Vector3(0.5f, 0.5f, 0.4f), Timber);
            Box("MillHubCap_" + index, pos + new Vector3(0f, 3.9f, 1.98f), new Vector3(0.3f, 0.3f, 0.12f), HubRed);

            // Speed is in degrees per second and rises by 4 per mill: mill 0 turns at 16, mill 2
            // at 24.
            mills.Add(new Mill { Blades = spin.transform, Speed = 16f + index * 4f });
        }

        private void BuildSign()
        {
            GameObject caption = new GameObject("MillHillSign");
            caption.transform.SetParent(transform, false);
            // The sign's caption text is upper-cased with the invariant culture and drawn with
            // UiFactory's font.
            caption.transform.position = new Vector3(-100f, 5.6f, 118f);
            TextMesh mesh = caption.AddComponent<TextMesh>();
            mesh.text = "Холм Мельниц".ToUpperInvariant();
            mesh.font = UiFactory.Font;
            mesh.fontSize = 64;
            mesh.characterSize = 0.13f;
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.color = new Color(0.93f, 0.85f, 0.62f);
            caption.AddComponent<WorldLabelOcclusion>();
        }

        private void AddMesh(string name, MeshBuilder builder, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // The mesh gets a renderer with shadows but no collider.
            Mesh mesh = builder.ToMesh(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        private GameObject Box(string name, Vector3 position, Vector3 size, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(transform, false);
            // Position is set in world space after parenting, while localScale is relative to this
            // view's transform.
            go.transform.position = position;
            go.transform.localScale = size;
            Strip(go);
            Paint(go, color);
            return go;
        }

        private GameObject Sphere(string name, Vector3 position, Vector3 size, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            go.transform.localScale = size;
            Strip(go);
            Paint(go, color);
            return go;
        }

        private GameObject Part(Transform parent, string name, Vector3 localPosition, Vector3 size, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            // Unlike Box, placement is local to the given parent, so sail parts follow the arm's
            // rotation.
            go.transform.localPosition = localPosition;
            go.transform.localScale = size;
            Strip(go);
            Paint(go, color);
            return go;
        }

        private static void Strip(GameObject go)
        {
            Collider collider = go.GetComponent<Collider>();
            // Destroy is deferred until the end of the frame, so the collider still exists for the
            // rest of the current one.
            if (collider != null) { Destroy(collider); }
        }

        private static void Paint(GameObject go, Color color)
        {
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer == null) { return; }
            renderer.sharedMaterial = MaterialFor(color);
        }

        /// <summary>
        /// Static, so all MillHillView instances share one material per colour key for the life of
        /// the process.
        /// </summary>
        private static readonly Dictionary<int, Material> Materials = new Dictionary<int, Material>();

        private static Material MaterialFor(Color color)
        {
            int key = color.GetHashCode();
            Material found;
            // The null check catches cached materials that Unity has destroyed; those are rebuilt
            // and replace the entry.
            if (Materials.TryGetValue(key, out found) && found != null) { return found; }
            // Uses the URP Lit shader when Shader.Find finds it, otherwise the built-in Standard
            // shader.
            found = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            // Sets whichever colour property the chosen shader exposes.
            if (found.HasProperty("_BaseColor")) { found.SetColor("_BaseColor", color); }
            if (found.HasProperty("_Color")) { found.SetColor("_Color", color); }
            Materials[key] = found;
            return found;
        }

        private void Update()
        {
            // Time.deltaTime is capped at 0.1 s, so after a stall a mill at 16°/s jumps at most
            // 1.6°.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            for (int i = 0; i < mills.Count; i++)
            {
                // Skips sail cages that have been destroyed, which compare equal to null in Unity.
                if (mills[i].Blades == null) { continue; }
                mills[i].Blades.Rotate(0f, 0f, mills[i].Speed * dt, Space.Self);
            }
        }

        private static readonly Color StoneLight = new Color(0.74f, 0.71f, 0.62f);
        private static readonly Color Timber = new Color(0.44f, 0.33f, 0.22f);
        private static readonly Color TimberLight = new Color(0.55f, 0.42f, 0.28f);
        private static readonly Color Door = new Color(0.17f, 0.13f, 0.10f);
        private static readonly Color HubRed = new Color(0.42f, 0.18f, 0.11f);

        /// <summary>
        /// Blades is the sail cage transform that Update rotates; Speed is in degrees per second.
        /// </summary>
        private sealed class Mill
        {
            public Transform Blades;
            public float Speed;
        }
    }
}
