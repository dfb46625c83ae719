using System;
using Zendenia.Core.Math;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// House pieces by item id: door tiers, storage containers and placeable structures.
    /// </summary>
    public static class HouseItems
    {
        /// <summary>
        /// door_1, door_2 and door_3 give 1, 2 and 3; anything else gives 0.
        /// </summary>
        public static int DoorTierOf(string itemId)
        {
            switch (itemId)
            {
                case ItemCatalog.DoorTier1: return 1;
                case ItemCatalog.DoorTier2: return 2;
                case ItemCatalog.DoorTier3: return 3;
                default: return 0;
            }
        }

        /// <summary>Empty for tiers other than 1–3.</summary>
        public static string DoorItemOfTier(int tier)
        {
            switch (tier)
            {
                case 1: return ItemCatalog.DoorTier1;
                case 2: return ItemCatalog.DoorTier2;
                case 3: return ItemCatalog.DoorTier3;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Tier 1 holds 300 HP, the default door HP; tier 2 600 and tier 3 1000. Other tiers read
        /// as the nearest of these.
        /// </summary>
        public static float DoorHpOfTier(int tier)
        {
            if (tier >= 3) return 1000f;
            if (tier == 2) return 600f;
            return 300f;
        }

        public static bool IsContainerItem(string itemId) => TryGetContainer(itemId, out _, out _);

        public static bool IsStructureItem(string itemId) => TryGetStructure(itemId, out _, out _);

        /// <summary>
        /// Crate 20 slots, shelf 24, safe 40 and the hidden cache box 4; the safe and the cache
        /// box open for the owner only.
        /// </summary>
        public static bool TryGetContainer(string itemId, out int slots, out bool ownerOnly)
        {
            switch (itemId)
            {
                case ItemCatalog.Crate: slots = 20; ownerOnly = false; return true;
                case ItemCatalog.Shelf: slots = 24; ownerOnly = false; return true;
                case ItemCatalog.Safebox: slots = 40; ownerOnly = true; return true;
                case ItemCatalog.CacheBox: slots = 4; ownerOnly = true; return true;
                default: slots = 0; ownerOnly = false; return false;
            }
        }

        /// <summary>
        /// Sizes match OwnershipService.StructureAabb, so the placement box is the later collider.
        /// </summary>
        public static bool TryGetStructure(string itemId, out HouseStructureKind kind, out Vec3 size)
        {
            switch (itemId)
            {
                case ItemCatalog.Fence: kind = HouseStructureKind.Fence; size = new Vec3(2f, 1.2f, 0.14f); return true;
                case ItemCatalog.Barricade: kind = HouseStructureKind.Barricade; size = new Vec3(2f, 1.1f, 0.5f); return true;
                case ItemCatalog.RainBarrel: kind = HouseStructureKind.RainBarrel; size = new Vec3(0.7f, 1.1f, 0.7f); return true;
                case ItemCatalog.StreetStall: kind = HouseStructureKind.Stall; size = new Vec3(2f, 2.2f, 0.9f); return true;
                case ItemCatalog.Stove: kind = HouseStructureKind.Stove; size = new Vec3(0.86f, 1.15f, 0.66f); return true;
                case ItemCatalog.Bed: kind = HouseStructureKind.Bed; size = new Vec3(2f, 0.55f, 0.9f); return true;
                case ItemCatalog.Workbench: kind = HouseStructureKind.Workbench; size = new Vec3(1.7f, 0.95f, 0.65f); return true;
                case ItemCatalog.SleepingBag: kind = HouseStructureKind.SleepingBag; size = new Vec3(0.6f, 0.6f, 0.6f); return true;
                default: kind = HouseStructureKind.None; size = Vec3.Zero; return false;
            }
        }

        /// <summary>
        /// Stove, bed, sleeping bag and workbench stand inside the house; fence, barricade, rain
        /// barrel and stall stand outside.
        /// </summary>
        public static bool IsInteriorModule(HouseStructureKind kind)
        {
            return kind == HouseStructureKind.Stove || kind == HouseStructureKind.Bed
                || kind == HouseStructureKind.SleepingBag || kind == HouseStructureKind.Workbench;
        }

        public static float StructureHp(HouseStructureKind kind)
        {
            switch (kind)
            {
                case HouseStructureKind.Fence: return 150f;
                case HouseStructureKind.Barricade: return 400f;
                case HouseStructureKind.RainBarrel: return 120f;
                case HouseStructureKind.Stall: return 200f;
                case HouseStructureKind.Stove: return 300f;
                case HouseStructureKind.Bed: return 150f;
                case HouseStructureKind.Workbench: return 250f;
                case HouseStructureKind.SleepingBag: return 60f;
                default: return 100f;
            }
        }

        /// <summary>
        /// Width, height and depth of a container by item id or stored type, matching the client
        /// meshes; the cache box and unknown types get the crate's size.
        /// </summary>
        public static Vec3 ContainerSize(string itemIdOrType)
        {
            switch (itemIdOrType)
            {
                case ItemCatalog.Shelf: return new Vec3(1.4f, 1.9f, 0.4f);
                case ItemCatalog.Safebox: return new Vec3(1f, 1.16f, 0.75f);
                default: return new Vec3(0.84f, 0.83f, 0.84f);
            }
        }

        /// <summary>
        /// Box centred on pos in X and Z and rising size.Y from pos.Y. On an odd quarter turn of
        /// yaw (degrees, rounded to the nearest 90) the X and Z sizes swap.
        /// </summary>
        public static Aabb Footprint(Vec3 pos, Vec3 size, float yaw)
        {
            int quarter = (int)System.Math.Round(yaw / 90f);
            bool swap = (quarter & 1) != 0;
            float halfX = (swap ? size.Z : size.X) * 0.5f;
            float halfZ = (swap ? size.X : size.Z) * 0.5f;
            return new Aabb(
                new Vec3(pos.X - halfX, pos.Y, pos.Z - halfZ),
                new Vec3(pos.X + halfX, pos.Y + size.Y, pos.Z + halfZ));
        }
    }
}
