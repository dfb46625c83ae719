using System;
using Newtonsoft.Json;
using Zendenia.Core.Math;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// An item stack lying on the ground. NetId 0 means "not registered yet";
    /// WorldItemRegistry.Add assigns one. Stored as one JSON line per item.
    /// </summary>
    [Serializable]
    public sealed class WorldItem
    {
        public uint NetId;
        public string ItemId = string.Empty;
        public int Count;
        public float X, Y, Z;
        public float Yaw;
        public long CreatedUnix;
        /// <summary>Spawned by the loot spawner rather than dropped by a player.</summary>
        public bool FromLoot;

        [JsonIgnore]
        public Vec3 Position => new Vec3(X, Y, Z);

        public static WorldItem At(uint netId, string itemId, int count, Vec3 position, float yaw, long createdUnix, bool fromLoot)
        {
            return new WorldItem
            {
                NetId = netId,
                ItemId = itemId ?? string.Empty,
                Count = count,
                X = position.X,
                Y = position.Y,
                Z = position.Z,
                Yaw = yaw,
                CreatedUnix = createdUnix,
                FromLoot = fromLoot
            };
        }
    }
}
