/*
 * Serializable doorway opening: position, facing byte, and the width and height of the gap.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;

namespace Zendenia.Core.World.Generation
{
    [Serializable]
    public struct DoorwayRecord
    {
        public Vec3 Position;
        public byte Facing;
        public float Width;
        public float Height;
    }
}
