/*
 * Byte codes for placeable base pieces, with None at 0 and the eight kinds numbered 1 to 8.
 */
using Zendenia.Core.Math;

namespace Zendenia.Core.Inventory
{
    /// <summary>Placed base kit pieces.</summary>
    public enum HouseStructureKind : byte
    {
        None = 0,
        Fence = 1,
        Barricade = 2,
        RainBarrel = 3,
        Stall = 4,
        Stove = 5,
        Bed = 6,
        Workbench = 7,
        SleepingBag = 8
    }
}
