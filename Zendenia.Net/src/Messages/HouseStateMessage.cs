/*
 * Describes claimed houses for the client as nested plain structs. A HouseNetInfo holds door
 * state, bounds, guest ids, and arrays of containers and structures. HouseStateMessage carries a
 * batch of these alongside a Reset flag.
 */
using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>
/// The Serializable attribute lets Unity's own serializer handle these structs as well. Mirror
/// still sends their public fields in declaration order.
/// </summary>
[System.Serializable]
public struct HouseContainerNet
{
    public int Id;
    public string Type; // ContainerType
    public Vector3 Position;
    public float Yaw;
    public uint Version;
    public int SlotCount;
    public bool OwnerOnly;
}

[System.Serializable]
public struct HouseStructureNet
{
    public int Id;
    public byte Kind; // 0 none, 1 workbench, 2 stove, 3 bench, 4 bed, 5 stall
    public Vector3 Position;
    public float Yaw;
    public int Water;
    public int Fuel;
    public bool Lit;
    public float Hp;
    public uint Version;
}

[System.Serializable]
public struct HouseNetInfo
{
    public int HouseId;
    public int OwnerId;
    public uint BuildingId;
    public int DoorTier;
    public bool DoorOpen;
    public bool DoorBroken;
    public float DoorHp;
    public Vector3 DoorPosition;
    public byte DoorFacing; // 0..3 world N/E/S/W
    public float DoorWidth;
    public float DoorHeight;
    public Vector3 BoundsMin;
    public Vector3 BoundsMax;
    public int[] Guests;
    /// <summary>
    /// Containers and Structures are arrays nested inside each house, so one house's size on the
    /// wire grows with how many of each it holds.
    /// </summary>
    public HouseContainerNet[] Containers;
    public HouseStructureNet[] Structures;
}

/// <summary>Server→client: claimed houses.</summary>
public struct HouseStateMessage : NetworkMessage
{
    public bool Reset;
    public HouseNetInfo[] Houses;
}
