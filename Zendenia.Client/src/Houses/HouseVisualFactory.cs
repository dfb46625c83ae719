/*
 * Builds and caches procedural meshes for house doors, containers and placed structures, and
 * supplies the materials used to draw and preview them. Each mesh method takes its key, clamping
 * it first for doors, and returns the stored mesh if there is one. Otherwise it adds boxes or
 * cylinders to a fresh MeshBuilder, converts them with ToMesh under a name made from the key, and
 * stores the result in a static dictionary that is never cleared. Bodies and trims are built in
 * the same local coordinates, with trim pieces on or just outside the matching body, so drawing
 * both at one transform places the trim on the body. The Center helpers lift a base position to a
 * point partway up the object, and Ghost lazily creates one translucent green and one translucent
 * red material.
 */
using System.Collections.Generic;
using Zendenia.Client.World;
using Zendenia.Core.Inventory;
using UnityEngine;

namespace Zendenia.Client.Houses
{
    // Procedural meshes for house doors, containers and structures, cached per
    // tier, type or kind, plus the shared placement-ghost materials.
    public static class HouseVisualFactory
    {
        /// <summary>
        /// Looked up through ProceduralMaterials on every access rather than held here; Metal below
        /// does the same with SurfaceKind.Metal.
        /// </summary>
        public static Material Wood
        {
            get { return ProceduralMaterials.Get(SurfaceKind.Wood); }
        }

        public static Material Metal
        {
            get { return ProceduralMaterials.Get(SurfaceKind.Metal); }
        }

        /// <summary>
        /// Holds one slab mesh per clamped tier, so it never holds more than three entries. Every
        /// caller receives the same Mesh instance, so editing a returned mesh changes it for all
        /// users.
        /// </summary>
        static readonly Dictionary<int, Mesh> DoorSlabs = new Dictionary<int, Mesh>();

        public static Mesh DoorSlab(int tier)
        {
            // Out-of-range tiers fold onto the nearest real tier before the cache lookup: tier 0
            // or -4 builds or reuses the tier-1 slab, and tier 7 the tier-3 slab.
            tier = Mathf.Clamp(tier, 1, 3);
            Mesh cached;
            if (DoorSlabs.TryGetValue(tier, out cached))
            {
                return cached;
            }

            // Door geometry lies in a unit square, with x and y running from 0 to 1 and the hinge
            // side at x 0. It is centred on z = 0, so its thickness extends equally to both faces
            // and grows from ±0.07 at tier 1 to ±0.105 at tier 3.
            MeshBuilder builder = new MeshBuilder();
            if (tier == 1)
            {
                // five spaced planks held by two cross battens
                for (int i = 0; i < 5; i++)
                {
                    // Planks start every 0.2 and are inset 0.006 on each side, so each is 0.188
                    // wide with a 0.012 gap between planks; plank 4 runs from 0.806 to 0.994.
                    float x = i * 0.2f;
                    builder.AddBox(x + 0.006f, 0.01f, -0.07f, x + 0.194f, 0.99f, 0.07f, 0.42f);
                }
                // The battens are deeper (±0.095) than the planks (±0.07), so they stand proud on
                // both faces.
                builder.AddBox(0.02f, 0.16f, -0.095f, 0.98f, 0.24f, 0.095f, 0.4f);
                builder.AddBox(0.02f, 0.76f, -0.095f, 0.98f, 0.84f, 0.095f, 0.4f);
            }
            else if (tier == 2)
            {
                // Tier 2 is one solid slab with two deeper rails near its top and bottom edges.
                builder.AddBox(0.01f, 0.01f, -0.075f, 0.99f, 0.99f, 0.075f, 0.55f);
                builder.AddBox(0.06f, 0.06f, -0.09f, 0.94f, 0.14f, 0.09f, 0.45f);
                builder.AddBox(0.06f, 0.86f, -0.09f, 0.94f, 0.94f, 0.09f, 0.45f);
                for (int i = 0; i < 6; i++)
                {
                    // Stud centres fall at 0.1, 0.26, 0.42, 0.58, 0.74 and 0.9, symmetric about
                    // the door's middle. Each pair sits on the top and bottom rails and reaches z
                    // 0.105, past the rails' 0.09, on the front face only.
                    float x = 0.1f + i * 0.16f;
                    builder.AddBox(x - 0.025f, 0.08f, 0.075f, x + 0.025f, 0.13f, 0.105f, 0.8f);
                    builder.AddBox(x - 0.025f, 0.87f, 0.075f, x + 0.025f, 0.92f, 0.105f, 0.8f);
                }
            }
            else
            {
                // Tier 3 is a thicker slab with a front frame of two rails and a centre stile,
                // plus a crossbar at mid-height that stands further out.
                builder.AddBox(0.01f, 0.01f, -0.105f, 0.99f, 0.99f, 0.105f, 0.5f);
                builder.AddBox(0.04f, 0.12f, 0.105f, 0.96f, 0.2f, 0.155f, 0.4f);
                builder.AddBox(0.04f, 0.8f, 0.105f, 0.96f, 0.88f, 0.155f, 0.4f);
                builder.AddBox(0.46f, 0.12f, 0.105f, 0.54f, 0.88f, 0.155f, 0.4f);
                builder.AddBox(0.08f, 0.47f, 0.155f, 0.92f, 0.53f, 0.205f, 0.8f);
                for (int i = 0; i < 4; i++)
                {
                    // Four stud columns at x 0.16, 0.38, 0.6 and 0.82, each with one stud on the
                    // lower rail and one on the upper rail.
                    float x = 0.16f + i * 0.22f;
                    builder.AddBox(x - 0.03f, 0.24f, 0.105f, x + 0.03f, 0.3f, 0.15f, 0.8f);
                    builder.AddBox(x - 0.03f, 0.7f, 0.105f, x + 0.03f, 0.76f, 0.15f, 0.8f);
                }
                builder.AddBox(0.6f, 0.55f, 0.15f, 0.76f, 0.61f, 0.19f, 0.9f);
            }
            Mesh mesh = builder.ToMesh("DoorSlab_" + tier);
            DoorSlabs[tier] = mesh;
            return mesh;
        }

