/*
 * Runs the server side of items: each player's inventory (kept by InventoryService and written
 * through the backend), the items lying in the world (kept in WorldItemRegistry and saved to a
 * JSONL file), and the collision boxes of those items. Initialize loads the saved world items,
 * registers their colliders and installs the network handlers. Each request then passes through
 * TryGetRecord, calls the inventory service, and on success resends the whole inventory and
 * broadcasts world-item spawn or remove events to every client. Tick drives the timed work:
 * collider sync, held-item reconcile, cleanup, the loot spawner and a delayed save while the dirty
 * flag is set. Shutdown removes the colliders and does a final save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mirror;
using Zendenia.Core;
using Zendenia.Core.Combat;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Physics;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Серверная обработка предметов: инвентарь, подбор и выброс.
    /// </summary>
    public sealed class ServerItemSystem
    {
        /// <summary>Сколько предметов мира в одном сетевом сообщении.</summary>
        private const int SnapshotBatchSize = 64;

        /// <summary>Максимальная дистанция подбора в метрах.</summary>
        private const float PickupRange = 3.5f;

        /// <summary>Насколько далеко вперёд выбрасывается вещь.</summary>
        private const float DropDistance = 1.15f;

        /// <summary>Как часто сбрасывать журнал предметов на диск, секунд.</summary>
        private const float ItemSaveDelay = 5f;
        /// <summary>
        /// Supplies the config, the player registry, the backend, chat, world chunk layouts and the
        /// optional combat system used throughout.
        /// </summary>
        private readonly ServerRuntime runtime;
        /// <summary>
        /// The callback given to the service writes a player record through
        /// runtime.Backend.UpsertPlayer.
        /// </summary>
        private readonly InventoryService inventories;
        private readonly WorldItemRegistry worldItems = new WorldItemRegistry();
        private readonly LootSpawnerService spawner;
        private readonly WorldItemStore store;
        /// <summary>
        /// Keys are built as "action:playerId", so each request kind is throttled separately for
        /// each player.
        /// </summary>
        private readonly RateLimiter limiter = new RateLimiter(8d, 4d);
        /// <summary>
        /// Shared by the periodic cleanup and by EnforceWorldLimit. Each caller clears it first and
        /// finishes iterating the returned list before the next reuse.
        /// </summary>
        private readonly List<WorldItem> removedScratch = new List<WorldItem>(32);
        /// <summary>
        /// Rebuilt on every Tick from the current player positions and handed to the loot spawner.
        /// </summary>
        private readonly List<LootSpawnerService.PlayerProbe> probes = new List<LootSpawnerService.PlayerProbe>(24);

        /// <summary>
        /// Коробки столкновений предметов мира по их сетевому идентификатору.
        /// </summary>
        private readonly Dictionary<uint, Aabb> itemColliders = new Dictionary<uint, Aabb>(256);
        /// <summary>
        /// Collects stale collider ids first, because removing entries from itemColliders while
        /// enumerating its Keys would throw.
        /// </summary>
        private readonly List<uint> colliderIdScratch = new List<uint>(64);
        /// <summary>
        /// Counts seconds since the last save and is reset only in SaveWorldItems. The delayed save
        /// therefore fires on the first tick where dirty is set and at least 5 s have passed since
        /// the previous save.
        /// </summary>
        private float saveTimer;

        /// <summary>Таймер периодической чистки старых предметов.</summary>
        private float cleanupTimer;

        /// <summary>Темп обновления коллайдеров лута — не каждый кадр.</summary>
        private float itemColliderTimer;

        /// <summary>Не каждый кадр проверять «оружие ли в слоте».</summary>
        private float heldReconcileTimer;
        /// <summary>
        /// Set when world items change without an immediate save, such as loot spawns, cleanup,
        /// limit eviction or pickup, and cleared by SaveWorldItems.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Cached Unix seconds, refreshed every Tick. It stamps newly created world items and is
        /// the reference time for cleanup.
        /// </summary>
        private long nowUnix;
        public InventoryService Inventories => inventories;
        public WorldItemRegistry WorldItems => worldItems;
        public LootSpawnerService LootSpawner => spawner;

        /// <summary>Сколько предметов сейчас лежит на полу.</summary>
        public int WorldItemCount => worldItems.Count;

        public ServerItemSystem(ServerRuntime runtime)
        {
            // The lambdas below capture this argument, so a null check must come first.
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            inventories = new InventoryService(record =>
            {
                runtime.Backend.UpsertPlayer(record);
            });
            // Config values are clamped to minimums. For example, a spawn interval of 2 becomes 5
            // s, a point cooldown of 3 becomes 10 s, and zero items per spawn becomes 1.
            spawner = new LootSpawnerService(runtime.Config.WorldSeed)
            {
                SpawnIntervalSeconds = Mathf.Max(5f, runtime.Config.LootSpawnIntervalSeconds),
                PlayerBlockRadius = Mathf.Max(1f, runtime.Config.LootNearbyRadius),
                LineOfSightRange = Mathf.Max(1f, runtime.Config.LootSightRange),
                PointCooldownSeconds = Mathf.Max(10f, runtime.Config.LootPointCooldownSeconds),
                MaxSpawnsPerInterval = Mathf.Max(1, runtime.Config.LootItemsPerSpawn)
            };
            // World items are stored at DataDirectory/world/items.jsonl.
            store = new WorldItemStore(Path.Combine(runtime.DataDirectory, "world", "items.jsonl"));
            nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public void Initialize()
        {
            // Loading comes before SyncItemColliders so that restored items get colliders
            // immediately.
            worldItems.Load(store.Load());
            SyncItemColliders();
            // A player who becomes ready first receives the inventory, then the full world-item
            // snapshot.
            NetServices.PlayerReady = net =>
            {
                SendInventory(net);
                SendWorldItems(net);
            };
            NetServices.PlayerStopped = OnPlayerStopped;
            NetServices.InventoryRequestHandler = SendInventory;
            NetServices.WorldItemsRequestHandler = SendWorldItems;
            NetServices.MoveItemHandler = HandleMoveItem;
            NetServices.UseItemHandler = HandleUseItem;
            NetServices.DropItemHandler = HandleDropItem;
            NetServices.PickupItemHandler = HandlePickupItem;
            NetServices.QuickSlotHandler = HandleQuickSlot;
            NetServices.QuickSelectHandler = HandleSelectQuick;
            if (worldItems.Count > 0) Log.Info($"[Loot] Восстановлено предметов на земле: {worldItems.Count}");
        }

        /// <summary>
        /// Meant to be called every server frame. Every timer adds the delta clamped to zero, so a
        /// negative delta never moves a timer backwards.
        /// </summary>
        public void Tick(float deltaSeconds)
        {
            nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            itemColliderTimer += Mathf.Max(0f, deltaSeconds);
            if (itemColliderTimer >= 0.5f)
            {
                // Timers reset to zero instead of subtracting the interval, so any overshoot is
                // dropped. With 0.3 s frames, the sync fires at 0.6 s and counting restarts from
                // 0.
                itemColliderTimer = 0f;
                SyncItemColliders();
            }
            heldReconcileTimer += Mathf.Max(0f, deltaSeconds);
            if (heldReconcileTimer >= 1f)
            {
                heldReconcileTimer = 0f;
                ReconcileHeldItems();
            }
            cleanupTimer += Mathf.Max(0f, deltaSeconds);
            // WorldItemCleanupMinutes is clamped to at least 1, so 0 or a negative value gives a
            // 60 s period. The same seconds value is also passed to Cleanup together with the item
            // cap.
            var cleanupSeconds = Mathf.Max(1, runtime.Config.WorldItemCleanupMinutes) * 60f;
            if (cleanupTimer >= cleanupSeconds)
            {
                cleanupTimer = 0f;
                removedScratch.Clear();
                var removed = worldItems.Cleanup(nowUnix, (int)cleanupSeconds, Mathf.Max(1, runtime.Config.MaxWorldItems), removedScratch);
                if (removed.Count > 0)
                {
                    // Each removed item is announced to all clients. The file is saved later by
                    // the delayed save, not here.
                    for (int r = 0; r < removed.Count; r++) BroadcastRemove(removed[r].NetId);
                    dirty = true;
                }
            }

            probes.Clear();
            foreach (var net in runtime.AllPlayerNets())
            {
                if (net == null) continue;
                // Null player objects are skipped, so the probe count can be lower than the player
                // count.
                probes.Add(new LootSpawnerService.PlayerProbe(PlayerNet.ToVec3(net.transform.position)));
            }
            // The spawner gets the loaded chunk layouts, the player probes, the collision grid,
            // the registry, the cap and the current time. It reports each created item through
            // OnLootSpawned.
            spawner.Tick(
                deltaSeconds,
                runtime.World.LoadedChunkLayouts,
                probes,
                GameWorld.Collision.Grid,
                worldItems,
                Mathf.Max(1, runtime.Config.MaxWorldItems),
                nowUnix,
                OnLootSpawned);

            saveTimer += Mathf.Max(0f, deltaSeconds);
            if (dirty && saveTimer >= ItemSaveDelay) SaveWorldItems();
        }

        public void Shutdown()
        {
            // Every item collider is removed and the grid is rebuilt once afterwards. The save
            // that follows runs whether or not dirty is set.
            foreach (var id in itemColliders.Keys)
                GameWorld.Collision.RemoveDynamic(ItemKey(id));
            itemColliders.Clear();
            GameWorld.Collision.RebuildIfDirty();

            SaveWorldItems();
        }

        /// <summary>
        /// Регистрирует предметы мира как динамические коллайдеры. Короб
        /// пересобирается только когда предмет сдвинулся по горизонтали, а
        /// коллайдеры исчезнувших предметов удаляются.
        /// </summary>
        private void SyncItemColliders()
        {
            // Lets the grid rebuild run only when at least one collider was set or removed.
            bool changed = false;
            foreach (var item in worldItems.Items)
            {
                var box = WorldItemCollision.Box(item.Position);
                // Y is not compared. An item that moves from Y 1.0 to 0.5 at the same X and Z
                // keeps its old box.
                if (!itemColliders.TryGetValue(item.NetId, out var existing)
                    || existing.Min.X != box.Min.X || existing.Min.Z != box.Min.Z
                    || existing.Max.X != box.Max.X || existing.Max.Z != box.Max.Z)
                {
                    itemColliders[item.NetId] = box;
                    // Each item owns one dynamic collider entry under its own key, holding a
                    // single box.
                    GameWorld.Collision.SetDynamic(ItemKey(item.NetId), new List<Aabb> { box });
                    changed = true;
                }
            }
            colliderIdScratch.Clear();
            // Any collider whose item is no longer in the registry is stale, for example after a
            // pickup or cleanup.
            foreach (var id in itemColliders.Keys)
                if (!worldItems.Contains(id)) colliderIdScratch.Add(id);
            for (int i = 0; i < colliderIdScratch.Count; i++)
            {
                uint id = colliderIdScratch[i];
                itemColliders.Remove(id);
                GameWorld.Collision.RemoveDynamic(ItemKey(id));
                changed = true;
            }
            if (changed) GameWorld.Collision.RebuildIfDirty();
        }

        /// <summary>
        /// The same key must be produced for SetDynamic and RemoveDynamic, or a removal would miss
        /// its collider.
        /// </summary>
        private static string ItemKey(uint netId) => "item:" + netId;

        /// <summary>
        /// Writes a full snapshot of all world items, then clears the dirty flag and restarts the
        /// save timer.
        /// </summary>
        private void SaveWorldItems()
        {
            store.Save(worldItems.Snapshot());
            dirty = false;
            saveTimer = 0f;
        }

        /// <summary>
        /// Sends the whole inventory state. It returns silently if there is no connection or no
        /// player record.
        /// </summary>
        public void SendInventory(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null) return;
            var record = runtime.Players.Get(net.PlayerId);
            if (record == null) return;
            var inventory = inventories.Ensure(record);
            // The first 60 slots are flattened into three parallel arrays. Empty slots send an
            // empty id, a count of 0 and a loaded value of 0.
            var ids = new string[60];
            var counts = new int[60];
            var loaded = new int[60];
            for (int i = 0; i < 60; i++)
            {
                var slot = inventory.Slots[i];
                ids[i] = slot.IsEmpty ? string.Empty : slot.ItemId;
                counts[i] = slot.IsEmpty ? 0 : slot.Count;
                loaded[i] = slot.IsEmpty ? 0 : slot.Loaded;
            }
            // Five quick-slot entries are copied.
            var quick = new int[5];
            System.Array.Copy(inventory.Quick, quick, 5);
            // The held item is refreshed before the push, so the synced held item and weapon match
            // the inventory being sent.
            RefreshHeldItem(net, inventory);
            net.ServerPushInventory(ids, counts, loaded, quick, inventory.Version, inventory.TotalWeight(), record.Currency);
            // Combat may be absent; when present, it also sends the ammo for the active quick
            // slot.
            runtime.Combat?.SendAmmo(net, net.ActiveQuick);
        }

        /// <summary>
        /// Clamps the active quick index to 0–4, then derives the held item and the equipped weapon
        /// from the inventory and that index.
        /// </summary>
        private void RefreshHeldItem(PlayerNet net, InventoryData inventory)
        {
            if (net == null || inventory == null) return;
            net.NetworkActiveQuick = Mathf.Clamp(net.ActiveQuick, 0, 4);
            net.NetworkHeldItem = WeaponCatalog.HeldItemFor(inventory, net.ActiveQuick);
            net.NetworkEquippedWeapon = WeaponCatalog.EquippedWeaponFor(inventory, net.ActiveQuick);
        }

        /// <summary>
        /// Подстраховка от рассинхрона: активный слот мог получить оружие через
        /// другой путь (перетаскивание, подбор), и тогда нужно обновить поля игрока.
        /// </summary>
        private void ReconcileHeldItems()
        {
            // Runs every second for all connected players and skips those without a net object or
            // a record.
            foreach (var net in runtime.AllPlayerNets())
            {
                if (net == null) continue;
                var record = runtime.Players.Get(net.PlayerId);
                if (record == null) continue;
                RefreshHeldItem(net, inventories.Ensure(record));
            }
        }

        /// <summary>
        /// Sends world items in batches of 64. Only the first batch sets Reset, so the client
        /// clears its list and then appends. For example, 150 items go out as batches of 64, 64 and
        /// 22.
        /// </summary>
        public void SendWorldItems(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null) return;
            var all = worldItems.Snapshot();
            if (all.Count == 0)
            {
                // An empty world still sends one Reset message with empty arrays, so the client
                // clears any old items.
                net.connectionToClient.Send(new WorldItemsSnapshotMessage
                {
                    Reset = true,
                    Ids = new uint[0],
                    ItemIds = new string[0],
                    Counts = new int[0],
                    Positions = new Vector3[0],
                    Yaws = new float[0]
                });
                return;
            }
            for (int offset = 0; offset < all.Count; offset += SnapshotBatchSize)
            {
                int count = Math.Min(SnapshotBatchSize, all.Count - offset);
                var ids = new uint[count];
                var itemIds = new string[count];
                var counts = new int[count];
                var positions = new Vector3[count];
                var yaws = new float[count];
                for (int i = 0; i < count; i++)
                {
                    var item = all[offset + i];
                    ids[i] = item.NetId;
                    itemIds[i] = item.ItemId;
                    counts[i] = item.Count;
                    positions[i] = new Vector3(item.X, item.Y, item.Z);
                    yaws[i] = item.Yaw;
                }
                net.connectionToClient.Send(new WorldItemsSnapshotMessage
                {
                    Reset = offset == 0,
                    Ids = ids,
                    ItemIds = itemIds,
                    Counts = counts,
                    Positions = positions,
                    Yaws = yaws
                });
            }
        }

        /// <summary>
        /// The client's expected inventory version is passed to TryMove. On failure only the error
        /// text is sent, and the inventory is not resent.
        /// </summary>
        private void HandleMoveItem(PlayerNet net, int from, int to, int count, uint expectedVersion)
        {
            if (!TryGetRecord(net, "move", out var record)) return;
            if (!inventories.TryMove(record, from, to, count, expectedVersion, out var error))
            {
                Reject(net, error);
                return;
            }
            SendInventory(net);
        }

        /// <summary>
        /// After a successful use, the inventory, the body stats and a chat line listing the item's
        /// effects are sent, in that order.
        /// </summary>
        private void HandleUseItem(PlayerNet net, int slot)
        {
            if (!TryGetRecord(net, "use", out var record)) return;
            if (!inventories.TryUse(record, slot, out var def, out var error))
            {
                Reject(net, error);
                return;
            }
            SendInventory(net);
            PushBody(net, record);
            runtime.Chat.SendSystem(net, $"Использовано: {def.DisplayName}. {DescribeEffects(def)}");
        }

        /// <summary>
        /// Assigns an inventory slot to a quick-slot index through the inventory service, then
        /// resends the inventory.
        /// </summary>
        private void HandleQuickSlot(PlayerNet net, int slot, int quickIndex)
        {
            if (!TryGetRecord(net, "quick_set", out var record)) return;
            if (!inventories.TrySetQuick(record, slot, quickIndex, out var error))
            {
                Reject(net, error);
                return;
            }
            SendInventory(net);
        }

        /// <summary>
        /// Out-of-range indices are clamped. For example, 7 selects slot 4.
        /// </summary>
        private void HandleSelectQuick(PlayerNet net, int quickIndex)
        {
            if (!TryGetRecord(net, "quick_select", out var record)) return;
            int next = Mathf.Clamp(quickIndex, 0, 4);
            // Compared before the assignment. A reload is cancelled only when the active slot
            // actually changes.
            bool changed = net.ActiveQuick != next;
            net.NetworkActiveQuick = next;
            if (changed) runtime.Combat?.CancelReload(net.PlayerId);
            inventories.Ensure(record);
            // Always resent, even with no change, which also refreshes the held item.
            SendInventory(net);
            if (changed) Log.Info($"[Quick] player={net.PlayerId} active={next}");
        }

        /// <summary>
        /// The items are taken out of the inventory first. They are placed in the world only after
        /// a position is found and the world limit is enforced.
        /// </summary>
        private void HandleDropItem(PlayerNet net, int slot, int count, Vector3 aimDir)
        {
            if (!TryGetRecord(net, "drop", out var record)) return;
            if (!inventories.TryDrop(record, slot, count, out var itemId, out int dropped, out var error))
            {
                Reject(net, error);
                return;
            }
            var feet = PlayerNet.ToVec3(net.transform.position);
            var direction = ResolveDropDirection(net, aimDir);
            var position = ResolveDropPosition(feet, direction);
            // Evicts items over the cap and broadcasts their removal before the new item is added.
            EnforceWorldLimit();

            // The dropped item takes the player's yaw and is marked as not from loot.
            var item = WorldItem.At(0, itemId, dropped, position, net.Yaw, nowUnix, false);
            if (!worldItems.Add(item))
            {
                // Лимит мира: вещь возвращается в инвентарь, ничего не теряется
                inventories.TryAdd(record, itemId, dropped, out _, out _);
                SendInventory(net);
                Reject(net, "Не удалось выбросить предмет (лимит мира).");
                return;
            }
            // A drop is saved at once rather than through the delayed save.
            dirty = true;
            BroadcastSpawn(item);
            SaveWorldItems();
            SendInventory(net);
            runtime.Chat.SendSystem(net, $"Выброшено: {ItemCatalog.DisplayName(itemId)} ×{dropped}");
        }

        /// <summary>
        /// Рассыпает весь инвентарь погибшего персонажа вокруг точки смерти.
        /// Возвращает число выброшенных единиц.
        /// </summary>
        public int DropInventoryOnDeath(PlayerRecord record, Zendenia.Core.Math.Vec3 position)
        {
            // Each non-empty slot is placed on a spiral around the death point. For slot 1, the
            // angle is 137.508° and the radius is 0.35 + 0.18 = 0.53, giving an offset of about
            // (-0.39, 0.36). The radius cycles every 4 slots, and the yaw is the slot index × 23°.
            if (record == null) return 0;
            var inventory = inventories.Ensure(record);
            if (inventory == null) return 0;
            int totalDropped = 0;
            for (int s = 0; s < inventory.Slots.Count; s++)
            {
                var slot = inventory.Slots[s];
                if (slot.IsEmpty) continue;
                float angle = s * 137.508f * Mathf.Deg2Rad;
                var spot = new Zendenia.Core.Math.Vec3(
                    position.X + Mathf.Cos(angle) * (0.35f + (s % 4) * 0.18f),
                    position.Y + 0.06f,
                    position.Z + Mathf.Sin(angle) * (0.35f + (s % 4) * 0.18f));
                var worldItem = WorldItem.At(0, slot.ItemId, slot.Count, spot, s * 23f, nowUnix, false);
                // A slot is cleared only when the registry accepts its item. A rejected slot stays
                // in the inventory, and the returned total counts only the units placed.
                if (worldItems.Add(worldItem))
                {
                    BroadcastSpawn(worldItem);
                    slot.Clear();
                    totalDropped += worldItem.Count;
                }
            }
            // The version is bumped once after the loop, then Normalize runs. This method sends
            // the owner no inventory message; it only broadcasts spawns.
            inventory.Version++;
            inventory.Normalize();
            dirty = true;
            SaveWorldItems();
            return totalDropped;
        }

        /// <summary>
        /// Checks run in order: item exists, within 3.5 m of the feet, line of sight, room in the
        /// inventory, atomic take, then add.
        /// </summary>
        private void HandlePickupItem(PlayerNet net, uint netId)
        {
            if (!TryGetRecord(net, "pickup", out var record)) return;
            var item = worldItems.Get(netId);
            if (item == null)
            {
                Reject(net, "Предмет уже подобрали.");
                return;
            }
            var feet = PlayerNet.ToVec3(net.transform.position);
            if (Zendenia.Core.Math.Vec3.Distance(feet, item.Position) > PickupRange)
            {
                Reject(net, "Слишком далеко.");
                return;
            }
            // The grid is rebuilt first, so the ray sees current colliders.
            GameWorld.Collision.RebuildIfDirty();
            // The ray goes from eye height (feet + 1.6) toward a point 0.15 above the item and
            // stops 0.3 short, with a minimum length of 0.1. At a distance of 2.0, 1.7 m is cast,
            // and any hit within that rejects the pickup. When the distance is 0.05 or less, no
            // ray is cast.
            var eye = new Zendenia.Core.Math.Vec3(feet.X, feet.Y + 1.6f, feet.Z);
            var toItem = new Zendenia.Core.Math.Vec3(item.X, item.Y + 0.15f, item.Z) - eye;
            Zendenia.Core.Physics.RaycastHit hit = default;
            if (toItem.Length > 0.05f && GameWorld.Collision.Grid.Raycast(
                eye, toItem, Mathf.Max(0.1f, toItem.Length - 0.3f), ref hit))
            {
                Reject(net, "Предмет не видно.");
                return;
            }
            if (!inventories.CanAdd(record, item.ItemId, item.Count))
            {
                Reject(net, "В инвентаре нет места.");
                return;
            }
            if (!worldItems.TryTake(netId, out var taken)) // атомарная выдача: дубля быть не может
            {
                Reject(net, "Предмет уже подобрали.");
                return;
            }
            dirty = true;
            // If adding fails, the item goes back into the registry. No remove event has been
            // broadcast yet, so clients never lost it.
            if (!inventories.TryAdd(record, taken.ItemId, taken.Count, out int added, out var error))
            {
                worldItems.Add(taken);
                Reject(net, error);
                return;
            }
            BroadcastRemove(netId);
            // A partial add puts the remainder back as a new world item at the same spot, with a
            // fresh timestamp and the same FromLoot flag. For example, 10 taken and 7 added leaves
            // 3 on the ground.
            if (added < taken.Count)
            {
                var rest = WorldItem.At(0, taken.ItemId, taken.Count - added, taken.Position, taken.Yaw, nowUnix, taken.FromLoot);
                if (worldItems.Add(rest)) BroadcastSpawn(rest);
            }
            SaveWorldItems();
            SendInventory(net);
            runtime.Chat.SendSystem(net, $"Подобрано: {ItemCatalog.DisplayName(taken.ItemId)} ×{added}");
        }

        // ---------------------------------------------------------------- utils

        private bool TryGetRecord(PlayerNet net, string action, out PlayerRecord record)
        {
            record = null;
            if (net == null || net.PlayerId <= 0) return false;
            if (!limiter.TryAcquire($"{action}:{net.PlayerId}", Time.unscaledTimeAsDouble))
            {
                Reject(net, "Не так быстро.");
                return false;
            }
            record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                Reject(net, "Профиль не найден.");
                return false;
            }
            if (!DeathRules.CanAct(record))
            {
                Reject(net, "Вы мертвы. Нажмите «Возродиться».");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null or empty message sends nothing, so failures without error text are silent.
        /// </summary>
        private void Reject(PlayerNet net, string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            runtime.Chat.SendSystem(net, message);
        }

        /// <summary>
        /// A missing BodyState is created first, so the push never reads a null body. The new state
        /// is stored on the record.
        /// </summary>
        private void PushBody(PlayerNet net, PlayerRecord record)
        {
            if (record.Body == null) record.Body = new BodyState();
            net.ServerPushBody(
                record.Body.Hp,
                record.Body.Food,
                record.Body.Fatigue,
                record.Body.Warmth,
                record.Body.Morale,
                record.Body.Illness,
                record.Body.Wet,
                record.Body.Suspicion,
                record.Body.TraumaMask);
        }

        /// <summary>
        /// Ставит предмет перед игроком на <see cref="DropDistance"/>. Если там
        /// занято, пробует ближе, а если и там занято — кладёт под ноги. Высота
        /// всегда чуть выше пола.
        /// </summary>
        private static Zendenia.Core.Math.Vec3 ResolveDropPosition(Zendenia.Core.Math.Vec3 feet, Zendenia.Core.Math.Vec3 direction)
        {
            // The direction must already be horizontal and normalized. For feet at (0,0,0) facing
            // +X, the candidates are (1.15, 0.02, 0), then (0.45, 0.02, 0), then (0, 0.02, 0).
            // Each is tested 0.05 above its point.
            var preferred = new Zendenia.Core.Math.Vec3(
                feet.X + direction.X * DropDistance,
                Mathf.Max(0.02f, feet.Y + 0.02f),
                feet.Z + direction.Z * DropDistance);
            if (!GameWorld.Collision.IsBlocked(new Zendenia.Core.Math.Vec3(preferred.X, preferred.Y + 0.05f, preferred.Z), 0.2f, 0.3f))
                return preferred;
            var alternative = new Zendenia.Core.Math.Vec3(
                feet.X + direction.X * 0.45f,
                Mathf.Max(0.02f, feet.Y + 0.02f),
                feet.Z + direction.Z * 0.45f);
            if (!GameWorld.Collision.IsBlocked(new Zendenia.Core.Math.Vec3(alternative.X, alternative.Y + 0.05f, alternative.Z), 0.2f, 0.3f))
                return alternative;
            return new Zendenia.Core.Math.Vec3(feet.X, Mathf.Max(0.02f, feet.Y + 0.02f), feet.Z);
        }

        private static Zendenia.Core.Math.Vec3 ResolveDropDirection(PlayerNet net, Vector3 aimDir)
        {
            // The vertical part of the aim is dropped. If the horizontal length is below 0.01, the
            // player's yaw is used instead. A yaw of 90° gives (1, 0, 0).
            var direction = new Zendenia.Core.Math.Vec3(aimDir.x, 0f, aimDir.z);
            if (direction.LengthSquared < 0.0001f)
            {
                var yaw = net.Yaw * Mathf.Deg2Rad;
                direction = new Zendenia.Core.Math.Vec3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            }
            return direction.Normalized;
        }

        private void EnforceWorldLimit()
        {
            removedScratch.Clear();
            // The cap is clamped to at least 1. Evicted items are broadcast as removed and left
            // for the delayed save.
            var removed = worldItems.EnforceLimit(Mathf.Max(1, runtime.Config.MaxWorldItems), removedScratch);
            for (int r = 0; r < removed.Count; r++) BroadcastRemove(removed[r].NetId);
            if (removed.Count > 0) dirty = true;
        }

        /// <summary>Создаёт предмет в мире в заданной точке.</summary>
        public bool SpawnLootAt(string itemId, int count, Zendenia.Core.Math.Vec3 position, float yaw, bool fromLoot = true)
        {
            // Rejects an empty id, a non-positive count or an id missing from the catalog without
            // touching the world.
            if (string.IsNullOrEmpty(itemId) || count <= 0 || !ItemCatalog.Exists(itemId)) return false;
            EnforceWorldLimit();
            // Takes the maximum with the cached time, so the new item's timestamp is never earlier
            // than nowUnix.
            nowUnix = System.Math.Max(nowUnix, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var item = WorldItem.At(0, itemId, count, position, yaw, nowUnix, fromLoot);
            if (!worldItems.Add(item)) return false;
            dirty = true;
            BroadcastSpawn(item);
            SaveWorldItems();
            return true;
        }

        /// <summary>
        /// Spawner-created items only mark the world dirty. They are written by the delayed save in
        /// Tick, not immediately.
        /// </summary>
        private void OnLootSpawned(WorldItem item)
        {
            dirty = true;
            BroadcastSpawn(item);
        }

        private void BroadcastSpawn(WorldItem item)
        {
            if (item == null) return;
            // Sent to every client, carrying the item's id, count, position and yaw.
            NetworkServer.SendToAll(new WorldItemEventMessage
            {
                Kind = WorldItemEventKind.Spawn,
                NetId = item.NetId,
                ItemId = item.ItemId,
                Count = item.Count,
                Position = new Vector3(item.X, item.Y, item.Z),
                Yaw = item.Yaw
            });
        }

        private void BroadcastRemove(uint netId)
        {
            // Only the NetId matters here; the other fields are left empty or zero.
            NetworkServer.SendToAll(new WorldItemEventMessage
            {
                Kind = WorldItemEventKind.Remove,
                NetId = netId,
                ItemId = string.Empty,
                Count = 0,
                Position = Vector3.zero,
                Yaw = 0f
            });
        }

        /// <summary>
        /// Copies the server-side position and yaw into the record, writes it and marks the player
        /// offline. MarkOffline sits inside the try, so if the write throws, only a warning is
        /// logged and the player is not marked offline here.
        /// </summary>
        private void OnPlayerStopped(PlayerNet net)
        {
            if (net == null || net.PlayerId <= 0) return;
            var record = runtime.Players.Get(net.PlayerId);
            if (record == null) return;
            try
            {
                record.Position = net.ServerMoveState.Position;
                record.Yaw = net.Yaw;
                inventories.Ensure(record);
                runtime.Backend.UpsertPlayer(record);
                runtime.Players.MarkOffline(record.Id);
                Log.Info($"[Inventory] Сохранён профиль #{record.Id} при выходе.");
            }
            catch (Exception ex)
            {
                Log.Warn($"[Inventory] Не удалось сохранить профиль #{record.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Parts are joined with two spaces and trimmed at the end. Food 25 and HP 10 give "Сытость
        /// +25  HP +10". Illness appears only when negative and prints its own minus sign.
        /// TraumaCure bits 0–1 add the bleeding text and bits 2–3 add the fracture text.
        /// </summary>
        private static string DescribeEffects(ItemDef def)
        {
            var text = new StringBuilder(48);
            if (def.FoodRestore > 0f) text.Append($"Сытость +{def.FoodRestore:0}  ");
            if (def.HpRestore > 0f) text.Append($"HP +{def.HpRestore:0}  ");
            if (def.WarmthRestore > 0f) text.Append($"Тепло +{def.WarmthRestore:0}  ");
            if (def.IllnessRestore < 0f) text.Append($"Болезнь {def.IllnessRestore:0}  ");
            if (def.MoraleRestore > 0f) text.Append($"Мораль +{def.MoraleRestore:0}  ");
            if ((def.TraumaCure & 3) != 0) text.Append("Останавливает кровотечение.  ");
            if ((def.TraumaCure & 12) != 0) text.Append("Лечит перелом.  ");
            return text.Length == 0 ? "Эффекта нет." : text.ToString().Trim();
        }
    }
}
