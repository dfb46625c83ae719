using Mirror;
using System;

namespace Zendenia.Net.Messages;

/// <summary>Quest type codes.</summary>
public static class QuestType
{
    public const byte Deliver = 0;
    public const byte Collect = 1;
    public const byte Eliminate = 2;
}

/// <summary>Quest state codes.</summary>
public static class QuestStateKind
{
    /// <summary>
    /// States are compared by number, as in State &gt; Offered, so new states must not be inserted
    /// between existing values.
    /// </summary>
    public const byte None = 0;
    public const byte Offered = 1;
    public const byte Active = 2;
    public const byte Ready = 3;
    public const byte Expired = 4;
    public const byte Completed = 5;
}

/// <summary>A quest offer from an NPC.</summary>
[Serializable]
public struct QuestNet
{
    /// <summary>
    /// Byte id with 0 meaning none, so at most 255 real quest ids.
    /// </summary>
    public byte QuestId;
    public byte Type;             // QUEST_DELIVER/COLLECT/ELIMINATE
    public string Title;
    public string Description;
    public string TargetItemId;   // for deliver/collect
    public byte TargetCount;      // for deliver/collect/eliminate
    public byte TargetFaction;    // for eliminate
    public short Talons;
    public string RewardItemId;   // may be empty
    public byte RewardCount;
    /// <summary>
    /// Unsigned, so this field can never carry a reputation loss.
    /// </summary>
    public byte Rep;
    /// <summary>
    /// A short holds up to 32767 game minutes, about 22 game days at 1440 minutes each.
    /// </summary>
    public short DeadlineGameMinute; // absolute game-minute deadline
}

/// <summary>Server→client: a newly offered quest.</summary>
public struct QuestOfferMessage : NetworkMessage
{
    public QuestNet Quest;
}

/// <summary>Client→server: request a quest from an NPC.</summary>
public struct QuestRequestMessage : NetworkMessage
{
    public int NpcId;
}

/// <summary>Client→server: accept an offered quest.</summary>
public struct QuestAcceptMessage : NetworkMessage
{
    public byte QuestId;
}

/// <summary>Client→server: turn in an active quest.</summary>
public struct QuestTurnInMessage : NetworkMessage
{
    public int NpcId;
}

/// <summary>Server→client: quest state update (also used to light the compass).</summary>
public struct QuestStateMessage : NetworkMessage
{
    public byte QuestId;          // 0 = none
    public byte State;            // QUEST_* state codes
    public byte Type;             // QUEST_DELIVER/COLLECT/ELIMINATE (if State > offered)
    public string Title;
    public string Description;
    public string TargetItemId;
    public byte TargetCount;
    public byte Progress;
    public byte TargetFaction;
    public short Talons;
    public string RewardItemId;
    public byte RewardCount;
    public byte Rep;
    /// <summary>
    /// Example: -5 means the deadline passed five game minutes ago.
    /// </summary>
    public short MinutesLeft;     // minutes until deadline (signed for expired)
}
