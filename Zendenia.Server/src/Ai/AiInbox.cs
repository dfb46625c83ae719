using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zendenia.Server.Ai
{
    /// <summary>
    /// World-originated AI ask for NPCs that have no human speaker.
    /// </summary>
    public sealed class AiInboxItem
    {
        public string NpcName = string.Empty;
        public AiRequestKind Kind;
        public int PlayerId;
        public int NpcId;
        public long Ticket;
        public byte NpcRole;
        public byte NpcKind;
        public byte FactionId;
        public string CacheKey = string.Empty;
        public AiReply Reply;
        public double CompletedAt;
    }

    /// <summary>
    /// Bounded, thread-safe mailbox. Async workers post replies; the single-thread
    /// server tick drains at most <see cref="MaxPerTick"/> items per frame and applies
    /// them, so worker threads never touch game state and the tick never blocks on AI.
    /// </summary>
    public sealed class AiInbox
    {
        /// <summary>World-originated reactions applied per tick: AI traffic stays a trickle.</summary>
        public const int MaxPerTick = 8;

        public const int MaxItems = 32;

        private readonly ConcurrentQueue<AiInboxItem> queue = new ConcurrentQueue<AiInboxItem>();

        public int Count => queue.Count;

        /// <summary>
        /// Returns false for null or when MaxItems are already queued; the item is then not queued.
        /// </summary>
        public bool Post(AiInboxItem item)
        {
            if (item == null)
            {
                return false;
            }

            if (queue.Count >= MaxItems)
            {
                // shed load rather than grow unbounded if the game thread stalls
                return false;
            }

            queue.Enqueue(item);
            return true;
        }

        /// <summary>Dequeues up to <paramref name="max"/> items into <paramref name="output"/>.</summary>
        public int Drain(List<AiInboxItem> output, int max = MaxPerTick)
        {
            if (output == null)
            {
                return 0;
            }

            // Zero or negative max falls back to MaxPerTick instead of draining nothing.
            int limit = max <= 0 ? MaxPerTick : max;
            for (int i = 0; i < limit; i++)
            {
                if (!queue.TryDequeue(out AiInboxItem item))
                {
                    break;
                }

                output.Add(item);
            }

            // The result is output.Count, which equals the number drained only when output starts
            // empty.
            return output.Count;
        }

        public void Clear()
        {
            // Discards pending replies without applying them.
            while (queue.TryDequeue(out _))
            {
            }
        }
    }
}
