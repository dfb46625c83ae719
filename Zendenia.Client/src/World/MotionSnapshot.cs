/*
 * A timestamped sample of position, yaw and a one-byte state.
 */
using UnityEngine;

namespace Zendenia.Client.World
{
    public struct MotionSnapshot
    {
        public float Time;
        public Vector3 Position;
        public float Yaw;
        public byte State;
    }
}
