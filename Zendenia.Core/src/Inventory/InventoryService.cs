/*
 * Wraps a player record's inventory in checked operations that return a success flag and, on
 * failure, a Russian message for the player. Each public operation first calls Ensure and then
 * hands the slot work to InventoryData. After each successful inventory change, the inventory's
 * Version goes up by one and the record is passed to the optional persist callback. TryMove
 * compares a caller's expected Version with the current one, so a move based on an out-of-date
 * view is refused. Confiscation draws from a Pcg32 generator and removes units by walking the
 * slots from a random start.
 */
using System;
using Zendenia.Core.Model;

namespace Zendenia.Core.Inventory
{
    public sealed class InventoryService
    {
        /// <summary>
        /// Save callback for a changed record; it may be null, and then Persist does nothing.
        /// </summary>
        private readonly Action<PlayerRecord> persist;

        public InventoryService(Action<PlayerRecord> persist = null) { this.persist = persist; }

        /// <summary>
        /// Returns null only for a null record. Otherwise it creates a starter kit if the inventory
        /// is missing and normalizes it on every call, so each caller works on normalized data.
        /// </summary>
        public InventoryData Ensure(PlayerRecord record)
        {
            if (record == null) return null;
            if (record.Inventory == null) record.Inventory = InventoryData.CreateStarterKit();
            record.Inventory.Normalize();
            return record.Inventory;
        }

        public bool CanAdd(PlayerRecord record, string itemId, int count)
        {
            InventoryData data = Ensure(record);
            return data != null && data.CanAdd(itemId, count);
        }

        /// <summary>
        /// A partial add still counts as success. For example, count 10 with room for 4 returns
        /// true, sets added to 4 and puts the "only 4 of 10" text in error. Nothing is saved when
        /// nothing fits.
        /// </summary>
        public bool TryAdd(PlayerRecord record, string itemId, int count, out int added, out string error)
        {
            added = 0; error = string.Empty;
            InventoryData data = Ensure(record);
            if (data == null) { error = "Профиль не найден."; return false; }
            if (!ItemCatalog.Exists(itemId)) { error = "Неизвестный предмет: " + itemId + "."; return false; }
            // This item is refused before the count is checked, so it fails even with a valid
            // count.
            if (itemId == "note_survivor")
            { error = "Записка без координат не сохраняется."; return false; }
            if (count <= 0) { error = "Количество должно быть больше нуля."; return false; }
            added = data.Add(itemId, count);
            if (added <= 0) { error = "В инвентаре нет места."; return false; }
            data.Version += 1;
            Persist(record);
            if (added < count)
                error = System.String.Format("Поместилось только {0} из {1}.", added, count);
            return true;
        }

        public bool TryRemoveAt(PlayerRecord record, int slot, int count, out string error)
        {
            error = string.Empty;
            InventoryData data = Ensure(record);
            // Slot indexes must lie in 0..59 whatever the unlocked capacity is.
            if (data == null || slot < 0 || slot >= 60) { error = "Неверный слот."; return false; }
            InventorySlot inventorySlot = data.Slots[slot];
            // This check runs only when the whole stack would go. If a container item leaves and
            // CanRemoveContainer says the remaining items would not fit, the removal is refused.
            // Removing part of a stack skips the check.
            if (!inventorySlot.IsEmpty && count >= inventorySlot.Count && !data.CanRemoveContainer(inventorySlot.ItemId, count))
            { error = "Сначала освободите ячейки: без этого контейнера вещи не поместятся."; return false; }
            int removed;
            if (!data.TryRemoveAt(slot, count, out removed)) { error = "В слоте недостаточно предметов."; return false; }
            data.Version += 1;
            Persist(record);
            return true;
        }

        public bool TryRemoveItem(PlayerRecord record, string itemId, int count, out string error)
        {
            error = string.Empty;
            InventoryData data = Ensure(record);
            if (data == null) { error = "Профиль не найден."; return false; }
            if (!data.TryRemove(itemId, count, out count)) {
                error = "Недостаточно предмета: " + ItemCatalog.DisplayName(itemId) + ".";
                return false;
            }
            data.Version += 1;
            Persist(record);
            return true;
        }

