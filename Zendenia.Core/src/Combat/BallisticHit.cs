/*
 * Plain result record for one hitscan trace: hit and obstacle flags, target or NPC index, distance
 * and impact point.
 */
using Zendenia.Core.Math;
using Zendenia.Core.Model;

namespace Zendenia.Core.Combat
{
    /// <summary>One resolved hitscan hit.</summary>
    public struct BallisticHit
    {
        public bool Hit;
        public bool Obstacle;
        public int TargetIndex;
        public bool IsNpc;
        public int NpcIndex;
        public float Distance;
        public Vec3 Point;
    }
}
