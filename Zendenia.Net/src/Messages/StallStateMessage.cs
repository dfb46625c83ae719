/*
 * Player stall view sent to the client. House and structure ids locate the stall, and
 * NetStallListing rows give each item with its price and currency.
 */
using Mirror;

namespace Zendenia.Net.Messages;

[System.Serializable]
public struct NetStallListing
{
    public string ItemId;
    public int Count;
    public int Price;
    public string CurrencyId;
}

/// <summary>Server→client: the open player stall's contents.</summary>
public struct StallStateMessage : NetworkMessage
{
    public bool Close;
    public int HouseId;
    public int StructureId;
    public uint Version;
    public bool IsOwner;
    public int TaxPercent;
    public int PayoutCount;
    public string PayoutCurrencyId;
    public NetStallListing[] Listings;
}
