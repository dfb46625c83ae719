using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: a short system/ops notification.</summary>
public struct NotificationMessage : NetworkMessage
{
    /// <summary>
    /// Plain text only; no channel or sender travels with it.
    /// </summary>
    public string Text;
}
