namespace Zendenia.Net;

/// <summary>Connection ID, player ID and remote address of a connection.</summary>
public struct NetworkConnectionInfo
{
    /// <summary>
    /// Plain struct, not a NetworkMessage, so Mirror cannot send it as a message by itself.
    /// </summary>
    public int ConnectionId;
    public int PlayerId;
    public string Address;
}
