using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Client→server: a chat line on the player's current radio channel.</summary>
public struct RadioChatInputMessage : NetworkMessage
{
    /// <summary>
    /// No channel field; the line goes out on the sender's current radio channel.
    /// </summary>
    public string Text;
}

/// <summary>
/// Server→client: a radio line delivered to the players who can hear it.
/// </summary>
public struct RadioChatMessage : NetworkMessage
{
    public byte Channel;
    public string Speaker;
    public string Text;
    public bool Npc;
}
