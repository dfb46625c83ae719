/*
 * Serializable loot location: a position plus a tier byte.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    [Serializable]
    public struct LootPoint
    {
        public Vec3 Position;
        public byte Tier;
    }
}
