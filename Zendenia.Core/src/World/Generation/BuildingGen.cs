/*
 * Turns a building footprint and a seeded Pcg32 into a BuildingRecord made of axis-aligned
 * collision boxes, doorways, windows, stair points and loot points. Create first splits the
 * footprint into sections with BuildSections. It then finds the wall spans that same-height
 * sections do not share and cuts connection doors, one entrance, windows and ruin breaches into
 * them, emitting each solid wall piece as a box. Stairs, slabs, roofs, rubble and loot are added
 * after that. Every step draws from the one generator passed by ref, so the order of draws fixes
 * the result for a seed, and section 0 is treated throughout as the main section.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    /// <summary>
    /// Holds no state: results go into lists owned by Create or the caller, and all randomness
    /// comes from the Pcg32 passed by ref.
    /// </summary>
    public static class BuildingGen
    {
        /// <summary>
        /// Height of one storey; a section's wall height is its Floors times this, and the upper
        /// slab is laid at this height.
        /// </summary>
        public const float FloorHeight = 3.0f;
        /// <summary>
        /// Walking height of the upper floor: the 0.20 slab placed at FloorHeight tops out here,
        /// and the second stair flight ends exactly at this height.
        /// </summary>
        public const float UpperFloorY = 3.2f;
        /// <summary>
        /// Wall boxes extend half of this on each side of a span line. The same value also serves
        /// as the chance that a ruined wall is dropped and as the stair start offset.
        /// </summary>
        public const float WallThickness = 0.30f;
        /// <summary>
        /// Width of normal doors and breaches; ruined wall heights also start from this value.
        /// </summary>
        public const float DoorWidth = 1.7f;
        /// <summary>
        /// Height of every door opening; ComputeConnections also uses it as the minimum shared edge
        /// length before it adds a connecting door.
        /// </summary>
        public const float DoorHeight = 2.5f;
        /// <summary>
        /// Width of warehouse gates; ruined spans no longer than this are never dropped, and spans
        /// shorter than it get no windows.
        /// </summary>
        public const float GateWidth = 2.6f;

        /// <summary>
        /// Builds the full record for one building. The footprint must yield at least one section,
        /// because sections[0] is read unguarded. doorFacing 0, 1 and 2 pick the max Z, max X and
        /// min Z sides, and any other value acts as min X. A ruined building gets no roofs, no
        /// connection doors and no stairs.
        /// </summary>
        public static BuildingRecord Create(ref Pcg32 rng, uint id, BuildingArchetype archetype, IntRect footprint, int floors, byte doorFacing, bool ruined, byte material, int settlementId, QuarterType quarter)
        {
            List<Section> sections = BuildSections(ref rng, archetype, footprint, floors, out BuildingShape shape);
            List<float> heights = new List<float>(sections.Count);
            for (int i = 0; i < sections.Count; i++)
            {
                // Ruined sections get a broken wall height of 1.7 plus the hundredths drawn from
                // rng.Range(0, 140); intact ones are Floors * 3.0, for example 6.0 for two floors.
                float height = ruined ? DoorWidth + rng.Range(0, 140) * 0.01f : sections[i].Floors * FloorHeight;
                heights.Add(height);
            }

            bool upstairs = !ruined && sections[0].Floors > 1;
            if (upstairs)
            {
                // The stair hole is 3 by 4 and starts one unit in from the main section's min X
                // and Z corner, so narrower or shallower main sections are demoted to one floor.
                // This happens before spans and connections are computed, so a demoted main
                // section merges with single-storey wings instead of being walled off from them.
                if (sections[0].Rect.Width < 4 || sections[0].Rect.Depth < 5)
                {
                    sections[0].Floors = 1;
                    heights[0] = FloorHeight;
                    upstairs = false;
                }
            }

            List<Aabb> boxes = new List<Aabb>(220);
            List<DoorwayRecord> doorways = new List<DoorwayRecord>(3);
            List<WindowRecord> windows = new List<WindowRecord>(24);
            // Spans fix the indices that FindEntranceSpan returns and AddWalls compares against,
            // so all three must work on this same list.
            List<WallSpan> spans = ComputeExposedSpans(sections);
            // Ruins get no connection doors, so walls between sections of different height stay
            // solid apart from random breaches.
            List<Connection> connections = ruined ? new List<Connection>(0) : ComputeConnections(sections);
            // The entrance is an index into spans, or -1 when section 0 owns no span, in which
            // case AddWalls adds no doorway.
            int entrance = FindEntranceSpan(spans, doorFacing, sections[0].Rect, sections);
            AddWalls(boxes, doorways, windows, spans, heights, connections, entrance, sections[0].Rect, ref rng, archetype, ruined);

            IntRect hole = default;
            bool hasStairs = false;
            Vec3 stairEntry = Vec3.Zero;
            Vec3 stairExit = Vec3.Zero;
            Vec3 stairLanding = Vec3.Zero;
            if (upstairs)
            {
                Section main = sections[0];
                // The slab is cut with the hole that AddStairWell returns, so the second flight
                // rises through the gap; the 0.20 slab at FloorHeight tops out at UpperFloorY.
                AddStairWell(boxes, main.Rect, out hole, out stairEntry, out stairExit, out stairLanding);
                AddSlabWithHole(boxes, main.Rect, FloorHeight, 0.20f, hole);
                hasStairs = true;
            }

            float roofTop = 0f;
            for (int i = 0; i < sections.Count; i++)
            {
                Section section = sections[i];
                float height = heights[i];
                if (!ruined)
                {
                    // Intact sections get a 0.20 roof slab on top of their walls and a 0.08 floor
                    // plate inset 0.15 from the edges. height is then raised by the slab
                    // thickness, so roofTop ends up as the top of the highest roof.
                    AddBox(boxes, section.Rect.X, height, section.Rect.Z, section.Rect.MaxX, height + 0.20f, section.Rect.MaxZ);
                    height += 0.20f;
                    float eave = 0.15f;
                    AddBox(boxes, section.Rect.X + eave, 0f, section.Rect.Z + eave, section.Rect.MaxX - eave, 0.08f, section.Rect.MaxZ - eave);
                }
                else
                {
                    // Ruins instead get a count from rng.Range(1, 4) of 2.2 by 1.8 rubble slabs,
                    // each placed at least one unit inside the section's min X and min Z edges.
                    int debris = rng.Range(1, 4);
                    for (int d = 0; d < debris; d++)
                    {
                        float x = section.Rect.X + 1 + rng.Range(0, System.Math.Max(1, section.Rect.Width - 3));
                        float z = section.Rect.Z + 1 + rng.Range(0, System.Math.Max(1, section.Rect.Depth - 3));
                        AddBox(boxes, x, 0f, z, x + 2.2f, 0.22f, z + 1.8f);
                    }
                }

                if (height > roofTop)
                {
                    roofTop = height;
                }
            }

            if (ruined)
            {
                AddRuinDebris(boxes, ref rng, sections[0].Rect, doorways);
                // Makes sure a ruin ends with at least five boxes. Each pass adds one 0.9 by 0.45
                // by 0.8 crate at X offsets 0, 1.1 and 2.2, repeating along a single Z row, and
                // the loop stops as soon as the count reaches five, well inside its eight-pass
                // cap.
                for (int i = 0; boxes.Count < 5 && i < 8; i++)
                {
                    IntRect rect = sections[0].Rect;
                    float x = rect.X + 1.5f + i % 3 * 1.1f;
                    float z = rect.Z + 1.5f;
                    AddBox(boxes, x, 0f, z, x + 0.9f, 0.45f, z + 0.8f);
                }
            }

            List<LootPoint> loot = new List<LootPoint>(24);
            IntRect[] rooms = new IntRect[sections.Count];
            for (int i = 0; i < sections.Count; i++)
            {
                // Rooms are each section rect passed through Inset(1). AddLoot itself returns
                // early for every section except index 0.
                rooms[i] = sections[i].Rect.Inset(1);
                AddLoot(ref rng, loot, sections[i].Rect, archetype, quarter, i == 0, ruined);
            }

            IntRect[] rects = new IntRect[sections.Count];
            for (int i = 0; i < sections.Count; i++)
            {
                rects[i] = sections[i].Rect;
            }

            // Bounds cover the whole footprint from the ground up to roofTop, even for L and U
            // shapes whose sections leave parts of the footprint empty.
            Aabb bounds = new Aabb(new Vec3(footprint.X, 0f, footprint.Z), new Vec3(footprint.MaxX, roofTop, footprint.MaxZ));
            return new BuildingRecord
            {
                Id = id,
                Archetype = archetype,
                Shape = shape,
                Quarter = quarter,
                Footprint = footprint,
                Bounds = bounds,
                Floors = ruined ? 1 : floors,
                RoofTop = roofTop,
                Doorways = doorways.ToArray(),
                Windows = windows.ToArray(),
                LootPoints = loot.ToArray(),
                Boxes = boxes.ToArray(),
                Rooms = rooms,
                Sections = rects,
                StairEntry = stairEntry,
                StairExit = stairExit,
                StairLanding = stairLanding,
                StairHole = hole,
                HasStairs = hasStairs,
                IsRuined = ruined,
                Material = material,
                SettlementId = settlementId
            };
        }

        /// <summary>
        /// Runs the same section split as Create without building any geometry. It advances rng
        /// exactly as Create's first step does, so from an equal generator state it yields the
        /// rects Create starts from. The later stair demotion changes floor counts only, not the
        /// rects.
        /// </summary>
        public static List<IntRect> BuildSectionsRects(ref Pcg32 rng, BuildingArchetype archetype, IntRect footprint, int floors, out BuildingShape shape)
        {
            List<Section> sections = BuildSections(ref rng, archetype, footprint, floors, out shape);
            List<IntRect> rects = new List<IntRect>(sections.Count);
            for (int i = 0; i < sections.Count; i++)
            {
                rects.Add(sections[i].Rect);
            }

            return rects;
        }

        /// <summary>
        /// Splits the footprint into one to three sections. A single roll drawn by rng.Range(0,
        /// 100) picks the shape: U below 24 when the footprint allows it, L below 58, side split
        /// below 80, and otherwise one rectangle. A footprint that fails one size test falls
        /// through to the next test. Index 0 keeps the requested floors and extra sections are
        /// single-storey, except in the warehouse split where both halves are single-storey. Split
        /// sizes use integer percent math, so they truncate before clamping.
        /// </summary>
        private static List<Section> BuildSections(ref Pcg32 rng, BuildingArchetype archetype, IntRect footprint, int floors, out BuildingShape shape)
        {
            List<Section> sections = new List<Section>(3);
            shape = BuildingShape.Rect;
            int roll = rng.Range(0, 100);
            bool canCut = footprint.Depth >= 9 && footprint.Width >= 8;
            bool canNotch = footprint.Width >= 11 && footprint.Depth >= 11;
            if (archetype == BuildingArchetype.Warehouse && footprint.Width >= 10)
            {
                // Warehouses at least 10 wide always split side by side into two single-storey
                // halls, ignoring both floors and the roll. Example: width 12 and percent 60 give
                // 12*60/100 = 7, clamped to [4, 8], so the halls are 7 and 5 wide.
                int cut = (int)TerrainNoise.Clamp(footprint.Width * rng.Range(55, 71) / 100, 4, footprint.Width - 4);
                sections.Add(new Section { Rect = new IntRect(footprint.X, footprint.Z, cut, footprint.Depth), Floors = 1 });
                sections.Add(new Section { Rect = new IntRect(footprint.X + cut, footprint.Z, footprint.Width - cut, footprint.Depth), Floors = 1 });
                shape = BuildingShape.MultiSection;
                return sections;
            }

            if (canNotch && roll < 24)
            {
                // U shape: a full-width rear block keeps the floors, and two single-storey wings
                // fill the front corners with a courtyard between them. Example: a 12 by 12
                // footprint with depth percent 40 and width percent 30 gives front 4 and wing 3,
                // clamped to [3, 4]. The rear is then 12 by 8 at Z+4, and the 3 by 4 wings leave 6
                // units open between them.
                int front = (int)TerrainNoise.Clamp(footprint.Depth * rng.Range(35, 46) / 100, 3, System.Math.Max(3, footprint.Depth - 5));
                int wing = (int)TerrainNoise.Clamp(footprint.Width * rng.Range(28, 39) / 100, 3, System.Math.Max(3, footprint.Width / 2 - 2));
                int rear = footprint.Depth - front;
                sections.Add(new Section { Rect = new IntRect(footprint.X, footprint.Z + front, footprint.Width, rear), Floors = floors });
                sections.Add(new Section { Rect = new IntRect(footprint.X, footprint.Z, wing, front), Floors = 1 });
                sections.Add(new Section { Rect = new IntRect(footprint.MaxX - wing, footprint.Z, wing, front), Floors = 1 });
                shape = BuildingShape.U;
                return sections;
            }

            if (canCut && roll < 58)
            {
                // L shape: a full-width front block with a depth from rng.Range(55, 66) percent,
                // at least 4 from each end. A rear wing at least 5 wide sits flush with the left
                // or right side on a coin flip.
                int cut = (int)TerrainNoise.Clamp(footprint.Depth * rng.Range(55, 66) / 100, 4, footprint.Depth - 4);
                int wing = (int)TerrainNoise.Clamp(footprint.Width * rng.Range(55, 76) / 100, 5, footprint.Width);
                int x = rng.Chance(0.5f) ? footprint.X : footprint.MaxX - wing;
                sections.Add(new Section { Rect = new IntRect(footprint.X, footprint.Z, footprint.Width, cut), Floors = floors });
                sections.Add(new Section { Rect = new IntRect(x, footprint.Z + cut, wing, footprint.Depth - cut), Floors = 1 });
                shape = BuildingShape.L;
                return sections;
            }

            if (footprint.Width >= 9 && roll < 80)
            {
                // Side split: the left part keeps the floors and the right part is single-storey,
                // with at least 4 units on each side.
                int cut = (int)TerrainNoise.Clamp(footprint.Width * rng.Range(50, 66) / 100, 4, footprint.Width - 4);
                sections.Add(new Section { Rect = new IntRect(footprint.X, footprint.Z, cut, footprint.Depth), Floors = floors });
                sections.Add(new Section { Rect = new IntRect(footprint.X + cut, footprint.Z, footprint.Width - cut, footprint.Depth), Floors = 1 });
                shape = BuildingShape.MultiSection;
                return sections;
            }

            sections.Add(new Section { Rect = footprint, Floors = floors });
            return sections;
        }

        /// <summary>
        /// A class rather than a struct, so Create can lower Floors on the list element in place.
        /// AddSideSpans and ComputeConnections compare Floors to decide which shared edges keep
        /// walls.
        /// </summary>
        private sealed class Section
        {
            public IntRect Rect;
            public int Floors;
        }

        /// <summary>
        /// A door through the wall between sections with different floor counts. AlongX true means
        /// the wall runs along X at Z = Line; Center and Width are measured along the wall.
        /// </summary>
        private struct Connection
        {
            public bool AlongX;
            public float Line;
            public float Center;
            public float Width;
        }

        /// <summary>
        /// Emits each section's four edges (min Z, max Z, min X, max X) as spans, minus the parts
        /// covered by another section with the same floor count. A wall between sections of
        /// different heights is emitted once by each of the two sections, since each section adds
        /// its own edges.
        /// </summary>
        private static List<WallSpan> ComputeExposedSpans(List<Section> sections)
        {
            List<WallSpan> spans = new List<WallSpan>(40);
            for (int i = 0; i < sections.Count; i++)
            {
                IntRect r = sections[i].Rect;
                AddSideSpans(spans, sections, i, true, r.Z, r.X, r.MaxX);
                AddSideSpans(spans, sections, i, true, r.MaxZ, r.X, r.MaxX);
                AddSideSpans(spans, sections, i, false, r.X, r.Z, r.MaxZ);
                AddSideSpans(spans, sections, i, false, r.MaxX, r.Z, r.MaxZ);
            }

            return spans;
        }

        /// <summary>
        /// Collects the stretches of [from, to] covered by same-floor sections whose edge lies
        /// exactly on line, then emits the gaps between them. Example: edge 0..10 with occluders
        /// 2..4 and 3..6 emits 0..2; the cursor then moves to 4 and 6, and 6..10 is emitted last.
        /// </summary>
        private static void AddSideSpans(List<WallSpan> spans, List<Section> sections, int index, bool alongX, float line, float from, float to)
        {
            List<KeyValuePair<float, float>> occluders = new List<KeyValuePair<float, float>>(3);
            for (int j = 0; j < sections.Count; j++)
            {
                // Sections with a different floor count do not occlude, so a wall stays between a
                // tall section and a short one.
                if (j == index || sections[j].Floors != sections[index].Floors)
                {
                    continue;
                }

                IntRect other = sections[j].Rect;
                if (alongX)
                {
                    if (other.Z != line && other.MaxZ != line)
                    {
                        continue;
                    }

                    float left = System.Math.Max(from, other.X);
                    float right = System.Math.Min(to, other.MaxX);
                    if (right > left)
                    {
                        occluders.Add(new KeyValuePair<float, float>(left, right));
                    }
                }
                else
                {
                    if (other.X != line && other.MaxX != line)
                    {
                        continue;
                    }

                    float near = System.Math.Max(from, other.Z);
                    float far = System.Math.Min(to, other.MaxZ);
                    if (far > near)
                    {
                        occluders.Add(new KeyValuePair<float, float>(near, far));
                    }
                }
            }

            if (occluders.Count == 0)
            {
                spans.Add(new WallSpan { AlongX = alongX, Line = line, From = from, To = to, Section = index });
                return;
            }

            // Sorting by start lets one forward cursor sweep the edge; the cursor never moves
            // back, so overlapping occluders merge.
            occluders.Sort((a, b) => a.Key.CompareTo(b.Key));
            float cursor = from;
            for (int i = 0; i < occluders.Count; i++)
            {
                if (occluders[i].Key > cursor)
                {
                    spans.Add(new WallSpan { AlongX = alongX, Line = line, From = cursor, To = occluders[i].Key, Section = index });
                }

                if (occluders[i].Value > cursor)
                {
                    cursor = occluders[i].Value;
                }
            }

            if (cursor < to)
            {
                spans.Add(new WallSpan { AlongX = alongX, Line = line, From = cursor, To = to, Section = index });
            }
        }

        /// <summary>
        /// One straight stretch of wall: AlongX true runs along X at Z = Line, otherwise along Z at
        /// X = Line. From and To are positions along the wall, and Section indexes the owning
        /// section, which also picks the wall height.
        /// </summary>
        private struct WallSpan
        {
            public bool AlongX;
            public float Line;
            public float From;
            public float To;
            public int Section;
        }

        /// <summary>
        /// For each pair with different floor counts whose edges touch along Z or along X, adds one
        /// DoorWidth door at the midpoint of the shared length, provided that length is at least
        /// DoorHeight. Example: a wing spanning X 0..3 against a main section spanning 0..12 shares
        /// 0..3, so the door is centred at 1.5. Edges that touch without overlapping give a
        /// negative length and are skipped.
        /// </summary>
        private static List<Connection> ComputeConnections(List<Section> sections)
        {
            List<Connection> connections = new List<Connection>(4);
            for (int i = 0; i < sections.Count; i++)
            {
                for (int j = i + 1; j < sections.Count; j++)
                {
                    if (sections[i].Floors == sections[j].Floors)
                    {
                        continue;
                    }

                    IntRect a = sections[i].Rect;
                    IntRect b = sections[j].Rect;
                    if (a.MaxZ == b.Z || b.MaxZ == a.Z)
                    {
                        float line = a.MaxZ == b.Z ? a.MaxZ : b.MaxZ;
                        float from = System.Math.Max(a.X, b.X);
                        float to = System.Math.Min(a.MaxX, b.MaxX);
                        if (to - from >= DoorHeight)
                        {
                            connections.Add(new Connection { AlongX = true, Line = line, Center = (from + to) * 0.5f, Width = DoorWidth });
                        }
                    }
                    else if (a.MaxX == b.X || b.MaxX == a.X)
                    {
                        float line = a.MaxX == b.X ? a.MaxX : b.MaxX;
                        float from = System.Math.Max(a.Z, b.Z);
                        float to = System.Math.Min(a.MaxZ, b.MaxZ);
                        if (to - from >= DoorHeight)
                        {
                            connections.Add(new Connection { AlongX = false, Line = line, Center = (from + to) * 0.5f, Width = DoorWidth });
                        }
                    }
                }
            }

            return connections;
        }

        /// <summary>
        /// Picks the longest section-0 span that is at least 2.9 long and not set against another
        /// section. Pass 0 also requires the side named by doorFacing, and pass 1 drops that
        /// requirement. If both passes fail, the longest section-0 span of any length or position
        /// is used. Ties keep the earliest index, because only a strictly longer span replaces the
        /// best.
        /// </summary>
        private static int FindEntranceSpan(List<WallSpan> spans, byte doorFacing, IntRect main, List<Section> sections)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                int best = -1;
                float bestLength = 0f;
                for (int i = 0; i < spans.Count; i++)
                {
                    WallSpan span = spans[i];
                    if (span.Section != 0)
                    {
                        continue;
                    }

                    float length = span.To - span.From;
                    if (length < 2.9f || !IsExterior(sections, span))
                    {
                        continue;
                    }

                    if (pass == 0 && !MatchesFacing(span, doorFacing, main))
                    {
                        continue;
                    }

                    if (length > bestLength)
                    {
                        bestLength = length;
                        best = i;
                    }
                }

                if (best >= 0)
                {
                    return best;
                }
            }

            int fallback = -1;
            float fallbackLength = 0f;
            for (int i = 0; i < spans.Count; i++)
            {
                WallSpan span = spans[i];
                if (span.Section != 0)
                {
                    continue;
                }

                float length = span.To - span.From;
                if (length > fallbackLength)
                {
                    fallbackLength = length;
                    fallback = i;
                }
            }

            return fallback;
        }

        private static bool MatchesFacing(WallSpan span, byte doorFacing, IntRect main)
        {
            // Maps 0 to the max Z edge, 1 to max X, 2 to min Z and anything else to min X, with a
            // 0.01 tolerance on the line position.
            switch (doorFacing)
            {
                case 0: return span.AlongX && System.Math.Abs(span.Line - main.MaxZ) < 0.01f;
                case 1: return !span.AlongX && System.Math.Abs(span.Line - main.MaxX) < 0.01f;
                case 2: return span.AlongX && System.Math.Abs(span.Line - main.Z) < 0.01f;
                default: return !span.AlongX && System.Math.Abs(span.Line - main.X) < 0.01f;
            }
        }

        /// <summary>
        /// A span counts as interior when a section from index 1 onward has an edge on the same
        /// line overlapping it by more than 0.5. Same-floor neighbours were already cut away in
        /// AddSideSpans, so this mainly rejects walls shared with a section of a different height.
        /// </summary>
        private static bool IsExterior(List<Section> sections, WallSpan span)
        {
            for (int i = 1; i < sections.Count; i++)
            {
                IntRect r = sections[i].Rect;
                if (span.AlongX)
                {
                    if (System.Math.Abs(r.Z - span.Line) > 0.01f && System.Math.Abs(r.MaxZ - span.Line) > 0.01f)
                    {
                        continue;
                    }

                    float left = System.Math.Max(span.From, r.X);
                    if (System.Math.Min(span.To, r.MaxX) - left > 0.5f)
                    {
                        return false;
                    }
                }
                else
                {
                    if (System.Math.Abs(r.X - span.Line) > 0.01f && System.Math.Abs(r.MaxX - span.Line) > 0.01f)
                    {
                        continue;
                    }

                    float near = System.Math.Max(span.From, r.Z);
                    if (System.Math.Min(span.To, r.MaxZ) - near > 0.5f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A rectangular gap in a wall: Start and End run along the wall, Bottom and Top give its
        /// height range. Doors have Bottom 0, and windows have a raised sill.
        /// </summary>
        private struct Opening
        {
            public float Start;
            public float End;
            public float Bottom;
            public float Top;
        }

        /// <summary>
        /// For each span, gathers openings (connection doors, the entrance, windows, ruin breaches)
        /// into a fresh list, then builds the wall from 0 up to its section's height as boxes
        /// around them. entrance must index this same spans list.
        /// </summary>
        private static void AddWalls(List<Aabb> boxes, List<DoorwayRecord> doorways, List<WindowRecord> windows, List<WallSpan> spans, List<float> heights, List<Connection> connections, int entrance, IntRect main, ref Pcg32 rng, BuildingArchetype archetype, bool ruined)
        {
            for (int i = 0; i < spans.Count; i++)
            {
                WallSpan span = spans[i];
                float y = heights[span.Section];
                float length = span.To - span.From;
                // Ruins lose each non-entrance span longer than GateWidth with a 0.30 chance,
                // leaving gaps; the entrance wall and shorter spans are always kept.
                if (ruined && i != entrance && length > GateWidth && rng.Chance(WallThickness))
                {
                    continue;
                }

                List<Opening> openings = new List<Opening>(5);
                foreach (Connection connection in connections)
                {
                    if (connection.AlongX != span.AlongX || System.Math.Abs(connection.Line - span.Line) > 0.01f)
                    {
                        continue;
                    }

                    // A connection door needs its centre at least 0.9 from either span end, so the
                    // 1.7 opening fits with a small jamb. Both sections' copies of a shared wall
                    // lie on the same line, so both get this door.
                    if (connection.Center < span.From + 0.9f || connection.Center > span.To - 0.9f)
                    {
                        continue;
                    }

                    openings.Add(new Opening { Start = connection.Center - connection.Width * 0.5f, End = connection.Center + connection.Width * 0.5f, Bottom = 0f, Top = DoorHeight });
                }

                if (i == entrance)
                {
                    // Warehouses use the wide gate unless the span is under 3.8, that is the gate
                    // width plus 1.2; shorter spans fall back to a normal door.
                    float width = archetype == BuildingArchetype.Warehouse ? GateWidth : DoorWidth;
                    if (length < width + 1.2f)
                    {
                        width = DoorWidth;
                    }

                    // Example: an 8-long span from 0 with percent 50 gives centre 4. For a 1.7
                    // door the clamp range is 1.40..6.60, so the opening covers 3.15..4.85.
                    float center = span.From + length * rng.Range(35, 66) / 100f;
                    center = TerrainNoise.Clamp(center, span.From + width * 0.5f + 0.55f, span.To - width * 0.5f - 0.55f);
                    openings.Add(new Opening { Start = center - width * 0.5f, End = center + width * 0.5f, Bottom = 0f, Top = DoorHeight });
                    // The facing comes from which main edge the span lies on, with the same coding
                    // as MatchesFacing. It therefore matches the wall actually chosen, even when
                    // pass 1 or the fallback ignored doorFacing.
                    byte facing = span.AlongX
                        ? (System.Math.Abs(span.Line - main.Z) < 0.01f ? (byte)2 : (byte)0)
                        : (System.Math.Abs(span.Line - main.X) < 0.01f ? (byte)3 : (byte)1);
                    doorways.Add(new DoorwayRecord
                    {
                        Position = span.AlongX ? new Vec3(center, 0f, span.Line) : new Vec3(span.Line, 0f, center),
                        Facing = facing,
                        Width = width,
                        Height = DoorHeight
                    });
                }
                else if (length >= 2.4f)
                {
                    // Ground-floor windows run from a sill at 1.0 to a head at 2.3;
                    // AddWindowOpenings returns without adding any when a span is under 2.6.
                    AddWindowOpenings(openings, windows, span, length, 1.0f, 2.3f, ref rng);
                    // Ruins may also get a door-sized breach placed by rng.Range(30, 71) percent
                    // along the span and kept 0.6 clear of its ends.
                    if (ruined && rng.Chance(0.35f))
                    {
                        float width = DoorWidth;
                        float center = TerrainNoise.Clamp(span.From + length * rng.Range(30, 71) / 100f, span.From + width * 0.5f + 0.6f, span.To - width * 0.5f - 0.6f);
                        if (OverlapsOpening(openings, center - width * 0.5f, center + width * 0.5f))
                        {
                            continue;
                        }

                        openings.Add(new Opening { Start = center - width * 0.5f, End = center + width * 0.5f, Bottom = 0f, Top = DoorHeight });
                    }
                }

                // Only intact walls taller than 4.2, such as two-storey sections at 6.0, get a
                // second window row from 4.1 to 5.4; this includes the entrance span.
                if (!ruined && y > 4.2f)
                {
                    AddWindowOpenings(openings, windows, span, length, 4.1f, 5.4f, ref rng);
                }

                if (span.AlongX)
                {
                    AddWallX(boxes, span.Line, span.From, span.To, 0f, y, WallThickness, openings);
                }
                else
                {
                    AddWallZ(boxes, span.Line, span.From, span.To, 0f, y, WallThickness, openings);
                }
            }
        }

        /// <summary>
        /// Overlap test on open intervals along the wall, so openings that only touch at an end do
        /// not count.
        /// </summary>
        private static bool OverlapsOpening(List<Opening> openings, float start, float end)
        {
            for (int i = 0; i < openings.Count; i++)
            {
                if (end > openings[i].Start && start < openings[i].End)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits the span into equal segments and may place one window near the centre of each,
        /// jittered by up to 15 percent of the segment. Widths start at 0.95 and go up in 0.10
        /// steps. A window is skipped on a 0.22 chance, when its segment is too narrow, or when it
        /// would overlap an existing opening. Each accepted window is stored both as an Opening and
        /// as a WindowRecord.
        /// </summary>
        private static void AddWindowOpenings(List<Opening> openings, List<WindowRecord> windows, WallSpan span, float length, float bottom, float top, ref Pcg32 rng)
        {
            if (length < GateWidth)
            {
                return;
            }

            // One window per 3.4 units, truncated and clamped to 1..3. Example: length 8 gives
            // 2.35, so 2 windows in segments 4 long centred near From+2 and From+6.
            int windowCount = (int)TerrainNoise.Clamp((int)(length / 3.4f), 1, 3);
            float segment = length / windowCount;
            for (int w = 0; w < windowCount; w++)
            {
                if (rng.Chance(0.22f))
                {
                    continue;
                }

                float width = 0.95f + rng.Range(0, 5) * 0.10f;
                // The window needs 0.9 of spare length within its segment.
                if (segment < width + 0.9f)
                {
                    continue;
                }

                // The clamp keeps each window edge at least 0.45 from the span ends.
                float center = TerrainNoise.Clamp(span.From + segment * (w + 0.5f) + rng.Range(-15, 16) * 0.01f * segment, span.From + width * 0.5f + 0.45f, span.To - width * 0.5f - 0.45f);
                float start = center - width * 0.5f;
                float end = center + width * 0.5f;
                if (OverlapsOpening(openings, start, end))
                {
                    continue;
                }

                openings.Add(new Opening { Start = start, End = end, Bottom = bottom, Top = top });
                windows.Add(new WindowRecord { Line = span.Line, AlongX = span.AlongX, From = start, To = end, Bottom = bottom, Top = top });
            }
        }

        /// <summary>
        /// Sweeps the openings in Start order and emits full-height boxes between them. Openings
        /// with a raised Bottom also get a sill box below, and openings whose Top is under the wall
        /// top get a lintel box above. Openings are clamped to the span, and the cursor never moves
        /// back. Example: span 0..8, height 3 and door 3.15..4.85 with top 2.5 yield 0..3.15 full,
        /// 3.15..4.85 from 2.5 to 3, and 4.85..8 full.
        /// </summary>
        private static void AddWallX(List<Aabb> boxes, float z, float from, float to, float y0, float y1, float thickness, List<Opening> openings)
        {
            if (to <= from)
            {
                return;
            }

            // Sorts the caller's list in place.
            openings.Sort((a, b) => a.Start.CompareTo(b.Start));
            float cursor = from;
            float half = thickness * 0.5f;
            for (int i = 0; i < openings.Count; i++)
            {
                Opening o = openings[i];
                float start = TerrainNoise.Clamp(o.Start, from, to);
                float end = TerrainNoise.Clamp(o.End, from, to);
                if (start > cursor)
                {
                    AddBox(boxes, cursor, y0, z - half, start, y1, z + half);
                }

                if (o.Bottom > y0)
                {
                    AddBox(boxes, start, y0, z - half, end, o.Bottom, z + half);
                }

                if (o.Top < y1)
                {
                    AddBox(boxes, start, o.Top, z - half, end, y1, z + half);
                }

                if (end > cursor)
                {
                    cursor = end;
                }
            }

            if (cursor < to)
            {
                AddBox(boxes, cursor, y0, z - half, to, y1, z + half);
            }
        }

        /// <summary>
        /// Mirrors AddWallX with the axes swapped: thickness is taken along X around the line, and
        /// the sweep runs along Z.
        /// </summary>
        private static void AddWallZ(List<Aabb> boxes, float x, float from, float to, float y0, float y1, float thickness, List<Opening> openings)
        {
            if (to <= from)
            {
                return;
            }

            openings.Sort((a, b) => a.Start.CompareTo(b.Start));
            float cursor = from;
            float half = thickness * 0.5f;
            for (int i = 0; i < openings.Count; i++)
            {
                Opening o = openings[i];
                float start = TerrainNoise.Clamp(o.Start, from, to);
                float end = TerrainNoise.Clamp(o.End, from, to);
                if (start > cursor)
                {
                    AddBox(boxes, x - half, y0, cursor, x + half, y1, start);
                }

                if (o.Bottom > y0)
                {
                    AddBox(boxes, x - half, y0, start, x + half, o.Bottom, end);
                }

                if (o.Top < y1)
                {
                    AddBox(boxes, x - half, o.Top, start, x + half, y1, end);
                }

                if (end > cursor)
                {
                    cursor = end;
                }
            }

            if (cursor < to)
            {
                AddBox(boxes, x - half, y0, cursor, x + half, y1, to);
            }
        }

        /// <summary>
        /// Scatters a count from rng.Range(3, 9) of rubble boxes over the main section. Any
        /// candidate whose centre lies within 2.6 of a doorway is discarded, since 6.7599993 is
        /// about 2.6 squared. Positions are drawn before that test, so discarded candidates still
        /// consume draws. Half-size starts at 0.4 in 0.09 steps, and height is a fraction of it
        /// starting at 0.5 in 0.1 steps.
        /// </summary>
        private static void AddRuinDebris(List<Aabb> boxes, ref Pcg32 rng, IntRect rect, List<DoorwayRecord> doorways)
        {
            int count = rng.Range(3, 9);
            for (int i = 0; i < count; i++)
            {
                float x = rect.X + 1.2f + rng.Range(0, System.Math.Max(1, rect.Width - 3));
                float z = rect.Z + 1.2f + rng.Range(0, System.Math.Max(1, rect.Depth - 3));
                bool nearDoor = false;
                for (int d = 0; d < doorways.Count; d++)
                {
                    float dx = doorways[d].Position.X - x;
                    float dz = doorways[d].Position.Z - z;
                    if (dx * dx + dz * dz < 6.7599993f)
                    {
                        nearDoor = true;
                        break;
                    }
                }

                if (nearDoor)
                {
                    continue;
                }

                float size = 0.4f + rng.Range(0, 9) * 0.09f;
                float height = size * (0.5f + rng.Range(0, 8) * 0.1f);
                AddBox(boxes, x - size, 0f, z - size, x + size, height, z + size);
            }
        }

        /// <summary>
        /// Builds a switchback stair inside a 3 by 4 hole one unit in from the section's min X and
        /// Z corner. Six 0.38-deep steps rise along +Z to a landing at 1.6, which is 6 × 0.2666667.
        /// Six more steps run back along -Z beside the first flight, up to 3.2, which is
        /// UpperFloorY. Every step box starts at y 0, so both flights are solid. The section must
        /// be at least 4 by 5, as Create ensures.
        /// </summary>
        public static void AddStairWell(List<Aabb> boxes, IntRect section, out IntRect hole, out Vec3 entry, out Vec3 exit, out Vec3 landingPoint)
        {
            hole = new IntRect(section.X + 1, section.Z + 1, 3, 4);
            float x = hole.X + 0.35f;
            float zStart = hole.Z + WallThickness;
            const float riser = 0.2666667f;
            for (int i = 0; i < 6; i++)
            {
                float stepZ = zStart + 0.38f * i;
                AddBox(boxes, x, 0f, stepZ, x + 1.05f, riser * (i + 1), stepZ + 0.38f);
            }

            // The landing starts where the sixth step ends, zStart + 2.28, and is 2.22 wide so it
            // spans both flights.
            float landingZ = zStart + 0.38f * 6f;
            float landingY = riser * 6f;
            AddBox(boxes, x, 0f, landingZ, x + 2.1f + 0.12f, landingY, landingZ + 0.85f);

            float upX = x + 1.05f + 0.12f;
            for (int i = 0; i < 6; i++)
            {
                // The second flight starts beside the landing, and each further step moves 0.38
                // toward min Z and rises one more riser.
                float stepZ = landingZ - 0.38f * i;
                float low = stepZ - 0.38f;
                AddBox(boxes, upX, 0f, low, upX + 1.05f, landingY + riser * (i + 1), stepZ);
            }

            // Entry lies 0.45 before the first step at ground level. Exit lies at upper-floor
            // height 0.6 past the hole's min Z edge, which puts it on the slab beyond the top
            // step. landingPoint is the centre of the landing.
            entry = new Vec3(x + 0.525f, 0f, zStart - 0.45f);
            exit = new Vec3(upX + 0.525f, UpperFloorY, hole.Z - 0.6f);
            landingPoint = new Vec3(upX + 0.525f, landingY, landingZ + 0.425f);
        }

        /// <summary>
        /// Clips the hole to the footprint, and lays one solid slab when what is left of the hole
        /// is under 0.5 on either axis. Otherwise it adds four boxes: full-depth strips on each
        /// side of the hole and two strips before and after it. Example: footprint 0..10 by 0..8
        /// with hole 1..4 by 1..5 gives strips 0..1 and 4..10 at full depth, then 1..4 by 0..1 and
        /// 1..4 by 5..8.
        /// </summary>
        public static void AddSlabWithHole(List<Aabb> boxes, IntRect footprint, float y, float thickness, IntRect hole)
        {
            float x0 = footprint.X;
            float z0 = footprint.Z;
            float x1 = footprint.MaxX;
            float z1 = footprint.MaxZ;
            float hx0 = System.Math.Max((float)hole.X, x0);
            float hx1 = System.Math.Min((float)hole.MaxX, x1);
            float hz0 = System.Math.Max((float)hole.Z, z0);
            float hz1 = System.Math.Min((float)hole.MaxZ, z1);
            if (hx1 - hx0 < 0.5f || hz1 - hz0 < 0.5f)
            {
                AddBox(boxes, x0, y, z0, x1, y + thickness, z1);
                return;
            }

            AddBox(boxes, x0, y, z0, hx0, y + thickness, z1);
            AddBox(boxes, hx1, y, z0, x1, y + thickness, z1);
            AddBox(boxes, hx0, y, z0, hx1, y + thickness, hz0);
            AddBox(boxes, hx0, y, hz1, hx1, y + thickness, z1);
        }

        /// <summary>
        /// Only the main section gets loot: two points, or one in ruins, at random whole-unit
        /// offsets plus 0.6 inside the inset rect, 0.05 above the ground. Each point gets its own
        /// tier roll. Other sections return before any draw, so they consume no random numbers.
        /// </summary>
        private static void AddLoot(ref Pcg32 rng, List<LootPoint> loot, IntRect rect, BuildingArchetype archetype, QuarterType quarter, bool mainSection, bool ruined)
        {
            if (!mainSection)
            {
                return;
            }

            int attempts = ruined ? 1 : 2;
            IntRect inner = rect.Inset(1);
            for (int i = 0; i < attempts; i++)
            {
                float x = inner.X + 0.6f + rng.Range(0, System.Math.Max(1, inner.Width - 1));
                float z = inner.Z + 0.6f + rng.Range(0, System.Math.Max(1, inner.Depth - 1));
                loot.Add(new LootPoint { Position = new Vec3(x, 0.05f, z), Tier = RollLootTier(ref rng, archetype, quarter, ruined) });
            }
        }

        /// <summary>
        /// Turns one roll from rng.Range(0, 100) into tier 3, 2, 1 or 0 by walking bands in order:
        /// rare, then fine, then a fixed 35, and tier 0 for the rest. Rare is 9 for warehouses or
        /// ruins and 3 otherwise. Fine is 26 for Block, else 30 in the Industrial quarter or in
        /// ruins, else 14. Example: an intact house outside Industrial gets tier 3 below 3, tier 2
        /// below 17, tier 1 below 52, and tier 0 above that.
        /// </summary>
        private static byte RollLootTier(ref Pcg32 rng, BuildingArchetype archetype, QuarterType quarter, bool ruined)
        {
            int roll = rng.Range(0, 100);
            int rareChance = archetype == BuildingArchetype.Warehouse ? 9 : ruined ? 9 : 3;
            int fineChance = archetype == BuildingArchetype.Block ? 26 : quarter == QuarterType.Industrial ? 30 : ruined ? 30 : 14;
            if (roll < rareChance)
            {
                return 3;
            }

            if (roll < rareChance + fineChance)
            {
                return 2;
            }

            if (roll < rareChance + fineChance + 35)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Drops boxes that are empty or inverted on any axis; the wall, slab and stair builders
        /// rely on this to pass zero-width pieces without checking them.
        /// </summary>
        public static void AddBox(List<Aabb> boxes, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            if (x1 <= x0 || y1 <= y0 || z1 <= z0)
            {
                return;
            }

            boxes.Add(new Aabb(new Vec3(x0, y0, z0), new Vec3(x1, y1, z1)));
        }
    }
}
