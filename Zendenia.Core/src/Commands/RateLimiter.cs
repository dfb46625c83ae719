/*
 * A token bucket per string key: each key holds up to capacity tokens, refilled continuously at
 * refillPerSecond, and each allowed action spends one. The caller passes in the time, so results
 * depend only on the sequence of calls. Buckets persist until Reset.
 */
using System;
using System.Collections.Generic;

namespace Zendenia.Core.Commands
{
    // Ограничитель частоты выстрелов и действий (токен-бакет). Вынесен в чистое ядро: он должен
    // быть детерминированным и покрыт тестами, а не размазан по обработчикам пакетов.
    public sealed class RateLimiter
    {
        private readonly double capacity;
        private readonly double refillPerSecond;
        private readonly Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);

        public RateLimiter(double capacity = 6, double refillPerSecond = 2)
        {
            this.capacity = capacity;
            this.refillPerSecond = refillPerSecond;
        }

        public bool TryAcquire(string key, double nowSeconds)
        {
            if (string.IsNullOrEmpty(key)) key = "global";
            // A new key starts full, so its first calls, up to capacity, pass at once.
            if (!buckets.TryGetValue(key, out Bucket bucket)) bucket = new Bucket { Tokens = capacity, LastRefill = nowSeconds };

            // Example with the defaults: an empty bucket gains 1 token after 0.5 s and allows one
            // call. Time that does not advance adds nothing and leaves LastRefill unchanged.
            double elapsed = nowSeconds - bucket.LastRefill;
            if (elapsed > 0)
            {
                bucket.Tokens = System.Math.Min(capacity, bucket.Tokens + elapsed * refillPerSecond);
                bucket.LastRefill = nowSeconds;
            }
            if (bucket.Tokens < 1.0)
            {
                // Bucket is a struct, so the updated copy must be stored back even when the call
                // is refused.
                buckets[key] = bucket;
                return false;
            }
            bucket.Tokens -= 1.0;
            buckets[key] = bucket;
            return true;
        }

        public void Reset(string key) { if (!string.IsNullOrEmpty(key)) buckets.Remove(key); }

        private struct Bucket { public double Tokens; public double LastRefill; }
    }
}
