/*
 * Turns a player's situation into a suspicion score and into patrol reactions. SuspicionMath.Step
 * updates suspicion each tick. ThresholdCrossed reports which penalty band a tick just entered,
 * and PendingFor with ContactPenalty decide what a patrol applies when it reaches the player.
 * PatrolDetection tests the patrol's view cone and the distances that start and drop a chase,
 * using the same chase threshold. PatrolRaidRules sizes raid squads from captured points and the
 * number of players online.
 */
using System;
using Zendenia.Core.Math;
using Zendenia.Core.World;

namespace Zendenia.Core.Services
{
    public static class SuspicionMath
    {
        public const float ShoutThreshold = 30f;
        public const float SearchThreshold = 60f;
        public const float BeatingThreshold = 90f;
        public const float ArrestThreshold = 100f;
        public const float MaxSuspicion = 100f;
        public const float CurfewStreetRise = 0.5f;
        public const float SearchlightRise = 5f;
        public const float PatrolConeRise = 1.5f;
        public const float IndoorFall = 1f;
        public const float ChaseThreshold = 60f;
        public const int SeverityNone = 0;
        public const int SeverityShout = 1;
        public const int SeveritySearch = 2;
        public const int SeverityBeating = 3;
        public const int SeverityArrest = 4;

        /// <summary>
        /// Picks one per-second rate by precedence. Indoors overrides everything and ignores noise,
        /// a searchlight outranks a cone, and a cone without a searchlight only counts during
        /// curfew. A negative delta counts as zero. Example: 58 in a searchlight and a cone for 0.5
        /// s with no noise gives a rate of 6.5 and a result of 61.25.
        /// </summary>
        public static float Step(float suspicion, float deltaSeconds, bool curfew, bool outdoors, bool inSearchlight, bool inPatrolCone, bool indoors, float noisePerSecond = 0f)
        {
            float rate;
            if (indoors) rate = -IndoorFall;
            else if (inSearchlight) rate = SearchlightRise + (inPatrolCone ? PatrolConeRise : 0f) + noisePerSecond;
            else if (inPatrolCone && curfew) rate = PatrolConeRise + noisePerSecond;
            else if (curfew && outdoors) rate = CurfewStreetRise + noisePerSecond;
            else if (outdoors) rate = -0.15f + noisePerSecond;
            else rate = -0.5f + noisePerSecond;
            return Clamp(suspicion + rate * System.Math.Max(0f, deltaSeconds));
        }

        /// <summary>
        /// Tests from the highest band down and returns only the first match, so a jump from 20 to
        /// 100 in one step reports Arrest and not the lower bands it also passed. A falling or
        /// unchanged score returns none.
        /// </summary>
        public static int ThresholdCrossed(float before, float after)
        {
            if (after >= ArrestThreshold && before < ArrestThreshold) return SeverityArrest;
            if (after >= BeatingThreshold && before < BeatingThreshold) return SeverityBeating;
            if (after >= SearchThreshold && before < SearchThreshold) return SeveritySearch;
            if (after >= ShoutThreshold && before < ShoutThreshold) return SeverityShout;
            return SeverityNone;
        }

