using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server → client: compound cache loop.</summary>
public struct CacheStateMessage : NetworkMessage
{
    public int CacheId;       // DeadDrop id
    /// <summary>
    /// One byte; values above 3 are not defined.
    /// </summary>
    public byte State;      // 0 hidden, 1 found, 2 looted, 3 reset/respawned
}
