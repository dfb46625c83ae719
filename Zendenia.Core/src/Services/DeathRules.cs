using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Centralised death/respawn rules for the Alpha. Death is triggered when the body hp
    /// reaches zero. This class only encodes the rules.
    /// </summary>
    public static class DeathRules
    {
        /// <summary>
        /// Server-side grace window for grounded loot.
        /// </summary>
        public const int GroundItemLifetimeMinutes = 10;

        /// <summary>
        /// Returns true if this player just hit zero hp and has not yet been transitioned to
        /// the dead state. The flag is sticky: a respawn wipes it.
        /// </summary>
        public static bool ShouldDie(PlayerRecord record)
        {
            // Returns true once per death: after the caller sets IsDead it stays false until
            // PrepareRespawn clears the flag. A null body never triggers death.
            return record != null && !record.IsDead && record.Body != null && record.Body.Hp <= 0f;
        }

        /// <summary>
        /// Builds a fresh body for a respawn. Position is set by the caller.
        /// </summary>
        public static BodyState FreshBody()
        {
            // Every stat starts at its best value: 100 for HP, food, warmth and morale, 0 for
            // fatigue, illness, wetness and suspicion.
            return new BodyState
            {
                Hp = 100f,
                Food = 100f,
                Warmth = 100f,
                Fatigue = 0f,
                Morale = 100f,
                Illness = 0f,
                Wet = 0f,
                Suspicion = 0f,
                // Trauma resets on respawn.
                TraumaMask = 0,
                BleedTimer = 0f,
                FractureHealTimer = 0f
            };
        }

        public static void PrepareRespawn(PlayerRecord record)
        {
            if (record == null)
            {
                return;
            }

            // The whole body is replaced, so suspicion and trauma reset together with the needs.
            // Position is left to the caller.
            record.IsDead = false;
            record.Body = FreshBody();
        }

        /// <summary>
        /// Movement and combat are blocked while dead.
        /// </summary>
        public static bool CanAct(PlayerRecord record)
        {
            // Blocks action when HP is 0 even before ShouldDie has been processed and IsDead set.
            return record != null && !record.IsDead && record.Body != null && record.Body.Hp > 0f;
        }
    }
}
