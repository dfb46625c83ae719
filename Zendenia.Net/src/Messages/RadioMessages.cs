using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Client→server: ask to tune the hand radio to a channel.</summary>
public struct RadioTuneMessage : NetworkMessage
{
    public byte Channel;
    /// <summary>
    /// Slot travels with Channel in the request; RadioStateMessage reports only Channel.
    /// </summary>
    public byte Slot;
}

/// <summary>Server→client: the hand radio's current receive setting.</summary>
public struct RadioStateMessage : NetworkMessage
{
    public bool HasRadio;
    public byte Channel;
}