        /// <summary>
        /// Trim cache, keyed by the clamped tier in the same way as DoorSlabs.
        /// </summary>
        static readonly Dictionary<int, Mesh> DoorTrims = new Dictionary<int, Mesh>();

        public static Mesh DoorTrim(int tier)
        {
            tier = Mathf.Clamp(tier, 1, 3);
            Mesh cached;
            if (DoorTrims.TryGetValue(tier, out cached))
            {
                return cached;
            }

            // Trim shares the slab's coordinates. The hinge boxes start at x -0.035, beyond the
            // slab's hinge edge, and extend to ±0.13 so they show on both faces; the handle sits
            // near x 0.88 on the front face only.
            MeshBuilder builder = new MeshBuilder();
            // hinges and the latch/handle
            builder.AddBox(-0.035f, 0.12f, -0.13f, 0.09f, 0.2f, 0.13f, 0.8f);
            builder.AddBox(-0.035f, 0.46f, -0.13f, 0.09f, 0.54f, 0.13f, 0.8f);
            builder.AddBox(-0.035f, 0.8f, -0.13f, 0.09f, 0.88f, 0.13f, 0.8f);
            builder.AddBox(0.82f, 0.44f, 0.075f, 0.94f, 0.56f, 0.155f, 0.9f);
            builder.AddBox(0.86f, 0.48f, 0.155f, 0.9f, 0.52f, 0.24f, 0.9f);
            // These tier checks are cumulative: tier 3 gets these two bands as well as its own
            // three boxes, giving 5, 7 and 10 boxes for tiers 1, 2 and 3.
            if (tier >= 2)
            {
                builder.AddBox(0.02f, 0.28f, -0.1f, 0.98f, 0.34f, 0.1f, 0.5f);
                builder.AddBox(0.02f, 0.66f, -0.1f, 0.98f, 0.72f, 0.1f, 0.5f);
            }
            if (tier >= 3)
            {
                builder.AddBox(0.7f, 0.32f, 0.16f, 0.78f, 0.68f, 0.2f, 0.8f);
                builder.AddBox(0.62f, 0.46f, 0.16f, 0.86f, 0.54f, 0.2f, 0.8f);
                builder.AddBox(0.74f, 0.46f, 0.2f, 0.78f, 0.5f, 0.3f, 0.8f);
            }
            Mesh mesh = builder.ToMesh("DoorTrim_" + tier);
            DoorTrims[tier] = mesh;
            return mesh;
        }

