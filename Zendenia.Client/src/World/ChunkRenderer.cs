/*
 * Builds and removes Unity meshes for a square of 32 m chunks centred on the local networked
 * player, and exposes static draw and culling radii derived from that square. Each frame Update
 * finds the player's chunk. On the first tick, or after a jump larger than Radius, it builds every
 * missing chunk at once; otherwise it builds only the nearest missing one. Every 0.25 s it
 * destroys views more than Radius + 1 chunks away. Create turns a CityGenerator layout into one
 * MeshBuilder per material and hands each non-empty builder to AddRenderer, which records the mesh
 * in the chunk's ChunkView so DestroyChunk and OnDestroy can free it. When no server runs in this
 * process, it also adds and removes chunk collision in GameWorld.Collision and rebuilds that
 * collision when dirty.
 */
using System.Collections.Generic;
using Zendenia.Core.Math;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zendenia.Client.World
{
    /// <summary>
    /// Строит видимый мир вокруг локального игрока. Логика мира (высоты, коллизии) живёт в Core
    /// и одинакова на сервере и клиенте — здесь только отображение.
    /// </summary>
    public sealed class ChunkRenderer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last renderer to wake wins. OnDestroy clears it only while it still
        /// points at the object being destroyed.
        /// </summary>
        public static ChunkRenderer Instance { get; private set; }
        /// <summary>
        /// With the default of 2, the built area is 5 × 5 = 25 chunks around the player's chunk.
        /// </summary>
        public const int DefaultRadius = 2;
        /// <summary>
        /// Metres taken off ViewDistance, so that draw tests stop short of the edge of the built
        /// chunks.
        /// </summary>
        private const float SafetyMargin = 6f;
        /// <summary>
        /// Насколько радиус кулинга меньше радиуса отрисовки.
        /// </summary>
        public const float CullingMargin = 2f;

        /// <summary> Дистанция до самого дальнего построенного чанка по Чебышёву. </summary>
        public int Radius = DefaultRadius;

        /// <summary>
        /// Дистанция полной видимости (м): насколько далеко построены чанки.
        /// </summary>
        public float ViewDistance => Mathf.Max(1, Radius) * 32;

        /// <summary>
        /// Радиус, в котором чанк ещё можно отрисовать: с запасом SafetyMargin внутри построенной области.
        /// </summary>
        public float SafeViewDistance => Mathf.Max(32f, ViewDistance - SafetyMargin);

        /// <summary>
        /// Радиус отрисовки; без экземпляра — значение для радиуса по умолчанию.
        /// </summary>
        public static float DrawRadius =>
            Instance != null ? Instance.SafeViewDistance : DefaultRadius * 32f - SafetyMargin;

        /// <summary>Алиас для горизонтального радиуса отрисовки.</summary>
        public static float DrawDistance => DrawRadius;

        /// <summary>Радиус, при котором объект ещё учитывается при рендере.</summary>
        public static float CullingRadius => Mathf.Max(1f, DrawRadius - CullingMargin);

        /// <summary>
        /// Единый тест: нужно ли собирать и показывать объект.
        /// </summary>
        public static bool IsWithinDrawDistance(Vector3 observer, Vector3 point)
        {
            // With no instance and the default radius: DrawRadius = 2 * 32 - 6 = 58 and cull = 56.
            // The test uses full 3D distance, height included, and compares squared lengths so no
            // square root is taken.
            var cull = CullingRadius;
            return (point - observer).sqrMagnitude <= cull * cull;
        }

        /// <summary>
        /// Keyed by WorldCollision.Key(chunkX, chunkZ). The eviction sweep in Update decodes the
        /// key as x in the high 32 bits and z in the low 32 bits, so it depends on that packing.
        /// </summary>
        private readonly Dictionary<long, ChunkView> views = new(64);
        /// <summary>
        /// Keys to evict are gathered here first, because DestroyChunk removes entries from views
        /// and the dictionary cannot change while it is being enumerated. The list is reused
        /// between sweeps.
        /// </summary>
        private readonly List<long> stale = new(16);
        /// <summary>
        /// Scratch list shared by Create and AddRubble. Each user clears it before
        /// PropCatalog.AddCollision fills it.
        /// </summary>
        private readonly List<Aabb> propBoxes = new(8);
        /// <summary>
        /// The sentinel is never used in arithmetic on the first tick: initialLoadDone is still
        /// false, and the || short-circuits before the distance test.
        /// </summary>
        private int lastCenterX = int.MinValue;
        private int lastCenterZ = int.MinValue;
        /// <summary>
        /// Seconds accumulated toward the next 0.25 s eviction sweep.
        /// </summary>
        private float timer;
        /// <summary>
        /// False until the first full build. It forces Update through the build-everything branch
        /// once.
        /// </summary>
        private bool initialLoadDone;
        /// <summary>
        /// Owned by this component and destroyed in OnDestroy together with fallbackMesh.
        /// </summary>
        private GameObject fallbackGround;
        private Mesh fallbackMesh;

        private void Awake()
        {
            Instance = this;
            // Built in Awake so the ground plane exists before the first Update can place any
            // chunk.
            CreateFallbackGround();
        }

        private void Update()
        {
            // Until the local player spawns, nothing is built or evicted, and client collision is
            // not rebuilt.
            if (NetworkClient.localPlayer == null)
            {
                return;
            }

            var pos = NetworkClient.localPlayer.transform.position;
            // FloorToInt keeps negative positions in the right chunk: x = 31.9 gives 0, x = 32
            // gives 1, and x = -0.5 gives -1. A plain cast would put -0.5 into chunk 0.
            var centerX = Mathf.FloorToInt(pos.x / 32f);
            var centerZ = Mathf.FloorToInt(pos.z / 32f);

            // На первом тике и при большом скачке рисуем всё сразу, без пошагового догона по дистанции.
            if (!initialLoadDone || Mathf.Abs(centerX - lastCenterX) > Radius || Mathf.Abs(centerZ - lastCenterZ) > Radius)
            {
                // Covers the full (2R+1)² square. With Radius 2, moving from chunk 0 to chunk 3 (3
                // > 2) takes this branch, while moving to chunk 2 falls to the one-per-frame path.
                // Chunks already in views are kept.
                for (var dx = -Radius; dx <= Radius; dx++)
                {
                    for (var dz = -Radius; dz <= Radius; dz++)
                    {
                        var key = WorldCollision.Key(centerX + dx, centerZ + dz);
                        if (!views.ContainsKey(key))
                        {
                            Create(centerX + dx, centerZ + dz, key);
                        }
                    }
                }

                // From here on, only jumps larger than Radius trigger a full build.
                initialLoadDone = true;
            }
            else
            {
                // In steady state at most one chunk is created per frame, which spreads the cost
                // of Create over several frames.
                CreateNearestMissing(centerX, centerZ);
            }

            // Stored after building, so the next frame measures its jump from this frame's chunk.
            lastCenterX = centerX;
            lastCenterZ = centerZ;

            // Задник следует за центральным чанком игрока.
            if (fallbackGround != null)
            {
                // Centres the 640 m plane on the middle of the player's chunk. For centerX = 3
                // that is x = 3 * 32 + 16 = 112.
                fallbackGround.transform.position =
                    new Vector3(centerX * 32 + 16f, 0f, centerZ * 32 + 16f);
            }

            // The sweep runs on elapsed time, not every frame. Resetting to zero drops any time
            // beyond 0.25 s.
            timer += Time.deltaTime;
            if (timer >= 0.25f)
            {
                timer = 0f;
                stale.Clear();
                foreach (var pair in views)
                {
                    // The high half gives x. Truncating the low half to int restores negative z:
                    // for z = -1, the low bits 0xffffffff cast back to -1.
                    var cx = (int)(pair.Key >> 32);
                    var cz = (int)(pair.Key & 0xffffffffL);
                    // Chunks are built out to Radius but removed only beyond Radius + 1. A player
                    // stepping back and forth over a chunk border therefore does not rebuild the
                    // same ring again and again.
                    if (Mathf.Abs(cx - centerX) > Radius + 1 || Mathf.Abs(cz - centerZ) > Radius + 1)
                    {
                        stale.Add(pair.Key);
                    }
                }

                // Runs after the enumeration above has finished, because DestroyChunk removes
                // entries from views.
                foreach (var key in stale)
                {
                    DestroyChunk(key);
                }
            }

            // When NetworkServer.active is true (a host), this component leaves
            // GameWorld.Collision alone here, in Create and in DestroyChunk.
            if (!NetworkServer.active)
            {
                GameWorld.Collision.RebuildIfDirty();
            }
        }

        /// <summary>
        /// Постоянная плоскость-задник 640 м: игрок не остаётся в пустоте, пока чанки вокруг не построены.
        /// Без теней и проб освещения.
        /// </summary>
        private void CreateFallbackGround()
        {
            // Parented under the renderer so it is moved along with it. worldPositionStays false
            // keeps its local placement.
            fallbackGround = new GameObject("FallbackGround");
            fallbackGround.transform.SetParent(transform, false);

            var builder = new MeshBuilder();
            // A 640 m square from -320 to 320 around the object origin, at y = -0.25. That is
            // below the chunk ground at y = 0, so built chunks cover it wherever they exist.
            builder.AddQuadXZ(-320f, -320f, 320f, 320f, -0.25f, 0.12f);
            fallbackMesh = builder.ToMesh("FallbackGroundMesh");

            var go = fallbackGround;
            go.AddComponent<MeshFilter>().sharedMesh = fallbackMesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = ProceduralMaterials.Get(SurfaceKind.Dirt);
            // Same renderer settings as AddRenderer uses for shadowless layers.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Шаг досборки одним чанком за тик: строит ближайший к игроку ещё не построенный чанк в радиусе.
        /// </summary>
        private void CreateNearestMissing(int centerX, int centerZ)
        {
            var bestX = 0;
            var bestZ = 0;
            // Starts at int.MaxValue so the first missing cell always replaces it. found separates
            // "nothing missing" from a best cell at offset (0, 0).
            var bestDist = int.MaxValue;
            var found = false;
            for (var dx = -Radius; dx <= Radius; dx++)
            {
                for (var dz = -Radius; dz <= Radius; dz++)
                {
                    var key = WorldCollision.Key(centerX + dx, centerZ + dz);
                    if (views.ContainsKey(key))
                    {
                        continue;
                    }
                    // Squared Euclidean offset gives a roughly circular fill order: (1, 1) with d
                    // = 2 comes before (2, 0) with d = 4. Because the comparison is strict, ties
                    // go to the first cell in loop order. For example, (-1, 0) wins over (0, -1),
                    // both at d = 1, because dx = -1 is visited first.
                    var d = dx * dx + dz * dz;
                    if (d >= bestDist)
                    {
                        continue;
                    }
                    bestDist = d;
                    bestX = centerX + dx;
                    bestZ = centerZ + dz;
                    found = true;
                }
            }
            // Every chunk in the square already has a view, so nothing is built this frame.
            if (!found)
            {
                return;
            }
            Create(bestX, bestZ, WorldCollision.Key(bestX, bestZ));
        }


        private void Create(int chunkX, int chunkZ, long key)
        {
            // This layout drives everything below: road and ground codes per cell, buildings,
            // props, trees and collision boxes.
            var layout = CityGenerator.GenerateChunk(GameWorld.Seed, chunkX, chunkZ);
            var view = new ChunkView();
            // The root holds every child renderer of the chunk. DestroyChunk destroys it as a
            // single object.
            view.Root = new GameObject($"Chunk_{chunkX}_{chunkZ}");
            view.Root.transform.SetParent(transform, false);

            // World-space bounds of the chunk. For chunkX = -1: minX = -32 and maxX = 0.
            var minX = chunkX * 32f;
            var minZ = chunkZ * 32f;
            var maxX = minX + 32f;
            var maxZ = minZ + 32f;

            // ── поверхность чанка ──
            var ground = new MeshBuilder();
            // Base grass at y = 0. Every layer below sits a small, distinct height above it:
            // patches 0.01, port 0.012, water 0.02, dirt road 0.025, trunk road and courtyard
            // 0.03, puddles 0.05, sidewalks 0.12.
            ground.AddQuadXZ(minX, minZ, maxX, maxZ, 0f, 0.2f);
            AddRenderer(view, "Ground", ground, ProceduralMaterials.Get(SurfaceKind.Grass), true);

            // Одна сетка категорий для дорожек, площадок и улиц.
            const int cell = 32;
            // One cell per metre, 32 × 32 = 1024 entries, indexed gz * 32 + gx. The same indexing
            // is used by layout.RoadCells and GroundCells.
            var anyRoad = new bool[cell * cell];
            var trunk = new bool[cell * cell];
            var building = new bool[cell * cell];
            MarkCells(layout, minX, minZ, cell, anyRoad, trunk, building);
            // Marks every cell within 3 cells (Chebyshev distance) of a road or building cell.
            // Only cells in this mask can become sidewalk or courtyard.
            var urban = BuildUrbanMask(anyRoad, building, cell, 3);

            var patches = new MeshBuilder();
            var water = new MeshBuilder();
            var port = new MeshBuilder();
            var roads = new MeshBuilder();
            var roadsTrunk = new MeshBuilder();
            var courtyard = new MeshBuilder();
            var sidewalks = new MeshBuilder();
            var curbs = new MeshBuilder();
            var puddles = new MeshBuilder();

            for (var gz = 0; gz < cell; gz++)
            {
                for (var gx = 0; gx < cell; gx++)
                {
                    // The order of these checks decides which surface a cell gets, and each branch
                    // ends with continue. A cell therefore gets at most one overlay: dirt road,
                    // then trunk road, water, port, urban fill, and finally dirt patches.
                    var i = gz * cell + gx;
                    var x0 = minX + gx;
                    var z0 = minZ + gz;
                    var code = layout.RoadCells[i];
                    if (code == 1)
                    {
                        roads.AddQuadXZ(x0, z0, x0 + 1f, z0 + 1f, 0.025f, 0.3f);
                        continue;
                    }

                    if (code == 2)
                    {
                        roadsTrunk.AddQuadXZ(x0, z0, x0 + 1f, z0 + 1f, 0.03f, 0.3f);
                        // Puddles are chosen by integer world coordinates, so a cell's result
                        // depends only on the seed and its position. The inset of 0.06 on each
                        // side gives a 0.88 m square.
                        if (CellPuddle(GameWorld.Seed, (int)x0, (int)z0))
                        {
                            puddles.AddQuadXZ(x0 + 0.06f, z0 + 0.06f, x0 + 0.94f, z0 + 0.94f, 0.05f, 0.3f);
                        }
                        continue;
                    }

                    var g = layout.GroundCells[i];
                    if (g == 6)
                    {
                        water.AddQuadXZ(x0, z0, x0 + 1f, z0 + 1f, 0.02f, 0.4f);
                        continue;
                    }

                    if (g == 7)
                    {
                        port.AddQuadXZ(x0, z0, x0 + 1f, z0 + 1f, 0.012f, 0.25f);
                        continue;
                    }

                    // Cells inside a building footprint skip this branch and keep only the base
                    // grass under the walls.
                    if (building[i] == false && urban[i])
                    {
                        // A cell next to a trunk road or a building becomes a raised sidewalk;
                        // other urban cells become courtyard. Neighbours across the chunk border
                        // are not seen, so edge cells fall back to courtyard unless an in-chunk
                        // neighbour qualifies.
                        if (HasTrunkOrBuildingNeighbor(trunk, building, cell, gx, gz))
                        {
                            sidewalks.AddQuadXZ(x0, z0, x0 + 1f, z0 + 1f, 0.12f, 0.25f);
                        }
                        else
                        {
                            courtyard.AddQuadXZ(x0, z0, x0 + 1f, z0 + 1f, 0.03f, 0.25f);
                            if (CellPuddle(GameWorld.Seed, (int)x0, (int)z0))
                            {
                                puddles.AddQuadXZ(x0 + 0.06f, z0 + 0.06f, x0 + 0.94f, z0 + 0.94f, 0.05f, 0.3f);
                            }
                        }

                        continue;
                    }

                    // Ground codes 2 and 3 get a dirt patch. Any other code shows only the base
                    // grass.
                    if (g == 2 || g == 3)
                    {
                        patches.AddQuadXZ(x0, z0, x0 + 1f, z0 + 1f, 0.01f, 0.3f);
                    }
                }
            }

            // Runs after the cell loop, using the same masks that decided sidewalks and
            // courtyards.
            AddCurbs(trunk, urban, anyRoad, building, cell, minX, minZ, curbs);

            // Each non-empty builder becomes one child object with one mesh and material. Empty
            // builders are skipped, so no empty meshes are created. Puddles and water neither cast
            // nor receive shadows.
            if (patches.VertexCount > 0) AddRenderer(view, "GroundPatches", patches, ProceduralMaterials.Get(SurfaceKind.Dirt), true);
            if (courtyard.VertexCount > 0) AddRenderer(view, "Courtyard", courtyard, ProceduralMaterials.Get(SurfaceKind.WetAsphalt), true);
            if (sidewalks.VertexCount > 0) AddRenderer(view, "Sidewalks", sidewalks, ProceduralMaterials.Get(SurfaceKind.Sidewalk), true);
            if (curbs.VertexCount > 0) AddRenderer(view, "Curbs", curbs, ProceduralMaterials.Get(SurfaceKind.Curb), true);
            if (puddles.VertexCount > 0) AddRenderer(view, "Puddles", puddles, ProceduralMaterials.Get(SurfaceKind.Puddle), false);
            if (port.VertexCount > 0) AddRenderer(view, "PortPavement", port, ProceduralMaterials.Get(SurfaceKind.Concrete), true);
            if (water.VertexCount > 0) AddRenderer(view, "Water", water, ProceduralMaterials.Get(SurfaceKind.Water), false);
            if (roads.VertexCount > 0) AddRenderer(view, "RoadsDirt", roads, ProceduralMaterials.Get(SurfaceKind.Dirt), true);
            if (roadsTrunk.VertexCount > 0) AddRenderer(view, "RoadsTrunk", roadsTrunk, ProceduralMaterials.Get(SurfaceKind.WetAsphalt), true);

            // ── здания: стены по фасадам ──
            var walls = new Dictionary<SurfaceKind, MeshBuilder>();
            // Buildings whose facade kind is new get a wall builder added lazily by AddBuilding.
            // The shared builders below collect detail from all buildings in the chunk.
            var trim = new MeshBuilder();
            var roofs = new MeshBuilder();
            var roofMetal = new MeshBuilder();
            var windowsDark = new MeshBuilder();
            var windowsGlow = new MeshBuilder();
            // Meshes come from OwnedBuildings, while MarkCells marks footprints from
            // layout.Buildings.
            foreach (var record in layout.OwnedBuildings)
            {
                AddBuilding(record, walls, trim, roofs, roofMetal, windowsDark, windowsGlow);
            }

            // One renderer per facade SurfaceKind actually used in this chunk, named after the
            // kind.
            foreach (var pair in walls)
            {
                if (pair.Value.VertexCount > 0)
                {
                    AddRenderer(view, "Buildings_" + pair.Key.ToString(), pair.Value, ProceduralMaterials.Get(pair.Key), true);
                }
            }

            if (trim.VertexCount > 0) AddRenderer(view, "FacadeTrim", trim, ProceduralMaterials.Get(SurfaceKind.ConcreteStain), true);
            if (roofs.VertexCount > 0) AddRenderer(view, "Roofs", roofs, ProceduralMaterials.Get(SurfaceKind.RoofTile), true);
            if (roofMetal.VertexCount > 0) AddRenderer(view, "RoofMetal", roofMetal, ProceduralMaterials.Get(SurfaceKind.RustyMetal), true);
            if (windowsDark.VertexCount > 0) AddRenderer(view, "WindowsDark", windowsDark, ProceduralMaterials.Get(SurfaceKind.WindowDark), true);

            // ── props ──
            var propWood = new MeshBuilder();
            var propMetal = new MeshBuilder();
            var propConcrete = new MeshBuilder();
            var propRust = new MeshBuilder();
            var propBrick = new MeshBuilder();
            var wires = new MeshBuilder();
            var cones = new MeshBuilder();
            // Lamp post tops are collected here so AddStreetWires can string wires between them
            // once all props have been visited.
            var streetLamps = new List<Vector3>(8);
            foreach (var prop in layout.Props)
            {
                // Lamp posts, barrels, fences, railings and rubble have their own builders. Every
                // other kind is drawn from its collision boxes, so what is shown matches what is
                // collided with.
                if (prop.Kind == PropKind.LampPost)
                {
                    AddLampPost(prop, propMetal, windowsGlow, cones, streetLamps);
                }
                else if (prop.Kind == PropKind.Barrel)
                {
                    AddBarrel(prop, propRust);
                }
                else if (prop.Kind == PropKind.FenceSegment || prop.Kind == PropKind.Railing)
                {
                    AddFence(prop, propMetal);
                }
                else if (prop.Kind == PropKind.RuinedWall || prop.Kind == PropKind.BrickPile || prop.Kind == PropKind.Barrier)
                {
                    AddRubble(prop, propBoxes, propWood, propMetal, propConcrete, propRust, propBrick);
                }
                else
                {
                    // Fills propBoxes from the catalog. A kind with no boxes gets a placeholder
                    // shape from AddVisualOnlyProp instead.
                    var builder = PropMaterial(prop.Kind, propWood, propMetal, propConcrete);
                    propBoxes.Clear();
                    PropCatalog.AddCollision(prop, propBoxes);
                    if (propBoxes.Count == 0)
                    {
                        AddVisualOnlyProp(builder, prop);
                        continue;
                    }

                    foreach (var box in propBoxes)
                    {
                        builder.AddBox(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z, 0.33f);
                    }
                }
            }

            // Runs after the prop loop, so every lamp in the chunk is known before wires are
            // chosen.
            AddStreetWires(streetLamps, wires);

            if (propWood.VertexCount > 0) AddRenderer(view, "PropsWood", propWood, ProceduralMaterials.Get(SurfaceKind.Wood), true);
            if (propMetal.VertexCount > 0) AddRenderer(view, "PropsMetal", propMetal, ProceduralMaterials.Get(SurfaceKind.Metal), true);
            if (propConcrete.VertexCount > 0) AddRenderer(view, "PropsConcrete", propConcrete, ProceduralMaterials.Get(SurfaceKind.Concrete), true);
            if (propRust.VertexCount > 0) AddRenderer(view, "PropsRust", propRust, ProceduralMaterials.Get(SurfaceKind.RustyMetal), true);
            if (propBrick.VertexCount > 0) AddRenderer(view, "PropsBrick", propBrick, ProceduralMaterials.Get(SurfaceKind.Brick), true);
            if (wires.VertexCount > 0) AddRenderer(view, "Wires", wires, ProceduralMaterials.Get(SurfaceKind.RustyMetal), true);
            // Lamp bulbs share the window glow, so its mesh is built once the props have added them.
            if (windowsGlow.VertexCount > 0) AddRenderer(view, "WindowsGlow", windowsGlow, ProceduralMaterials.Get(SurfaceKind.WindowGlow), true);
            // Light cones use a separate material from GetLightCone and no shadows.
            if (cones.VertexCount > 0) AddRenderer(view, "LampCones", cones, ProceduralMaterials.GetLightCone(), false);

            // ── деревья ──
            var trunks = new MeshBuilder();
            var canopies = new MeshBuilder();
            foreach (var tree in layout.Trees)
            {
                // Species 1 becomes a tiered spruce. All other species get a prism trunk with one
                // canopy.
                if (tree.Species == 1)
                {
                    AddSpruce(trunks, canopies, tree);
                    continue;
                }

                var r = tree.TrunkRadius;
                var x = tree.Position.X;
                var z = tree.Position.Z;
                var baseP = new Vector3(x, 0f, z);
                // The trunk runs to 0.80 of TrunkHeight while the canopy starts at 0.72, so the
                // trunk top ends inside the foliage. For TrunkHeight 5, the canopy base is at 3.6
                // and the trunk top at 4.0. The canopy height is 1.5 × CanopyRadius.
                var canopyBase = baseP + Vector3.up * (tree.TrunkHeight * 0.72f);
                var canopyTop = baseP + Vector3.up * (tree.TrunkHeight * 0.80f);
                trunks.AddPrism(baseP, canopyTop, r, 0.35f);
                canopies.AddCanopy(canopyBase, tree.CanopyRadius, tree.CanopyRadius * 1.5f, 0.18f);
            }

            if (trunks.VertexCount > 0) AddRenderer(view, "Trees", trunks, ProceduralMaterials.Get(SurfaceKind.Wood), true);
            if (canopies.VertexCount > 0) AddRenderer(view, "Canopies", canopies, ProceduralMaterials.Get(SurfaceKind.Foliage), false);

            // The view is registered only after all its renderers exist. From this point
            // ContainsKey in Update and CreateNearestMissing treats the chunk as built.
            views[key] = view;
            if (!NetworkServer.active)
            {
                // Client-side collision for this chunk comes from the same layout. DestroyChunk
                // removes it under the same condition.
                GameWorld.Collision.SetChunk(key, layout.CollisionBoxes);
            }
        }

        private static SurfaceKind FacadeKind(BuildingRecord building)
        {
            // tone is 0 or 1, taken from the high 32 bits of the mixed Id, and picks one of two
            // variants for each material. Codes 1, 2 and 3 map to concrete, metal and wood; any
            // other code gives brick or plaster, with darker brick in Center quarters. Wood has a
            // single variant.
            var tone = (Pcg32.Mix64((ulong)building.Id) >> 32) % 2u;
            switch (building.Material)
            {
                case 1:
                    return tone != 0 ? SurfaceKind.ConcreteStain : SurfaceKind.Concrete;
                case 2:
                    return tone != 0 ? SurfaceKind.RustyMetal : SurfaceKind.Metal;
                case 3:
                    return SurfaceKind.Wood;
                default:
                    if (building.Quarter == QuarterType.Center)
                    {
                        return tone != 0 ? SurfaceKind.Brick : SurfaceKind.BrickDark;
                    }

                    return tone != 0 ? SurfaceKind.Plaster : SurfaceKind.Brick;
            }
        }

        private static void AddBuilding(
            BuildingRecord building,
            Dictionary<SurfaceKind, MeshBuilder> wallBuilders,
            MeshBuilder trim,
            MeshBuilder roofs,
            MeshBuilder roofMetal,
            MeshBuilder windowsDark,
            MeshBuilder windowsGlow)
        {
            // All buildings with the same facade kind share one wall builder, and so one renderer
            // per chunk.
            var kind = FacadeKind(building);
            if (wallBuilders.TryGetValue(kind, out var wallMesh) == false)
            {
                wallMesh = new MeshBuilder();
                wallBuilders[kind] = wallMesh;
            }
            foreach (var box in building.Boxes)
            {
                wallMesh.AddBox(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z, 0.33f);
            }

            // One generator per building, seeded from the world seed, footprint origin and Id. It
            // is passed by ref through the helpers below, so the order of calls fixes what each
            // helper draws; reordering them changes every later result.
            var rng = Pcg32.ForFeature(GameWorld.Seed, building.Footprint.X, building.Footprint.Z, (ulong)building.Id);
            // Ruined buildings get their boxes plus ruin detail only: no trim, roof, drainpipes,
            // windows or door canopy.
            if (building.IsRuined)
            {
                AddRuinDetail(building, ref rng, wallMesh, roofMetal);
                return;
            }

            var sections = building.Sections;
            // A building without sections is treated as one section covering its footprint.
            if (sections == null || sections.Length == 0)
            {
                sections = new[] { building.Footprint };
            }

            for (var k = 0; k < sections.Length; k++)
            {
                var rect = sections[k];
                // The first section is Floors × 3 m high; later sections are one 3 m storey. For
                // example, 4 floors gives 12 m. A main section with Floors 0 falls back to
                // RoofTop.
                var height = k == 0 ? building.Floors * 3f : 3f;
                if (height <= 0.01f)
                {
                    height = building.RoofTop;
                }

                AddPlinth(trim, rect);
                AddCornices(trim, rect, height);
                AddRoof(building, rect, height, ref rng, roofs, roofMetal, trim);
                // The main section gets pipes at all four corners; the others get pipes only at
                // the two corners on the rect.Z side.
                AddDrainpipes(roofMetal, rect, height, k == 0);
            }

            // Windows are drawn after all sections, so their glow choices use the generator state
            // left by the roofs.
            AddWindows(building, windowsDark, windowsGlow, ref rng);
            AddCanopy(building, trim, windowsGlow);
        }

        private static void AddPlinth(MeshBuilder trim, IntRect rect)
        {
            // A 0.5 m high base band that sticks out 0.12 m beyond the footprint on every side.
            trim.AddBox(rect.X - 0.12f, 0f, rect.Z - 0.12f, rect.MaxX + 0.12f, 0.5f, rect.MaxZ + 0.12f, 0.3f);
        }

        private static void AddCornices(MeshBuilder trim, IntRect rect, float height)
        {
            const float floorHeight = 3f;
            // Bands sit between floors only, never at ground or roof. Height 12 gives 4 floors and
            // bands at 3, 6 and 9. Height 3 gives none. Height 7.4 rounds to 2 floors and one band
            // at 3.
            var floors = Mathf.Max(1, Mathf.RoundToInt(height / floorHeight));
            for (var floor = 1; floor < floors; floor++)
            {
                var y = floor * floorHeight;
                trim.AddBox(rect.X - 0.14f, y - 0.06f, rect.Z - 0.14f, rect.MaxX + 0.14f, y + 0.06f, rect.MaxZ + 0.14f, 0.3f);
            }
        }

        private static bool WantGable(BuildingRecord building)
        {
            var quarter = building.Quarter;
            // Pitched roofs are used in Trunk, Outskirts and Center quarters, except for the
            // Block archetype.
            var pitched = quarter == QuarterType.Trunk || quarter == QuarterType.Outskirts || quarter == QuarterType.Center;
            // Pitched roofs need both a pitched quarter and a non-Block archetype. Everything else
            // gets a flat roof with a parapet.
            return pitched && building.Archetype != BuildingArchetype.Block;
        }

        private static void AddRoof(BuildingRecord building, IntRect rect, float height, ref Pcg32 rng, MeshBuilder roofs, MeshBuilder roofMetal, MeshBuilder trim)
        {
            if (WantGable(building))
            {
                // Pitch is 1.1 plus a hundredth of rng.Range(0, 30). The ridge follows the longer
                // side, and square footprints ridge along X.
                var pitch = 1.1f + rng.Range(0, 30) * 0.01f;
                var ridgeX = rect.Width >= rect.Depth;
                roofs.AddGableRoof(rect.X, rect.Z, rect.MaxX, rect.MaxZ, height, pitch, ridgeX, 0.25f);
                return;
            }

            // Flat roof: four 0.12 m thick, 0.5 m high parapet boxes around the footprint, which
            // is widened by 0.06 m on every side.
            var x0 = rect.X - 0.06f;
            var z0 = rect.Z - 0.06f;
            var x1 = rect.MaxX + 0.06f;
            var z1 = rect.MaxZ + 0.06f;
            trim.AddBox(x0, height, z0, x1, height + 0.5f, z0 + 0.12f, 0.3f);
            trim.AddBox(x0, height, z1 - 0.12f, x1, height + 0.5f, z1, 0.3f);
            trim.AddBox(x0, height, z0, x0 + 0.12f, height + 0.5f, z1, 0.3f);
            trim.AddBox(x1 - 0.12f, height, z0, x1, height + 0.5f, z1, 0.3f);

            // The tanks stand on top of the parapet height. Mathf.Max(1, size - 2) keeps the
            // random range non-empty for narrow sections: width 2 gives Range(0, 1), so x starts
            // at rect.X + 1.2.
            var tanks = 1 + rng.Range(0, 3);
            for (var i = 0; i < tanks; i++)
            {
                var x = rect.X + 1.2f + rng.Range(0, Mathf.Max(1, rect.Width - 2));
                var z = rect.Z + 1.2f + rng.Range(0, Mathf.Max(1, rect.Depth - 2));
                var size = 0.7f + rng.Range(0, 40) * 0.01f;
                var h = 0.6f + rng.Range(0, 40) * 0.01f;
                roofMetal.AddBox(x, height + 0.5f, z, x + size, height + 0.5f + h, z + size, 0.3f);
            }
        }

        private static void AddDrainpipes(MeshBuilder pipes, IntRect rect, float height, bool main)
        {
            // Pipes are inset 0.08 m from the corners and run from 0.4 m, inside the 0.5 m plinth,
            // to 0.15 m above the section height.
            var top = height + 0.15f;
            var x0 = rect.X + 0.08f;
            var x1 = rect.MaxX - 0.08f;
            var z0 = rect.Z + 0.08f;
            var z1 = rect.MaxZ - 0.08f;
            AddPipe(pipes, x0, z0, top, 0.06f);
            AddPipe(pipes, x1, z0, top, 0.06f);
            if (main)
            {
                AddPipe(pipes, x0, z1, top, 0.06f);
                AddPipe(pipes, x1, z1, top, 0.06f);
            }
        }

        private static void AddPipe(MeshBuilder pipes, float x, float z, float top, float r)
        {
            // A square post 2r wide, here 0.12 m.
            pipes.AddBox(x - r, 0.4f, z - r, x + r, top, z + r, 0.3f);
        }

        private static void AddWindows(BuildingRecord building, MeshBuilder dark, MeshBuilder glow, ref Pcg32 rng)
        {
            var windows = building.Windows;
            // Buildings without a window array get no glass and use no generator draws here.
            if (windows == null)
            {
                return;
            }

            for (var i = 0; i < windows.Length; i++)
            {
                var w = windows[i];
                var len = w.To - w.From;
                var height = w.Top - w.Bottom;
                // Slivers of 0.05 m or less in either direction are skipped before the generator
                // is touched, so they do not shift later draws.
                if (len <= 0.05f || height <= 0.05f)
                {
                    continue;
                }

                // rng.Chance(0.32f) sends the pane to the glowing builder, otherwise it goes to
                // the dark one. Lit panes are then rendered later with WindowGlow.
                var glass = rng.Chance(0.32f) ? glow : dark;
                if (w.AlongX)
                {
                    // A 0.04 m thick slab centred on Line. AlongX panes span From..To in x at z =
                    // Line; the others span From..To in z at x = Line.
                    glass.AddBox(w.From, w.Bottom, w.Line - 0.02f, w.To, w.Top, w.Line + 0.02f, 0.4f);
                }
                else
                {
                    glass.AddBox(w.Line - 0.02f, w.Bottom, w.From, w.Line + 0.02f, w.Top, w.To, 0.4f);
                }
            }
        }

        private static void AddCanopy(BuildingRecord building, MeshBuilder trim, MeshBuilder glow)
        {
            var doorways = building.Doorways;
            // Only the first doorway gets a canopy and lamp.
            if (doorways == null || doorways.Length == 0)
            {
                return;
            }

            var doorway = doorways[0];
            var x = doorway.Position.X;
            var z = doorway.Position.Z;
            // The canopy is 0.3 m wider than the door on each side: Width 1.2 gives half = 0.9, so
            // 1.8 m overall. It sits at 2.55–2.63 m and reaches 0.9 m outward: toward +z for
            // Facing 0, +x for 1, -z for 2, and -x for anything else.
            var half = (doorway.Width + 0.6f) * 0.5f;
            switch (doorway.Facing)
            {
                case 0:
                    trim.AddBox(x - half, 2.55f, z - 0.05f, x + half, 2.63f, z + 0.9f, 0.3f);
                    break;
                case 1:
                    trim.AddBox(x - 0.05f, 2.55f, z - half, x + 0.9f, 2.63f, z + half, 0.3f);
                    break;
                case 2:
                    trim.AddBox(x - half, 2.55f, z - 0.9f, x + half, 2.63f, z + 0.05f, 0.3f);
                    break;
                default:
                    trim.AddBox(x - 0.9f, 2.55f, z - half, x + 0.05f, 2.63f, z + half, 0.3f);
                    break;
            }

            var lampX = x;
            var lampZ = z;
            // The lamp moves 0.12 m out from the doorway in the same direction as the canopy.
            switch (doorway.Facing)
            {
                case 0: lampZ += 0.12f; break;
                case 1: lampX += 0.12f; break;
                case 2: lampZ -= 0.12f; break;
                default: lampX -= 0.12f; break;
            }

            // A small glowing cube at 2.68–2.82 m, just above the canopy's top at 2.63.
            glow.AddBox(lampX - 0.07f, 2.68f, lampZ - 0.07f, lampX + 0.07f, 2.82f, lampZ + 0.07f, 0.4f);
        }

        private static void AddRubble(
            PropRecord prop,
            List<Aabb> boxes,
            MeshBuilder wood,
            MeshBuilder metal,
            MeshBuilder concrete,
            MeshBuilder rust,
            MeshBuilder brick)
        {
            // The first collision box from the catalog gives the centre, footprint and height of
            // the pile. A prop with no boxes draws nothing.
            var rubbleType = PropCatalog.RubbleType(prop);
            boxes.Clear();
            PropCatalog.AddCollision(prop, boxes);
            if (boxes.Count == 0)
            {
                return;
            }

            var center = boxes[0];
            var cx = (center.Min.X + center.Max.X) * 0.5f;
            var cz = (center.Min.Z + center.Max.Z) * 0.5f;
            var width = center.Max.X - center.Min.X;
            var depth = center.Max.Z - center.Min.Z;
            var height = center.Max.Y;
            // Seeded from the position scaled by 4 and truncated to int, so props in the same
            // quarter-metre cell draw the same values.
            var rng = Pcg32.ForFeature(GameWorld.Seed, (int)(prop.Position.X * 4f), (int)(prop.Position.Z * 4f), 0x52554242u);

            // Type 0 is concrete, 1 a wall panel, 2 bricks, 3 timber, and any other value scrap
            // metal.
            switch (rubbleType)
            {
                case 0:
                    AddConcreteRubble(cx, cz, width, depth, height, ref rng, concrete, rust);
                    break;
                case 1:
                    AddWallPanelRubble(cx, cz, width, depth, height, ref rng, concrete, rust);
                    break;
                case 2:
                    AddBrickRubble(cx, cz, width, depth, height, ref rng, brick);
                    break;
                case 3:
                    AddTimberRubble(cx, cz, width, depth, height, ref rng, wood);
                    break;
                default:
                    AddMetalRubble(cx, cz, width, depth, height, ref rng, rust);
                    break;
            }
        }

        private static void AddConcreteRubble(float cx, float cz, float w, float d, float h, ref Pcg32 rng, MeshBuilder concrete, MeshBuilder rust)
        {
            // Three stacked slabs that shrink upward (0–0.5h, 0.5–0.78h, 0.78–h) inside 90% of the
            // box, plus loose rebar bits.
            var hw = w * 0.45f;
            var hd = d * 0.45f;
            concrete.AddBox(cx - hw, 0f, cz - hd, cx + hw * 0.6f, h * 0.5f, cz + hd, 0.5f);
            concrete.AddBox(cx - hw * 0.7f, h * 0.5f, cz - hd * 0.6f, cx + hw * 0.3f, h * 0.78f, cz + hd * 0.7f, 0.5f);
            concrete.AddBox(cx + hw * 0.1f, h * 0.78f, cz - hd * 0.2f, cx + hw * 0.7f, h, cz + hd * 0.4f, 0.5f);

            var chunks = 3 + rng.Range(0, 3);
            for (var i = 0; i < chunks; i++)
            {
                var x = cx + rng.Range(-hw, hw);
                var z = cz + rng.Range(-hd, hd);
                var y = h * (0.45f + rng.Range(0f, 0.35f));
                var size = 0.25f + rng.Range(0f, 0.55f);
                var dirX = rng.Range(-1f, 1f);
                var dirZ = rng.Range(-1f, 1f);
                // The random direction in XZ is normalised. A near-zero vector is divided by 1
                // instead, so there is no division by zero.
                var len = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
                if (len < 0.001f)
                {
                    len = 1f;
                }

                dirX /= len;
                dirZ /= len;
                // Each bar bends once: base to mid, then mid to top, climbing 0.5 and then 0.75 of
                // its size.
                var mid = new Vector3(x + dirX * size * 0.5f, y + size * 0.5f, z + dirZ * size * 0.5f);
                var top = new Vector3(x + dirX * size, y + size * 0.75f, z + dirZ * size);
                rust.AddPrism(new Vector3(x, y, z), mid, 0.03f, 0.4f);
                rust.AddPrism(mid, top, 0.03f, 0.4f);
            }
        }

        private static void AddWallPanelRubble(float cx, float cz, float w, float d, float h, ref Pcg32 rng, MeshBuilder concrete, MeshBuilder rust)
        {
            // The panel runs along the longer axis. Two slabs go from ±half inward to ±side,
            // leaving a gap of 2 × side. For w = 4, d = 1: half = 2, thick = 0.5, side from 0.5,
            // so slabs cover about [cx-2, cx-0.5] and [cx+0.5, cx+2].
            var xAligned = w >= d;
            var half = (xAligned ? w : d) * 0.5f;
            var thick = (xAligned ? d : w) * 0.5f;
            var side = half * (0.25f + rng.Range(0f, 0.2f));
            for (var s = -1; s <= 1; s += 2)
            {
                var a = s * half;
                var b = s * side;
                if (xAligned)
                {
                    // Min/Max orders the ends for s = -1, where a < b, and for s = 1, where b < a.
                    concrete.AddBox(cx + Mathf.Min(a, b), 0f, cz - thick, cx + Mathf.Max(a, b), h * 0.85f, cz + thick, 0.5f);
                }
                else
                {
                    concrete.AddBox(cx - thick, 0f, cz + Mathf.Min(a, b), cx + thick, h * 0.85f, cz + Mathf.Max(a, b), 0.5f);
                }
            }

            for (var i = 0; i < 4; i++)
            {
                // Four vertical bars spread evenly across the gap at t = -side, -side/3, side/3
                // and side, on one face at 0.8 of the thickness.
                var t = -side + (side * 2f * (i / 3f));
                if (xAligned)
                {
                    rust.AddPrism(new Vector3(cx + t, 0.05f, cz - thick * 0.8f), new Vector3(cx + t, h * 0.9f, cz - thick * 0.8f), 0.025f, 0.4f);
                }
                else
                {
                    rust.AddPrism(new Vector3(cx - thick * 0.8f, 0.05f, cz + t), new Vector3(cx - thick * 0.8f, h * 0.9f, cz + t), 0.025f, 0.4f);
                }
            }

            for (var i = 0; i < 3; i++)
            {
                // Three horizontal bars across the gap at 0.2h, 0.45h and 0.7h.
                var y = h * (0.2f + 0.25f * i);
                if (xAligned)
                {
                    rust.AddPrism(new Vector3(cx - side, y, cz - thick * 0.8f), new Vector3(cx + side, y, cz - thick * 0.8f), 0.025f, 0.4f);
                }
                else
                {
                    rust.AddPrism(new Vector3(cx - thick * 0.8f, y, cz - side), new Vector3(cx - thick * 0.8f, y, cz + side), 0.025f, 0.4f);
                }
            }
        }

        private static void AddBrickRubble(float cx, float cz, float w, float d, float h, ref Pcg32 rng, MeshBuilder brick)
        {
            var hw = w * 0.45f;
            var hd = d * 0.45f;
            for (var i = 0; i < 3; i++)
            {
                // Three layers, each h/3 tall, narrowing upward: layerUp of 1, 2/3 and 1/3 scales
                // the half-extents by 1, 0.833 and 0.667. Each layer is shifted by its own jitter.
                var layerUp = 1f - i / 3f;
                var layerHw = hw * (0.5f + layerUp * 0.5f);
                var layerHd = hd * (0.5f + layerUp * 0.5f);
                var y0 = h * (i / 3f);
                var y1 = h * ((i + 1f) / 3f);
                var jitterX = rng.Range(-hw * 0.25f, hw * 0.25f);
                var jitterZ = rng.Range(-hd * 0.25f, hd * 0.25f);
                brick.AddBox(cx + jitterX - layerHw, y0, cz + jitterZ - layerHd, cx + jitterX + layerHw, y1, cz + jitterZ + layerHd, 0.4f);
            }

            // Loose bricks lying on the ground around the pile, each 0.7 × its half-size tall.
            var strays = 2 + rng.Range(0, 3);
            for (var i = 0; i < strays; i++)
            {
                var x = cx + rng.Range(-hw, hw);
                var z = cz + rng.Range(-hd, hd);
                var size = 0.12f + rng.Range(0f, 0.2f);
                brick.AddBox(x - size, 0f, z - size, x + size, size * 0.7f, z + size, 0.4f);
            }
        }

        private static void AddTimberRubble(float cx, float cz, float w, float d, float h, ref Pcg32 rng, MeshBuilder wood)
        {
            var hw = w * 0.45f;
            var hd = d * 0.45f;
            // Two beams cross at the centre, the first at a yaw of 0–90° and 0.5h, the second at
            // 90–180° and 0.35h, over a floor slab 0.16h tall.
            AddBeam(wood, cx, cz, Mathf.Min(w, d), rng.Range(0f, 90f), h * 0.5f);
            AddBeam(wood, cx, cz, Mathf.Min(w, d), rng.Range(90f, 180f), h * 0.35f);
            wood.AddBox(cx - hw * 0.8f, 0f, cz - hd * 0.8f, cx + hw * 0.8f, h * 0.16f, cz + hd * 0.8f, 0.4f);
        }

        private static void AddBeam(MeshBuilder wood, float cx, float cz, float size, float yawDeg, float y)
        {
            var length = size * 0.9f;
            // Yaw 0 points the beam along +x. The beam spans 0.9 × size, centred on (cx, cz).
            var radians = yawDeg * Mathf.Deg2Rad;
            var c = Mathf.Cos(radians);
            var s = Mathf.Sin(radians);
            var dx = c * length * 0.5f;
            var dz = s * length * 0.5f;
            wood.AddPrism(new Vector3(cx - dx, y, cz - dz), new Vector3(cx + dx, y, cz + dz), 0.14f, 0.4f);
        }

        private static void AddMetalRubble(float cx, float cz, float w, float d, float h, ref Pcg32 rng, MeshBuilder rust)
        {
            var hw = w * 0.45f;
            var hd = d * 0.45f;
            // Three slanted girders and an upright sheet 0.1 m thick and 0.8w wide.
            rust.AddPrism(new Vector3(cx - hw, 0f, cz - hd), new Vector3(cx + hw * 0.4f, h * 0.6f, cz + hd * 0.3f), 0.08f, 0.4f);
            rust.AddPrism(new Vector3(cx + hw, 0f, cz + hd), new Vector3(cx - hw * 0.3f, h * 0.7f, cz - hd * 0.4f), 0.08f, 0.4f);
            rust.AddPrism(new Vector3(cx - hw * 0.2f, h * 0.5f, cz - hd), new Vector3(cx + hw * 0.2f, h * 0.9f, cz + hd), 0.06f, 0.4f);
            var detailW = w * 0.8f;
            rust.AddBox(cx - detailW * 0.5f, 0f, cz - 0.05f, cx + detailW * 0.5f, h * 0.8f, cz + 0.05f, 0.4f);
        }

        private static void AddRuinDetail(BuildingRecord building, ref Pcg32 rng, MeshBuilder walls, MeshBuilder rust)
        {
            var sections = building.Sections;
            if (sections == null || sections.Length == 0)
            {
                sections = new[] { building.Footprint };
            }

            for (var si = 0; si < sections.Length; si++)
            {
                var rect = sections[si];
                // Ruins use RoofTop for every section, or 1.7 m when RoofTop is not set.
                var top = building.RoofTop;
                if (top <= 0.01f)
                {
                    top = 1.7f;
                }

                // Each section draws from the shared generator in this fixed order: edge teeth,
                // corner rebar, then debris piles.
                AddRaggedEdge(walls, rect, top, ref rng);
                AddRuinRebar(rust, rect, top, ref rng);
                AddRuinDebrisPiles(walls, rect, ref rng);
            }
        }

        private static void AddRaggedEdge(MeshBuilder walls, IntRect rect, float top, ref Pcg32 rng)
        {
            AddEdgeTeeth(walls, rect.X, rect.Z, rect.MaxX, rect.Z, top, ref rng);
            AddEdgeTeeth(walls, rect.X, rect.MaxZ, rect.MaxX, rect.MaxZ, top, ref rng);
            AddEdgeTeeth(walls, rect.X, rect.Z, rect.X, rect.MaxZ, top, ref rng);
            AddEdgeTeeth(walls, rect.MaxX, rect.Z, rect.MaxX, rect.MaxZ, top, ref rng);
        }

        private static void AddEdgeTeeth(MeshBuilder walls, float x0, float z0, float x1, float z1, float top, ref Pcg32 rng)
        {
            var length = Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
            // Edges shorter than 1.2 m are skipped without drawing from the generator, which
            // shifts every later draw for this building.
            if (length < 1.2f)
            {
                return;
            }

            var teeth = 2 + rng.Range(0, 3);
            var dirX = (x1 - x0) / length;
            var dirZ = (z1 - z0) / length;
            for (var i = 0; i < teeth; i++)
            {
                // Teeth are kept at least 0.15 m from each end of the edge and start 0.15 m below
                // the top, so they overlap the wall.
                var t = rng.Range(0.15f, length - 0.15f);
                var x = x0 + dirX * t;
                var z = z0 + dirZ * t;
                var width = 0.35f + rng.Range(0f, 0.5f);
                var height = 0.2f + rng.Range(0f, 0.6f);
                walls.AddBox(x - width * 0.5f, top - 0.15f, z - width * 0.5f, x + width * 0.5f, top + height, z + width * 0.5f, 0.4f);
            }
        }

        private static void AddRuinRebar(MeshBuilder rust, IntRect rect, float top, ref Pcg32 rng)
        {
            var corners = new[]
            {
                (x: rect.X, z: rect.Z),
                (x: rect.MaxX, z: rect.Z),
                (x: rect.X, z: rect.MaxZ),
                (x: rect.MaxX, z: rect.MaxZ),
            };

            for (var ci = 0; ci < corners.Length; ci++)
            {
                // Each corner gets 1 + rng.Range(0, 2) bars.
                var count = 1 + rng.Range(0, 2);
                for (var i = 0; i < count; i++)
                {
                    var x = corners[ci].x + rng.Range(-0.3f, 0.3f);
                    var z = corners[ci].z + rng.Range(-0.3f, 0.3f);
                    var length = 0.4f + rng.Range(0f, 0.6f);
                    var dirX = rng.Range(-1f, 1f);
                    var dirZ = rng.Range(-1f, 1f);
                    var len = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
                    if (len < 0.001f)
                    {
                        len = 1f;
                    }

                    dirX /= len;
                    dirZ /= len;
                    // Bars start at 70% of the wall top and end half their length above it,
                    // leaning outward in a random direction.
                    var baseP = new Vector3(x, top * 0.7f, z);
                    var topP = new Vector3(x + dirX * length, top + length * 0.5f, z + dirZ * length);
                    rust.AddPrism(baseP, topP, 0.03f, 0.4f);
                }
            }
        }

        private static void AddRuinDebrisPiles(MeshBuilder walls, IntRect rect, ref Pcg32 rng)
        {
            var piles = 1 + rng.Range(0, 2);
            for (var i = 0; i < piles; i++)
            {
                // Max(1.1, size - 1) keeps the upper bound above the lower bound of 1 for sections
                // narrower than about 2.1 m.
                var x = rect.X + rng.Range(1f, Mathf.Max(1.1f, rect.Width - 1f));
                var z = rect.Z + rng.Range(1f, Mathf.Max(1.1f, rect.Depth - 1f));
                var size = 0.4f + rng.Range(0f, 0.5f);
                walls.AddBox(x - size, 0f, z - size, x + size, size * 0.5f, z + size, 0.4f);
                walls.AddBox(x - size * 0.6f, size * 0.4f, z - size * 0.6f, x + size * 0.6f, size * 0.85f, z + size * 0.6f, 0.4f);
            }
        }

        private static void AddLampPost(PropRecord prop, MeshBuilder metal, MeshBuilder glow, MeshBuilder cones, List<Vector3> lampPositions)
        {
            var x = prop.Position.X;
            var z = prop.Position.Z;
            // Heights of 0.5 m or less fall back to 4.6 m.
            var height = prop.Height > 0.5f ? prop.Height : 4.6f;
            var sinY = Mathf.Sin(prop.Yaw * Mathf.Deg2Rad);
            var cosY = Mathf.Cos(prop.Yaw * Mathf.Deg2Rad);
            metal.AddBox(x - 0.07f, 0f, z - 0.07f, x + 0.07f, height, z + 0.07f, 0.3f);
            var lampReach = 0.7f;
            // The arm reaches 0.7 m along the yaw, with sine for x and cosine for z: yaw 0 points
            // to +z and yaw 90 to +x.
            var lampX = x + sinY * lampReach;
            var lampZ = z + cosY * lampReach;
            // Min/Max orders the arm box corners whichever way the arm points.
            metal.AddBox(Mathf.Min(x, lampX), height - 0.12f, Mathf.Min(z, lampZ), Mathf.Max(x, lampX), height, Mathf.Max(z, lampZ), 0.3f);
            metal.AddBox(lampX - 0.14f, height - 0.5f, lampZ - 0.14f, lampX + 0.14f, height - 0.1f, lampZ + 0.14f, 0.3f);
            // Колба для свечения — чуть опущена, чтобы не слипаться с козырьком.
            glow.AddBox(lampX - 0.08f, height - 0.62f, lampZ - 0.08f, lampX + 0.08f, height - 0.45f, lampZ + 0.08f, 0.4f);
            // The cone stands on the ground at y = 0.05 with radius 1.7, and is height - 0.55
            // tall. Its tip therefore reaches height - 0.5, the bottom of the lamp head.
            cones.AddCone(lampX, 0.05f, lampZ, 1.7f, height - 0.55f, 10, 0.2f);
            // The post position at full height, not the lamp head, is what AddStreetWires
            // connects.
            lampPositions.Add(new Vector3(x, height, z));
        }

        private static void AddBarrel(PropRecord prop, MeshBuilder rust)
        {
            // Sizes of 0.2 or less fall back to a radius of 0.36; heights of 0.1 or less fall back
            // to 1 m.
            var radius = prop.Size > 0.2f ? prop.Size * 0.5f : 0.36f;
            var height = prop.Height > 0.1f ? prop.Height : 1f;
            rust.AddCylinder(prop.Position.X, 0f, prop.Position.Z, radius, height, 10, 0.3f);
        }

        private static void AddFence(PropRecord prop, MeshBuilder metal)
        {
            var x = prop.Position.X;
            var z = prop.Position.Z;
            var length = prop.Size > 0.5f ? prop.Size : 2.2f;
            var height = prop.Height > 0.2f ? prop.Height : 1.25f;
            // Yaw is rounded to the nearest quarter turn, and odd quarters run along Z. For
            // example, 90 gives 1 and -90 gives -1 (along Z), while 180 gives 2 (along X).
            var alongZ = (int)UnityEngine.Mathf.Round(prop.Yaw / 90f) % 2 != 0;
            var half = length * 0.5f;
            // Fences over 2.5 m get a middle post. A 3 m fence has posts at -1.5, 0 and 1.5 from
            // the centre.
            var posts = length > 2.5f ? 3 : 2;
            for (var i = 0; i < posts; i++)
            {
                var t = posts <= 1 ? 0f : UnityEngine.Mathf.Lerp(-half, half, i / (float)(posts - 1));
                var px = alongZ ? x : x + t;
                var pz = alongZ ? z + t : z;
                metal.AddBox(px - 0.05f, 0f, pz - 0.05f, px + 0.05f, height, pz + 0.05f, 0.3f);
            }

            var thick = 0.04f;
            for (var i = 0; i < 2; i++)
            {
                // Two rails, at 40% and 80% of the fence height.
                var railY = height * (0.4f + i * 0.4f);
                if (alongZ)
                {
                    metal.AddBox(x - thick, railY, z - half, x + thick, railY + thick, z + half, 0.3f);
                }
                else
                {
                    metal.AddBox(x - half, railY, z - thick, x + half, railY + thick, z + thick, 0.3f);
                }
            }
        }

        private static void AddStreetWires(List<Vector3> lamps, MeshBuilder wires)
        {
            if (lamps.Count < 2)
            {
                return;
            }

            // Sorts the caller's list in place by x, then z, and wires only neighbours in that
            // order. Pairs closer than 3 m or farther than 20 m are left unwired.
            lamps.Sort((a, b) =>
            {
                if (a.x != b.x)
                {
                    return a.x.CompareTo(b.x);
                }

                return a.z.CompareTo(b.z);
            });

            for (var i = 0; i + 1 < lamps.Count; i++)
            {
                var a = lamps[i];
                var b = lamps[i + 1];
                var d = Vector3.Distance(a, b);
                if (d < 3f || d > 20f)
                {
                    continue;
                }

                AddSaggingWire(wires, a, b);
            }
        }

        private static void AddSaggingWire(MeshBuilder wires, Vector3 a, Vector3 b)
        {
            // Eight straight prisms approximate the curve. The sag is sin(tπ) × 0.9: zero at both
            // posts and 0.9 m at the midpoint t = 0.5.
            var prev = a;
            const int segments = 8;
            for (var s = 1; s <= segments; s++)
            {
                var t = s / (float)segments;
                var p = Vector3.Lerp(a, b, t);
                var sag = Mathf.Sin(t * Mathf.PI) * 0.9f;
                p.y -= sag;
                wires.AddPrism(prev, p, 0.03f, 0.35f);
                prev = p;
            }
        }

        private static void AddSpruce(MeshBuilder trunks, MeshBuilder canopies, TreeRecord tree)
        {
            var x = tree.Position.X;
            var z = tree.Position.Z;
            var r = tree.TrunkRadius;
            var baseP = new Vector3(x, 0f, z);
            // The spruce trunk stops at 70% of TrunkHeight. The cone tiers above it carry the rest
            // of the tree.
            var topP = baseP + Vector3.up * (tree.TrunkHeight * 0.7f);
            trunks.AddPrism(baseP, topP, r, 0.35f);

            // Seeded from the position scaled by 10 plus a fixed feature value, so a tree at a
            // given spot always gets the same tiers.
            var rng = Pcg32.ForFeature(GameWorld.Seed, (int)(x * 10f), (int)(z * 10f), 7u);
            var tiers = 3 + rng.Range(0, 2);
            var baseR = tree.CanopyRadius * (0.8f + rng.Range(0, 30) * 0.01f);
            var zStart = tree.TrunkHeight * 0.35f;
            var zSpan = tree.TrunkHeight * 0.55f;
            for (var i = 0; i < tiers; i++)
            {
                var t = tiers <= 1 ? 0f : i / (float)(tiers - 1);
                var radius = baseR * (1f - t * 0.7f);
                // Tiers spread from 0.35 to 0.9 of TrunkHeight and narrow to 30% of baseR at the
                // top. For TrunkHeight 10 with 3 tiers, the bases are at 3.5, 6.25 and 9.0.
                var y = zStart + t * zSpan;
                var heightTier = zSpan * (0.8f + rng.Range(0, 25) * 0.01f);
                canopies.AddCone(x, y, z, radius, heightTier, 8, 0.18f);
            }
        }

        private static void MarkCells(ChunkLayout chunk, float minX, float minZ, int size, bool[] anyRoad, bool[] trunk, bool[] building)
        {
            for (var i = 0; i < size * size; i++)
            {
                // Road code 0 means no road, and 2 marks a trunk road. Any non-zero code counts as
                // a road.
                var c = chunk.RoadCells[i];
                anyRoad[i] = c != 0;
                trunk[i] = c == 2;
            }

            // Every chunk cell is tested against every footprint, using the cell's lower world
            // corner, so the cost is Buildings.Count × 1024 Contains calls. Footprints from
            // neighbouring chunks mark only the cells that fall inside this chunk.
            for (var bi = 0; bi < chunk.Buildings.Count; bi++)
            {
                var footprint = chunk.Buildings[bi].Footprint;
                for (var fz = 0; fz < size; fz++)
                {
                    for (var fx = 0; fx < size; fx++)
                    {
                        if (footprint.Contains((int)minX + fx, (int)minZ + fz))
                        {
                            building[fz * size + fx] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dilates road and building cells by radius in each direction. Radius 3 marks a 7 × 7
        /// square around each source, clipped at the chunk edges, so roads in a neighbouring chunk
        /// do not mark cells here.
        /// </summary>
        private static bool[] BuildUrbanMask(bool[] anyRoad, bool[] building, int size, int radius)
        {
            var urban = new bool[size * size];
            for (var z = 0; z < size; z++)
            {
                for (var x = 0; x < size; x++)
                {
                    if (!anyRoad[z * size + x] && !building[z * size + x])
                    {
                        continue;
                    }

                    for (var dz = -radius; dz <= radius; dz++)
                    {
                        var nz = z + dz;
                        if (nz < 0 || nz >= size)
                        {
                            continue;
                        }

                        for (var dx = -radius; dx <= radius; dx++)
                        {
                            var nx = x + dx;
                            if (nx < 0 || nx >= size)
                            {
                                continue;
                            }

                            urban[nz * size + nx] = true;
                        }
                    }
                }
            }

            return urban;
        }

        /// <summary>
        /// Checks the four edge neighbours only. Each bounds check treats cells beyond the chunk
        /// edge as having no trunk or building.
        /// </summary>
        private static bool HasTrunkOrBuildingNeighbor(bool[] trunk, bool[] building, int size, int x, int z)
        {
            const int offset = 1;
            if (x > 0 && (trunk[z * size + x - offset] || building[z * size + x - offset]))
            {
                return true;
            }

            if (x < size - 1 && (trunk[z * size + x + offset] || building[z * size + x + offset]))
            {
                return true;
            }

            if (z > 0 && (trunk[(z - offset) * size + x] || building[(z - offset) * size + x]))
            {
                return true;
            }

            return z < size - 1 && (trunk[(z + offset) * size + x] || building[(z + offset) * size + x]);
        }

        /// <summary>
        /// Each trunk-road cell gets a 0.1 m wide, 0.18 m high curb strip along every side whose
        /// in-chunk neighbour is urban and neither road nor building.
        /// </summary>
        private static void AddCurbs(bool[] trunk, bool[] urban, bool[] anyRoad, bool[] building, int size, float minX, float minZ, MeshBuilder curbs)
        {
            for (var z = 0; z < size; z++)
            {
                for (var x = 0; x < size; x++)
                {
                    var i = z * size + x;
                    if (!trunk[i])
                    {
                        continue;
                    }

                    var x0 = minX + x;
                    var z0 = minZ + z;
                    if (x > 0 && UrbanNeighbor(i - 1, urban, anyRoad, building))
                    {
                        curbs.AddBox(x0, 0f, z0, x0 + 0.1f, 0.18f, z0 + 1f, 0.3f);
                    }

                    if (x < size - 1 && UrbanNeighbor(i + 1, urban, anyRoad, building))
                    {
                        curbs.AddBox(x0 + 1f - 0.1f, 0f, z0, x0 + 1f, 0.18f, z0 + 1f, 0.3f);
                    }

                    if (z > 0 && UrbanNeighbor(i - size, urban, anyRoad, building))
                    {
                        curbs.AddBox(x0, 0f, z0, x0 + 1f, 0.18f, z0 + 0.1f, 0.3f);
                    }

                    if (z < size - 1 && UrbanNeighbor(i + size, urban, anyRoad, building))
                    {
                        curbs.AddBox(x0, 0f, z0 + 1f - 0.1f, x0 + 1f, 0.18f, z0 + 1f, 0.3f);
                    }
                }
            }
        }

        private static bool UrbanNeighbor(int index, bool[] urban, bool[] anyRoad, bool[] building)
        {
            // True for urban cells outside roads and footprints, the same cells the surface loop
            // fills as sidewalk or courtyard unless they are water or port.
            return urban[index] && !anyRoad[index] && !building[index];
        }

        private static bool CellPuddle(long seed, int wx, int wz)
        {
            // Coordinates are cast to uint before mixing, so negative cells give valid values too.
            // The same seed and cell always give the same result.
            var h = seed ^ ((uint)wx * -7046029254386353131L) ^ ((uint)wz * -4417276706812531889L);
            var mixed = (h ^ (long)((ulong)h >> 33)) * -49064778989728563L;
            var mixed2 = (mixed ^ (long)((ulong)mixed >> 33)) * -4265267296055464877L;
            var val = (ulong)(mixed2 ^ (long)((ulong)mixed2 >> 33));
            // Only residues 0–14 of the mixed value out of 100 get a puddle.
            return val % 100u < 15u;
        }

        /// <summary>
        /// Chooses which shared prop builder a generic prop is drawn into. Kinds not listed fall to
        /// wood.
        /// </summary>
        private static MeshBuilder PropMaterial(PropKind kind, MeshBuilder wood, MeshBuilder metal, MeshBuilder concrete)
        {
            switch (kind)
            {
                case PropKind.LampPost:
                case PropKind.Hydrant:
                case PropKind.Dumpster:
                case PropKind.PipeRack:
                case PropKind.ScreenInfo:
                case PropKind.Fuse:
                    return metal;
                case PropKind.ConcreteBlock:
                case PropKind.QuayBollard:
                case PropKind.Planter:
                case PropKind.Plinth:
                    return concrete;
                case PropKind.BusinessSign:
                case PropKind.SignStand:
                case PropKind.MapPanel:
                case PropKind.IronRails:
                case PropKind.Spool:
                case PropKind.ImpactDebris:
                case PropKind.SmashedRoof:
                case PropKind.CeilingCollapse:
                case PropKind.WallPatch:
                    return metal;
                default:
                    return wood;
            }
        }

        /// <summary>
        /// Shapes for props without collision boxes: a Gantry is a 2.4 × 1.2 m slab at 2.2–2.35 m,
        /// and a Crane is a flat square of half-width Size at y = 0.015. Other kinds become a box
        /// with half-width Size/2 (0.4 if Size ≤ 0.2) and Height (0.8 if ≤ 0.1).
        /// </summary>
        private static void AddVisualOnlyProp(MeshBuilder builder, PropRecord prop)
        {
            var x = prop.Position.X;
            var z = prop.Position.Z;
            switch (prop.Kind)
            {
                case PropKind.Gantry:
                    builder.AddBox(x - 1.2f, 2.2f, z - 0.6f, x + 1.2f, 2.35f, z + 0.6f, 0.4f);
                    break;
                case PropKind.Crane:
                    builder.AddQuadXZ(x - prop.Size, z - prop.Size, x + prop.Size, z + prop.Size, 0.015f, 0.5f);
                    break;
                default:
                    var size = prop.Size > 0.2f ? prop.Size * 0.5f : 0.4f;
                    var height = prop.Height > 0.1f ? prop.Height : 0.8f;
                    builder.AddBox(x - size, 0f, z - size, x + size, height, z + size, 0.5f);
                    break;
            }
        }

        /// <summary>
        /// Creates one child object under the chunk root. The new mesh is recorded in view.Meshes
        /// because runtime meshes are separate Unity objects that DestroyChunk must destroy
        /// themselves. Shadow receiving is tied to shadow casting.
        /// </summary>
        private static void AddRenderer(ChunkView view, string name, MeshBuilder builder, Material material, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(view.Root.transform, false);
            var mesh = builder.ToMesh(name);
            view.Meshes.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = shadows;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Does nothing for an unknown key. Otherwise it removes client collision, destroys the
        /// chunk's meshes and then its root, and finally drops the entry. The eviction sweep calls
        /// it only after enumerating views has finished.
        /// </summary>
        private void DestroyChunk(long key)
        {
            if (!views.TryGetValue(key, out var view))
            {
                return;
            }

            if (!NetworkServer.active)
            {
                GameWorld.Collision.RemoveChunk(key);
            }

            for (var i = 0; i < view.Meshes.Count; i++)
            {
                if (view.Meshes[i] != null)
                {
                    Destroy(view.Meshes[i]);
                }
            }

            if (view.Root != null)
            {
                Destroy(view.Root);
            }

            views.Remove(key);
        }

        /// <summary>
        /// Destroys every chunk mesh explicitly. Chunk roots and the fallback plane are children of
        /// this object, so Unity tears them down with it.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var pair in views)
            {
                for (var i = 0; i < pair.Value.Meshes.Count; i++)
                {
                    if (pair.Value.Meshes[i] != null)
                    {
                        Destroy(pair.Value.Meshes[i]);
                    }
                }
            }

            views.Clear();
            if (fallbackMesh != null)
            {
                Destroy(fallbackMesh);
            }

            if (fallbackGround != null)
            {
                Destroy(fallbackGround);
            }
            // A newer renderer that has already taken Instance in its Awake keeps it.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// What a built chunk owns: the root object and every mesh AddRenderer made for it, so both
        /// can be freed together.
        /// </summary>
        private sealed class ChunkView
        {
            public GameObject Root;
            public readonly List<Mesh> Meshes = new(10);
        }
    }
}
