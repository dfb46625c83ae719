using System;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    [Serializable]
    public sealed class GateRecord
    {
        public int GateId;
        /// <summary>
        /// Hinge or left post; the boom or leaf runs BoomLength from here along the snapped Yaw.
        /// </summary>
        public Vec3 Position;
        public float Yaw;
        public byte OwnerFactionId;
        public bool StartOpen;
        /// <summary>
        /// 0.2 or less falls back to 4.4.
        /// </summary>
        public float BoomLength;
        public bool CheckpointGate;
        public int ControlPointId;
        public bool Door;
        public float DoorSwing;
        /// <summary>
        /// 0.5 or less falls back to 2.35.
        /// </summary>
        public float DoorHeight;
        public bool DoorCanvas;
        /// <summary>
        /// Two or more leaves make a camp gate: double doors, or a sliding panel with GateStyle 2.
        /// </summary>
        public int LeafCount;
        public byte GateStyle;
        public byte MaterialStyle;
        public bool BarbedWire;

        /// <summary>
        /// Wall gates of the camps: doors with two or more leaves, as opposed to single doors and
        /// booms.
        /// </summary>
        public bool IsMassiveGate { get { return Door && LeafCount >= 2; } }
    }
}
