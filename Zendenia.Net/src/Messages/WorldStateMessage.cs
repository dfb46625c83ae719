using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: server-authoritative world simulation state.</summary>
public struct WorldStateMessage : NetworkMessage
{
    /// <summary>
    /// Fractional hours, e.g. 13.5 is 13:30.
    /// </summary>
    public float GameHour;   // 0..24 game clock
    public byte Weather;     // 0 clear, 1 overcast, 2 rain, 3 fog (weather)
    public bool Curfew;      // curfew in effect
}
