using System.Collections.Generic;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// All items on the ground, by NetId. The world limit is the last maxItems given to Cleanup or
    /// EnforceLimit; until then Add has no limit.
    /// </summary>
    public sealed class WorldItemRegistry
    {
        private readonly Dictionary<uint, WorldItem> items = new Dictionary<uint, WorldItem>(256);
        private uint nextNetId = 1;
        private int limit = int.MaxValue;

        public int Count => items.Count;
        public IEnumerable<WorldItem> Items => items.Values;

        /// <summary>
        /// Replaces the contents with stored items. Empty stacks are dropped; items with id 0 or a
        /// duplicate id get fresh ids.
        /// </summary>
        public void Load(IEnumerable<WorldItem> loaded)
        {
            items.Clear();
            nextNetId = 1;
            if (loaded == null) return;
            var unassigned = new List<WorldItem>();
            foreach (WorldItem item in loaded)
            {
                if (item == null || string.IsNullOrEmpty(item.ItemId) || item.Count <= 0) continue;
                if (item.NetId == 0 || items.ContainsKey(item.NetId)) { unassigned.Add(item); continue; }
                items[item.NetId] = item;
                if (item.NetId >= nextNetId) nextNetId = item.NetId + 1;
            }
            for (int i = 0; i < unassigned.Count; i++)
            {
                unassigned[i].NetId = NextFreeId();
                items[unassigned[i].NetId] = unassigned[i];
            }
        }

        public List<WorldItem> Snapshot() => new List<WorldItem>(items.Values);

        /// <summary>
        /// Registers the item, giving it a fresh NetId when it has none; an item that already has
        /// an id keeps it. False at the world limit or when the id is taken.
        /// </summary>
        public bool Add(WorldItem item)
        {
            if (item == null || items.Count >= limit) return false;
            if (item.NetId == 0) item.NetId = NextFreeId();
            else if (items.ContainsKey(item.NetId)) return false;
            else if (item.NetId >= nextNetId) nextNetId = item.NetId + 1;
            items[item.NetId] = item;
            return true;
        }

        public WorldItem Get(uint netId) => items.TryGetValue(netId, out WorldItem item) ? item : null;

        public bool Contains(uint netId) => items.ContainsKey(netId);

        /// <summary>Looks up and removes in one step, so one item is handed out only once.</summary>
        public bool TryTake(uint netId, out WorldItem item) => items.Remove(netId, out item);

        /// <summary>
        /// Removes items at least maxAgeSeconds old, then the oldest ones above maxItems. Removed
        /// items are appended to removed, which is returned.
        /// </summary>
        public List<WorldItem> Cleanup(long nowUnix, int maxAgeSeconds, int maxItems, List<WorldItem> removed)
        {
            removed ??= new List<WorldItem>();
            limit = maxItems;
            if (maxAgeSeconds > 0)
            {
                var old = new List<uint>();
                foreach (WorldItem item in items.Values)
                    if (nowUnix - item.CreatedUnix >= maxAgeSeconds) old.Add(item.NetId);
                for (int i = 0; i < old.Count; i++)
                    if (items.Remove(old[i], out WorldItem item)) removed.Add(item);
            }
            RemoveOldest(items.Count - maxItems, removed);
            return removed;
        }

        /// <summary>
        /// Removes the oldest items until one more fits under maxItems. Removed items are appended
        /// to removed, which is returned.
        /// </summary>
        public List<WorldItem> EnforceLimit(int maxItems, List<WorldItem> removed)
        {
            removed ??= new List<WorldItem>();
            limit = maxItems;
            RemoveOldest(items.Count - maxItems + 1, removed);
            return removed;
        }

        private void RemoveOldest(int excess, List<WorldItem> removed)
        {
            if (excess <= 0) return;
            var byAge = new List<WorldItem>(items.Values);
            // Oldest first; equal times go by NetId, i.e. by registration order.
            byAge.Sort((a, b) => a.CreatedUnix != b.CreatedUnix ? a.CreatedUnix.CompareTo(b.CreatedUnix) : a.NetId.CompareTo(b.NetId));
            for (int i = 0; i < excess && i < byAge.Count; i++)
            {
                items.Remove(byAge[i].NetId);
                removed.Add(byAge[i]);
            }
        }

        private uint NextFreeId()
        {
            // Skips 0 after a wrap and any id still in use.
            while (nextNetId == 0 || items.ContainsKey(nextNetId)) nextNetId++;
            return nextNetId++;
        }
    }
}
