/*
 * Byte codes for settlement types, with None for no settlement.
 */
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    public enum SettlementKind : byte
    {
        None,
        Village,
        Hamlet,
        RuinedOutskirts,
        Industrial,
        Farmstead
    }
}
