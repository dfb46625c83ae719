/*
 * NPC event codes and one shared message shape. Kind decides which fields matter, so a single
 * struct covers shots, deaths, skirmishes and speech.
 */
using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>NPC event-kind codes.</summary>
public static class NpcEventKind
{
    /// <summary>
    /// Codes run from 0 to 8 and travel as the Kind byte, so server and client must agree on each
    /// value.
    /// </summary>
    public const byte Shot = 0;
    public const byte Hit = 1;
    public const byte Death = 2;
    public const byte Respawn = 3;
    public const byte SkirmishStart = 4;
    public const byte SkirmishEnd = 5;
    public const byte Say = 6;
    public const byte SkirmishShot = 7;
    public const byte Melee = 8;
}

/// <summary>Server→client: NPC event (shot, hit, death, respawn, skirmish, say, melee).</summary>
public struct NpcEventMessage : NetworkMessage
{
    public byte Kind;
    public int NpcId;
    public int TargetId;
    public Vector3 Position;
    public Vector3 TargetPosition;
    public string Text;
}
