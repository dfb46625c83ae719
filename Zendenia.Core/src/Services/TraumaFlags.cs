/*
 * Combinable injury bits: bleeding or fracture, each for leg or arm.
 */
using System;

namespace Zendenia.Core.Services
{
    [Flags]
    public enum TraumaFlags : byte
    {
        None = 0,
        BleedingLeg = 1 << 0,
        BleedingArm = 1 << 1,
        FractureLeg = 1 << 2,
        FractureArm = 1 << 3
    }
}
