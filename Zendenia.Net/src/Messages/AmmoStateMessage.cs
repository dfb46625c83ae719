/*
 * Mirror message holding one snapshot of weapon and ammo state; Mirror's generated serializer
 * writes these public fields in declaration order, so both ends need this same layout.
 */
using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: current weapon + magazine + reload state for the HUD.</summary>
public struct AmmoStateMessage : NetworkMessage
{
    public bool HasWeapon;
    public string WeaponId;
    public bool Melee;
    public int Loaded;
    public int Magazine;
    public string AmmoItemId;
    public int Reserve;
    public float Durability;
    public float CooldownSeconds;
    public bool Reloading;
    public float ReloadDuration;
}
