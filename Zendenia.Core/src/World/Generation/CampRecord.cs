using System;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    /// <summary>
    /// Lower-case public fields, like ControlZone, so they become the JSON keys as they are.
    /// </summary>
    [Serializable]
    public sealed class CampRecord
    {
        /// <summary>
        /// 1 is the docks camp, 2 the bandit lair.
        /// </summary>
        public int campId;
        /// <summary>
        /// 1 Order, 2 Bandits.
        /// </summary>
        public byte factionId;
        public Vec3 center;
        public float radius;
        public BuildingRecord[] buildings;
        public GateRecord[] gates;
        /// <summary>
        /// Square of the wall ring's half-extent around the center.
        /// </summary>
        public IntRect bounds;
        public PropRecord[] props;
    }
}
