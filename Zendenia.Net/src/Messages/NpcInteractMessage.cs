using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>NPC interaction actions.</summary>
public static class NpcInteractAction
{
    public const byte Talk = 0;
    public const byte Donate = 1;
    public const byte Heal = 2;
    public const byte BuyCompass = 3;
}

/// <summary>Client→server: interact with an NPC.</summary>
public struct NpcInteractMessage : NetworkMessage
{
    public int NpcId;
    /// <summary>
    /// Holds an NpcInteractAction value.
    /// </summary>
    public byte Action;
}
