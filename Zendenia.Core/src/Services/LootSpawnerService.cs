using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;
using Zendenia.Core.World.Generation;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Spawns ground loot at the loot points of loaded chunks, never where a player stands close
    /// by or can see the point. Which points get loot and what they roll follows from the world
    /// seed, the point and the spawn time.
    /// </summary>
    public sealed class LootSpawnerService
    {
        /// <summary>A player position the spawner keeps away from.</summary>
        public struct PlayerProbe
        {
            public Vec3 Position;

            public PlayerProbe(Vec3 position)
            {
                Position = position;
            }
        }

        private struct Candidate
        {
            public LootPoint Point;
            public ulong Key;
            public ulong Score;
        }

        private const float EyeHeight = 1.6f;
        private const float ItemCenterHeight = 0.15f;

        public float SpawnIntervalSeconds = 30f;
        public float PlayerBlockRadius = 25f;
        public float LineOfSightRange = 60f;
        public float PointCooldownSeconds = 600f;
        public int MaxSpawnsPerInterval = 4;

        /// <summary>True for points inside claimed houses; those never get loot.</summary>
        public Func<Vec3, bool> IsPointClaimed;

        private readonly long worldSeed;
        private readonly Dictionary<ulong, long> cooldownUntil = new Dictionary<ulong, long>(256);
        private readonly Dictionary<ulong, uint> lastItem = new Dictionary<ulong, uint>(256);
        private readonly List<Candidate> candidates = new List<Candidate>(512);
        private readonly List<ulong> expiredKeys = new List<ulong>(64);
        private float timer;

        public LootSpawnerService(long worldSeed)
        {
            this.worldSeed = worldSeed;
        }

        public void Tick(float dt, IEnumerable<ChunkLayout> loadedChunks, List<PlayerProbe> players, AabbGrid grid,
            WorldItemRegistry registry, int maxItems, long nowUnix, Action<WorldItem> onSpawned)
        {
            timer += System.Math.Max(0f, dt);
            if (timer < SpawnIntervalSeconds) return;
            timer = 0f;
            ForgetExpired(registry, nowUnix);

            int budget = System.Math.Min(MaxSpawnsPerInterval, maxItems - registry.Count);
            if (budget <= 0) return;

            // Every point gets a score from seed, point and time; the lowest scores are tried
            // first, so the pick does not depend on chunk load order.
            candidates.Clear();
            ulong timeSalt = Pcg32.Mix64((ulong)nowUnix);
            foreach (ChunkLayout chunk in loadedChunks)
            {
                for (int i = 0; i < chunk.LootPoints.Count; i++)
                {
                    LootPoint point = chunk.LootPoints[i];
                    ulong key = PointKey(point.Position);
                    candidates.Add(new Candidate
                    {
                        Point = point,
                        Key = key,
                        Score = Pcg32.Mix64((ulong)worldSeed ^ key ^ timeSalt)
                    });
                }
            }
            candidates.Sort((a, b) => a.Score.CompareTo(b.Score));

            int spawned = 0;
            for (int c = 0; c < candidates.Count && spawned < budget; c++)
            {
                Candidate candidate = candidates[c];
                Vec3 position = candidate.Point.Position;
                if (cooldownUntil.TryGetValue(candidate.Key, out long until) && until > nowUnix) continue;
                if (lastItem.TryGetValue(candidate.Key, out uint previous) && registry.Contains(previous)) continue;
                if (IsPointClaimed != null && IsPointClaimed(position)) continue;
                if (IsWatched(position, players, grid)) continue;

                // A roll that comes up empty still puts the point on cooldown.
                cooldownUntil[candidate.Key] = nowUnix + (long)PointCooldownSeconds;
                ulong rollSeed = Pcg32.Mix64(candidate.Score);
                if (!LootTable.RollLoot(rollSeed, candidate.Point.Tier, 0, false, out string itemId, out int count)
                    || string.IsNullOrEmpty(itemId) || count <= 0)
                    continue;

                float yaw = (float)(rollSeed % 360UL);
                var item = WorldItem.At(0, itemId, count, position, yaw, nowUnix, true);
                if (!registry.Add(item)) break;
                lastItem[candidate.Key] = item.NetId;
                spawned++;
                onSpawned?.Invoke(item);
            }
        }

        /// <summary>
        /// A point is watched when a player is within PlayerBlockRadius of it, or within
        /// LineOfSightRange with a clear line from the eyes.
        /// </summary>
        private bool IsWatched(Vec3 point, List<PlayerProbe> players, AabbGrid grid)
        {
            var target = new Vec3(point.X, point.Y + ItemCenterHeight, point.Z);
            for (int i = 0; i < players.Count; i++)
            {
                Vec3 feet = players[i].Position;
                if (Vec3.Distance(feet, point) < PlayerBlockRadius) return true;
                var eye = new Vec3(feet.X, feet.Y + EyeHeight, feet.Z);
                Vec3 toPoint = target - eye;
                float distance = toPoint.Length;
                if (distance > LineOfSightRange) continue;
                // The ray stops short of the point so a box at the point itself does not hide it.
                if (!grid.Raycast(eye, toPoint, System.Math.Max(0.1f, distance - 0.3f), out RaycastHit _))
                    return true;
            }
            return false;
        }

        /// <summary>Drops cooldowns that ran out and whose item is gone.</summary>
        private void ForgetExpired(WorldItemRegistry registry, long nowUnix)
        {
            expiredKeys.Clear();
            foreach (KeyValuePair<ulong, long> entry in cooldownUntil)
            {
                if (entry.Value > nowUnix) continue;
                if (lastItem.TryGetValue(entry.Key, out uint netId) && registry.Contains(netId)) continue;
                expiredKeys.Add(entry.Key);
            }
            for (int i = 0; i < expiredKeys.Count; i++)
            {
                cooldownUntil.Remove(expiredKeys[i]);
                lastItem.Remove(expiredKeys[i]);
            }
        }

        /// <summary>Stable key of a point from its position in 10 cm steps.</summary>
        private static ulong PointKey(Vec3 position)
        {
            ulong x = (uint)(int)MathF.Round(position.X * 10f);
            ulong y = (uint)(int)MathF.Round(position.Y * 10f);
            ulong z = (uint)(int)MathF.Round(position.Z * 10f);
            return Pcg32.Mix64(Pcg32.Mix64((x << 32) | z) ^ y);
        }
    }
}
