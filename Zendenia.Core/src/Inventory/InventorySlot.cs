using System;
using Newtonsoft.Json;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// One stack in an inventory or a house container.
    /// </summary>
    [Serializable]
    public sealed class InventorySlot
    {
        public string ItemId = string.Empty;
        public int Count;
        /// <summary>
        /// 0 or below reads as a fresh 100.
        /// </summary>
        public float Durability;
        /// <summary>Rounds in the magazine of a ranged weapon.</summary>
        public int Loaded;
        /// <summary>Cache a survivor note points to; 0 when the note has no coordinates.</summary>
        public int NoteCacheId;

        /// <summary>
        /// A missing item id or a count of 0 or below makes the slot empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty { get { return string.IsNullOrEmpty(ItemId) || Count <= 0; } }

        /// <summary>
        /// Resets every field, so no durability, rounds or note link outlive the item.
        /// </summary>
        public void Clear()
        {
            ItemId = string.Empty;
            Count = 0;
            Durability = 0f;
            Loaded = 0;
            NoteCacheId = 0;
        }
    }
}
