/*
 * Stores a house bound to a world building: ownership, door state and geometry, guests, and the
 * containers and structures placed inside, whose ids come from per-house counters. Each container
 * keeps a slot list held at a fixed length by EnsureShape, and item moves go through the shared
 * SlotStacks helpers. Structures carry generic fields such as water, fuel and stall listings, and
 * listings describe items offered at a price in a currency.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;

namespace Zendenia.Core.Model
{
    /// <summary>
    /// Player-owned (or public camp) house record bound to its building instance.
    /// </summary>
    [Serializable]
    public sealed class HouseRecord
    {
        public int Version = 1;
        public int Id;
        public int OwnerId;
        public string OwnerName = string.Empty;
        public bool PublicCamp;
        public uint BuildingId;
        public string ChunkKey = string.Empty;
        public int DoorwayIndex;
        public bool DoorOpen;
        public int DoorTier = 1;
        public float DoorHp = 300.0f;
        public bool DoorBroken;
        public Vec3 DoorPosition;
        public byte DoorFacing;
        public float DoorWidth = 1.0f;
        public float DoorHeight = 2.0f;
        public Aabb Bounds;
        public List<Vec3> Doorways = new List<Vec3>();
        public List<int> Guests = new List<int>();
        public List<HouseContainerRecord> Containers = new List<HouseContainerRecord>();
        public List<HouseStructureRecord> Structures = new List<HouseStructureRecord>();
        public List<InventorySlot> PendingPayout = new List<InventorySlot>();
        public int NextContainerId = 1;
        public int NextStructureId = 1;
        public string CreatedAt = string.Empty;
        public string UpdatedAt = string.Empty;

        public bool Contains(Vec3 point)
        {
            return Bounds.Contains(point);
        }

        /// <summary>
        /// A non-positive id never owns a house, so an OwnerId of 0 matches nobody.
        /// </summary>
        public bool IsOwnedBy(int playerId)
        {
            return playerId > 0 && OwnerId == playerId;
        }

        /// <summary>
        /// Linear search that skips null entries and returns the first matching id, or null when
        /// none matches.
        /// </summary>
        public HouseContainerRecord FindContainer(int containerId)
        {
            for (int i = 0; i < Containers.Count; i++)
                if (Containers[i] != null && Containers[i].Id == containerId) return Containers[i];
            return null;
        }

        public HouseStructureRecord FindStructure(int structureId)
        {
            for (int i = 0; i < Structures.Count; i++)
                if (Structures[i] != null && Structures[i].Id == structureId) return Structures[i];
            return null;
        }

        /// <summary>
        /// Returns the first structure of kind Stall in list order, or null.
        /// </summary>
        public HouseStructureRecord FindStall()
        {
            for (int i = 0; i < Structures.Count; i++)
                if (Structures[i] != null && Structures[i].Kind == HouseStructureKind.Stall) return Structures[i];
            return null;
        }

        public HouseContainerRecord AddContainer(string type, int slotCount, bool ownerOnly, Vec3 position, float yaw)
        {
            // The id is taken from the post-incremented counter, so the first container gets 1 and
            // the counter moves to 2; EnsureShape fills the slot list before the container is
            // stored.
            var container = new HouseContainerRecord
            {
                Id = NextContainerId++,
                Type = type,
                SlotCount = slotCount,
                OwnerOnly = ownerOnly,
                Position = position,
                Yaw = yaw
            };
            container.EnsureShape();
            Containers.Add(container);
            return container;
        }

        public HouseStructureRecord AddStructure(HouseStructureKind kind, Vec3 position, float yaw, float hp)
        {
            // Ids come from NextStructureId in the same way as container ids.
            var structure = new HouseStructureRecord
            {
                Id = NextStructureId++,
                Kind = kind,
                Position = position,
                Yaw = yaw,
                Hp = hp
            };
            Structures.Add(structure);
            return structure;
        }
    }

    [Serializable]
    public sealed class HouseContainerRecord
    {
        public int Id;
        public string Type = "crate";
        public int SlotCount = 20;
        public bool OwnerOnly;
        public uint Version = 1;
        public List<InventorySlot> Slots = new List<InventorySlot>();
        public Vec3 Position;
        public float Yaw;

        /// <summary>
        /// A SlotCount of 0 or less becomes 20, a null list is created, the list is padded with
        /// empty slots or trimmed to SlotCount, null slots are replaced and Version 0 becomes 1;
        /// SlotCount 20 with 25 slots drops slots 20–24 along with their contents.
        /// </summary>
        public void EnsureShape()
        {
            if (SlotCount <= 0) SlotCount = 20;
            if (Slots == null) Slots = new List<InventorySlot>(SlotCount);
            while (Slots.Count < SlotCount) Slots.Add(new InventorySlot());
            if (Slots.Count > SlotCount) Slots.RemoveRange(SlotCount, Slots.Count - SlotCount);
            for (int i = 0; i < Slots.Count; i++) if (Slots[i] == null) Slots[i] = new InventorySlot();
            if (Version == 0) Version = 1;
        }

        public int CountOf(string itemId)
        {
            return SlotStacks.CountOf(Slots, itemId);
        }

        /// <summary>
        /// Delegates to SlotStacks with the current slot count as the limit.
        /// </summary>
        public int CapacityFor(string itemId)
        {
            return SlotStacks.CapacityFor(Slots, Slots.Count, itemId);
        }

        public int Add(string itemId, int count)
        {
            // Zero or negative counts and item ids unknown to ItemCatalog add nothing and return
            // 0; the shape is repaired before adding.
            if (count <= 0 || !ItemCatalog.Exists(itemId)) return 0;
            EnsureShape();
            // Adds only what fits and returns that amount, topping up existing stacks first.
            return SlotStacks.Add(Slots, Slots.Count, itemId, count);
        }

        /// <summary>
        /// Delegates directly, without reshaping the slot list first.
        /// </summary>
        public bool TryRemoveAt(int slotIndex, int count, out int removed)
        {
            return SlotStacks.TryRemoveAt(Slots, slotIndex, count, out removed);
        }
    }

    [Serializable]
    public sealed class HouseStructureRecord
    {
        public int Id;
        public HouseStructureKind Kind;
        public Vec3 Position;
        public float Yaw;
        public float Hp = 100.0f;
        public int Water;
        public long LastFillUnix;
        public int Fuel;
        public bool Lit;
        public uint Version = 1;
        public List<StallListing> Listings = new List<StallListing>();
        /// <summary>Таймер горения топлива, в секундах.</summary>
        public float FuelBurnTimer;
    }

    [Serializable]
    public sealed class StallListing
    {
        public string ItemId = string.Empty;
        public int Count;
        public string CurrencyId = "ticket";
        public int Price;
        /// <summary>
        /// A listing with no item id or a count of 0 or less counts as empty.
        /// </summary>
        public bool IsEmpty { get { return Count <= 0 || string.IsNullOrEmpty(ItemId); } }
    }
}
