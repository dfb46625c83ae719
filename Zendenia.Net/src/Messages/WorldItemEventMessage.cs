/*
 * Per-item change to world items, identified by NetId. Kind selects spawn or remove, and the other
 * fields describe the item's type, count and placement.
 */
using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>WorldItemEventMessage kinds.</summary>
public static class WorldItemEventKind
{
    public const byte Spawn = 0;
    public const byte Remove = 1;
}

/// <summary>Server→client: world item spawn/remove events.</summary>
public struct WorldItemEventMessage : NetworkMessage
{
    public byte Kind;
    public uint NetId;
    public string ItemId;
    public int Count;
    public Vector3 Position;
    public float Yaw;
}
