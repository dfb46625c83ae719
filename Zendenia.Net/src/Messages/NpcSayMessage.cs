using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>NPC say kinds.</summary>
public static class NpcSayKind
{
    public const byte FactionNpc = 0;
    public const byte Trader = 1;
}

/// <summary>Server→client: one NPC/trader quip barked near a player (far less often than radio chatter).</summary>
public struct NpcSayMessage : NetworkMessage
{
    public int NpcId;
    /// <summary>
    /// Holds an NpcSayKind value, telling a faction NPC line from a trader line.
    /// </summary>
    public byte Kind;
    public string NpcName;
    public string Text;
    public Vector3 Position;
}
