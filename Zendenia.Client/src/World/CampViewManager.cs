/*
 * Builds and animates the client-side scenery for generated camps. For each CampRecord from
 * CampGen it creates a root GameObject and turns the camp's props, buildings and doorways into
 * boxes, merged into one mesh per material group. It then adds point lights, an alert flag and a
 * floating label. Geometry is built in camp-local coordinates (world X/Z minus the camp center,
 * world Y kept), so the root can sit at the center. Views live in a dictionary keyed by camp id:
 * Apply updates them from network state messages, and Update culls whole camps by distance each
 * frame and animates the visible ones.
 */
using System.Collections.Generic;
using Zendenia.Client.UI;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Client.World
{
    public sealed class CampViewManager : MonoBehaviour
    {
        /// <summary>
        /// Fallback half-extent used by CampVisible only when a view has no record; with 40 such a
        /// camp is treated as an 80 by 80 square centred on its root.
        /// </summary>
        private const float CampHalf = 40f;
        /// <summary>
        /// Views keyed by campId as an int. Build writes an entry, Apply looks one up by the
        /// message's CampId cast to int, and Rebuild empties it after destroying the roots.
        /// </summary>
        private readonly Dictionary<int, CampView> views = new Dictionary<int, CampView>(4);
        /// <summary>
        /// Lazily created base for FactionCloth; each cloth material is a copy of it, so this
        /// instance itself is never put on a renderer here.
        /// </summary>
        private static Material propertyBlockMaterial;

        /// <summary>
        /// Per-camp runtime state. Root owns every object created for the camp. The flag material,
        /// fire material, label and lights are kept so Apply and Update can change them each frame
        /// without searching the hierarchy.
        /// </summary>
        private sealed class CampView
        {
            public CampRecord Record;
            public GameObject Root;
            public GameObject AlertFlag;
            public TextMesh Label;
            public Material FlagMaterial;
            public Material FireMaterial;
            /// <summary>
            /// Second Perlin coordinate for this camp's flicker, set to campId * 3.17 in Build, so
            /// camps with different ids sample different noise rows and do not flicker in step.
            /// </summary>
            public float FireSeed;
            /// <summary>
            /// Holds the campfire lights and the lantern light alike; Update flickers every entry
            /// with the same formula.
            /// </summary>
            public readonly List<Light> FireLights = new List<Light>(2);
        }

        /// <summary>
        /// Scratch geometry for one camp. Each builder gathers the boxes of one material group and
        /// later becomes exactly one mesh and renderer under the camp root, so a prop picks its
        /// look by choosing which builder it writes to.
        /// </summary>
        private sealed class CampMeshes
        {
            public readonly MeshBuilder Wood = new MeshBuilder();
            public readonly MeshBuilder Metal = new MeshBuilder();
            public readonly MeshBuilder Rust = new MeshBuilder();
            public readonly MeshBuilder Canvas = new MeshBuilder();
            public readonly MeshBuilder Cloth = new MeshBuilder();
            public readonly MeshBuilder Sand = new MeshBuilder();
            public readonly MeshBuilder Stone = new MeshBuilder();
            public readonly MeshBuilder Fire = new MeshBuilder();
            public readonly MeshBuilder Dark = new MeshBuilder();
            public readonly MeshBuilder MedicWhite = new MeshBuilder();
            public readonly MeshBuilder MedicRed = new MeshBuilder();
            /// <summary>
            /// Camp-local points recorded by burning barrels and campfires; BuildFireLights lights
            /// only the first two.
            /// </summary>
            public readonly List<Vector3> Flames = new List<Vector3>(2);
            /// <summary>
            /// Camp-local lantern points recorded by tents; BuildLanternLights lights only the
            /// first one.
            /// </summary>
            public readonly List<Vector3> Lanterns = new List<Vector3>(1);
        }

        /// <summary>
        /// Creates the host object under parent, keeping its local pose rather than its world pose.
        /// On an active object, AddComponent runs Awake at once, which builds every camp from
        /// GameWorld.Seed, so that seed must already be set when this is called.
        /// </summary>
        public static CampViewManager Create(Transform parent)
        {
            var go = new GameObject("CampViews");
            go.transform.SetParent(parent, false);
            return go.AddComponent<CampViewManager>();
        }

        /// <summary>
        /// Builds the camps once, from the world seed current at creation; later seeds must go
        /// through Rebuild.
        /// </summary>
        private void Awake()
        {
            Rebuild(Zendenia.Core.World.GameWorld.Seed);
        }

        /// <summary>
        /// Replaces all views with the camps for the given seed. Old roots are passed to Destroy,
        /// which removes them at the end of the frame, while the dictionary is cleared at once. New
        /// camps are then built in the order EnsureCamps returns them.
        /// </summary>
        public void Rebuild(long seed)
        {
            foreach (var view in views.Values)
            {
                // Destroying the root also removes its lights, flag and label, since they were all
                // parented under it.
                if (view.Root != null) Destroy(view.Root);
            }
            views.Clear();
            var camps = CampGen.EnsureCamps(seed);
            for (int i = 0; i < camps.Length; i++) Build(camps[i]);
        }

        /// <summary>
        /// Number of registered camp views, whether or not Update has culled them.
        /// </summary>
        public int Count => views.Count;

        /// <summary>
        /// Applies a server camp state to the matching view; a CampId with no view is ignored. A
        /// nonzero AlertLevel shows the flag and zero hides it. The banner is tinted blue-grey when
        /// the owner is FactionId.Order and red-brown for any other owner byte.
        /// </summary>
        public void Apply(CampStateMessage message)
        {
            if (!views.TryGetValue((int)message.CampId, out var view)) return;
            if (view.AlertFlag != null) view.AlertFlag.SetActive(message.AlertLevel != 0);
            if (view.FlagMaterial != null)
            {
                var tint = message.OwnerFactionId == (byte)FactionId.Order
                    ? new Color(0.42f, 0.55f, 0.68f)
                    : new Color(0.6f, 0.28f, 0.18f);
                // While the flag is active, Update overwrites the banner color every frame with
                // its pulse.
                SetColor(view.FlagMaterial, tint);
            }
        }

        /// <summary>
        /// Builds one camp view. Props, buildings and door decor must fill the builders before
        /// AddRenderer turns them into meshes. The Flames and Lanterns lists the props fill must be
        /// complete before the lights are created. The view is registered last, so a later record
        /// with the same campId replaces the earlier dictionary entry.
        /// </summary>
        private void Build(CampRecord record)
        {
            // Example: campId 2 gives FireSeed 6.34, campId 3 gives 9.51.
            var view = new CampView { Record = record, FireSeed = record.campId * 3.17f };
            // The root name uses "Order" for that faction and "Bandits" for every other faction
            // id.
            view.Root = new GameObject($"Camp_{record.campId}_{(record.factionId == (byte)FactionId.Order ? "Order" : "Bandits")}");
            view.Root.transform.SetParent(transform, false);
            // The root stands at the camp center at height 0, so children can use local X/Z
            // offsets and keep their absolute heights unchanged.
            view.Root.transform.position = new Vector3(record.center.X, 0f, record.center.Z);

            // Fresh builders per camp, so no geometry carries over between camps.
            var meshes = new CampMeshes();
            for (int i = 0; i < record.props.Length; i++)
            {
                BuildProp(record.props[i], record.center, record.factionId, meshes);
            }
            BuildCampBuildings(record, meshes);
            BuildHouseDecor(record, meshes);

            // Each camp gets its own fire material, so Update can set its emission without
            // touching other camps.
            view.FireMaterial = FireMaterial();
            // Each call adds at most one child; builders with no vertices are skipped, so a camp
            // without tents gets no MedicCanvas or MedicCross object. Every group but Flames casts
            // and receives shadows.
            AddRenderer(view.Root, "Timber", meshes.Wood, ProceduralMaterials.Get(SurfaceKind.Wood), true);
            AddRenderer(view.Root, "Metalwork", meshes.Metal, ProceduralMaterials.Get(SurfaceKind.Metal), true);
            // Rust, canvas, cloth, dark and medic materials are created anew for each camp; the
            // other groups reuse ProceduralMaterials.Get results.
            AddRenderer(view.Root, "Rust", meshes.Rust, RustMaterial(), true);
            AddRenderer(view.Root, "HutRoofs", meshes.Canvas, CanvasMaterial(record.factionId), true);
            AddRenderer(view.Root, "FactionCloth", meshes.Cloth, FactionCloth(record.factionId), true);
            AddRenderer(view.Root, "Sandbags", meshes.Sand, ProceduralMaterials.Get(SurfaceKind.Sand), true);
            AddRenderer(view.Root, "Stonework", meshes.Stone, ProceduralMaterials.Get(SurfaceKind.Concrete), true);
            AddRenderer(view.Root, "Flames", meshes.Fire, view.FireMaterial, false);
            AddRenderer(view.Root, "DarkTrim", meshes.Dark, DarkMaterial(), true);
            AddRenderer(view.Root, "MedicCanvas", meshes.MedicWhite, MedicWhiteMaterial(), true);
            AddRenderer(view.Root, "MedicCross", meshes.MedicRed, MedicRedMaterial(), true);
            // Lights are parented under the root, so they are hidden along with it when Update
            // culls the camp.
            BuildFireLights(view, meshes.Flames);
            BuildLanternLights(view, meshes.Lanterns);
            // The flag and label are built after the meshes; they have their own children and
            // materials, not the shared builders.
            BuildFlag(view);
            BuildLabel(view);
            views[record.campId] = view;
        }

        /// <summary>
        /// Adds building shells to the camp geometry: every box of each building in its material, a
        /// thin roof slab, a gable roof for intact windmills and extra detail for two shipyard
        /// buildings. A null array or null entry adds nothing.
        /// </summary>
        private static void BuildCampBuildings(CampRecord record, CampMeshes meshes)
        {
            var buildings = record.buildings;
            if (buildings == null) return;
            for (int k = 0; k < buildings.Length; k++)
            {
                var b = buildings[k];
                if (b == null) continue;
                // Material codes: 3 wood, 2 metal, anything else stone
                MeshBuilder m = b.Material == 3 ? meshes.Wood
                              : b.Material == 2 ? meshes.Metal
                              : meshes.Stone;
                // Only X and Z are shifted into camp-local space; box heights stay absolute
                // because the root sits at Y 0.
                float ox = record.center.X, oz = record.center.Z;
                for (int i = 0; i < b.Boxes.Length; i++)
                {
                    var bx = b.Boxes[i];
                    m.AddBox(bx.Min.X - ox, bx.Min.Y, bx.Min.Z - oz,
                             bx.Max.X - ox, bx.Max.Y, bx.Max.Z - oz, 0.33f);
                }

                // flat roof slab
                float roofY = Mathf.Max(1.2f, b.RoofTop - 0.30f);
                // Example: RoofTop 4 puts the 0.12-thick slab at 3.7 to 3.82, inset 0.22 from each
                // footprint edge. A RoofTop below 1.5 is held at 1.2, so the slab never drops
                // below that height.
                m.AddBox(b.Footprint.X + 0.22f - ox, roofY, b.Footprint.Z + 0.22f - oz,
                         b.Footprint.MaxX - 0.22f - ox, roofY + 0.12f, b.Footprint.MaxZ - 0.22f - oz, 0.4f);

                // gable roof on the windmill (a real roof isn't a box)
                if (!b.IsRuined && b.Archetype == BuildingArchetype.Windmill)
                {
                    // The gable is inset 0.25 from the footprint and always uses the rust builder,
                    // whatever the walls are made of. Example: RoofTop 6 gives eaves at 5.85 and a
                    // ridge at 7.45.
                    float x0 = b.Footprint.X + 0.25f - ox, x1 = b.Footprint.MaxX - 0.25f - ox;
                    float z0 = b.Footprint.Z + 0.25f - oz, z1 = b.Footprint.MaxZ - 0.25f - oz;
                    AddGableRoof(meshes.Rust, x0, x1, z0, z1, b.RoofTop - 0.15f, b.RoofTop + 1.45f);
                }

                // Called for every building; AddShipyardDetail adds geometry only when the Id
                // matches one of its two constants.
                AddShipyardDetail(meshes, b, ox, oz);
            }
        }

        // Extra detail on two specific harbour buildings: a gantry crane and a radio office.
        private static void AddShipyardDetail(CampMeshes m, BuildingRecord b, float ox, float oz)
        {
            // Footprint edges and center in camp-local coordinates; every detail box below is
            // placed from these.
            float x0 = b.Footprint.X - ox, x1 = b.Footprint.MaxX - ox;
            float z0 = b.Footprint.Z - oz, z1 = b.Footprint.MaxZ - oz;
            float cx = (x0 + x1) * 0.5f, cz = (z0 + z1) * 0.5f;

            // Crane detail goes only on the building whose Id equals this constant.
            if (b.Id == 0xC4010000u) // gantry crane astride the quay basin
            {
                // Deck height is RoofTop - 0.45, but never below 2.2.
                float deck = Mathf.Max(2.2f, b.RoofTop - 0.45f);
                // cross girders with short hangers at both ends
                for (float lx = x0 + 3f; lx <= x1 - 2f; lx += 4.5f)
                {
                    // Girders start 3 in from x0 and repeat every 4.5 while at least 2 from x1.
                    // Example: x0 = -10, x1 = 10 gives girders at -7, -2.5, 2 and 6.5. Each girder
                    // spans Z with 0.5 clearance and has a short hanger at both ends.
                    m.Metal.AddBox(lx - 0.07f, deck, z0 + 0.5f, lx + 0.07f, deck + 0.16f, z1 - 0.5f, 0.55f);
                    m.Metal.AddBox(lx - 0.05f, deck - 0.55f, z0 + 0.5f, lx + 0.05f, deck, z0 + 1.1f, 0.55f);
                    m.Metal.AddBox(lx - 0.05f, deck - 0.55f, z1 - 1.1f, lx + 0.05f, deck, z1 - 0.5f, 0.55f);
                }
                // horizontal gantry beam spanning the quay
                m.Metal.AddBox(x0 + 1f, deck, cz - 0.35f, x1 - 1f, deck + 0.3f, cz + 0.35f, 0.5f);
                // dark cab hanging mid-span
                m.Dark.AddBox(cx - 0.6f, deck - 0.9f, cz - 0.4f, cx + 0.6f, deck, cz + 0.4f, 0.4f);
            }
            else if (b.Id == 0xC4040000u) // radio desk, wall board and roof ladder
            {
                // Radio-office detail goes only on the building whose Id equals this constant; the
                // detail heights are fixed and only the ladder follows RoofTop.
                float roof = b.RoofTop;
                // Desk 2 by 0.9 and 0.8 high at the footprint center, with a canvas cover, a metal
                // box and a dark face resting on it.
                m.Wood.AddBox(cx - 1f, 0f, cz - 0.45f, cx + 1f, 0.8f, cz + 0.45f, 0.55f);
                m.Canvas.AddBox(cx - 0.55f, 0.8f, cz - 0.1f, cx + 0.55f, 0.85f, cz + 0.35f, 0.4f);
                m.Metal.AddBox(cx - 0.28f, 0.8f, cz - 0.3f, cx + 0.28f, 1.32f, cz + 0.15f, 0.6f);
                m.Dark.AddBox(cx - 0.2f, 0.95f, cz + 0.15f, cx + 0.2f, 1.2f, cz + 0.19f, 0.3f);
                // This small box goes into the emissive fire group, so it glows and flickers with
                // the camp's fires. It is not added to Flames, so it gets no light of its own.
                m.Fire.AddBox(cx - 0.1f, 1.34f, cz - 0.18f, cx + 0.1f, 1.44f, cz + 0.06f, 1.2f);
                // board on the near wall with two dark sheets
                m.Metal.AddBox(x0 + 0.1f, 0.15f, cz - 1.2f, x0 + 0.18f, 1.8f, cz + 1.2f, 0.5f);
                // Two dark sheets stand 0.06 proud of the wall board at x0, separated by a gap
                // around cz.
                m.Dark.AddBox(x0 + 0.18f, 0.45f, cz - 1.0f, x0 + 0.24f, 1.65f, cz - 0.4f, 0.3f);
                m.Dark.AddBox(x0 + 0.18f, 0.45f, cz + 0f, x0 + 0.24f, 1.65f, cz + 0.6f, 0.3f);
                // ladder up the outside wall to just above the roof
                float tipX = x1 + 0.06f, tipY = roof + 0.5f;
                // The ladder rails stand just outside the +X wall and rise 0.5 above RoofTop.
                m.Metal.AddBox(tipX, 0f, cz - 0.55f, tipX + 0.08f, tipY, cz - 0.47f, 0.5f);
                m.Metal.AddBox(tipX, 0f, cz + 0.47f, tipX + 0.08f, tipY, cz + 0.55f, 0.5f);
                // Rungs every 0.4 from 0.3 while below tipY - 0.3. Example: RoofTop 3 gives tipY
                // 3.5 and rungs at 0.3, 0.7 and so on up to 3.1, eight in all.
                for (float y = 0.3f; y < tipY - 0.3f; y += 0.4f)
                    m.Metal.AddBox(tipX, y, cz - 0.47f, tipX + 0.08f, y + 0.06f, cz + 0.47f, 0.5f);
            }
        }

        // Trims each building's first doorway: a wooden frame, a faction-cloth awning,
        // a hanging panel and two step blocks outside.
        private static void BuildHouseDecor(CampRecord record, CampMeshes meshes)
        {
            // Only the first doorway of each building is decorated; buildings with a null or empty
            // Doorways array are skipped.
            var buildings = record.buildings;
            if (buildings == null) return;
            for (int k = 0; k < buildings.Length; k++)
            {
                var b = buildings[k];
                if (b == null || b.Doorways == null || b.Doorways.Length == 0) continue;
                var door = b.Doorways[0];
                // Door position in camp-local X/Z.
                float ox = door.Position.X - record.center.X, oz = door.Position.Z - record.center.Z;
                // The frame's width parameter is Width + 0.4, but never under 1.6. Example: Width
                // 1 gives 1.6, Width 2 gives 2.4; posts then stand at ±half/2 from the door
                // center.
                float half = Mathf.Max(1.6f, door.Width + 0.4f);
                // North and South doors lie in a wall of constant Z, so their frame spans X; East
                // and West doors span Z instead.
                bool onZ = (door.Facing == (byte)Facing.North) || (door.Facing == (byte)Facing.South);
                // +1 for North and East, -1 for South and West, so awning, panel and steps all
                // extend to the outside of the wall.
                float outward = (door.Facing == (byte)Facing.North || door.Facing == (byte)Facing.East) ? 1f : -1f;

                // Doorframe: two posts + a lintel + a cloth awning above the door
                if (onZ)
                {
                    // In this branch the wall plane is at the door's Z. The panel plane outZ sits
                    // 0.06 outside it.
                    float wallZ = oz;
                    float outX = ox;
                    float outZ = wallZ + outward * 0.06f;
                    // Example: half 1.6 gives hh 0.8, so 0.14-wide posts centred at ±0.8 from the
                    // door center and a lintel from -0.9 to +0.9.
                    float hh = half * 0.5f;
                    // posts
                    meshes.Wood.AddBox(outX - hh - 0.07f, 0f, wallZ - 0.1f, outX - hh + 0.07f, 2.55f, wallZ + 0.1f, 0.55f);
                    meshes.Wood.AddBox(outX + hh - 0.07f, 0f, wallZ - 0.1f, outX + hh + 0.07f, 2.55f, wallZ + 0.1f, 0.55f);
                    meshes.Wood.AddBox(outX - hh - 0.1f, 2.45f, wallZ - 0.1f, outX + hh + 0.1f, 2.6f, wallZ + 0.1f, 0.55f);
                    // cloth awning under a board above the lintel, sticking out toward outside
                    meshes.Wood.AddBox(outX - half * 0.55f, 2.74f, wallZ - 0.08f, outX + half * 0.55f, 2.9f, wallZ + 0.08f, 0.55f);
                    // The awning reaches 0.89 out from the wall on the outward side, between 0.06
                    // and 0.95 from the wall plane.
                    float fInner = outward > 0 ? wallZ + 0.06f : wallZ - 0.95f;
                    float fOuter = outward > 0 ? wallZ + 0.95f : wallZ - 0.06f;
                    meshes.Cloth.AddBox(outX - half * 0.58f, 2.6f, fInner, outX + half * 0.58f, 2.74f, fOuter, 0.5f);
                    // cloth panel hung above the door with a dark emblem
                    meshes.Cloth.AddBox(outX - 0.7f, 2.92f, outZ, outX + 0.7f, 3.58f, outZ + outward * 0.05f, 0.5f);
                    // The dark emblem sits 0.04 to 0.11 outward, in front of the 0.05-thick cloth
                    // panel, so it shows on its outer face.
                    meshes.Dark.AddBox(outX - 0.18f, 3.14f, outZ + outward * 0.04f, outX + 0.18f, 3.38f, outZ + outward * 0.11f, 0.8f);
                    // low step blocks outside the threshold
                    meshes.Wood.AddBox(outX - half * 0.5f - 0.75f, 0f, wallZ + outward * 0.25f, outX - half * 0.5f - 0.25f, 0.5f, wallZ + outward * 0.75f, 0.55f);
                    meshes.Wood.AddBox(outX + half * 0.5f + 0.25f, 0f, wallZ + outward * 0.25f, outX + half * 0.5f + 0.75f, 0.5f, wallZ + outward * 0.75f, 0.55f);
                }
                else
                {
                    // Same decor as the North/South branch with X and Z swapped; the wall plane is
                    // at the door's X.
                    float wallX = ox;
                    float outX = wallX + outward * 0.06f;
                    float outZ = oz;
                    float hh = half * 0.5f;
                    meshes.Wood.AddBox(wallX - 0.1f, 0f, outZ - hh - 0.07f, wallX + 0.1f, 2.55f, outZ - hh + 0.07f, 0.55f);
                    meshes.Wood.AddBox(wallX - 0.1f, 0f, outZ + hh - 0.07f, wallX + 0.1f, 2.55f, outZ + hh + 0.07f, 0.55f);
                    meshes.Wood.AddBox(wallX - 0.1f, 2.45f, outZ - hh - 0.1f, wallX + 0.1f, 2.6f, outZ + hh + 0.1f, 0.55f);
                    meshes.Wood.AddBox(wallX - 0.08f, 2.74f, outZ - half * 0.55f, wallX + 0.08f, 2.9f, outZ + half * 0.55f, 0.55f);
                    float fInner = outward > 0 ? wallX + 0.06f : wallX - 0.95f;
                    float fOuter = outward > 0 ? wallX + 0.95f : wallX - 0.06f;
                    meshes.Cloth.AddBox(fInner, 2.6f, outZ - half * 0.58f, fOuter, 2.74f, outZ + half * 0.58f, 0.5f);
                    meshes.Cloth.AddBox(outX, 2.92f, outZ - 0.7f, outX + outward * 0.05f, 3.58f, outZ + 0.7f, 0.5f);
                    meshes.Dark.AddBox(outX + outward * 0.04f, 3.14f, outZ - 0.18f, outX + outward * 0.11f, 3.38f, outZ + 0.18f, 0.8f);
                    meshes.Wood.AddBox(wallX + outward * 0.25f, 0f, outZ - half * 0.5f - 0.75f, wallX + outward * 0.75f, 0.5f, outZ - half * 0.5f - 0.25f, 0.55f);
                    meshes.Wood.AddBox(wallX + outward * 0.25f, 0f, outZ + half * 0.5f + 0.25f, wallX + outward * 0.75f, 0.5f, outZ + half * 0.5f + 0.75f, 0.55f);
                }
            }
        }

        private static void BuildProp(PropRecord prop, Zendenia.Core.Math.Vec3 origin, byte factionId, CampMeshes meshes)
        {
            // Prop position in camp-local X/Z; each builder places its own heights from 0.
            float x = prop.Position.X - origin.X;
            float z = prop.Position.Z - origin.Z;
            // A yaw within 5 degrees of 90 modulo 180 counts as sideways and swaps the prop's X/Z
            // extents; other angles are built unrotated. Example: yaw 92 gives |92 - 90| = 2, so
            // sideways; yaw 270 repeats to 90, so sideways; yaw 184 repeats to 4, so not.
            bool sideways = Mathf.Abs(Mathf.Repeat(prop.Yaw, 180f) - 90f) < 5f;
            // Kinds without a case add no geometry.
            switch (prop.Kind)
            {
                case PropKind.Barrier:
                    BuildBarricade(x, z, sideways, prop.Height, meshes);
                    break;
                case PropKind.Sandbag:
                    BuildSandbag(x, z, sideways, meshes);
                    break;
                case PropKind.Barrel:
                    BuildBarrel(x, z, prop.Variant, meshes);
                    break;
                case PropKind.Tent:
                    BuildTent(x, z, sideways, prop.Size, prop.Height, meshes);
                    break;
                case PropKind.WatchPost:
                    BuildWatchPost(x, z, prop.Height, meshes);
                    break;
                case PropKind.Signpost:
                    // Signpost: a wooden block with a metal strap and a canvas top, built inline
                    // and never rotated.
                    meshes.Wood.AddBox(x - 0.45f, 0f, z - 0.32f, x + 0.45f, 0.55f, z + 0.32f, 0.7f);
                    meshes.Metal.AddBox(x - 0.12f, 0.18f, z - 0.34f, x + 0.12f, 0.36f, z + 0.34f, 0.9f);
                    meshes.Canvas.AddBox(x - 0.5f, 0.5f, z - 0.36f, x + 0.5f, 0.62f, z + 0.36f, 0.3f);
                    break;
                case PropKind.Campfire:
                    // Only campfires with Variant 1 get geometry and a flame light; other variants
                    // add nothing.
                    if (prop.Variant == 1)
                    {
                        BuildCampfire(x, z, meshes);
                    }
                    break;
                case PropKind.Ruin:
                    BuildRuin(x, z, prop.Size, prop.Height, meshes);
                    break;
                case PropKind.SeaContainer:
                    BuildSeaContainer(x, z, sideways, prop.Variant, meshes);
                    break;
                case PropKind.Crane:
                    BuildCrane(x, z, sideways, prop.Height, meshes);
                    break;
                case PropKind.Pier:
                    BuildPier(x, z, sideways, prop.Size, meshes);
                    break;
                case PropKind.BarrierGate:
                    BuildBarrierGate(x, z, sideways, meshes);
                    break;
                case PropKind.Cage:
                    BuildCage(x, z, sideways, prop.Height, meshes);
                    break;
                case PropKind.TireStack:
                    BuildTireStack(x, z, meshes);
                    break;
                case PropKind.IronSheet:
                    BuildIronSheet(x, z, sideways, prop.Size, prop.Height, factionId, meshes);
                    break;
                case PropKind.MarketAwning:
                    BuildMarketAwning(x, z, meshes);
                    break;
                case PropKind.CarHusk:
                    BuildCarHusk(x, z, sideways, meshes);
                    break;
                case PropKind.MooredVessel:
                    BuildVessel(x, z, sideways, prop.Size, meshes);
                    break;
            }
        }

        /// <summary>
        /// Metal block whose height follows the prop, with a top bar and two wooden end posts 0.22
        /// taller. Example: Height 1 is raised to postH 1.2, with the bar at 0.85 to 0.95; Height 2
        /// gives postH 2 and the bar at 1.65.
        /// </summary>
        private static void BuildBarricade(float x, float z, bool sideways, float propHeight, CampMeshes m)
        {
            float hx = sideways ? 0.35f : 1.0f, hz = sideways ? 1.0f : 0.35f;
            float postH = Mathf.Max(1.2f, propHeight);
            float topBarY = Mathf.Max(0.8f, postH - 0.35f);
            m.Metal.AddBox(x - hx, 0f, z - hz, x + hx, postH, z + hz, 0.45f);
            m.Metal.AddBox(x - (sideways ? 0.28f : 0.92f), topBarY, z - (sideways ? 0.92f : 0.28f),
                           x + (sideways ? 0.28f : 0.92f), topBarY + 0.10f, z + (sideways ? 0.92f : 0.28f), 0.55f);
            if (sideways)
            {
                m.Wood.AddBox(x - 0.09f, 0f, z - 1.0f, x + 0.09f, postH + 0.22f, z - 0.82f, 0.6f);
                m.Wood.AddBox(x - 0.09f, 0f, z + 0.82f, x + 0.09f, postH + 0.22f, z + 1.0f, 0.6f);
            }
            else
            {
                m.Wood.AddBox(x - 1.0f, 0f, z - 0.09f, x - 0.82f, postH + 0.22f, z + 0.09f, 0.6f);
                m.Wood.AddBox(x + 0.82f, 0f, z - 0.09f, x + 1.0f, postH + 0.22f, z + 0.09f, 0.6f);
            }
        }

        private static void BuildSandbag(float x, float z, bool sideways, CampMeshes m)
        {
            // The long axis is 1.96 across and the short 0.68; sideways swaps them.
            float hx = sideways ? 0.34f : 0.98f, hz = sideways ? 0.98f : 0.34f;
            m.Sand.AddBox(x - hx, 0f, z - hz, x + hx, 0.22f, z + hz, 0.62f);
            // Three layers, each narrower (0.92 then 0.8 of the base) and overlapping the one
            // below by 0.02.
            m.Sand.AddBox(x - hx * 0.92f, 0.20f, z - hz * 0.92f, x + hx * 0.92f, 0.40f, z + hz * 0.92f, 0.62f);
            m.Sand.AddBox(x - hx * 0.8f, 0.38f, z - hz * 0.8f, x + hx * 0.8f, 0.58f, z + hz * 0.8f, 0.62f);
            for (int i = 0; i < 3; i++)
            {
                // Three top bags along the long axis at -0.62, 0 and +0.62 of the half-length.
                // With hx 0.98 that is about ±0.61.
                float ox = sideways ? 0f : (i - 1) * hx * 0.62f;
                float oz = sideways ? (i - 1) * hz * 0.62f : 0f;
                m.Sand.AddBox(x + ox - 0.32f, 0.55f, z + oz - 0.28f, x + ox + 0.32f, 0.76f, z + oz + 0.28f, 0.62f);
            }
        }

        // Real sloped roof planes (two quads meeting at a ridge) instead of one
        // flat slab, with gable end triangles so the profile isn't open.
        private static void AddGableRoof(MeshBuilder m, float x0, float x1, float z0, float z1, float eaveY, float ridgeY)
        {
            // The ridge runs along X at mid Z. One slope falls to z0 and the other to z1, and two
            // triangles close the X ends.
            float mz = (z0 + z1) * 0.5f;
            var a = new Vector3(x0, eaveY, z0);
            var b = new Vector3(x1, eaveY, z0);
            var c = new Vector3(x0, eaveY, z1);
            var d = new Vector3(x1, eaveY, z1);
            var ridgeL = new Vector3(x0, ridgeY, mz);
            var ridgeR = new Vector3(x1, ridgeY, mz);
            // The two slope quads go through AddRoofQuad, which corrects their winding so each
            // normal faces upward.
            AddRoofQuad(m, a, b, ridgeR, ridgeL);
            AddRoofQuad(m, d, c, ridgeL, ridgeR);
            // End triangles carry fixed -X and +X normals.
            m.AddTriangle(new Vector3(x0, eaveY, z0), new Vector3(x0, eaveY, z1), ridgeL, new Vector3(-1f, 0f, 0f), 0.3f);
            m.AddTriangle(new Vector3(x1, eaveY, z1), new Vector3(x1, eaveY, z0), ridgeR, new Vector3(1f, 0f, 0f), 0.3f);
        }

        private static void AddRoofQuad(MeshBuilder m, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // The cross product of two edges gives the face normal. An area this close to zero
            // means a degenerate quad, which is skipped entirely.
            var cross = Vector3.Cross(b - a, c - a);
            if (cross.sqrMagnitude < 0.000001f) return;
            // A downward normal means the points wind the other way. Swapping b and d reverses the
            // order from a,b,c,d to a,d,c,b and flips the normal to face up.
            if (cross.y < 0f)
            {
                var tmp = b; b = d; d = tmp;
                cross = -cross;
            }
            var normal = cross.normalized;
            // The quad is split along a–c into two triangles sharing one flat normal.
            m.AddTriangle(a, b, c, normal, 0.3f);
            m.AddTriangle(a, c, d, normal, 0.3f);
        }

        /// <summary>
        /// Medical tent: stone base, white canvas walls, doorway on local +X, gable roof, lantern
        /// and furniture. Never rotated; `sideways` is not read.
        /// </summary>
        private static void BuildTent(float x, float z, bool sideways, float propSize, float propHeight, CampMeshes m)
        {
            // Example: Size 2 is raised to 3.2, giving half-width sz 1.6; Size 5 gives 2.5.
            float sz = Mathf.Max(3.2f, propSize) * 0.5f; // half of a square-ish tent body
            // Example: Height 3 gives walls to 2.35 and a ridge at max(2.9, 3) = 3. The ridge
            // always sits at least 0.55 above the walls.
            float wallH = Mathf.Clamp(propHeight - 0.65f, 2.1f, 2.6f);
            float ridge = Mathf.Max(wallH + 0.55f, propHeight);
            m.Stone.AddBox(x - sz - 0.06f, 0f, z - sz - 0.06f, x + sz + 0.06f, 0.18f, z + sz + 0.06f, 0.5f);
            m.Dark.AddBox(x - sz + 0.10f, 0.18f, z - sz + 0.10f, x + sz - 0.10f, 0.22f, z + sz - 0.10f, 0.3f);

            // Canvas walls with a doorway (open on the +X side).
            m.MedicWhite.AddBox(x - sz, 0.18f, z - sz, x + sz, wallH, z - sz + 0.14f, 0.55f);
            m.MedicWhite.AddBox(x - sz, 0.18f, z + sz - 0.14f, x + sz, wallH, z + sz, 0.55f);
            m.MedicWhite.AddBox(x - sz, 0.18f, z - sz + 0.14f, x - sz + 0.14f, wallH, z + sz - 0.14f, 0.55f);
            // The +X wall is split into two pieces, leaving a doorway from z - 0.62 to z + 0.62.
            m.MedicWhite.AddBox(x + sz - 0.14f, 0.18f, z - sz + 0.14f, x + sz, wallH, z - 0.62f, 0.55f);
            m.MedicWhite.AddBox(x + sz - 0.14f, 0.18f, z + 0.62f, x + sz, wallH, z + sz - 0.14f, 0.55f);

            // Wooden corner posts.
            for (int ix = -1; ix <= 1; ix += 2)
            {
                for (int iz = -1; iz <= 1; iz += 2)
                {
                    float cx = x + ix * (sz - 0.09f), cz = z + iz * (sz - 0.09f);
                    m.Wood.AddBox(cx - 0.09f, 0.18f, cz - 0.09f, cx + 0.09f, wallH + 0.10f, cz + 0.09f, 0.55f);
                }
            }

            // Canvas ceiling + doorway frame.
            m.MedicWhite.AddBox(x - sz + 0.10f, wallH - 0.14f, z - sz + 0.10f, x + sz - 0.10f, wallH - 0.04f, z + sz - 0.10f, 0.45f);
            // The door jambs and a lintel frame the gap left in the +X wall.
            m.Wood.AddBox(x + sz - 0.14f - 0.03f, 0.18f, z - 0.66f, x + sz + 0.02f, wallH, z - 0.58f, 0.55f);
            m.Wood.AddBox(x + sz - 0.14f - 0.03f, 0.18f, z + 0.58f, x + sz + 0.02f, wallH, z + 0.66f, 0.55f);
            m.Wood.AddBox(x + sz - 0.14f - 0.03f, wallH - 0.22f, z - 0.72f, x + sz + 0.02f, wallH, z + 0.72f, 0.55f);

            // Entry step: a low stone threshold just outside the doorway (local +X).
            m.Stone.AddBox(x + sz, 0f, z - 0.72f, x + sz + 0.55f, 0.18f, z + 0.72f, 0.5f);

            // Red crosses on the -Z wall and beside the doorway.
            float planeZ = z - sz - 0.02f;
            // Each red cross is a vertical bar plus a horizontal bar, 0.04 thick. This one sits
            // just outside the -Z wall; the next two lie on the +X face beside the doorway.
            m.MedicRed.AddBox(x - 0.12f, 1.10f, planeZ, x + 0.12f, 1.95f, planeZ + 0.04f, 0.4f);
            m.MedicRed.AddBox(x - 0.42f, 1.42f, planeZ, x + 0.42f, 1.66f, planeZ + 0.04f, 0.4f);
            float planeX = x + sz - 0.02f;
            m.MedicRed.AddBox(planeX, 1.10f, z + 1.02f, planeX + 0.04f, 1.95f, z + 1.26f, 0.4f);
            m.MedicRed.AddBox(planeX, 1.42f, z + 0.72f, planeX + 0.04f, 1.66f, z + 1.56f, 0.4f);
            // A dark panel on the +Z wall.
            m.Dark.AddBox(x - 0.45f, 1.18f, z + sz - 0.14f - 0.02f, x + 0.45f, 1.78f, z + sz + 0.02f, 0.35f);
            // A white strip under the panel.
            m.MedicWhite.AddBox(x - 0.54f, 1.10f, z + sz - 0.14f - 0.03f, x + 0.54f, 1.18f, z + sz + 0.03f, 0.55f);

            // Real peaked canvas roof (two planes + gable ends).
            AddGableRoof(m.MedicWhite, x - sz * 1.08f, x + sz * 1.08f, z - sz * 1.08f, z + sz * 1.08f, wallH, ridge);

            // Ridge beam along X.
            m.Wood.AddBox(x - sz * 1.10f, ridge - 0.04f, z - 0.07f, x + sz * 1.10f, ridge + 0.10f, z + 0.07f, 0.55f);

            // Cloth flap above the doorway.
            m.Cloth.AddBox(x + sz + 0.01f, wallH - 0.30f, z - 0.45f, x + sz + 0.07f, wallH + 0.18f, z + 0.45f, 0.5f);

            // Plank canopy over the doorway.
            m.Wood.AddBox(x + sz, wallH + 0.22f, z - 0.85f, x + sz + 0.70f, wallH + 0.34f, z + 0.85f, 0.55f);

            // Lantern on a hook in the -X/-Z corner: housing + emissive flame + fill lamp.
            float hookX = x - sz + 0.48f, hookZ = z - sz + 0.48f, hookY = wallH - 0.26f;
            m.Metal.AddBox(hookX - 0.05f, hookY + 0.1f, hookZ - 0.05f, hookX + 0.05f, wallH - 0.04f, hookZ + 0.05f, 0.7f);
            m.Metal.AddBox(hookX - 0.13f, hookY - 0.3f, hookZ - 0.13f, hookX + 0.13f, hookY + 0.12f, hookZ + 0.13f, 0.7f);
            m.Fire.AddBox(hookX - 0.08f, hookY - 0.24f, hookZ - 0.08f, hookX + 0.08f, hookY - 0.02f, hookZ + 0.08f, 1.2f);
            // Registers the lantern for BuildLanternLights. Only the first lantern in a camp gets
            // a light, so later tents have glowing housings only.
            m.Lanterns.Add(new Vector3(hookX, hookY - 0.12f, hookZ));

            // Supplies under the canvas: a wooden cot with a cloth cover.
            m.Wood.AddBox(x - sz + 0.25f, 0.24f, z - 0.80f, x + sz - 0.55f, 0.52f, z + 0.80f, 0.55f);
            m.Cloth.AddBox(x - sz + 0.3f, 0.52f, z - 0.72f, x + sz - 0.6f, 0.60f, z + 0.72f, 0.5f);

            // A stone stack in the -X/+Z corner rising above the roof.
            m.Stone.AddBox(x - sz + 0.2f, wallH - 0.20f, z + sz - 0.55f, x - sz + 0.62f, ridge + 0.45f, z + sz - 0.15f, 0.6f);
        }

        private static void BuildWatchPost(float x, float z, float height, CampMeshes m)
        {
            // A Height above 2.5 sets the post and ladder height, otherwise 3.6. Platform, rails
            // and roof stay at fixed heights, and only the posts and ladder follow top.
            float top = height > 2.5f ? height : 3.6f;
            // Four upright posts.
            m.Wood.AddBox(x - 0.65f, 0f, z - 0.65f, x - 0.45f, top, z - 0.45f, 0.55f);
            m.Wood.AddBox(x + 0.45f, 0f, z - 0.65f, x + 0.65f, top, z - 0.45f, 0.55f);
            m.Wood.AddBox(x - 0.65f, 0f, z + 0.45f, x - 0.45f, top, z + 0.65f, 0.55f);
            m.Wood.AddBox(x + 0.45f, 0f, z + 0.45f, x + 0.65f, top, z + 0.65f, 0.55f);

            // One horizontal brace on each side.
            m.Wood.AddBox(x - 0.65f, 1.05f, z - 0.63f, x + 0.65f, 1.15f, z - 0.55f, 0.55f);
            m.Wood.AddBox(x - 0.65f, 1.05f, z + 0.55f, x + 0.65f, 1.15f, z + 0.63f, 0.55f);
            m.Wood.AddBox(x - 0.63f, 1.05f, z - 0.65f, x - 0.55f, 1.15f, z + 0.65f, 0.55f);
            m.Wood.AddBox(x + 0.55f, 1.05f, z - 0.65f, x + 0.63f, 1.15f, z + 0.65f, 0.55f);

            // Platform floor, corner posts and top rails.
            m.Wood.AddBox(x - 0.95f, 2.25f, z - 0.95f, x + 0.95f, 2.42f, z + 0.95f, 0.5f);
            m.Wood.AddBox(x - 0.95f, 2.40f, z - 0.95f, x - 0.85f, 3.15f, z - 0.85f, 0.55f);
            m.Wood.AddBox(x + 0.85f, 2.40f, z - 0.95f, x + 0.95f, 3.15f, z - 0.85f, 0.55f);
            m.Wood.AddBox(x - 0.95f, 2.40f, z + 0.85f, x - 0.85f, 3.15f, z + 0.95f, 0.55f);
            m.Wood.AddBox(x + 0.85f, 2.40f, z + 0.85f, x + 0.95f, 3.15f, z + 0.95f, 0.55f);
            m.Wood.AddBox(x - 0.95f, 3.02f, z - 0.95f, x + 0.95f, 3.12f, z - 0.82f, 0.55f);
            m.Wood.AddBox(x - 0.95f, 3.02f, z + 0.82f, x + 0.95f, 3.12f, z + 0.95f, 0.55f);
            m.Wood.AddBox(x - 0.95f, 3.02f, z - 0.95f, x - 0.82f, 3.12f, z + 0.95f, 0.55f);
            m.Wood.AddBox(x + 0.82f, 3.02f, z - 0.95f, x + 0.95f, 3.12f, z + 0.95f, 0.55f);

            // Roof posts + flat roof.
            m.Wood.AddBox(x - 0.9f, 3.15f, z - 0.9f, x - 0.81f, 3.6f, z - 0.81f, 0.55f);
            m.Wood.AddBox(x + 0.81f, 3.15f, z - 0.9f, x + 0.9f, 3.6f, z - 0.81f, 0.55f);
            m.Wood.AddBox(x - 0.9f, 3.15f, z + 0.81f, x - 0.81f, 3.6f, z + 0.9f, 0.55f);
            m.Wood.AddBox(x + 0.81f, 3.15f, z + 0.81f, x + 0.9f, 3.6f, z + 0.9f, 0.55f);
            // Roof slab 2.1 wide, overhanging the 1.8 railing square.
            m.Wood.AddBox(x - 1.05f, 3.58f, z - 1.05f, x + 1.05f, 3.72f, z + 1.05f, 0.5f);

            // Access: a ladder on the front (+Z) face.
            m.Wood.AddBox(x - 0.28f, 0f, z + 0.96f, x - 0.20f, top - 0.45f, z + 1.04f, 0.55f);
            m.Wood.AddBox(x + 0.20f, 0f, z + 0.96f, x + 0.28f, top - 0.45f, z + 1.04f, 0.55f);
            // Rungs every 0.38 from 0.3 while below top - 0.7. Example: top 3.6 gives 7 rungs, at
            // 0.3 up to 2.58.
            for (float y = 0.3f; y < top - 0.7f; y += 0.38f)
            {
                m.Wood.AddBox(x - 0.28f, y, z + 0.96f, x + 0.28f, y + 0.06f, z + 1.04f, 0.55f);
            }
        }

        /// <summary>
        /// Variant 1 builds supply crates and returns. Any other variant builds a 12-sided drum,
        /// and Variant 2 also gets flames and a flame light.
        /// </summary>
        private static void BuildBarrel(float x, float z, byte variant, CampMeshes m)
        {
            if (variant == 1)
            {
                // Supply crates (Variant 1): two stacked boxes and a small one beside, with metal straps.
                m.Wood.AddBox(x - 0.45f, 0f, z - 0.36f, x + 0.45f, 0.55f, z + 0.36f, 0.55f);
                m.Wood.AddBox(x - 0.30f, 0.53f, z - 0.25f, x + 0.30f, 1.00f, z + 0.25f, 0.55f);
                m.Wood.AddBox(x + 0.42f, 0f, z - 0.30f, x + 0.86f, 0.40f, z + 0.22f, 0.55f);
                m.Metal.AddBox(x - 0.45f, 0.20f, z - 0.37f, x + 0.45f, 0.25f, z + 0.37f, 0.9f);
                m.Metal.AddBox(x - 0.3f, 0.7f, z - 0.26f, x + 0.3f, 0.75f, z + 0.26f, 0.9f);
                return;
            }
            // An upright fuel drum: axis-aligned polygon cylinder + hoop bands.
            m.Metal.AddCylinder(x, 0f, z, 0.38f, 0.95f, 12, 0.4f);
            m.Metal.AddCylinder(x, 0.15f, z, 0.41f, 0.06f, 12, 0.4f);
            m.Metal.AddCylinder(x, 0.72f, z, 0.41f, 0.06f, 12, 0.4f);

            // Fire burning on top (Variant 2).
            if (variant == 2)
            {
                m.Fire.AddBox(x - 0.24f, 0.88f, z - 0.22f, x + 0.24f, 1.18f, z + 0.22f, 1.2f);
                m.Fire.AddBox(x - 0.15f, 1.12f, z - 0.13f, x + 0.15f, 1.45f, z + 0.13f, 1.2f);
                m.Fire.AddBox(x - 0.08f, 1.38f, z - 0.07f, x + 0.08f, 1.60f, z + 0.07f, 1.2f);
                // The flame point feeds BuildFireLights, which lights only the first two flames
                // recorded in the camp.
                m.Flames.Add(new Vector3(x, 1.2f, z));
            }
        }

        private static void BuildCampfire(float x, float z, CampMeshes m)
        {
            // Ring of stones (8) around the fire + crossed logs for base.
            const int stones = 8;
            // Eight stones at 45-degree steps on a 0.78 radius.
            for (int i = 0; i < stones; i++)
            {
                float ang = i * Mathf.PI * 2f / stones;
                float sx = x + Mathf.Cos(ang) * 0.78f;
                float sz = z + Mathf.Sin(ang) * 0.78f;
                m.Stone.AddBox(sx - 0.17f, 0f, sz - 0.17f, sx + 0.17f, 0.22f, sz + 0.17f, 0.80f);
            }
            // Log cross: a log along X + a log along Z, plus a third upper log.
            m.Wood.AddBox(x - 0.55f, 0.12f, z - 0.12f, x + 0.55f, 0.26f, z + 0.12f, 0.5f);
            m.Wood.AddBox(x - 0.12f, 0.20f, z - 0.55f, x + 0.12f, 0.34f, z + 0.55f, 0.5f);
            m.Wood.AddBox(x - 0.38f, 0.28f, z - 0.38f, x + 0.38f, 0.38f, z + 0.38f, 0.5f);

            // Flames in 3 layers.
            m.Fire.AddBox(x - 0.30f, 0.15f, z - 0.26f, x + 0.30f, 0.65f, z + 0.26f, 1.2f);
            m.Fire.AddBox(x - 0.18f, 0.55f, z - 0.15f, x + 0.18f, 1.00f, z + 0.15f, 1.2f);
            m.Fire.AddBox(x - 0.09f, 0.90f, z - 0.08f, x + 0.09f, 1.25f, z + 0.08f, 1.2f);

            // Embers scattered around.
            for (int i = 0; i < 5; i++)
            {
                // Ember angles step by 1.7 radians (0, 1.7, 3.4, 5.1, 6.8), so they scatter
                // unevenly rather than forming a ring.
                float ang = i * 1.7f;
                float ex = x + Mathf.Cos(ang) * 0.55f;
                float ez = z + Mathf.Sin(ang) * 0.55f;
                m.Fire.AddBox(ex - 0.06f, 0.02f, ez - 0.06f, ex + 0.06f, 0.08f, ez + 0.06f, 1.2f);
            }

            // The light point sits near the top of the flames; BuildFireLights raises it by a
            // further 0.35.
            m.Flames.Add(new Vector3(x, 1.05f, z));
        }

        private static void BuildRuin(float x, float z, float propSize, float propHeight, CampMeshes m)
        {
            // A collapsed wall: stone segments along the wall line (X) with
            // a height step, a corner jutting back (Z), a foundation stump and a
            // rusted stub so the silhouette reads as "ruins", not as part of a house.
            float half = Mathf.Clamp(propSize * 0.5f, 0.55f, 0.65f);
            float top = Mathf.Clamp(propHeight, 1.2f, 1.9f);
            // long segment along X, 0.26 thick on Z
            m.Stone.AddBox(x - half, 0f, z - 0.13f, x + half * 0.72f, top, z + 0.13f, 0.55f);
            // corner jutting back along Z with its own lower top
            m.Stone.AddBox(x - half, 0f, z - 0.13f, x - half + 0.26f, top * 0.78f, z + half, 0.55f);
            // broken chunks on top of the wall
            m.Stone.AddBox(x - half * 0.55f, top, z - 0.11f, x - half * 0.1f, top + 0.28f, z + 0.11f, 0.55f);
            m.Stone.AddBox(x + half * 0.15f, top * 0.86f, z - 0.11f, x + half * 0.62f, top * 0.86f + 0.32f, z + 0.11f, 0.55f);
            // crumbling hole in the wall (dark reveal)
            m.Dark.AddBox(x - half * 0.2f, top * 0.38f, z - 0.14f, x + half * 0.25f, top * 0.68f, z + 0.14f, 0.35f);
            // foundation stump poking out of the ground
            m.Stone.AddBox(x - half - 0.35f, 0f, z + 0.15f, x - half + 0.1f, 0.22f, z + 0.52f, 0.55f);
            // fallen block
            m.Stone.AddBox(x + half * 0.3f, 0f, z - half * 0.7f, x + half + 0.25f, 0.18f, z - half * 0.2f, 0.55f);
            // rusted rebar stub sticking out of the wall
            m.Metal.AddBox(x + half * 0.3f, 0.18f, z - 0.04f, x + half * 0.42f, top * 0.72f, z + 0.04f, 0.8f);
        }

        private static void BuildSeaContainer(float x, float z, bool sideways, byte variant, CampMeshes m)
        {
            // A container 6.1 long, 2.44 wide and 2.6 tall; sideways turns the long side onto Z.
            float hx = sideways ? 1.22f : 3.05f, hz = sideways ? 3.05f : 1.22f; // long along X unless sideways
            const float bodyH = 2.6f, postH = 0.05f;

            // Rusty container body, lifted slightly off the ground.
            m.Rust.AddBox(x - hx, postH, z - hz, x + hx, bodyH, z + hz, 0.4f);

            // Steel frames on the two X ends, poking slightly above the roof.
            m.Metal.AddBox(x - hx, 0f, z - hz, x - hx + 0.12f, bodyH + 0.04f, z + hz, 0.5f);
            m.Metal.AddBox(x + hx - 0.12f, 0f, z - hz, x + hx, bodyH + 0.04f, z + hz, 0.5f);

            // Five corrugation ribs on each long side.
            int bands = 5;
            for (int b = 0; b < bands; b++)
            {
                // Ribs sit at the middle of five equal slices, at 0.1, 0.3, 0.5, 0.7 and 0.9 of
                // the length. With hx 3.05 that is about ±2.44, ±1.22 and 0 from the center.
                float band = (b + 0.5f) / bands;
                if (sideways)
                {
                    float bz = z - hz + band * hz * 2f;
                    m.Metal.AddBox(x - hx - 0.02f, 0.25f, bz - 0.05f, x - hx + 0.02f, bodyH - 0.25f, bz + 0.05f, 0.5f);
                    m.Metal.AddBox(x + hx - 0.02f, 0.25f, bz - 0.05f, x + hx + 0.02f, bodyH - 0.25f, bz + 0.05f, 0.5f);
                }
                else
                {
                    float bx = x - hx + band * hx * 2f;
                    m.Metal.AddBox(bx - 0.05f, 0.25f, z - hz - 0.02f, bx + 0.05f, bodyH - 0.25f, z - hz + 0.02f, 0.5f);
                    m.Metal.AddBox(bx - 0.05f, 0.25f, z + hz - 0.02f, bx + 0.05f, bodyH - 0.25f, z + hz + 0.02f, 0.5f);
                }
            }

            // Rust sheet on the roof (cheap layering).
            m.Rust.AddBox(x - hx, bodyH, z - hz, x + hx, bodyH + 0.04f, z + hz, 0.35f);

            // Door panel for even variants.
            if (variant % 2 == 0)
            {
                if (sideways)
                {
                    m.Metal.AddBox(x - hx, 0.3f, z - hz, x + hx, bodyH - 0.3f, z - hz + 0.05f, 0.5f);
                }
                else
                {
                    m.Metal.AddBox(x - hx, 0.3f, z - hz, x - hx + 0.05f, bodyH - 0.3f, z + hz, 0.5f);
                }
            }
        }

        private static void BuildCrane(float x, float z, bool sideways, float propHeight, CampMeshes m)
        {
            // A Height above 4 sets the mast top, otherwise 16. Everything on top is placed
            // relative to mast.
            float mast = propHeight > 4f ? propHeight : 16f;
            // Four legs at the resting square spread.
            float r = 2.2f;
            m.Metal.AddBox(x - r, 0f, z - r, x - r + 0.34f, mast, z - r + 0.34f, 0.45f);
            m.Metal.AddBox(x + r - 0.34f, 0f, z - r, x + r, mast, z - r + 0.34f, 0.45f);
            m.Metal.AddBox(x - r, 0f, z + r - 0.34f, x - r + 0.34f, mast, z + r, 0.45f);
            m.Metal.AddBox(x + r - 0.34f, 0f, z + r - 0.34f, x + r, mast, z + r, 0.45f);

            // Top frame at boom height.
            m.Metal.AddBox(x - r - 0.4f, mast, z - r - 0.4f, x + r + 0.4f, mast + 0.7f, z + r + 0.4f, 0.4f);

            // Cab hanging under the frame.
            m.Wood.AddBox(x - 0.9f, mast - 2.8f, z - 0.8f, x + 0.9f, mast, z + 0.8f, 0.5f);

            // Horizontal boom: long rusty segment stretching over the quay.
            float boom = 8f;
            if (sideways)
            {
                m.Rust.AddBox(x - 0.35f, mast + 0.75f, z - boom - 0.5f, x + 0.35f, mast + 1.25f, z + 1.2f, 0.35f);
            }
            else
            {
                m.Rust.AddBox(x - boom - 0.5f, mast + 0.75f, z - 0.35f, x + 1.2f, mast + 1.25f, z + 0.35f, 0.35f);
            }

            // Counterweight block on top.
            m.Stone.AddBox(x - 0.8f, mast + 0.2f, z - 0.8f, x + 0.8f, mast + 1.0f, z + 0.8f, 0.6f);

            // Hoist cable (dark thin vertical column).
            m.Dark.AddBox(x - 0.06f, mast - 6.0f, z - 0.06f, x + 0.06f, mast + 0.8f, z + 0.06f, 0.4f);
        }

        private static void BuildPier(float x, float z, bool sideways, float propSize, CampMeshes m)
        {
            // A Size above 2 sets the deck length, otherwise 14. The deck is always 8 wide.
            float len = propSize > 2f ? propSize : 14f;
            float hx = sideways ? 4f : len * 0.5f, hz = sideways ? len * 0.5f : 4f;

            // Concrete deck.
            m.Stone.AddBox(x - hx, 0f, z - hz, x + hx, 0.32f, z + hz, 0.5f);

            // Wooden piles on both edges.
            if (sideways)
            {
                // Piles every 4 from 1.5 inside one end while at most 1.5 from the other. Example:
                // length 14 gives piles at -5.5, -1.5 and 2.5, three pairs reaching 1.2 below
                // ground.
                for (float bz = -len * 0.5f + 1.5f; bz <= len * 0.5f - 1.5f; bz += 4f)
                {
                    m.Wood.AddBox(x - 3.2f, -1.2f, z + bz - 0.3f, x - 2.8f, 0.05f, z + bz + 0.3f, 0.5f);
                    m.Wood.AddBox(x + 2.8f, -1.2f, z + bz - 0.3f, x + 3.2f, 0.05f, z + bz + 0.3f, 0.5f);
                }
                // Safety rail along one edge.
                m.Metal.AddBox(x - hx, 0.32f, z - hz, x - hx + 0.08f, 0.9f, z + hz, 0.5f);
                return;
            }
            for (float bx = -len * 0.5f + 1.5f; bx <= len * 0.5f - 1.5f; bx += 4f)
            {
                m.Wood.AddBox(x + bx - 0.3f, -1.2f, z - 3.2f, x + bx + 0.3f, 0.05f, z - 2.8f, 0.5f);
                m.Wood.AddBox(x + bx - 0.3f, -1.2f, z + 2.8f, x + bx + 0.3f, 0.05f, z + 3.2f, 0.5f);
            }
            m.Metal.AddBox(x - hx, 0.32f, z - hz, x + hx, 0.9f, z - hz + 0.08f, 0.5f);
        }

        private static void BuildBarrierGate(float x, float z, bool sideways, CampMeshes m)
        {
            // A single steel post on a dark base.
            m.Metal.AddBox(x - 0.14f, 0f, z - 0.14f, x + 0.14f, 1.55f, z + 0.14f, 0.5f);
            m.Dark.AddBox(x - 0.18f, 0f, z - 0.18f, x + 0.18f, 0.1f, z + 0.18f, 0.5f);
        }

        private static void BuildCage(float x, float z, bool sideways, float propHeight, CampMeshes m)
        {
            float cage = 1.2f;
            // A Height above 1 sets the cage height, otherwise 2.2. Footprint is a fixed 2.4
            // square.
            float h = propHeight > 1.0f ? propHeight : 2.2f;
            float w = sideways ? cage : cage, d = cage;
            // Bottom frame + top frame + four corner posts.
            m.Metal.AddBox(x - w, 0f, z - d, x + w, 0.12f, z + d, 0.5f);
            m.Metal.AddBox(x - w, h, z - d, x + w, h + 0.12f, z + d, 0.5f);
            m.Metal.AddBox(x - w, 0f, z - d, x - w + 0.10f, h, z - d + 0.10f, 0.5f);
            m.Metal.AddBox(x + w - 0.10f, 0f, z - d, x + w, h, z - d + 0.10f, 0.5f);
            m.Metal.AddBox(x - w, 0f, z + d - 0.10f, x - w + 0.10f, h, z + d, 0.5f);
            m.Metal.AddBox(x + w - 0.10f, 0f, z + d - 0.10f, x + w, h, z + d, 0.5f);
            // Bars on all four faces.
            for (int i = 0; i < 4; i++)
            {
                // Bars at offsets -0.8, -0.25, 0.3 and 0.85 from center, mirrored on opposite
                // faces.
                float off = -0.8f + i * 0.55f;
                m.Metal.AddBox(x + off - 0.035f, 0.12f, z - d, x + off + 0.035f, h, z - d + 0.06f, 0.45f);
                m.Metal.AddBox(x + off - 0.035f, 0.12f, z + d - 0.06f, x + off + 0.035f, h, z + d, 0.45f);
                m.Metal.AddBox(x - w, 0.12f, z + off - 0.035f, x - w + 0.06f, h, z + off + 0.035f, 0.45f);
                m.Metal.AddBox(x + w - 0.06f, 0.12f, z + off - 0.035f, x + w, h, z + off + 0.035f, 0.45f);
            }
            // A dark block inside the cage.
            m.Dark.AddBox(x - 0.45f, 0.12f, z - 0.35f, x + 0.35f, 0.62f, z + 0.30f, 0.4f);
        }

        private static void BuildTireStack(float x, float z, CampMeshes m)
        {
            // A slightly uneven stack of four tires.
            m.Dark.AddCylinder(x, 0f, z, 0.55f, 0.22f, 10, 0.35f);
            m.Dark.AddCylinder(x + 0.05f, 0.22f, z - 0.04f, 0.53f, 0.22f, 10, 0.35f);
            m.Dark.AddCylinder(x - 0.04f, 0.44f, z + 0.05f, 0.51f, 0.22f, 10, 0.35f);
            m.Dark.AddCylinder(x + 0.03f, 0.66f, z, 0.49f, 0.22f, 10, 0.35f);
        }

        private static void BuildIronSheet(float x, float z, bool sideways, float propSize, float propHeight, byte factionId, CampMeshes m)
        {
            // Non-positive or small Size and Height fall back to a 2.6 span and 2.0 height. The
            // sheet is 0.18 thick, and sideways turns the span onto Z.
            float span = propSize > 0.5f ? propSize : 2.6f, height = propHeight > 0.5f ? propHeight : 2.0f;
            // A factionId of 1 uses the stone builder with 0.55; every other id uses rust with
            // 0.4. A metal cap overlaps the top edge by 0.02.
            float depth = sideways ? 0.09f : span * 0.5f, width = sideways ? span * 0.5f : 0.09f;
            (factionId == 1 ? m.Stone : m.Rust).AddBox(x - depth, 0f, z - width, x + depth, height, z + width,
                factionId == 1 ? 0.55f : 0.4f);
            m.Metal.AddBox(x - depth - 0.02f, height - 0.1f, z - width - 0.02f, x + depth + 0.02f, height + 0.04f,
                z + width + 0.02f, 0.5f);
            // Support posts at both ends to pin it to the ground.
            if (sideways)
            {
                // The two posts stand 0.24 to 0.36 behind the sheet, at both ends of the span, and
                // rise 0.15 above it.
                m.Wood.AddBox(x - 0.36f, 0f, z - span * 0.5f, x - 0.24f, height + 0.15f, z - span * 0.5f + 0.12f, 0.5f);
                m.Wood.AddBox(x - 0.36f, 0f, z + span * 0.5f - 0.12f, x - 0.24f, height + 0.15f, z + span * 0.5f, 0.5f);
                return;
            }
            m.Wood.AddBox(x - span * 0.5f, 0f, z - 0.36f, x - span * 0.5f + 0.12f, height + 0.15f, z - 0.24f, 0.5f);
            m.Wood.AddBox(x + span * 0.5f - 0.12f, 0f, z - 0.36f, x + span * 0.5f, height + 0.15f, z - 0.24f, 0.5f);
        }

        private static void BuildVessel(float x, float z, bool sideways, float propSize, CampMeshes m)
        {
            // A Size above 4 sets the hull length, otherwise 16. The bow is at +hx along the hull
            // axis, the stern at -hx.
            float hx = (propSize > 4f ? propSize : 16f) * 0.5f;

            // Dark lower hull, rusty upper hull, bow and stem.
            ShipBox(m.Dark, x, z, sideways, -hx, hx, -1.90f, 1.90f, 0.00f, 0.95f, 0.4f);
            ShipBox(m.Rust, x, z, sideways, -hx, hx, -1.90f, 1.90f, 0.95f, 1.85f, 0.45f);
            ShipBox(m.Rust, x, z, sideways, hx - 0.2f, hx + 1.4f, -1.14f, 1.14f, 0.35f, 1.70f, 0.45f);
            ShipBox(m.Dark, x, z, sideways, hx + 0.8f, hx + 1.9f, -0.35f, 0.35f, 0.40f, 1.20f, 0.40f);

            // Main deck sheet + side bulwarks.
            ShipBox(m.Wood, x, z, sideways, -hx + 0.4f, hx - 0.2f, -1.75f, 1.75f, 1.85f, 1.97f, 0.5f);
            ShipBox(m.Metal, x, z, sideways, -hx, hx, -1.90f, -1.78f, 1.85f, 2.35f, 0.5f);
            ShipBox(m.Metal, x, z, sideways, -hx, hx, 1.78f, 1.90f, 1.85f, 2.35f, 0.5f);

            // Deck house toward the bow with two windows, a hatch and a funnel.
            ShipBox(m.Metal, x, z, sideways, hx - 5.2f, hx - 1.6f, -1.55f, 1.55f, 1.97f, 3.05f, 0.5f);
            ShipBox(m.Dark, x, z, sideways, hx - 5.1f, hx - 4.7f, -0.55f, -0.15f, 2.45f, 2.75f, 0.35f);
            ShipBox(m.Dark, x, z, sideways, hx - 5.1f, hx - 4.7f, 0.15f, 0.55f, 2.45f, 2.75f, 0.35f);
            ShipBox(m.Wood, x, z, sideways, hx - 3.9f, hx - 3.1f, -0.5f, 0.5f, 3.05f, 3.15f, 0.45f);
            ShipBox(m.Rust, x, z, sideways, hx - 4.2f, hx - 3.7f, -0.22f, 0.22f, 3.05f, 4.35f, 0.4f);

            // White superstructure toward the stern with windows and a door.
            ShipBox(m.MedicWhite, x, z, sideways, -hx + 2.4f, -hx + 6.4f, -1.35f, 1.35f, 1.97f, 4.15f, 0.55f);
            ShipBox(m.Dark, x, z, sideways, -hx + 6.35f, -hx + 6.45f, -1.05f, -0.35f, 3.05f, 3.75f, 0.3f);
            ShipBox(m.Dark, x, z, sideways, -hx + 6.35f, -hx + 6.45f, 0.35f, 1.05f, 3.05f, 3.75f, 0.3f);
            ShipBox(m.Dark, x, z, sideways, -hx + 2.35f, -hx + 2.45f, -0.75f, 0.75f, 2.15f, 3.05f, 0.3f);

            // Roof deck, rooftop fittings and a mast with a yard.
            ShipBox(m.Metal, x, z, sideways, -hx + 2.2f, -hx + 6.6f, -1.50f, 1.50f, 4.15f, 4.30f, 0.5f);
            ShipBox(m.Dark, x, z, sideways, -hx + 2.9f, -hx + 3.3f, -0.90f, -0.50f, 4.30f, 4.55f, 0.3f);
            ShipBox(m.Dark, x, z, sideways, -hx + 2.9f, -hx + 3.3f, 0.50f, 0.90f, 4.30f, 4.55f, 0.3f);
            // Mast 4.3 forward of the stern, rising to 7.2, with a 1.3-long yard at about 6.
            ShipBox(m.Metal, x, z, sideways, -hx + 4.3f, -hx + 4.42f, -0.06f, 0.06f, 4.30f, 7.20f, 0.5f);
            ShipBox(m.Metal, x, z, sideways, -hx + 3.7f, -hx + 5.0f, -0.05f, 0.05f, 5.95f, 6.10f, 0.5f);

            // Bow rail posts, a hull stripe and side fenders.
            for (float fx = hx - 1.2f; fx <= hx + 1.1f; fx += 0.9f)
            {
                // Rail posts every 0.9 from hx - 1.2 while within hx + 1.1, giving three pairs at
                // hx - 1.2, hx - 0.3 and hx + 0.6.
                ShipBox(m.Metal, x, z, sideways, fx - 0.04f, fx + 0.04f, -1.90f, -1.82f, 1.97f, 2.90f, 0.5f);
                ShipBox(m.Metal, x, z, sideways, fx - 0.04f, fx + 0.04f, 1.82f, 1.90f, 1.97f, 2.90f, 0.5f);
            }
            // Hull stripe at fixed positions near midship on the -v side only.
            ShipBox(m.Dark, x, z, sideways, -1.6f, 1.1f, -1.93f, -1.85f, 0.55f, 1.75f, 0.25f);
            for (int i = -2; i <= 2; i++)
            {
                // Five fenders per side at -4.4, -2.2, 0, 2.2 and 4.4 along the hull, whatever its
                // length.
                float p = i * 2.2f;
                ShipBox(m.Dark, x, z, sideways, p - 0.28f, p + 0.28f, -2.12f, -1.90f, 0.9f, 1.5f, 0.3f);
                ShipBox(m.Dark, x, z, sideways, p - 0.28f, p + 0.28f, 1.90f, 2.12f, 0.9f, 1.5f, 0.3f);
            }
        }

        // A box in ship-local coordinates (u along the hull, v across it), turned when sideways.
        private static void ShipBox(MeshBuilder builder, float x, float z, bool sideways,
            float u0, float u1, float v0, float v1, float y0, float y1, float smoothness)
        {
            // When sideways, u maps to Z and v to X; otherwise u maps to X and v to Z. Min/Max
            // keep the corners ordered for AddBox whichever way the mapping goes.
            float ax = sideways ? x + v0 : x + u0, az = sideways ? z + u0 : z + v0;
            float bx = sideways ? x + v1 : x + u1, bz = sideways ? z + u1 : z + v1;
            builder.AddBox(Mathf.Min(ax, bx), y0, Mathf.Min(az, bz), Mathf.Max(ax, bx), y1, Mathf.Max(az, bz), smoothness);
        }

        private static void BuildMarketAwning(float x, float z, CampMeshes m)
        {
            // Awning: 4 corner posts (2.45 m) + canvas top + side beams.
            m.Wood.AddBox(x - 1.55f, 0f, z - 1.55f, x - 1.39f, 2.45f, z - 1.39f, 0.55f);
            m.Wood.AddBox(x + 1.39f, 0f, z - 1.55f, x + 1.55f, 2.45f, z - 1.39f, 0.55f);
            m.Wood.AddBox(x - 1.55f, 0f, z + 1.39f, x - 1.39f, 2.45f, z + 1.55f, 0.55f);
            m.Wood.AddBox(x + 1.39f, 0f, z + 1.39f, x + 1.55f, 2.45f, z + 1.55f, 0.55f);
            // Canvas top 3.5 x 3.5 with two beams on top.
            m.Canvas.AddBox(x - 1.75f, 2.45f, z - 1.75f, x + 1.75f, 2.58f, z + 1.75f, 0.5f);
            m.Wood.AddBox(x - 1.65f, 2.58f, z - 1.65f, x - 1.52f, 2.78f, z + 1.65f, 0.55f);
            m.Wood.AddBox(x + 1.52f, 2.58f, z - 1.65f, x + 1.65f, 2.78f, z + 1.65f, 0.55f);
        }

        private static void BuildCarHusk(float x, float z, bool sideways, CampMeshes m)
        {
            // Body 4.2 long and 1.9 wide, with the long side on Z when sideways. Cab and glass
            // bands are offset toward -width, with different factors per orientation.
            float hlen = sideways ? 0.95f : 2.1f, hw = sideways ? 2.1f : 0.95f;
            // Rusty body with a cab on top.
            m.Rust.AddBox(x - hlen, 0.38f, z - hw, x + hlen, 1.00f, z + hw, 0.4f);
            m.Rust.AddBox(x - hlen * 0.86f, 1.00f, z - hw * (sideways ? 0.48f : 0.45f), x + hlen * 0.86f, 1.55f, z + hw * (sideways ? 0.30f : 0.28f), 0.4f);
            // Undercarriage step along the door sill.
            m.Rust.AddBox(x - hlen, 0.34f, z - hw, x + hlen, 0.44f, z - hw + 0.05f, 0.4f);
            // Black glass (windshield + rear window as two cabin bands).
            m.Dark.AddBox(x - hlen * 0.87f, 1.10f, z - hw * (sideways ? 0.36f : 0.32f), x - hlen * 0.78f, 1.45f, z + hw * (sideways ? 0.20f : 0.18f), 0.3f);
            m.Dark.AddBox(x + hlen * 0.78f, 1.10f, z - hw * (sideways ? 0.36f : 0.32f), x + hlen * 0.87f, 1.45f, z + hw * (sideways ? 0.20f : 0.18f), 0.3f);
            // Tire under each corner.
            if (sideways)
            {
                // Sideways cars get tires on the ±X faces near both Z ends. The other orientation
                // puts them on the ±Z faces near both X ends.
                m.Dark.AddBox(x - hlen - 0.02f, 0f, z - hw + 0.35f, x - hlen + 0.14f, 0.48f, z - hw + 0.95f, 0.3f);
                m.Dark.AddBox(x + hlen - 0.14f, 0f, z - hw + 0.35f, x + hlen + 0.02f, 0.48f, z - hw + 0.95f, 0.3f);
                m.Dark.AddBox(x - hlen - 0.02f, 0f, z + hw - 0.95f, x - hlen + 0.14f, 0.48f, z + hw - 0.35f, 0.3f);
                m.Dark.AddBox(x + hlen - 0.14f, 0f, z + hw - 0.95f, x + hlen + 0.02f, 0.48f, z + hw - 0.35f, 0.3f);
                return;
            }
            m.Dark.AddBox(x - hlen + 0.35f, 0f, z - hw - 0.02f, x - hlen + 0.95f, 0.48f, z - hw + 0.14f, 0.3f);
            m.Dark.AddBox(x + hlen - 0.95f, 0f, z - hw - 0.02f, x + hlen - 0.35f, 0.48f, z - hw + 0.14f, 0.3f);
            m.Dark.AddBox(x - hlen + 0.35f, 0f, z + hw - 0.14f, x - hlen + 0.95f, 0.48f, z + hw + 0.02f, 0.3f);
            m.Dark.AddBox(x + hlen - 0.95f, 0f, z + hw - 0.14f, x + hlen - 0.35f, 0.48f, z + hw + 0.02f, 0.3f);
        }

        private void BuildFireLights(CampView view, List<Vector3> flames)
        {
            // At most two fire lights per camp, taken from the first entries in flames. The rest
            // still glow through the fire material but cast no light.
            for (int i = 0; i < flames.Count && i < 2; i++)
            {
                var go = new GameObject("FireLight");
                go.transform.SetParent(view.Root.transform, false);
                // Raised 0.35 above the recorded flame point. Example: a campfire at 1.05 gives a
                // light at 1.4.
                go.transform.localPosition = flames[i] + new Vector3(0f, 0.35f, 0f);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.55f, 0.22f);
                light.range = 9f;
                light.intensity = 1.5f;
                light.shadows = LightShadows.None;
                // No shadows and Auto render mode; Update later replaces the intensity with a
                // flicker.
                light.renderMode = LightRenderMode.Auto;
                view.FireLights.Add(light);
            }
        }

        private void BuildLanternLights(CampView view, List<Vector3> lanterns)
        {
            // At most one lantern light per camp, kept in FireLights, so Update flickers it like
            // the fires.
            for (int i = 0; i < lanterns.Count && i < 1; i++)
            {
                var go = new GameObject("LanternLight");
                go.transform.SetParent(view.Root.transform, false);
                go.transform.localPosition = lanterns[i];
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.72f, 0.42f);
                light.range = 7f;
                light.intensity = 1.35f;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.Auto;
                view.FireLights.Add(light);
            }
        }

        private void BuildFlag(CampView view)
        {
            var record = view.Record;
            // The flag object sits at the root origin (the camp center) and holds the pole and
            // banner. Apply toggles it as a whole.
            view.AlertFlag = new GameObject("AlertFlag");
            view.AlertFlag.transform.SetParent(view.Root.transform, false);
            view.AlertFlag.transform.localPosition = new Vector3(0f, 0f, 0f);

            var pole = new MeshBuilder();
            // Pole 0.12 square and 4.2 tall, drawn without shadows.
            pole.AddBox(-0.06f, 0f, -0.06f, 0.06f, 4.2f, 0.06f, 1.0f);

            var flag = new MeshBuilder();
            // Banner 0.86 wide, 0.8 tall and 0.04 thick, hanging from 3.1 to 3.9 on the +X side of
            // the pole.
            flag.AddBox(0.06f, 3.1f, -0.02f, 0.92f, 3.9f, 0.02f, 0.6f);

            AddRenderer(view.AlertFlag, "Pole", pole, ProceduralMaterials.Get(SurfaceKind.Metal), shadows: false);
            var flagGo = new GameObject("Banner");
            flagGo.transform.SetParent(view.AlertFlag.transform, false);
            flagGo.AddComponent<MeshFilter>().sharedMesh = flag.ToMesh("CampBanner");
            var renderer = flagGo.AddComponent<MeshRenderer>();
            // Each banner gets its own material, so Apply and Update can recolor one camp's flag
            // without affecting the others.
            view.FlagMaterial = new Material(FlagShader()) { name = "CampBanner" };
            SetColor(view.FlagMaterial, record.factionId == (byte)FactionId.Order
                ? new Color(0.42f, 0.55f, 0.68f)
                : new Color(0.6f, 0.28f, 0.18f));
            renderer.sharedMaterial = view.FlagMaterial;
            // Starts hidden, and stays hidden until Apply receives a nonzero AlertLevel.
            view.AlertFlag.SetActive(false);
        }

        private void BuildLabel(CampView view)
        {
            var go = new GameObject("CampLabel");
            go.transform.SetParent(view.Root.transform, false);
            // Label 4.6 above the camp center, just over the pole top.
            go.transform.localPosition = new Vector3(0f, 4.6f, 0f);
            var text = go.AddComponent<TextMesh>();
            text.font = UiFactory.Font;
            text.fontSize = 56;
            // A fontSize of 56 with characterSize 0.12 renders large glyphs scaled down, for
            // sharper text at world scale.
            text.characterSize = 0.12f;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.color = view.Record.factionId == (byte)FactionId.Order
                ? new Color(0.68f, 0.82f, 0.96f)
                : new Color(0.96f, 0.72f, 0.50f);
            // A fixed two-line caption picked only by faction: one text for Order camps, another
            // for every other faction.
            text.text = view.Record.factionId == (byte)FactionId.Order
                ? "ЛАГЕРЬ ОРДЕНА\nСТАРЫЕ ДОКИ"
                : "ЛОГОВО БАНДИТОВ\nЗА КПП «ШЛАГБАУМЫ»";
            view.Label = text;
        }

        private void Update()
        {
            // If there is no main camera, every camp stays visible and the camera-dependent steps
            // are skipped.
            var cam = Camera.main;
            foreach (var view in views.Values)
            {
                // Views whose root was destroyed are skipped.
                if (view.Root == null) continue;
                // Visibility is checked in X/Z against the camp's square, not against the camera
                // view.
                bool visible = cam == null || CampVisible(cam.transform.position, view.Record, view.Root.transform.position);
                // SetActive is called only when the state changes, and it hides every child of the
                // camp, lights included.
                if (view.Root.activeSelf != visible) view.Root.SetActive(visible);
                // Hidden camps skip all animation below.
                if (!visible) continue;

                if (cam != null && view.Label != null)
                {
                    // Copying the camera rotation turns the label to face the camera each frame.
                    view.Label.transform.rotation = cam.transform.rotation;
                }
                if (view.AlertFlag != null && view.AlertFlag.activeSelf)
                {
                    // Ranges from 0.1 to 1.0, with a period of about 1.05 seconds (2π / 6).
                    float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 6f);
                    if (view.FlagMaterial != null)
                    {
                        // While the flag is shown this overwrites the banner color every frame,
                        // blending dark red toward orange.
                        SetColor(view.FlagMaterial, Color.Lerp(
                            new Color(0.6f, 0.1f, 0.08f),
                            new Color(1f, 0.55f, 0.2f),
                            pulse));
                    }
                }
                if (view.FireMaterial != null)
                {
                    // Bonfire and fuel-fire flicker by means of emission intensity.
                    float stir = 1.45f + Mathf.PerlinNoise(Time.time * 1.6f, view.FireSeed) * 0.75f;
                    // Emission scales between about 1.45 and 2.2 times the base orange, sampled
                    // along time with FireSeed as the second coordinate.
                    SetEmission(view.FireMaterial, new Color(1f, 0.42f, 0.08f) * stir);
                }
                for (int i = 0; i < view.FireLights.Count; i++)
                {
                    var light = view.FireLights[i];
                    if (light == null) continue;
                    // Each light samples its own row, offset by 4.7 times its index, so lights in
                    // one camp do not pulse together. Intensity ends up about 1.15 to 1.8.
                    float flicker = Mathf.PerlinNoise(Time.time * 1.9f, view.FireSeed + i * 4.7f);
                    light.intensity = 1.15f + flicker * 0.65f;
                }
            }
        }

        // A camp is visible while the observer is within the chunk culling radius
        // of the camp's square footprint.
        private static bool CampVisible(Vector3 observer, CampRecord record, Vector3 root)
        {
            // The half-extent comes from CampGen for the record, or CampHalf if the record is
            // null.
            float half = record != null ? CampGen.HalfExtentOf(record) : CampHalf;
            // Clamping the observer into the square gives its nearest point, so an observer inside
            // the square is at distance 0.
            float cx = Mathf.Clamp(observer.x, root.x - half, root.x + half);
            float cz = Mathf.Clamp(observer.z, root.z - half, root.z + half);
            float dx = observer.x - cx, dz = observer.z - cz;
            float r = ChunkRenderer.CullingRadius;
            // Example: half 40, root at the origin and observer at (100, 10). The nearest point is
            // (40, 10), 60 away, so the camp is visible only if the culling radius is at least 60.
            return dx * dx + dz * dz <= r * r;
        }

        private static Material FactionCloth(byte factionId)
        {
            // The base is created once and shared for the whole run, across Rebuild calls.
            if (propertyBlockMaterial == null)
            {
                propertyBlockMaterial = new Material(FlagShader()) { name = "CampCloth" };
            }
            // Copying the base gives each camp its own cloth material, so the faction tint does
            // not leak into other camps.
            var material = new Material(propertyBlockMaterial)
            {
                name = factionId == (byte)FactionId.Order ? "OrderCloth" : "BanditCloth"
            };
            SetColor(material, factionId == (byte)FactionId.Order ? new Color(0.27f, 0.34f, 0.43f) : new Color(0.42f, 0.24f, 0.17f));
            // Smoothness is guarded because the fallback shaders from FlagShader may not have that
            // property.
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.08f);
            }
            return material;
        }

        private static Material CanvasMaterial(byte factionId)
        {
            // The canvas tint depends on faction: grey for Order, tan for others.
            var material = new Material(FlagShader()) { name = "CampCanvas" };
            SetColor(material, factionId == (byte)FactionId.Order
                ? new Color(0.32f, 0.36f, 0.38f)
                : new Color(0.44f, 0.36f, 0.24f));
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.04f);
            }
            return material;
        }

        private static Material RustMaterial()
        {
            // Copies the shared metal material rather than changing it, so plain Metalwork keeps
            // its own look.
            var material = new Material(ProceduralMaterials.Get(SurfaceKind.Metal)) { name = "CampRust" };
            SetColor(material, new Color(0.74f, 0.48f, 0.32f));
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.18f);
            }
            return material;
        }

        private static Material DarkMaterial()
        {
            var material = new Material(FlagShader()) { name = "CampDark" };
            SetColor(material, new Color(0.07f, 0.075f, 0.085f));
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.2f);
            return material;
        }

        private static Material MedicWhiteMaterial()
        {
            var material = new Material(FlagShader()) { name = "MedicCanvasWhite" };
            SetColor(material, new Color(0.94f, 0.94f, 0.90f));
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.03f);
            return material;
        }

        private static Material MedicRedMaterial()
        {
            var material = new Material(FlagShader()) { name = "MedicCrossRed" };
            SetColor(material, new Color(0.72f, 0.08f, 0.06f));
            // A faint red emission keeps the crosses readable in darkness.
            SetEmission(material, new Color(0.20f, 0.01f, 0.01f));
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.08f);
            return material;
        }

        private static Material FireMaterial()
        {
            var material = new Material(FlagShader()) { name = "CampFire" };
            SetColor(material, new Color(1f, 0.55f, 0.18f));
            // The initial emission of 1.8 is replaced each frame by Update's flicker while the
            // camp is visible.
            SetEmission(material, new Color(1f, 0.42f, 0.08f) * 1.8f);
            return material;
        }

        private static Shader FlagShader()
        {
            // Tries shaders in order: URP Lit, built-in Standard, Unlit/Color, then the internal
            // error shader. The first one Shader.Find returns is used.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Hidden/InternalErrorShader");
            return shader;
        }

        private static void SetColor(Material material, Color color)
        {
            if (material == null) return;
            // Writes both _BaseColor (URP Lit) and _Color (Standard and Unlit), so one call works
            // with whichever shader FlagShader found. A null material does nothing.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }

        private static void SetEmission(Material material, Color color)
        {
            if (material == null || !material.HasProperty("_EmissionColor")) return;
            // The Standard shader ignores _EmissionColor unless the _EMISSION keyword is on.
            // Materials without the property are left unchanged.
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color);
        }

        private static void AddRenderer(GameObject parent, string name, MeshBuilder builder, Material material, bool shadows)
        {
            // A null or empty builder creates no object, so unused material groups leave no empty
            // children under the camp.
            if (builder == null || builder.VertexCount == 0) return;
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            // The builder's geometry becomes a new mesh named after the child; the material is
            // shared, not copied.
            go.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh(name);
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // One flag sets both casting and receiving shadows.
            renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = shadows;
            // Light and reflection probes are turned off for all camp geometry.
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }
    }
}
