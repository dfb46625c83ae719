/*
 * Movement input fields (axes, yaw, jump, run, crouch, fly with vertical input) and the result of
 * a raycast: point, normal, distance and box index.
 */
using System;
using Newtonsoft.Json;
using Zendenia.Core.Math;
using Zendenia.Core.Model;

namespace Zendenia.Core.Physics
{
    [Serializable]
    public struct MoveInput
    {
        public float MoveX;
        public float MoveZ;
        public bool Jump;
        public bool Run;
        public float Yaw;
        public bool Fly;
        public float Up;
        public bool Crouch;
    }

    public struct RaycastHit
    {
        public Vec3 Point;
        public Vec3 Normal;
        public float Distance;
        public int BoxIndex;
    }
}
