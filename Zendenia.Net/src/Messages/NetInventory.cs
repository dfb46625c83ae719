/*
 * Plain item DTOs shared by several messages: a bare item stack, a trader stock row with price and
 * market flags, and a sell row tied to an inventory slot.
 */
using Mirror;

namespace Zendenia.Net.Messages;

[System.Serializable]
public struct NetItemStack
{
    public string ItemId;
    public int Count;
}

[System.Serializable]
public struct NetTradeStock
{
    public int Slot;
    public string ItemId;
    public int Count;
    public int MaxCount;
    public int UnitPrice;
    public byte Category;
    public bool Shortage;
    public bool Surplus;
    public string CategoryName;
}

[System.Serializable]
public struct NetTradeSell
{
    public int InventorySlot;
    public string ItemId;
    public int Count;
    public int UnitPrice;
}
