/*
 * Builds a fixed in-memory table of item definitions and answers lookups against it by string id.
 * The static constructor creates one ItemDef per item and passes each one to Add. Add is private
 * and is called only from that constructor; it appends the definition to an ordered list and
 * indexes it in an ordinal dictionary. All exposes the list in insertion order. TryGet does the
 * lookup that Get, DisplayName, WeightOf, SlotBonusOf and CarryBonusOf go through, so each of them
 * turns a null, empty or unknown id into a fallback value instead of throwing. The public string
 * constants are the exact ids stored in the table, and entries also use them to point at each
 * other, as a gun does with its ammo id.
 */
using System;
using System.Collections.Generic;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// The class is static, so the table exists once and is filled lazily. The static constructor
    /// runs before the first use of any method, property or field. Reading one of the const ids
    /// does not trigger it, because const values are compiled into the calling code.
    /// </summary>
    public static class ItemCatalog
    {
        // Sewn rigs: they carry a slot count and carry weight bonus.
        // Plain containers like Crate have none.
        public const string Pouch = "pouch";
        public const string Backpack = "backpack";
        public const string Bag = "bag";

        /// <summary>
        /// Each constant is the exact key stored in the table. Matching is ordinal, so case and
        /// underscores must match: "dried_fish" resolves but "Dried_Fish" does not.
        /// </summary>
        public const string Cloth = "cloth";
        public const string Nails = "nails";
        public const string Parts = "parts";
        public const string Chem = "chem";
        public const string Board = "board";
        public const string Coal = "coal";
        public const string Fuel = "fuel";
        public const string Canned = "canned";
        public const string Crackers = "crackers";
        public const string DriedFish = "dried_fish";
        public const string DirtyWater = "dirty_water";
        public const string CleanWater = "clean_water";
        public const string Bandage = "bandage";
        public const string Medkit = "medkit";
        public const string Painkiller = "painkiller";
        public const string Antibiotics = "antibiotics";
        public const string Ticket = "ticket";
        /// <summary>
        /// This is the generic cartridge currency. Its id is separate from the three typed ammo
        /// boxes below, which are the ids the guns name in AmmoItemId.
        /// </summary>
        public const string Ammo = "ammo";
        public const string Knife = "knife";
        public const string Axe = "axe";
        public const string Crowbar = "crowbar";
        public const string Shovel = "shovel";
        public const string Flashlight = "flashlight";
        public const string Battery = "battery";
        public const string Matches = "matches";
        /// <summary>
        /// The door tiers are three separate ids, not one item with a level. Their prices in the
        /// table go 80, 640, 1920, a step of 8x and then 3x.
        /// </summary>
        public const string DoorTier1 = "door_1";
        public const string DoorTier2 = "door_2";
        public const string DoorTier3 = "door_3";
        public const string Crate = "crate";
        public const string Safebox = "safe";
        public const string Shelf = "shelf";
        public const string Fence = "fence";
        public const string Barricade = "barricade";
        public const string RainBarrel = "rain_barrel";
        public const string StreetStall = "street_stall";
        public const string Stove = "stove";
        public const string Bed = "bed";
        public const string SleepingBag = "sleeping_bag";
        public const string Workbench = "workbench";
        public const string RawFish = "raw_fish";
        public const string CookedFish = "cooked_fish";
        public const string SawedOff = "sawed_off";
        public const string Revolver = "revolver";
        public const string Carbine = "carbine";
        public const string ShellAmmo = "ammo_shells";
        public const string PistolAmmo = "ammo_pistol";
        public const string RifleAmmo = "ammo_rifle";
        public const string Torch = "torch";
        public const string Lockpick = "lockpick";
        public const string Stew = "stew";
        public const string RadioHandset = "radio_handset";
        public const string Tourniquet = "tourniquet";
        public const string Splint = "splint";
        public const string NoteSurvivor = "note_survivor";
        public const string CacheBox = "cache_box";
        public const string Compass = "compass";
        public const string Scrap = "scrap";
        public const string Copper = "copper";

        /// <summary>
        /// Keeps the definitions in insertion order for All. The 32 is only an initial capacity;
        /// the list grows past it as the constructor adds its 63 entries.
        /// </summary>
        static readonly List<ItemDef> ordered = new List<ItemDef>(32);
        /// <summary>
        /// StringComparer.Ordinal compares characters exactly, with no culture or case folding, so
        /// lookups give the same result under every locale.
        /// </summary>
        static readonly Dictionary<string, ItemDef> byId = new Dictionary<string, ItemDef>(32, StringComparer.Ordinal);

        /// <summary>
        /// Static field initializers run before this body, so both collections already exist when
        /// Add is first called. The order of the Add calls below is the order All reports.
        /// </summary>
        static ItemCatalog()
        {
            // Restore values appear only on entries flagged Usable. Combat stats appear only on
            // Weapon entries, and slot and carry bonuses only on the three Carry entries. Any
            // property an initializer leaves out keeps whatever ItemDef gives it.
            Add(new ItemDef { Id = Scrap, DisplayName = "Металлолом", Category = ItemCategory.Metal, Description = "Ржавые обломки арматуры. Основа любого ремонта.", WeightKg = 0.8f, StackMax = 40, BasePrice = 2, LootTier = 0 });
            Add(new ItemDef { Id = Copper, DisplayName = "Медянка", Category = ItemCategory.Metal, Description = "Обожжённая проводка. Ценится у скупщика.", WeightKg = 0.5f, StackMax = 40, BasePrice = 5, LootTier = 1 });
            Add(new ItemDef { Id = Cloth, DisplayName = "Тряпки", Category = ItemCategory.Cloth, Description = "Старая ткань. Бинты, утепление, растопка.", WeightKg = 0.15f, StackMax = 30, BasePrice = 2, LootTier = 0 });
            Add(new ItemDef { Id = Nails, DisplayName = "Гвозди", Category = ItemCategory.Parts, Description = "Кривые, но ещё держат. Расходник для построек.", WeightKg = 0.05f, StackMax = 60, BasePrice = 1, LootTier = 0 });
            Add(new ItemDef { Id = Parts, DisplayName = "Детали", Category = ItemCategory.Parts, Description = "Шестерни, пружины и крепёж из мастерской.", WeightKg = 0.35f, StackMax = 25, BasePrice = 6, LootTier = 1 });
            Add(new ItemDef { Id = Chem, DisplayName = "Химикали", Category = ItemCategory.Parts, Description = "Бутыль с мутной жидкостью. Опасно, но полезно.", WeightKg = 0.30f, StackMax = 15, BasePrice = 8, LootTier = 2 });
            Add(new ItemDef { Id = Board, DisplayName = "Доска", Category = ItemCategory.Material, Description = "Выломанная половица. Дверь, полка, баррикада.", WeightKg = 1.4f, StackMax = 20, BasePrice = 3, LootTier = 0 });
            Add(new ItemDef { Id = Coal, DisplayName = "Уголь", Category = ItemCategory.Material, Description = "Чёрные куски. Держат тепло дольше дров — и дольше, чем иные обещания.", WeightKg = 0.9f, StackMax = 12, BasePrice = 4, LootTier = 1 });
            Add(new ItemDef { Id = Fuel, DisplayName = "Керосин", Category = ItemCategory.Material, Description = "Канистра с резким запахом. Генератор или лампа.", WeightKg = 1.0f, StackMax = 6, BasePrice = 9, LootTier = 2 });
            // The food entries pair Usable with Food. FoodRestore against BasePrice runs Crackers
            // 18 for 3, Canned 35 for 7, CookedFish 38 for 10 and Stew 62 for 18.
            Add(new ItemDef { Id = Canned, DisplayName = "Консервы", Category = ItemCategory.Food, Description = "Банка без этикетки. Здесь это не еда, а валюта тишины.", WeightKg = 0.45f, StackMax = 8, BasePrice = 7, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Food, FoodRestore = 35f });
            Add(new ItemDef { Id = Crackers, DisplayName = "Галеты", Category = ItemCategory.Food, Description = "Сухие, чёрствые, зато не портятся.", WeightKg = 0.20f, StackMax = 12, BasePrice = 3, LootTier = 0, Flags = ItemFlags.Usable | ItemFlags.Food, FoodRestore = 18f });
            Add(new ItemDef { Id = DriedFish, DisplayName = "Сушёная рыба", Category = ItemCategory.Food, Description = "Пахнет Ольвой и дымом. Тянет долго и не просит огня.", WeightKg = 0.25f, StackMax = 10, BasePrice = 4, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Food, FoodRestore = 25f, WarmthRestore = 2f });
            // Water also restores through FoodRestore. DirtyWater and RawFish carry a positive
            // IllnessRestore (4 and 12), while Bandage, Medkit and Antibiotics carry negative ones
            // (-2, -20, -30). Whatever applies this value therefore has to treat its sign as
            // meaningful.
            Add(new ItemDef { Id = DirtyWater, DisplayName = "Грязная вода", Category = ItemCategory.Water, Description = "Мутная вода из бочки. Пить можно, но рискованно.", WeightKg = 0.6f, StackMax = 6, BasePrice = 2, LootTier = 0, Flags = ItemFlags.Usable | ItemFlags.Water, FoodRestore = 12f, IllnessRestore = 4f });
            Add(new ItemDef { Id = CleanWater, DisplayName = "Чистая вода", Category = ItemCategory.Water, Description = "Профильтрованная и прокипячённая. Роскошь, за которую не стыдно отдать талон.", WeightKg = 0.6f, StackMax = 6, BasePrice = 6, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Water, FoodRestore = 22f, WarmthRestore = 3f });
            Add(new ItemDef { Id = Bandage, DisplayName = "Бинты", Category = ItemCategory.Medical, Description = "Чистые полосы ткани. Останавливают кровь.", WeightKg = 0.08f, StackMax = 10, BasePrice = 5, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Medical, HpRestore = 15f, IllnessRestore = -2f });
            Add(new ItemDef { Id = Medkit, DisplayName = "Аптечка", Category = ItemCategory.Medical, Description = "Потемневшая коробка. Внутри — то, что отличает «жить» от «дожить до утра».", WeightKg = 0.7f, StackMax = 3, BasePrice = 25, LootTier = 3, Flags = ItemFlags.Usable | ItemFlags.Medical, HpRestore = 45f, IllnessRestore = -20f });
            Add(new ItemDef { Id = Painkiller, DisplayName = "Обезболивающее", Category = ItemCategory.Medical, Description = "Пара тусклых таблеток. Боль уходит, тревога — нет.", WeightKg = 0.05f, StackMax = 10, BasePrice = 10, LootTier = 2, Flags = ItemFlags.Usable | ItemFlags.Medical, HpRestore = 8f, MoraleRestore = 12f });
            Add(new ItemDef { Id = Antibiotics, DisplayName = "Антибиотики", Category = ItemCategory.Medical, Description = "Редкая упаковка. Выжигает заразу, пока та не выжгла тебя.", WeightKg = 0.05f, StackMax = 8, BasePrice = 18, LootTier = 3, Flags = ItemFlags.Usable | ItemFlags.Medical, HpRestore = 5f, IllnessRestore = -30f });
            // With 0.001 kg per ticket, a full stack of 500 comes to 0.5 kg if weight counts per
            // unit. A full stack of Ammo comes to 80 x 0.02 = 1.6 kg.
            Add(new ItemDef { Id = Ticket, DisplayName = "Талоны", Category = ItemCategory.Currency, Description = "Бумажки с печатью Канцелярии. Хлеб, замок и отсрочка в одном кармане.", WeightKg = 0.001f, StackMax = 500, BasePrice = 1, LootTier = 1, Flags = ItemFlags.Currency });
            Add(new ItemDef { Id = Ammo, DisplayName = "Патроны", Category = ItemCategory.Currency, Description = "Тяжёлый металл в картонной коробке. Ходовая валюта.", WeightKg = 0.02f, StackMax = 80, BasePrice = 4, LootTier = 2, Flags = ItemFlags.Currency });
            // Melee entries set Damage, RangeMeters, CooldownSeconds and DurabilityCost but no
            // ammo fields. Heavier hits come with longer cooldowns: Knife 14 per 0.42 s, Crowbar
            // 24 per 0.85 s, Axe 38 per 1.35 s.
            Add(new ItemDef { Id = Knife, DisplayName = "Заточка", Category = ItemCategory.Weapon, Description = "Обломок стали с обмотанной тряпкой рукоятью. Быстрый и тихий удар.", WeightKg = 0.35f, StackMax = 1, BasePrice = 14, LootTier = 2, Weapon = WeaponKind.Melee, Damage = 14f, RangeMeters = 1.45f, CooldownSeconds = 0.42f, DurabilityCost = 2.5f });
            Add(new ItemDef { Id = Axe, DisplayName = "Пожарный топор", Category = ItemCategory.Weapon, Description = "Тяжёлое лезвие с щербинами. Медленный замах, страшный удар.", WeightKg = 2.2f, StackMax = 1, BasePrice = 34, LootTier = 3, Weapon = WeaponKind.Melee, Damage = 38f, RangeMeters = 1.75f, CooldownSeconds = 1.35f, DurabilityCost = 8f });
            Add(new ItemDef { Id = Crowbar, DisplayName = "Монтировка", Category = ItemCategory.Weapon, Description = "Ключ ко всему, что прикручено. И к тому, что охраняют.", WeightKg = 2.4f, StackMax = 1, BasePrice = 26, LootTier = 2, Weapon = WeaponKind.Melee, Damage = 24f, RangeMeters = 1.55f, CooldownSeconds = 0.85f, DurabilityCost = 5f });
            // The Tool category does not make an item a weapon; Shovel has no Weapon kind and no
            // Damage.
            Add(new ItemDef { Id = Shovel, DisplayName = "Лопата", Category = ItemCategory.Tool, Description = "Копать, отгребать, иногда драться.", WeightKg = 1.8f, StackMax = 1, BasePrice = 16, LootTier = 2 });
            Add(new ItemDef { Id = Flashlight, DisplayName = "Фонарь", Category = ItemCategory.Tool, Description = "Тяжёлый армейский фонарь. Светит, пока есть батарейка.", WeightKg = 0.4f, StackMax = 1, BasePrice = 15, LootTier = 3 });
            Add(new ItemDef { Id = Battery, DisplayName = "Батарейка", Category = ItemCategory.Tool, Description = "Почти севшая, но ещё даёт искру.", WeightKg = 0.06f, StackMax = 8, BasePrice = 4, LootTier = 1 });
            Add(new ItemDef { Id = Matches, DisplayName = "Спички", Category = ItemCategory.Tool, Description = "Коробок с мокрым боком. Огонь важнее ножа.", WeightKg = 0.03f, StackMax = 5, BasePrice = 2, LootTier = 0 });
            // Coat and boots have no constant, so callers can reach them only by these literal
            // strings.
            Add(new ItemDef { Id = "coat", DisplayName = "Старая куртка", Category = ItemCategory.Clothing, Description = "Пропитанная мазутом куртка. Держит холод.", WeightKg = 1.2f, StackMax = 1, BasePrice = 12, LootTier = 3 });
            Add(new ItemDef { Id = "boots", DisplayName = "Рабочие ботинки", Category = ItemCategory.Clothing, Description = "Стоптанные, но крепкие. Берегут ноги от стекла.", WeightKg = 0.9f, StackMax = 1, BasePrice = 10, LootTier = 2 });
            Add(new ItemDef { Id = DoorTier1, DisplayName = "Укреплённая дверь I", Category = ItemCategory.Door, Description = "Толстая сталь, простой замок. Пока за тобой дверь — ты есть в этом городе.", WeightKg = 12f, StackMax = 1, BasePrice = 80, LootTier = 2 });
            Add(new ItemDef { Id = DoorTier2, DisplayName = "Укреплённая дверь II", Category = ItemCategory.Door, Description = "Двойной лист и косые ригели. Такую уже не высадить с наскока.", WeightKg = 16f, StackMax = 1, BasePrice = 640, LootTier = 3 });
            Add(new ItemDef { Id = DoorTier3, DisplayName = "Укреплённая дверь III", Category = ItemCategory.Door, Description = "Кованое полотно с бумагой Канцелярии. Не укрытие — право.", WeightKg = 20f, StackMax = 1, BasePrice = 1920, LootTier = 3 });
            // The slot counts written in the Crate, Safebox, Shelf and CacheBox descriptions are
            // display text only. None of these entries sets SlotBonus.
            Add(new ItemDef { Id = Crate, DisplayName = "Деревянный ящик", Category = ItemCategory.Container, Description = "Простой ящик на 20 слотов. Ставится внутри своего дома.", WeightKg = 8f, StackMax = 1, BasePrice = 40, LootTier = 2 });
            Add(new ItemDef { Id = Safebox, DisplayName = "Металлический сейф", Category = ItemCategory.Container, Description = "Сейф на 40 слотов. Открывается только владельцем дома.", WeightKg = 28f, StackMax = 1, BasePrice = 180, LootTier = 3 });
            Add(new ItemDef { Id = Shelf, DisplayName = "Стеллаж", Category = ItemCategory.Container, Description = "Полки на 24 слота. Доступны владельцу и гостям.", WeightKg = 12f, StackMax = 1, BasePrice = 70, LootTier = 2 });
            // Fence (5) and Barricade (3) are the only Structure entries that stack above 1.
            Add(new ItemDef { Id = Fence, DisplayName = "Деревянный забор", Category = ItemCategory.Structure, Description = "Секция забора. Ставится у своего дома и даёт коллайдер.", WeightKg = 3f, StackMax = 5, BasePrice = 12, LootTier = 1 });
            Add(new ItemDef { Id = Barricade, DisplayName = "Баррикада", Category = ItemCategory.Structure, Description = "Сбитые доски и железо. Прочная уличная преграда.", WeightKg = 5f, StackMax = 3, BasePrice = 18, LootTier = 1 });
            Add(new ItemDef { Id = RainBarrel, DisplayName = "Бочка для воды", Category = ItemCategory.Structure, Description = "Собирает дождь. Периодически наполняется чистой водой.", WeightKg = 6f, StackMax = 1, BasePrice = 30, LootTier = 2 });
            Add(new ItemDef { Id = StreetStall, DisplayName = "Уличная торговая лавка", Category = ItemCategory.Structure, Description = "Витрина на 8 мест. Продаёт вещи даже когда владелец офлайн.", WeightKg = 15f, StackMax = 1, BasePrice = 120, LootTier = 3 });
            Add(new ItemDef { Id = Stove, DisplayName = "Печка-буржуйка", Category = ItemCategory.Structure, Description = "Чугунная утроба на коротких ножках. Ест доску и уголь, отдаёт тепло и горячую еду.", WeightKg = 24f, StackMax = 1, BasePrice = 140, LootTier = 3 });
            Add(new ItemDef { Id = Bed, DisplayName = "Кровать", Category = ItemCategory.Structure, Description = "Тюфяк на железной раме. Сон снимает усталость и привязывает точку возврата.", WeightKg = 16f, StackMax = 1, BasePrice = 90, LootTier = 2 });
            Add(new ItemDef { Id = SleepingBag, DisplayName = "Спальник", Category = ItemCategory.Structure, Description = "Тонкий ватный спальник. Спится на полу, точку возврата не привязывает.", WeightKg = 1.4f, StackMax = 1, BasePrice = 35, LootTier = 2 });
            Add(new ItemDef { Id = Workbench, DisplayName = "Верстак", Category = ItemCategory.Structure, Description = "Стол с тисками. Ремонтирует инструменты и укреплённые двери.", WeightKg = 20f, StackMax = 1, BasePrice = 110, LootTier = 3 });
            // RawFish adds IllnessRestore 12 for 18 food. CookedFish has no illness value and
            // gives 38 food plus warmth 6 and morale 2.
            Add(new ItemDef { Id = RawFish, DisplayName = "Сырая рыба", Category = ItemCategory.Food, Description = "Скользкая тушка. Сырой есть рискованно — лучше приготовить на печке.", WeightKg = 0.35f, StackMax = 8, BasePrice = 4, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Food, FoodRestore = 18f, IllnessRestore = 12f });
            Add(new ItemDef { Id = CookedFish, DisplayName = "Жареная рыба", Category = ItemCategory.Food, Description = "Горячая, с дымком. Восстанавливает силы и греет.", WeightKg = 0.30f, StackMax = 8, BasePrice = 10, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Food, FoodRestore = 38f, WarmthRestore = 6f, MoraleRestore = 2f });
            // AmmoItemId is a plain string, so it can name ShellAmmo before that entry is added
            // further down; Add does not look the id up. SawedOff is the only entry with Pellets:
            // 6 pellets of 9 damage make 54 per shot, over a 7.5 degree spread.
            Add(new ItemDef { Id = SawedOff, DisplayName = "Самодельный обрез", Category = ItemCategory.Weapon, Description = "Два ствола на изоленте. Один выстрел решает спор быстрее слов.", WeightKg = 3.1f, StackMax = 1, BasePrice = 120, LootTier = 3, Weapon = WeaponKind.Ranged, Damage = 9f, Pellets = 6, RangeMeters = 16f, CooldownSeconds = 1.15f, MagazineSize = 2, AmmoItemId = ShellAmmo, ReloadSeconds = 2.5f, SpreadDegrees = 7.5f, DurabilityCost = 3f });
            Add(new ItemDef { Id = Revolver, DisplayName = "Револьвер Концессии", Category = ItemCategory.Weapon, Description = "Служебная шестизарядка с клеймом. Достался нечестно — служит верно.", WeightKg = 1.1f, StackMax = 1, BasePrice = 260, LootTier = 3, Weapon = WeaponKind.Ranged, Damage = 22f, RangeMeters = 36f, CooldownSeconds = 0.52f, MagazineSize = 6, AmmoItemId = PistolAmmo, ReloadSeconds = 1.8f, SpreadDegrees = 1.2f, DurabilityCost = 1.5f });
            // Compared with the Revolver, the Carbine has the longer reload (3.4 s against 1.8 s),
            // more range (62 m against 36 m) and the tightest spread, 0.5 degrees.
            Add(new ItemDef { Id = Carbine, DisplayName = "Самозарядный карабин", Category = ItemCategory.Weapon, Description = "Длинный ствол, магазин на восемь. Держит квартал на расстоянии.", WeightKg = 3.4f, StackMax = 1, BasePrice = 480, LootTier = 3, Weapon = WeaponKind.Ranged, Damage = 18f, RangeMeters = 62f, CooldownSeconds = 0.30f, MagazineSize = 8, AmmoItemId = RifleAmmo, ReloadSeconds = 3.4f, SpreadDegrees = 0.5f, DurabilityCost = 2f });
            // These three boxes are Ammo category with no Currency flag, unlike the generic Ammo
            // entry.
            Add(new ItemDef { Id = ShellAmmo, DisplayName = "Коробка дроби", Category = ItemCategory.Ammo, Description = "Крупная картечь в латунных гильзах. Для обреза.", WeightKg = 0.04f, StackMax = 40, BasePrice = 6, LootTier = 2 });
            Add(new ItemDef { Id = PistolAmmo, DisplayName = "Коробка пистолетных", Category = ItemCategory.Ammo, Description = "Тусклые патроны под револьвер Концессии.", WeightKg = 0.02f, StackMax = 60, BasePrice = 5, LootTier = 2 });
            Add(new ItemDef { Id = RifleAmmo, DisplayName = "Коробка винтовочных", Category = ItemCategory.Ammo, Description = "Длинные остроконечные пули. Редкая и дорогая добыча.", WeightKg = 0.03f, StackMax = 60, BasePrice = 8, LootTier = 3 });
            // Torch is Usable with no Food, Water or Medical flag, and it restores only warmth 12
            // and morale 3.
            Add(new ItemDef { Id = Torch, DisplayName = "Факел", Category = ItemCategory.Tool, Description = "Палка с промасленной тряпкой. Даёт немного тепла и света.", WeightKg = 0.5f, StackMax = 4, BasePrice = 4, LootTier = 0, Flags = ItemFlags.Usable, WarmthRestore = 12f, MoraleRestore = 3f });
            Add(new ItemDef { Id = Lockpick, DisplayName = "Простая отмычка", Category = ItemCategory.Tool, Description = "Гнутая сталь и терпение. Взлом без лишнего шума.", WeightKg = 0.08f, StackMax = 3, BasePrice = 12, LootTier = 1 });
            Add(new ItemDef { Id = Stew, DisplayName = "Горячая похлёбка", Category = ItemCategory.Food, Description = "Котёл рыбы и кипятка. Греет до костей и на минуту делает город сносным.", WeightKg = 0.5f, StackMax = 4, BasePrice = 18, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Food, FoodRestore = 62f, WarmthRestore = 16f, MoraleRestore = 10f });
            Add(new ItemDef { Id = RadioHandset, DisplayName = "Рация «верещалка»", Category = ItemCategory.Tool, Description = "Полсотни целых каналов и вечно чужое дыхание. Слушаешь эфир — эфир слушает тебя.", WeightKg = 0.9f, StackMax = 1, BasePrice = 90, LootTier = 3 });
            // Tourniquet and Splint heal through the whole-number TraumaCure (3 and 12) and set no
            // HpRestore.
            Add(new ItemDef { Id = Tourniquet, DisplayName = "Жгут", Category = ItemCategory.Medical, Description = "Резиновая полоса с защёлкой. Останавливает кровь, а не страх.", WeightKg = 0.12f, StackMax = 6, BasePrice = 12, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Medical, TraumaCure = 3 });
            Add(new ItemDef { Id = Splint, DisplayName = "Шина", Category = ItemCategory.Medical, Description = "Две дощечки и тряпка. Кость срастётся — если дойдёшь.", WeightKg = 0.4f, StackMax = 4, BasePrice = 14, LootTier = 1, Flags = ItemFlags.Usable | ItemFlags.Medical, TraumaCure = 12 });
            // The note is Material category, and its only flag is Readable.
            Add(new ItemDef { Id = NoteSurvivor, DisplayName = "Записка выжившего", Category = ItemCategory.Material, Description = "Мятая бумага с чужим почерком. На обороте — координаты тайника.", WeightKg = 0.01f, StackMax = 1, BasePrice = 3, LootTier = 1, Flags = ItemFlags.Readable });
            Add(new ItemDef { Id = CacheBox, DisplayName = "Потайной ящик", Category = ItemCategory.Container, Description = "Небольшой схрон на четыре слота. Виден только владельцу, ставится в доме или в укромном месте.", WeightKg = 3f, StackMax = 1, BasePrice = 35, LootTier = 2 });
            Add(new ItemDef { Id = Compass, DisplayName = "Компас", Category = ItemCategory.Tool, Description = "Латунный, с выцарапанной розой ветров. Дают только за преданность: чтобы знал, где север, а где — дом.", WeightKg = 0.18f, StackMax = 1, BasePrice = 150, LootTier = 3 });
            // The carry rigs are added last. Their SlotBonus and CarryBonusKg are what SlotBonusOf
            // and CarryBonusOf return: Pouch gives 5 slots and 8 kg, Backpack 15 slots and 35 kg.
            Add(new ItemDef { Id = Pouch, DisplayName = "Подсумок", Category = ItemCategory.Carry, Description = "Сшитый из тряпок и ремней подсумок на пояс. Пять ячеек и немного свободного веса.", WeightKg = 0.4f, StackMax = 1, BasePrice = 28, LootTier = 1, SlotBonus = 5, CarryBonusKg = 8f });
            Add(new ItemDef { Id = Backpack, DisplayName = "Рюкзак", Category = ItemCategory.Carry, Description = "Каркас из железа, плотная ткань и широкие лямки. Пятнадцать ячеек и серьёзная прибавка к переносимому весу.", WeightKg = 2.5f, StackMax = 1, BasePrice = 240, LootTier = 3, SlotBonus = 15, CarryBonusKg = 35f });
            // Bag sets CarryBonusKg to 0 but keeps SlotBonus 10. IsCarryContainer looks only at
            // slots, so it still returns true for Bag while CarryBonusOf returns 0f.
            Add(new ItemDef { Id = Bag, DisplayName = "Пакет", Category = ItemCategory.Carry, Description = "Плотный полиэтиленовый пакет с чужой биркой. Десять ячеек, но собственный вес он не держит.", WeightKg = 0.1f, StackMax = 1, BasePrice = 45, LootTier = 2, SlotBonus = 10, CarryBonusKg = 0f });
        }

        /// <summary>
        /// Appends to the list first and then writes the dictionary through its indexer. A repeated
        /// id would therefore leave both definitions in All, while lookups return the later one. A
        /// null Id makes the indexer throw after the list append has already happened. Inside the
        /// static constructor, that failure surfaces as a TypeInitializationException on first use
        /// of the class.
        /// </summary>
        static void Add(ItemDef def)
        {
            ordered.Add(def);
            byId[def.Id] = def;
        }

        /// <summary>
        /// Returns the backing list itself, typed as read-only. Its order matches the Add calls: 63
        /// entries, Scrap first and Bag last.
        /// </summary>
        public static IReadOnlyList<ItemDef> All => ordered;

        /// <summary>
        /// The null/empty check comes first because Dictionary.TryGetValue throws
        /// ArgumentNullException on a null key. With the check, null and empty both yield false
        /// with def set to null. An unknown id also comes back false, with def set to null by
        /// TryGetValue.
        /// </summary>
        public static bool TryGet(string id, out ItemDef def)
        {
            if (string.IsNullOrEmpty(id))
            {
                def = null;
                return false;
            }
            return byId.TryGetValue(id, out def);
        }

        /// <summary>
        /// Returns null for a null, empty or unknown id, so callers must null-check the result. For
        /// example, Get("lamp") is null, while Get(Knife) is the knife definition.
        /// </summary>
        public static ItemDef Get(string id)
        {
            return TryGet(id, out ItemDef def) ? def : null;
        }

        /// <summary>
        /// Checks the dictionary directly rather than going through TryGet, but uses the same
        /// guard, so it agrees with TryGet on every input.
        /// </summary>
        public static bool Exists(string id) => !string.IsNullOrEmpty(id) && byId.ContainsKey(id);

        /// <summary>
        /// Falls back in two steps. A known id gives its DisplayName; any other non-null id, empty
        /// included, comes back unchanged; only null becomes the dash. So DisplayName("lamp")
        /// returns "lamp".
        /// </summary>
        public static string DisplayName(string id) => TryGet(id, out ItemDef def) ? def.DisplayName : id ?? "—";

        /// <summary>
        /// A null, empty or unknown id weighs 0f. WeightOf(Board) is 1.4f and WeightOf(Safebox) is
        /// 28f.
        /// </summary>
        public static float WeightOf(string id) => TryGet(id, out ItemDef def) ? def.WeightKg : 0f;

        // Zero for items that are not carry containers. Safe to call on
        // unknown ids (returns 0).
        public static int SlotBonusOf(string id)
        {
            // For example, SlotBonusOf(Backpack) is 15 and SlotBonusOf(Bag) is 10.
            return TryGet(id, out ItemDef def) ? def.SlotBonus : 0;
        }

        // Zero for items that are not carry containers. Safe to call on
        // unknown ids (returns 0).
        public static float CarryBonusOf(string id)
        {
            // CarryBonusOf(Pouch) is 8f and CarryBonusOf(Backpack) is 35f. Bag gives 0f even
            // though it adds slots.
            return TryGet(id, out ItemDef def) ? def.CarryBonusKg : 0f;
        }

        // True only for positive slot bonus (rigs). Plain containers
        // like Crate return false.
        public static bool IsCarryContainer(string id) => SlotBonusOf(id) > 0;
    }
}
