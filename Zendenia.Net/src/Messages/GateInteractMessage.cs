using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Client → server: toggle state of a gate trigger.</summary>
public struct GateInteractMessage : NetworkMessage
{
    /// <summary>
    /// Carries no desired state; the server flips whatever state the gate is in.
    /// </summary>
    public int GateId;
}
