/*
 * Applies reputation rules for the two joinable factions, Order and Bandits, whose values are
 * stored on PlayerRecord as RepOrder and RepBandits. Every change goes through SetRep, which
 * clamps to ±1000 and raises ReputationChanged only when the stored value actually changes.
 * Standing maps reputation to tiers, and the hostility, trade, engagement and flag checks are
 * built on those tiers. Membership is not stored separately: Join and Leave move reputation across
 * JoinFloor and stamp FactionChangedUnix for the switch cooldown. Donations are capped per game
 * day using counters on the player.
 */
using System;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    public static class FactionService
    {
        /// <summary>
        /// Every stored or returned reputation is clamped to this range.
        /// </summary>
        public const short MinRep = -1000;
        public const short MaxRep = 1000;
        /// <summary>
        /// Standing uses these thresholds inclusively: -600 or lower is BloodEnemy, -100 or lower
        /// is Hostile, 600 or higher is Devoted, and 100 or higher is Ally.
        /// </summary>
        public const short BloodEnemyThreshold = -600;
        public const short HostileThreshold = -100;
        public const short AllyThreshold = 100;
        public const short DevotedThreshold = 600;
        /// <summary>
        /// A reputation of at least JoinFloor makes CurrentFaction report membership; Join raises
        /// the chosen faction to it and caps the opposite one at JoinPenalty.
        /// </summary>
        public const short JoinFloor = 100;
        public const short JoinPenalty = -100;
        /// <summary>
        /// CanBuyCompass requires at least this reputation with the seller's faction.
        /// </summary>
        public const short CompassRepRequired = 300;
        public const int CompassPriceTickets = 150;
        /// <summary>
        /// Caps reputation from donations per game day, and also serves as QuestRep's upper bound.
        /// </summary>
        public const int DonateDailyCap = 20;
        /// <summary>
        /// Units taken per donation; DonateRep gives nothing more past 2 items.
        /// </summary>
        public const int DonationStackSize = 2;
        /// <summary>
        /// 86400 seconds must pass after a join or leave before switching to a different faction.
        /// </summary>
        public const long FactionCooldownSeconds = 24L * 3600;

        /// <summary>
        /// A static event, so each subscriber receives changes for all players: id, faction, new
        /// value and reason.
        /// </summary>
        public static event Action<int, FactionId, short, string> ReputationChanged;

        public static string DisplayName(FactionId faction)
        {
            return faction switch
            {
                FactionId.Order => "Орден Сбежавших",
                FactionId.Bandits => "Бандиты",
                FactionId.Oversight => "Корпус Надзора",
                _ => "Вне фракций"
            };
        }

        public static string ShortName(FactionId faction)
        {
            return faction switch
            {
                FactionId.Order => "орден",
                FactionId.Bandits => "бандиты",
                FactionId.Oversight => "надзор",
                _ => "нет"
            };
        }

        /// <summary>
        /// Trims and lower-cases the input, then matches English and Russian aliases. Only Order
        /// and Bandits can be parsed, and anything else leaves None and returns false.
        /// </summary>
        public static bool TryParse(string text, out FactionId faction)
        {
            faction = FactionId.None;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "order":
                case "орден":
                case "орденцы":
                    faction = FactionId.Order;
                    return true;
                case "bandits":
                case "bandit":
                case "бандиты":
                case "бандит":
                case "ржавые":
                    faction = FactionId.Bandits;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Order and Bandits oppose each other; every other faction has no opposite.
        /// </summary>
        public static FactionId Opposite(FactionId faction)
        {
            return faction switch
            {
                FactionId.Order => FactionId.Bandits,
                FactionId.Bandits => FactionId.Order,
                _ => FactionId.None
            };
        }

        /// <summary>
        /// Returns the stored value clamped to ±1000; a null player or any faction other than Order
        /// or Bandits reads as 0.
        /// </summary>
        public static short RepOf(PlayerRecord player, FactionId faction)
        {
            if (player == null)
            {
                return 0;
            }

            return faction switch
            {
                FactionId.Order => Clamp(player.RepOrder),
                FactionId.Bandits => Clamp(player.RepBandits),
                _ => (short)0
            };
        }

        public static short Clamp(int value)
        {
            if (value < MinRep)
            {
                return MinRep;
            }

            if (value > MaxRep)
            {
                return MaxRep;
            }

            return (short)value;
        }

        /// <summary>
        /// Ignores null players and non-joinable factions. It returns without raising the event
        /// when the clamped value equals the stored one, so repeated writes at the cap are silent.
        /// </summary>
        public static void SetRep(PlayerRecord player, FactionId faction, int value, string reason = "")
        {
            if (player == null)
            {
                return;
            }

            if (faction != FactionId.Order && faction != FactionId.Bandits)
            {
                return;
            }

            short clamped = Clamp(value);
            if (faction == FactionId.Order)
            {
                if (player.RepOrder == clamped)
                {
                    return;
                }

                player.RepOrder = clamped;
            }
            else
            {
                if (player.RepBandits == clamped)
                {
                    return;
                }

                player.RepBandits = clamped;
            }

            ReputationChanged?.Invoke(player.Id, faction, clamped, reason ?? string.Empty);
        }

        /// <summary>
        /// Adds to the clamped current value: 990 + 30 = 1020 is stored as 1000.
        /// </summary>
        public static void AddRep(PlayerRecord player, FactionId faction, int delta, string reason)
        {
            if (player == null || delta == 0)
            {
                return;
            }

            if (faction != FactionId.Order && faction != FactionId.Bandits)
            {
                return;
            }

            short current = RepOf(player, faction);
            SetRep(player, faction, current + delta, reason);
        }

        /// <summary>
        /// Boundaries: -100 is Hostile and -99 Neutral, while 99 is Neutral and 100 Ally.
        /// </summary>
        public static FactionStanding Standing(short rep)
        {
            if (rep <= BloodEnemyThreshold)
            {
                return FactionStanding.BloodEnemy;
            }

            if (rep <= HostileThreshold)
            {
                return FactionStanding.Hostile;
            }

            if (rep >= DevotedThreshold)
            {
                return FactionStanding.Devoted;
            }

            if (rep >= AllyThreshold)
            {
                return FactionStanding.Ally;
            }

            return FactionStanding.Neutral;
        }

        public static string StandingName(short rep)
        {
            return Standing(rep) switch
            {
                FactionStanding.BloodEnemy => "кровник",
                FactionStanding.Hostile => "враждебный",
                FactionStanding.Ally => "свой",
                FactionStanding.Devoted => "посвящённый",
                _ => "нейтрал"
            };
        }

        /// <summary>
        /// These checks compare FactionStanding values by their numeric order, so they depend on
        /// how that enum is declared.
        /// </summary>
        public static bool IsHostile(PlayerRecord player, FactionId faction) => Standing(RepOf(player, faction)) <= FactionStanding.Hostile;

        public static bool IsFriendly(PlayerRecord player, FactionId faction) => Standing(RepOf(player, faction)) >= FactionStanding.Ally;

        public static bool IsBloodEnemy(PlayerRecord player, FactionId faction) => Standing(RepOf(player, faction)) <= FactionStanding.BloodEnemy;

        /// <summary>
        /// None and Oversight never engage, and neither does a player whose body is at 0 HP or
        /// less. Otherwise engagement happens on aggression or hostile standing.
        /// </summary>
        public static bool ShouldEngage(PlayerRecord player, FactionId faction, bool playerAggressed)
        {
            if (player == null || faction == FactionId.None || faction == FactionId.Oversight)
            {
                return false;
            }

            if (player.Body != null && player.Body.Hp <= 0f)
            {
                return false;
            }

            return playerAggressed || IsHostile(player, faction);
        }

        public static bool CanTrade(PlayerRecord player, FactionId faction) => IsFriendly(player, faction);

        public static bool CanUseMedic(PlayerRecord player, FactionId faction) => IsFriendly(player, faction);

        /// <summary>
        /// Bits: 0x01 Order ally or better, 0x02 Order hostile or worse, 0x04 and 0x08 the same for
        /// Bandits. Both bits of one faction can never be set together.
        /// </summary>
        public static byte StandingFlags(PlayerRecord player)
        {
            byte flags = 0;
            if (player == null)
            {
                return flags;
            }

            FactionStanding order = Standing(player.RepOrder);
            FactionStanding bandits = Standing(player.RepBandits);
            if (order >= FactionStanding.Ally)
            {
                flags |= 0x01;
            }

            if (order <= FactionStanding.Hostile)
            {
                flags |= 0x02;
            }

            if (bandits >= FactionStanding.Ally)
            {
                flags |= 0x04;
            }

            if (bandits <= FactionStanding.Hostile)
            {
                flags |= 0x08;
            }

            return flags;
        }

        /// <summary>
        /// Keeps any higher reputation, so joining Order from 250 leaves 250, while Bandits at 40
        /// drops to -100. A nowUnix of 0 leaves the cooldown stamp untouched.
        /// </summary>
        public static void Join(PlayerRecord player, FactionId faction, string reason = "вступление", long nowUnix = 0)
        {
            if (player == null)
            {
                return;
            }

            if (faction != FactionId.Order && faction != FactionId.Bandits)
            {
                return;
            }

            FactionId opposite = Opposite(faction);
            short repFaction = RepOf(player, faction);
            short repOpposite = RepOf(player, opposite);
            SetRep(player, faction, System.Math.Max(repFaction, JoinFloor), reason);
            SetRep(player, opposite, System.Math.Min(repOpposite, JoinPenalty), reason);
            if (nowUnix > 0)
            {
                player.FactionChangedUnix = nowUnix;
            }
        }

        /// <summary>
        /// Resets only the current faction's reputation to 0; the opposite faction keeps whatever
        /// penalty it had.
        /// </summary>
        public static void Leave(PlayerRecord player, string reason = "выход", long nowUnix = 0)
        {
            if (player == null)
            {
                return;
            }

            FactionId current = CurrentFaction(player);
            if (current == FactionId.None)
            {
                return;
            }

            SetRep(player, current, 0, reason);
            if (nowUnix > 0)
            {
                player.FactionChangedUnix = nowUnix;
            }
        }

        /// <summary>
        /// Order is checked first, so if both values are at or above 100, Order is reported.
        /// </summary>
        public static FactionId CurrentFaction(PlayerRecord player)
        {
            if (player == null)
            {
                return FactionId.None;
            }

            if (RepOf(player, FactionId.Order) >= JoinFloor)
            {
                return FactionId.Order;
            }

            if (RepOf(player, FactionId.Bandits) >= JoinFloor)
            {
                return FactionId.Bandits;
            }

            return FactionId.None;
        }

        /// <summary>
        /// A stamp of 0 or less means no cooldown. Example: a change at t and now at t + 3600
        /// leaves 82800 seconds. A clock behind the stamp yields the full 86400.
        /// </summary>
        public static long CooldownRemaining(PlayerRecord player, long nowUnix)
        {
            if (player == null || player.FactionChangedUnix <= 0)
            {
                return 0;
            }

            long elapsed = nowUnix - player.FactionChangedUnix;
            if (elapsed >= FactionCooldownSeconds)
            {
                return 0;
            }

            return FactionCooldownSeconds - System.Math.Max(0L, elapsed);
        }

        /// <summary>
        /// Switching is allowed once the cooldown ends, or at any time when the target is the
        /// player's current faction.
        /// </summary>
        public static bool CanSwitch(PlayerRecord player, FactionId target, long nowUnix, out long remainingSeconds)
        {
            remainingSeconds = CooldownRemaining(player, nowUnix);
            if (remainingSeconds <= 0)
            {
                return true;
            }

            if (player != null && target != FactionId.None && target == CurrentFaction(player))
            {
                return true;
            }

            return false;
        }

        public static void ResetFactionCooldown(PlayerRecord player)
        {
            if (player == null)
            {
                return;
            }

            player.FactionChangedUnix = 0;
        }

        /// <summary>
        /// Remaining seconds are dropped: 82800 formats as 23 hours 0 minutes, and 59 as 0 minutes.
        /// </summary>
        public static string FormatCooldown(long seconds)
        {
            if (seconds <= 0)
            {
                return "готово";
            }

            long hours = seconds / 3600;
            long minutes = seconds % 3600 / 60;
            if (hours <= 0)
            {
                return $"{minutes} мин";
            }

            return $"{hours} ч {minutes} мин";
        }

        /// <summary>
        /// Killing an NPC of a faction the player is friendly with costs 20 reputation with that
        /// faction. Otherwise roll is clamped to 2..5 and awarded to the opposite faction, leaving
        /// the victim's faction unchanged. The return is the intended delta, even if clamping at
        /// ±1000 changed less.
        /// </summary>
        public static short OnNpcKilled(PlayerRecord killer, FactionId victimFaction, int roll = 3)
        {
            if (killer == null || victimFaction == FactionId.None || victimFaction == FactionId.Oversight)
            {
                return 0;
            }

            if (IsFriendly(killer, victimFaction))
            {
                AddRep(killer, victimFaction, -20, "убийство союзного NPC");
                return -20;
            }

            int reward = System.Math.Max(2, System.Math.Min(5, roll));
            FactionId opposite = Opposite(victimFaction);
            AddRep(killer, opposite, reward, "убийство враждебного NPC");
            return (short)reward;
        }

        /// <summary>
        /// One item gives 1 and two or more give 2; zero or negative counts also give 1.
        /// </summary>
        public static short DonateRep(int itemCount)
        {
            return (short)System.Math.Min(2, System.Math.Max(1, itemCount));
        }

        /// <summary>
        /// A new gameDay resets the daily counter. Example: 19 already earned today and 5 items
        /// donated gives min(2, 1) = 1. The counter grows by the full gain even if AddRep clamps at
        /// 1000.
        /// </summary>
        public static int AwardDonation(PlayerRecord player, FactionId faction, int itemCount, int gameDay)
        {
            if (player == null || itemCount <= 0)
            {
                return 0;
            }

            if (faction != FactionId.Order && faction != FactionId.Bandits)
            {
                return 0;
            }

            if (player.DonateRepDay != gameDay)
            {
                player.DonateRepDay = gameDay;
                player.DonateRepToday = 0;
            }

            int available = System.Math.Max(0, DonateDailyCap - player.DonateRepToday);
            if (available <= 0)
            {
                return 0;
            }

            int gain = System.Math.Min(DonateRep(itemCount), available);
            AddRep(player, faction, gain, "донат припасов");
            player.DonateRepToday += gain;
            return gain;
        }

        public static short QuestRep(int rep)
        {
            // Quest rewards are held to 10..20.
            return (short)System.Math.Min(DonateDailyCap, System.Math.Max(10, rep));
        }

        public static short SkirmishHelperRep() => 2;

        /// <summary>
        /// Only Order and Bandits sell the compass; the error text reports the required and current
        /// reputation.
        /// </summary>
        public static bool CanBuyCompass(PlayerRecord player, FactionId faction, out string error)
        {
            error = string.Empty;
            if (player == null)
            {
                error = "Профиль не найден.";
                return false;
            }

            if (faction != FactionId.Order && faction != FactionId.Bandits)
            {
                error = "Компас продают только лидеры Ордена и Бандитов.";
                return false;
            }

            short rep = RepOf(player, faction);
            if (rep < CompassRepRequired)
            {
                error = $"Нужна репутация {CompassRepRequired} у {DisplayName(faction)} (сейчас {rep}).";
                return false;
            }

            return true;
        }
    }
}