        /// <summary>
        /// Keyed by the exact type string. "shelf" and "safe" get their own shapes, and any other
        /// string, including "Shelf" or an empty one, gets the default chest, but each distinct
        /// string still gets its own cache entry and its own copy of the mesh. A null type throws
        /// from the dictionary lookup.
        /// </summary>
        static readonly Dictionary<string, Mesh> ContainerBodies = new Dictionary<string, Mesh>();

        public static Mesh ContainerBody(string type)
        {
            Mesh cached;
            if (ContainerBodies.TryGetValue(type, out cached))
            {
                return cached;
            }

            // Containers are centred on x and z with their base at y 0, and the +z side is the
            // front, where door plates, straps and latches sit.
            MeshBuilder builder = new MeshBuilder();
            switch (type)
            {
                case "shelf":
                    // tall open rack: four posts, four shelves, top and back panel
                    for (int side = 0; side < 2; side++)
                    {
                        // Posts start at -0.7 and 0.63 and are 0.07 wide, so their outer faces
                        // line up with the shelves' ±0.7 edges.
                        float x = side == 0 ? -0.7f : 0.63f;
                        for (int i = 0; i < 2; i++)
                        {
                            // The front and back posts span z -0.18 to -0.13 and 0.13 to 0.18,
                            // flush with the shelves' ±0.18 depth.
                            float z = i == 0 ? -0.18f : 0.18f - 0.05f;
                            builder.AddBox(x, 0f, z, x + 0.07f, 1.9f, z + 0.05f, 0.5f);
                        }
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        // Shelves sit at y 0.12, 0.61, 1.10 and 1.59. ContainerTrim repeats this
                        // formula for its shelf lips, so change both together.
                        float y = 0.12f + i * 0.49f;
                        builder.AddBox(-0.7f, y, -0.18f, 0.7f, y + 0.05f, 0.18f, 0.45f);
                    }
                    builder.AddBox(-0.7f, 1.85f, -0.18f, 0.7f, 1.9f, 0.18f, 0.5f);
                    builder.AddBox(-0.65f, 0f, -0.2f, 0.65f, 1.84f, -0.15f, 0.35f);
                    break;
                case "safe":
                    // strongbox: body, door plate, feet
                    builder.AddBox(-0.5f, 0.04f, -0.35f, 0.5f, 1.16f, 0.35f, 0.55f);
                    // The door plate projects from z 0.35 to 0.4 on the front; ContainerTrim
                    // builds the safe's hardware from z 0.4 outward, onto this plate.
                    builder.AddBox(-0.44f, 0.12f, 0.35f, 0.44f, 1.08f, 0.4f, 0.5f);
                    builder.AddBox(-0.48f, 0f, -0.33f, -0.4f, 0.07f, 0.33f, 0.8f);
                    builder.AddBox(0.4f, 0f, -0.33f, 0.48f, 0.07f, 0.33f, 0.8f);
                    break;
                default:
                    // body, lid and three front straps
                    builder.AddBox(-0.4f, 0f, -0.4f, 0.4f, 0.74f, 0.4f, 0.42f);
                    builder.AddBox(-0.42f, 0.74f, -0.42f, 0.42f, 0.83f, 0.42f, 0.45f);
                    for (int i = -1; i <= 1; i++)
                    {
                        // Straps sit at x -0.2, 0 and 0.2 as a 0.015-thick layer over the front
                        // face at z 0.4.
                        float x = i * 0.2f;
                        builder.AddBox(x - 0.025f, 0f, 0.4f, x + 0.025f, 0.74f, 0.415f, 0.6f);
                    }
                    break;
            }

            Mesh mesh = builder.ToMesh("Container_" + type);
            ContainerBodies[type] = mesh;
            return mesh;
        }

        /// <summary>
        /// Keyed by type string exactly like ContainerBodies, with the same fallback of unknown
        /// strings to the chest shape.
        /// </summary>
        static readonly Dictionary<string, Mesh> ContainerTrims = new Dictionary<string, Mesh>();

