/*
 * Applies HP damage to a player, with a friendly-fire gate. Both TryDamage overloads first ask
 * WouldBlock, which consults the two caller-supplied delegates. They then subtract from the
 * victim's HP, clamp it to 0–100, and optionally roll a wound when the victim survives.
 */
using System;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    // HP damage rules with alliance-aware Friendly Fire toggle.
    public sealed class DamageService
    {
        // Caller passes a delegate that checks alliance + leader ff-state.
        // Without an alliance wire-up every victim is treated as an enemy.
        public Func<int, int, bool> AreAllied;
        /// <summary>
        /// When this is null, friendly fire counts as off and allied hits are blocked.
        /// </summary>
        public Func<int, int, bool> FriendlyFireAllowed;

        /// <summary>
        /// Ids of 0 or below and self-hits are never blocked. Only a pair that AreAllied confirms
        /// can be blocked.
        /// </summary>
        public bool WouldBlock(int attackerId, int victimId)
        {
            if (attackerId <= 0 || victimId <= 0 || attackerId == victimId)
            {
                return false;
            }

            bool allied = AreAllied != null && AreAllied(attackerId, victimId);
            if (!allied)
            {
                return false;
            }

            return FriendlyFireAllowed == null || !FriendlyFireAllowed(attackerId, victimId);
        }

        /// <summary>
        /// Passes a zero seed and canWound false, so this overload never wounds.
        /// </summary>
        public bool TryDamage(PlayerRecord victim, int attackerId, float amount, out string error)
        {
            byte addedWound;
            return TryDamage(victim, attackerId, amount, out error, 0UL, false, out addedWound);
        }

        public bool TryDamage(PlayerRecord victim, int attackerId, float amount, out string error, ulong traumaSeed, bool canWound, out byte traumaAdded)
        {
            error = string.Empty;
            traumaAdded = 0;
            if (victim == null)
            {
                error = "Цель не найдена.";
                return false;
            }

            // Zero or negative amounts are refused, so damage can never raise HP.
            if (amount <= 0f)
            {
                error = "Урон должен быть положительным.";
                return false;
            }

            // A blocked hit leaves HP unchanged and reports the friendly-fire message.
            if (WouldBlock(attackerId, victim.Id))
            {
                error = "Friendly Fire выключен лидером отряда — урон по союзнику отменён.";
                return false;
            }

            // A victim without a body gets a new default one before the damage is applied.
            if (victim.Body == null)
            {
                victim.Body = new BodyState();
            }

            victim.Body.Hp = Clamp(victim.Body.Hp - amount);
            // A wound needs canWound, a nonzero seed and HP still above 0, so a killing blow adds
            // none.
            if (canWound && traumaSeed != 0UL && victim.Body.Hp > 0f)
            {
                traumaAdded = TraumaSystem.RollWound(victim.Body, traumaSeed);
            }

            return true;
        }

        private static float Clamp(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }

            return value > 100f ? 100f : value;
        }
    }
}