        /// <summary>
        /// Gives the display label for a severity; none and unknown values give an empty string.
        /// </summary>
        public static string SeverityText(int severity)
        {
            switch (severity)
            {
                case SeverityShout: return "Окрик надзора";
                case SeveritySearch: return "Обыск и конфискация";
                case SeverityBeating: return "Избиение и штраф";
                case SeverityArrest: return "Арест";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Unlike ThresholdCrossed there is no shout level here, so anything below 60 leaves
        /// nothing pending.
        /// </summary>
        public static int PendingFor(float suspicion)
        {
            if (suspicion >= ArrestThreshold) return SeverityArrest;
            if (suspicion >= BeatingThreshold) return SeverityBeating;
            if (suspicion >= SearchThreshold) return SeveritySearch;
            return SeverityNone;
        }

        /// <summary>
        /// A penalty lands only outdoors, within contact distance, and for Search or worse.
        /// Example: a pending Beating at 1.5 flat units outdoors returns Beating, while at 2.0 it
        /// returns none.
        /// </summary>
        public static int ContactPenalty(int pendingSeverity, float flatDistance, bool indoors)
        {
            if (indoors) return SeverityNone;
            if (pendingSeverity < SeveritySearch) return SeverityNone;
            if (flatDistance > PatrolDetection.ContactDistance) return SeverityNone;
            return pendingSeverity;
        }

        public static float Clamp(float value)
        {
            if (value < 0f) return 0f;
            if (value > MaxSuspicion) return MaxSuspicion;
            return value;
        }
    }

    public static class PatrolDetection
    {
        public const float DayRange = 22f;
        public const float NightRange = 14f;
        public const float FieldOfViewDegrees = 60f;
        public const float RainRangeMultiplier = 0.8f;
        public const float ChaseSpeed = 5.7f;
        public const float AggroRadius = 28f;
        public const float ChaseReleaseRadius = 30f;
        public const float ContactDistance = 1.8f;
        public const float WalkSpeed = 2.2f;
        public const int ModePatrol = 0;
        public const int ModeChase = 1;
        public const int ModeReturning = 2;

        /// <summary>
        /// The start radius of 28 is smaller than the keep radius of 30 in ShouldKeepChasing, so a
        /// chase that has begun is not dropped while the player hovers between 28 and 30.
        /// </summary>
        public static bool ShouldChase(float suspicion, float flatDistance, bool indoors)
        {
            return !indoors && suspicion >= SuspicionMath.ChaseThreshold && flatDistance <= AggroRadius;
        }

        public static bool ShouldKeepChasing(float suspicion, float flatDistance, bool indoors)
        {
            return !indoors && suspicion >= SuspicionMath.ChaseThreshold && flatDistance <= ChaseReleaseRadius;
        }

        public static bool IsContact(float flatDistance)
        {
            return flatDistance <= ContactDistance;
        }

        public static float RangeFor(bool night, WeatherKind weather)
        {
            // Example: night in rain gives 14 × 0.8 = 11.2.
            float range = night ? NightRange : DayRange;
            if (TimeWeatherService.IsRainy(weather)) range *= RainRangeMultiplier;
            return range;
        }

        public static bool InCone(Vec3 patrolPosition, Vec3 forward, Vec3 target, float range, float fovDegrees = FieldOfViewDegrees)
        {
            // Works on the flat X/Z plane only, so heights are ignored. Range is compared squared
            // to avoid a root on the common miss. A target on top of the patrol counts as seen
            // because no direction exists, and a zero forward vector sees nothing. The normalized
            // dot is the cosine of the angle to the target and passes at or above cos(half FOV),
            // about 0.866 for 60 degrees; a target 45 degrees off gives 0.707 and is outside.
            float dx = target.X - patrolPosition.X, dz = target.Z - patrolPosition.Z;
            float distanceSquared = dx * dx + dz * dz;
            if (distanceSquared > range * range) return false;
            if (distanceSquared < 0.0001f) return true;
            float forwardLength = (float)System.Math.Sqrt(forward.X * forward.X + forward.Z * forward.Z);
            if (forwardLength < 0.0001f) return false;
            float distance = (float)System.Math.Sqrt(distanceSquared);
            float dot = (forward.X * dx + forward.Z * dz) / (forwardLength * distance);
            float cosHalf = (float)System.Math.Cos(fovDegrees * 0.5f * System.Math.PI / 180d);
            return dot >= cosHalf;
        }

        public static bool CanSee(Vec3 patrolPosition, float patrolYawDegrees, Vec3 target, bool night, WeatherKind weather, bool targetIndoors)
        {
            if (targetIndoors) return false;
            // Yaw 0 faces +Z and yaw 90 faces +X, since X takes the sine.
            float yawRadians = patrolYawDegrees * (float)System.Math.PI / 180f;
            Vec3 forward = new Vec3((float)System.Math.Sin(yawRadians), 0f, (float)System.Math.Cos(yawRadians));
            return InCone(patrolPosition, forward, target, RangeFor(night, weather), FieldOfViewDegrees);
        }
    }

    public static class PatrolRaidRules
    {
        public const int BaseInside = 1;
        public const int MaxInside = 4;
        public const int BaseOutside = 10;
        public const int MaxOutside = 50;
        public const int MaxOnlinePlayers = 30;
        public const float CaptureSeconds = 120f;

        public static int DesiredInside(int patrolCapturedPoints)
        {
            // Clamps captured points to 0..3, so the result stays in 1..4.
            int captured = patrolCapturedPoints;
            if (captured < 0) captured = 0;
            if (captured > 3) captured = 3;
            return BaseInside + captured;
        }

        public static int DesiredOutside(int desiredInside, int onlinePlayers)
        {
            int players = onlinePlayers;
            if (players < 0) players = 0;
            if (players > MaxOnlinePlayers) players = MaxOnlinePlayers;
            // Players are clamped to 0..30, and the integer division runs after the multiply.
            // Example: 15 players give 10 + 600 / 30 = 30, and 30 players give 50.
            int wanted = BaseOutside + (players * (MaxOutside - BaseOutside) / MaxOnlinePlayers);
            if (wanted > MaxOutside) wanted = MaxOutside;
            // The floor of desiredInside + 4 is applied after the cap, so it wins when the two
            // conflict.
            return wanted <= desiredInside + 4 ? desiredInside + 4 : wanted;
        }
    }
}
