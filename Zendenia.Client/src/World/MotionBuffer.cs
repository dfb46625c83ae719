/*
 * Keeps a fixed-size ring of timestamped position, yaw and state snapshots and samples it at an
 * arbitrary time. Add overwrites the oldest entry when full and forces timestamps to increase
 * strictly. Sample holds the first snapshot before the buffer starts and the last one after it
 * ends. Between them it interpolates, but jumps straight to the later snapshot across gaps over
 * 1.25 s.
 */
using UnityEngine;

namespace Zendenia.Client.World
{
    /// <summary>
    /// Client render-only interpolation layer. Server entities still own authoritative Position;
    /// this buffer only smooths how that position is presented between simulation ticks.
    /// </summary>
    public sealed class MotionBuffer
    {
        /// <summary>
        /// head is the next slot to write and count the number of valid entries, at most
        /// items.Length; the oldest entry is at head − count.
        /// </summary>
        private readonly MotionSnapshot[] items;
        private int head;
        private int count;

        public MotionBuffer(int capacity = 8)
        {
            // At least two slots are kept so there is always room for a pair to interpolate
            // between.
            items = new MotionSnapshot[Mathf.Max(2, capacity)];
        }

        public int Count { get { return count; } }

        public void Clear()
        {
            head = 0;
            count = 0;
        }

        public void Add(float time, Vector3 position, float yaw, byte state = 0)
        {
            if (count > 0)
            {
                int previous = (head - 1 + items.Length) % items.Length;
                // Non-increasing times are bumped just past the previous one. Example: previous
                // 5.0 and new 4.9 give 5.001.
                if (time <= items[previous].Time) { time = items[previous].Time + 0.001f; }
            }
            items[head] = new MotionSnapshot
            {
                Time = time,
                Position = position,
                Yaw = yaw,
                State = state,
            };
            head = (head + 1) % items.Length;
            // Once full, count stays at capacity and each Add overwrites the oldest entry.
            if (count < items.Length) { count++; }
        }

        public bool Sample(float time, out Vector3 position, out float yaw, out byte state)
        {
            position = Vector3.zero;
            yaw = 0f;
            state = 0;
            if (count == 0) { return false; }

            // Example: capacity 8, head 3 and count 8 give first = 3, the oldest slot.
            int first = (head - count + items.Length) % items.Length;
            MotionSnapshot firstSnapshot = items[first];
            if (count == 1 || time <= firstSnapshot.Time)
            {
                position = firstSnapshot.Position;
                yaw = firstSnapshot.Yaw;
                state = firstSnapshot.State;
                return true;
            }

            for (int offset = 0; offset < count - 1; offset++)
            {
                int a = (first + offset) % items.Length;
                int b = (first + offset + 1) % items.Length;
                MotionSnapshot sa = items[a];
                MotionSnapshot sb = items[b];
                // Walks pairs from oldest to newest and uses the first pair whose later time is at
                // or after the requested time.
                if (time > sb.Time) { continue; }
                float span = sb.Time - sa.Time;
                if (span > 1.25f)
                {
                    // A long gap is a teleport/spawn/relevance discontinuity, not a movement path to replay.
                    position = sb.Position;
                    yaw = sb.Yaw;
                    state = sb.State;
                    return true;
                }
                // A near-zero span gives alpha 1, i.e. the later snapshot.
                float alpha = span > 0.00001f ? Mathf.Clamp01((time - sa.Time) / span) : 1f;
                position = Vector3.Lerp(sa.Position, sb.Position, alpha);
                yaw = Mathf.LerpAngle(sa.Yaw, sb.Yaw, alpha);
                // Yaw uses LerpAngle, so it takes the short way across the 0/360° wrap. State
                // switches at the midpoint.
                state = alpha < 0.5f ? sa.State : sb.State;
                return true;
            }

            // Past the newest snapshot the last values are held; there is no extrapolation.
            int last = (head - 1 + items.Length) % items.Length;
            MotionSnapshot lastSnapshot = items[last];
            position = lastSnapshot.Position;
            yaw = lastSnapshot.Yaw;
            state = lastSnapshot.State;
            return true;
        }
    }
}
