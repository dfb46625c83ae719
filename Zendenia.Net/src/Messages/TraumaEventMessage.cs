using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Trauma action codes.</summary>
public static class TraumaAction
{
    public const byte Applied = 0;
    public const byte Healed = 1;
}

/// <summary>Server→client: trauma applied/healed for a player.</summary>
public struct TraumaEventMessage : NetworkMessage
{
    public byte Trauma;
    /// <summary>
    /// Holds a TraumaAction value; Trauma is a separate one-byte code.
    /// </summary>
    public byte Action;
    public int PlayerId;
}
