/*
 * Compact per-NPC update whose yaw fits in one byte and hit points in a short, keeping each delta
 * small.
 */
using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: one NPC's position/yaw/state/hp update.</summary>
public struct NpcDeltaMessage : NetworkMessage
{
    public int NpcId;
    public Vector3 Position;
    public byte YawDeg;
    public byte State;
    public short Hp;
}
