using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Client → server: latch this player to a faction.</summary>
public struct JoinFactionMessage : NetworkMessage
{
    /// <summary>
    /// One byte, so faction ids fit in 0..255.
    /// </summary>
    public byte FactionId;
}
