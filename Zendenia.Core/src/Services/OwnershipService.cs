/*
 * Keeps the registry of houses, which are buildings claimed by installing a reinforced door, and
 * runs the player actions on them: claiming and unclaiming, door toggling, guests, transfer,
 * placing containers and structures, rain barrels and stall trading. Houses are indexed twice, by
 * house id and by building id, and Load rebuilds both indexes and the id counter from saved
 * records before other calls are made. Each mutating method checks its preconditions in a fixed
 * order and returns false with a player-facing error on the first failure. It changes the
 * HouseRecord in place only after the inventory step succeeds, then stamps UpdatedAt and calls the
 * persist callback. Door, placement and barrel actions share HasAccess, while stall listing,
 * payouts, guests and transfer demand the exact owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Physics;
using Zendenia.Core.World.Generation;

namespace Zendenia.Core.Services
{
    // Дом — ровно одна укреплённая дверь. Владелец — кто её установил. Закрытая
    // дверь защищает интерьер клиентской физикой.
    public sealed class OwnershipService
    {
        /// <summary>
        /// Checked in TryClaim and TryTransfer against the count from HousesOf, and also caps the
        /// door tier that RequiredDoorTier can ask for.
        /// </summary>
        public const int MaxHousesPerPlayer = 3;
        /// <summary>
        /// Compared with house.Structures.Count in TryPlaceStructure, so interior modules and
        /// outdoor structures share this one budget.
        /// </summary>
        public const int MaxStructuresPerHouse = 6;
        /// <summary>
        /// Enforced only when a guest is added. TryTransfer empties the list, so a transferred
        /// house starts with no guests.
        /// </summary>
        public const int MaxGuestsPerHouse = 3;
        /// <summary>
        /// Horizontal metres between the player and a doorway. It bounds the automatic
        /// nearest-doorway pick and is re-checked for an explicitly given doorway index.
        /// </summary>
        public const float ClaimRange = 2f;          // Игрок у дверного проёма
        /// <summary>
        /// Outdoor structures may stand anywhere inside the house bounds grown by this many metres
        /// on X and Z only.
        /// </summary>
        public const float StructureRadius = 8f;     // Отступ от границ дома
        /// <summary>
        /// Serves twice: as the depth of the closed door collider in DoorAabb, and as the clearance
        /// ring around the walls that outdoor structures must not overlap.
        /// </summary>
        public const float DoorThickness = 0.15f;    // толщина дверной панели

        // Множитель пошлины с продаж в лавке по территории дома (владелец, центр дома); null — ×1.
        public static Func<int, Zendenia.Core.Math.Vec3, float> TerritoryTaxMultiplier;

        /// <summary>
        /// Every item cost, refund and payout in this class goes through this service, and Ensure
        /// is used to get a player's inventory data.
        /// </summary>
        private readonly InventoryService inventories;
        /// <summary>
        /// Optional save callback. It takes no arguments and is invoked after each successful
        /// mutation through Persist, so it must save whatever state it covers as a whole.
        /// </summary>
        private readonly Action persist;

        // Доступ членов группы к дому; возвращает true, если игрок имеет доступ через группу.
        public Func<HouseRecord, int, bool> GroupAccessHook;

        /// <summary>
        /// Primary index by house id. While the state is kept in sync, every house with a non-zero
        /// BuildingId here also sits in byBuilding. Load, TryClaim, AddPublicHouse and TryUnclaim
        /// update the two maps together, and a house on building id 0 is stored only here.
        /// </summary>
        private readonly Dictionary<int, HouseRecord> houses = new Dictionary<int, HouseRecord>(64);
        private readonly Dictionary<uint, HouseRecord> byBuilding = new Dictionary<uint, HouseRecord>(64);
        /// <summary>
        /// Next id to hand out. Load sets it to the highest loaded id plus one: ids 3 and 7 give 8.
        /// Ids of unclaimed houses are not handed out again.
        /// </summary>
        private int nextHouseId = 1;

        /// <summary>
        /// Only the inventory service is used right away. When persist is null, changes stay in
        /// memory until some other code saves them.
        /// </summary>
        public OwnershipService(InventoryService inventories, Action persist = null)
        {
            this.inventories = inventories;
            this.persist = persist;
        }

        /// <summary>
        /// Returns the dictionary's live value view, not a copy. Claiming or unclaiming while a
        /// caller enumerates it makes the enumeration throw.
        /// </summary>
        public IReadOnlyCollection<HouseRecord> All => houses.Values;
        public int Count => houses.Count;

        /// <summary>
        /// Replaces all state. It normalizes every null list on each record to an empty one, so the
        /// other methods can call Guests.Contains, Structures.Count and similar without null
        /// checks.
        /// </summary>
        public void Load(IEnumerable<HouseRecord> records)
        {
            houses.Clear();
            byBuilding.Clear();
            nextHouseId = 1;
            // A null sequence leaves an empty registry with the counter reset to 1.
            if (records == null)
                return;
            // Records are dropped when null, when their id is not positive, or when they have no
            // positive owner and are not public camps.
            foreach (HouseRecord record in records)
            {
                // Camp houses have no owner (OwnerId 0) and are kept too.
                if (record == null || record.Id <= 0 || (record.OwnerId <= 0 && !record.PublicCamp))
                    continue;
                // Replacing null lists here keeps the guest, placement, payout and doorway code
                // free of null checks later.
                record.Guests = record.Guests ?? new List<int>();
                record.Containers = record.Containers ?? new List<HouseContainerRecord>();
                record.Structures = record.Structures ?? new List<HouseStructureRecord>();
                record.PendingPayout = record.PendingPayout ?? new List<InventorySlot>();
                record.Doorways = record.Doorways ?? new List<Vec3>();
                for (int i = 0; i < record.Containers.Count; i++)
                    record.Containers[i]?.EnsureShape();
                // Stalls get exactly eight listing slots here, so stall methods can index a slot
                // once its range is checked.
                for (int i = 0; i < record.Structures.Count; i++)
                {
                    HouseStructureRecord structure = record.Structures[i];
                    if (structure != null && structure.Kind == HouseStructureKind.Stall)
                        EnsureStallShape(structure);
                }
                // With duplicate ids, the later record overwrites the earlier one in both maps.
                houses[record.Id] = record;
                // Building id 0 is never put in the building index.
                if (record.BuildingId != 0)
                    byBuilding[record.BuildingId] = record;
                // Ids are not required to be contiguous; only the maximum matters for the counter.
                if (record.Id >= nextHouseId)
                    nextHouseId = record.Id + 1;
            }
        }

        public bool TryGet(int houseId, out HouseRecord house) => houses.TryGetValue(houseId, out house);

        public bool TryGetByBuilding(uint buildingId, out HouseRecord house) => byBuilding.TryGetValue(buildingId, out house);

        /// <summary>
        /// Returns null for an unknown id instead of throwing. The placement, barrel and stall
        /// methods rely on this and report a missing house.
        /// </summary>
        public HouseRecord Get(int houseId) => houses.TryGetValue(houseId, out HouseRecord house) ? house : null;

        // Лежит ли точка внутри какого-либо дома.
        public bool IsPointClaimed(Vec3 point) => TryGetHouseAt(point) != null;

        // Дом, содержащий точку.
        public HouseRecord TryGetHouseAt(Vec3 point)
        {
            // Linear scan of all houses that returns the first one whose Contains accepts the
            // point. When bounds overlap, which house wins depends on dictionary order, which is
            // not defined.
            foreach (HouseRecord house in houses.Values)
            {
                if (house.Contains(point))
                    return house;
            }
            return null;
        }

        // Ближайший дом (горизонтальная дистанция до bounds), опционально только заданного владельца.
        public HouseRecord FindNearestHouse(Vec3 point, float maxDistance, int ownerId = -1)
        {
            // A house counts only if its distance is at most maxDistance, and null comes back when
            // none qualifies.
            HouseRecord best = null;
            float bestDist = maxDistance;
            foreach (HouseRecord house in houses.Values)
            {
                // Any ownerId of 0 or less turns the filter off, including the default -1.
                if (ownerId > 0 && house.OwnerId != ownerId)
                    continue;
                float dist = HorizontalDistanceToBounds(house.Bounds, point);
                // Because of <=, a later house at an equal distance replaces an earlier one. A
                // point inside several houses scores 0 for each of them.
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    best = house;
                }
            }
            return best;
        }

        /// <summary>
        /// Scans every house and returns a new list sorted by ascending id. Its Count is the house
        /// total used for limits and door tiers. HousesOf(0) returns the ownerless camp houses.
        /// </summary>
        public List<HouseRecord> HousesOf(int ownerId)
        {
            var result = new List<HouseRecord>(4);
            foreach (HouseRecord house in houses.Values)
            {
                if (house.OwnerId == ownerId)
                    result.Add(house);
            }
            result.Sort((a, b) => a.Id.CompareTo(b.Id));
            return result;
        }

        // Владелец дома.
        public bool IsOwner(HouseRecord house, int playerId) => house != null && house.OwnerId == playerId;

        // Доступ = лагерный дом (для всех), владелец, гость (до 3) или член группы через GroupAccessHook.
        public bool HasAccess(HouseRecord house, int playerId)
        {
            // A player id of 0 or less is refused before anything else, even for camp houses.
            if (house == null || playerId <= 0)
                return false;
            if (house.PublicCamp)
                return true;
            if (house.OwnerId == playerId)
                return true;
            if (house.Guests != null && house.Guests.Contains(playerId))
                return true;
            // The group hook is asked last and only when one is set, so the cheaper local checks
            // win first.
            return GroupAccessHook != null && GroupAccessHook(house, playerId);
        }

        // Каждый следующий дом требует дверь ступенью выше.
        public static int RequiredDoorTier(int alreadyOwned) => System.Math.Min(3, alreadyOwned + 1);

        // Лимит хранилищ дома — 4 плюс 2 за каждую ступень двери.
        public int MaxContainersFor(int doorTier) => 4 + System.Math.Max(1, System.Math.Min(3, doorTier)) * 2;

        /// <summary>
        /// The steps run in this order: profile, building state, existing claim, house limit,
        /// doorway, distance, door item, then removal of the door from the inventory. The door
        /// leaves the inventory before the house is created, and no step after that removal can
        /// fail. On success the house is registered in both maps and saved.
        /// </summary>
        public bool TryClaim(PlayerRecord player, BuildingRecord building, int doorwayIndex,
            string doorItemId, Vec3 playerPosition, out HouseRecord house, out string error)
        {
            house = null;
            error = string.Empty;
            if (player == null || player.Id <= 0) { error = "Профиль не найден."; return false; }
            if (building == null) { error = "Рядом нет подходящего здания."; return false; }
            if (building.IsRuined) { error = "В развалинах нельзя установить укреплённую дверь — рухнувшие стены не удержат замок."; return false; }
            // A building already in the index is refused whether it is owned or a camp; only the
            // error text differs.
            if (byBuilding.TryGetValue(building.Id, out HouseRecord existing)) { error = existing != null && existing.PublicCamp ? "Дома в лагерях открыты для всех — их нельзя захватить." : "В этом доме уже установлена дверь."; return false; }

            // Owned count decides the tier: 0 houses need tier 1, 1 house needs tier 2, 2 houses
            // need tier 3. At 3 houses the limit check has already refused.
            int ownedBefore = HousesOf(player.Id).Count;
            if (ownedBefore >= MaxHousesPerPlayer) { error = $"Лимит домов: {MaxHousesPerPlayer}. Сначала продайте или снесите дом (/unclaim)."; return false; }
            int requiredTier = RequiredDoorTier(ownedBefore);

            DoorwayRecord[] doorways = building.Doorways ?? Array.Empty<DoorwayRecord>();
            if (doorways.Length == 0) { error = "В здании нет дверных проёмов."; return false; }
            // A negative index means the caller picks no doorway, and the nearest one within
            // ClaimRange is chosen.
            if (doorwayIndex < 0)
            {
                doorwayIndex = NearestDoorway(doorways, playerPosition, ClaimRange);
                if (doorwayIndex < 0) { error = "Подойдите к пустому дверному проёму (не дальше 2 м)."; return false; }
            }
            // An explicit index is range-checked here. The distance test below runs for both
            // explicit and automatic picks.
            if (doorwayIndex >= doorways.Length) { error = "Неверный дверной проём."; return false; }
            DoorwayRecord doorway = doorways[doorwayIndex];
            if (HorizontalDistance(doorway.Position, playerPosition) > ClaimRange)
            { error = "Слишком далеко от дверного проёма."; return false; }

            InventoryData inventory = inventories.Ensure(player);
            if (inventory == null) { error = "Профиль не найден."; return false; }

            // Нужна укреплённая дверь — указанная или первая подходящая из инвентаря.
            if (string.IsNullOrEmpty(doorItemId))
            {
                // With no item given, the lowest-tier door the player holds that still meets the
                // required tier is chosen.
                doorItemId = FindBestDoor(inventory, requiredTier);
                if (string.IsNullOrEmpty(doorItemId))
                {
                    error = requiredTier <= 1
                        ? "Нужна укреплённая дверь I."
                        : $"Для {Ordinal(ownedBefore + 1)} дома нужна укреплённая дверь {Roman(requiredTier)}.";
                    return false;
                }
            }
            // An explicitly named item is only checked for being a door of a sufficient tier.
            // Whether the player holds it is left to TryRemoveItem, whose error is then returned.
            int tier = HouseItems.DoorTierOf(doorItemId);
            if (tier <= 0) { error = "Этот предмет не является дверью."; return false; }
            // Дверь должна быть не ниже требуемой ступени.
            if (tier < requiredTier)
            { error = $"Для {Ordinal(ownedBefore + 1)} дома нужна укреплённая дверь {Roman(requiredTier)} (дверь {Roman(tier)} не подходит)."; return false; }

            // Removing the door is the last step that can fail. A failure leaves everything
            // unchanged, and the inventory service's error goes back to the caller.
            if (!inventories.TryRemoveItem(player, doorItemId, 1, out error))
                return false;

            // The id is taken only here, so failed claims do not use up ids. A doorway width or
            // height of 0.1 or less falls back to a 1 by 2 m door.
            house = new HouseRecord
            {
                Id = nextHouseId++,
                OwnerId = player.Id,
                OwnerName = player.Name,
                ChunkKey = $"{building.ChunkX}_{building.ChunkZ}",
                BuildingId = building.Id,
                DoorwayIndex = doorwayIndex,
                DoorTier = tier,
                DoorHp = HouseItems.DoorHpOfTier(tier),
                DoorOpen = false,
                DoorPosition = doorway.Position,
                DoorFacing = doorway.Facing,
                DoorWidth = doorway.Width > 0.1f ? doorway.Width : 1f,
                DoorHeight = doorway.Height > 0.1f ? doorway.Height : 2f,
                Bounds = building.Bounds,
                CreatedAt = NowIso(),
                UpdatedAt = NowIso()
            };
            // Все дверные проёмы здания — их нельзя перекрывать мебелью и структурами.
            if (doorways != null)
                for (int di = 0; di < doorways.Length; di++)
                    house.Doorways.Add(doorways[di].Position);
            // Building bounds flat on X or Z are replaced by the footprint, from ground 0 up to
            // the roof top but at least 3 m. A roof top of 2.5 gives a 3 m tall box.
            if (house.Bounds.Max.X <= house.Bounds.Min.X || house.Bounds.Max.Z <= house.Bounds.Min.Z)
            {
                house.Bounds = new Aabb(
                    new Vec3(building.Footprint.X, 0f, building.Footprint.Z),
                    new Vec3(building.Footprint.MaxX, System.Math.Max(3f, building.RoofTop), building.Footprint.MaxZ));
            }
            // The player's list keeps house ids as invariant-culture strings, and the same token
            // is not added twice.
            player.Houses = player.Houses ?? new List<string>();
            string idToken = house.Id.ToString(CultureInfo.InvariantCulture);
            if (!player.Houses.Contains(idToken))
                player.Houses.Add(idToken);
            // Both indexes are updated before saving, so lookups by id and by building agree right
            // away.
            houses[house.Id] = house;
            if (building.Id != 0)
                byBuilding[building.Id] = house;
            Persist();
            return true;
        }

        // Лагерный дом открыт для всех, дверь ему выдаёт сам мир.
        // tier 1-3 — ступень двери; doorOpen — начальное состояние двери.
        public HouseRecord AddPublicHouse(BuildingRecord building, string ownerName, int doorTier = 1, bool doorOpen = true)
        {
            // Returns null for a missing building or a building without doorways.
            if (building == null)
                return null;
            // Idempotent: when the building is already indexed, that house comes back unchanged,
            // even if a player owns it.
            if (byBuilding.TryGetValue(building.Id, out HouseRecord existing))
                return existing;
            DoorwayRecord[] doorways = building.Doorways ?? Array.Empty<DoorwayRecord>();
            if (doorways.Length == 0)
                return null;
            // Camp houses always use the first doorway as their door.
            DoorwayRecord doorway = doorways[0];
            // Out-of-range tiers are clamped: 0 becomes 1 and 5 becomes 3.
            int tier = System.Math.Max(1, System.Math.Min(3, doorTier));
            var house = new HouseRecord
            {
                Id = nextHouseId++, OwnerId = 0, OwnerName = ownerName ?? "Лагерь", PublicCamp = true,
                ChunkKey = $"{building.ChunkX}_{building.ChunkZ}", BuildingId = building.Id,
                DoorwayIndex = 0, DoorTier = tier, DoorHp = HouseItems.DoorHpOfTier(tier),
                DoorOpen = doorOpen, DoorPosition = doorway.Position, DoorFacing = doorway.Facing,
                DoorWidth = doorway.Width > 0.1f ? doorway.Width : 1f, DoorHeight = doorway.Height > 0.1f ? doorway.Height : 2f,
                Bounds = building.Bounds, CreatedAt = NowIso(), UpdatedAt = NowIso()
            };
            // Every doorway is recorded so BlocksDoorway keeps all entrances clear, not just the
            // door.
            for (int i = 0; i < doorways.Length; i++)
                house.Doorways.Add(doorways[i].Position);
            // Same fallback as in TryClaim when the building's bounds are flat.
            if (house.Bounds.Max.X <= house.Bounds.Min.X || house.Bounds.Max.Z <= house.Bounds.Min.Z)
            {
                house.Bounds = new Aabb(
                    new Vec3(building.Footprint.X, 0f, building.Footprint.Z),
                    new Vec3(building.Footprint.MaxX, System.Math.Max(3f, building.RoofTop), building.Footprint.MaxZ));
            }
            houses[house.Id] = house;
            if (building.Id != 0)
                byBuilding[building.Id] = house;
            Persist();
            return house;
        }

        // FindByBuilding — поиск без создания.
        public HouseRecord FindByBuilding(uint buildingId)
        {
            // Same lookup as TryGetByBuilding, but returns null instead of using an out parameter.
            return byBuilding.TryGetValue(buildingId, out HouseRecord h) ? h : null;
        }

        // Снести дом — не возвращается даже дверь.
        // Лагерный дом (OwnerId=0, создан автообустройством) может снести только admin.
        public bool TryUnclaim(PlayerRecord actor, bool admin, int houseId,
            out HouseRecord removed, out string error)
        {
            // When admin is true, the owner check is skipped. Otherwise only the actor whose id
            // equals OwnerId may remove the house. Nothing is refunded.
            removed = null;
            error = string.Empty;
            if (!houses.TryGetValue(houseId, out HouseRecord house))
            { error = $"Дом #{houseId} не найден."; return false; }
            if (!admin)
            {
                if (actor == null || actor.Id != house.OwnerId)
                { error = "Снести дом может только владелец."; return false; }
            }
            // The record leaves both indexes together with its containers, structures and pending
            // payout, and goes back to the caller through removed.
            houses.Remove(houseId);
            byBuilding.Remove(house.BuildingId);
            // The id token is removed from the player's list, and the player saved, only when the
            // actor is the owner. An admin removing another player's house leaves that player's
            // list as it is.
            if (actor != null && actor.Id == house.OwnerId && actor.Houses != null)
            {
                actor.Houses.Remove(houseId.ToString(CultureInfo.InvariantCulture));
                inventories.Persist(actor);
            }
            Persist();
            removed = house;
            return true;
        }

        /// <summary>
        /// Sets the door to the requested state rather than flipping it, and isOpen echoes that
        /// state. Access goes through HasAccess, so any player with a positive id may use camp
        /// doors.
        /// </summary>
        public bool TryToggleDoor(PlayerRecord player, int houseId, bool open, out bool isOpen, out string error)
        {
            isOpen = false;
            error = string.Empty;
            if (!houses.TryGetValue(houseId, out HouseRecord house))
            { error = $"Дом #{houseId} не найден."; return false; }
            // Открыть может владелец или гость — не любой игрок.
            if (player == null || !HasAccess(house, player.Id))
            { error = "Дверь заперта. Открыть её может только владелец или гость."; return false; }
            // Сломанную дверь нельзя переключать, пока её не починят.
            if (house.DoorBroken)
            { error = "Замок сломан. Дверь нельзя закрыть — почините её на верстаке."; return false; }
            // DoorOpen decides whether CollectColliders adds the door panel.
            house.DoorOpen = open;
            house.UpdatedAt = NowIso();
            isOpen = open;
            Persist();
            return true;
        }

        // Одобрение/снятие гостей — только владелец, до 3 гостей на дом.
        public bool TryAddGuest(PlayerRecord owner, int houseId, int guestId, out string error)
        {
            // Checks run in order: house exists, caller is the owner, guest id valid, not already
            // a guest, room left.
            error = string.Empty;
            if (!houses.TryGetValue(houseId, out HouseRecord house))
            { error = $"Дом #{houseId} не найден."; return false; }
            if (owner == null || owner.Id != house.OwnerId)
            { error = "Добавлять гостей может только владелец."; return false; }
            // The owner cannot be added as a guest, and ids of 0 or less are refused.
            if (guestId <= 0 || guestId == house.OwnerId)
            { error = "Неверный игрок."; return false; }
            if (house.Guests.Contains(guestId))
            { error = "Этот игрок уже имеет доступ."; return false; }
            // With 3 guests the fourth is refused; removing one frees the slot.
            if (house.Guests.Count >= MaxGuestsPerHouse)
            { error = $"Максимум гостей на дом: {MaxGuestsPerHouse}."; return false; }
            house.Guests.Add(guestId);
            house.UpdatedAt = NowIso();
            Persist();
            return true;
        }

        public bool TryRemoveGuest(PlayerRecord owner, int houseId, int guestId, out string error)
        {
            error = string.Empty;
            if (!houses.TryGetValue(houseId, out HouseRecord house))
            { error = $"Дом #{houseId} не найден."; return false; }
            if (owner == null || owner.Id != house.OwnerId)
            { error = "Отзывать доступ может только владелец."; return false; }
            // List.Remove returns false when the id is absent, which becomes the no-access error.
            if (!house.Guests.Remove(guestId))
            { error = "У этого игрока нет доступа."; return false; }
            house.UpdatedAt = NowIso();
            Persist();
            return true;
        }

        // Передача дома новому владельцу — только владелец, только свой дом, лимит нового владельца.
        public bool TryTransfer(PlayerRecord owner, int houseId, int newOwnerId, out string error)
        {
            // Only the current owner may transfer, and the new owner must have fewer than
            // MaxHousesPerPlayer houses by HousesOf.
            error = string.Empty;
            if (!houses.TryGetValue(houseId, out HouseRecord house))
            { error = $"Дом #{houseId} не найден."; return false; }
            if (owner == null || owner.Id != house.OwnerId)
            { error = "Передать дом может только владелец."; return false; }
            if (newOwnerId <= 0 || newOwnerId == house.OwnerId)
            { error = "Неверный новый владелец."; return false; }
            if (HousesOf(newOwnerId).Count >= MaxHousesPerPlayer)
            { error = "У нового владельца уже достигнут лимит домов."; return false; }
            // The old owner's id token is removed, and that player is saved below through the
            // inventory service.
            owner.Houses?.Remove(houseId.ToString(CultureInfo.InvariantCulture));
            house.OwnerId = newOwnerId;
            // The name is left empty rather than looked up, and the guest list is cleared so
            // earlier guests lose access.
            house.OwnerName = string.Empty;
            house.Guests.Clear();
            house.UpdatedAt = NowIso();
            inventories.Persist(owner);
            Persist();
            return true;
        }

        // Универсальное размещение компонента — хранилища и структуры.
        public bool TryPlaceItem(PlayerRecord player, int houseId, string itemId,
            Vec3 position, float yaw, Func<Vec3, bool> isRoad, AabbGrid grid,
            out HouseContainerRecord container, out HouseStructureRecord structure, out string error)
        {
            // Dispatches by item kind. Container items are checked first, and isRoad is passed on
            // only to structures.
            container = null;
            structure = null;
            HouseRecord house = Get(houseId);
            if (house == null)
            { error = $"Дом #{houseId} не найден."; return false; }
            if (HouseItems.IsContainerItem(itemId))
                return TryPlaceContainer(player, house, itemId, position, yaw, grid, out container, out error);
            if (HouseItems.IsStructureItem(itemId))
                return TryPlaceStructure(player, house, itemId, position, yaw, isRoad, grid, out structure, out error);
            error = "Этот предмет нельзя разместить.";
            return false;
        }

        /// <summary>
        /// Checks run in order: access, container item, count limit, inside bounds, doorway,
        /// overlap, world geometry, then taking the item. The limit follows the door tier through
        /// MaxContainersFor: tier 1 allows 6, tier 2 allows 8, tier 3 allows 10.
        /// </summary>
        public bool TryPlaceContainer(PlayerRecord player, HouseRecord house, string itemId,
            Vec3 position, float yaw, AabbGrid grid, out HouseContainerRecord container, out string error)
        {
            container = null;
            error = string.Empty;
            if (house == null)
            { error = "Дом не найден."; return false; }
            if (player == null || !HasAccess(house, player.Id))
            { error = "Размещать хранилища может только владелец или гость дома."; return false; }
            if (!HouseItems.TryGetContainer(itemId, out int slots, out bool boxed))
            { error = "Это не модуль хранилища."; return false; }
            if (house.Containers.Count >= MaxContainersFor(house.DoorTier))
            { error = $"Лимит хранилищ для двери {Roman(house.DoorTier)}: {MaxContainersFor(house.DoorTier)}."; return false; }
            // Bounds shrunk by 0.3 m on X and Z keep the container's centre point off the walls.
            // Only the centre is tested here, not the whole footprint.
            if (!house.Bounds.ExpandedXZ(-0.3f).Contains(position))
            { error = "Хранилище можно поставить только внутри своего дома."; return false; }
            // Footprint box built from the container's size, rotated by yaw around the position.
            Aabb box = HouseItems.Footprint(position, HouseItems.ContainerSize(itemId), yaw);
            // Margin 0.8 makes each doorway zone 2.0 m on each side of the doorway on X and Z.
            if (BlocksDoorway(house, box, 0.8f))
            { error = "Нельзя перекрывать дверной проём."; return false; }
            if (OverlapsExisting(house, box))
            { error = "Здесь уже стоит мебель или хранилище."; return false; }
            // Probe just above the placement point, so walls and obstacles in the world grid
            // refuse the spot. It is skipped when grid is null.
            if (grid != null && grid.OverlapsCapsule(new Vec3(position.X, position.Y + 0.05f, position.Z), 0.3f, 0.4f, float.NegativeInfinity))
            { error = "В этой точке стена или препятствие."; return false; }
            // The item is taken last, so every earlier refusal leaves the inventory untouched.
            if (!inventories.TryRemoveItem(player, itemId, 1, out error))
                return false;
            container = house.AddContainer(itemId, slots, boxed, position, yaw);
            house.UpdatedAt = NowIso();
            Persist();
            return true;
        }

        // Уличная структура у дома либо модуль внутри дома.
        public bool TryPlaceStructure(PlayerRecord player, HouseRecord house, string itemId,
            Vec3 position, float yaw, Func<Vec3, bool> isRoad, AabbGrid grid,
            out HouseStructureRecord structure, out string error)
        {
            // Interior modules must stand inside the house. Outdoor structures must stand within
            // StructureRadius of it, clear of its walls, off every house and off roads. Both share
            // the doorway, overlap and grid checks.
            structure = null;
            error = string.Empty;
            if (house == null)
            { error = "Дом не найден."; return false; }
            if (player == null || !HasAccess(house, player.Id))
            { error = "Размещать структуры может только владелец или гость дома."; return false; }
            if (!HouseItems.TryGetStructure(itemId, out HouseStructureKind kind, out Vec3 size))
            { error = "Это не уличная структура."; return false; }
            // This flag picks the rule set for every check below.
            bool interior = HouseItems.IsInteriorModule(kind);
            if (house.Structures.Count >= MaxStructuresPerHouse)
            { error = $"Максимум структур на дом: {MaxStructuresPerHouse}."; return false; }
            if (interior)
            {
                if (!house.Bounds.ExpandedXZ(-0.3f).Contains(position))
                { error = "Этот модуль ставится только внутри своего дома."; return false; }
            }
            else if (!house.Bounds.ExpandedXZ(StructureRadius).Contains(position))
            { error = $"Структуру можно поставить не дальше {StructureRadius:0} м от границ дома."; return false; }
            // The footprint comes from the catalogue size and yaw, which is what every overlap
            // test below uses.
            Aabb box = HouseItems.Footprint(position, size, yaw);
            // Уличная структура не должна примыкать к стенам дома.
            if (!interior && box.Overlaps(house.Bounds.ExpandedXZ(DoorThickness)))
            { error = "Структура не должна примыкать к стене дома — отступите на полметра."; return false; }
            // Outdoor structures use a 1 m margin, which makes each doorway zone 2.2 m on each
            // side of the doorway instead of 2.0 m.
            if (BlocksDoorway(house, box, interior ? 0.8f : 1f))
            { error = "Нельзя перекрывать дверной проём."; return false; }
            // Уличная структура не может пересекать ни один дом.
            if (!interior)
            {
                // Every registered house is tested, so a structure of one house cannot stand
                // inside a neighbour.
                foreach (HouseRecord otherHouse in houses.Values)
                {
                    if (otherHouse.Bounds.Overlaps(box))
                    { error = "Здесь стоит дом."; return false; }
                }
            }
            // Only this house's own containers and structures are tested for overlap.
            if (OverlapsExisting(house, box))
            { error = "Здесь уже стоит структура или хранилище."; return false; }
            // The road test runs only for outdoor structures and only when a road predicate is
            // supplied.
            if (!interior && isRoad != null && TouchesRoad(box, isRoad))
            { error = "Нельзя строить на дороге."; return false; }
            // The grid probe here uses larger values than the container one.
            if (grid != null && grid.OverlapsCapsule(new Vec3(position.X, position.Y + 0.05f, position.Z), 0.35f, 0.5f, float.NegativeInfinity))
            { error = "В этой точке стена или препятствие."; return false; }
            if (!inventories.TryRemoveItem(player, itemId, 1, out error))
                return false;
            // Starting hit points come from the catalogue for the structure kind.
            structure = house.AddStructure(kind, position, yaw, HouseItems.StructureHp(kind));
            if (structure.Kind == HouseStructureKind.Bed)
                structure.Yaw = yaw;
            // A new stall gets its eight empty listing slots at once, so listing can index them.
            if (structure.Kind == HouseStructureKind.Stall)
                EnsureStallShape(structure);
            house.UpdatedAt = NowIso();
            Persist();
            return true;
        }

        // Коллайдер закрытой двери; при DoorFacing 0 и 2 панель лежит вдоль X.
        public static Aabb DoorAabb(HouseRecord house)
        {
            // Example: facing 0, width 1.2 and height 2 give a panel 1.2 m along X and 0.15 m
            // along Z, centred on the door position and rising 2 m from its Y. Facings 1 and 3
            // swap the X and Z extents.
            float width = house.DoorWidth > 0.1f ? house.DoorWidth : 1f;   // длина панели вдоль проёма
            float height = house.DoorHeight > 0.1f ? house.DoorHeight : 2f;
            bool acrossZ = house.DoorFacing == 0 || house.DoorFacing == 2;
            float width_size = acrossZ ? width : DoorThickness;
            float depthSize = acrossZ ? DoorThickness : width;
            Vec3 bottom = house.DoorPosition;
            return new Aabb(
                new Vec3(bottom.X - width_size * 0.5f, bottom.Y, bottom.Z - depthSize * 0.5f),
                new Vec3(bottom.X + width_size * 0.5f, bottom.Y + height, bottom.Z + depthSize * 0.5f));
        }

        // Коллайдер структуры по её виду, позиции и повороту.
        public static Aabb StructureAabb(HouseStructureRecord structure)
        {
            // Sizes are X, Y, Z before rotation. Kinds not listed here get a 0.6 m cube. The
            // rotated footprint comes from HouseItems.Footprint.
            Vec3 size;
            switch (structure.Kind)
            {
                case HouseStructureKind.Fence: size = new Vec3(2f, 1.2f, 0.14f); break;
                case HouseStructureKind.Barricade: size = new Vec3(2f, 1.1f, 0.5f); break;
                case HouseStructureKind.RainBarrel: size = new Vec3(0.7f, 1.1f, 0.7f); break;
                case HouseStructureKind.Stall: size = new Vec3(2f, 2.2f, 0.9f); break;
                case HouseStructureKind.Stove: size = new Vec3(0.86f, 1.15f, 0.66f); break;
                case HouseStructureKind.Bed: size = new Vec3(2f, 0.55f, 0.9f); break;
                case HouseStructureKind.Workbench: size = new Vec3(1.7f, 0.95f, 0.65f); break;
                default: size = new Vec3(0.6f, 0.6f, 0.6f); break;
            }
            return HouseItems.Footprint(structure.Position, size, structure.Yaw);
        }

        // Коллайдеры дома — закрытая дверь, структуры и хранилища.
        public void CollectColliders(HouseRecord house, List<Aabb> target)
        {
            // Appends to target without clearing it. An open door adds nothing, and structures of
            // kind None and null entries are skipped.
            if (house == null || target == null)
                return;
            if (!house.DoorOpen)
                target.Add(DoorAabb(house));
            for (int i = 0; i < house.Structures.Count; i++)
            {
                HouseStructureRecord structure = house.Structures[i];
                if (structure == null || structure.Kind == HouseStructureKind.None)
                    continue;
                target.Add(StructureAabb(structure));
            }
            for (int i = 0; i < house.Containers.Count; i++)
            {
                HouseContainerRecord container = house.Containers[i];
                if (container == null)
                    continue;
                Vec3 size = HouseItems.ContainerSize(container.Type);
                target.Add(HouseItems.Footprint(container.Position, size, container.Yaw));
            }
        }

        // Бочка наполняется по серверному времени — порция воды за 120 с, до 10 порций.
        public void TickBarrels(long nowUnix)
        {
            // The first time a barrel is seen it only gets a fill mark and no water, so a new
            // barrel starts filling from that tick.
            bool dirty = false;
            foreach (HouseRecord house in houses.Values)
            {
                for (int i = 0; i < house.Structures.Count; i++)
                {
                    HouseStructureRecord barrel = house.Structures[i];
                    if (barrel == null || barrel.Kind != HouseStructureKind.RainBarrel)
                        continue;
                    if (barrel.LastFillUnix <= 0)
                    {
                        barrel.LastFillUnix = nowUnix;
                        dirty = true;
                    }
                    else
                    {
                        // Integer division drops partial periods. After 250 s, 2 periods count and
                        // the mark moves 240 s, keeping the remaining 10 s for the next tick.
                        long periods = (nowUnix - barrel.LastFillUnix) / 120L;
                        if (periods > 0)
                        {
                            // The gain is capped at the room left, but the mark still advances by
                            // every elapsed period, a full barrel's too. Time beyond the 10-portion
                            // cap is therefore dropped, not saved up. Example: 8 portions and 5
                            // periods add 2 portions and move the mark 600 seconds.
                            int gained = (int)System.Math.Min(periods, 10 - barrel.Water);
                            if (gained > 0)
                            {
                                barrel.Water += gained;
                                dirty = true;
                            }
                            barrel.LastFillUnix += periods * 120L;
                        }
                    }
                }
            }
            // Saving happens only if some barrel changed: a new mark or added water.
            if (dirty)
                Persist();
        }

        /// <summary>
        /// Requested amount is clamped in steps: 0 or less becomes 1, then it is limited by the
        /// water in the barrel, then by free inventory room. Asking 5 from a barrel of 3 with room
        /// for 2 takes 2.
        /// </summary>
        public bool TryTakeBarrelWater(PlayerRecord player, int houseId, int structureId, int count,
            out int taken, out string error)
        {
            taken = 0;
            error = string.Empty;
            HouseRecord house = Get(houseId);
            if (house == null)
            { error = $"Дом #{houseId} не найден."; return false; }
            if (player == null || !HasAccess(house, player.Id))
            { error = "Бочка находится на приватной территории."; return false; }
            HouseStructureRecord barrel = house.FindStructure(structureId);
            if (barrel == null || barrel.Kind != HouseStructureKind.RainBarrel)
            { error = "Бочка не найдена."; return false; }
            // An empty barrel is refused before the inventory is looked at.
            if (barrel.Water <= 0)
            { error = "Бочка пуста — дождь ещё не наполнил её."; return false; }
            if (count <= 0)
                count = 1;
            count = System.Math.Min(count, barrel.Water);
            InventoryData inventory = inventories.Ensure(player);
            if (inventory == null)
            { error = "Профиль не найден."; return false; }
            count = System.Math.Min(count, inventory.CapacityFor("clean_water"));
            if (count <= 0)
            { error = "В инвентаре нет места для воды."; return false; }
            // Water is taken first and given back if adding to the inventory fails, so a refusal
            // leaves the barrel level unchanged.
            barrel.Water -= count;
            house.UpdatedAt = NowIso();
            // The amount actually added comes back through taken.
            if (!inventories.TryAdd(player, "clean_water", count, out taken, out error))
            {
                barrel.Water += count; // вернуть воду бочке
                return false;
            }
            Persist();
            return true;
        }

        /// <summary>
        /// Owner only. The showcase slot must be 0 to 7 and free, count and price must be positive,
        /// the currency must be a currency item, and the goods must come from one of the owner's
        /// inventory slots 0 to 59.
        /// </summary>
        public bool TryListOnStall(PlayerRecord owner, int houseId, int structureId, int stallSlot,
            int inventorySlot, int count, int price, string currencyId, out string error)
        {
            error = string.Empty;
            HouseRecord house = Get(houseId);
            if (house == null)
            { error = $"Дом #{houseId} не найден."; return false; }
            if (owner == null || owner.Id != house.OwnerId)
            { error = "Выставлять товар может только владелец лавки."; return false; }
            HouseStructureRecord stall = house.FindStructure(structureId);
            if (stall == null || stall.Kind != HouseStructureKind.Stall)
            { error = "Лавка не найдена."; return false; }
            if (stallSlot < 0 || stallSlot >= 8)
            { error = "Слот витрины: 0-7."; return false; }
            // Pads or trims the listing list to eight slots before the slot is indexed.
            EnsureStallShape(stall);
            if (!stall.Listings[stallSlot].IsEmpty)
            { error = "Этот слот витрины уже занят. Сначала снимите товар."; return false; }
            if (count <= 0 || price <= 0)
            { error = "Количество и цена должны быть больше нуля."; return false; }
            // An empty currency id defaults to the ticket item.
            if (string.IsNullOrEmpty(currencyId))
                currencyId = "ticket";
            if (!ItemCatalog.TryGet(currencyId, out ItemDef currencyDef) || !currencyDef.IsCurrency)
            { error = "Оплата принимается только талонами или патронами."; return false; }
            InventoryData inventory = inventories.Ensure(owner);
            if (inventory == null || inventorySlot < 0 || inventorySlot >= 60)
            { error = "Неверный слот инвентаря."; return false; }
            // Only this one inventory slot is read, so the items must all be in it.
            InventorySlot source = inventory.Slots[inventorySlot];
            if (source.IsEmpty || source.Count < count)
            { error = "В слоте недостаточно предметов."; return false; }
            // The item id is read before removal, since taking the whole stack may empty the slot.
            string itemId = source.ItemId;
            if (!inventories.TryRemoveAt(owner, inventorySlot, count, out error))
                return false;
            stall.Listings[stallSlot] = new StallListing
            {
                ItemId = itemId,
                Count = count,
                Price = price,
                CurrencyId = currencyId
            };
            // Raising Version makes any buyer whose view has an older version fail in
            // TryBuyFromStall.
            stall.Version++;
            house.UpdatedAt = NowIso();
            Persist();
            return true;
        }

        /// <summary>
        /// Owner only. All goods of the listing go back, and the capacity check before adding
        /// refuses when only part would fit.
        /// </summary>
        public bool TryUnlist(PlayerRecord owner, int houseId, int structureId, int stallSlot, out string error)
        {
            error = string.Empty;
            HouseRecord house = Get(houseId);
            if (house == null)
            { error = $"Дом #{houseId} не найден."; return false; }
            if (owner == null || owner.Id != house.OwnerId)
            { error = "Снимать товар может только владелец."; return false; }
            HouseStructureRecord stall = house.FindStructure(structureId);
            if (stall == null || stall.Kind != HouseStructureKind.Stall)
            { error = "Лавка не найдена."; return false; }
            // Checked against the actual list length, since this method does not pad the stall to
            // eight slots.
            if (stallSlot < 0 || stallSlot >= stall.Listings.Count)
            { error = "Неверный слот витрины."; return false; }
            StallListing listing = stall.Listings[stallSlot];
            if (listing == null || listing.IsEmpty)
            { error = "Слот витрины пуст."; return false; }
            InventoryData inventory = inventories.Ensure(owner);
            if (inventory == null || inventory.CapacityFor(listing.ItemId) < listing.Count)
            { error = "В инвентаре нет места для возврата товара."; return false; }
            if (!inventories.TryAdd(owner, listing.ItemId, listing.Count, out _, out error))
                return false;
            // A fresh empty listing frees the slot, and the version bump invalidates open buyer
            // views.
            stall.Listings[stallSlot] = new StallListing();
            stall.Version++;
            house.UpdatedAt = NowIso();
            Persist();
            return true;
        }

        /// <summary>
        /// The version check comes first, so a buyer acting on a stale view is refused before
        /// anything else is read. Then slot, buyer, room for the goods and enough currency are
        /// checked, payment is taken, and the goods are given.
        /// </summary>
        public bool TryBuyFromStall(PlayerRecord buyer, int houseId, int structureId, int stallSlot,
            uint expectedVersion, out string error)
        {
            error = string.Empty;
            HouseRecord house = Get(houseId);
            if (house == null)
            { error = $"Дом #{houseId} не найден."; return false; }
            HouseStructureRecord stall = house.FindStructure(structureId);
            if (stall == null || stall.Kind != HouseStructureKind.Stall)
            { error = "Лавка не найдена."; return false; }
            if (expectedVersion != stall.Version)
            { error = "Витрина изменилась. Откройте лавку заново."; return false; }
            if (stallSlot < 0 || stallSlot >= stall.Listings.Count)
            { error = "Неверный слот витрины."; return false; }
            StallListing listing = stall.Listings[stallSlot];
            if (listing == null || listing.IsEmpty)
            { error = "Товар уже купили."; return false; }
            if (buyer == null)
            { error = "Профиль не найден."; return false; }
            // Owners may not buy their own goods; camp houses have owner 0, which no positive
            // buyer id matches.
            if (buyer.Id == house.OwnerId)
            { error = "Нельзя покупать собственный товар."; return false; }
            InventoryData buyerInventory = inventories.Ensure(buyer);
            if (buyerInventory == null)
            { error = "Профиль не найден."; return false; }
            // Room and funds are both checked before anything moves, so the rollback below is only
            // reached if the add itself fails or gives a short count.
            if (buyerInventory.CapacityFor(listing.ItemId) < listing.Count)
            { error = "В инвентаре нет места для покупки."; return false; }
            if (buyerInventory.CountOf(listing.CurrencyId) < listing.Price)
            { error = $"Не хватает оплаты: {ItemCatalog.DisplayName(listing.CurrencyId)} ×{listing.Price}."; return false; }
            // Payment leaves the buyer first, and a refusal here changes nothing.
            if (!inventories.TryRemoveItem(buyer, listing.CurrencyId, listing.Price, out error))
                return false;
            // Сделка атомарна: при неполной выдаче товара оплата возвращается, а выданное забирается.
            if (!inventories.TryAdd(buyer, listing.ItemId, listing.Count, out int given, out error) || given != listing.Count)
            {
                // Rollback gives back the price and takes back whatever part of the goods was
                // given. The results of these two calls are not checked.
                inventories.TryAdd(buyer, listing.CurrencyId, listing.Price, out _, out _);
                if (given > 0)
                    inventories.TryRemoveItem(buyer, listing.ItemId, given, out _);
                error = "Не удалось завершить сделку.";
                return false;
            }
            // Выручка ждёт сбора владельцем; пошлина 5% умножается на множитель территории (null → ×1).
            float territoryMultiplier = TerritoryTaxMultiplier != null ? TerritoryTaxMultiplier(house.OwnerId, house.Bounds.Center) : 1f;
            // Multiplier is clamped to the range 0 to 1. With price 100 and multiplier 0.5 the tax
            // is 5 times 0.5, which truncates to 2, so proceeds are 98.
            if (territoryMultiplier < 0f) territoryMultiplier = 0f;
            if (territoryMultiplier > 1f) territoryMultiplier = 1f;
            int taxAmount = (int)(SaleTax(listing.Price) * territoryMultiplier);
            int proceeds = listing.Price - taxAmount;
            // Proceeds wait in PendingPayout until the owner collects them, and a zero amount adds
            // nothing.
            if (proceeds > 0)
                AddPayout(house, listing.CurrencyId, proceeds);
            // Clearing the slot and bumping the version make a second purchase of the same listing
            // fail.
            stall.Listings[stallSlot] = new StallListing();
            stall.Version++;
            house.UpdatedAt = NowIso();
            Persist();
            return true;
        }

        /// <summary>
        /// Owner only. Each pending stack is moved as far as the inventory allows: partly given
        /// stacks keep the rest, and stacks the inventory refuses are skipped.
        /// </summary>
        public bool TryCollectPayout(PlayerRecord owner, int houseId, out int collected, out string error)
        {
            collected = 0;
            error = string.Empty;
            HouseRecord house = Get(houseId);
            if (house == null)
            { error = $"Дом #{houseId} не найден."; return false; }
            if (owner == null || owner.Id != house.OwnerId)
            { error = "Забрать выручку может только владелец."; return false; }
            if (house.PendingPayout == null || house.PendingPayout.Count == 0)
            { error = "Выручки нет."; return false; }
            for (int i = 0; i < house.PendingPayout.Count; i++)
            {
                InventorySlot pending = house.PendingPayout[i];
                if (pending.IsEmpty)
                    continue;
                // A refused stack is skipped so the other currencies can still be collected.
                if (!inventories.TryAdd(owner, pending.ItemId, pending.Count, out int given, out error))
                    continue;
                collected += given;
                pending.Count -= given;
                if (pending.Count <= 0)
                    pending.Clear();
            }
            // Fully collected stacks are dropped from the list.
            house.PendingPayout.RemoveAll(slot => slot.IsEmpty);
            house.UpdatedAt = NowIso();
            // The house is saved even when nothing was collected, and the call then returns false.
            Persist();
            if (collected <= 0)
            { error = "В инвентаре нет места для выручки."; return false; }
            return true;
        }

        /// <summary>
        /// Integer 5 % rounded down: price 19 gives 0, 100 gives 5, 250 gives 12.
        /// </summary>
        public static int SaleTax(int price) => price * 5 / 100;

        // Первая дверь из инвентаря не ниже нужной ступени (начиная с самой низкой подходящей).
        public string FindBestDoor(InventoryData inventory, int requiredTier)
        {
            if (inventory == null)
                return string.Empty;
            // Tries tiers upward from the required one, at least 1, and returns the first door
            // held, so a higher door is kept back while a lower sufficient one exists. A required
            // tier above 3 returns empty.
            for (int tier = System.Math.Max(1, requiredTier); tier <= 3; tier++)
            {
                string itemId = HouseItems.DoorItemOfTier(tier);
                if (inventory.CountOf(itemId) > 0)
                    return itemId;
            }
            return string.Empty;
        }

        // Ближайший дверной проём по дистанции в плоскости.
        private static int NearestDoorway(DoorwayRecord[] doorways, Vec3 point, float maxDistance)
        {
            // Returns -1 when no doorway is within maxDistance. With equal distances the later
            // index wins because of <=.
            int best = -1;
            float bestDist = maxDistance;
            for (int i = 0; i < doorways.Length; i++)
            {
                float dist = HorizontalDistance(doorways[i].Position, point);
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            return best;
        }

        // Объект нельзя ставить в зону любого дверного проёма дома.
        private static bool BlocksDoorway(HouseRecord house, Aabb box, float margin)
        {
            // Every recorded doorway is tested. A house without recorded doorways tests only its
            // door position.
            if (house.Doorways != null && house.Doorways.Count > 0)
            {
                for (int i = 0; i < house.Doorways.Count; i++)
                {
                    if (DoorwayZone(house.Doorways[i], house.DoorHeight, margin).Overlaps(box))
                        return true;
                }
                return false;
            }
            return DoorwayZone(house.DoorPosition, house.DoorHeight, margin).Overlaps(box);
        }

        /// <summary>
        /// Square zone centred on the doorway, 2.4 m plus twice the margin across, from the
        /// doorway's Y up to max(2, height) plus 0.5. With margin 0.8 and height 2.2 it is 4.0 m
        /// across and 2.7 m tall.
        /// </summary>
        private static Aabb DoorwayZone(Vec3 doorway, float height, float margin) => new Aabb(
            new Vec3(doorway.X - 1.2f - margin, doorway.Y, doorway.Z - 1.2f - margin),
            new Vec3(doorway.X + 1.2f + margin, doorway.Y + System.Math.Max(2f, height) + 0.5f, doorway.Z + 1.2f + margin));

        /// <summary>
        /// Each existing footprint is grown by 0.1 m on X and Z, so items must keep a small gap.
        /// Only this house's items are tested.
        /// </summary>
        private static bool OverlapsExisting(HouseRecord house, Aabb box)
        {
            for (int i = 0; i < house.Containers.Count; i++)
            {
                HouseContainerRecord container = house.Containers[i];
                if (container == null)
                    continue;
                Vec3 size = HouseItems.ContainerSize(container.Type);
                if (box.Overlaps(HouseItems.Footprint(container.Position, size, container.Yaw).ExpandedXZ(0.1f)))
                    return true;
            }
            for (int i = 0; i < house.Structures.Count; i++)
            {
                HouseStructureRecord structure = house.Structures[i];
                if (structure == null)
                    continue;
                if (box.Overlaps(StructureAabb(structure).ExpandedXZ(0.1f)))
                    return true;
            }
            return false;
        }

        // Структура не ставится на дорогу — проверяются центр и углы.
        private static bool TouchesRoad(Aabb box, Func<Vec3, bool> isRoad)
        {
            // Samples the centre and the four XZ corners at the centre's height, and stops at the
            // first road hit.
            Vec3 c = box.Center;
            if (isRoad(c))
                return true;
            if (isRoad(new Vec3(box.Min.X, c.Y, box.Min.Z)))
                return true;
            if (isRoad(new Vec3(box.Max.X, c.Y, box.Min.Z)))
                return true;
            if (isRoad(new Vec3(box.Min.X, c.Y, box.Max.Z)))
                return true;
            if (isRoad(new Vec3(box.Max.X, c.Y, box.Max.Z)))
                return true;
            return false;
        }

        /// <summary>
        /// Makes a stall hold exactly eight listings: missing slots are filled with empty listings
        /// and extra ones are dropped.
        /// </summary>
        private static void EnsureStallShape(HouseStructureRecord stall)
        {
            stall.Listings = stall.Listings ?? new List<StallListing>(8);
            while (stall.Listings.Count < 8)
                stall.Listings.Add(new StallListing());
            if (stall.Listings.Count > 8)
                stall.Listings.RemoveRange(8, stall.Listings.Count - 8);
        }

        /// <summary>
        /// Adds currency to the pending payout without losing any. Existing stacks of the same
        /// currency are filled to the stack limit first, then new stacks are added.
        /// </summary>
        private void AddPayout(HouseRecord house, string currencyId, int count)
        {
            house.PendingPayout = house.PendingPayout ?? new List<InventorySlot>();
            ItemCatalog.TryGet(currencyId, out ItemDef currencyDef);
            // The stack limit falls back to 500 when the currency is unknown or reports no
            // positive limit.
            int stackMax = currencyDef != null && currencyDef.StackMax > 0 ? currencyDef.StackMax : 500;
            // Слияние в существующие стаки валюты с учётом предела стака.
            for (int i = 0; i < house.PendingPayout.Count && count > 0; i++)
            {
                InventorySlot slot = house.PendingPayout[i];
                if (slot.IsEmpty || slot.ItemId != currencyId)
                    continue;
                // With a limit of 500, an existing stack at 480 and 100 to add, 20 go into that
                // stack and 80 start a new one.
                int add = System.Math.Min(stackMax - slot.Count, count);
                if (add > 0)
                {
                    slot.Count += add;
                    count -= add;
                }
            }
            // Остаток — новыми стаками до предела (без отбрасывания монет: выручка не теряется).
            while (count > 0)
            {
                // Any remainder is split into full stacks plus one partial stack, so large sums
                // are never cut off.
                int add = System.Math.Min(stackMax, count);
                house.PendingPayout.Add(new InventorySlot { ItemId = currencyId, Count = add });
                count -= add;
            }
        }

        /// <summary>
        /// Height is ignored, so doorway reach does not depend on floor level.
        /// </summary>
        private static float HorizontalDistance(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }

        // Горизонтальная дистанция от точки до bounds (0 внутри).
        private static float HorizontalDistanceToBounds(Aabb bounds, Vec3 point)
        {
            // Distance along each axis is 0 inside the bounds' span on that axis. A point 3 m
            // beyond the X edge and 4 m beyond the Z edge gives 5.
            float dx = point.X < bounds.Min.X ? bounds.Min.X - point.X : point.X > bounds.Max.X ? point.X - bounds.Max.X : 0f;
            float dz = point.Z < bounds.Min.Z ? bounds.Min.Z - point.Z : point.Z > bounds.Max.Z ? point.Z - bounds.Max.Z : 0f;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Tiers outside 1 to 3 are printed as plain numbers.
        /// </summary>
        private static string Roman(int tier)
        {
            switch (tier)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                default: return tier.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Ordinal words for the claim error texts. Numbers above 3 get a suffix.
        /// </summary>
        private static string Ordinal(int number)
        {
            switch (number)
            {
                case 1: return "первого";
                case 2: return "второго";
                case 3: return "третьего";
                default: return number + "-го";
            }
        }

        /// <summary>
        /// Round-trip ISO 8601 UTC timestamp for CreatedAt and UpdatedAt, independent of the
        /// server's culture.
        /// </summary>
        private static string NowIso() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// Does nothing when no persist callback was given.
        /// </summary>
        private void Persist() => persist?.Invoke();
    }
}
