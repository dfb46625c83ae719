/*
 * Builds one fixed checkpoint layout around the point that StartRegion.CheckpointCenter returns
 * for a seed, and hands it out chunk by chunk. The layout has two rows of concrete blocks, each
 * row with a pair of barrier posts and a gate record, plus sandbags and structures at the sides.
 * It lives in static lists shared by every caller and is rebuilt only when EnsureLayout sees a new
 * seed or after Reset. Collect and PassageWidthAt call EnsureLayout themselves, so callers need no
 * setup order. Reading Props or Gates before any build yields empty lists.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    // Контрольная точка: два ряда бетонных блоков с воротами вокруг центра из StartRegion, детерминированно по сиду.
    public static class CheckpointGen
    {
        // Полуширина ворот от центра и ширина прохода.
        public const float GateHalfWidth = 2.2f;
        /// <summary>
        /// Equals twice GateHalfWidth (2 × 2.2 = 4.4), so a boom anchored at the left post reaches
        /// exactly to the right post.
        /// </summary>
        public const float PassageWidth = 4.4f;
        /// <summary>
        /// Distance along Z from the center to each row: the north row sits at cz − 3 and the south
        /// row at cz + 3.
        /// </summary>
        public const float RowOffset = 3f;

        /// <summary>
        /// Seed of the layout now held in the lists; it only means something while layoutBuilt is
        /// true.
        /// </summary>
        static long layoutSeed;
        static bool layoutBuilt;

        /// <summary>
        /// One build adds 21 props, so the initial capacity of 32 is enough.
        /// </summary>
        static readonly List<PropRecord> props = new List<PropRecord>(32);
        static readonly List<GateRecord> gates = new List<GateRecord>(2);

        /// <summary>
        /// Returned in place of props and gates while no layout exists.
        /// </summary>
        static readonly List<PropRecord> empty = new List<PropRecord>(0);
        static readonly List<GateRecord> emptyGates = new List<GateRecord>(0);

        // Состав слоя. До раскладки возвращаются пустые списки, а не null.
        public static IReadOnlyList<PropRecord> Props => layoutBuilt ? (IReadOnlyList<PropRecord>)props : empty;
        public static IReadOnlyList<GateRecord> Gates => layoutBuilt ? (IReadOnlyList<GateRecord>)gates : emptyGates;

        public static Int32 PropCount => layoutBuilt ? props.Count : 0;

        /// <summary>
        /// Clears both lists and the flag, so the next EnsureLayout rebuilds even for the same
        /// seed; CityGenerator.ClearCache calls this.
        /// </summary>
        public static void Reset()
        {
            props.Clear();
            gates.Clear();
            layoutBuilt = false;
        }

        // Детерминированная расстановка: ряды с воротами стоят по обе стороны центра контроля.
        public static void EnsureLayout(long seed)
        {
            // Repeated calls with the same seed return here, so the lists are filled once per
            // seed; a different seed falls through and replaces the whole layout.
            if (layoutBuilt && layoutSeed == seed) return;
            props.Clear();
            gates.Clear();
            layoutSeed = seed;
            layoutBuilt = true;

            // All positions below are offsets from this center, and every prop gets Y = 0 (see
            // Add).
            var c = StartRegion.CheckpointCenter(seed);
            float cx = c.X, cz = c.Z;

            // Северный ряд: бетонные блоки.
            Add(PropKind.ConcreteBlock, cx - 7f, cz - RowOffset, 1.2f, 1.6f, 0f, 0);
            // The inner blocks at ±4 leave a gap of about 1.8 m on each side of the gate posts at
            // ±2.2 in this row.
            Add(PropKind.ConcreteBlock, cx - 4f, cz - RowOffset, 1.2f, 1.6f, 0f, 0);
            Add(PropKind.ConcreteBlock, cx + 4f, cz - RowOffset, 1.2f, 1.6f, 0f, 0);
            Add(PropKind.ConcreteBlock, cx + 7f, cz - RowOffset, 1.2f, 1.6f, 0f, 0);

            // Север: ворота 1001 левым краем в cx-GateHalfWidth, стрела длиной PassageWidth.
            Add(PropKind.BarrierGate, cx - GateHalfWidth, cz - RowOffset, 0.3f, 1.55f, 0f, 0);
            Add(PropKind.BarrierGate, cx + GateHalfWidth, cz - RowOffset, 0.3f, 1.55f, 0f, 0);
            // The record is anchored at the left post (cx − 2.2) with a 4.4 m boom, so it spans to
            // the right post at cx + 2.2; this north gate belongs to faction 1 and starts open.
            gates.Add(new GateRecord
            {
                GateId = 1001, Position = new Vec3(cx - GateHalfWidth, 0, cz - RowOffset), Yaw = 0f,
                OwnerFactionId = 1, StartOpen = true, BoomLength = PassageWidth,
                CheckpointGate = true, ControlPointId = 1
            });

            // Южный ряд и ворота 1002.
            Add(PropKind.ConcreteBlock, cx - 7f, cz + RowOffset, 1.2f, 1.6f, 0f, 0);
            // The south inner blocks sit at ±2.8, only 0.6 m outside the gate posts, instead of ±4
            // as in the north row.
            Add(PropKind.ConcreteBlock, cx - 2.8f, cz + RowOffset, 1.2f, 1.6f, 0f, 0);
            Add(PropKind.ConcreteBlock, cx + 2.8f, cz + RowOffset, 1.2f, 1.6f, 0f, 0);
            Add(PropKind.ConcreteBlock, cx + 7f, cz + RowOffset, 1.2f, 1.6f, 0f, 0);

            Add(PropKind.BarrierGate, cx - GateHalfWidth, cz + RowOffset, 0.3f, 1.55f, 0f, 0);
            Add(PropKind.BarrierGate, cx + GateHalfWidth, cz + RowOffset, 0.3f, 1.55f, 0f, 0);
            // Same geometry as gate 1001, moved to z = cz + 3, but owned by faction 2 and starting
            // closed; both gates share ControlPointId 1.
            gates.Add(new GateRecord
            {
                GateId = 1002, Position = new Vec3(cx - GateHalfWidth, 0, cz + RowOffset), Yaw = 0f,
                OwnerFactionId = 2, StartOpen = false, BoomLength = PassageWidth,
                CheckpointGate = true, ControlPointId = 1
            });

            // Мешки с песком у рядов.
            Add(PropKind.Sandbag, cx - 5f, cz - RowOffset - 1.4f, 2f, 0.9f, 0f, 0);
            // Sandbags stand 1.4 m outside their row: z = cz − 4.4 for the north one and z = cz +
            // 4.4 for the two south ones.
            Add(PropKind.Sandbag, cx + 5f, cz + RowOffset + 1.4f, 2f, 0.9f, 0f, 0);
            Add(PropKind.Sandbag, cx - 5f, cz + RowOffset + 1.4f, 2f, 0.9f, 0f, 0);

            // Наблюдательный пост и скамья на западном краю, ларёк с тайником на восточном.
            Add(PropKind.WatchPost, cx - 6.8f, cz + 6f, 1.8f, 3.8f, 0f, 0);
            Add(PropKind.Bench, cx - 7.8f, cz + 2f, 1.7f, 0.4f, 0f, 0);
            Add(PropKind.Booth, cx + 7.8f, cz + 5.2f, 2.6f, 2.6f, 0f, 0);
            // The cache has exactly the booth's position, so both records share one spot.
            Add(PropKind.Cache, cx + 7.8f, cz + 5.2f, 0.9f, 0.55f, 0f, 0);

            // These two blocks are turned 90° and stand past the row ends at x = cx ± 9, between
            // the two rows.
            Add(PropKind.ConcreteBlock, cx + 9f, cz + 1f, 1.2f, 1.6f, 90f, 0);
            Add(PropKind.ConcreteBlock, cx - 9f, cz - 1f, 1.2f, 1.6f, 90f, 0);
        }

        // Добавляет в чанк объекты, лежащие в его границах, вместе с их коллизией;
        // объекты поблизости от чанка отдаются в список для расчистки деревьев.
        public static void Collect(long seed, ChunkLayout chunk, IntRect chunkRect, float minX, float minZ, float maxX, float maxZ, List<PropRecord> treeClearanceProps)
        {
            // Building on demand here lets chunk generation call Collect without a separate setup
            // step.
            EnsureLayout(seed);
            // The 8-unit margin lets props up to 8 cells outside this chunk reach
            // treeClearanceProps, so tree filtering for the chunk can account for nearby props.
            var expanded = chunkRect.Expanded(8);
            for (int i = 0; i < props.Count; i++)
            {
                var p = props[i];
                // Positions are cast with (int), which truncates toward zero, so X = −0.5 tests as
                // 0. A null list skips clearance gathering but still fills the chunk.
                if (treeClearanceProps != null && expanded.Contains((int)p.Position.X, (int)p.Position.Z))
                    treeClearanceProps.Add(p);
                // Bounds are half-open, so a prop exactly on a shared edge (x = maxX) goes only to
                // the next chunk and is added once.
                if (p.Position.X < minX || p.Position.X >= maxX || p.Position.Z < minZ || p.Position.Z >= maxZ) continue;
                chunk.Props.Add(p);
                // The prop's collision boxes go into the chunk together with the prop itself.
                PropCatalog.AddCollision(p, chunk.CollisionBoxes);
            }
        }

        // Ширина прохода по коллизиям бетонных блоков и ворот к западу и востоку от центра контроля.
        public static float PassageWidthAt(long seed)
        {
            EnsureLayout(seed);
            var c = StartRegion.CheckpointCenter(seed);
            float westEnd = float.NegativeInfinity;
            float eastStart = float.PositiveInfinity;
            var boxes = new List<Aabb>(4);
            for (int i = 0; i < props.Count; i++)
            {
                var p = props[i];
                // Only blocks and gate posts bound the passage; sandbags, the booth and the other
                // props are ignored.
                if (p.Kind != PropKind.ConcreteBlock && p.Kind != PropKind.BarrierGate) continue;
                boxes.Clear();
                PropCatalog.AddCollision(p, boxes);
                for (int b = 0; b < boxes.Count; b++)
                {
                    var box = boxes[b];
                    // A box counts as west only if it ends at or before the center X, and as east
                    // only if it starts at or after it, so a box that straddles the center is
                    // skipped. Both rows feed the same two extremes, so the result is the
                    // narrowest gap across the rows taken together.
                    if (box.Max.X <= c.X) westEnd = System.Math.Max(westEnd, box.Max.X);
                    else if (box.Min.X >= c.X) eastStart = System.Math.Min(eastStart, box.Min.X);
                }
            }
            // Returns zero when no qualifying box lies on one of the two sides.
            if (float.IsNegativeInfinity(westEnd) || float.IsPositiveInfinity(eastStart)) return 0f;
            // For example, if the nearest west box ends at cx − 2 and the nearest east box starts
            // at cx + 2.5, the result is 4.5.
            return eastStart - westEnd;
        }

        /// <summary>
        /// Every prop is placed at ground level (Y = 0), and variant defaults to 0.
        /// </summary>
        static void Add(PropKind kind, float x, float z, float size, float height, float yaw, byte variant = 0)
        {
            props.Add(new PropRecord { Kind = kind, Position = new Vec3(x, 0, z), Size = size, Height = height, Yaw = yaw, Variant = variant });
        }
    }
}
