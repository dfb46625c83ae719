/*
 * Holds the server-side state of survivor caches and answers client requests to open caches and
 * read notes. Initialize rolls the caches from the world seed and camps, then applies saved looted
 * and respawn state from the caches.jsonl log. Opening a cache checks that the player can act and
 * is near, then test-adds the loot to a cloned inventory so nothing is granted unless all of it
 * fits. It then grants the loot, marks the cache looted, voids notes pointing at it in the
 * inventories of connected players, persists, and broadcasts the new state. Tick checks for
 * respawns about once per real second, and every change is appended to the same log that LoadState
 * replays. Initialize must run before Tick or any handler, since it fills both caches and byId.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>Server authority for survivor caches, loot and respawn.</summary>
    public sealed class ServerCacheSystem
    {
        public static int EstimatedRamBytes { get { return CacheService.EstimatedRamBytes; } }
        /// <summary>
        /// Exposes the live array itself, so callers see and share the same records this system
        /// mutates.
        /// </summary>
        public CacheRecord[] Caches { get { return caches; } }

        private readonly ServerRuntime runtime;
        private CacheRecord[] caches = Array.Empty<CacheRecord>();
        /// <summary>
        /// Maps cacheId to the same record objects held in caches, so a change made through either
        /// one shows in both.
        /// </summary>
        private readonly Dictionary<int, CacheRecord> byId =
            new Dictionary<int, CacheRecord>(32);
        /// <summary>
        /// Seconds gathered since the last respawn scan.
        /// </summary>
        private float respawnTimer;

        public ServerCacheSystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public void Initialize()
        {
            CampRecord[] camps = CampGen.EnsureCamps(runtime.Config.WorldSeed);
            caches = CacheService.Roll(runtime.Config.WorldSeed, camps);
            byId.Clear();
            // If two rolled caches share an id, the later one in the array takes the dictionary
            // entry.
            for (var i = 0; i < caches.Length; i++) byId[caches[i].cacheId] = caches[i];
            LoadState();

            // The false argument lets these handlers receive messages before the connection is
            // authenticated, so each handler resolves the player itself and returns quietly when
            // it finds none.
            NetworkServer.RegisterHandler<CacheOpenMessage>(OnOpen, false);
            NetworkServer.RegisterHandler<NoteReadRequestMessage>(OnReadNote, false);

            Action<PlayerNet> previousReady = NetServices.PlayerReady;
            // Wraps whatever handler was already set, so earlier subscribers still run first and
            // the joining player then gets the state of every cache.
            NetServices.PlayerReady = (PlayerNet net) =>
            {
                previousReady?.Invoke(net);
                SendAll(net);
            };
        }

        public void Shutdown()
        {
            NetworkServer.UnregisterHandler<CacheOpenMessage>();
            NetworkServer.UnregisterHandler<NoteReadRequestMessage>();
        }

        /// <summary>
        /// Saved lines are applied in list order, so a later entry for a cacheId overwrites an
        /// earlier one. Null entries and ids absent from the current roll are skipped, and only
        /// looted and respawnGameHour are copied onto the live record.
        /// </summary>
        private void LoadState()
        {
            List<CacheRecord> saved = runtime.Meta.LoadJsonLines<CacheRecord>("caches.jsonl");
            for (var i = 0; i < saved.Count; i++)
            {
                CacheRecord state = saved[i];
                if (state == null || !byId.TryGetValue(state.cacheId, out CacheRecord live))
                    continue;
                live.looted = state.looted;
                live.respawnGameHour = state.respawnGameHour;
            }
        }

        // ------------------------------------------------------------------
        // Respawn.
        // ------------------------------------------------------------------

        public void Tick(float deltaSeconds)
        {
            if (runtime.Clock == null) return;
            // Negative deltas are clamped to zero. The timer is reset to zero rather than reduced
            // by one, so leftover time is dropped: with 0.4 s frames it reads 0.4, 0.8, 1.2, then
            // scans and restarts at 0.
            respawnTimer += Mathf.Max(0f, deltaSeconds);
            if (respawnTimer < 1f) return;
            respawnTimer = 0f;

            double hours = runtime.Clock.TotalGameHours;
            for (var i = 0; i < caches.Length; i++)
            {
                CacheRecord cache = caches[i];
                if (!CacheService.ShouldRespawn(cache, hours)) continue;
                CacheService.Respawn(cache);
                // Each respawn appends a fresh log line, so LoadState sees the cache as restored
                // after a restart.
                runtime.Meta.AppendJsonLine("caches.jsonl", cache);
                BroadcastState(cache);
            }
        }

        // ------------------------------------------------------------------
        // Opening.
        // ------------------------------------------------------------------

        private void OnOpen(NetworkConnectionToClient conn, CacheOpenMessage message)
        {
            PlayerNet net = PlayerNet.FromConnection(conn);
            if (net == null) return;
            PlayerRecord player = runtime.Players.Get(net.PlayerId);
            if (player == null) return;
            if (!DeathRules.CanAct(player)) { Reply(net, "Вы мертвы. Нажмите «Возродиться»."); return; }

            if (!byId.TryGetValue(message.CacheId, out CacheRecord cache))
            {
                Reply(net, "Тайник не найден.");
                return;
            }
            float dist = Vec3.Distance(
                PlayerNet.ToVec3(net.transform.position), cache.position);
            // The player must be within 4 world units of the cache.
            if (dist > 4f) { Reply(net, "Подойдите к тайнику ближе."); return; }

            if (cache.looted != 0)
            {
                // Without a clock the current hour counts as 0, so the wait shown is the full
                // respawnGameHour. Example: respawn at 30 and clock at 27.6 gives 2.4, which the
                // format shows as 2, and a negative wait shows as 0.
                double left = cache.respawnGameHour - (runtime.Clock != null
                    ? runtime.Clock.TotalGameHours : 0);
                Reply(net, $"Тайник уже обыскан. Он обновится через {Mathf.Max(0f, (float)left):0} игровых часов.");
                return;
            }

            InventoryData inv = runtime.Items.Inventories.Ensure(player);
            CacheLoot loot = CacheService.RollLoot(runtime.Config.WorldSeed, cache);

            // The note target is picked before anything is granted, but the target only has to be
            // unlooted at this moment.
            CacheRecord note = loot.HasNote ? PickNoteTarget(cache) : null;

            // All items are test-added to a copy, so a failed fit leaves the real inventory
            // untouched. A stack counts as fitting only when Add reports its whole count.
            InventoryData staged = inv.Clone();
            bool fits = true;
            for (var i = 0; i < loot.Items.Length; i++)
            {
                CacheStack stack = loot.Items[i];
                if (staged.Add(stack.ItemId, stack.Count) != stack.Count) fits = false;
            }

            if (fits && note != null && staged.AddNote(note.cacheId) < 0) fits = false;

            if (!fits)
            {
                Reply(net, "В инвентаре нет места для содержимого тайника.");
                return;
            }

            var added = new List<NetItemStack>(loot.Items.Length + 1);
            for (var i = 0; i < loot.Items.Length; i++)
            {
                CacheStack stack = loot.Items[i];
                // The real pass skips empty stacks and unknown item ids, while the staging pass
                // did not, and only positive additions are listed for the client.
                if (stack.Count <= 0 || !ItemCatalog.Exists(stack.ItemId)) continue;
                int added0 = inv.Add(stack.ItemId, stack.Count);
                if (added0 > 0) added.Add(new NetItemStack { ItemId = stack.ItemId, Count = added0 });
            }

            string noteText = string.Empty;
            if (note != null && inv.AddNote(note.cacheId) >= 0)
            {
                player.LastNoteCacheId = note.cacheId;
                noteText = CacheService.NoteTextFor(runtime.Config.WorldSeed, note,
                    Weather());
                // The note is listed as one extra entry, so the count in the final reply includes
                // it.
                added.Add(new NetItemStack { ItemId = "note_survivor", Count = 1 });
            }

            inv.Version++;
            CacheService.MarkLooted(cache, runtime.Clock != null
                ? runtime.Clock.TotalGameHours : 0);
            // This runs after the new note is added, and that note points at a different cache, so
            // only notes for the opened cache are voided, the opener's included.
            RemoveNotesForCacheEverywhere(cache.cacheId);

            runtime.Backend.UpsertPlayer(player);
            runtime.Meta.AppendJsonLine("caches.jsonl", cache);
            runtime.Items.SendInventory(net);
            BroadcastState(cache);

            net.connectionToClient.Send(new CacheLootMessage
            {
                CacheId = cache.cacheId,
                Items = added.ToArray(),
                HasNote = noteText.Length > 0,
                NoteText = noteText,
                Position = ToVector3(cache.position)
            });
            // The reader shows the note with the cache it points to, as a read with N does.
            if (noteText.Length > 0)
                net.connectionToClient.Send(new NoteTextMessage { Text = noteText, CacheId = note.cacheId, X = note.position.X, Z = note.position.Z, HasCache = true });

            Reply(net, $"Тайник #{cache.cacheId} раскопан: {added.Count} вид(ов) добычи.");
        }

        /// <summary>
        /// Walks the array in a ring from the source's position and returns the first other
        /// unlooted cache. Example: with 5 caches and the source at index 3, it tries 4, 0, 1, 2.
        /// It returns null with fewer than two caches or when all others are looted, and starts
        /// from index 0 if the source is not in the array.
        /// </summary>
        private CacheRecord PickNoteTarget(CacheRecord source)
        {
            if (source == null || caches.Length < 2) return null;
            int start = 0;
            for (var i = 0; i < caches.Length; i++)
                if (caches[i] == source) { start = i; break; }
            for (var step = 1; step < caches.Length; step++)
            {
                CacheRecord candidate = caches[(start + step) % caches.Length];
                if (candidate != source && candidate.looted == 0) return candidate;
            }
            return null;
        }

        // Найденный тайник погашает запись о нём у тех, кто её уже успел подобрать.
        private void RemoveNotesForCacheEverywhere(int cacheId)
        {
            // An id of 0 or below marks a note with no coordinates, so there is nothing to void.
            if (cacheId <= 0) return;
            // Only players with a live connection are visited.
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                if (net == null) continue;
                PlayerRecord player = runtime.Players.Get(net.PlayerId);
                if (player == null) continue;
                InventoryData inv = runtime.Items.Inventories.Ensure(player);
                if (inv.RemoveNotesForCache(cacheId) <= 0) continue;
                inv.Version++;
                runtime.Backend.UpsertPlayer(player);
                runtime.Items.SendInventory(net);
                Reply(net, "Записка истлела: тайник уже найден.");
            }
        }

        // ------------------------------------------------------------------
        // Notes.
        // ------------------------------------------------------------------

        private void OnReadNote(NetworkConnectionToClient conn, NoteReadRequestMessage message)
        {
            PlayerNet net = PlayerNet.FromConnection(conn);
            if (net == null) return;
            PlayerRecord player = runtime.Players.Get(net.PlayerId);
            if (player == null) return;
            if (!DeathRules.CanAct(player)) { Reply(net, "Вы мертвы. Нажмите «Возродиться»."); return; }

            InventoryData inv = runtime.Items.Inventories.Ensure(player);
            if (inv.CountOf("note_survivor") <= 0)
            {
                Reply(net, "У вас нет записок выживших.");
                return;
            }

            // Выбирать записку можно по слоту — иначе всегда читается первая.
            int cacheId = 0;
            // A slot index outside the inventory, such as -1, falls through to the search below.
            if (message.Slot >= 0 && message.Slot < inv.Slots.Count)
            {
                InventorySlot slot = inv.Slots[message.Slot];
                if (slot.IsEmpty || slot.ItemId != "note_survivor")
                {
                    Reply(net, "В этом слоте не записка.");
                    return;
                }
                cacheId = slot.NoteCacheId;
            }
            // Если слот не указан — берём первую записку с координатами.
            else
            {
                for (var i = 0; i < inv.Slots.Count; i++)
                {
                    InventorySlot slot = inv.Slots[i];
                    if (slot.IsEmpty || slot.ItemId != "note_survivor") continue;
                    if (slot.NoteCacheId <= 0) continue;

                    cacheId = slot.NoteCacheId;
                    break;
                }
            }

            if (cacheId <= 0)
            {
                // A note with no coordinates is discarded only when it was picked by slot. When
                // searching found nothing, nothing is cleared.
                if (message.Slot >= 0 && message.Slot < inv.Slots.Count)
                {
                    inv.Slots[message.Slot].Clear();
                    inv.Version++;
                    runtime.Backend.UpsertPlayer(player);
                    runtime.Items.SendInventory(net);
                }

                Reply(net, "У записки нет координат — она выброшена.");
                return;
            }

            // A missing or already looted target voids every note for that id held by this player,
            // not just the one that was read.
            if (!byId.TryGetValue(cacheId, out CacheRecord cache) || cache.looted != 0)
            {
                if (inv.RemoveNotesForCache(cacheId) > 0)
                {
                    inv.Version++;
                    runtime.Backend.UpsertPlayer(player);
                    runtime.Items.SendInventory(net);
                }

                Reply(net, "Тайник по этой записке уже найден.");
                return;
            }

            // Reading records this cache as the player's last note target, as opening a cache that
            // gives a note does. The record is not saved here.
            player.LastNoteCacheId = cacheId;
            string text = CacheService.NoteTextFor(runtime.Config.WorldSeed, cache, Weather());
            net.connectionToClient.Send(new NoteTextMessage
            {
                Text = text,
                CacheId = cache.cacheId,
                X = cache.position.X,
                Z = cache.position.Z,
                HasCache = true
            });
        }

        // ------------------------------------------------------------------
        // Sync.
        // ------------------------------------------------------------------

        private void SendAll(PlayerNet net)
        {
            // Sends one state message per cache, as each player becomes ready.
            if (net?.connectionToClient == null) return;
            for (var i = 0; i < caches.Length; i++)
                net.connectionToClient.Send(new CacheStateMessage
                {
                    CacheId = caches[i].cacheId,
                    State = caches[i].looted
                });
        }

        /// <summary>
        /// Sends the cache's looted state to every connected player, skipping null entries and
        /// missing connections.
        /// </summary>
        private void BroadcastState(CacheRecord cache)
        {
            var message = new CacheStateMessage { CacheId = cache.cacheId, State = cache.looted };
            foreach (PlayerNet net in runtime.AllPlayerNets())
                net?.connectionToClient?.Send(message);
        }

        private WeatherKind Weather()
        {
            // Without a clock, note text is built for clear weather.
            return runtime.Clock == null ? WeatherKind.Clear : runtime.Clock.Weather;
        }

        private static Vector3 ToVector3(Vec3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// Does nothing when the player or its connection is null.
        /// </summary>
        private static void Reply(PlayerNet net, string text)
        {
            net?.connectionToClient?.Send(new NotificationMessage { Text = text });
        }
    }
}
