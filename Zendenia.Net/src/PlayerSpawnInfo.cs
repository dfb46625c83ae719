using UnityEngine;

namespace Zendenia.Net;

/// <summary>Spawn info for a player: position, identity, role and yaw.</summary>
public struct PlayerSpawnInfo
{
    /// <summary>
    /// Plain struct, not a NetworkMessage, so Mirror cannot send it as a message by itself.
    /// </summary>
    public Vector3 Position;
    public int PlayerId;
    public string DisplayName;
    public byte Role;
    public float Yaw;
}
