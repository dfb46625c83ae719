/*
 * Runs the server side of trading: it feeds the scheduler with player positions and road-cell
 * spawn points each tick, turns client trade requests into Economy buys and sells, and pushes
 * trader state to clients. Initialize hooks the scheduler's Spawned, Despawned and Moved events to
 * TraderEventMessage broadcasts, chains onto PlayerReady so a newly ready player gets a Spawn
 * message for every existing trader, and installs the trade handlers. Each trade request passes
 * TryBegin and a horizontal range check before Economy is touched. After any buy or sell attempt,
 * the whole TradeStateMessage is resent so the client's prices, stock and wallet follow the
 * server. Mobile traders are rebroadcast on a timer from Tick; standing ones only on spawn,
 * despawn or move.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using Zendenia.Core;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Серверные торговцы: экономика цен, планировщик появления/ухода,
    /// маршруты передвижения и сетевая доставка состояния (TradeStateMessage).
    /// </summary>
    public sealed class ServerTraderSystem
    {
        /// <summary>
        /// Horizontal limit for opening, buying and selling, checked with FlatDistance, so the
        /// height difference is ignored; InRange accepts exactly 3.6.
        /// </summary>
        private const float InteractionRange = 3.6f;
        /// <summary>
        /// Real seconds, accumulated from Tick's deltaSeconds, between Update broadcasts of mobile
        /// traders.
        /// </summary>
        private const float BroadcastMoveInterval = 0.25f;
        /// <summary>
        /// Measured in game minutes; Tick adds 0.2 game minutes per real second, so a rumor goes
        /// out about every 200 real seconds.
        /// </summary>
        private const float WorldRumorIntervalGameMinutes = 40f;
        private readonly ServerRuntime runtime;
        /// <summary>
        /// Used only by ProvideSpawnPoint, and seeded from the world seed, so the same seed and the
        /// same call sequence give the same spawn choices.
        /// </summary>
        private Pcg32 rng;
        /// <summary>
        /// Keyed per action and player in TryBegin, so buy, sell and open each have their own
        /// budget for each player.
        /// </summary>
        private readonly RateLimiter limiter = new RateLimiter(16.0, 8.0);
        /// <summary>
        /// Reused buffers: cleared and refilled on each use instead of allocated per tick or per
        /// spawn search.
        /// </summary>
        private readonly List<Vec3> playerPositions = new List<Vec3>(24);
        private readonly List<ChunkLayout> chunks = new List<ChunkLayout>(64);
        private float moveBroadcastTimer;
        /// <summary>
        /// Game minutes since the last world rumor; rumorSlot is the index of the next rumor and
        /// grows by one per rumor.
        /// </summary>
        private float rumorMinutes;
        private int rumorSlot;

        public EconomyService Economy { get; }
        public TraderScheduler Scheduler { get; }

        public ServerTraderSystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            rng = new Pcg32((ulong)runtime.Config.WorldSeed, 41);
            // XORing different constants into the world seed gives the economy and the scheduler
            // seeds that differ from each other.
            Economy = new EconomyService((ulong)(runtime.Config.WorldSeed ^ 0x51A7), null);
            Scheduler = new TraderScheduler(Economy, (ulong)(runtime.Config.WorldSeed ^ 0x71C3), null);
        }

        public void Initialize()
        {
            // Both services' announcements go to every player's chat under the rumors label, with
            // sender 0.
            Economy.Announcement += text => runtime.Chat.Broadcast(0, "Слухи", text);
            Scheduler.Announcement += text => runtime.Chat.Broadcast(0, "Слухи", text);
            Scheduler.Spawned += OnSpawned;
            Scheduler.Despawned += OnDespawned;
            // Tick broadcasts only mobile traders, so a standing trader's relocation goes out here.
            Scheduler.Moved += trader => { if (!trader.IsMobile) Broadcast(trader, (byte)TraderEventKind.Update); };

            // The earlier PlayerReady callback is kept and run first, so other systems hooked
            // before this one still get the event.
            var previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = net =>
            {
                previousReady?.Invoke(net);
                SendAllTraders(net);
            };
            // These are plain assignments, so any handler set earlier for these five entry points
            // is replaced, not chained.
            NetServices.TradeOpenHandler = HandleOpen;
            NetServices.TradeBuyHandler = HandleBuy;
            NetServices.TradeSellHandler = HandleSell;
            NetServices.TradeCloseHandler = HandleClose;
            NetServices.TradersRequestHandler = SendAllTraders;
            SpawnMillKeeper();
            Log.Info($"[Traders] Экономика и планировщик торговцев запущены (макс. {5}).");
        }

        /// <summary>
        /// Places the permanent mill keeper at a fixed point with a zero route end. If TrySpawn
        /// refuses, the reason is logged and the server keeps running without it. PriceScale,
        /// BuyScale and Yaw are set on the returned record after the spawn succeeds; BuyScale later
        /// feeds BuyFromPlayerPrice in SendTrade.
        /// </summary>
        private void SpawnMillKeeper()
        {
            var point = new Vec3(-64f, 0.05f, 116f);
            if (!Scheduler.TrySpawn(TraderKind.MillKeeper, point, Vec3.Zero, out TraderRecord trader, out string reason))
            {
                Log.Warn("[Traders] Смотритель мельниц не появился: " + reason);
                return;
            }
            trader.Permanent = true;
            trader.PriceScale = 5f;
            trader.BuyScale = 0.20f;
            trader.Yaw = 180f;
        }

        /// <summary>
        /// Only the scheduler is cleared; the NetServices handlers installed in Initialize stay in
        /// place.
        /// </summary>
        public void Shutdown() => Scheduler.Clear();

        public void Tick(float deltaSeconds)
        {
            // Economy gets wall-clock Unix seconds in addition to the frame delta.
            long unixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Economy.Tick(deltaSeconds, unixSeconds);
            // A negative delta is clamped to zero here only; for example 0.5 s adds 0.1 game
            // minutes.
            rumorMinutes += Mathf.Max(0f, deltaSeconds) * (24f / 120f);
            if (rumorMinutes >= WorldRumorIntervalGameMinutes)
            {
                // Subtracting keeps the remainder, but even a delta covering several intervals
                // fires only one rumor this tick.
                rumorMinutes -= WorldRumorIntervalGameMinutes;
                string rumor = ProceduralRumorTable.NextWorldRumor(runtime.Config.WorldSeed, rumorSlot++);
                runtime.Chat.Broadcast(0, "Слухи", rumor);
            }
            // Rebuilt every tick from all online player objects; null entries are skipped.
            playerPositions.Clear();
            foreach (PlayerNet net in runtime.AllPlayerNets())
                if (net != null)
                    playerPositions.Add(PlayerNet.ToVec3(net.transform.position));

            // ProvideSpawnPoint is passed as the callback the scheduler uses when it wants a place
            // for a new trader.
            Scheduler.Tick(deltaSeconds, playerPositions, ProvideSpawnPoint);

            moveBroadcastTimer += deltaSeconds;
            if (moveBroadcastTimer < BroadcastMoveInterval)
                return;
            // Reset to zero rather than reduced by the interval, so leftover time is dropped and
            // the real period rounds up to a whole number of ticks.
            moveBroadcastTimer = 0f;
            foreach (TraderRecord trader in Scheduler.All)
                if (trader.IsMobile)
                    Broadcast(trader, (byte)TraderEventKind.Update);
        }

        /// <summary>
        /// Picks a spawn point on a road cell of a loaded chunk. It fails at once with no players
        /// or no loaded chunks, and after 96 rejected random tries. A candidate must be 16 to 48
        /// units horizontally from one randomly chosen player, not blocked, not on a claimed house
        /// plot, and at least 6 units from every trader. For a Scavenger it also looks for a route
        /// end on a road cell of the same chunk, 10 to 28 units away; if 24 tries find none,
        /// routeEnd stays at the spawn point.
        /// </summary>
        private bool ProvideSpawnPoint(TraderKind kind, IReadOnlyList<Vec3> players,
            out Vec3 position, out Vec3 routeEnd)
        {
            position = Vec3.Zero;
            routeEnd = Vec3.Zero;
            if (players == null || players.Count == 0)
                return false;

            chunks.Clear();
            foreach (ChunkLayout layout in runtime.World.LoadedChunkLayouts)
                if (layout != null)
                    chunks.Add(layout);
            if (chunks.Count == 0)
                return false;

            for (int attempt = 0; attempt < 96; attempt++)
            {
                ChunkLayout chunk = chunks[rng.Range(0, chunks.Count)];
                int cell = rng.Range(0, 32 * 32);
                if (chunk.RoadCells[cell] == 0)
                    continue;
                // Row-major 32×32 cell index: cell 70 gives localX 6 and localZ 2, so with
                // WorldMinX 64 the candidate X is the cell center 70.5.
                int localX = cell % 32;
                int localZ = cell / 32;
                var candidate = new Vec3(chunk.WorldMinX + localX + 0.5f, 0.05f,
                    chunk.WorldMinZ + localZ + 0.5f);
                // Only this one random player is checked, so the candidate may lie closer than 16
                // units to some other player.
                Vec3 near = players[rng.Range(0, players.Count)];
                float flat = FlatDistance(candidate, near);
                if (flat < 16f || flat > 48f || GameWorld.Collision.IsBlocked(candidate, 0.40f, 1.8f) ||
                    (runtime.Houses != null && runtime.Houses.Ownership.IsPointClaimed(candidate)) ||
                    IsTooCloseToTrader(candidate, 6f))
                    continue;

                position = candidate;
                routeEnd = candidate;
                if (kind == TraderKind.Scavenger)
                {
                    for (int tries = 0; tries < 24; tries++)
                    {
                        int goalCell = rng.Range(0, 32 * 32);
                        if (chunk.RoadCells[goalCell] == 0)
                            continue;
                        var goal = new Vec3(chunk.WorldMinX + goalCell % 32 + 0.5f,
                            0.05f, chunk.WorldMinZ + goalCell / 32 + 0.5f);
                        float goalFlat = FlatDistance(candidate, goal);
                        if (goalFlat < 10f || goalFlat > 28f || GameWorld.Collision.IsBlocked(goal, 0.40f, 1.8f))
                            continue;
                        routeEnd = goal;
                        break;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear scan over all traders by horizontal distance; the first one closer than range
        /// ends the search.
        /// </summary>
        private bool IsTooCloseToTrader(Vec3 point, float range)
        {
            foreach (TraderRecord trader in Scheduler.All)
                if (FlatDistance(trader.Position, point) < range)
                    return true;
            return false;
        }

        /// <summary>
        /// Spawns a trader in front of a player on command, with reply holding the chat text. The
        /// cap of 5 is checked before the kind is parsed. A blank kind means scavenger; any text
        /// outside the listed aliases is rejected. On TrySpawn failure, reply carries the
        /// scheduler's reason.
        /// </summary>
        public bool TrySpawnNear(int playerId, string rawKind, out string reply)
        {
            reply = string.Empty;
            if (Scheduler.Count >= 5)
            {
                reply = $"На карте уже {5} торговца — лимит.";
                return false;
            }
            TraderKind kind = TraderKind.Scavenger;
            // ToLowerInvariant lets any letter case of the aliases match.
            string value = string.IsNullOrWhiteSpace(rawKind) ? "scavenger" : rawKind.ToLowerInvariant();
            if (value == "supplier" || value == "торговец" || value == "снаряжение")
                kind = TraderKind.Supplier;
            else if (value != "scavenger" && value != "скупщик" && value != "старьёвщик")
            {
                reply = "Тип торговца: scavenger или supplier.";
                return false;
            }

            PlayerNet net = runtime.FindOnline(playerId);
            if (net == null)
            {
                reply = "Команда доступна только игроку в мире.";
                return false;
            }
            Vec3 ground = PlayerNet.ToVec3(net.transform.position);
            // Yaw is in degrees; with sin for X and cos for Z, yaw 0 faces +Z and yaw 90 faces +X.
            float yaw = net.Yaw * Mathf.Deg2Rad;
            var forward = new Vec3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            Vec3 point = ground + forward * 2.8f;
            point.Y = 0.05f;
            if (GameWorld.Collision.IsBlocked(point, 0.40f, 1.8f) ||
                (runtime.Houses != null && runtime.Houses.Ownership.IsPointClaimed(point)))
            {
                // Fallback is a fixed 1.8 offset along +X from the player, kept on the same ground
                // height.
                point = ground + new Vec3(1.8f, 0f, 0f);
                point.Y = 0.05f;
            }
            // The route runs 18 units further along the player's facing direction.
            Vec3 route = point + new Vec3(forward.X * 18f, 0f, forward.Z * 18f);
            if (!Scheduler.TrySpawn(kind, point, route, out TraderRecord trader, out reply))
                return false;
            reply = $"Торговец #{trader.NetId} ({trader.Title}) появился рядом. Нажмите F для торговли.";
            return true;
        }

        private void OnSpawned(TraderRecord trader)
        {
            if (trader == null)
                return;
            Broadcast(trader, (byte)TraderEventKind.Spawn);
        }

        private void OnDespawned(TraderRecord trader)
        {
            if (trader == null)
                return;
            Broadcast(trader, (byte)TraderEventKind.Despawn);
        }

        /// <summary>
        /// Sends one trader's state to all clients on channel 0. RouteEnd is always RouteB,
        /// whichever end the trader is walking to.
        /// </summary>
        private void Broadcast(TraderRecord trader, byte kind)
        {
            if (trader == null)
                return;
            NetworkServer.SendToAll(new TraderEventMessage
            {
                Kind = kind,
                NetId = trader.NetId,
                TraderKind = (byte)trader.Kind,
                Position = ToVector3(trader.Position),
                RouteEnd = ToVector3(trader.RouteB),
                Yaw = YawOf(trader)
            }, 0);
        }

        /// <summary>
        /// Standing traders report their stored Yaw. Mobile ones face the current target, RouteA
        /// when RouteTarget is 0 and RouteB otherwise, with 0° along +Z: a direction of (1, 0, 1)
        /// gives 45°. Within 0.1 units horizontally (squared length below 0.01) it returns 0 to
        /// avoid an unstable angle.
        /// </summary>
        private static float YawOf(TraderRecord trader)
        {
            if (trader == null)
                return 0f;
            if (!trader.IsMobile)
                return trader.Yaw;
            Vec3 target = trader.RouteTarget == 0 ? trader.RouteA : trader.RouteB;
            Vec3 direction = target - trader.Position;
            if (direction.X * direction.X + direction.Z * direction.Z < 0.01f)
                return 0f;
            return Mathf.Atan2(direction.X, direction.Z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Sends every current trader to a single connection as a Spawn event with the same fields
        /// Broadcast uses; it runs when a player becomes ready and when a client asks for traders.
        /// </summary>
        private void SendAllTraders(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null)
                return;
            foreach (TraderRecord trader in Scheduler.All)
            {
                net.connectionToClient.Send(new TraderEventMessage
                {
                    Kind = (byte)TraderEventKind.Spawn,
                    NetId = trader.NetId,
                    TraderKind = (byte)trader.Kind,
                    Position = ToVector3(trader.Position),
                    RouteEnd = ToVector3(trader.RouteB),
                    Yaw = YawOf(trader)
                });
            }
        }

        /// <summary>
        /// An unknown trader id closes the client's trade window, but being out of range only sends
        /// a chat hint and leaves the window as it is.
        /// </summary>
        private void HandleOpen(PlayerNet net, uint traderNetId)
        {
            if (!TryBegin(net, "trade_open", out PlayerRecord record))
                return;
            TraderRecord trader = Scheduler.Get(traderNetId);
            if (trader == null)
            {
                CloseTrade(net);
                return;
            }
            if (!InRange(net, trader.Position, InteractionRange))
            {
                runtime.Chat.SendSystem(net, "Подойдите ближе к торговцу (до 3 м).");
                return;
            }
            SendTrade(net, record, trader);
            runtime.Ai?.OnTraderTalk(net, trader);
        }

        /// <summary>
        /// A missing trader or leaving range closes the window. Houses owned and the control-point
        /// discount are worked out the same way SendTrade works them out for display, then handed
        /// to Economy.TryBuy.
        /// </summary>
        private void HandleBuy(PlayerNet net, uint traderNetId, int slot, int count)
        {
            if (!TryBegin(net, "trade_buy", out PlayerRecord record))
                return;
            TraderRecord trader = Scheduler.Get(traderNetId);
            if (trader == null || !InRange(net, trader.Position, InteractionRange))
            {
                CloseTrade(net);
                return;
            }
            int ownedHouses = runtime.Houses != null ? runtime.Houses.Ownership.HousesOf(record.Id).Count : 0;
            Vec3 tradeWorld = PlayerNet.ToVec3(net.transform.position);
            int tradeDiscount = runtime.ControlPoints != null
                ? runtime.ControlPoints.TradeDiscount(record, tradeWorld)
                : 0;
            // Any requested count is clamped to 1..20, so 0 or negative becomes 1 and 50 becomes
            // 20.
            count = Mathf.Clamp(count, 1, 20);
            if (!Economy.TryBuy(record, trader, slot, count,
                    runtime.Items.Inventories, ownedHouses, tradeDiscount, out int spent, out string reason))
            {
                // On failure the state is still resent so the client's stock and prices get
                // refreshed.
                runtime.Chat.SendSystem(net, reason);
                SendTrade(net, record, trader);
                return;
            }
            // The inventory is sent before the trade state, and the chat line reads the item from
            // the stock slot after the purchase.
            runtime.Items.SendInventory(net);
            runtime.Chat.SendSystem(net,
                $"Куплено: {ItemCatalog.DisplayName(trader.Stock[slot].ItemId)} ×{count} за {spent} талонов.");
            SendTrade(net, record, trader);
        }

        private void HandleSell(PlayerNet net, uint traderNetId, int inventorySlot, int count)
        {
            if (!TryBegin(net, "trade_sell", out PlayerRecord record))
                return;
            TraderRecord trader = Scheduler.Get(traderNetId);
            if (trader == null || !InRange(net, trader.Position, InteractionRange))
            {
                CloseTrade(net);
                return;
            }
            // The item id is read before TrySell, since the sale may empty the slot; indices
            // outside 0..59, or a null inventory, give an empty name.
            InventoryData inventory = runtime.Items.Inventories.Ensure(record);
            string soldItem = inventory != null && inventorySlot >= 0 && inventorySlot < 60
                ? inventory.Slots[inventorySlot].ItemId
                : string.Empty;
            count = Mathf.Clamp(count, 1, 20);
            if (!Economy.TrySell(record, trader, inventorySlot, count,
                    runtime.Items.Inventories, out int gained, out string reason))
            {
                runtime.Chat.SendSystem(net, reason);
                SendTrade(net, record, trader);
                return;
            }
            runtime.Items.SendInventory(net);
            runtime.Chat.SendSystem(net,
                $"Продано: {ItemCatalog.DisplayName(soldItem)} ×{count} за {gained} талонов.");
            SendTrade(net, record, trader);
        }

        private void HandleClose(PlayerNet net) => CloseTrade(net);

        /// <summary>
        /// Builds the full trade window: each stock slot with its shown unit price and category
        /// flags, plus every non-empty inventory slot the trader will pay for. The shown price
        /// applies the discount in integer math, floored at 1: a raw price of 37 with a 10%
        /// discount gives 37 × 90 / 100 = 33. The wallet is the player's count of "ticket" items.
        /// </summary>
        private void SendTrade(PlayerNet net, PlayerRecord record, TraderRecord trader)
        {
            if (net == null || net.connectionToClient == null || trader == null)
                return;
            InventoryData inventory = runtime.Items.Inventories.Ensure(record);
            int ownedHouses = runtime.Houses != null ? runtime.Houses.Ownership.HousesOf(record.Id).Count : 0;
            Vec3 tradeWorld = PlayerNet.ToVec3(net.transform.position);
            int tradeDiscount = runtime.ControlPoints != null
                ? runtime.ControlPoints.TradeDiscount(record, tradeWorld)
                : 0;
            var stockRows = new NetTradeStock[trader.Stock.Count];
            for (int slot = 0; slot < stockRows.Length; slot++)
            {
                TraderStockSlot item = trader.Stock[slot];
                EconomyCategory category = EconomyService.CategoryOf(item.ItemId);
                float multiplier = Economy.Multiplier(category);
                int rawPrice = Economy.SellToPlayerPrice(item.ItemId, ownedHouses, trader);
                int shownPrice = tradeDiscount > 0
                    ? Mathf.Max(1, rawPrice * (100 - tradeDiscount) / 100)
                    : rawPrice;
                stockRows[slot] = new NetTradeStock
                {
                    Slot = slot,
                    ItemId = item.ItemId,
                    Count = item.Count,
                    MaxCount = item.MaxCount,
                    UnitPrice = shownPrice,
                    Category = (byte)category,
                    Shortage = Economy.IsShortage(category),
                    Surplus = Economy.IsSurplus(category),
                    CategoryName = EconomyService.CategoryName(category)
                };
            }

            var sellRows = new List<NetTradeSell>(60);
            for (int invSlot = 0; invSlot < 60; invSlot++)
            {
                InventorySlot item = inventory.Slots[invSlot];
                if (item.IsEmpty)
                    continue;
                int buyPrice = Economy.BuyFromPlayerPrice(item.ItemId, trader.Kind, trader.BuyScale);
                // Items with no positive buy price are left out, so the client offers to sell only
                // what this trader buys.
                if (buyPrice <= 0)
                    continue;
                sellRows.Add(new NetTradeSell
                {
                    InventorySlot = invSlot,
                    ItemId = item.ItemId,
                    Count = item.Count,
                    UnitPrice = buyPrice
                });
            }

            net.connectionToClient.Send(new TradeStateMessage
            {
                Close = false,
                TraderNetId = trader.NetId,
                TraderKind = (byte)trader.Kind,
                Title = trader.Title,
                Wallet = inventory.CountOf("ticket"),
                HousesOwned = ownedHouses,
                EconomyNote = EconomyNote(),
                Stock = stockRows,
                Sell = sellRows.ToArray()
            });
        }

        /// <summary>
        /// Lists each category whose shortage factor is at least 0.02 away from 1: a factor of 1.15
        /// gives "Дефицит" with +15%, and 0.90 gives "Избыток" with -10%, where the minus comes
        /// from the number itself. Entries are joined with a dot separator; with none, it returns
        /// the stable-prices text.
        /// </summary>
        private string EconomyNote()
        {
            var builder = new StringBuilder(64);
            for (int index = 0; index < EconomyService.CategoryCount; index++)
            {
                var category = (EconomyCategory)index;
                float multiplier = Economy.ShortageFactor(category);
                if (Mathf.Abs(multiplier - 1f) < 0.02f)
                    continue;
                if (builder.Length > 0)
                    builder.Append("   ·   ");
                builder.Append(multiplier > 1f ? "Дефицит: " : "Избыток: ")
                    .Append(EconomyService.CategoryName(category))
                    .Append(' ')
                    .Append(multiplier > 1f ? "+" : string.Empty)
                    .Append(Mathf.RoundToInt((multiplier - 1f) * 100f))
                    .Append('%');
            }
            return builder.Length == 0 ? "Цены стабильны" : builder.ToString();
        }

        /// <summary>
        /// A state message with only Close set tells the client to close its trade window.
        /// </summary>
        private static void CloseTrade(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null)
                return;
            net.connectionToClient.Send(new TradeStateMessage { Close = true });
        }

        /// <summary>
        /// Gate for every trade action, in order: positive player id, rate limit, record lookup,
        /// alive check. The limiter runs before the record lookup, so even requests that later fail
        /// use up the budget. It uses unscaled time, so time scaling does not change it.
        /// </summary>
        private bool TryBegin(PlayerNet net, string action, out PlayerRecord record)
        {
            record = null;
            if (net == null || net.PlayerId <= 0)
                return false;
            if (!limiter.TryAcquire($"{action}:{net.PlayerId}", Time.unscaledTimeAsDouble))
            {
                runtime.Chat.SendSystem(net, "Не так быстро.");
                return false;
            }
            record = runtime.FindRecord(net.PlayerId);
            if (record == null)
                return false;
            if (!DeathRules.CanAct(record))
            {
                runtime.Chat.SendSystem(net, "Вы мертвы. Нажмите «Возродиться».");
                return false;
            }
            return true;
        }

        private static bool InRange(PlayerNet net, Vec3 point, float range)
            => FlatDistance(PlayerNet.ToVec3(net.transform.position), point) <= range;

        /// <summary>
        /// Distance in the XZ plane only; the Y values are ignored.
        /// </summary>
        private static float FlatDistance(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static Vector3 ToVector3(Vec3 value) => new Vector3(value.X, value.Y, value.Z);
    }
}
