/*
 * Mirror message for one camp's alert level and the hit points of each of its barricades.
 */
using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: camp alert + per-barricade HP.</summary>
public struct CampStateMessage : NetworkMessage
{
    public byte CampId;
    public byte OwnerFactionId;
    public byte AlertLevel;
    public short[] BarricadeHp;
}
