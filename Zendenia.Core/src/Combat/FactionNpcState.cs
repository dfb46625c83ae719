/*
 * Byte codes for an NPC's combat state, running from idle through alert and combat to down.
 */
namespace Zendenia.Core.Combat
{
    /// <summary>NPC combat states.</summary>
    public static class FactionNpcState
    {
        public const byte Idle = 0;
        public const byte Alert = 1;
        public const byte Combat = 2;
        public const byte Down = 3;
    }
}
