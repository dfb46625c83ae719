using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: contents of the caller's open standing container.
/// The whole slot array is swapped on every change.</summary>
public struct ContainerStateMessage : NetworkMessage
{
    public bool Close;
    public int HouseId;
    public int ContainerId;
    /// <summary>
    /// A string name, not a byte code, so it must match the ContainerType names on both ends.
    /// </summary>
    public string Type;        // ContainerType of the open container
    public int SlotCount;
    public bool OwnerOnly;
    public uint Version;       // HouseContainer.Version at snapshot time
    public NetItemStack[] Slots;
}