        public static Mesh ContainerTrim(string type)
        {
            Mesh cached;
            if (ContainerTrims.TryGetValue(type, out cached))
            {
                return cached;
            }

            MeshBuilder builder = new MeshBuilder();
            switch (type)
            {
                case "shelf":
                    for (int i = 0; i < 4; i++)
                    {
                        float y = 0.12f + i * 0.49f;
                        // Each lip sits just below its shelf, from y - 0.015 to y, and overhangs
                        // it by 0.01 on every side.
                        builder.AddBox(-0.71f, y - 0.015f, -0.19f, 0.71f, y, 0.19f, 0.7f);
                    }
                    break;
                case "safe":
                    builder.AddBox(-0.08f, 0.55f, 0.4f, 0.08f, 0.75f, 0.46f, 0.9f);
                    builder.AddBox(-0.03f, 0.6f, 0.46f, 0.03f, 0.7f, 0.52f, 0.9f);
                    builder.AddBox(-0.34f, 0.86f, 0.4f, 0.34f, 0.94f, 0.44f, 0.8f);
                    builder.AddBox(-0.42f, 0.16f, 0.4f, -0.36f, 0.84f, 0.44f, 0.8f);
                    builder.AddBox(0.36f, 0.16f, 0.4f, 0.42f, 0.84f, 0.44f, 0.8f);
                    break;
                default:
                    // Two bands wrap the chest 0.03 beyond its ±0.4 sides at two heights, and a
                    // small latch sits on the front face at z 0.41 to 0.45, just below the lid
                    // that starts at y 0.74.
                    builder.AddBox(-0.43f, 0.12f, -0.43f, 0.43f, 0.19f, 0.43f, 0.7f);
                    builder.AddBox(-0.43f, 0.58f, -0.43f, 0.43f, 0.65f, 0.43f, 0.7f);
                    builder.AddBox(-0.05f, 0.64f, 0.41f, 0.05f, 0.72f, 0.45f, 0.8f);
                    break;
            }

            Mesh mesh = builder.ToMesh("ContainerTrim_" + type);
            ContainerTrims[type] = mesh;
            return mesh;
        }

        /// <summary>
        /// Holds one body mesh per structure kind and is never cleared; the kind's name is part of
        /// the mesh name.
        /// </summary>
        static readonly Dictionary<HouseStructureKind, Mesh> StructureBodies =
            new Dictionary<HouseStructureKind, Mesh>();

