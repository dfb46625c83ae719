using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Client→server: look inside a cache.</summary>
public struct CacheOpenMessage : NetworkMessage
{
    /// <summary>
    /// The only field; a cache id as carried by the other cache messages.
    /// </summary>
    public int CacheId;
}
