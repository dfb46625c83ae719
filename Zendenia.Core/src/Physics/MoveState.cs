using Zendenia.Core.Math;

namespace Zendenia.Core.Physics
{
    /// <summary>
    /// Character state carried between mover steps. Position is the feet.
    /// </summary>
    public struct MoveState
    {
        public Vec3 Position;
        public Vec3 Velocity;
        public bool Grounded;

        /// <summary>
        /// At rest at the given feet position; the next step finds the ground.
        /// </summary>
        public static MoveState At(Vec3 position)
        {
            return new MoveState { Position = position, Velocity = Vec3.Zero, Grounded = false };
        }
    }
}
