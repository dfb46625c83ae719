using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.Physics
{
    /// <summary>
    /// Kinematic character movement shared by the server simulation and client prediction.
    /// The body is a box Radius wide on each side of the feet and Height tall; it moves one axis
    /// at a time against the grid's boxes and the flat ground.
    /// </summary>
    public static class CharacterMover
    {
        const float CrouchSpeedScale = 0.5f;
        const float AirAcceleration = 10f;
        const float Eps = 1e-4f;

        [ThreadStatic] static List<Aabb> near;

        /// <summary>
        /// One step of dt seconds. floorY is the height of the flat ground (GameWorld.FloorY).
        /// Yaw is in degrees, clockwise from +Z seen from above; MoveZ is forward, MoveX right.
        /// </summary>
        public static MoveState Step(MoveState state, MoveInput input, MoveSettings settings, AabbGrid grid, float floorY, float dt)
        {
            if (!(dt > 0f)) return state;
            near ??= new List<Aabb>(64);
            Vec3 p = state.Position;
            Vec3 v = state.Velocity;
            bool wasGrounded = state.Grounded;
            if (p.Y < floorY) p.Y = floorY;

            // Move axes capped at length 1, turned by yaw into world XZ.
            float mx = input.MoveX, mz = input.MoveZ;
            float m2 = mx * mx + mz * mz;
            if (m2 > 1f)
            {
                float inv = 1f / MathF.Sqrt(m2);
                mx *= inv;
                mz *= inv;
            }
            float yaw = input.Yaw * (MathF.PI / 180f);
            float sin = MathF.Sin(yaw), cos = MathF.Cos(yaw);
            float wishX = cos * mx + sin * mz;
            float wishZ = -sin * mx + cos * mz;

            bool jumped = false;
            if (input.Fly)
            {
                float up = input.Up > 1f ? 1f : (input.Up < -1f ? -1f : input.Up);
                v = new Vec3(wishX * settings.FlySpeed, up * settings.FlySpeed, wishZ * settings.FlySpeed);
            }
            else
            {
                float speed = input.Crouch ? settings.WalkSpeed * CrouchSpeedScale
                    : (input.Run ? settings.RunSpeed : settings.WalkSpeed);
                if (wasGrounded)
                {
                    v.X = wishX * speed;
                    v.Z = wishZ * speed;
                    v.Y = 0f;
                    if (input.Jump)
                    {
                        v.Y = settings.JumpSpeed;
                        jumped = true;
                    }
                }
                else
                {
                    // In the air the horizontal velocity only turns toward the wish, at a limited rate.
                    float ax = wishX * speed - v.X, az = wishZ * speed - v.Z;
                    float a = MathF.Sqrt(ax * ax + az * az);
                    float maxA = AirAcceleration * dt;
                    if (a > maxA)
                    {
                        ax *= maxA / a;
                        az *= maxA / a;
                    }
                    v.X += ax;
                    v.Z += az;
                }
                v.Y -= settings.Gravity * dt;
            }

            Vec3 delta = v * dt;
            float r = settings.Radius, h = settings.Height;
            float step = settings.StepHeight > 0f ? settings.StepHeight : 0f;
            near.Clear();
            if (grid != null)
            {
                float ex = MathF.Abs(delta.X) + r + 0.01f;
                float ez = MathF.Abs(delta.Z) + r + 0.01f;
                float ey = MathF.Abs(delta.Y) + step + 0.01f;
                grid.Collect(new Aabb(new Vec3(p.X - ex, p.Y - ey, p.Z - ez), new Vec3(p.X + ex, p.Y + h + ey, p.Z + ez)), near);
            }

            // Horizontal: X, then Z, sliding along whatever blocks one axis.
            Vec3 start = p;
            float dx = Sweep(p, r, h, 0, delta.X, floorY);
            p.X += dx;
            float dz = Sweep(p, r, h, 2, delta.Z, floorY);
            p.Z += dz;
            if ((dx != delta.X || dz != delta.Z) && wasGrounded && !input.Fly && step > 0f)
            {
                // Step up: lift, move, settle back; kept only if it gets further (stairs, kerbs).
                Vec3 q = start;
                q.Y += Sweep(q, r, h, 1, step, floorY);
                float sx = Sweep(q, r, h, 0, delta.X, floorY);
                q.X += sx;
                float sz = Sweep(q, r, h, 2, delta.Z, floorY);
                q.Z += sz;
                q.Y += Sweep(q, r, h, 1, start.Y - q.Y, floorY);
                if (sx * sx + sz * sz > dx * dx + dz * dz + 1e-8f)
                {
                    p = q;
                    dx = sx;
                    dz = sz;
                }
            }
            if (dx != delta.X) v.X = 0f;
            if (dz != delta.Z) v.Z = 0f;

            // Vertical: blocked on the way down means standing on something.
            float dy = Sweep(p, r, h, 1, delta.Y, floorY);
            p.Y += dy;
            bool grounded = delta.Y < 0f && dy != delta.Y;
            if (dy != delta.Y) v.Y = 0f;

            // Walking down a step keeps the feet on the ground instead of a short fall.
            if (!grounded && wasGrounded && !jumped && !input.Fly && step > 0f)
            {
                float down = Sweep(p, r, h, 1, -step, floorY);
                if (down != -step)
                {
                    p.Y += down;
                    grounded = true;
                    v.Y = 0f;
                }
            }

            state.Position = p;
            state.Velocity = v;
            state.Grounded = grounded;
            return state;
        }

        // How far the body at p can move along one axis (0 X, 1 Y, 2 Z) before touching a box
        // ahead of it, or the ground when moving down. Boxes it already overlaps are ignored, so
        // it can walk out of them.
        static float Sweep(Vec3 p, float r, float h, int axis, float delta, float floorY)
        {
            if (delta == 0f) return 0f;
            float minX = p.X - r, maxX = p.X + r;
            float minY = p.Y, maxY = p.Y + h;
            float minZ = p.Z - r, maxZ = p.Z + r;
            if (axis == 1 && delta < 0f && minY >= floorY - Eps) delta = MathF.Max(delta, MathF.Min(0f, floorY - minY));
            for (int i = 0; i < near.Count; i++)
            {
                Aabb b = near[i];
                if (axis == 0)
                {
                    if (Overlap(minY, maxY, b.Min.Y, b.Max.Y) && Overlap(minZ, maxZ, b.Min.Z, b.Max.Z))
                        delta = Clip(minX, maxX, b.Min.X, b.Max.X, delta);
                }
                else if (axis == 1)
                {
                    if (Overlap(minX, maxX, b.Min.X, b.Max.X) && Overlap(minZ, maxZ, b.Min.Z, b.Max.Z))
                        delta = Clip(minY, maxY, b.Min.Y, b.Max.Y, delta);
                }
                else
                {
                    if (Overlap(minX, maxX, b.Min.X, b.Max.X) && Overlap(minY, maxY, b.Min.Y, b.Max.Y))
                        delta = Clip(minZ, maxZ, b.Min.Z, b.Max.Z, delta);
                }
            }
            return delta;
        }

        // Open overlap: touching faces do not count.
        static bool Overlap(float a0, float a1, float b0, float b1) => a1 > b0 + Eps && a0 < b1 - Eps;

        // Limits delta so [a0, a1] stops at the near face of [b0, b1] when b lies ahead.
        static float Clip(float a0, float a1, float b0, float b1, float delta)
        {
            if (delta > 0f)
            {
                if (b0 >= a1 - Eps) delta = MathF.Min(delta, MathF.Max(0f, b0 - a1));
            }
            else if (b1 <= a0 + Eps)
            {
                delta = MathF.Max(delta, MathF.Min(0f, b1 - a0));
            }
            return delta;
        }
    }
}
