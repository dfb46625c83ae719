namespace Zendenia.Core.World.Generation
{
    /// <summary>
    /// Values of DoorwayRecord.Facing, as BuildingGen stores them: 0 the MaxZ side, 1 the MaxX
    /// side, 2 the Z side, anything else the X side.
    /// </summary>
    public static class Facing
    {
        public const byte North = 0;   // +Z
        public const byte East = 1;    // +X
        public const byte South = 2;   // −Z
        public const byte West = 3;    // −X
    }
}
