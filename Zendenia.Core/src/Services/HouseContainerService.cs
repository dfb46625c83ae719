/*
 * Moves item stacks between a player's backpack and one container in a house. Both transfers go
 * through TryResolve, which checks the house, access, the owner-only flag and an expected
 * container version. They then check free space before changing either side, move the items, and
 * on a partial move give back what did not fit. Each move that changes the container increments
 * its Version, so a client holding an older version is refused and must reopen the container. When
 * persist is supplied, it is called after every such change, rollbacks included.
 */
using System;
using Zendenia.Core.Inventory;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Взаимное перекладывание между персональным инвентарём и контейнерами дома.
    /// Если prerequisites не выполнены, состояние не меняется.
    /// </summary>
    public sealed class HouseContainerService
    {
        private readonly OwnershipService ownership;
        private readonly InventoryService inventories;
        /// <summary>
        /// Optional callback run after the container changes; when it is null, changes are not
        /// pushed anywhere from here.
        /// </summary>
        private readonly Action persist;

        public HouseContainerService(OwnershipService ownership, InventoryService inventories, Action persist = null)
        {
            this.ownership = ownership ?? throw new ArgumentNullException(nameof(ownership));
            this.inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
            this.persist = persist;
        }

        public bool TryDeposit(PlayerRecord player, int houseId, int containerId, int inventorySlot, int count, uint expectedVersion, out string error)
        {
            error = string.Empty;
            if (!TryResolve(player, houseId, containerId, expectedVersion, out HouseRecord house, out HouseContainerRecord container, out error)) return false;

            InventoryData backpack = inventories.Ensure(player);
            // The backpack index is bounded to 0 through 59 here rather than by the slot list.
            if (backpack == null || inventorySlot < 0 || inventorySlot >= 60)
            {
                error = "Неверный слот инвентаря.";
                return false;
            }

            InventorySlot source = backpack.Slots[inventorySlot];
            // Count must be positive and no larger than the stack in the chosen slot.
            if (source.IsEmpty || count <= 0 || source.Count < count)
            {
                error = "В слоте недостаточно предметов.";
                return false;
            }

            string itemId = source.ItemId;
            // Space is checked before the backpack is touched, so a refusal here changes nothing.
            if (container.CapacityFor(itemId) < count)
            {
                error = "В хранилище нет места.";
                return false;
            }
            if (!inventories.TryRemoveAt(player, inventorySlot, count, out error)) return false;

            // If the container still takes fewer items than requested, the rest goes back to the
            // player. The version is then bumped and persisted, because the container did change.
            int stored = container.Add(itemId, count);
            if (stored != count)
            {
                inventories.TryAdd(player, itemId, count - stored, out _, out _);
                container.Version++;
                persist?.Invoke();
                error = "Не удалось положить предмет.";
                return false;
            }

            // Success bumps the version: a second request sent with version 5 after the container
            // reached 6 is refused by TryResolve.
            container.Version++;
            house.UpdatedAt = DateTime.UtcNow.ToString("o");
            persist?.Invoke();
            return true;
        }

        public bool TryWithdraw(PlayerRecord player, int houseId, int containerId, int containerSlot, int count, uint expectedVersion, out string error)
        {
            error = string.Empty;
            if (!TryResolve(player, houseId, containerId, expectedVersion, out HouseRecord house, out HouseContainerRecord container, out error)) return false;
            if (containerSlot < 0 || containerSlot >= container.Slots.Count)
            {
                error = "Неверный слот хранилища.";
                return false;
            }

            InventorySlot stored = container.Slots[containerSlot];
            if (stored.IsEmpty || count <= 0 || stored.Count < count)
            {
                error = "В слоте хранилища недостаточно предметов.";
                return false;
            }

            InventoryData backpack = inventories.Ensure(player);
            if (backpack == null)
            {
                error = "Профиль не найден.";
                return false;
            }
            string itemId = stored.ItemId;
            if (backpack.CapacityFor(itemId) < count)
            {
                error = "В инвентаре нет места.";
                return false;
            }
            // Backpack capacity was checked first, so the container slot is emptied only once the
            // items should fit.
            if (!container.TryRemoveAt(containerSlot, count, out _))
            {
                error = "Не удалось взять предмет.";
                return false;
            }
            // A partial add is treated like a failure: withdrawing 5 with only 3 added puts 2 back
            // into the container.
            if (!inventories.TryAdd(player, itemId, count, out int added, out error) || added != count)
            {
                // Откат: контейнер уже изменён, поэтому возвращаем в него
                // часть, которая не попала в инвентарь.
                container.Add(itemId, count - added);
                container.Version++;
                persist?.Invoke();
                error = "Не удалось положить предмет в инвентарь.";
                return false;
            }

            container.Version++;
            house.UpdatedAt = DateTime.UtcNow.ToString("o");
            persist?.Invoke();
            return true;
        }

        private bool TryResolve(PlayerRecord player, int houseId, int containerId, uint expectedVersion, out HouseRecord house, out HouseContainerRecord container, out string error)
        {
            house = null;
            container = null;
            error = string.Empty;
            // Checks run in a fixed order, each with its own message; a null player is reported as
            // a missing house.
            if (player == null || !ownership.TryGet(houseId, out house)) { error = $"Дом #{houseId} не найден."; return false; }
            if (!ownership.HasAccess(house, player.Id)) { error = "Это чужой дом. Хранилище недоступно."; return false; }
            container = house.FindContainer(containerId);
            if (container == null) { error = "Хранилище не найдено."; return false; }
            // Owner-only containers reject players who have access to the house but do not own it.
            if (container.OwnerOnly && house.OwnerId != player.Id) { error = "Сейф открывается только владельцем дома."; return false; }
            // An exact match is required, so any change to the container since the caller read the
            // version makes the request fail.
            if (expectedVersion != container.Version) { error = "Хранилище изменилось. Откройте его заново."; return false; }
            return true;
        }
    }
}
