/*
 * Tracks market state for each item category and turns it into price multipliers, and carries out
 * ticket-for-item trades between players and traders. TryBuy and TrySell price each unit through
 * SellToPlayerPrice or BuyFromPlayerPrice. They move items and tickets through InventoryService,
 * then pass the traded count to RegisterPurchase or RegisterSale, which raise demand or supply.
 * Multiplier combines the demand-minus-supply gap with any active shortage factor, so purchases
 * push later prices up and sales push them down. Tick must be called regularly: it decays supply
 * and demand, expires shortages, fires random ones, and is the only method after construction that
 * advances the time ShortageFactor checks against.
 */
using System;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    public sealed class EconomyService
    {
        /// <summary>
        /// Sizes every per-category array; ApplyShortage ignores any category whose byte value is
        /// at or above it.
        /// </summary>
        public const int CategoryCount = 9;
        /// <summary>
        /// Divisor for the demand-minus-supply gap in Multiplier: a gap of 200 units shifts the
        /// multiplier by 1.0, so 20 net purchases raise it by 0.1.
        /// </summary>
        public const int DemandSupplyK = 200;
        /// <summary>
        /// Bounds that Clamp applies to every Multiplier result, including the effect of shortage
        /// factors.
        /// </summary>
        public const float MinMultiplier = 0.6f;
        public const float MaxMultiplier = 1.8f;
        /// <summary>
        /// Tick decays supply and demand once each time the accumulated delta reaches this many
        /// seconds.
        /// </summary>
        public const float PriceUpdateSeconds = 300f;
        /// <summary>
        /// Per-call unit limit checked by both TryBuy and TrySell.
        /// </summary>
        public const int MaxUnitsPerTrade = 20;

        /// <summary>
        /// Running counts indexed by category byte value: demand grows with units sold to players,
        /// supply with units bought from players, and ClampTrade keeps both within 0..100000.
        /// </summary>
        private readonly int[] supply = new int[CategoryCount];
        private readonly int[] demand = new int[CategoryCount];
        /// <summary>
        /// A factor of 1 leaves prices unchanged, above 1 marks a shortage and below 1 a surplus.
        /// The matching shortageUntil entry holds the Unix expiry second, and 0 means no active
        /// event.
        /// </summary>
        private readonly float[] shortageFactor = new float[CategoryCount];
        private readonly long[] shortageUntil = new long[CategoryCount];
        private Pcg32 rng;
        private readonly Func<long> clock;
        /// <summary>
        /// Seconds accumulated from Tick deltas since the last supply and demand decay.
        /// </summary>
        private float priceTimer;
        /// <summary>
        /// Unix second at or after which Tick fires the next random shortage batch.
        /// </summary>
        private long nextShortageAt;
        /// <summary>
        /// Time last passed to Tick, or read from the clock at construction; ShortageFactor
        /// compares expiry against this value, not a live clock.
        /// </summary>
        private long nowUnix;

        /// <summary>
        /// Raised with a text message each time ApplyShortage sets a shortage or surplus, whether
        /// from the random schedule or StartShortage.
        /// </summary>
        public event Action<string> Announcement;

        public EconomyService(ulong seed = 20261116UL, Func<long> clock = null)
        {
            // With no clock given, the current UTC time in Unix seconds is used.
            Func<long> source = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            this.clock = source;
            rng = new Pcg32(seed, 7);
            nowUnix = source();
            // Every category starts at the neutral factor 1, so an inactive entry never scales
            // prices.
            for (int i = 0; i < CategoryCount; i++)
            {
                shortageFactor[i] = 1f;
            }
            // The first random shortage comes 2 hours plus NextFloat times 4 hours after start;
            // with NextFloat returning 0.25 that is 7200 + 3600 = 10800 seconds ahead.
            nextShortageAt = nowUnix + 2 * 3600 + (long)(rng.NextFloat() * 4 * 3600);
        }

        public long NowUnix => nowUnix;

        /// <summary>
        /// Uses two independent clocks: deltaSeconds drives the decay timer, and the absolute now
        /// drives shortage expiry and scheduling.
        /// </summary>
        public void Tick(float deltaSeconds, long now)
        {
            nowUnix = now;
            // A negative delta counts as zero, so the decay timer never runs backwards.
            float dt = deltaSeconds < 0 ? 0 : deltaSeconds;
            priceTimer += dt;
            if (priceTimer >= PriceUpdateSeconds)
            {
                // The timer resets to zero instead of subtracting 300, so a single Tick of 900
                // seconds decays once and the extra time is dropped.
                priceTimer = 0;
                for (int i = 0; i < CategoryCount; i++)
                {
                    // Each decay keeps 85% and truncates to int: 100 becomes 85, 6 becomes 5, and
                    // 1 becomes 0. Small counts therefore reach zero and the gap drifts back
                    // toward neutral.
                    supply[i] = (int)(supply[i] * 0.85f);
                    demand[i] = (int)(demand[i] * 0.85f);
                }
            }

            for (int i = 0; i < CategoryCount; i++)
            {
                // An expiry of 0 means no event; a passed expiry is cleared and the factor reset
                // to 1.
                if (shortageUntil[i] > 0 && now >= shortageUntil[i])
                {
                    shortageUntil[i] = 0;
                    shortageFactor[i] = 1f;
                }
            }

            if (now < nextShortageAt)
            {
                return;
            }

            TriggerRandomShortage(now);
            // Rescheduled from now rather than from the old target, so a Tick arriving after a
            // long pause fires just one batch.
            nextShortageAt = now + 2 * 3600 + (long)(rng.NextFloat() * 4 * 3600);
        }

        /// <summary>
        /// Picks one or two categories and gives each a random price shift of 40–70% for 600–1800
        /// seconds, through the same path as StartShortage.
        /// </summary>
        public void TriggerRandomShortage(long now)
        {
            // 45% chance of hitting two categories in this batch.
            int count = rng.Chance(0.45f) ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                // Nothing stops the second pick from landing on the same category; ApplyShortage
                // then overwrites the first and two announcements are raised.
                int categoryIndex = rng.Range(0, CategoryCount);
                EconomyCategory category = (EconomyCategory)(byte)categoryIndex;
                // 70% chance of a shortage that raises prices; otherwise the magnitude is negated
                // into a surplus. A surplus of 0.5 gives a factor of 0.5, and with a neutral gap
                // Multiplier then clamps the result up to 0.6.
                bool shortage = rng.Chance(0.7f);
                float magnitude = rng.Range(0.4f, 0.7f);
                float duration = rng.Range(600f, 1800f);
                ApplyShortage(category, shortage ? magnitude : -magnitude, now, duration);
            }
        }

        /// <summary>
        /// Applies a chosen event: percent is a fraction, so 0.3 means prices 30% higher. It is
        /// clamped the same way as random events.
        /// </summary>
        public void StartShortage(EconomyCategory category, float percent, long now, float durationSeconds)
        {
            ApplyShortage(category, percent, now, durationSeconds);
        }

        private void ApplyShortage(EconomyCategory category, float percent, long now, float durationSeconds)
        {
            // The enum is read through its byte value; any value of 9 or more is ignored without
            // raising an announcement.
            int index = (int)(byte)category;
            if (index < 0 || index >= CategoryCount)
            {
                return;
            }

            // Limits the shift to ±0.7, so the stored factor always stays between 0.3 and 1.7.
            float clamped = percent < -0.7f ? -0.7f : (percent > 0.7f ? 0.7f : percent);
            shortageFactor[index] = 1f + clamped;
            // Duration is truncated to whole seconds with a floor of 60, and it replaces any event
            // already running on this category.
            shortageUntil[index] = now + System.Math.Max(60L, (long)durationSeconds);
            string subject = CategorySubject(category);
            // A clamped value of exactly 0 takes the shortage wording with 0%; percentages are
            // shown rounded to whole numbers.
            string message = clamped >= 0
                ? $"Дефицит: {subject} — цены выросли на {clamped * 100f:0}%."
                : $"Переизбыток: {subject} — цены упали на {-clamped * 100f:0}%.";
            Announcement?.Invoke(message);
        }

        public int SupplyOf(EconomyCategory category) => supply[(int)(byte)category];

        public int DemandOf(EconomyCategory category) => demand[(int)(byte)category];

        /// <summary>
        /// Non-positive counts are ignored. The item's category comes from CategoryOf, so unlisted
        /// ids add to Fuel demand.
        /// </summary>
        public void RegisterPurchase(string itemId, int count)
        {
            if (count <= 0)
            {
                return;
            }

            int index = (int)(byte)CategoryOf(itemId);
            demand[index] = ClampTrade(demand[index] + count);
        }

        public void RegisterSale(string itemId, int count)
        {
            if (count <= 0)
            {
                return;
            }

            int index = (int)(byte)CategoryOf(itemId);
            supply[index] = ClampTrade(supply[index] + count);
        }

        /// <summary>
        /// Checks expiry against nowUnix itself, so an expired event already reads as 1 before Tick
        /// gets around to clearing it.
        /// </summary>
        public float ShortageFactor(EconomyCategory category)
        {
            int index = (int)(byte)category;
            if (shortageUntil[index] <= 0 || nowUnix >= shortageUntil[index])
            {
                return 1f;
            }

            return shortageFactor[index];
        }

        /// <summary>
        /// Factors between 0.98 and 1.02 count as neither shortage nor surplus.
        /// </summary>
        public bool IsShortage(EconomyCategory category) => ShortageFactor(category) > 1.02f;

        public bool IsSurplus(EconomyCategory category) => ShortageFactor(category) < 0.98f;

        /// <summary>
        /// Example: demand 150 and supply 50 give (150 - 50) / 200 = 0.5, so 1.5 × a shortage
        /// factor of 1.3 = 1.95, clamped to 1.8. Supply 100 with no demand gives 0.5, clamped to
        /// 0.6.
        /// </summary>
        public float Multiplier(EconomyCategory category)
        {
            int index = (int)(byte)category;
            float supplyDemand = (float)(demand[index] - supply[index]) / DemandSupplyK;
            float raw = (1f + supplyDemand) * ShortageFactor(category);
            return Clamp(raw);
        }

        public float MultiplierOf(string itemId) => Multiplier(CategoryOf(itemId));

        /// <summary>
        /// Doors are priced by tier and houses owned; other items use BasePriceOf. The base price
        /// is then scaled by the category multiplier and the trader's PriceScale.
        /// </summary>
        public int SellToPlayerPrice(string itemId, int housesOwned, TraderRecord trader = null)
        {
            int basePrice = IsDoor(itemId) ? DoorPrice(itemId, housesOwned) : BasePriceOf(itemId);
            float priceScale = trader != null ? trader.PriceScale : 1f;
            // A MillKeeper trader charges double for the compass on top of its own PriceScale.
            if (trader != null && trader.Kind == TraderKind.MillKeeper && itemId == "compass")
            {
                priceScale *= 2f;
            }

            // Math.Round rounds halves to even, so 16.5 becomes 16 and 17.5 becomes 18. The result
            // is never below 1 ticket.
            return System.Math.Max(1, (int)System.Math.Round((double)(basePrice * MultiplierOf(itemId) * priceScale)));
        }

        /// <summary>
        /// Returns 0 when the trader will not take the item, and TrySell treats that as a refusal.
        /// A scavenger pays full scaled price for its goods, and any other kind pays 40% for
        /// catalog tools and medical items.
        /// </summary>
        public int BuyFromPlayerPrice(string itemId, TraderKind kind, float scale = 1f)
        {
            int basePrice = BasePriceOf(itemId);
            if (basePrice <= 0)
            {
                return 0;
            }

            // A non-positive scale counts as 1, so a bad BuyScale cannot zero or negate the price.
            float ratio = MultiplierOf(itemId) * (scale <= 0 ? 1f : scale);
            if (kind == TraderKind.Scavenger)
            {
                if (!IsScavengerGoods(itemId))
                {
                    return 0;
                }

                return System.Math.Max(1, (int)System.Math.Round((double)(basePrice * ratio)));
            }

            if (!IsSupplierBuyback(itemId))
            {
                return 0;
            }

            // Example: a medkit with base 40, multiplier 1.0 and scale 1 gives 40 × 0.4 = 16
            // tickets.
            return System.Math.Max(1, (int)System.Math.Round((double)(basePrice * 0.4f * ratio)));
        }

        /// <summary>
        /// Tier prices are 350, 1200 and 3500, and unknown tiers cost 0. Example: tier 2 with one
        /// house owned gives 1200 × 8 = 9600.
        /// </summary>
        public static int DoorPrice(string itemId, int housesOwned)
        {
            int tier = HouseItems.DoorTierOf(itemId);
            int rawBase = tier switch
            {
                1 => 350,
                2 => 1200,
                3 => 3500,
                _ => 0
            };
            return rawBase * OwnershipMultiplier(housesOwned);
        }

        /// <summary>
        /// No houses gives ×1, exactly one gives ×8, and two or more give ×24; negative counts act
        /// like zero.
        /// </summary>
        public static int OwnershipMultiplier(int housesOwned)
        {
            if (housesOwned <= 0)
            {
                return 1;
            }

            return housesOwned == 1 ? 8 : 24;
        }

        /// <summary>
        /// Doors use their tier price with no ownership markup; the hard-coded list takes priority
        /// over the catalog.
        /// </summary>
        public static int BasePriceOf(string itemId)
        {
            if (IsDoor(itemId))
            {
                return DoorPrice(itemId, 0);
            }

            switch (itemId)
            {
                case "scrap":
                    return 2;
                case "copper":
                    return 12;
                case "cloth":
                    return 3;
                case "nails":
                    return 1;
                case "parts":
                    return 18;
                case "chem":
                    return 26;
                case "board":
                    return 6;
                case "coal":
                    return 9;
                case "fuel":
                    return 9;
                case "canned":
                    return 14;
                case "crackers":
                    return 3;
                case "dried_fish":
                    return 4;
                case "dirty_water":
                    return 2;
                case "clean_water":
                    return 6;
                case "bandage":
                    return 5;
                case "medkit":
                    return 40;
                case "painkiller":
                    return 10;
                case "antibiotics":
                    return 18;
                case "knife":
                    return 14;
                case "axe":
                    return 22;
                case "crowbar":
                    return 18;
                case "shovel":
                    return 16;
                case "flashlight":
                    return 15;
                case "battery":
                    return 4;
                case "matches":
                    return 2;
                case "coat":
                    return 12;
                case "boots":
                    return 10;
                case "crate":
                    return 60;
                case "shelf":
                    return 120;
                case "safe":
                    return 400;
                case "fence":
                    return 25;
                case "barricade":
                    return 40;
                case "rain_barrel":
                    return 70;
                case "street_stall":
                    return 300;
                default:
                    // Catalog items cost at least 1, while ids unknown to both the list and the
                    // catalog return 0.
                    return ItemCatalog.TryGet(itemId, out var def) ? System.Math.Max(1, def.BasePrice) : 0;
            }
        }

        /// <summary>
        /// Unlisted ids, including coal, fuel, battery, matches and any unknown id, fall into Fuel.
        /// </summary>
        public static EconomyCategory CategoryOf(string itemId)
        {
            switch (itemId)
            {
                case "scrap":
                case "copper":
                    return EconomyCategory.Metal;
                case "cloth":
                case "coat":
                case "boots":
                    return EconomyCategory.Cloth;
                case "board":
                case "fence":
                case "barricade":
                case "rain_barrel":
                case "street_stall":
                    return EconomyCategory.Material;
                case "nails":
                case "parts":
                case "crate":
                case "shelf":
                case "safe":
                case "door_1":
                case "door_2":
                case "door_3":
                case "knife":
                case "axe":
                case "crowbar":
                case "shovel":
                case "flashlight":
                    return EconomyCategory.Parts;
                case "chem":
                    return EconomyCategory.Chem;
                case "canned":
                case "crackers":
                case "dried_fish":
                    return EconomyCategory.Food;
                case "dirty_water":
                case "clean_water":
                    return EconomyCategory.Water;
                case "bandage":
                case "medkit":
                case "painkiller":
                case "antibiotics":
                    return EconomyCategory.Medical;
                default:
                    return EconomyCategory.Fuel;
            }
        }

        public static string CategoryName(EconomyCategory category)
        {
            switch (category)
            {
                case EconomyCategory.Metal:
                    return "металл";
                case EconomyCategory.Cloth:
                    return "ткани";
                case EconomyCategory.Material:
                    return "доски";
                case EconomyCategory.Parts:
                    return "детали";
                case EconomyCategory.Chem:
                    return "химикаты";
                case EconomyCategory.Food:
                    return "еда";
                case EconomyCategory.Water:
                    return "вода";
                case EconomyCategory.Medical:
                    return "медикаменты";
                default:
                    return "топливо";
            }
        }

        /// <summary>
        /// Supplies the subject phrase inserted into shortage and surplus announcements.
        /// </summary>
        private static string CategorySubject(EconomyCategory category)
        {
            switch (category)
            {
                case EconomyCategory.Metal:
                    return "Канцелярия реквизирует металл";
                case EconomyCategory.Cloth:
                    return "ткани уходят на перевязки";
                case EconomyCategory.Material:
                    return "доски скупают на укрепления";
                case EconomyCategory.Parts:
                    return "не хватает деталей";
                case EconomyCategory.Chem:
                    return "химикаты стали редкостью";
                case EconomyCategory.Food:
                    return "склады еды опустели";
                case EconomyCategory.Water:
                    return "чистая вода на исходе";
                case EconomyCategory.Medical:
                    return "медикаменты в дефиците";
                default:
                    return "топливо подорожало";
            }
        }

        public static bool IsScavengerGoods(string itemId)
        {
            switch (itemId)
            {
                case "scrap":
                case "cloth":
                case "board":
                case "nails":
                case "copper":
                case "parts":
                case "chem":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only catalog entries with category Tool or Medical qualify; an id missing from the
        /// catalog is refused even when BasePriceOf has a hard-coded price for it.
        /// </summary>
        public static bool IsSupplierBuyback(string itemId)
        {
            if (!ItemCatalog.TryGet(itemId, out var def))
            {
                return false;
            }

            return def.Category == ItemCategory.Tool || def.Category == ItemCategory.Medical;
        }

        public bool TryBuy(PlayerRecord buyer, TraderRecord trader, int slotIndex, int count,
            InventoryService inventories, int housesOwned, out int totalPrice, out string error)
        {
            // The overload with no discount passes 0, so the full price is charged.
            return TryBuy(buyer, trader, slotIndex, count, inventories, housesOwned, 0, out totalPrice, out error);
        }

        /// <summary>
        /// All checks run before anything is changed: trader and slot, stock, count limits,
        /// inventory space, then price and tickets. An early failure therefore leaves inventory and
        /// stock as they were.
        /// </summary>
        public bool TryBuy(PlayerRecord buyer, TraderRecord trader, int slotIndex, int count,
            InventoryService inventories, int housesOwned, int discountPercent, out int totalPrice, out string error)
        {
            totalPrice = 0;
            error = string.Empty;
            if (buyer == null || trader == null)
            {
                error = "Сделка недоступна.";
                return false;
            }

            if (slotIndex < 0 || slotIndex >= trader.Stock.Count)
            {
                error = "Неверный слот товара.";
                return false;
            }

            TraderStockSlot stock = trader.Stock[slotIndex];
            if (stock == null || stock.IsEmpty)
            {
                error = "Товар уже распродан.";
                return false;
            }

            if (count <= 0)
            {
                error = "Количество должно быть больше нуля.";
                return false;
            }

            if (count > MaxUnitsPerTrade)
            {
                error = $"За одну сделку можно купить не больше {MaxUnitsPerTrade}.";
                return false;
            }

            if (count > stock.Count)
            {
                error = "У торговца не хватает товара.";
                return false;
            }

            InventoryData data = inventories.Ensure(buyer);
            if (data == null)
            {
                error = "Профиль не найден.";
                return false;
            }

            // Space is checked before any tickets are taken, so a full inventory fails without a
            // charge.
            if (data.CapacityFor(stock.ItemId) < count)
            {
                error = "В инвентаре нет места.";
                return false;
            }

            int unitPrice = SellToPlayerPrice(stock.ItemId, housesOwned, trader);
            // The discount is held to 0..50 percent.
            int discount = discountPercent < 0 ? 0 : (discountPercent > 50 ? 50 : discountPercent);
            // Uses long maths with truncating division: unit price 17, count 3 and a 10% discount
            // give 17 × 3 × 90 / 100 = 4590 / 100 = 45. Any result below 1 becomes 1.
            long due = (long)unitPrice * count * (100 - discount) / 100L;
            if (due < 1)
            {
                due = 1;
            }

            if (due <= 0 || due > int.MaxValue)
            {
                error = "Цена недоступна.";
                return false;
            }

            // Tickets are ordinary inventory items with id "ticket".
            if (data.CountOf("ticket") < due)
            {
                error = $"Не хватает талонов: нужно {due}.";
                return false;
            }

            // On failure the error set by TryRemoveItem is returned unchanged.
            if (!inventories.TryRemoveItem(buyer, "ticket", (int)due, out error))
            {
                return false;
            }

            // Stock drops before the goods are added. If adding fails or stores fewer units, stock
            // is restored, tickets refunded and any partly stored units removed.
            stock.Count -= count;
            if (!inventories.TryAdd(buyer, stock.ItemId, count, out int stored, out error) || stored != count)
            {
                stock.Count += count;
                inventories.TryAdd(buyer, "ticket", (int)due, out _, out _);
                if (stored > 0)
                {
                    inventories.TryRemoveItem(buyer, stock.ItemId, stored, out _);
                }

                error = "Не удалось завершить покупку.";
                return false;
            }

            // Only a completed purchase raises demand and bumps trader.Version.
            RegisterPurchase(stock.ItemId, count);
            trader.Version++;
            totalPrice = (int)due;
            return true;
        }

        /// <summary>
        /// Takes a count from one inventory slot and pays tickets at BuyFromPlayerPrice using the
        /// trader's BuyScale. Items are removed before tickets are credited, and both steps are
        /// rolled back if crediting falls short.
        /// </summary>
        public bool TrySell(PlayerRecord seller, TraderRecord trader, int inventorySlot, int count,
            InventoryService inventories, out int totalPrice, out string error)
        {
            totalPrice = 0;
            error = string.Empty;
            if (seller == null || trader == null)
            {
                error = "Сделка недоступна.";
                return false;
            }

            InventoryData data = inventories.Ensure(seller);
            // Slot indexes are checked against a fixed bound of 60.
            if (data == null || inventorySlot < 0 || inventorySlot >= 60)
            {
                error = "Неверный слот инвентаря.";
                return false;
            }

            InventorySlot slot = data.Slots[inventorySlot];
            if (slot.IsEmpty)
            {
                error = "Слот пуст.";
                return false;
            }

            if (count <= 0 || count > slot.Count)
            {
                error = "Неверное количество.";
                return false;
            }

            if (count > MaxUnitsPerTrade)
            {
                error = $"За одну сделку можно продать не больше {MaxUnitsPerTrade}.";
                return false;
            }

            string itemId = slot.ItemId;
            // A price of 0 means this trader kind refuses the item, and the refusal message
            // depends on the kind.
            int unitPrice = BuyFromPlayerPrice(itemId, trader.Kind, trader.BuyScale);
            if (unitPrice <= 0)
            {
                error = trader.Kind == TraderKind.Scavenger
                    ? "Скупщик берёт только лом, тряпьё, доски, детали и химикаты."
                    : "Этот торговец покупает только инструменты и медикаменты (40% цены).";
                return false;
            }

            long due = (long)unitPrice * count;
            if (due <= 0 || due > int.MaxValue)
            {
                error = "Цена недоступна.";
                return false;
            }

            if (!inventories.TryRemoveAt(seller, inventorySlot, count, out error))
            {
                return false;
            }

            // If fewer tickets fit than due, the credited part is taken back and the sold units
            // are returned.
            if (!inventories.TryAdd(seller, "ticket", (int)due, out int credited, out error) || credited != due)
            {
                if (credited > 0)
                {
                    inventories.TryRemoveItem(seller, "ticket", credited, out _);
                }

                inventories.TryAdd(seller, itemId, count, out _, out _);
                error = "В инвентаре нет места для талонов.";
                return false;
            }

            // Only a completed sale raises supply, which lowers later prices for the category.
            RegisterSale(itemId, count);
            trader.Version++;
            totalPrice = (int)due;
            return true;
        }

        private static bool IsDoor(string itemId) => HouseItems.DoorTierOf(itemId) > 0;

        /// <summary>
        /// Keeps supply and demand within 0..100000.
        /// </summary>
        private static int ClampTrade(int value)
        {
            if (value < 0)
            {
                return 0;
            }

            if (value > 100000)
            {
                return 100000;
            }

            return value;
        }

        /// <summary>
        /// Holds a multiplier within MinMultiplier..MaxMultiplier.
        /// </summary>
        private static float Clamp(float value)
        {
            if (value < MinMultiplier)
            {
                return MinMultiplier;
            }

            if (value > MaxMultiplier)
            {
                return MaxMultiplier;
            }

            return value;
        }
    }
}
