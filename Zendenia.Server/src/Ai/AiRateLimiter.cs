using System;
using System.Collections.Generic;

namespace Zendenia.Server.Ai
{
    /// <summary>Билет на один запрос к ИИ: хост берёт его в TryBegin и сдаёт Complete по приходу ответа.</summary>
    public readonly struct AiTicket
    {
        /// <summary>
        /// Assigned from a counter that is never reset, so ids stay unique even across Reset.
        /// </summary>
        public readonly long Id;
        public readonly int PlayerId;
        public readonly double CreatedAt;

        public AiTicket(long id, int playerId, double createdAt)
        {
            Id = id;
            PlayerId = playerId;
            CreatedAt = createdAt;
        }
    }

    /// <summary>
    /// AI-NPC v1.1 (спец. 11.3) — единый лимитер обращений к ИИ: общий токен-бакет и лимит на игрока,
    /// ограничение длины ожидающих запросов, отбрасывание устаревших. Чистый класс без Unity/IO/RNG,
    /// время передаётся аргументом — детерминированно тестируется EditMode-тестами.
    /// </summary>
    public sealed class AiRateLimiter
    {
        // Параметры по умолчанию (контракт v1.1): общий лимит, интервал игрока в сек, максимум ждущих.
        public const int DefaultGlobalPerMinute = 12;
        /// <summary>
        /// The per-player interval is in seconds, measured from the start of the last request.
        /// </summary>
        public const double DefaultPerPlayerSeconds = 20;
        public const int DefaultMaxPending = 8;
        // Устаревший ответ (запрос завис дольше этого интервала) выбрасывается, чтобы не блокировать очередь.
        public const double MaxPendingAgeSeconds = 10;

        private readonly int globalPerMinute;
        private readonly double perPlayerSeconds;
        private readonly int maxPending;
        /// <summary>
        /// The last start time per player. It is pruned only when it holds more than 256 entries.
        /// </summary>
        private readonly Dictionary<int, double> lastPerPlayer = new Dictionary<int, double>(64);
        private readonly Dictionary<long, PendingEntry> pending = new Dictionary<long, PendingEntry>(16);

        /// <summary>
        /// Stored as a double so refill can add fractions of a token between calls.
        /// </summary>
        private double tokens;      // доступные обращения в бакете (0..globalPerMinute)
        private double lastRefill;  // момент последнего доливания токенов
        private bool refillInitialized;
        private long nextTicket = 1;

        public int GlobalPerMinute => globalPerMinute;
        public double PerPlayerSeconds => perPlayerSeconds;
        public int MaxPending => maxPending;
        public int PendingCount => pending.Count;

        public AiRateLimiter(
            int globalPerMinute = DefaultGlobalPerMinute,
            double perPlayerSeconds = DefaultPerPlayerSeconds,
            int maxPending = DefaultMaxPending)
        {
            // Floors: at least one call per minute, no negative interval (0 turns the per-player
            // limit off), and at least one pending slot.
            this.globalPerMinute = Math.Max(1, globalPerMinute);
            this.perPlayerSeconds = Math.Max(0, perPlayerSeconds);
            this.maxPending = Math.Max(1, maxPending);
            tokens = this.globalPerMinute;   // полный бакет на старте (спец. 11.3)
        }

        /// <summary>
        /// Попытка начать обращение: пройдены все фильтры (ожидающие &lt; max, прошёл интервал игрока, есть
        /// токен), возвращает билет — обязательный к дальнейшему Complete. Иначе reason:
        /// "pending" (очередь полна), "per_player" (интервал игрока не выдержан), "global" (бакет пуст).
        /// </summary>
        public bool TryBegin(int playerId, double now, out AiTicket ticket, out string reason)
        {
            ticket = default;
            reason = string.Empty;

            // Refill runs before the checks so the bucket reflects elapsed time. The very first
            // call only sets the starting point.
            Refill(now);

            // The order of checks decides the reason reported: pending, then per-player, then
            // global. A refused call uses no token and does not start a cooldown.
            if (pending.Count >= maxPending) { reason = "pending"; return false; }
            if (lastPerPlayer.TryGetValue(playerId, out double last) && now - last < perPlayerSeconds)
            { reason = "per_player"; return false; }
            if (tokens < 1.0) { reason = "global"; return false; }

            tokens -= 1.0;
            // The cooldown starts when the request begins, not when the answer arrives.
            lastPerPlayer[playerId] = now;
            PrunePlayers(now);

            ticket = new AiTicket(nextTicket++, playerId, now);
            pending[ticket.Id] = new PendingEntry { PlayerId = playerId, CreatedAt = now };
            return true;
        }

