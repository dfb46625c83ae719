using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: cache contents for the Loot panel (read-only mirror, no drag).</summary>
public struct CacheLootMessage : NetworkMessage
{
    public int CacheId;
    public NetItemStack[] Items;
    public bool HasNote;
    /// <summary>
    /// NoteText only has meaning when HasNote is set.
    /// </summary>
    public string NoteText;
    public Vector3 Position;
}
