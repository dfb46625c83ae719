using Mirror;

namespace Zendenia.Net.Auth;

/// <summary>Server → client reply to <see cref="AuthRequestMessage"/>.</summary>
public struct AuthResponseMessage : NetworkMessage
{
    /// <summary>
    /// One byte, so at most 256 result codes including 0.
    /// </summary>
    public byte Code;            // 0 = ok, else <see cref="AuthResult"/>
    public string Message;       // human-readable detail
    public int PlayerId;
    public string Token;
    public string Name;
    public byte Role;
    public bool IntroSeen;
    public int CameraMode;
    public bool IsNewPlayer;
    public long WorldSeed;
    /// <summary>
    /// Example: QueuePosition 3 with QueueTotal 10 means two players are ahead of this one.
    /// </summary>
    public int QueuePosition;    // 1-based position in login queue (0 if dequeued)
    public int QueueTotal;       // total players waiting in queue
}
