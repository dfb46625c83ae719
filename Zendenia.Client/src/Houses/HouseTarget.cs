/*
 * Describes a targetable part of a house: Kind tags it, while one flat set of fields covers doors,
 * structures, fuel, water, containers, ids and world position.
 */
using Zendenia.Core.Inventory;
using UnityEngine;

namespace Zendenia.Client.Houses
{
    public enum HouseTargetKind
    {
        /// <summary>
        /// None is 0, so a default HouseTarget has Kind None.
        /// </summary>
        None,
        Door,
        Container,
        Barrel,
        Stall,
        Module
    }

    public struct HouseTarget
    {
        public HouseTargetKind Kind;
        public int HouseId;
        public int OwnerId;
        public int TargetId;
        public bool HasAccess;
        public bool DoorOpen;
        public bool DoorBroken;
        public float DoorHp;
        public int DoorTier;
        public int Water;
        public HouseStructureKind StructureKind;
        public int Fuel;
        public bool Lit;
        public float Hp;
        public string ContainerType;
        public string ContainerDisplayName;
        public Vector3 Position;
    }
}
