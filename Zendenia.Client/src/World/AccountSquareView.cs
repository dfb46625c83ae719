/*
 * Builds a fixed decorative square in the world: a paved slab with a rim, a stepped stone
 * monument, an amber ring on a vertical bar, and two warm point lights. Create makes the host
 * object and calls Build once. Build places each cube through Box, which strips the collider and
 * takes a material from a static cache keyed by color, so all instances share one material per
 * color.
 */
using UnityEngine;

namespace Zendenia.Client.World
{
    /// <summary>
    /// A paved stone square with a monument, built from primitives at fixed
    /// world coordinates.
    /// </summary>
    public sealed class AccountSquareView : MonoBehaviour
    {
        /// <summary>
        /// Center of the square in world units. Every piece is placed by world position around
        /// these values, so moving the parent does not move the square.
        /// </summary>
        public const float CenterX = 94;
        public const float CenterZ = 78;

        private static readonly Color Stone = new Color(0.46f, 0.45f, 0.42f);
        private static readonly Color StoneDark = new Color(0.33f, 0.32f, 0.30f);
        private static readonly Color StoneLight = new Color(0.58f, 0.57f, 0.53f);
        private static readonly Color Amber = new Color(0.95f, 0.62f, 0.2f);
        /// <summary>
        /// Shared by all instances for the life of the program, keyed by Color.GetHashCode.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Material> Materials =
            new System.Collections.Generic.Dictionary<int, Material>();

        public static AccountSquareView Create(Transform parent)
        {
            GameObject go = new GameObject("AccountSquareView");
            go.transform.SetParent(parent, false);
            AccountSquareView view = go.AddComponent<AccountSquareView>();
            view.Build();
            return view;
        }

        private void Build()
        {
            // Paving: a square slab with a flush surface and a stone rim.
            Box("Paving", new Vector3(CenterX, 0.04f, CenterZ), new Vector3(22, 0.08f, 22), Stone);
            // The slab spans height 0 to 0.08 and this rim spans 0.015 to 0.075, so the rim stays
            // inside the slab except for the 0.5-unit border it adds on each side.
            Box("PavingRim", new Vector3(CenterX, 0.045f, CenterZ), new Vector3(23, 0.06f, 23), StoneDark);

            // The monument: stepped plinth with an amber ring on top.
            Box("MonumentBase", new Vector3(CenterX, 0.15f, CenterZ), new Vector3(4.2f, 0.3f, 4.2f), StoneDark);
            // The base spans 0 to 0.3, the plinth 0.15 to 1.35 and the cap 1.35 to 1.45, so each
            // piece sits on or into the one below.
            Box("MonumentPlinth", new Vector3(CenterX, 0.75f, CenterZ), new Vector3(3.0f, 1.2f, 3.0f), Stone);
            Box("MonumentCap", new Vector3(CenterX, 1.4f, CenterZ), new Vector3(2.4f, 0.1f, 2.4f), StoneLight);

            // An amber ring with a gap, standing over the plinth.
            const int ArchSegments = 24;
            for (int i = 0; i < ArchSegments; i++)
            {
                // 360 / 24 is integer division giving 15, so the angles run 0, 15, ..., 345.
                float angle = i * (360 / ArchSegments);
                // Of those angles, 255, 270, 285 and 300 fall in this range, so 20 of the 24
                // segments are built and the opening is at the bottom of the ring.
                if (angle >= 250 && angle <= 305) continue; // Gap in the arch.
                float a = angle * Mathf.Deg2Rad;
                // The ring stands in the X-Y plane at CenterZ, with radius 1.25 around height 3.3.
                Vector3 seg = new Vector3(CenterX + Mathf.Cos(a) * 1.25f, 3.3f + Mathf.Sin(a) * 1.25f, CenterZ);
                GameObject g = Box("Ring_" + i, seg, new Vector3(0.34f, 0.22f, 0.26f), Amber);
                // Turning each segment about Z by its own angle points its local X axis (the 0.34
                // side) out from the ring center.
                g.transform.rotation = Quaternion.Euler(0, 0, angle);
            }
            // The bar is 2.7 tall and centered at 3.3, so it spans 1.95 to 4.65 and passes through
            // the ring's center.
            Box("RingBar", new Vector3(CenterX, 3.3f, CenterZ), new Vector3(0.26f, 2.7f, 0.26f), Amber);

            // Two small lights beside the plinth.
            for (int i = 0; i < 2; i++)
            {
                // Places one light 1.8 units to either side of center, with both lights 1.6 units
                // toward lower Z.
                Vector3 pos = new Vector3(CenterX + (i == 0 ? -1.8f : 1.8f), 1.6f, CenterZ - 1.6f);
                GameObject o = new GameObject("MonumentLight");
                o.transform.SetParent(transform, false);
                o.transform.position = pos;
                Light light = o.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 7f;
                light.intensity = 0.9f;
                light.color = new Color(1f, 0.78f, 0.48f);
            }
        }

        /// <summary>
        /// Position is set in world space but scale stays local, so the parent's scale still
        /// affects the size of each piece.
        /// </summary>
        private GameObject Box(string name, Vector3 position, Vector3 size, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            go.transform.localScale = size;
            Collider col = go.GetComponent<Collider>();
            // Removing the collider leaves the pieces with no physics collision. Destroy takes
            // effect at the end of the frame.
            if (col != null) Destroy(col);
            Renderer r = go.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = MaterialFor(color);
            return go;
        }

        private static Material MaterialFor(Color color)
        {
            int key = color.GetHashCode();
            // A cached material that Unity has since destroyed compares equal to null, so it is
            // rebuilt here.
            if (Materials.TryGetValue(key, out Material material) && material != null) return material;
            // Falls back to the Standard shader when the URP Lit shader is not found.
            material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            // Sets whichever color property the chosen shader has: _BaseColor for URP Lit, _Color
            // for Standard.
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            Materials[key] = material;
            return material;
        }
    }
}
