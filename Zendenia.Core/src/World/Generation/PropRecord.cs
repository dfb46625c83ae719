using System;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    [Serializable]
    public sealed class PropRecord
    {
        public PropKind Kind;
        public Vec3 Position;
        /// <summary>
        /// Length along the prop's box; Height is its height. Yaw and Tilt are in degrees.
        /// </summary>
        public float Size;
        public float Height;
        public float Yaw;
        public float Tilt;
        public byte Variant;
    }
}
