using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Chat channel ids.</summary>
public static class ChatChannel
{
    /// <summary>
    /// Sent as a raw byte in ChatMessage.Channel; changing a value breaks the channel mapping for
    /// clients built with the old one.
    /// </summary>
    public const byte World = 0;
    public const byte System = 1;
    public const byte Party = 2;
    public const byte Admin = 3;
}

/// <summary>A chat line, either relayed player voice or a server system note.</summary>
public struct ChatMessage : NetworkMessage
{
    public byte Channel;
    public string Sender;
    public string Text;
}
