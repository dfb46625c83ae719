using System;
using Newtonsoft.Json;

namespace Zendenia.Core.Math
{
    /// <summary>
    /// Engine-free 3D vector. Serialized as X/Y/Z only.
    /// </summary>
    [Serializable]
    public struct Vec3
    {
        public float X;
        public float Y;
        public float Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 Zero => new Vec3(0f, 0f, 0f);
        public static Vec3 Up => new Vec3(0f, 1f, 0f);

        [JsonIgnore]
        public float LengthSquared => X * X + Y * Y + Z * Z;

        [JsonIgnore]
        public float Length => MathF.Sqrt(LengthSquared);

        /// <summary>
        /// Unit vector; a (near) zero vector stays zero.
        /// </summary>
        [JsonIgnore]
        public Vec3 Normalized
        {
            get
            {
                float len = Length;
                return len > 1e-8f ? new Vec3(X / len, Y / len, Z / len) : Zero;
            }
        }

        public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static float DistanceSquared(Vec3 a, Vec3 b) => (a - b).LengthSquared;

        public static float Distance(Vec3 a, Vec3 b) => (a - b).Length;

        public static Vec3 Lerp(Vec3 a, Vec3 b, float t) =>
            new Vec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, float s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
        public static Vec3 operator /(Vec3 a, float s) => new Vec3(a.X / s, a.Y / s, a.Z / s);

        public override string ToString() =>
            FormattableString.Invariant($"({X:0.##}, {Y:0.##}, {Z:0.##})");
    }
}
