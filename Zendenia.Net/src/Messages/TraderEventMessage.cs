/*
 * Mobile trader lifecycle events. One message shape uses a Kind code for spawn, update and
 * despawn, and identifies the trader by NetId.
 */
using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>TraderEventMessage kinds.</summary>
public static class TraderEventKind
{
    public const byte Spawn = 0;
    public const byte Update = 1;
    public const byte Despawn = 2;
}

/// <summary>Server→client: mobile trader spawn/move/despawn.</summary>
public struct TraderEventMessage : NetworkMessage
{
    public byte Kind;
    public uint NetId;
    public byte TraderKind;
    public Vector3 Position;
    public Vector3 RouteEnd;
    public float Yaw;
}