        /// <summary>
        /// On success, itemId and dropped report what left the slot. itemId may already be set when
        /// a later check fails.
        /// </summary>
        public bool TryDrop(PlayerRecord record, int slot, int count, out string itemId, out int dropped, out string error)
        {
            itemId = string.Empty; dropped = 0; error = string.Empty;
            InventoryData data = Ensure(record);
            if (data == null || slot < 0 || slot >= 60) { error = "Неверный слот."; return false; }
            InventorySlot source = data.Slots[slot]; if (source.IsEmpty) { error = "Слот пуст."; return false; }
            // The count must lie between 1 and the stack size.
            if (count <= 0 || count > source.Count) { error = "Неверное количество."; return false; }
            itemId = source.ItemId;
            if (count >= source.Count && !data.CanRemoveContainer(itemId, count))
            { error = "Сначала освободите ячейки: без этого контейнера вещи не поместятся."; return false; }
            if (!data.TryRemoveAt(slot, count, out dropped)) { error = "Не удалось убрать предмет из слота."; return false; }
            data.Version += 1;
            Persist(record);
            return true;
        }

        public bool TryMove(PlayerRecord record, int from, int to, int count, uint expectedVersion, out string error)
        {
            error = string.Empty;
            InventoryData data = Ensure(record); if (data == null) { error = "Профиль не найден."; return false; }
            // Optimistic check: the caller passes the Version it last saw, and any change since
            // then makes the move fail without touching the slots.
            if (expectedVersion != data.Version) { error = "Инвентарь изменился. Обновите окно."; return false; }
            int ignored;
            if (!data.TryMove(from, to, count, out ignored)) { error = "Перенос невозможен."; return false; }
            data.Version += 1; Persist(record); return true;
        }

        public bool TrySetQuick(PlayerRecord record, int slot, int quickIndex, out string error)
        {
            error = string.Empty;
            InventoryData data = Ensure(record);
            if (data == null || slot < 0 || slot >= 60) { error = "Неверный слот."; return false; }
            // A slot below 60 can still be locked when it lies at or beyond Capacity.
            if (slot >= data.Capacity) { error = "Эта ячейка ещё не открыта."; return false; }
            if (quickIndex < 0 || quickIndex >= 5) { error = "Неверный быстрый слот."; return false; }
            if (data.Slots[slot].IsEmpty) { error = "Слот пуст."; return false; }
            // Clears every other quick entry that points at this slot, so a slot sits in at most
            // one quick position. -1 marks an empty quick entry.
            for (int i = 0; i < data.Quick.Length; i++) if (data.Quick[i] == slot) data.Quick[i] = -1;
            data.Quick[quickIndex] = slot; data.Version += 1; Persist(record); return true;
        }

        /// <summary>
        /// Uses exactly one unit and then applies its effects. used is set only on success.
        /// </summary>
        public bool TryUse(PlayerRecord record, int slot, out ItemDef used, out string error)
        {
            used = null; error = string.Empty;
            InventoryData data = Ensure(record);
            if (data == null || slot < 0 || slot >= 60) { error = "Неверный слот."; return false; }
            InventorySlot source = data.Slots[slot]; if (source.IsEmpty) { error = "Слот пуст."; return false; }
            ItemDef def;
            if (!ItemCatalog.TryGet(source.ItemId, out def) || !def.IsUsable) { error = "Этот предмет нельзя использовать."; return false; }
            int ignored; if (!data.TryRemoveAt(slot, 1, out ignored)) { error = "Не удалось использовать предмет."; return false; }
            PlayerRecord mutableRecord = record;
            // A missing body is created first, so the effects always have a target.
            if (mutableRecord.Body == null) mutableRecord.Body = new BodyState(); ApplyEffects(record.Body, def);
            data.Version += 1; Persist(record); used = def; return true;
        }

