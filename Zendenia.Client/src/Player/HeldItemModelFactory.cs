/*
 * Builds a simple carried prop from Unity primitives for an inventory item, parented under a given
 * transform, and returns its root GameObject. Build looks the id up in ItemCatalog and passes
 * weapons to WeaponModelFactory. For other items it picks a hand-authored shape by exact id, or
 * falls back to Generic, which picks a shape by category. Every part goes through Cube, Cylinder
 * or CylinderZ, then Finish, which strips the collider and applies a material. Materials come from
 * Mat, which caches them in a static dictionary by name, so all props built during the session
 * share the same instances.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;
using UnityEngine;

namespace Zendenia.Client.Player
{
    /// <summary>
    /// Generic low-poly held-item model for any non-weapon ItemDef. Builds a readable
    /// carried prop keyed off the item's id and category, parented under the given transform.
    /// Weapons are delegated to WeaponModelFactory.
    /// </summary>
    public static class HeldItemModelFactory
    {
        /// <summary>
        /// Cache shared by every Build call, keyed by the short material name. Once a key is
        /// stored, the colour and metallic arguments of later Mat calls with that key are ignored,
        /// so the first registration wins.
        /// </summary>
        static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        /// <summary>Builds a held model for any ItemDef, or null for unknown ids.</summary>
        public static GameObject Build(string itemId, Transform parent, string name)
        {
            // Null or empty ids return null before any lookup, and no GameObject is created.
            if (string.IsNullOrEmpty(itemId)) return null;
            // Ids the catalog does not know also return null without creating anything, so callers
            // must handle a null result.
            if (!ItemCatalog.TryGet(itemId, out ItemDef def)) return null;

            // The weapon check runs before the root is created, so weapons never get a second,
            // empty root from this factory.
            if (def.IsWeapon)
                return WeaponModelFactory.Build(itemId, parent, name);

            var root = new GameObject(name);
            // With worldPositionStays false, the root sits at the parent's origin with identity
            // local rotation and unit scale, so the part offsets below are in the parent's local
            // space. A null parent leaves the root at scene level.
            root.transform.SetParent(parent, false);

            // All twelve materials are fetched on every call, even when the chosen branch uses few
            // of them. Only the first call pays for creating them, because Mat returns cached
            // instances after that.
            Material wood = Mat("wood", new Color(0.36f, 0.26f, 0.16f));
            Material darkWood = Mat("darkwood", new Color(0.24f, 0.17f, 0.11f));
            Material metal = Mat("metal", new Color(0.30f, 0.31f, 0.33f), 0.65f);
            Material brass = Mat("brass", new Color(0.63f, 0.49f, 0.21f), 0.75f);
            Material cloth = Mat("cloth", new Color(0.40f, 0.36f, 0.28f));
            Material paper = Mat("paper", new Color(0.70f, 0.66f, 0.55f));
            Material glass = Mat("glass", new Color(0.36f, 0.52f, 0.56f));
            Material red = Mat("red", new Color(0.55f, 0.16f, 0.13f));
            Material green = Mat("green", new Color(0.25f, 0.38f, 0.22f));
            Material black = Mat("black", new Color(0.055f, 0.06f, 0.065f), 0.25f);
            Material white = Mat("white", new Color(0.92f, 0.90f, 0.84f), 0.05f);
            Material food = Mat("food", new Color(0.44f, 0.33f, 0.15f));

            // Matching uses the catalog's def.Id. Parts sit a few centimetres ahead on +Z, with Y
            // as up. A Unity cube primitive is 1 unit on each side, so its scale equals its size.
            // A cylinder primitive is 2 units tall along Y with diameter 1, so its Y scale is half
            // its height.
            switch (def.Id)
            {
                case "board":
                    // The plank is 0.44 long and centred at z 0.20, so it spans z -0.02 to 0.42
                    // and reaches out in front of the hand.
                    Cube(root, "Plank", new Vector3(0, 0, 0.20f), new Vector3(0.075f, 0.025f, 0.44f), wood);
                    Cube(root, "Grain", new Vector3(0, 0.014f, 0.20f), new Vector3(0.06f, 0.004f, 0.40f), darkWood);
                    break;

                case "ammo":
                case "ammo_shells":
                case "ammo_pistol":
                case "ammo_rifle":
                    Cube(root, "Box", new Vector3(0, 0, 0.04f), new Vector3(0.11f, 0.13f, 0.06f), darkWood);
                    // Round i sits at x = -0.034 + 0.023·i, which gives -0.034, -0.011, 0.012 and
                    // 0.035. Each round is 0.052 tall and centred at y 0.075, so it spans y 0.049
                    // to 0.101 and sticks out of the box top at 0.065.
                    for (int i = 0; i < 4; i++)
                        Cylinder(root, "Round" + i, new Vector3(-0.034f + i * 0.023f, 0.075f, 0.04f),
                            new Vector3(0.012f, 0.026f, 0.012f), brass);
                    Cube(root, "Label", new Vector3(0, 0, 0.075f), new Vector3(0.075f, 0.035f, 0.004f), paper);
                    break;

                case "canned":
                case "stew":
                case "cooked_fish":
                case "dried_fish":
                    Cylinder(root, "Can", new Vector3(0, 0, 0.06f), new Vector3(0.13f, 0.12f, 0.13f), metal);
                    // The label's radius scale is 0.132 against the can's 0.13, so it wraps just
                    // outside the can's surface. Its half-height of 0.065 against the can's 0.12
                    // leaves a band around the middle.
                    Cylinder(root, "Label", new Vector3(0, 0, 0.06f), new Vector3(0.132f, 0.065f, 0.132f),
                        food);
                    break;

                case "dirty_water":
                case "clean_water":
                    Cylinder(root, "Bottle", new Vector3(0, 0, 0.05f), new Vector3(0.11f, 0.16f, 0.11f), glass);
                    Cylinder(root, "Neck", new Vector3(0, 0.1f, 0.05f), new Vector3(0.05f, 0.05f, 0.05f), glass);
                    Cylinder(root, "Cap", new Vector3(0, 0.135f, 0.05f), new Vector3(0.06f, 0.02f, 0.06f), metal);
                    break;

                case "bandage":
                case "tourniquet":
                case "splint":
                    Cube(root, "Roll", new Vector3(0, 0, 0.06f), new Vector3(0.16f, 0.07f, 0.09f), cloth);
                    // The roll's front face is at z 0.06 + 0.045 = 0.105. The stripe, centred at
                    // 0.106 and 0.006 thick, spans 0.103 to 0.109, so it shows just in front of
                    // that face.
                    Cube(root, "Stripe", new Vector3(0, 0, 0.106f), new Vector3(0.10f, 0.04f, 0.006f), red);
                    break;

                case "medkit":
                    Cube(root, "Case", new Vector3(0, 0, 0.06f), new Vector3(0.20f, 0.14f, 0.10f), cloth);
                    // The case front is at z 0.11. The two crossing bars at 0.112 are each 0.006
                    // thick and cross at the same centre to form a plus sign on that face.
                    Cube(root, "CrossH", new Vector3(0, 0, 0.112f), new Vector3(0.10f, 0.025f, 0.006f), red);
                    Cube(root, "CrossV", new Vector3(0, 0, 0.112f), new Vector3(0.025f, 0.10f, 0.006f), red);
                    Cube(root, "Handle", new Vector3(0, 0.085f, 0.06f), new Vector3(0.08f, 0.025f, 0.03f), metal);
                    break;

                case "painkiller":
                case "antibiotics":
                    Cylinder(root, "Bottle", new Vector3(0, 0, 0.05f), new Vector3(0.07f, 0.13f, 0.07f), cloth);
                    Cylinder(root, "Cap", new Vector3(0, 0.075f, 0.05f), new Vector3(0.05f, 0.025f, 0.05f), red);
                    break;

                case "ticket":
                    Cube(root, "Stack", new Vector3(0, 0, 0.06f), new Vector3(0.22f, 0.02f, 0.11f), paper);
                    Cube(root, "Band", new Vector3(0, 0.012f, 0.06f), new Vector3(0.04f, 0.006f, 0.11f), red);
                    break;

                case "shovel":
                    Cylinder(root, "Handle", new Vector3(0, 0, 0.22f), new Vector3(0.028f, 0.5f, 0.028f), wood);
                    Cube(root, "Blade", new Vector3(0, 0, 0.50f), new Vector3(0.14f, 0.03f, 0.16f), metal);
                    break;

                case "flashlight":
                    // The CylinderZ parts line up end to end along +Z. The body has Y scale 0.12,
                    // so it is 0.24 long and spans z 0.01 to 0.25. The bezel spans 0.242 to 0.262,
                    // and the lens spans 0.258 to 0.270, overlapping the bezel slightly at the
                    // tip.
                    CylinderZ(root, "Body", new Vector3(0, 0, 0.13f), new Vector3(0.06f, 0.12f, 0.06f), black);
                    CylinderZ(root, "Grip", new Vector3(0, 0, 0.035f), new Vector3(0.067f, 0.035f, 0.067f),
                        darkWood);
                    CylinderZ(root, "Bezel", new Vector3(0, 0, 0.252f), new Vector3(0.075f, 0.010f, 0.075f),
                        black);
                    CylinderZ(root, "Lens", new Vector3(0, 0, 0.264f), new Vector3(0.06f, 0.006f, 0.06f),
                        white);
                    Cube(root, "Switch", new Vector3(0, 0.068f, 0.115f), new Vector3(0.030f, 0.012f, 0.05f),
                        black);
                    Cube(root, "Band", new Vector3(0, 0, 0.145f), new Vector3(0.132f, 0.010f, 0.035f),
                        darkWood);
                    break;

                case "battery":
                    Cylinder(root, "Cell", new Vector3(0, 0, 0.04f), new Vector3(0.06f, 0.11f, 0.06f), darkWood);
                    Cylinder(root, "Plus", new Vector3(0, 0.065f, 0.04f), new Vector3(0.02f, 0.015f, 0.02f),
                        brass);
                    break;

                case "matches":
                    Cube(root, "Box", new Vector3(0, 0, 0.05f), new Vector3(0.10f, 0.035f, 0.07f), red);
                    Cube(root, "Striker", new Vector3(0, 0.02f, 0.05f), new Vector3(0.06f, 0.006f, 0.05f),
                        darkWood);
                    break;

                case "compass":
                    Cylinder(root, "Body", new Vector3(0, 0, 0.04f), new Vector3(0.13f, 0.025f, 0.13f), brass);
                    Cube(root, "Needle", new Vector3(0, 0, 0.04f), new Vector3(0.015f, 0.006f, 0.09f), red);
                    break;

                case "radio_handset":
                    Cube(root, "Body", new Vector3(0, 0, 0.05f), new Vector3(0.11f, 0.17f, 0.06f), darkWood);
                    Cylinder(root, "Antenna", new Vector3(0.04f, 0.12f, 0.05f), new Vector3(0.012f, 0.16f, 0.012f),
                        metal);
                    Cube(root, "Speaker", new Vector3(0, 0.04f, 0.082f), new Vector3(0.06f, 0.06f, 0.006f),
                        metal);
                    break;

                case "note_survivor":
                    Cube(root, "Paper", new Vector3(0, 0, 0.05f), new Vector3(0.16f, 0.01f, 0.22f), paper);
                    break;

                case "door_1":
                case "door_2":
                case "door_3":
                    // All three door ids share one model, so the door tiers cannot be told apart
                    // by shape.
                    Cube(root, "Door", new Vector3(0, 0, 0.06f), new Vector3(0.30f, 0.52f, 0.045f), darkWood);
                    Cube(root, "Handle", new Vector3(0.10f, 0, 0.09f), new Vector3(0.03f, 0.03f, 0.02f), brass);
                    break;

                case "crate":
                case "cache_box":
                case "safe":
                    Cube(root, "Crate", new Vector3(0, 0, 0.06f), new Vector3(0.24f, 0.20f, 0.18f), wood);
                    Cube(root, "BandH", new Vector3(0, 0.06f, 0.06f), new Vector3(0.25f, 0.025f, 0.19f),
                        darkWood);
                    Cube(root, "BandV", new Vector3(0, 0, 0.06f), new Vector3(0.025f, 0.21f, 0.19f), darkWood);
                    break;

                case "shelf":
                case "fence":
                case "barricade":
                case "street_stall":
                    // Shelves, fences, barricades and stalls share one two-post, two-plank frame.
                    // The posts sit at x ±0.16, inside the 0.38-wide planks, which overhang each
                    // post by 0.01.
                    Cube(root, "PostA", new Vector3(-0.16f, 0, 0.04f), new Vector3(0.035f, 0.36f, 0.035f),
                        wood);
                    Cube(root, "PostB", new Vector3(0.16f, 0, 0.04f), new Vector3(0.035f, 0.36f, 0.035f), wood);
                    Cube(root, "PlankA", new Vector3(0, 0.10f, 0.04f), new Vector3(0.38f, 0.07f, 0.035f), wood);
                    Cube(root, "PlankB", new Vector3(0, -0.04f, 0.04f), new Vector3(0.38f, 0.07f, 0.035f),
                        wood);
                    break;

                case "rain_barrel":
                    Cylinder(root, "Barrel", new Vector3(0, 0, 0.05f), new Vector3(0.22f, 0.28f, 0.22f), metal);
                    Cylinder(root, "Rim", new Vector3(0, 0.14f, 0.05f), new Vector3(0.23f, 0.02f, 0.23f), darkWood);
                    break;

                case "stove":
                    Cube(root, "Body", new Vector3(0, 0, 0.08f), new Vector3(0.26f, 0.28f, 0.22f), metal);
                    Cylinder(root, "Pipe", new Vector3(0.08f, 0.20f, 0.08f), new Vector3(0.05f, 0.22f, 0.05f),
                        metal);
                    break;

                case "bed":
                    Cube(root, "Frame", new Vector3(0, 0, 0.10f), new Vector3(0.28f, 0.06f, 0.44f), wood);
                    Cube(root, "Mattress", new Vector3(0, 0.05f, 0.10f), new Vector3(0.25f, 0.06f, 0.38f),
                        cloth);
                    break;

                case "workbench":
                    Cube(root, "Top", new Vector3(0, 0.10f, 0.10f), new Vector3(0.34f, 0.06f, 0.24f), wood);
                    Cube(root, "LegA", new Vector3(-0.13f, 0, 0.10f), new Vector3(0.04f, 0.20f, 0.04f), darkWood);
                    Cube(root, "LegB", new Vector3(0.13f, 0, 0.10f), new Vector3(0.04f, 0.20f, 0.04f), darkWood);
                    break;

                case "coat":
                case "boots":
                    Cube(root, "Fold", new Vector3(0, 0, 0.07f), new Vector3(0.22f, 0.10f, 0.16f), cloth);
                    Cube(root, "Collar", new Vector3(0, 0.07f, 0.07f), new Vector3(0.14f, 0.04f, 0.10f), darkWood);
                    break;

                case "scrap":
                case "copper":
                    Cube(root, "Ingot", new Vector3(0, 0, 0.06f), new Vector3(0.20f, 0.06f, 0.12f), metal);
                    Cube(root, "Ridge", new Vector3(0, 0.04f, 0.06f), new Vector3(0.16f, 0.02f, 0.09f), brass);
                    break;

                case "nails":
                    // The nails are spaced 0.03 apart at x -0.06, -0.03, 0, 0.03 and 0.06, so they
                    // are centred on the origin.
                    for (int i = 0; i < 5; i++)
                        Cylinder(root, "Nail" + i, new Vector3(-0.06f + i * 0.03f, 0, 0.06f),
                            new Vector3(0.012f, 0.13f, 0.012f), metal);
                    break;

                case "parts":
                    Cylinder(root, "Gear", new Vector3(0, 0, 0.06f), new Vector3(0.20f, 0.05f, 0.20f), metal);
                    // The eight teeth are spaced π/4 apart on a circle of radius 0.11 in the XZ
                    // plane, centred at z 0.06. With the gear's radius of 0.10, each tooth centre
                    // sits 0.01 outside the rim. For example, i = 2 gives a = π/2 and a position
                    // of (0, 0, 0.17).
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI * 2f / 8f;
                        Cube(root, "Tooth" + i, new Vector3(Mathf.Cos(a) * 0.11f, 0, 0.06f + Mathf.Sin(a) * 0.11f),
                            new Vector3(0.04f, 0.05f, 0.04f), metal);
                    }
                    break;

                case "chem":
                    Cylinder(root, "Flask", new Vector3(0, 0, 0.05f), new Vector3(0.10f, 0.14f, 0.10f), green);
                    Cylinder(root, "Cap", new Vector3(0, 0.08f, 0.05f), new Vector3(0.05f, 0.03f, 0.05f), darkWood);
                    break;

                case "coal":
                    Cube(root, "Lump", new Vector3(0, 0, 0.06f), new Vector3(0.18f, 0.12f, 0.14f), darkWood);
                    break;

                case "fuel":
                    Cylinder(root, "Can", new Vector3(0, 0, 0.06f), new Vector3(0.16f, 0.20f, 0.16f), red);
                    Cylinder(root, "Spout", new Vector3(0.06f, 0.12f, 0.06f), new Vector3(0.03f, 0.06f, 0.03f),
                        metal);
                    break;

                case "cloth":
                    Cube(root, "Folder", new Vector3(0, 0, 0.06f), new Vector3(0.20f, 0.06f, 0.15f), cloth);
                    Cube(root, "Fold", new Vector3(0, 0.04f, 0.06f), new Vector3(0.16f, 0.02f, 0.12f), darkWood);
                    break;

                default:
                    // Ids that match none of the cases above still get a prop, because Generic
                    // always adds at least one part.
                    Generic(root, def, wood, metal, cloth, paper, food);
                    break;
            }

            // The same root is returned for every non-weapon path. The caller owns it and is
            // responsible for destroying it.
            return root;
        }

        /// <summary>Category-keyed generic fallback for ids not matched above.</summary>
        static void Generic(GameObject root, ItemDef def, Material wood, Material metal, Material cloth,
            Material paper, Material food)
        {
            // Only the category is consulted here. Ids with their own case in Build, such as
            // "ammo", never reach this method, so the Ammo branch only covers ammunition ids that
            // case does not list.
            switch (def.Category)
            {
                case ItemCategory.Ammo:
                case ItemCategory.Food:
                    // Ammo and Food items both use one cylinder with the food material.
                    Cylinder(root, "Container", new Vector3(0, 0, 0.06f), new Vector3(0.14f, 0.16f, 0.14f), food);
                    break;
                case ItemCategory.Carry:
                    Cube(root, "Pack", new Vector3(0, 0, 0.06f), new Vector3(0.19f, 0.12f, 0.10f), cloth);
                    break;
                case ItemCategory.Tool:
                    Cube(root, "Tool", new Vector3(0, 0, 0.14f), new Vector3(0.06f, 0.06f, 0.30f), metal);
                    break;
                case ItemCategory.Document:
                    Cube(root, "Stack", new Vector3(0, 0, 0.06f), new Vector3(0.20f, 0.02f, 0.11f), paper);
                    break;
                case ItemCategory.Clothing:
                    Cube(root, "Cloth", new Vector3(0, 0, 0.06f), new Vector3(0.22f, 0.10f, 0.16f), cloth);
                    break;
                case ItemCategory.Material:
                    Cylinder(root, "Part", new Vector3(0, 0, 0.06f), new Vector3(0.16f, 0.10f, 0.16f), metal);
                    break;
                case ItemCategory.Fuel:
                    Cube(root, "Chunk", new Vector3(0, 0, 0.06f), new Vector3(0.20f, 0.10f, 0.14f), wood);
                    break;
                case ItemCategory.Container:
                    Cube(root, "Box", new Vector3(0, 0, 0.06f), new Vector3(0.24f, 0.18f, 0.18f), wood);
                    break;
                case ItemCategory.Equipment:
                    Cube(root, "CarryBag", new Vector3(0, 0, 0.08f), new Vector3(0.26f, 0.24f, 0.16f), cloth);
                    break;
                case ItemCategory.Structure:
                case ItemCategory.Furnishing:
                    Cube(root, "Panel", new Vector3(0, 0, 0.06f), new Vector3(0.26f, 0.40f, 0.04f), wood);
                    break;
                default:
                    // Any category value not listed above falls through to a plain metal block, so
                    // every item still gets visible geometry.
                    Cube(root, "Item", new Vector3(0, 0, 0.06f), new Vector3(0.18f, 0.12f, 0.12f), metal);
                    break;
            }
        }

        static void Cube(GameObject parent, string name, Vector3 center, Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            // Passing false keeps the part's transform local to the prop root, so the position and
            // scale set next are relative to that root and not to world space.
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = center;
            part.transform.localScale = scale;
            // Part setup is identical to Cylinder except for the primitive type. Both leave the
            // rotation at identity, so cylinders stand along the root's Y axis.
            Finish(part, material);
        }

        static void Cylinder(GameObject parent, string name, Vector3 center, Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            part.name = name;
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = center;
            part.transform.localScale = scale;
            Finish(part, material);
        }

        /// <summary>Primitive cylinder pointed along the model's forward (+Z) axis.</summary>
        static void CylinderZ(GameObject parent, string name, Vector3 center, Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            part.name = name;
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = center;
            // Rotating 90° about X turns the cylinder's length axis from local Y to +Z. The Y
            // scale is applied in the part's own space, so it still sets the length. For example,
            // 0.12 gives a length of 0.24 along the prop's forward axis.
            part.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            part.transform.localScale = scale;
            Finish(part, material);
        }

        static void Finish(GameObject part, Material material)
        {
            var collider = part.GetComponent<Collider>();
            // The primitive's collider is removed so the carried prop adds no physics contacts.
            // Object.Destroy is deferred until the end of the frame, so the collider still exists
            // for the rest of this frame.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            var renderer = part.GetComponent<Renderer>();
            // Assigning sharedMaterial uses the cached instance instead of making a per-renderer
            // copy. Every part with the same key shares one material, so changing its properties
            // changes all held props that use it.
            if (renderer != null) renderer.sharedMaterial = material;
        }

        static Material Mat(string name, Color color, float metallic = 0f)
        {
            // The null check uses Unity's overloaded equality, so a cached material that has since
            // been destroyed counts as missing and is rebuilt under the same key.
            if (Materials.TryGetValue(name, out var existing) && existing != null)
                return existing;

            // Shader.Find is only reached on a cache miss. It tries the URP Lit shader first, then
            // Standard, then an unlit colour shader, then Unity's error shader, and takes the
            // first one that exists in the build.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Hidden/InternalErrorShader");
            var material = new Material(shader) { name = "Held_" + name };
            // URP Lit takes its colour from _BaseColor and Standard from _Color. Each property is
            // set only if the chosen shader has it, so the same code works with any shader in the
            // fallback chain.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            // Smoothness is fixed at 0.28 for every held material, while metallic comes from the
            // argument, which defaults to 0. For example, metal uses 0.65 and brass uses 0.75.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.28f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            // The material is stored before returning, so later Build calls reuse it. A destroyed
            // entry under the same key is overwritten here.
            Materials[name] = material;
            return material;
        }
    }
}
