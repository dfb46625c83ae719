/*
 * Builds simple weapon models from primitives at runtime. Build creates a root under the given
 * parent, adds cube parts for each recognised weapon id, and calls Muzzle for a hidden flash
 * sphere. It returns that root, or null for an empty or unrecognised id. Materials come from Mat,
 * which shares one instance per name through a static cache across all calls, so every weapon
 * built uses the same material objects. Colliders that CreatePrimitive adds are stripped from each
 * piece, and Destroy picks deferred or immediate destruction by play state, so building also works
 * in edit mode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zendenia.Client.Player
{
    public static class WeaponModelFactory
    {
        /// <summary>
        /// The cache is keyed by material name only. A missing shader is never stored, so the
        /// lookup is retried on each call.
        /// </summary>
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();

        public static GameObject Build(string weaponId, Transform parent, string name)
        {
            if (string.IsNullOrEmpty(weaponId))
            {
                return null;
            }
            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            // The five materials are fetched before the id is checked, so even an unknown id
            // creates and caches them.
            Material metal = Mat("weapon_metal", new Color(0.20f, 0.21f, 0.23f), 0.55f);
            Material dark = Mat("weapon_dark", new Color(0.10f, 0.10f, 0.11f), 0.35f);
            Material wood = Mat("weapon_wood", new Color(0.31f, 0.22f, 0.14f), 0f);
            Material brass = Mat("weapon_brass", new Color(0.60f, 0.48f, 0.22f), 0.7f);
            Material rag = Mat("weapon_rag", new Color(0.24f, 0.20f, 0.16f), 0f);

            // Ids are matched exactly, including case.
            switch (weaponId)
            {
                case "knife":
                    Part(root, "Grip", new Vector3(0f, 0f, 0.02f), new Vector3(0.05f, 0.07f, 0.15f), rag);
                    Part(root, "Guard", new Vector3(0f, 0f, 0.10f), new Vector3(0.10f, 0.10f, 0.02f), metal);
                    Part(root, "Blade", new Vector3(0f, 0.005f, 0.22f), new Vector3(0.025f, 0.055f, 0.22f), metal);
                    // For melee ids the muzzle pivot sits at the tip. The knife's is at z 0.34,
                    // just past the blade, which spans z 0.11 to 0.33.
                    Muzzle(root, new Vector3(0f, 0f, 0.34f));
                    break;
                case "crowbar":
                    Part(root, "Shaft", new Vector3(0f, 0f, 0.24f), new Vector3(0.045f, 0.045f, 0.52f), metal);
                    Part(root, "Claw", new Vector3(0f, 0.02f, 0.52f), new Vector3(0.05f, 0.12f, 0.10f), metal);
                    Part(root, "Hook", new Vector3(0.03f, 0.06f, 0.56f), new Vector3(0.05f, 0.05f, 0.14f), dark);
                    Muzzle(root, new Vector3(0f, 0f, 0.58f));
                    break;
                case "axe":
                    Part(root, "Handle", new Vector3(0f, 0f, 0.20f), new Vector3(0.055f, 0.055f, 0.58f), wood);
                    Part(root, "Head", new Vector3(0f, 0f, 0.48f), new Vector3(0.055f, 0.05f, 0.16f), dark);
                    Part(root, "Edge", new Vector3(0.10f, 0f, 0.48f), new Vector3(0.14f, 0.16f, 0.06f), metal);
                    Part(root, "Spike", new Vector3(-0.10f, 0f, 0.48f), new Vector3(0.10f, 0.05f, 0.05f), metal);
                    Muzzle(root, new Vector3(0.14f, 0f, 0.48f));
                    break;
                case "sawed_off":
                    Part(root, "Stock", new Vector3(0f, -0.01f, -0.10f), new Vector3(0.09f, 0.12f, 0.26f), wood);
                    Part(root, "Receiver", new Vector3(0f, 0f, 0.10f), new Vector3(0.11f, 0.12f, 0.16f), dark);
                    Part(root, "BarrelTop", new Vector3(0.035f, 0.03f, 0.34f), new Vector3(0.055f, 0.055f, 0.38f), metal);
                    Part(root, "BarrelBottom", new Vector3(-0.035f, 0.03f, 0.34f), new Vector3(0.055f, 0.055f, 0.38f), metal);
                    Part(root, "Tape", new Vector3(0f, 0.03f, 0.26f), new Vector3(0.15f, 0.14f, 0.06f), rag);
                    Muzzle(root, new Vector3(0f, 0.03f, 0.55f));
                    break;
                case "revolver":
                    Part(root, "Frame", new Vector3(0f, 0.02f, 0.14f), new Vector3(0.07f, 0.10f, 0.24f), dark);
                    Part(root, "Barrel", new Vector3(0f, 0.05f, 0.32f), new Vector3(0.045f, 0.045f, 0.26f), metal);
                    Part(root, "Drum", new Vector3(0f, 0.05f, 0.16f), new Vector3(0.10f, 0.11f, 0.12f), brass);
                    Part(root, "Grip", new Vector3(0f, -0.09f, 0.03f), new Vector3(0.06f, 0.17f, 0.09f), wood);
                    Part(root, "Hammer", new Vector3(0f, 0.11f, 0.05f), new Vector3(0.03f, 0.06f, 0.05f), metal);
                    Muzzle(root, new Vector3(0f, 0.05f, 0.47f));
                    break;
                case "carbine":
                    Part(root, "Stock", new Vector3(0f, 0f, -0.16f), new Vector3(0.07f, 0.13f, 0.30f), wood);
                    Part(root, "Body", new Vector3(0f, 0.02f, 0.14f), new Vector3(0.09f, 0.12f, 0.34f), dark);
                    Part(root, "Barrel", new Vector3(0f, 0.04f, 0.48f), new Vector3(0.04f, 0.04f, 0.42f), metal);
                    Part(root, "Handguard", new Vector3(0f, 0.02f, 0.34f), new Vector3(0.08f, 0.08f, 0.22f), wood);
                    Part(root, "Magazine", new Vector3(0f, -0.11f, 0.14f), new Vector3(0.06f, 0.16f, 0.10f), metal);
                    Part(root, "Sight", new Vector3(0f, 0.10f, 0.24f), new Vector3(0.03f, 0.04f, 0.10f), metal);
                    Muzzle(root, new Vector3(0f, 0.04f, 0.71f));
                    break;
                default:
                    // The root is already parented, and in play mode Object.Destroy removes it
                    // only at the end of the frame. It therefore stays briefly under parent even
                    // though null is returned.
                    Destroy(root);
                    return null;
            }
            return root;
        }

        private static void Muzzle(GameObject root, Vector3 localPosition)
        {
            // The pivot stays active while its Flash child is deactivated, so the flash stays
            // invisible until other code activates it. The 0.24 Z scale stretches the sphere along
            // the pivot's forward axis, 0.05 in front of it.
            GameObject pivot = new GameObject("Muzzle");
            pivot.transform.SetParent(root.transform, false);
            pivot.transform.localPosition = localPosition;
            Material flash = Mat("muzzle_flash", new Color(1f, 0.72f, 0.25f), 0f);
            GameObject star = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            star.name = "Flash";
            star.transform.SetParent(pivot.transform, false);
            star.transform.localPosition = Vector3.forward * 0.05f;
            star.transform.localScale = new Vector3(0.13f, 0.13f, 0.24f);
            // The collider is removed so the flash takes no part in physics contacts or raycasts.
            Collider c = star.GetComponent<Collider>();
            if (c != null) Destroy(c);
            Renderer r = star.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = flash;
            star.SetActive(false);
        }

        private static void Part(GameObject parent, string name, Vector3 center, Vector3 size, Material material)
        {
            // A unit cube primitive is used, so the scale vector becomes the part's size in the
            // parent's local units.
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = center;
            part.transform.localScale = size;
            Collider c = part.GetComponent<Collider>();
            if (c != null) Destroy(c);
            Renderer r = part.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = material;
        }

        private static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Object.Destroy is not allowed outside play mode, so edit-time builds use
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(obj); else Object.DestroyImmediate(obj);
        }

        private static Material Mat(string name, Color color, float metallic)
        {
            Material cached;
            // The cached != null check uses Unity's overloaded equality, so a material destroyed
            // elsewhere counts as missing and is recreated under the same key.
            if (Cache.TryGetValue(name, out cached) && cached != null) return cached;
            // Shaders are tried in order: URP Lit, then Standard, then Unlit/Color. If none is
            // found, null is returned uncached, and the renderers are then given a null material.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) return null;
            Material material = new Material(shader) { name = "Weapon_" + name };
            // Both _BaseColor and _Color are set when present, so the colour applies whichever
            // fallback shader was found. Smoothness is a fixed 0.35, and only metallic varies per
            // material.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.35f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            // Because the key is the name alone, a later call with the same name but a different
            // colour gets this first material back.
            Cache[name] = material;
            return material;
        }
    }
}
