/*
 * Keeps the server's loaded city chunks and the shared GameWorld.Collision in step with where
 * players are. Tick runs at most every half second: it gathers the chunk keys in a square around
 * each player, generates missing chunks from the seed and drops the ones no longer needed. Every
 * key in loaded has its boxes registered in collision, and the collision is rebuilt once per batch
 * of changes. With no players for about 30 seconds, or on UnloadAll, every chunk is dropped.
 */
using System.Collections.Generic;
using UnityEngine;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Adapters;

namespace Zendenia.Server
{
    /// <summary>
    /// Серверная сторона мира. Чанки детерминированно генерируются по сиду
    /// вокруг подключённых игроков, их коллизия регистрируется в мире.
    /// </summary>
    public sealed class ServerWorld
    {
        const float IdleUnloadSeconds = 30f;

        readonly Dictionary<long, ChunkLayout> loaded = new Dictionary<long, ChunkLayout>(64);
        readonly HashSet<long> needed = new HashSet<long>();
        readonly List<long> stale = new List<long>(32);
        readonly long seed;
        readonly int radius;

        float timer;
        float idleTimer;

        public int LoadedChunks => loaded.Count;
        public int CollisionBoxes => GameWorld.Collision.BoxCount;

        /// <summary>Чанки сервера — для рендера на стороне хоста.</summary>
        public IEnumerable<ChunkLayout> LoadedChunkLayouts => loaded.Values;

        public ServerWorld(long seed, int radius)
        {
            this.seed = seed;
            // Clamped to 1..4, so with radius 2 each player needs a 5×5 block of 25 chunks.
            this.radius = Mathf.Clamp(radius, 1, 4);
        }

        public void Tick(float deltaTime, IEnumerable<PlayerNet> players)
        {
            timer += deltaTime;
            // The leftover time beyond 0.5 s is discarded, not carried into the next tick.
            if (timer < 0.5f) return;
            timer = 0f;

            // --- Какие чанки нужны: только вокруг подключённых игроков. ---
            needed.Clear();
            int playerCount = 0;
            foreach (var p in players)
            {
                if (p == null) continue;
                playerCount++;
                // Chunks are 32 units wide and floor keeps negatives correct: x = -5 gives chunk
                // -1.
                int cx = Mathf.FloorToInt(p.transform.position.x / 32f);
                int cy = Mathf.FloorToInt(p.transform.position.z / 32f);
                for (int dx = -radius; dx <= radius; dx++)
                    for (int dy = -radius; dy <= radius; dy++)
                        needed.Add(WorldCollision.Key(cx + dx, cy + dy));
            }

            // --- Есть ли кто-то рядом вообще. ---
            if (playerCount == 0)
            {
                // Adds one check period, so the unload needs 60 empty checks in a row.
                idleTimer += 0.5f;
                if (idleTimer >= IdleUnloadSeconds && loaded.Count > 0)
                {
                    foreach (var kv in loaded)
                        GameWorld.Collision.RemoveChunk(kv.Key);
                    loaded.Clear();
                    GameWorld.Collision.RebuildIfDirty();
                    Debug.Log("[World] Все чанки выгружены (никого нет рядом).");
                }
                return;
            }
            idleTimer = 0f;

            // --- Подгружаем нужное, выгружаем лишнее. ---
            foreach (long key in needed)
            {
                if (loaded.ContainsKey(key)) continue;
                // Reads cx from the high 32 bits and cy from the low 32 bits, which must match how
                // WorldCollision.Key packs them.
                int cx = (int)(key >> 32);
                int cy = (int)(key & 0xFFFFFFFF);
                var layout = CityGenerator.GenerateChunk(seed, cx, cy);
                loaded[key] = layout;
                GameWorld.Collision.SetChunk(key, layout.CollisionBoxes);
            }

            // Stale keys are collected first, because removing from loaded while enumerating it
            // would throw.
            stale.Clear();
            foreach (var kv in loaded)
                if (!needed.Contains(kv.Key)) stale.Add(kv.Key);

            foreach (long key in stale)
            {
                loaded.Remove(key);
                GameWorld.Collision.RemoveChunk(key);
            }

            GameWorld.Collision.RebuildIfDirty();
        }

        public void UnloadAll()
        {
            // Does the same as the idle unload, but at once.
            foreach (var kv in loaded)
                GameWorld.Collision.RemoveChunk(kv.Key);
            loaded.Clear();
            GameWorld.Collision.RebuildIfDirty();
        }
    }
}
