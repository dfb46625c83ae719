/*
 * Runs the roaming traders, with TraderCatalog giving each new trader its starting stock.
 * TraderScheduler.Tick works in two stages. First it updates every trader: an expired one is moved
 * to a new spot or removed, one close to expiry is warned once, stock is refilled on a timer, and
 * mobile traders walk their route. Then, while fewer than MaxTraders exist and players are
 * present, it asks the supplied provider for a spawn point and spawns the next kind. Every change
 * is reported through events and Russian announcement strings. The clock gives unix seconds, so
 * expiry and restock times are absolute, while movement uses the real delta.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    public static class TraderCatalog
    {
        public const int RestockSeconds = 300;

        /// <summary>
        /// Scavengers get their own two-slot list. MillKeeper gets the supplier list plus a
        /// compass, and any other kind gets the plain supplier list. Each call builds new lists and
        /// slots.
        /// </summary>
        public static List<TraderStockSlot> CreateStock(TraderKind kind)
        {
            if (kind == TraderKind.Scavenger) return CreateScavengerStock();
            List<TraderStockSlot> stock = CreateSupplierStock();
            if (kind == TraderKind.MillKeeper) stock.Add(Slot("compass", 1));
            return stock;
        }

        private static List<TraderStockSlot> CreateScavengerStock()
        {
            return new List<TraderStockSlot>
            {
                Slot("matches", 5),
                Slot("cloth", 8)
            };
        }

        private static List<TraderStockSlot> CreateSupplierStock()
        {
            return new List<TraderStockSlot>
            {
                Slot("canned", 8),
                Slot("clean_water", 6),
                Slot("bandage", 6),
                Slot("medkit", 2),
                Slot("antibiotics", 3),
                Slot("crowbar", 2),
                Slot("coal", 10),
                Slot("fuel", 4),
                Slot("safe", 1),
                Slot("door_1", 1),
                Slot("door_2", 1),
                Slot("door_3", 1),
                Slot("sawed_off", 1),
                Slot("revolver", 1),
                Slot("carbine", 1),
                Slot("ammo_shells", 12),
                Slot("ammo_pistol", 18),
                Slot("ammo_rifle", 18)
            };
        }

        private static TraderStockSlot Slot(string itemId, int maxCount)
        {
            // A slot starts full: Count equals MaxCount, and Restock later refills to that same
            // cap.
            return new TraderStockSlot { ItemId = itemId, Count = maxCount, MaxCount = maxCount };
        }
    }

    public sealed class TraderScheduler
    {
        public const int MaxTraders = 5;
        public const float DefaultSpawnMinSeconds = 1800f;
        public const float DefaultSpawnMaxSeconds = 1800f;
        public const float DefaultLifetimeMinSeconds = 1800f;
        public const float DefaultLifetimeMaxSeconds = 1800f;
        public const float DespawnWarningSeconds = 60f;

        readonly Func<long> clock;
        readonly EconomyService economy;
        Pcg32 rng;
        /// <summary>
        /// Keyed by NetId, with ids handed out from nextNetId starting at 1000 and growing by one
        /// per spawn.
        /// </summary>
        readonly Dictionary<uint, TraderRecord> traders = new Dictionary<uint, TraderRecord>(capacity: 8);
        long nextSpawnAtUnix;
        uint nextNetId = 1000u;

        public TraderScheduler(EconomyService economy, ulong seed = 20261116UL, Func<long> clock = null)
        {
            this.economy = economy ?? throw new ArgumentNullException("economy");
            // With no clock given, time is the current UTC unix seconds. Every absolute time
            // stored on a trader uses this clock.
            this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            rng = new Pcg32(seed, 19UL);
            // Zero means the first Tick that passes the player and cap checks may spawn at once.
            nextSpawnAtUnix = 0L;
        }

        public IReadOnlyCollection<TraderRecord> All { get { return traders.Values; } }
        public int Count { get { return traders.Count; } }
        public long NextSpawnAtUnix { get { return nextSpawnAtUnix; } }
        public EconomyService Economy { get { return economy; } }

        public event Action<TraderRecord> Spawned;
        public event Action<TraderRecord> Despawned;
        public event Action<TraderRecord> DespawnWarning;
        public event Action<TraderRecord> Moved;
        public event Action<string> Announcement;

        public bool TryGet(uint netId, out TraderRecord trader) { return traders.TryGetValue(netId, out trader); }

        public TraderRecord Get(uint netId)
        {
            TraderRecord trader;
            return traders.TryGetValue(netId, out trader) ? trader : null;
        }

        /// <summary>
        /// Fails only when the cap is reached. On success the trader is stored, then Announcement
        /// and Spawned fire in that order.
        /// </summary>
        public bool TrySpawn(TraderKind kind, Vec3 position, Vec3 routeEnd, out TraderRecord trader, out string error)
        {
            trader = null;
            error = string.Empty;
            if (traders.Count >= MaxTraders)
            {
                error = "На карте уже " + MaxTraders + " торговца — максимальный лимит.";
                return false;
            }
            long now = clock();
            float lifetime = rng.Range(DefaultLifetimeMinSeconds, DefaultLifetimeMaxSeconds);
            trader = new TraderRecord
            {
                NetId = nextNetId++,
                Kind = kind,
                Position = position,
                RouteA = position,
                RouteB = kind == TraderKind.Scavenger && routeEnd.LengthSquared > 0.01f ? routeEnd : position,
                RouteTarget = 1,
                Speed = 0.55f,
                SpawnedAtUnix = now,
                ExpiresAtUnix = now + (long)lifetime,
                NextRestockUnix = now + TraderCatalog.RestockSeconds,
                Version = 1u,
                Stock = TraderCatalog.CreateStock(kind)
            };
            // A scavenger with no usable route end gets one 18 units away in a random direction on
            // the X/Z plane. For example, an angle of 0 puts RouteB at position plus (18, 0, 0).
            if (kind == TraderKind.Scavenger && trader.RouteA.Equals(trader.RouteB))
            {
                float angle = rng.Range(0f, (float)(System.Math.PI * 2));
                trader.RouteB = position + new Vec3(
                    (float)System.Math.Cos(angle) * 18f,
                    0f,
                    (float)System.Math.Sin(angle) * 18f);
            }
            traders[trader.NetId] = trader;
            string motion = kind == TraderKind.Scavenger
                ? "медленно идёт вдоль дороги"
                : "разложил товар у палатки";
            Announcement?.Invoke(trader.Title + " появился в городе и " + motion + ". Ищите на дорогах и площадях.");
            Spawned?.Invoke(trader);
            return true;
        }

        /// <summary>
        /// Returns false for an unknown id. Clear, by contrast, removes traders without raising
        /// events.
        /// </summary>
        public bool Despawn(uint netId)
        {
            TraderRecord trader;
            if (!traders.TryGetValue(netId, out trader)) return false;
            traders.Remove(netId);
            Announcement?.Invoke(trader.Title + " свернул дела и ушёл.");
            Despawned?.Invoke(trader);
            return true;
        }

        public void Tick(float deltaSeconds, IReadOnlyList<Vec3> playerPositions, TraderSpawnPointProvider provider)
        {
            long now = clock();
            float delta = deltaSeconds < 0f ? 0f : deltaSeconds;
            // Existing traders are updated first, so an expiry that removes one can free a slot
            // for the spawn check below in the same tick.
            TickTraders(now, delta, playerPositions, provider);
            if (traders.Count >= MaxTraders) return;
            if (playerPositions == null || playerPositions.Count == 0) return;
            if (now < nextSpawnAtUnix) return;
            // Each spawn attempt pushes the next attempt back 60 seconds, so a failed provider
            // lookup is not retried every tick.
            nextSpawnAtUnix = now + 60L;
            if (provider == null) return;
            TraderKind kind = NextKind();
            Vec3 pos, routeEnd;
            if (!provider(kind, playerPositions, out pos, out routeEnd)) return;
            TraderRecord trader;
            string err;
            // After a successful spawn that leaves room, the next attempt is due now. This spawns
            // one trader per tick until the cap: starting from zero, five ticks fill all five
            // slots.
            if (TrySpawn(kind, pos, routeEnd, out trader, out err) && traders.Count < MaxTraders)
                nextSpawnAtUnix = now;
        }

        private void TickTraders(long now, float delta, IReadOnlyList<Vec3> playerPositions, TraderSpawnPointProvider provider)
        {
            List<uint> expired = null;
            // Expired ids are collected and removed after the loop, because removing from the
            // dictionary while enumerating its values would throw.
            foreach (TraderRecord trader in traders.Values)
            {
                // Permanent traders never expire and are never warned. An expired trader that
                // cannot be moved because there is no provider, no players, or no point found is
                // despawned.
                if (!trader.Permanent && now >= trader.ExpiresAtUnix)
                {
                    if (!Relocate(trader, playerPositions, provider, now))
                    {
                        if (expired == null) expired = new List<uint>(2);
                        expired.Add(trader.NetId);
                    }
                    continue;
                }
                // The warning fires once, when 60 seconds or fewer remain. DespawnWarned stays set
                // until Relocate clears it.
                if (!trader.Permanent && !trader.DespawnWarned &&
                    trader.ExpiresAtUnix - now <= (long)DespawnWarningSeconds)
                {
                    trader.DespawnWarned = true;
                    Announcement?.Invoke(trader.Title + " переместится через минуту — успейте продать или купить.");
                    DespawnWarning?.Invoke(trader);
                }
                if (now >= trader.NextRestockUnix) Restock(trader, now);
                if (trader.IsMobile) Move(trader, delta);
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++) Despawn(expired[i]);
        }

        /// <summary>
        /// Reuses the same NetId and record, giving it a new place, a new lifetime and full stock.
        /// RouteTarget starts at 0 here, so the trader first heads back to RouteA, which is where
        /// it already stands.
        /// </summary>
        private bool Relocate(TraderRecord trader, IReadOnlyList<Vec3> playerPositions,
            TraderSpawnPointProvider provider, long now)
        {
            if (trader == null || provider == null) return false;
            if (playerPositions == null || playerPositions.Count == 0) return false;
            Vec3 pos, routeEnd;
            if (!provider(trader.Kind, playerPositions, out pos, out routeEnd)) return false;
            trader.Position = pos;
            trader.RouteA = pos;
            trader.RouteB = trader.Kind == TraderKind.Scavenger && routeEnd.LengthSquared > 0.01f ? routeEnd : pos;
            trader.RouteTarget = 0;
            trader.SpawnedAtUnix = now;
            trader.ExpiresAtUnix = now + (long)LifetimeSeconds();
            trader.DespawnWarned = false;
            // Version goes up here and again inside Restock, so one move raises it by two.
            trader.Version++;
            Restock(trader, now);
            Moved?.Invoke(trader);
            Announcement?.Invoke(trader.Title + " переместился в новое место. Ищите на дорогах и площадях.");
            return true;
        }

        private void Move(TraderRecord trader, float delta)
        {
            if (delta <= 0f) return;
            Vec3 target = trader.RouteTarget == 0 ? trader.RouteA : trader.RouteB;
            Vec3 to = target - trader.Position;
            float dist = to.Length;
            // Within 0.05 units of the target the trader only turns around and does not move or
            // raise Moved this tick.
            if (dist <= 0.05f) { trader.RouteTarget = (byte)(trader.RouteTarget == 0 ? 1 : 0); return; }
            float step = trader.Speed * delta;
            // With Speed 0.55 and delta 2 the step is 1.1. At distance 0.8 it snaps to the target
            // and flips direction; at distance 5 it moves 1.1 units along the line.
            if (step >= dist) { trader.Position = target; trader.RouteTarget = (byte)(trader.RouteTarget == 0 ? 1 : 0); }
            else trader.Position += to * (step / dist);
            Moved?.Invoke(trader);
        }

        private void Restock(TraderRecord trader, long now)
        {
            // Every slot is set back to its MaxCount, whatever was sold, and the next refill is
            // scheduled RestockSeconds from now.
            for (int i = 0; i < trader.Stock.Count; i++)
            {
                TraderStockSlot slot = trader.Stock[i];
                slot.Count = slot.MaxCount;
            }
            trader.NextRestockUnix = now + TraderCatalog.RestockSeconds;
            trader.Version++;
        }

        /// <summary>
        /// Counts ignore MillKeeper. Examples: 0/0 gives Scavenger, 1/0 gives Supplier, 1/1 gives
        /// Scavenger, 2/1 gives Supplier, and from 2/2 on a fair coin decides.
        /// </summary>
        private TraderKind NextKind()
        {
            int scavengers = 0;
            int suppliers = 0;
            foreach (TraderRecord trader in traders.Values)
            {
                if (trader.Kind == TraderKind.Scavenger) scavengers++;
                else if (trader.Kind == TraderKind.Supplier) suppliers++;
            }
            if (scavengers <= suppliers && scavengers < 2) return TraderKind.Scavenger;
            if (suppliers < 2) return TraderKind.Supplier;
            return rng.Chance(0.5f) ? TraderKind.Scavenger : TraderKind.Supplier;
        }

        private float LifetimeSeconds()
        {
            return rng.Range(DefaultLifetimeMinSeconds, DefaultLifetimeMaxSeconds);
        }

        private long NextSpawnDelay()
        {
            return (long)rng.Range(DefaultSpawnMinSeconds, DefaultSpawnMaxSeconds);
        }

        /// <summary>
        /// Empties the table only. The spawn timer and NetId counter are kept, and no Despawned
        /// events or announcements fire.
        /// </summary>
        public void Clear()
        {
            traders.Clear();
        }
    }
}
