/*
 * Keeps eight AI gateway counters and the last error tag. Any thread can update or read them
 * without locks. Each Mark method adds one atomically, and the properties read with Volatile.Read
 * so they see the latest value.
 */
using System.Threading;

namespace Zendenia.Server.Ai
{
    /// <summary>
    /// Thread-safe AI gateway counters. Exposed to the admin/status screen so the
    /// operator can tell "no key" from "all good" from "rate limited" at a glance.
    /// </summary>
    public sealed class AiStatus
    {
        private int requests;
        private int successes;
        private int failures;
        private int fallbacks;
        private int timeouts;
        private int http429;
        private int rateLimited;
        private int dropped;
        /// <summary>
        /// A plain field with no interlocking; writers on different threads simply overwrite each
        /// other, and the last write wins.
        /// </summary>
        public string LastError = string.Empty;

        public int Requests => Volatile.Read(ref requests);
        public int Successes => Volatile.Read(ref successes);
        public int Failures => Volatile.Read(ref failures);
        public int Fallbacks => Volatile.Read(ref fallbacks);
        public int Timeouts => Volatile.Read(ref timeouts);
        public int Http429 => Volatile.Read(ref http429);
        public int RateLimited => Volatile.Read(ref rateLimited);
        public int Dropped => Volatile.Read(ref dropped);

        public void MarkRequest() { Interlocked.Increment(ref requests); }
        public void MarkSuccess() { Interlocked.Increment(ref successes); }
        public void MarkFailure() { Interlocked.Increment(ref failures); }
        public void MarkFallback() { Interlocked.Increment(ref fallbacks); }
        public void MarkTimeout() { Interlocked.Increment(ref timeouts); }
        public void MarkHttp429() { Interlocked.Increment(ref http429); }
        public void MarkRateLimited() { Interlocked.Increment(ref rateLimited); }
        public void MarkDropped() { Interlocked.Increment(ref dropped); }

        /// <summary>
        /// Blank reasons are ignored, so SetError("") leaves an earlier "timeout" in place.
        /// </summary>
        public void SetError(string reason)
        {
            if (!string.IsNullOrWhiteSpace(reason))
            {
                LastError = reason;
            }
        }

        /// <summary>
        /// Each counter is zeroed by its own atomic write, so a reader running during a reset can
        /// see some counters cleared and others not yet cleared.
        /// </summary>
        public void ResetCounters()
        {
            Interlocked.Exchange(ref requests, 0);
            Interlocked.Exchange(ref successes, 0);
            Interlocked.Exchange(ref failures, 0);
            Interlocked.Exchange(ref fallbacks, 0);
            Interlocked.Exchange(ref timeouts, 0);
            Interlocked.Exchange(ref http429, 0);
            Interlocked.Exchange(ref rateLimited, 0);
            Interlocked.Exchange(ref dropped, 0);
            LastError = string.Empty;
        }
    }
}
