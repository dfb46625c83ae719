/*
 * Holds per-session level state: the seed, the spawn point and one shared collision store.
 * Configure resets the generator cache and the collision data, then derives the spawn point and
 * camps from the new seed. WorldCollision gathers generator chunk boxes, keyed by packed chunk
 * coordinates, and dynamic boxes, keyed by string. Its setters only mark it dirty; the grid is
 * rebuilt from both sets the next time IsBlocked or RebuildIfDirty runs.
 */
using System.Collections.Generic;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;

namespace Zendenia.Core.World
{
    /// <summary>
    /// Состояние мира уровня на время сессии.
    /// </summary>
    public static class GameWorld
    {
        public const float FloorY = 0f;
        public const float WorldLimit = 100000f;

        public static long Seed { get; private set; } = 20261116L;
        public static Vec3 SpawnPoint { get; private set; } = new Vec3(2.5f, 0f, 2.5f);
        public static WorldCollision Collision { get; } = new WorldCollision();

        /// <summary>
        /// Order matters: the cache and collision are cleared before FindSpawn runs for the new
        /// seed, and CampGen needs the spawn point, so it must come after FindSpawn.
        /// </summary>
        public static void Configure(long seed)
        {
            Seed = seed;
            Generation.CityGenerator.ClearCache();
            Collision.Clear();
            SpawnPoint = Generation.CityGenerator.FindSpawn(seed);
            Generation.CampGen.Configure(seed, SpawnPoint);
            Log.Info($"[World] Сид {seed}, точка прибытия {SpawnPoint}, лагерей {Generation.CampGen.Cached(seed).Length} (раскладка v14)");
        }

        /// <summary>
        /// Точка прибытия, если она свободна; иначе — новый поиск по сиду.
        /// </summary>
        public static Vec3 FindSafeSpawn()
        {
            // The test capsule is raised 0.05 above the floor. When it is blocked, the re-searched
            // point is returned but SpawnPoint keeps its old value.
            return Collision.IsBlocked(new Vec3(SpawnPoint.X, FloorY + 0.05f, SpawnPoint.Z), 0.35f, 1.7f)
                ? Generation.CityGenerator.FindSpawn(Seed)
                : SpawnPoint;
        }
    }

    /// <summary>
    /// Статическая коллизия: чанки генератора + динамические коробки по ключам.
    /// Перестройка — ленивая, только когда что-то поменялось.
    /// </summary>
    public sealed class WorldCollision
    {
        readonly AabbGrid grid = new AabbGrid(4f);
        readonly Dictionary<long, List<Aabb>> chunks = new Dictionary<long, List<Aabb>>(128);
        readonly Dictionary<string, List<Aabb>> dynamic = new Dictionary<string, List<Aabb>>(64, System.StringComparer.Ordinal);
        /// <summary>
        /// Any change to either box set sets this flag. Only a rebuild or Clear resets it.
        /// </summary>
        bool dirty;

        public AabbGrid Grid => grid;
        public int ChunkCount => chunks.Count;
        public int BoxCount { get; private set; }

        /// <summary>Ключи динамических коробок.</summary>
        public IEnumerable<string> DynamicKeys => dynamic.Keys;

        public void SetChunk(long key, List<Aabb> boxes) { chunks[key] = boxes; dirty = true; }
        public void RemoveChunk(long key) { if (chunks.Remove(key)) dirty = true; }

        /// <summary>
        /// The caller's list object itself is stored, so editing it later does not mark the store
        /// dirty. A null or empty list removes the key, and a null or empty key is ignored.
        /// </summary>
        public void SetDynamic(string key, List<Aabb> boxes)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (boxes == null || boxes.Count == 0)
            {
                if (dynamic.Remove(key)) dirty = true;
                return;
            }
            dynamic[key] = boxes;
            dirty = true;
        }

        public void RemoveDynamic(string key)
        {
            if (!string.IsNullOrEmpty(key) && dynamic.Remove(key)) dirty = true;
        }

        public void Clear()
        {
            chunks.Clear();
            dynamic.Clear();
            grid.Clear();
            BoxCount = 0;
            // The grid and both sets are now empty and match, so there is nothing to rebuild.
            dirty = false;
        }

        public void RebuildIfDirty()
        {
            if (!dirty) return;
            // The flag is reset first. The grid is then refilled from every chunk and dynamic
            // list, and BoxCount is recounted from scratch.
            dirty = false;
            grid.Clear();
            int count = 0;
            foreach (KeyValuePair<long, List<Aabb>> kv in chunks)
            {
                List<Aabb> list = kv.Value;
                for (int i = 0; i < list.Count; i++) { grid.Add(list[i]); count++; }
            }
            foreach (KeyValuePair<string, List<Aabb>> kv in dynamic)
            {
                List<Aabb> list = kv.Value;
                for (int i = 0; i < list.Count; i++) { grid.Add(list[i]); count++; }
            }
            BoxCount = count;
        }

        public bool IsBlocked(Vec3 feet, float radius = 0.3f, float height = 1.7f)
        {
            RebuildIfDirty();
            return grid.OverlapsCapsule(feet, radius, height, float.NegativeInfinity);
        }

        /// <summary>
        /// Puts chunkX in the high 32 bits and chunkZ, as unsigned, in the low 32. For example,
        /// chunkX 1 and chunkZ -1 give 0x1FFFFFFFF, so a negative Z cannot sign-extend over X.
        /// </summary>
        public static long Key(int chunkX, int chunkZ)
        {
            return ((long)chunkX << 32) ^ (uint)chunkZ;
        }
    }
}
