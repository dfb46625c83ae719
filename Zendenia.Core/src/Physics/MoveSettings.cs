namespace Zendenia.Core.Physics
{
    /// <summary>
    /// Tuning of the character mover. Speeds in m/s, lengths in metres.
    /// </summary>
    public struct MoveSettings
    {
        public float WalkSpeed;
        public float RunSpeed;
        public float FlySpeed;
        public float JumpSpeed;
        public float Gravity;
        /// <summary>Half-width of the body box.</summary>
        public float Radius;
        public float Height;
        /// <summary>Ledges up to this height are stepped onto (stair risers are 0.27).</summary>
        public float StepHeight;

        // Walk and run match the gait blend of the client rig (full run at 5.6 m/s). Radius and
        // height match WorldCollision.IsBlocked.
        public static MoveSettings Default => new MoveSettings
        {
            WalkSpeed = 3.2f,
            RunSpeed = 5.6f,
            FlySpeed = 12f,
            JumpSpeed = 5.5f,
            Gravity = 20f,
            Radius = 0.3f,
            Height = 1.7f,
            StepHeight = 0.35f
        };
    }
}