        /// <summary>
        /// Food, water, HP, warmth and morale change only for positive values. Illness changes for
        /// any non-zero value, so a negative value lowers it. Each result is clamped to 0..100; for
        /// example, Food 95 with FoodRestore 20 gives 100.
        /// </summary>
        public static void ApplyEffects(BodyState body, ItemDef def)
        {
            if (body == null || def == null) return;
            if (def.FoodRestore > 0f) body.Food = Clamp(body.Food + def.FoodRestore);
            if (def.WaterRestore > 0f) body.Water = Clamp(body.Water + def.WaterRestore);
            if (def.HpRestore > 0f) body.Hp = Clamp(body.Hp + def.HpRestore);
            if (def.WarmthRestore > 0f) body.Warmth = Clamp(body.Warmth + def.WarmthRestore);
            if (def.IllnessRestore != 0f) body.Illness = Clamp(body.Illness + def.IllnessRestore);
            if (def.MoraleRestore > 0f) body.Morale = Clamp(body.Morale + def.MoraleRestore);
            if (def.TraumaCure != 0) Zendenia.Core.Services.TraumaSystem.Cure(body, def.TraumaCure);
        }

        /// <summary>
        /// The bounds are normalized first. With minUnits 5 and maxUnits 2, both become 2 and
        /// exactly 2 are taken. With 1 and 3, the total is 1 + r % 3, which gives 1..3.
        /// </summary>
        public int ConfiscateRandom(PlayerRecord record, int minUnits, int maxUnits, Zendenia.Core.Math.Pcg32 rng, System.Collections.Generic.List<string> removed)
        {
            InventoryData data = Ensure(record); if (data == null) return 0;
            int minimum = System.Math.Max(0, System.Math.Min(minUnits, maxUnits));
            int maximum = System.Math.Max(minimum, maxUnits);
            int total = minimum == maximum ? minimum : minimum + (int)(rng.NextUInt() % (uint)(maximum - minimum + 1));
            return ConfiscateUnits(record, data, total, rng, removed);
        }

        /// <summary>
        /// Counts every unit in every non-empty slot, clamps the fraction to 0..1 and rounds up.
        /// For example, 7 units at 0.25 gives 1.75, which becomes 2.
        /// </summary>
        public int ConfiscatePercent(PlayerRecord record, float fraction, Zendenia.Core.Math.Pcg32 rng, System.Collections.Generic.List<string> removed)
        {
            InventoryData data = Ensure(record); if (data == null) return 0;
            int units = 0;
            for (int i = 0; i < data.Slots.Count; i++) if (!data.Slots[i].IsEmpty) units += data.Slots[i].Count;
            int amount = (int)System.Math.Ceiling(units * System.Math.Max(0f, System.Math.Min(1f, fraction)));
            return ConfiscateUnits(record, data, amount, rng, removed);
        }

        /// <summary>
        /// Starts at a random slot and wraps around, taking from each non-empty slot as many units
        /// as are still owed. It stops after one full pass or once the target is met, so the result
        /// can be below units. Each removal adds a "name ×count" entry to removed when that list is
        /// given.
        /// </summary>
        private int ConfiscateUnits(PlayerRecord record, InventoryData inventory, int units, Zendenia.Core.Math.Pcg32 rng, System.Collections.Generic.List<string> removed)
        {
            int removedUnits = 0, capacity = inventory.Slots.Count, start = capacity > 0 ? (int)(rng.NextUInt() % (uint)capacity) : 0;
            for (int step = 0; step < capacity && removedUnits < units; step++)
            {
                int i = (start + step) % capacity;
                InventorySlot slot = inventory.Slots[i];
                if (slot.IsEmpty) continue;
                int take = System.Math.Min(slot.Count, units - removedUnits); if (take <= 0) continue;
                string itemId = slot.ItemId;
                int ignored;
                if (!inventory.TryRemoveAt(i, take, out ignored)) continue;
                removedUnits += take;
                if (removed != null) removed.Add(ItemCatalog.DisplayName(itemId) + " ×" + take.ToString());
            }
            // Version and saving change only when something was actually taken.
            if (removedUnits > 0)
            {
                inventory.Version += 1;
                Persist(record);
            }
            return removedUnits;
        }

        /// <summary>
        /// Public, so callers can save after changing the record outside this service.
        /// </summary>
        public void Persist(PlayerRecord record) { if (record != null && persist != null) persist(record); }
        /// <summary>
        /// Keeps body stats within 0..100.
        /// </summary>
        private static float Clamp(float value) { return value < 0f ? 0f : (value > 100f ? 100f : value); }
    }
}
