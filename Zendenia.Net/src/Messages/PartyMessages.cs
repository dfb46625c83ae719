using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Party action verbs.</summary>
public static class PartyAction
{
    /// <summary>
    /// Verbs travel as bytes; new verbs need fresh numbers so existing ones keep their meaning.
    /// </summary>
    public const byte Create = 0;  // create if not in a party (server generates the id)
    public const byte Invite = 1;  // invite a player by name (or by id, via the nearby list)
    public const byte Accept = 2;  // accept a pending invite (constrained: see pending invite)
    public const byte Decline = 3; // decline / cancel a pending invite
    public const byte Leave = 4;   // leave the current party
    public const byte Kick = 5;    // kick a member by id (leader only)
    public const byte Promote = 6; // transfer leadership by id (leader only)
    public const byte Disband = 7; // disband the party (leader only)
    public const byte ToggleFriendlyFire = 8; // party-wide friendly-fire toggle (leader only)
    public const byte ToggleHouseShare = 9;   // toggle own house-area share (leader only)
}

/// <summary>A pending party invite, or its clearing.</summary>
public struct PartyInviteMessage : NetworkMessage
{
    /// <summary>
    /// When Clear is set the invite is withdrawn, and the other fields are not needed.
    /// </summary>
    public bool Clear;
    public int FromId;
    public string FromName;
    public string PartyId;
    public float ExpiresIn;
}

/// <summary>One member as sent to clients (compact, plain data).</summary>
[System.Serializable]
public struct PartyMemberNet
{
    public int PlayerId;
    public string Name;
    public float Hp;        // 0..100, approximate
    public float Food;      // 0..100, approximate
    public bool IsLeader;
    public bool HouseShared;
    public bool Online;
    /// <summary>
    /// Compared as text, so the three literal strings must match on both ends.
    /// </summary>
    public string Status;   // "Alive" | "Dead" | "out of range"
}

/// <summary>
/// Party state; LeaderId and each member's IsLeader both mark the leader.
/// </summary>
public struct PartyStateMessage : NetworkMessage
{
    public bool InParty;
    public string PartyId;
    public int LeaderId;
    public bool FriendlyFire;
    public PartyMemberNet[] Members;
}