        public static Mesh StructureBody(HouseStructureKind kind)
        {
            Mesh cached;
            if (StructureBodies.TryGetValue(kind, out cached))
            {
                return cached;
            }

            // Structures are centred on x and z with their base at y 0. A kind with no case below
            // leaves the builder empty, and that result is still converted and cached.
            MeshBuilder builder = new MeshBuilder();
            switch (kind)
            {
                case HouseStructureKind.Barricade:
                    // four posts and three rails
                    builder.AddBox(-0.97f, 0f, -0.05f, -0.87f, 1.2f, 0.05f, 0.55f);
                    builder.AddBox(0.87f, 0f, -0.05f, 0.97f, 1.2f, 0.05f, 0.55f);
                    // The inner posts sit at x ±0.46, between the corner posts centred at ±0.92.
                    builder.AddBox(-0.5f, 0f, -0.04f, -0.42f, 1.2f, 0.04f, 0.55f);
                    builder.AddBox(0.42f, 0f, -0.04f, 0.5f, 1.2f, 0.04f, 0.55f);
                    for (int i = 0; i < 3; i++)
                    {
                        // Rails at y 0.22, 0.60 and 0.98 are each 0.09 tall and span the full ±1
                        // width across all four posts.
                        float y = 0.22f + i * 0.38f;
                        builder.AddBox(-1f, y, -0.035f, 1f, y + 0.09f, 0.035f, 0.45f);
                    }
                    break;
                case HouseStructureKind.Fence:
                    for (int row = 0; row < 3; row++)
                    {
                        // Three rows of blocks at y 0, 0.28 and 0.56, each 0.27 tall, leaving a
                        // 0.01 joint between rows.
                        float y = row * 0.28f;
                        int courses = row == 1 ? 3 : 4; // offset course breaks the grid
                        float w = 2f / courses;
                        for (int i = 0; i < courses; i++)
                        {
                            // Rows 0 and 2 hold four blocks 0.5 wide starting at -1, -0.5, 0 and
                            // 0.5. Row 1 holds three blocks 2/3 wide, shifted by half a block so
                            // they start near -0.67, 0 and 0.67; every block is inset 0.02 at both
                            // ends.
                            float x = -1f + i * w + (row == 1 ? w * 0.5f : 0f);
                            builder.AddBox(x + 0.02f, y, -0.24f, x + w - 0.02f, y + 0.27f, 0.24f, 0.5f);
                        }
                    }
                    // A cap course at y 0.82 to 0.94, with two short posts on top near each end.
                    builder.AddBox(-1f, 0.82f, -0.1f, 1f, 0.94f, 0.1f, 0.5f);
                    builder.AddBox(-0.85f, 0.94f, -0.08f, -0.75f, 1.1f, 0.08f, 0.7f);
                    builder.AddBox(0.75f, 0.94f, -0.08f, 0.85f, 1.1f, 0.08f, 0.7f);
                    break;
                case HouseStructureKind.RainBarrel:
                    builder.AddCylinder(0f, 0.02f, 0f, 0.34f, 1.02f, 10, 0.35f);
                    builder.AddCylinder(0f, 1.02f, 0f, 0.3f, 0.06f, 10, 0.35f);
                    break;
                case HouseStructureKind.Stall:
                    // The stall has a counter top at y 0.86 to 1.02, a front panel on the +z side
                    // and a low rail on the -z side.
                    builder.AddBox(-1f, 0.86f, -0.45f, 1f, 1.02f, 0.45f, 0.45f);
                    builder.AddBox(-1f, 0f, 0.38f, 1f, 0.86f, 0.45f, 0.4f);
                    builder.AddBox(-1f, 0.12f, -0.46f, 1f, 0.2f, -0.38f, 0.4f);
                    // sx and sz each take -1 and 1, so the nested loops place exactly four posts,
                    // at x ±0.94 and z ±0.4. They stand 2.08 tall, reaching the roof that
                    // StructureTrim adds at y 2.06.
                    for (int sx = -1; sx <= 1; sx += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            float x = sx * 0.94f;
                            float z = sz * 0.4f;
                            builder.AddBox(x - 0.05f, 0f, z - 0.05f, x + 0.05f, 2.08f, z + 0.05f, 0.5f);
                        }
                    }
                    break;
                case HouseStructureKind.Stove:
                    builder.AddBox(-0.4f, 0.06f, -0.3f, 0.4f, 0.9f, 0.3f, 0.62f);
                    builder.AddBox(-0.32f, 0f, -0.24f, 0.32f, 0.08f, 0.24f, 0.8f);
                    // This cylinder sits at x 0.16, z 0; StructureTrim's cap cylinder uses the
                    // same x and z, so moving one means moving the other.
                    builder.AddCylinder(0.16f, 0.9f, 0f, 0.1f, 0.72f, 8, 0.5f);
                    builder.AddBox(-0.3f, 0.82f, 0.3f, 0.3f, 0.9f, 0.34f, 0.7f);
                    break;
                case HouseStructureKind.Bed:
                    // The bed has a frame slab, a taller board at the -x end and a lower one at
                    // +x, a mattress on the frame and a pillow toward the -x end.
                    builder.AddBox(-1f, 0.18f, -0.43f, 1f, 0.32f, 0.43f, 0.45f);
                    builder.AddBox(-1f, 0f, -0.43f, -0.9f, 0.7f, 0.43f, 0.42f);
                    builder.AddBox(0.88f, 0f, -0.43f, 1f, 0.62f, 0.43f, 0.42f);
                    builder.AddBox(-0.86f, 0.32f, -0.38f, 0.82f, 0.48f, 0.38f, 0.55f);
                    builder.AddBox(-0.75f, 0.48f, -0.25f, -0.4f, 0.6f, 0.25f, 0.8f);
                    break;
                case HouseStructureKind.SleepingBag:
                    builder.AddBox(-0.98f, 0f, -0.38f, 0.98f, 0.1f, 0.38f, 0.42f);
                    builder.AddBox(-0.92f, 0.1f, -0.34f, 0.6f, 0.16f, 0.34f, 0.55f);
                    builder.AddBox(-0.88f, 0.16f, -0.2f, -0.64f, 0.28f, 0.2f, 0.78f);
                    break;
                case HouseStructureKind.Workbench:
                    // The workbench has a top at y 0.8 to 0.92 on four legs centred at x ±0.69 and
                    // z ±0.22, with a low board at y 0.32 toward the +z side.
                    builder.AddBox(-0.8f, 0.8f, -0.3f, 0.8f, 0.92f, 0.3f, 0.45f);
                    builder.AddBox(-0.75f, 0f, -0.26f, -0.63f, 0.8f, -0.18f, 0.4f);
                    builder.AddBox(0.63f, 0f, -0.26f, 0.75f, 0.8f, -0.18f, 0.4f);
                    builder.AddBox(-0.75f, 0f, 0.18f, -0.63f, 0.8f, 0.26f, 0.4f);
                    builder.AddBox(0.63f, 0f, 0.18f, 0.75f, 0.8f, 0.26f, 0.4f);
                    builder.AddBox(-0.8f, 0.32f, 0.1f, 0.8f, 0.38f, 0.3f, 0.4f);
                    break;
            }

