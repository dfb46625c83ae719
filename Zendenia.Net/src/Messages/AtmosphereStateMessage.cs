using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>
/// Serializable is for Unity's own serializer; Mirror writes the public fields in order.
/// </summary>
[System.Serializable]
public struct PatrolNet
{
    public int Id;
    public Vector3 Position;
    public float Yaw;
    /// <summary>
    /// State and Role are one-byte codes; only the listed values are defined.
    /// </summary>
    public byte State; // 0 patrol, 1 alert
    public byte Role;  // 0 foot, 1 mounted
}

[System.Serializable]
public struct SearchlightNet
{
    public Vector3 Position; // tower base
    public int Index;
    public float Yaw;   // degrees
    public float Pitch; // degrees down
    public bool Tracking;
}

/// <summary>Server→client: patrol positions + tower beams.</summary>
public struct AtmosphereStateMessage : NetworkMessage
{
    public bool Curfew;
    public PatrolNet[] Patrols;
    public SearchlightNet[] Towers;
}
