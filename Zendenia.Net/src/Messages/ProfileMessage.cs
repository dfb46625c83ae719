using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>
/// Server → client: identity + latched preferences restored at login.
/// </summary>
public struct ProfileMessage : NetworkMessage
{
    public string PlayerId;
    public string Token;
    public string Name;
    /// <summary>
    /// One byte, as in AuthResponseMessage and PlayerSpawnInfo.
    /// </summary>
    public byte Role;
    public bool IntroSeen;
    public int CameraMode;
}
