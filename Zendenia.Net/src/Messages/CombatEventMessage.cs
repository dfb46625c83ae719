using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>CombatEventMessage kinds.</summary>
public static class CombatEventKind
{
    public const byte Melee = 0;
    public const byte Shot = 1;
    public const byte Reload = 2;
}

/// <summary>Server→client: visual/audio cue for a melee swing, a gunshot, or a reload.</summary>
public struct CombatEventMessage : NetworkMessage
{
    /// <summary>
    /// Holds a CombatEventKind value; other values are not defined.
    /// </summary>
    public byte Kind;
    /// <summary>
    /// The sign separates players from NPCs, so player ids must stay non-negative for this to hold.
    /// </summary>
    public int AttackerId;    // player id, or a negative NPC id
    public string WeaponId;
    public Vector3 Origin;    // attacker / muzzle position
    public Vector3 End;       // ray end / strike point (unused for reload charges)
    public bool Hit;
    public bool Blocked;      // melee strike blocked by RES_BLOCK
    public bool Killed;
    public int TargetId;      // non-zero when the target was an NPC
    public bool TargetIsNpc;
    public float Duration;    // reload charge length, seconds
}
