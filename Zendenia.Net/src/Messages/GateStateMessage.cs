using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server → client: gate open/closed state.</summary>
public struct GateStateMessage : NetworkMessage
{
    /// <summary>
    /// Reports the absolute state, unlike GateInteractMessage, which only asks for a toggle.
    /// </summary>
    public int GateId;
    public bool Open;
    public byte OwnerFactionId;
}
