/*
 * Builds the enclosure once, from stretched cube primitives at fixed world coordinates, when
 * Create is called; it does no per-frame work. Each wall and cross bar goes through the same
 * steps: create a cube, place it, scale it, remove its collider, and paint it. Materials come from
 * a static per-colour cache, so every HospitalView shares them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zendenia.Client.World
{
    /// <summary>
    /// The 15x12 enclosure: four painted shell walls with a doorway in the south wall,
    /// and red crosses on the outside of the south and east walls.
    /// </summary>
    public sealed class HospitalView : MonoBehaviour
    {
        /// <summary>
        /// The bounds span 15 on X and 12 on Z; walls are centred on these lines, so each wall's
        /// thickness straddles them.
        /// </summary>
        private const float MinX = 84f;
        private const float MaxX = 99f;
        private const float MinZ = 16f;
        private const float MaxZ = 28f;
        private const float Height = 1.95f;
        private const float Thickness = 0.38f;

        private static readonly Color White = new Color(0.86f, 0.86f, 0.83f);
        private static readonly Color WhiteDirty = new Color(0.74f, 0.74f, 0.7f);
        private static readonly Color Red = new Color(0.72f, 0.1f, 0.09f);

        private static readonly Dictionary<int, Material> Materials = new Dictionary<int, Material>();

        public static HospitalView Create(Transform parent)
        {
            GameObject host = new GameObject("HospitalView");
            host.transform.SetParent(parent, false);
            HospitalView view = host.AddComponent<HospitalView>();
            view.Build();
            return view;
        }

        private void Build()
        {
            const float CenterZ = (MinZ + MaxZ) * 0.5f;
            float centerX = (MinX + MaxX) * 0.5f;
            float depth = MaxZ - MinZ;

            // 3m doorway opening: the south wall splits into two pieces either side of it.
            Wall("SouthWest", new Vector3(87f, Height * 0.5f, MinZ), new Vector3(6f, Height, Thickness), White);
            Wall("SouthEast", new Vector3(96f, Height * 0.5f, MinZ), new Vector3(6f, Height, Thickness), WhiteDirty);
            Wall("North", new Vector3(centerX, Height * 0.5f, MaxZ), new Vector3(15f, Height, Thickness), WhiteDirty);
            Wall("West", new Vector3(MinX, Height * 0.5f, CenterZ), new Vector3(Thickness, Height, depth), White);
            Wall("East", new Vector3(MaxX, Height * 0.5f, CenterZ), new Vector3(Thickness, Height, depth), White);

            // One cross on the outside of the south wall, one on the east wall.
            Cross(new Vector3(88.5f, 1.25f, 15.77f), false);
            Cross(new Vector3(99.23f, 1.25f, CenterZ), true);
        }

        private void Wall(string name, Vector3 center, Vector3 size, Color color)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = name;
            wall.transform.SetParent(transform, false);
            // Sets world position, so placement does not depend on where the host sits; scale is
            // still local.
            wall.transform.position = center;
            wall.transform.localScale = size;
            // Visual only: the primitive's collider is removed.
            Strip(wall);
            Paint(wall, color);
        }

        private void Cross(Vector3 center, bool alongZ)
        {
            // Two 1.05m bars lying flat against the wall.
            Vector3 horizontal = new Vector3(alongZ ? 0.06f : 1.05f, 0.26f, alongZ ? 1.05f : 0.06f);
            Vector3 vertical = new Vector3(alongZ ? 0.06f : 0.26f, 1.05f, alongZ ? 0.26f : 0.06f);
            Bar("CrossH", center, horizontal);
            Bar("CrossV", center, vertical);
        }

        private void Bar(string name, Vector3 center, Vector3 size)
        {
            GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bar.name = name;
            bar.transform.SetParent(transform, false);
            bar.transform.position = center;
            bar.transform.localScale = size;
            Strip(bar);
            Paint(bar, Red);
        }

        private static void Strip(GameObject go)
        {
            Collider collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                // Unity defers Destroy, so the collider still exists until the end of the current
                // frame.
                Destroy(collider);
            }
        }

        private static void Paint(GameObject go, Color color)
        {
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer == null)
            {
                return;
            }

            // Materials are cached by the colour's hash code and shared by all instances; a cached
            // material that has since been destroyed is created again.
            int key = color.GetHashCode();
            if (!Materials.TryGetValue(key, out Material material) || material == null)
            {
                // Uses URP Lit first, and Standard if that shader is not found.
                material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", color);
                }

                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", color);
                }

                Materials[key] = material;
            }

            renderer.sharedMaterial = material;
        }
    }
}
