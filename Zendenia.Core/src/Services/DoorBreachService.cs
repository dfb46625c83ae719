using System;
using Zendenia.Core.Inventory;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Вскрытие двери дома инструментом. HP двери читается из
    /// HouseItems.DoorHpOfTier(House.DoorTier).
    /// </summary>
    public static class DoorBreachService
    {
        /// <summary>Профиль инструмента: скорость урона, шум (для Heat) и износ.</summary>
        public struct ToolProfile
        {
            public string ItemId;
            public float DamagePerSecond;
            public float NoisePerSecond;
            public float WearPerSecond;
        }

        // Инструменты в порядке лучшести: лом > топор > лопата > нож.
        private static readonly ToolProfile Crowbar = new ToolProfile { ItemId = "crowbar", DamagePerSecond = 8f, NoisePerSecond = 4f, WearPerSecond = 1.2f };
        private static readonly ToolProfile Axe = new ToolProfile { ItemId = "axe", DamagePerSecond = 6f, NoisePerSecond = 5f, WearPerSecond = 1.5f };
        private static readonly ToolProfile Shovel = new ToolProfile { ItemId = "shovel", DamagePerSecond = 5f, NoisePerSecond = 2f, WearPerSecond = 1f };
        private static readonly ToolProfile Knife = new ToolProfile { ItemId = "knife", DamagePerSecond = 3f, NoisePerSecond = 1.2f, WearPerSecond = 1.8f };

        /// <summary>
        /// The first match in this fixed order wins, so a crowbar is always preferred when carried.
        /// </summary>
        public static ToolProfile BestTool(InventoryData inventory)
        {
            if (HasTool(inventory, Crowbar.ItemId)) return Crowbar;
            if (HasTool(inventory, Axe.ItemId)) return Axe;
            if (HasTool(inventory, Shovel.ItemId)) return Shovel;
            if (HasTool(inventory, Knife.ItemId)) return Knife;
            // The bare-hands fallback has an empty id and zero wear, so no item is worn.
            return new ToolProfile { ItemId = string.Empty, DamagePerSecond = 1f, NoisePerSecond = 0.8f, WearPerSecond = 0f }; // «голыми руками» едва
        }

        private static bool HasTool(InventoryData inventory, string itemId)
            => inventory != null && inventory.CountOf(itemId) > 0;

        /// <summary>
        /// Применить урон к двери дома. Возвращает true, когда дверь пробита в этот тик.
        /// </summary>
        public static bool ApplyDamage(HouseRecord house, float damage)
        {
            // A door that is already broken returns false, so the breach is reported only on the
            // tick that breaks it.
            if (house == null || damage <= 0f || house.DoorBroken)
                return false;

            // HP never goes below 0.
            house.DoorHp = System.Math.Max(0f, house.DoorHp - damage);
            // Any remainder of 0.01 or less counts as zero. For example, a door at 10 HP hit for 8
            // keeps 2 and returns false, and the next hit of 8 breaks it.
            if (house.DoorHp > 0.01f) return false;

            house.DoorHp = 0f;
            house.DoorBroken = true;
            // A breached door is also left open.
            house.DoorOpen = true;
            return true;
        }

        /// <summary>Максимум HP двери по уровню дома (для UI «Дверь уничтожена»).</summary>
        public static float DoorMaxHp(HouseRecord house)
            => house == null ? 0f : HouseItems.DoorHpOfTier(house.DoorTier);
    }
}
