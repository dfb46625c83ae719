/*
 * Road and quarter data: quarter types, straight road segments from (X0, Z0) to (X1, Z1) with a
 * kind and half width, and road kinds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    public enum QuarterType : byte
    {
        OldYards,
        Residential,
        LargeBlocks,
        Industrial,
        Wasteland,
        Civic,
        // Quarters the client's renderer knows; the generator never produces them.
        Center,
        Outskirts,
        Trunk,
        Homesteads,
        Merchant,
        Workers,
        UpperTerraces
    }

    public struct RoadSegment
    {
        /// <summary>
        /// Endpoints lie on the horizontal plane; no height is stored.
        /// </summary>
        public float X0, Z0, X1, Z1;
        public RoadKind Kind;
        public float HalfWidth;
    }

    public enum RoadKind : byte
    {
        None,
        Dirt,
        Trunk
    }
}
