using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    // Расчистка деревьев: ствол не стоит в постройке, в предмете и внутри лагеря.
    public static class TreePlacement
    {
        /// <summary>
        /// Gap from a building footprint to the trunk surface. It is the 1.2 m margin that
        /// SettlementGen keeps between yard props and buildings, so yard trees can still stand in
        /// the outer yard ring.
        /// </summary>
        public const float BuildingClearance = 1.2f;
        /// <summary>
        /// Gap from a prop's collision boxes to the trunk surface.
        /// </summary>
        public const float PropClearance = 0.5f;
        /// <summary>
        /// Trees keep this far outside a camp's wall ring (its bounds).
        /// </summary>
        public const float CampClearance = 2f;

        // Убирает из чанка деревья, стоящие слишком близко к постройкам, предметам или лагерям.
        public static void FilterChunk(long seed, ChunkLayout chunk, CampRecord[] camps, List<BuildingRecord> buildings, List<PropRecord> props)
        {
            if (chunk.Trees.Count == 0) return;
            // Prop boxes are built once for the whole chunk instead of once per tree.
            var boxes = PropBoxes(props);
            chunk.Trees.RemoveAll(t => !IsClear(t, buildings, boxes, camps));
        }

        /// <summary>
        /// Null lists count as empty. The seed is not needed by the current rules.
        /// </summary>
        public static bool IsAllowed(long seed, TreeRecord tree, List<BuildingRecord> buildings, List<PropRecord> props, CampRecord[] camps)
        {
            if (tree == null) return false;
            return IsClear(tree, buildings, PropBoxes(props), camps);
        }

        static List<Aabb> PropBoxes(List<PropRecord> props)
        {
            var boxes = new List<Aabb>(props == null ? 0 : props.Count * 2);
            if (props == null) return boxes;
            // Visual-only props (shrubs, craters, awnings) give no boxes and so never push trees away.
            for (int i = 0; i < props.Count; i++) PropCatalog.AddCollision(props[i], boxes);
            return boxes;
        }

        static bool IsClear(TreeRecord tree, List<BuildingRecord> buildings, List<Aabb> propBoxes, CampRecord[] camps)
        {
            float x = tree.Position.X, z = tree.Position.Z;
            float r = tree.TrunkRadius;

            if (buildings != null)
            {
                float m = BuildingClearance + r;
                for (int i = 0; i < buildings.Count; i++)
                {
                    var b = buildings[i];
                    if (b == null) continue;
                    var f = b.Footprint;
                    if (x > f.X - m && x < f.MaxX + m && z > f.Z - m && z < f.MaxZ + m) return false;
                }
            }

            // Distance from the trunk centre to each box in the XZ plane.
            float reach = r + PropClearance;
            for (int i = 0; i < propBoxes.Count; i++)
            {
                var box = propBoxes[i];
                float dx = System.Math.Max(0f, System.Math.Max(box.Min.X - x, x - box.Max.X));
                float dz = System.Math.Max(0f, System.Math.Max(box.Min.Z - z, z - box.Max.Z));
                if (dx * dx + dz * dz < reach * reach) return false;
            }

            if (camps != null)
            {
                for (int i = 0; i < camps.Length; i++)
                {
                    var camp = camps[i];
                    if (camp == null) continue;
                    var c = camp.bounds;
                    if (x > c.X - CampClearance && x < c.MaxX + CampClearance &&
                        z > c.Z - CampClearance && z < c.MaxZ + CampClearance) return false;
                }
            }
            return true;
        }
    }
}
