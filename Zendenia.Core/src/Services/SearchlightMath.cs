/*
 * Gives searchlight angles and hit tests as pure functions of tower index, time and positions, so
 * callers passing the same inputs get the same beam. BeamYaw, ScanYaw and ScanPitch produce
 * angles, and Direction turns yaw and pitch into a unit vector. InBeam, CanTrack and Captures then
 * test whether a target is lit. Yaw is measured in degrees from +Z toward +X, and positive pitch
 * points below the horizon.
 */
using System;

namespace Zendenia.Core.Services
{
    // Pure math for the watchtower spotlight, shared by server and client.
    public static class SearchlightMath
    {
        /// <summary>
        /// Default reach for the tracking and beam tests. ConeDegrees is the full cone width and is
        /// halved inside InBeam.
        /// </summary>
        public const float Radius = 26.7f;
        public const float ConeDegrees = 24f;
        public const float AcquisitionConeDegrees = 64f;
        public const float RotationPeriodSeconds = 18f;        // realtime per revolution
        /// <summary>
        /// At 100° per game minute, the beam makes one revolution every 3.6 game minutes.
        /// </summary>
        public const float DegreesPerGameMinute = 100f;
        public const float LampHeight = 6.5f;       // lamp height above terrain
        public const float SuspicionPerSecond = 5f;  // being scanned accrues suspicion

        /// <summary>
        /// Each tower gets a 47.3° offset. For example, index 1 at hour 0.5 gives 47.3 + 3000 =
        /// 3047.3, normalized to 167.3°.
        /// </summary>
        public static float BeamYaw(int index, float gameHour)
        {
            float minutes = gameHour * 60f;
            return Normalize(index * 47.3f + minutes * DegreesPerGameMinute);
        }

        // Server tracking and client rendering share this chaotic-yet-bounded search pattern.
        public static float ScanYaw(int index, float timeSeconds)
        {
            // A steady 8° per second drift plus two sines of amplitude 34 and 13, so the yaw stays
            // within 47° of the steady sweep. Offset and phase differ per index.
            float phase = index * 0.73f;
            return Normalize(index * 41.3f + timeSeconds * 8f
                + 34f * (float)System.Math.Sin(timeSeconds * 0.17f + phase)
                + 13f * (float)System.Math.Sin(timeSeconds * 0.53f + phase * 1.7f));
        }

        /// <summary>
        /// Pitch swings around 26° by at most 11 + 5, so it stays between 10° and 42°.
        /// </summary>
        public static float ScanPitch(int index, float timeSeconds)
        {
            float phase = index * 0.51f;
            return 26f + 11f * (float)System.Math.Sin(timeSeconds * 0.21f + phase)
                + 5f * (float)System.Math.Sin(timeSeconds * 0.61f + phase * 2.1f);
        }

        /// <summary>
        /// Yaw 0 points along +Z and 90 along +X. The Y part is negative for positive pitch, and
        /// the length is always 1.
        /// </summary>
        public static Zendenia.Core.Math.Vec3 Direction(float yawDegrees, float pitchDegrees)
        {
            float yaw = yawDegrees * 3.1415927f / 180f;
            float pitch = pitchDegrees * 3.1415927f / 180f;
            float cp = (float)System.Math.Cos(pitch);
            return new Zendenia.Core.Math.Vec3(
                (float)System.Math.Sin(yaw) * cp,
                -(float)System.Math.Sin(pitch),
                (float)System.Math.Cos(yaw) * cp);
        }

        public static bool InBeam(
            Zendenia.Core.Math.Vec3 lamp,
            Zendenia.Core.Math.Vec3 target,
            float yawDegrees,
            float pitchDegrees,
            float maxDistance = Radius,
            float coneDegrees = ConeDegrees)
        {
            Zendenia.Core.Math.Vec3 delta = target - lamp;
            float distance = delta.Length;
            // Targets beyond maxDistance or practically at the lamp are rejected, which also keeps
            // the division below away from zero.
            if (distance > maxDistance || distance < 0.01f)
            {
                return false;
            }

            Zendenia.Core.Math.Vec3 heading = Direction(yawDegrees, pitchDegrees);
            float cosine = Zendenia.Core.Math.Vec3.Dot(delta, heading) / distance;
            // Uses half the cone angle; the default 24° cone needs a cosine of at least cos 12°,
            // about 0.978.
            float coneCos = (float)System.Math.Cos(coneDegrees * 0.5 * System.Math.PI / 180.0);
            return cosine >= coneCos;
        }

