using Zendenia.Core.Combat;
using Zendenia.Core.Math;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>Faction ids: Order, Bandits, Oversight, or none.</summary>
    public enum FactionId : byte
    {
        None = 0,
        /// <summary>Same value as None: no faction.</summary>
        Neutral = None,
        Order = 1,
        Bandits = 2,
        Oversight = 3
    }

    /// <summary>Per-person standing band toward a faction.</summary>
    public enum FactionStanding : sbyte
    {
        BloodEnemy = -3,
        Hostile = -2,
        Neutral = 0,
        Ally = 2,
        Devoted = 3
    }
}
