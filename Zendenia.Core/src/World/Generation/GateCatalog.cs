/*
 * Gathers every gate generated for a seed and derives each gate's midpoint and collision box from
 * its end position, yaw and length. All reads camp gates first, then checkpoint gates, then
 * start-fence gates. Each static gate list is read only after its EnsureLayout call for that seed.
 * Center and BoomBox share Snap, which turns a yaw into one of four axis directions.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    public static class GateCatalog
    {
        public const float BoomHeight = 1.06f;
        public const float BoomHalfThickness = 0.11f;

        public static GateRecord[] All(long seed)
        {
            CampRecord[] camps = CampGen.EnsureCamps(seed);
            var gates = new List<GateRecord>(16);
            for (int i = 0; i < camps.Length; i++)
            {
                // Skips camps that are null or have no gate array.
                GateRecord[] camp = camps[i] != null ? camps[i].gates : null;
                if (camp == null) continue;
                for (int j = 0; j < camp.Length; j++) gates.Add(camp[j]);
            }
            CheckpointGen.EnsureLayout(seed);
            IReadOnlyList<GateRecord> rearGates = CheckpointGen.Gates;
            for (int i = 0; i < rearGates.Count; i++) gates.Add(rearGates[i]);
            StartFenceGen.EnsureLayout(seed);
            IReadOnlyList<GateRecord> startGates = StartFenceGen.Gates;
            for (int i = 0; i < startGates.Count; i++) gates.Add(startGates[i]);
            return gates.ToArray();
        }

        public static Vec3 Center(GateRecord gate)
        {
            if (gate == null) return Vec3.Zero;
            // Lengths of 0.2 or less fall back to 4.4. The gate position is one end of the boom,
            // so the midpoint sits half a length along the snapped direction: quarter 0 is +X, 1
            // is +Z, 2 is -X and 3 is -Z. Y is always 0.
            float half = (gate.BoomLength > 0.2f ? gate.BoomLength : 4.4f) * 0.5f;
            int direction = Snap(gate.Yaw);
            float dx = direction == 0 ? half : direction == 2 ? -half : 0f;
            float dz = direction == 1 ? half : direction == 3 ? -half : 0f;
            return new Vec3(gate.Position.X + dx, 0f, gate.Position.Z + dz);
        }

        public static Aabb BoomBox(GateRecord gate)
        {
            if (gate == null) return PropCatalog.Box(0f, 0f, 0f, 0f, 0f, 0f);
            float length = gate.BoomLength > 0.2f ? gate.BoomLength : 4.4f;
            float x = gate.Position.X, z = gate.Position.Z;
            // A door gate blocks the full height from the ground and is 0.2 thick, with height
            // falling back to 2.35. A boom blocks only a bar from 0.88 to 1.22.
            if (gate.Door)
            {
                float height = gate.DoorHeight > 0.5f ? gate.DoorHeight : 2.35f;
                switch (Snap(gate.Yaw))
                {
                    case 1: return PropCatalog.Box(x - 0.1f, 0f, z - 0.1f, x + 0.1f, height, z + length);
                    case 2: return PropCatalog.Box(x - length, 0f, z - 0.1f, x + 0.1f, height, z + 0.1f);
                    case 3: return PropCatalog.Box(x - 0.1f, 0f, z - length, x + 0.1f, height, z + 0.1f);
                    default: return PropCatalog.Box(x - 0.1f, 0f, z - 0.1f, x + length, height, z + 0.1f);
                }
            }
            float halfThickness = BoomHalfThickness;
            float low = 0.88f, high = 1.22f;
            switch (Snap(gate.Yaw))
            {
                case 1: return PropCatalog.Box(x - halfThickness, low, z - halfThickness, x + halfThickness, high, z + length);
                case 2: return PropCatalog.Box(x - length, low, z - halfThickness, x + halfThickness, high, z + halfThickness);
                case 3: return PropCatalog.Box(x - halfThickness, low, z - length, x + halfThickness, high, z + halfThickness);
                default: return PropCatalog.Box(x - halfThickness, low, z - halfThickness, x + length, high, z + halfThickness);
            }
        }

        private static int Snap(float yaw)
        {
            // Math.Round rounds halves to even, so 45 degrees snaps to 0 and 135 snaps to 2.
            // Negative remainders are shifted up: -90 gives -1, which becomes 3.
            int quarter = (int)System.Math.Round(yaw / 90f) % 4;
            if (quarter < 0) quarter += 4;
            return quarter;
        }
    }
}