        public static float YawTo(Zendenia.Core.Math.Vec3 from, Zendenia.Core.Math.Vec3 to)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            // atan2(dx, dz) matches Direction's convention, so feeding this yaw into Direction
            // points at the target horizontally.
            float yaw = (float)(System.Math.Atan2(dx, dz) * 180.0 / System.Math.PI);
            return Normalize(yaw);
        }

        public static float PitchTo(Zendenia.Core.Math.Vec3 from, Zendenia.Core.Math.Vec3 to)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            float horizontal = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // Positive when the target is below the lamp. Horizontal is floored at 0.01 to avoid a
            // zero divisor, and the result is clamped to 5–78°.
            float pitch = (float)(System.Math.Atan2(from.Y - to.Y, System.Math.Max(0.01f, horizontal)) * 180.0 / System.Math.PI);
            return NormalizePitch(pitch);
        }

        public static float BeamLength(float pitchDegrees, float maxDistance = Radius)
        {
            float sine = (float)System.Math.Sin(ClampPitch(pitchDegrees) * System.Math.PI / 180.0);
            if (sine <= 0.02f)
            {
                return maxDistance;
            }

            // The distance along the beam until it has dropped LampHeight. Pitch 30° gives 6.5 /
            // 0.5 = 13, while pitch 10° gives about 37.4, capped at 26.7.
            float vertical = LampHeight / sine;
            return vertical < maxDistance ? vertical : maxDistance;
        }

        public static float BeamLengthToPoint(Zendenia.Core.Math.Vec3 lamp, Zendenia.Core.Math.Vec3 point, float maxDistance = Radius)
        {
            // Straight-line distance from lamp to point, capped at maxDistance.
            float horizontal = Zendenia.Core.Math.Vec3.Distance(lamp, point);
            return horizontal < maxDistance ? horizontal : maxDistance;
        }

        // Indoors and blocked line of sight break the light path.
        public static bool CanTrack(
            Zendenia.Core.Math.Vec3 lamp,
            Zendenia.Core.Math.Vec3 target,
            bool indoors,
            bool blocked,
            float maxDistance = Radius)
        {
            if (indoors || blocked)
            {
                return false;
            }

            // Checks horizontal range only; the height difference is ignored here.
            float dx = target.X - lamp.X;
            float dz = target.Z - lamp.Z;
            return dx * dx + dz * dz <= maxDistance * maxDistance;
        }

        public static bool Captures(
            Zendenia.Core.Math.Vec3 lamp,
            Zendenia.Core.Math.Vec3 target,
            float yaw,
            float pitch,
            bool indoors,
            bool blocked)
        {
            // Combines the horizontal range test with InBeam's straight-line distance and cone
            // test, both at the default radius and cone.
            return CanTrack(lamp, target, indoors, blocked) && InBeam(lamp, target, yaw, pitch);
        }

        /// <summary>
        /// Moves current toward target by at most maxDegrees along the shorter way. From 350 to 10
        /// with a 5° limit, delta is 20, which gives 355.
        /// </summary>
        public static float ApproachAngle(float current, float target, float maxDegrees)
        {
            float delta = Normalize(target - current);
            if (delta > 180f)
            {
                delta -= 360f;
            }

            if (delta > maxDegrees)
            {
                delta = maxDegrees;
            }
            else if (delta < -maxDegrees)
            {
                delta = -maxDegrees;
            }

            return Normalize(current + delta);
        }

        public static float ClampPitch(float pitch)
        {
            // Keeps pitch between 5° and 78°; BeamLength and PitchTo both pass through this.
            if (pitch < 5f) return 5f;
            if (pitch > 78f) return 78f;
            return pitch;
        }

        private static float NormalizePitch(float pitch)
        {
            return ClampPitch(pitch);
        }

        public static float Normalize(float degrees)
        {
            // The C# remainder keeps the sign of its left operand, so −30 stays −30 here and
            // becomes 330 after the correction.
            degrees %= 360f;
            if (degrees < 0f)
            {
                degrees += 360f;
            }

            return degrees;
        }
    }
}