        /// <summary>Старая сигнатура (v1.0): билет не возвращается вызывающему — совместимость.</summary>
        public bool TryBegin(int playerId, double now, out string reason)
        {
            // This overload drops the ticket, so its pending entry leaves only through DropStale
            // or Reset.
            return TryBegin(playerId, now, out _, out reason);
        }

        /// <summary>Завершить обращение: убрать из ожидающих, ответ может быть кем-то проигнорирован —
        /// это не ошибка. Безопасный вызов для неизвестного id.</summary>
        public void Complete(long ticketId, double now)
        {
            Refill(now);
            // Removing an unknown or already dropped id does nothing.
            pending.Remove(ticketId);
        }

        public void Complete(in AiTicket ticket, double now) => Complete(ticket.Id, now);

        /// <summary>
        /// Удалить из ожидающих запросы старше maxAgeSeconds (по умолчанию 10 с, спец. 11.3). Вернуть id
        /// удалённых, чтобы хост мог снять их с inflight.
        /// </summary>
        public List<long> DropStale(double now, double maxAgeSeconds = MaxPendingAgeSeconds)
        {
            List<long> dropped = new List<long>(4);
            if (pending.Count == 0) return dropped;

            List<long> stale = null;
            // Ids are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (KeyValuePair<long, PendingEntry> item in pending)
            {
                // An entry exactly maxAgeSeconds old is kept; only older ones are dropped.
                if (now - item.Value.CreatedAt <= maxAgeSeconds) continue;
                if (stale == null) stale = new List<long>(4);
                stale.Add(item.Key);
            }
            if (stale == null) return dropped;

            for (int i = 0; i < stale.Count; i++)
            {
                pending.Remove(stale[i]);
                dropped.Add(stale[i]);
            }
            return dropped;
        }

        public bool IsOnCooldown(int playerId, double now)
        {
            return lastPerPlayer.TryGetValue(playerId, out double last) && now - last < perPlayerSeconds;
        }

        /// <summary>Сбросить состояние — отмена ИИ, начало новой сессии хоста (спец. 11.3).</summary>
        public void Reset()
        {
            lastPerPlayer.Clear();
            pending.Clear();
            // Reset refills the bucket but keeps nextTicket, so old tickets cannot collide with
            // new ones.
            tokens = globalPerMinute;
            // Первый следующий вызов Refill задаст новую точку отсчёта.
            lastRefill = 0;
            refillInitialized = false;
        }

        private void Refill(double now)
        {
            if (!refillInitialized)
            {
                lastRefill = now;
                refillInitialized = true;
                return;
            }
            // A clock that stands still or goes back adds nothing and leaves the origin in place.
            if (now <= lastRefill) return;
            // At 12 per minute the rate is 0.2 tokens per second. After 5 idle seconds one token
            // returns, and the total is capped at the full bucket.
            double ratePerSecond = globalPerMinute / 60.0;
            tokens = Math.Min(globalPerMinute, tokens + (now - lastRefill) * ratePerSecond);
            lastRefill = now;
        }

        // Заметать игроков, чей кулдаун давно истёк: иначе хеш растёт за счёт ушедших.
        private void PrunePlayers(double now)
        {
            // Runs only when a request begins and the map exceeds 256 players. Entries still
            // inside their interval are kept.
            if (lastPerPlayer.Count <= 256) return;
            List<int> expired = null;
            foreach (KeyValuePair<int, double> item in lastPerPlayer)
            {
                if (now - item.Value <= perPlayerSeconds) continue;
                if (expired == null) expired = new List<int>(32);
                expired.Add(item.Key);
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++) lastPerPlayer.Remove(expired[i]);
        }

        private struct PendingEntry
        {
            public int PlayerId;
            public double CreatedAt;
        }
    }

    /// <summary>Точка игрока для ИИ-NPC v1.1 (спец. 13.1) — снэпшот позиции без Unity-типов на чистых путях.</summary>
    public readonly struct AiPlayerPoint
    {
        public readonly int PlayerId;
        public readonly Zendenia.Core.Math.Vec3 Position;
        public AiPlayerPoint(int playerId, Zendenia.Core.Math.Vec3 position)
        {
            PlayerId = playerId;
            Position = position;
        }
    }
}