            Mesh mesh = builder.ToMesh("Structure_" + kind);
            StructureBodies[kind] = mesh;
            return mesh;
        }

        /// <summary>
        /// Trims are cached per kind just like StructureBodies, and kinds with no case here also
        /// end up with an empty mesh.
        /// </summary>
        static readonly Dictionary<HouseStructureKind, Mesh> StructureTrims =
            new Dictionary<HouseStructureKind, Mesh>();

        public static Mesh StructureTrim(HouseStructureKind kind)
        {
            Mesh cached;
            if (StructureTrims.TryGetValue(kind, out cached))
            {
                return cached;
            }

            MeshBuilder builder = new MeshBuilder();
            switch (kind)
            {
                case HouseStructureKind.Barricade:
                    // The caps sit over the corner posts, starting at y 1.16, just below the
                    // posts' 1.2 tops.
                    builder.AddBox(-1.02f, 1.16f, -0.09f, -0.82f, 1.26f, 0.09f, 0.8f);
                    builder.AddBox(0.82f, 1.16f, -0.09f, 1.02f, 1.26f, 0.09f, 0.8f);
                    break;
                case HouseStructureKind.Fence:
                    // A strip just below the fence's cap course, and a vertical box on the -z face
                    // at the middle of the fence.
                    builder.AddBox(-1.02f, 0.78f, -0.14f, 1.02f, 0.84f, 0.14f, 0.8f);
                    builder.AddBox(-0.08f, 0f, -0.26f, 0.08f, 0.9f, -0.18f, 0.8f);
                    break;
                case HouseStructureKind.RainBarrel:
                    builder.AddCylinder(0f, 0.08f, 0f, 0.36f, 0.06f, 10, 0.8f);
                    builder.AddCylinder(0f, 0.52f, 0f, 0.36f, 0.06f, 10, 0.8f);
                    builder.AddCylinder(0f, 0.94f, 0f, 0.36f, 0.06f, 10, 0.8f);
                    break;
                case HouseStructureKind.Stall:
                    // The roof slab overhangs the posts (±1.1 against ±0.94 on x, ±0.56 against
                    // ±0.4 on z) and has raised strips along its two z edges. A panel hangs at y
                    // 1.24 to 1.55 on the -z side between the posts.
                    builder.AddBox(-1.1f, 2.06f, -0.56f, 1.1f, 2.16f, 0.56f, 0.5f);
                    builder.AddBox(-1.1f, 2.16f, -0.6f, 1.1f, 2.24f, -0.54f, 0.5f);
                    builder.AddBox(-1.1f, 2.16f, 0.54f, 1.1f, 2.24f, 0.6f, 0.5f);
                    builder.AddBox(-0.5f, 1.24f, -0.47f, 0.5f, 1.55f, -0.41f, 0.7f);
                    break;
                case HouseStructureKind.Stove:
                    // A plate slightly wider than the stove body (±0.42 against ±0.4) covers its
                    // top edge, and a box sits on the front face.
                    builder.AddBox(-0.42f, 0.86f, -0.32f, 0.42f, 0.94f, 0.32f, 0.75f);
                    builder.AddCylinder(0.16f, 1.58f, 0f, 0.12f, 0.05f, 8, 0.7f);
                    builder.AddBox(-0.14f, 0.52f, 0.3f, 0.14f, 0.66f, 0.36f, 0.9f);
                    break;
                case HouseStructureKind.Bed:
                    // Caps sit on the head and foot boards and overhang each by 0.02 toward the
                    // outside.
                    builder.AddBox(-1.02f, 0.5f, -0.45f, -0.88f, 0.64f, 0.45f, 0.7f);
                    builder.AddBox(0.88f, 0.5f, -0.45f, 1.02f, 0.58f, 0.45f, 0.7f);
                    break;
                case HouseStructureKind.SleepingBag:
                    // A strip runs along the -z edge of the bag's base.
                    builder.AddBox(-1.02f, 0.02f, -0.42f, 1.02f, 0.1f, -0.34f, 0.75f);
                    break;
                case HouseStructureKind.Workbench:
                    // A band just below the bench top and wider than it, plus two boxes standing
                    // on top near the centre.
                    builder.AddBox(-0.86f, 0.76f, -0.34f, 0.86f, 0.84f, 0.34f, 0.7f);
                    builder.AddBox(-0.08f, 0.92f, -0.05f, 0.1f, 1.12f, 0.05f, 0.9f);
                    builder.AddBox(-0.2f, 1.08f, -0.16f, 0.24f, 1.16f, 0.16f, 0.9f);
                    break;
            }

            Mesh mesh = builder.ToMesh("StructureTrim_" + kind);
            StructureTrims[kind] = mesh;
            return mesh;
        }

