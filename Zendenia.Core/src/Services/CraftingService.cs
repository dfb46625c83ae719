/*
 * Defines the crafting recipes and carries out a craft against a player's inventory. A static
 * constructor registers every recipe once into an ordered list and an id map. Lookups,
 * AvailableRecipes and CanCraft read from these, with CraftContext deciding which stations the
 * player can use. TryCraft runs the full flow: look up the recipe, validate it through CanCraft,
 * remove each input in order, and add the output. If any step fails, it gives back what it
 * removed, and it bumps the inventory version only on success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zendenia.Core.Inventory;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// One input cost.
    /// </summary>
    public sealed class CraftIngredient
    {
        /// <summary>
        /// Count is the quantity needed of ItemId. CanCraft compares it with the inventory total,
        /// and TryCraft removes exactly this many.
        /// </summary>
        public string ItemId = string.Empty;
        public int Count;

        public CraftIngredient(string itemId, int count)
        {
            ItemId = itemId;
            Count = count;
        }
    }

    /// <summary>
    /// Authoritative crafting recipe.
    /// </summary>
    public sealed class CraftRecipe
    {
        public string Id = string.Empty;
        public string DisplayName = string.Empty;
        public string Description = string.Empty;
        public CraftStationKind Station;
        public CraftIngredient[] Inputs = Array.Empty<CraftIngredient>();
        public string OutputItemId = string.Empty;
        public int OutputCount = 1;

        /// <summary>
        /// Returns the count of the first input with this id, or 0 when the recipe does not use it.
        /// Matching is exact and case-sensitive.
        /// </summary>
        public int InputCount(string itemId)
        {
            for (int i = 0; i < Inputs.Length; i++)
            {
                if (Inputs[i].ItemId == itemId)
                {
                    return Inputs[i].Count;
                }
            }

            return 0;
        }

        /// <summary>
        /// Any station other than Workbench and Stove, Hand included, shows the by-hand label.
        /// </summary>
        public string StationName
        {
            get
            {
                switch (Station)
                {
                    case CraftStationKind.Workbench:
                        return "Верстак";
                    case CraftStationKind.Stove:
                        return "Печка";
                    default:
                        return "На коленке";
                }
            }
        }

        /// <summary>
        /// Appends " ×N" only when more than one is produced, so the shell recipe reads as the item
        /// name plus " ×4".
        /// </summary>
        public string OutputName
        {
            get
            {
                return ItemCatalog.DisplayName(OutputItemId) + (OutputCount > 1 ? " ×" + OutputCount : string.Empty);
            }
        }

        /// <summary>
        /// Joins inputs as "name ×count" with " + " between them, so the torch recipe gives three
        /// parts. An empty input list gives an empty string.
        /// </summary>
        public string InputsText()
        {
            var sb = new StringBuilder(64);
            for (int i = 0; i < Inputs.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(" + ");
                }

                sb.Append(ItemCatalog.DisplayName(Inputs[i].ItemId));
                sb.Append(" ×");
                sb.Append(Inputs[i].Count);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Where the player is standing relative to station structures.
    /// Hand-station items need no proximity.
    /// </summary>
    public struct CraftContext
    {
        public bool NearWorkbench;
        public bool NearHouse;
        public bool NearStove;
        public bool StoveLit; // only meaningful when NearStove
        public int HouseId;
        public int WorkbenchStructureId;
        public int StoveStructureId;

        /// <summary>
        /// Workbench needs only proximity; Stove needs proximity and a lit fire. Every other
        /// station kind is allowed anywhere.
        /// </summary>
        public bool CanUse(CraftStationKind station)
        {
            switch (station)
            {
                case CraftStationKind.Workbench:
                    return NearWorkbench;
                case CraftStationKind.Stove:
                    return NearStove && StoveLit;
                default:
                    return true; // Hand needs no station
            }
        }

        /// <summary>
        /// Workbench wins when both flags are set, so standing near both shows only the workbench
        /// label.
        /// </summary>
        public string Label
        {
            get
            {
                if (NearWorkbench)
                {
                    return "Верстак";
                }

                if (NearStove)
                {
                    return StoveLit ? "Печка-буржуйка" : "Печка (не растоплена)";
                }

                return "На коленке";
            }
        }
    }

    /// <summary>
    /// Alpha crafting with station-aware context. Hand-items are unconditional.
    /// </summary>
    public static class CraftingService
    {
        public const float StationRange = 3.2f;

        /// <summary>
        /// Filled once by the static constructor. Its order is the order of All and
        /// AvailableRecipes, while byId serves lookups by id.
        /// </summary>
        private static readonly List<CraftRecipe> recipes;
        private static readonly Dictionary<string, CraftRecipe> byId;

        static CraftingService()
        {
            recipes = new List<CraftRecipe>(24);
            // The ordinal comparer makes recipe ids case-sensitive, so "Torch" is not found.
            // Twenty recipes are registered below, within the initial capacity of 24.
            byId = new Dictionary<string, CraftRecipe>(24, StringComparer.Ordinal);

            // Hand recipes like these are offered anywhere, with no station proximity needed.
            Add("bandage", "Бинт", CraftStationKind.Hand, "bandage", 1,
                "Полосы ткани, прокипячённые и высушенные.",
                new CraftIngredient("cloth", 2));
            Add("torch", "Факел", CraftStationKind.Hand, "torch", 1,
                "Доска, тряпка и спички. Свет и немного тепла.",
                new CraftIngredient("board", 1), new CraftIngredient("cloth", 1),
                new CraftIngredient("matches", 1));
            Add("lockpick", "Простая отмычка", CraftStationKind.Hand, "lockpick", 1,
                "Гнутая сталь для тихого взлома.",
                new CraftIngredient("scrap", 2), new CraftIngredient("parts", 1));

            // Workbench
            Add("knife", "Заточка", CraftStationKind.Workbench, "knife", 1,
                "Быстрый клинок из обломка стали.",
                new CraftIngredient("scrap", 3), new CraftIngredient("cloth", 1));
            Add("fence", "Секция забора", CraftStationKind.Workbench, "fence", 1,
                "Доски, гвозди и железные уголки.",
                new CraftIngredient("board", 3), new CraftIngredient("nails", 4),
                new CraftIngredient("scrap", 2));
            Add("barricade", "Баррикада", CraftStationKind.Workbench, "barricade", 1,
                "Тяжёлая уличная преграда из досок и железа.",
                new CraftIngredient("board", 4), new CraftIngredient("nails", 6),
                new CraftIngredient("scrap", 3));
            Add("crate", "Деревянный ящик", CraftStationKind.Workbench, "crate", 1,
                "Домашнее хранилище на 20 слотов.",
                new CraftIngredient("board", 12), new CraftIngredient("nails", 6));
            // The most input-heavy weapon recipe: 8 scrap, 4 parts and 4 boards must all be
            // present before anything is taken.
            Add("sawed_off", "Самодельный обрез", CraftStationKind.Workbench, "sawed_off", 1,
                "Два ствола и много изоленты. Дробь решает всё вблизи.",
                new CraftIngredient("scrap", 8), new CraftIngredient("parts", 4),
                new CraftIngredient("board", 4));

            // Ammo — workbench crafting
            Add("ammo_shells", "Коробка дроби", CraftStationKind.Workbench, "ammo_shells", 4,
                "Порох, химикали и металлолом.",
                new CraftIngredient("chem", 1), new CraftIngredient("scrap", 2));
            // Ammo recipes yield several rounds per craft (4 shells, 6 pistol, 6 rifle), so
            // CanCraft needs room for the whole batch.
            Add("ammo_pistol", "Коробка пистолетных", CraftStationKind.Workbench, "ammo_pistol", 6,
                "Гильзы, порох и немного точности.",
                new CraftIngredient("chem", 1), new CraftIngredient("scrap", 2),
                new CraftIngredient("parts", 1));
            Add("ammo_rifle", "Коробка винтовочных", CraftStationKind.Workbench, "ammo_rifle", 6,
                "Длинные пули для карабина.",
                new CraftIngredient("chem", 2), new CraftIngredient("scrap", 3),
                new CraftIngredient("parts", 2));

            // Stove-cook
            Add("clean_water", "Чистая вода", CraftStationKind.Stove, "clean_water", 1,
                "Грязная вода, прокипячённая на огне.",
                new CraftIngredient("dirty_water", 1));
            Add("cooked_fish", "Жареная рыба", CraftStationKind.Stove, "cooked_fish", 1,
                "Сырая рыба на горячем металле.",
                new CraftIngredient("raw_fish", 1));
            // Stew uses clean_water, which itself comes from the stove recipe above, so making it
            // from dirty water takes two stove crafts.
            Add("stew", "Горячая похлёбка", CraftStationKind.Stove, "stew", 1,
                "Рыба и кипяток. Большой запас сытости, тепла и морали.",
                new CraftIngredient("raw_fish", 1), new CraftIngredient("clean_water", 1));

            Add("radio_handset", "Рация «верещалка»", CraftStationKind.Workbench, "radio_handset", 1,
                "Три детали, химикали и лом. Пятьдесят целых каналов — слушайте, но помните: вас тоже слышно.",
                new CraftIngredient("parts", 3), new CraftIngredient("chem", 1),
                new CraftIngredient("scrap", 1));

            Add("tourniquet", "Жгут", CraftStationKind.Hand, "tourniquet", 1,
                "Полоса ткани и кусок резины. Останавливает кровь до того, как она остановит вас.",
                new CraftIngredient("cloth", 2), new CraftIngredient("scrap", 1));
            Add("splint", "Шина", CraftStationKind.Hand, "splint", 1,
                "Две дощечки и тряпка. Перелом перестаёт быть приговором.",
                new CraftIngredient("board", 2), new CraftIngredient("cloth", 1));
            Add("cache_box", "Потайной ящик", CraftStationKind.Workbench, "cache_box", 1,
                "Схрон на четыре слота. Ставьте в доме или в укромном месте: виден только владельцу.",
                new CraftIngredient("board", 5), new CraftIngredient("scrap", 2));
            // Pouch is a hand recipe, unlike the workbench-only backpack below.
            Add("pouch", "Подсумок", CraftStationKind.Hand, "pouch", 1,
                "Ткань, ремень и немного фурнитуры. Пять ячеек и лёгкая прибавка к переносимому весу.",
                new CraftIngredient("cloth", 3), new CraftIngredient("scrap", 1));

            // Backpack-grade containers
            Add("backpack", "Рюкзак", CraftStationKind.Workbench, "backpack", 1,
                "Рама, плотная ткань и крепёж. Пятнадцать ячеек и серьёзная прибавка к переносимому весу.",
                new CraftIngredient("cloth", 8), new CraftIngredient("scrap", 8),
                new CraftIngredient("parts", 5), new CraftIngredient("nails", 10),
                new CraftIngredient("board", 3));
        }

        /// <summary>
        /// Registers one recipe. params gives each call its own input array, and a null array
        /// becomes empty.
        /// </summary>
        private static void Add(string id, string name, CraftStationKind station, string output,
            int outputCount, string description, params CraftIngredient[] inputs)
        {
            var recipe = new CraftRecipe
            {
                Id = id,
                DisplayName = name,
                Description = description,
                Station = station,
                OutputItemId = output,
                OutputCount = outputCount,
                Inputs = inputs ?? Array.Empty<CraftIngredient>()
            };
            recipes.Add(recipe);
            // A repeated id would replace the map entry while the list kept both copies, so ids
            // must stay unique for lookups and listings to agree.
            byId[id] = recipe;
        }

        /// <summary>
        /// Exposes the live list as read-only; callers see recipes in registration order.
        /// </summary>
        public static IReadOnlyList<CraftRecipe> All { get { return recipes; } }

        public static bool TryGet(string id, out CraftRecipe recipe)
        {
            // Null or empty ids fail early, since a Dictionary lookup with a null key would throw.
            if (string.IsNullOrEmpty(id))
            {
                recipe = null;
                return false;
            }

            return byId.TryGetValue(id, out recipe);
        }

        /// <summary>
        /// Returns null when the id is unknown, null or empty.
        /// </summary>
        public static CraftRecipe Get(string id)
        {
            CraftRecipe found;
            return TryGet(id, out found) ? found : null;
        }

        /// <summary>
        /// Recipes available in the current context.
        /// Hand-station items are always available.
        /// Only workbench/stove items are proximity-gated.
        /// </summary>
        public static List<CraftRecipe> AvailableRecipes(CraftContext context)
        {
            var list = new List<CraftRecipe>(recipes.Count);
            for (int i = 0; i < recipes.Count; i++)
            {
                var recipe = recipes[i];
                // Hand recipes pass directly; others go through CanUse, so an unlit stove hides
                // every stove recipe.
                if (recipe.Station == CraftStationKind.Hand || context.CanUse(recipe.Station))
                {
                    list.Add(recipe);
                }
            }

            return list;
        }

        /// <summary>
        /// Whether the player currently has inputs and inventory room for the output.
        /// </summary>
        public static bool CanCraft(CraftRecipe recipe, InventoryData inventory, CraftContext context, out string error)
        {
            // Checks run in a fixed order and stop at the first failure, so the error names only
            // one problem.
            error = string.Empty;
            if (recipe == null)
            {
                error = "Рецепт не найден.";
                return false;
            }

            if (inventory == null)
            {
                error = "Инвентарь недоступен.";
                return false;
            }

            if (!context.CanUse(recipe.Station))
            {
                // Only workbench and stove recipes can fail CanUse, so any failure other than the
                // workbench is reported as needing a lit stove.
                error = recipe.Station == CraftStationKind.Workbench
                    ? "Нужно подойти к верстаку."
                    : "Нужна горящая печка-буржуйка.";
                return false;
            }

            // Each input is checked against the whole inventory count. The first short input is
            // reported as have/need, for example 1/3.
            for (int i = 0; i < recipe.Inputs.Length; i++)
            {
                CraftIngredient need = recipe.Inputs[i];
                if (inventory.CountOf(need.ItemId) < need.Count)
                {
                    error = string.Format("Не хватает: {0} ({1}/{2}).",
                        ItemCatalog.DisplayName(need.ItemId), inventory.CountOf(need.ItemId), need.Count);
                    return false;
                }
            }

            // Room for the full output is checked before anything is removed, so slots that the
            // inputs would free are not counted.
            int room = inventory.CapacityFor(recipe.OutputItemId);
            if (room < recipe.OutputCount)
            {
                error = "В инвентаре нет места для результата.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Consumes inputs and grants the output. Keeps the inventory bag version monotonic
        /// so the client redraws even when only stack counts change.
        /// </summary>
        public static bool TryCraft(PlayerRecord record, string recipeId, CraftContext context,
            out CraftRecipe recipe, out string message)
        {
            // Outputs are reset first, so every early return leaves recipe null or found and
            // message set.
            recipe = null;
            message = string.Empty;
            if (record == null)
            {
                message = "Профиль не найден.";
                return false;
            }

            if (!TryGet(recipeId, out recipe))
            {
                message = "Неизвестный рецепт.";
                return false;
            }

            // A missing inventory is replaced with a starter kit, and it stays on the record even
            // if the craft then fails.
            if (record.Inventory == null)
            {
                record.Inventory = InventoryData.CreateStarterKit();
            }

            InventoryData inventory = record.Inventory;
            if (!CanCraft(recipe, inventory, context, out message))
            {
                return false;
            }

            // Consume inputs. Track how many we removed so we can roll back exactly.
            int removedInputCount = 0;
            // Inputs are removed in recipe order. removedInputCount equals the number fully taken,
            // so Rollback returns exactly those.
            for (int i = 0; i < recipe.Inputs.Length; i++)
            {
                CraftIngredient ingredient = recipe.Inputs[i];
                int removed;
                // This can still fail after CanCraft passed. The ingredients removed so far are
                // given back before returning.
                if (!inventory.TryRemove(ingredient.ItemId, ingredient.Count, out removed))
                {
                    Rollback(inventory, recipe, removedInputCount);
                    message = "Не удалось списать ресурсы.";
                    return false;
                }

                removedInputCount = i + 1;
            }

            // Add returns how many were placed; anything short of OutputCount counts as failure.
            int granted = inventory.Add(recipe.OutputItemId, recipe.OutputCount);
            if (granted < recipe.OutputCount)
            {
                // Partial grant breaks the recipe: undo both the inputs and any partial output.
                if (granted > 0)
                {
                    // Takes back the part of the output that did fit, then returns all inputs.
                    int removed;
                    inventory.TryRemove(recipe.OutputItemId, granted, out removed);
                }

                Rollback(inventory, recipe, recipe.Inputs.Length);
                message = "В инвентаре нет места для результата.";
                return false;
            }

            // Bumped only on success. Failed attempts leave Version unchanged even though items
            // were moved and put back.
            inventory.Version++;
            message = "Создано: " + recipe.OutputName + ".";
            return true;
        }

        /// <summary>
        /// Returns recipe ingredients to the bag if a crafting attempt fails midway.
        /// Overflow is ignored.
        /// </summary>
        private static void Rollback(InventoryData inventory, CraftRecipe recipe, int takenCount)
        {
            // Re-adds the first takenCount inputs in full, using the recipe counts rather than
            // what TryRemove reported.
            for (int i = 0; i < takenCount; i++)
            {
                inventory.Add(recipe.Inputs[i].ItemId, recipe.Inputs[i].Count);
            }
        }
    }
}
