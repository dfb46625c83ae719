using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

[System.Serializable]
public struct NpcNet
{
    public int NpcId;
    public byte FactionId;
    public byte Role;
    public Vector3 Position;
    public byte YawDeg;
    public short Hp;
    /// <summary>
    /// Dead and Captured are states here, so a snapshot can list NPCs that are not active.
    /// </summary>
    public byte State; // 0 Patrol, 1 Alert, 2 Dead, 3 Captured
}

/// <summary>Server→client: full NPC list on connect.</summary>
public struct NpcSnapshotMessage : NetworkMessage
{
    public NpcNet[] Npcs;
}
