using System;
using Zendenia.Core.Math;
using Zendenia.Core.Model;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Deterministic trauma rules: bleeding, fractures, fall damage, first-aid.
    /// </summary>
    public static class TraumaSystem
    {
        /// <summary>
        /// Bit flags in TraumaMask: bleeding uses 1 and 2 (mask 3), fractures 4 and 8 (mask 12).
        /// </summary>
        public const byte BleedingLeg = 1;
        public const byte BleedingArm = 2;
        public const byte FractureLeg = 4;
        public const byte FractureArm = 8;
        public const byte BleedingMask = BleedingLeg | BleedingArm;
        public const byte FractureMask = FractureLeg | FractureArm;

        public const float WoundBleedChance = 0.25f;
        public const float FallFractureChance = 0.15f;
        /// <summary>Minimum fall height (metres) before fracture roll.</summary>
        public const float FallThresholdMeters = 6f;
        public const float FallSpeedThreshold = 15.5f;
        /// <summary>Seconds between bleed damage ticks.</summary>
        public const float BleedIntervalSeconds = 8f;
        /// <summary>Damage per bleed tick while bleeding.</summary>
        public const float BleedDamage = 1f;
        /// <summary>Movement multiplier applied while any fracture is active.</summary>
        public const float FractureSpeedMultiplier = 0.7f;
        /// <summary>Seconds of healing progress until a fracture heals.</summary>
        public const float FractureHealSeconds = 1200f;
        public const int EstimatedRamBytes = 64;

        /// <summary>
        /// On wound damage, optionally add one bleeding bit.
        /// Deterministic from seed; does not advance global RNG streams.
        /// </summary>
        public static byte RollWound(BodyState body, ulong seed)
        {
            if (body == null) return 0;
            // The stream constant differs from RollFall's, keeping wound and fall rolls on
            // separate streams for the same seed.
            Pcg32 rng = new Pcg32(seed, 0x000B1EEDUL);
            if (!rng.Chance(WoundBleedChance)) return 0;
            // 25% chance of a bleed, then one of the two bleed bits.
            byte bit = WoundBits[rng.Range(0, WoundBits.Length)];
            // A bit already set switches to the other one; with both set nothing changes and 0 is
            // returned, so 0 always means nothing was added.
            if ((body.TraumaMask & bit) != 0)
            {
                // Same family already active — try the other bit or no-op.
                bit = bit == BleedingLeg ? BleedingArm : BleedingLeg;
                if ((body.TraumaMask & bit) != 0) return 0;
            }
            body.TraumaMask |= bit;
            // Restarts the 8 s countdown, even if the other bleed was already running.
            body.BleedTimer = 0f;
            return bit;
        }

        /// <summary>
        /// On impact landing above threshold, optionally add one fracture bit.
        /// <paramref name="fallHeight"/> is metres.
        /// </summary>
        public static byte RollFall(BodyState body, ulong seed, float fallHeight)
        {
            if (body == null) return 0;
            // Exactly 6 m still rolls.
            if (fallHeight < FallThresholdMeters) return 0;
            Pcg32 rng = new Pcg32(seed, 0x0000FA11UL);
            if (!rng.Chance(FallFractureChance)) return 0;
            byte bit = FractureBits[rng.Range(0, FractureBits.Length)];
            if ((body.TraumaMask & bit) != 0)
            {
                bit = bit == FractureLeg ? FractureArm : FractureLeg;
                if ((body.TraumaMask & bit) != 0) return 0;
            }
            body.TraumaMask |= bit;
            // A second fracture restarts heal progress for both.
            body.FractureHealTimer = 0f;
            return bit;
        }

        public static bool HasBleeding(byte mask)
        {
            return (mask & BleedingMask) != 0;
        }

        public static bool HasFracture(byte mask)
        {
            return (mask & FractureMask) != 0;
        }

        /// <summary>Movement multiplier from trauma (1 = unaffected).</summary>
        public static float SpeedMultiplier(byte mask)
        {
            if (!HasFracture(mask)) return 1f;
            return FractureSpeedMultiplier;
        }

        /// <summary>Clears bleeding bits when a tourniquet/bandage is used.</summary>
        public static bool ApplyTourniquet(BodyState body)
        {
            if (body == null || !HasBleeding(body.TraumaMask)) return false;
            // ~ yields an int (-4 here); unchecked lets the constant narrow to byte 0xFC. Both
            // bleed bits clear at once.
            body.TraumaMask &= unchecked((byte)~BleedingMask);
            body.BleedTimer = 0f;
            return true;
        }

        /// <summary>Clears fracture bits when a splint kit is used.</summary>
        public static bool ApplySplint(BodyState body)
        {
            if (body == null || !HasFracture(body.TraumaMask)) return false;
            body.TraumaMask &= unchecked((byte)~FractureMask);
            body.FractureHealTimer = 0f;
            return true;
        }

        /// <summary>Clears specified bits. Returns the masked bits that were cured.</summary>
        public static byte Cure(BodyState body, byte cureMask)
        {
            if (body == null || cureMask == 0) return 0;
            byte before = body.TraumaMask;
            body.TraumaMask &= (byte)~cureMask;
            // Timers reset only when no bit of that family remains.
            if ((cureMask & BleedingMask) != 0 && !HasBleeding(body.TraumaMask))
                body.BleedTimer = 0f;
            if ((cureMask & FractureMask) != 0 && !HasFracture(body.TraumaMask))
                body.FractureHealTimer = 0f;
            // Returns only bits that were set and are now clear: mask 5 with cureMask 3 returns 1.
            return (byte)(before & ~body.TraumaMask);
        }

        /// <summary>Clears all trauma bits.</summary>
        public static void CureAll(BodyState body)
        {
            if (body == null) return;
            body.TraumaMask = 0;
            body.BleedTimer = 0f;
            body.FractureHealTimer = 0f;
        }

        /// <summary>
        /// Advances bleed and fracture timers.
        /// Fracture heal progress is doubled while <paramref name="sleepingInOwnBed"/> is true.
        /// </summary>
        public static void Tick(BodyState body, float deltaSeconds, bool sleepingInOwnBed)
        {
            // Zero or negative delta changes nothing, timers included.
            if (body == null || deltaSeconds <= 0f) return;

            if (HasBleeding(body.TraumaMask))
            {
                body.BleedTimer += deltaSeconds;
                // The loop handles long deltas: 20 s from a fresh timer deals 2 damage and keeps 4
                // s. It stops at 0 HP, leaving any remainder in the timer.
                while (body.BleedTimer >= BleedIntervalSeconds)
                {
                    body.BleedTimer -= BleedIntervalSeconds;
                    body.Hp -= BleedDamage;
                    if (body.Hp < 0f) body.Hp = 0f;
                    if (body.Hp <= 0f) break;
                }
            }
            else
            {
                // Zeroed so a new bleed waits a full interval.
                body.BleedTimer = 0f;
            }

            if (HasFracture(body.TraumaMask))
            {
                // Own bed doubles progress: 1200 s awake, 600 s asleep. On completion both
                // fracture bits clear and the overshoot is discarded.
                float rate = sleepingInOwnBed ? 2f : 1f;
                body.FractureHealTimer += deltaSeconds * rate;
                if (body.FractureHealTimer >= FractureHealSeconds)
                {
                    body.FractureHealTimer = 0f;
                    body.TraumaMask &= unchecked((byte)~FractureMask);
                }
            }
            else
            {
                body.FractureHealTimer = 0f;
            }
        }

        /// <summary>Seconds until a fracture self-heals in the current sleep state.</summary>
        public static float HealSecondsFor(byte mask, bool sleepingInOwnBed)
        {
            // Uses only the mask and sleep state, so this is the full healing time, not what
            // remains of FractureHealTimer.
            if (!HasFracture(mask)) return 0f;
            if (sleepingInOwnBed) return FractureHealSeconds / 2f;
            return FractureHealSeconds;
        }

        /// <summary>
        /// Medic price for a cure: free when <see cref="FactionService.CanUseMedic"/> allows
        /// the Order medic, otherwise 5.
        /// </summary>
        public static int MedicPrice(PlayerRecord player)
        {
            return FactionService.CanUseMedic(player, FactionId.Order) ? 0 : 5;
        }

        /// <summary>Human-readable trauma list.</summary>
        public static string Describe(byte mask)
        {
            // Fixed order of leg bleed, arm bleed, leg fracture, arm fracture, comma-joined; bits
            // above 8 are ignored.
            string s = string.Empty;
            if ((mask & BleedingLeg) != 0) s += "кровотечение ноги";
            if ((mask & BleedingArm) != 0) s += (s.Length > 0 ? ", " : string.Empty) + "кровотечение руки";
            if ((mask & FractureLeg) != 0) s += (s.Length > 0 ? ", " : string.Empty) + "перелом ноги";
            if ((mask & FractureArm) != 0) s += (s.Length > 0 ? ", " : string.Empty) + "перелом руки";
            return s.Length > 0 ? s : "травм нет";
        }

        /// <summary>
        /// Static initializers run before any method of the class executes, so their position after
        /// the methods does not matter.
        /// </summary>
        static readonly byte[] WoundBits = { BleedingLeg, BleedingArm };
        static readonly byte[] FractureBits = { FractureLeg, FractureArm };
    }
}
