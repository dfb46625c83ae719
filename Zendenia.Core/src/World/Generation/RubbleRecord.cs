using System;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    [Serializable]
    public struct RubbleRecord
    {
        public Vec3 Position;
        public float Size;
        /// <summary>
        /// The PropKind of the prop the rubble came from, as a byte.
        /// </summary>
        public byte Kind;
    }
}
