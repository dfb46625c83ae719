using System;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Sight-cone visibility for the NPCs: the notice check is a distance + FOV test
    /// and then a line-of-sight ray; the range shrinks at night and in rain.
    /// </summary>
    public static class NpcPerception
    {
        public const float DayRange = 22f;
        public const float NightRange = 15f;
        public const float FieldOfViewDegrees = 80f;
        public const float RainRangeMultiplier = 0.8f;
        public const float EyeHeight = 1.6f;
        public const float ChestHeight = 1.2f;

        public static float RangeFor(bool night, WeatherKind weather)
        {
            float range = night ? NightRange : DayRange;
            if (TimeWeatherService.IsRainy(weather))
            {
                // Rain scales the range after day or night is chosen: 22 → 17.6 by day and 15 → 12
                // at night.
                range *= RainRangeMultiplier;
            }
            return range;
        }

        /// <summary>True if <paramref name="target"/> is within <paramref name="range"/> and inside the cone
        /// around <paramref name="forward"/>; the vertical difference between the two aimpoints is ignored
        /// (the cone is a horizontal slice).</summary>
        public static bool InCone(Vec3 from, Vec3 forward, Vec3 target, float range, float fovDegrees = FieldOfViewDegrees)
        {
            float dx = target.X - from.X;
            float dz = target.Z - from.Z;
            float distanceSquared = dx * dx + dz * dz;
            if (distanceSquared > range * range)
            {
                return false;
            }
            // A target almost on top of the watcher counts as seen whatever the facing. This also
            // keeps the division below from using a zero distance.
            if (distanceSquared < 0.0001f)
            {
                return true;
            }
            // Angle between the (flat) forward vector and the direction on the target.
            float distance = (float)System.Math.Sqrt(distanceSquared);
            float forwardLengthWithoutComponents = forward.X * forward.X + forward.Z * forward.Z;
            float forwardFlatLength = (float)System.Math.Sqrt(forwardLengthWithoutComponents);
            // A forward with no horizontal part, such as straight up or down, gives no cone
            // direction, so nothing is seen.
            if (forwardFlatLength < 0.0001f)
            {
                return false;
            }
            // This is the cosine of the flat angle to the target. With the default 80 degrees the
            // threshold is cos(40°) ≈ 0.766, so a target 45 degrees off-axis is missed.
            float dot = (forward.X * dx + forward.Z * dz) / (forwardFlatLength * distance);
            double halfFovRadians = fovDegrees * 0.5f * System.Math.PI / 180.0;
            float threshold = (float)System.Math.Cos(halfFovRadians);
            return dot >= threshold;
        }

        /// <summary>Same as InCone but the forward comes from a yaw in degrees.</summary>
        public static bool CanSee(Vec3 npcPosition, float yawDegrees, Vec3 target, bool night, WeatherKind weather, bool targetIndoors)
        {
            // Indoors is out of sight to an outdoor watcher.
            if (targetIndoors)
            {
                return false;
            }

            float yawRadians = yawDegrees * (float)System.Math.PI / 180f;
            // Yaw 0 faces +Z and yaw 90 faces +X.
            Vec3 forward = new Vec3((float)System.Math.Sin(yawRadians), 0f, (float)System.Math.Cos(yawRadians));
            // Only range and cone are tested here; terrain blocking is a separate call.
            return InCone(npcPosition, forward, target, RangeFor(night, weather));
        }

        /// <summary>
        /// True if the straight line between the two aimpoints hits no solid terrain in the
        /// <see cref="AabbGrid"/>. LOS deliberately only asks about terrain, not entities.
        /// </summary>
        public static bool HasLineOfSight(AabbGrid grid, Vec3 from, Vec3 to)
        {
            float distance;
            return HasLineOfSight(grid, from, to, out distance);
        }

        /// <summary>(<paramref name="distance"/> = the straight-line distance, whether or not there is line of sight.)</summary>
        public static bool HasLineOfSight(AabbGrid grid, Vec3 from, Vec3 to, out float distance)
        {
            Vec3 delta = to - from;
            distance = delta.Length;
            // Points closer than 0.05 count as visible without a raycast, which also avoids
            // dividing by a near-zero distance below.
            if (distance < 0.05f)
            {
                return true;
            }

            if (grid == null)
            {
                return true; // no terrain at all cannot block a ray
            }

            // A unit ray (the grid applies maxDistance in world units, which needs a NORMALISED direction) that
            // stops a little short of the target: hitting terrain between the eyes and the target is what
            // "not seen" means.
            var ray = delta / distance;
            RaycastHit ignored;
            // The ray ends 0.25 short of the target, so terrain at the target's own end of the
            // line does not count as blocking.
            float stopShort = distance - 0.25f;
            return !grid.Raycast(from, ray, stopShort, out ignored);
        }

        /// <summary>Where a watcher's eyes are given the watcher's feet position.</summary>
        public static Vec3 Eyes(Vec3 feet)
        {
            return new Vec3(feet.X, feet.Y + EyeHeight, feet.Z);
        }

        /// <summary>The middle of a person given their feet position (the natural thing to aim at).</summary>
        public static Vec3 Chest(Vec3 feet)
        {
            return new Vec3(feet.X, feet.Y + ChestHeight, feet.Z);
        }

        /// <summary>
        /// Height is ignored, as in InCone.
        /// </summary>
        public static float FlatDistance(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            var distance = (float)System.Math.Sqrt(dx * dx + dz * dz);
            return distance;
        }
    }
}
