/*
 * Serializable circular zone record: id, kind byte, centre point and radius around it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    [Serializable]
    public struct ControlZone
    {
        public int zoneId;
        public byte kind;
        public Vec3 center;
        public float radius;
    }
}
