using Mirror;

namespace Zendenia.Net.Messages;


/// <summary>Standing flags bitmask.</summary>
public static class StandingFlags
{
    public const byte ShotOnSight = 1 << 0;
    public const byte Hostile = 1 << 1;
}

/// <summary>Server→client: reputation update.</summary>
public struct RepStateMessage : NetworkMessage
{
    public short RepOrder;
    public short RepBandits;
    /// <summary>
    /// Example: 3 sets both ShotOnSight and Hostile; 0 sets neither.
    /// </summary>
    public byte StandingFlags;  // bit 0 = ShotOnSight, bit 1 = Hostile
}
