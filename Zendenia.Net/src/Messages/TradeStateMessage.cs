using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: open trader stock + sell rows for the caller.</summary>
public struct TradeStateMessage : NetworkMessage
{
    public bool Close;
    public uint TraderNetId;
    public byte TraderKind;
    public string Title;
    public int Wallet;
    public int HousesOwned;
    public string EconomyNote;
    public NetTradeStock[] Stock;
    /// <summary>
    /// Stock and Sell are separate lists: what the trader offers, and what the caller can sell.
    /// </summary>
    public NetTradeSell[] Sell;
}
