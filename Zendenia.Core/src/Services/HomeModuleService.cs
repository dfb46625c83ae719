/*
 * Keeps the home's gameplay rules as static methods over plain records: a stove whose fuel burns
 * down on a timer and heats a radius, cooking that needs a lit stove, sleeping that sets a bed
 * respawn, and tool and door wear with workbench repair. Nothing is stored here. Every call reads
 * and changes the HouseStructureRecord, InventoryData, HouseRecord or PlayerRecord it is given. A
 * stove goes through TryFuelStove or TryLightStove, then TickStove on each update. IsNearLitStove
 * and TryCook count a stove only while it is lit and still has fuel. TryRepairAtWorkbench tries
 * TryRepairTool first and falls back to TryRepairDoor.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Печь, кровать, готовка, износ инструментов и дверей.
    /// Всё — чистая логика над данными.
    /// </summary>
    public static class HomeModuleService
    {
        /// <summary>Радиус обогрева (м).</summary>
        public const float StoveHeatRadius = 6f;

        /// <summary>Сколько «тепла-дров» влезает в печь.</summary>
        public const int MaxStoveFuel = 12;

        /// <summary>Одна доска = 4 тепла-дров.</summary>
        public const int FuelPerBoard = 4;

        /// <summary>Один кусок угля = 8 тепла.</summary>
        public const int FuelPerCoal = 8;

        /// <summary>Раз в этот интервал (сек) сгорает 1 дров — длинный цикл горения.</summary>
        public const float StoveBurnIntervalSeconds = 120f;

        /// <summary>Прочность инструмента в инвентаре (0–100).</summary>
        public const float MaxDurability = 100f;

        /// <summary>Металлолом на ремонт одного инструмента.</summary>
        public const int ToolRepairScrap = 2;

        /// <summary>Доски на ремонт двери.</summary>
        public const int DoorRepairBoards = 2;

        /// <summary>Гвозди на ремонт двери.</summary>
        public const int DoorRepairNails = 2;

        // ---------------- Печь / тепло ----------------

        /// <summary>
        /// Лежит ли точка в радиусе растопленной печки.
        /// </summary>
        public static bool IsNearLitStove(IEnumerable<HouseStructureRecord> structures, Vec3 point, float radius = StoveHeatRadius)
        {
            if (structures == null) return false;
            // Squared distances are compared so no square root is needed; with the default radius
            // 6 the limit is 36.
            float r2 = radius * radius;
            foreach (HouseStructureRecord s in structures)
            {
                if (s == null) continue;
                if (s.Kind != HouseStructureKind.Stove) continue;
                // A stove heats only while it is both lit and still holds fuel, so a stove that
                // TickStove has just put out stops counting at once.
                if (!s.Lit || s.Fuel <= 0) continue;
                // Only the horizontal X and Z offsets are used, so height is ignored: a stove at
                // (3, 10, 4) warms a point at (0, 0, 0), since 9 + 16 = 25 is within 36.
                float dx = s.Position.X - point.X, dz = s.Position.Z - point.Z;
                // Returns on the first stove that qualifies; later stoves are not inspected.
                if (dx * dx + dz * dz <= r2) return true;
            }
            return false;
        }

        /// <summary>Вес топлива предмета: дрова = 4, уголь = 8, иное = 0.</summary>
        public static int StoveFuelOf(string itemId)
        {
            // Ids are matched exactly; any other id, null included, yields 0 fuel.
            if (itemId == "board") return FuelPerBoard;
            if (itemId == "coal") return FuelPerCoal;
            return 0;
        }

        /// <summary>Заправить печку дровами/углём из инвентаря.</summary>
        public static bool TryFuelStove(HouseStructureRecord stove, InventoryData inventory, out string message)
        {
            message = string.Empty;
            if (stove == null || stove.Kind != HouseStructureKind.Stove) { message = "Печка не найдена."; return false; }
            if (inventory == null) { message = "Инвентарь недоступен."; return false; }
            // Refuels only while below the cap of 12, so a full stove costs no items.
            if (stove.Fuel >= MaxStoveFuel) { message = $"Печка уже полна топливом ({stove.Fuel}/{MaxStoveFuel})."; return false; }

            string fuel = string.Empty;
            int fuelValue = 0;
            // Coal is preferred over boards whenever the player holds both, and exactly one item
            // is used per call.
            if (inventory.CountOf("coal") > 0) { fuel = "coal"; fuelValue = FuelPerCoal; }
            else if (inventory.CountOf("board") > 0) { fuel = "board"; fuelValue = FuelPerBoard; }
            else { message = "Нужны дрова (доски) или уголь."; return false; }

            // The item is taken before fuel is added, so a failed removal leaves the stove
            // unchanged.
            if (!inventory.TryRemove(fuel, 1, out _)) { message = "Не удалось достать топливо."; return false; }
            // Fuel is clamped to the cap and any surplus is lost: a stove at 10 fed one coal ends
            // at 12, wasting 6.
            stove.Fuel = System.Math.Min(MaxStoveFuel, stove.Fuel + fuelValue);
            message = $"Печка заправлена: {ItemCatalog.DisplayName(fuel)} (+{fuelValue}). Топливо {stove.Fuel}/{MaxStoveFuel}.";
            return true;
        }

        /// <summary>Растопить печку. При пустой печке сначала пробует заправить её.</summary>
        public static bool TryLightStove(HouseStructureRecord stove, InventoryData inventory, out string message)
        {
            if (stove == null || stove.Kind != HouseStructureKind.Stove) { message = "Печка не найдена."; return false; }
            // A stove that is lit but has no fuel falls through and is relit, taking fuel first.
            if (stove.Lit && stove.Fuel > 0) { message = "Печка уже горит."; return false; }

            // Пробуем довложить топлива если нужно.
            if (stove.Fuel <= 0 && !TryFuelStove(stove, inventory, out message)) return false;

            // An unlit stove that still has fuel is lit without using anything, and the inventory
            // is read only when fuel is zero. If refueling fails, its message is returned
            // unchanged.
            stove.Lit = true;
            // Resetting the timer means the first fuel unit burns a full 120 seconds after
            // lighting, not whatever time remained from an earlier fire.
            stove.FuelBurnTimer = 0f;
            message = $"Печка растоплена. Топливо {stove.Fuel}/{MaxStoveFuel}.";
            return true;
        }

        /// <summary>Тик горения печки: уменьшает топливо по таймеру.</summary>
        public static void TickStove(HouseStructureRecord stove, float deltaSeconds)
        {
            if (stove == null || stove.Kind != HouseStructureKind.Stove) return;
            // Unlit or empty stoves, and zero or negative deltas, leave the timer untouched.
            if (!stove.Lit || stove.Fuel <= 0 || deltaSeconds <= 0f) return;

            stove.FuelBurnTimer += deltaSeconds;
            // The loop burns several units when one delta spans several intervals: timer 0 plus a
            // delta of 250 burns 2 units and leaves the timer at 10.
            while (stove.FuelBurnTimer >= StoveBurnIntervalSeconds && stove.Fuel > 0)
            {
                stove.FuelBurnTimer -= StoveBurnIntervalSeconds;
                stove.Fuel -= 1;
                // When the last unit burns, the stove goes out and the timer is cleared, so
                // leftover seconds do not carry over: fuel 1 with a delta of 300 ends at fuel 0,
                // unlit, timer 0.
                if (stove.Fuel <= 0)
                {
                    stove.Fuel = 0;
                    stove.Lit = false;
                    stove.FuelBurnTimer = 0f;
                    break;
                }
            }
        }

        // ---------------- Готовка ----------------

        /// <summary>
        /// Приготовить: рыба (uncooked → cooked) или вода (dirty → clean), только в растопленной печке.
        /// </summary>
        public static bool TryCook(HouseStructureRecord stove, InventoryData inventory, out string message)
        {
            message = string.Empty;
            // Cooking needs the same lit-with-fuel state that IsNearLitStove checks; cooking
            // itself burns no fuel.
            if (stove == null || stove.Kind != HouseStructureKind.Stove || !stove.Lit || stove.Fuel <= 0)
            {
                message = "Сначала растопите печку.";
                return false;
            }
            if (inventory == null) { message = "Инвентарь недоступен."; return false; }

            // Рыба
            if (inventory.CountOf("raw_fish") > 0)
            {
                // Raw fish takes priority, so dirty water is never boiled while any fish is held,
                // and one item is processed per call.
                if (!inventory.TryRemove("raw_fish", 1, out _)) { message = "Не удалось достать рыбу."; return false; }
                // A result of 0 or less from Add is taken as no room. The removed raw fish is then
                // added back, so the inventory ends as it started.
                if (inventory.Add("cooked_fish", 1) <= 0)
                {
                    // Вернуть рыбу если места нет.
                    inventory.Add("raw_fish", 1);
                    message = "В инвентаре нет места для готовой рыбы.";
                    return false;
                }
                message = "Рыба приготовлена. Сырая еда больше не опасна.";
                return true;
            }

            // Вода
            if (inventory.CountOf("dirty_water") > 0)
            {
                if (!inventory.TryRemove("dirty_water", 1, out _)) { message = "Не удалось достать воду."; return false; }
                // Uses the same remove-then-add order as for fish, and puts the dirty water back
                // when the clean water does not fit.
                if (inventory.Add("clean_water", 1) <= 0)
                {
                    inventory.Add("dirty_water", 1);
                    message = "В инвентаре нет места для чистой воды.";
                    return false;
                }
                message = "Вода прокипячена и стала чистой.";
                return true;
            }

            message = "Нечего готовить: нужна сырая рыба или грязная вода.";
            return false;
        }

        // ---------------- Кровать ----------------

        /// <summary>
        /// Лечь спать в кровать: сбрасывает усталость/стресс, ставит точку возрождения.
        /// </summary>
        public static void SleepInBed(BodyState body, PlayerRecord record, Vec3 bedPosition, int houseId)
        {
            // The body is put to sleep even when record is null; only the respawn data depends on
            // the record.
            BodyStateService.Sleep(body);
            if (record == null) return;
            record.HasBedSpawn = true;
            record.BedSpawnPosition = bedPosition;
            record.BedSpawnHouseId = houseId;
            // Stored as Unix seconds in UTC, so the value does not depend on the server's time
            // zone.
            record.LastSleepUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // ---------------- Износ инструментов / ремонт ----------------

        /// <summary>Прочность предмета в слоте; незаданная прочность (0) считается полной.</summary>
        public static float DurabilityOf(InventorySlot slot)
        {
            // An empty or null slot reports 0, which callers must tell apart from the full value
            // returned for an occupied slot.
            if (slot == null || slot.IsEmpty) return 0f;
            // Zero or negative stored durability means the value was never set, so a fresh item
            // reads as 100. A worn tool cannot sit at 0, because wear removes it at that point.
            return slot.Durability <= 0f ? MaxDurability : slot.Durability;
        }

        /// <summary>Предмет — инструмент (изнашивается при действиях): Tool или не-стреляющее оружие.</summary>
        public static bool IsTool(string itemId)
        {
            // Ids unknown to ItemCatalog are never tools.
            if (!ItemCatalog.TryGet(itemId, out ItemDef def)) return false;
            if (def.Category == ItemCategory.Tool) return true;
            // Besides Tool items, weapons that are not ranged also wear.
            return def.IsWeapon && !def.IsRanged;
        }

        /// <summary>Износить первый подходящий инструмент в инвентаре на amount. Возвращает true если износ применён.</summary>
        public static bool TryWearTool(InventoryData inventory, float amount, out string brokenTool, out string wornTool)
        {
            brokenTool = string.Empty;
            wornTool = string.Empty;
            // Both out strings stay empty when nothing is worn.
            if (inventory == null || amount <= 0f) return false;
            // Ищем первый инструмент (без прочности — считаем 100).
            for (int i = 0; i < inventory.Slots.Count; i++)
            {
                InventorySlot slot = inventory.Slots[i];
                // Slots are scanned in order, and only the first tool found is worn, whatever kind
                // it is.
                if (slot.IsEmpty || !IsTool(slot.ItemId)) continue;
                wornTool = slot.ItemId;
                // Follows the same default-to-full rule as DurabilityOf: an unset tool worn by 30
                // drops to 70.
                float d = slot.Durability <= 0f ? MaxDurability : slot.Durability;
                d -= amount;
                // At or below zero the tool breaks, and one unit is removed from its slot instead
                // of storing a non-positive durability: 20 durability worn by 25 breaks it.
                if (d <= 0f)
                {
                    // Инструмент сломан — удаляем предмет.
                    inventory.TryRemoveAt(i, 1, out _);
                    brokenTool = slot.ItemId;
                }
                else
                {
                    slot.Durability = d;
                }
                // True means wear was applied, including when it broke the tool; wornTool is set
                // in both cases.
                return true;
            }
            return false;
        }

        /// <summary>Износить предмет по id (когда применили из инвентаря). Возвращает true если применён.</summary>
        public static bool TryWearToolItem(InventoryData inventory, string itemId, float amount, out bool broken)
        {
            broken = false;
            if (inventory == null || string.IsNullOrEmpty(itemId) || amount <= 0f) return false;
            // Wears the slot that FindSlot returns for this id. A missing id leaves the inventory
            // untouched and returns false.
            int idx = inventory.FindSlot(itemId);
            if (idx < 0) return false;
            InventorySlot slot = inventory.Slots[idx];
            // Applies the same default, subtraction and break rule as TryWearTool, but to the
            // named item even if IsTool would reject it.
            float d = slot.Durability <= 0f ? MaxDurability : slot.Durability;
            d -= amount;
            if (d <= 0f)
            {
                inventory.TryRemoveAt(idx, 1, out _);
                broken = true;
            }
            else
            {
                slot.Durability = d;
            }
            return true;
        }

        /// <summary>Ремонт изношенного инструмента на верстаке: 2 металлолома.</summary>
        public static bool TryRepairTool(InventoryData inventory, out string message)
        {
            message = string.Empty;
            if (inventory == null) { message = "Инвентарь недоступен."; return false; }

            // Ищем самый изношенный инструмент.
            int worstIdx = -1;
            // Starting at 100 with a strict comparison means only tools below full durability
            // qualify. Among equal values the earliest slot wins: durabilities 80, 40, 40 pick the
            // first 40.
            float worst = MaxDurability;
            for (int i = 0; i < inventory.Slots.Count; i++)
            {
                InventorySlot slot = inventory.Slots[i];
                if (slot.IsEmpty || !IsTool(slot.ItemId)) continue;
                float d = DurabilityOf(slot);
                if (d < worst) { worst = d; worstIdx = i; }
            }
            // Also reached when the inventory holds no tools at all.
            if (worstIdx < 0) { message = "Инструменты не изношены."; return false; }

            // Scrap is checked before anything changes, so a shortfall leaves both the tool and
            // the scrap as they were.
            if (inventory.CountOf("scrap") < ToolRepairScrap)
            {
                message = $"Для ремонта нужно {ToolRepairScrap} металлолома.";
                return false;
            }

            inventory.TryRemove("scrap", ToolRepairScrap, out _);
            InventorySlot repaired = inventory.Slots[worstIdx];
            // Repair sets one slot to full durability, however worn it was.
            repaired.Durability = MaxDurability;
            message = $"{ItemCatalog.DisplayName(repaired.ItemId)} отремонтирован.";
            return true;
        }

        /// <summary>Ремонт двери на верстаке: 2 доски + 2 гвоздя.</summary>
        public static bool TryRepairDoor(HouseRecord house, InventoryData inventory, out string message)
        {
            message = string.Empty;
            if (house == null || inventory == null) { message = "Дом не найден."; return false; }

            // Full HP comes from the door tier, the same source DoorBreachService.DoorMaxHp uses.
            float maxHp = HouseItems.DoorHpOfTier(house.DoorTier);
            // The 0.01 tolerance matches the threshold in DoorBreachService.ApplyDamage. A door is
            // repaired when it is broken or when its HP is at least 0.01 below the tier maximum.
            if (!house.DoorBroken && house.DoorHp >= maxHp - 0.01f) { message = "Дверь в порядке."; return false; }

            // Both materials are checked before either is taken, so a lack of nails costs no
            // boards.
            if (inventory.CountOf("board") < DoorRepairBoards
                || inventory.CountOf("nails") < DoorRepairNails)
            {
                message = $"Для двери нужно {DoorRepairBoards} доски и {DoorRepairNails} гвоздей.";
                return false;
            }

            inventory.TryRemove("board", DoorRepairBoards, out _);
            inventory.TryRemove("nails", DoorRepairNails, out _);

            // Repair always restores full HP, clears the broken flag and closes the door, so a
            // door that was broken open is shut again.
            house.DoorHp = maxHp;
            house.DoorBroken = false;
            house.DoorOpen = false;
            // The "o" round-trip format writes an ISO 8601 UTC timestamp.
            house.UpdatedAt = DateTime.UtcNow.ToString("o");
            // The tier is shown through Roman and the HP without decimals, so tier 2 prints as
            // "Дверь II".
            message = $"Дверь {Roman(house.DoorTier)} отремонтирована ({maxHp:0} HP).";
            return true;
        }

        /// <summary>Универсальный ремонт на верстаке: сначала изношенный инструмент, затем дверь дома.</summary>
        public static bool TryRepairAtWorkbench(PlayerRecord record, HouseRecord house, out string message)
        {
            message = string.Empty;
            if (record == null) { message = "Профиль не найден."; return false; }
            InventoryData inv = record.Inventory;
            if (inv == null) { message = "Инвентарь недоступен."; return false; }

            // At most one repair happens per call. A worn tool is fixed first, and the door is
            // considered only when no tool repair succeeds.
            if (TryRepairTool(inv, out message)) return true;
            // The tool failure text is kept so both reasons can be reported together if the door
            // repair also fails.
            string toolMessage = message;
            if (TryRepairDoor(house, inv, out string doorMessage))
            {
                message = doorMessage;
                return true;
            }
            // The two messages are joined with a space and trimmed, so an empty part leaves no
            // stray space.
            message = (toolMessage + " " + doorMessage).Trim();
            return false;
        }

        private static string Roman(int tier)
        {
            // Tiers 1 to 3 get Roman numerals; any other tier, including 0 or a negative value, is
            // printed as a plain number.
            switch (tier)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                default: return tier.ToString();
            }
        }
    }
}