        /// <summary>
        /// Raises the base position by half the container height taken from
        /// HouseItems.ContainerSize, not from the mesh; a type whose size Y is 1.2 gives a point
        /// 0.6 above position.
        /// </summary>
        public static Vector3 ContainerCenter(string type, Vector3 position)
        {
            return position + Vector3.up * (HouseItems.ContainerSize(type).Y * 0.5f);
        }

        public static Vector3 StructureCenter(HouseStructureKind kind, Vector3 position)
        {
            // These offsets are set by hand, not derived from the meshes, so reshaping a structure
            // body means updating its value here. Fence, RainBarrel and any other kind share
            // 0.6.
            float half = kind == HouseStructureKind.SleepingBag ? 0.16f
                : kind == HouseStructureKind.Bed ? 0.42f
                : kind == HouseStructureKind.Stove ? 0.62f
                : kind == HouseStructureKind.Barricade ? 0.7f
                : kind == HouseStructureKind.Stall ? 1.25f
                : kind == HouseStructureKind.Workbench ? 0.78f
                : 0.6f;
            // position is the structure's base, which matches the meshes' y = 0 floor; a Stall
            // placed at y 3 gives a centre at y 4.25.
            return position + Vector3.up * half;
        }

        /// <summary>
        /// Created lazily, then returned by every later call; nothing here destroys or resets them.
        /// </summary>
        static Material ghostValid;
        static Material ghostInvalid;

        /// <summary>
        /// Each flag value builds its material once. The first Ghost(true) creates the green
        /// material and later calls return it, and Ghost(false) does the same for the red one.
        /// </summary>
        public static Material Ghost(bool valid)
        {
            if (valid && ghostValid != null)
            {
                return ghostValid;
            }
            if (!valid && ghostInvalid != null)
            {
                return ghostInvalid;
            }

            // Uses the first shader that Shader.Find returns, in this order: URP's Unlit, then the
            // built-in Unlit/Color, then Standard.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            Material material = new Material(shader);
            material.name = valid ? "GhostValid" : "GhostInvalid";
            // Both colours use alpha 0.45, so the preview is translucent only where the shader
            // blends.
            Color color = valid
                ? new Color(0.35f, 0.85f, 0.45f, 0.45f)
                : new Color(0.85f, 0.32f, 0.28f, 0.45f);
            // URP shaders name their colour _BaseColor and built-in shaders use _Color; setting
            // whichever property exists lets the same code serve every fallback shader.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            // The transparent blend state is set only for URP Unlit; the fallback shaders get only
            // the colour and keep their own default render settings.
            if (shader != null && shader.name == "Universal Render Pipeline/Unlit")
            {
                material.SetFloat("_Surface", 1f); // transparent
                material.SetFloat("_Blend", 0f); // alpha blending
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // 3000 is Unity's Transparent render queue, so ghosts draw after opaque geometry.
                material.renderQueue = 3000;
            }

            if (valid)
            {
                ghostValid = material;
            }
            else
            {
                ghostInvalid = material;
            }
            return material;
        }
    }
}
