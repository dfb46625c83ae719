using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Client→server: ask to read a USR note that sits in the caller's own inventory.</summary>
public struct NoteReadRequestMessage : NetworkMessage
{
    /// <summary>
    /// Index into the caller's own inventory, not an item id.
    /// </summary>
    public int Slot;
}

/// <summary>
/// Server→client: the full text of a USR note, with the cache it points to
/// (id and X/Z position) when <see cref="HasCache"/> is set.
/// </summary>
public struct NoteTextMessage : NetworkMessage
{
    public string Text;
    public int CacheId;
    /// <summary>
    /// X and Z only have meaning while HasCache is set; no height is sent.
    /// </summary>
    public float X;
    public float Z;
    public bool HasCache;
}
