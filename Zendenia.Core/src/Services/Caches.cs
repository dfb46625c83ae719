/*
 * Places loot caches for a world and manages each cache's loot and respawn state. Roll first puts
 * one tier-3 cache beside each camp. It then adds seeded random points around the spawn that avoid
 * roads, water, reserved ground and other caches, and falls back to a spiral if fewer than the
 * minimum were placed. RollLoot rebuilds a cache's contents on demand from the world seed, cache
 * id and tier instead of storing them. MarkLooted, ShouldRespawn and Respawn cycle a record's
 * looted flag and respawn hour.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.World.Generation;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Per-cache state. looted is a byte flag where 0 means available, and respawnGameHour is only
    /// read while looted is nonzero.
    /// </summary>
    [Serializable]
    public sealed class CacheRecord
    {
        public int cacheId;
        public Vec3 position;
        public byte tier; public byte looted; public float respawnGameHour;
        public CacheRecord Clone()
        {
            return new CacheRecord { cacheId = cacheId, position = position, tier = tier, looted = looted, respawnGameHour = respawnGameHour };
        }
    }

    [Serializable]
    public struct CacheStack
    {
        public string ItemId;
        public int Count;
        public CacheStack(string itemId, int count) { ItemId = itemId; Count = count; }
    }

    public sealed class CacheLoot
    {
        /// <summary>
        /// Starts empty rather than null, so a null cache still yields a usable loot object.
        /// </summary>
        public CacheStack[] Items = Array.Empty<CacheStack>();
        public bool HasNote;
    }

    public static class CacheService
    {
        /// <summary>
        /// Roll aims for 18 to 30 caches, but only the minimum is backed by the fallback spiral.
        /// </summary>
        public const int MinCaches = 18;
        public const int MaxCaches = 30;
        public const float NoteChance = 0.30f;
        public const float RespawnGameHours = 24f; public const float InteractionRange = 3.5f;
        public const int EstimatedRecordBytes = 80;
        /// <summary>
        /// Equals MaxCaches × EstimatedRecordBytes = 30 × 80.
        /// </summary>
        public static int EstimatedRamBytes { get { return 2400; } }

        /// <summary>
        /// Cache ids are assigned as result.Count + 1 at insertion, so they run 1, 2, 3… in
        /// placement order, with camps first.
        /// </summary>
        public static CacheRecord[] Roll(long worldSeed, Zendenia.Core.World.Generation.CampRecord[] camps)
        {
            // Mixes the seed with a fixed salt. The remainder 0–12 gives a target of 18–30,
            // matching MinCaches..MaxCaches.
            int target = MinCaches + (int)(Zendenia.Core.Math.Pcg32.Mix64((ulong)(worldSeed ^ 0xCA5E5L)) % 13UL);
            var result = new List<CacheRecord>(target);
            if (camps != null)
            {
                // Camp caches are placed first and stop once the target is reached. Null camp
                // entries are skipped. These caches bypass the road, water and spacing checks.
                for (int i = 0; i < camps.Length && result.Count < target; i++)
                {
                    var camp = camps[i];
                    if (camp == null) continue;
                    // Offset by (4.6, 3.4) from the camp center at height 0.
                    result.Add(new CacheRecord { cacheId = result.Count + 1, position = new Vec3(camp.center.X + 4.6f, 0f, camp.center.Z + 3.4f), tier = 3 });
                }
            }
            Vec3 spawn = CityGenerator.FindSpawn(worldSeed);
            var random = Zendenia.Core.Math.Pcg32.ForFeature(worldSeed, 202, 2, 0x0053_5441_5348L);
            int attempts = 0;
            // Capped at 512 candidates, so a crowded area can end below target.
            while (result.Count < target && attempts++ < 512)
            {
                // Converts degrees to radians. The point lies 45 to 250 units from spawn, with sin
                // on X and cos on Z, so angle 0 points along +Z.
                float angle = random.Range(0f, 360f) * 0.0174532924f;
                float distance = 45f + random.Range(0f, 205f);
                Vec3 position = new Vec3(spawn.X + (float)System.Math.Sin(angle) * distance, 0f, spawn.Z + (float)System.Math.Cos(angle) * distance);
                // Rejects points within 1.5 units of a road.
                if (RoadNetwork.DistanceToRoad(worldSeed, position.X, position.Z, out _) < 1.5f) continue;
                // TooClose checks against every cache placed so far, camp ones included.
                if (StartRegion.IsWater(position.X, position.Z) || StartRegion.IsReserved(position.X, position.Z) || TooClose(result, position)) continue;
                result.Add(new CacheRecord { cacheId = result.Count + 1, position = position, tier = (byte)random.Range(0, 4) });
            }
            // Runs only while fewer than MinCaches exist, for at most 64 steps, and skips the road
            // check.
            for (int i = 0; result.Count < MinCaches && i < 64; i++)
            {
                // Steps of 137.5° with radius 60 + 4i, so i = 0 lands 60 units along +Z from spawn
                // and i = 10 lies 100 units out. The tier cycles 0, 1, 2, 3.
                float a = i * 137.5f * 0.0174532924f;
                Vec3 p = new Vec3(spawn.X + (float)System.Math.Sin(a) * (60f + i * 4f), 0f, spawn.Z + (float)System.Math.Cos(a) * (60f + i * 4f));
                if (!StartRegion.IsWater(p.X, p.Z) && !StartRegion.IsReserved(p.X, p.Z) && !TooClose(result, p)) result.Add(new CacheRecord { cacheId = result.Count + 1, position = p, tier = (byte)(i % 4) });
            }
            return result.ToArray();
        }

        private static bool TooClose(List<CacheRecord> caches, Vec3 candidate)
        {
            // A squared distance under 49 means closer than 7 units.
            for (int i = 0; i < caches.Count; i++) if (Vec3.DistanceSquared(caches[i].position, candidate) < 49f) return true;
            return false;
        }

        /// <summary>
        /// The random stream is built only from world seed, cache id and tier, so loot is never
        /// stored. A null cache gives empty loot with no note.
        /// </summary>
        public static CacheLoot RollLoot(long worldSeed, CacheRecord cache)
        {
            var result = new CacheLoot();
            if (cache == null) return result;
            var random = Zendenia.Core.Math.Pcg32.ForFeature(worldSeed, cache.cacheId, cache.tier, 0x4C4F4F54L);
            int itemCount = 2 + random.Range(0, 3);
            var items = new List<CacheStack>(itemCount);
            for (int i = 0; i < itemCount; i++)
            {
                string itemId; int count;
                // Every slot yields one stack: a catalog item with a positive count, or else 1 to
                // 3 scrap. The fallback draws an extra number, which shifts every later draw,
                // including the note roll.
                if (LootTable.RollLoot(random.NextUInt(), cache.tier, 0, false, out itemId, out count)
                    && ItemCatalog.Exists(itemId) && count > 0) items.Add(new CacheStack(itemId, count));
                else items.Add(new CacheStack("scrap", 1 + (int)(random.NextUInt() % 3u)));
            }
            result.Items = items.ToArray();
            // Drawn after the items, so the outcome depends on how many numbers the item loop
            // consumed.
            result.HasNote = random.Chance(NoteChance);
            return result;
        }

        public static void MarkLooted(CacheRecord cache, double totalGameHours)
        {
            if (cache == null) return;
            // Stored as a float; the cache becomes respawnable 24 game hours after looting.
            cache.looted = 1; cache.respawnGameHour = (float)(totalGameHours + RespawnGameHours);
        }
        /// <summary>
        /// Null or unlooted caches never report a respawn.
        /// </summary>
        public static bool ShouldRespawn(CacheRecord cache, double totalGameHours)
        { return cache != null && cache.looted != 0 && totalGameHours >= cache.respawnGameHour; }
        /// <summary>
        /// Clears the flag and hour. Since RollLoot depends only on seed, id and tier, the
        /// respawned cache rolls the same items again.
        /// </summary>
        public static void Respawn(CacheRecord cache)
        { if (cache != null) { cache.looted = 0; cache.respawnGameHour = 0f; } }

        // chest state = (cacheId, looted, respawnHour); note text regenerated on access via NoteTemplateBank.Generate/WithCoordinates (no note RAM). Per-viewer filtering: ownerId==viewerId.
        public static bool IsBoxVisibleTo(int ownerId, int viewerId) { return ownerId > 0 && ownerId == viewerId; }
        /// <summary>
        /// Returns an empty string for a null cache. Otherwise the text is rebuilt on every call
        /// from seed, id, position and weather.
        /// </summary>
        public static string NoteTextFor(long worldSeed, CacheRecord cache, Zendenia.Core.Services.WeatherKind weather)
        { if (cache == null) return string.Empty; var tpl = NoteTemplateBank.Generate(worldSeed, cache.cacheId, cache.position, weather); return NoteTemplateBank.WithCoordinates(tpl, cache.cacheId, cache.position); }
    }
}
