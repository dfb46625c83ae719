using System;
using System.Collections.Generic;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    // Ориентиры мира: спавн, деревня, контрольная точка, развалины, лес, а также лагеря и их зоны контроля.
    public sealed class WorldLandmarks
    {
        public Vec3 Spawn;
        public Vec3 Village;
        public Vec3 Checkpoint;
        public Vec3 Ruins;
        public Vec3 Forest;
        /// <summary>
        /// Checkpoint, Ruins and Forest have meaning only when their Has flag is set. Village has
        /// no flag, and FindLandmarks fills it from Spawn when none is found.
        /// </summary>
        public Boolean HasCheckpoint;
        public Boolean HasRuins;
        public Boolean HasForest;

        // Лагеря и соответствующие им зоны контроля.
        public readonly List<CampRecord> Camps = new List<CampRecord>(3);
        public readonly List<ControlZone> ControlZones = new List<ControlZone>(8);

        /// <summary>
        /// Village is always printed; the other three print a placeholder when their flag is false.
        /// </summary>
        public String Describe() =>
            "spawn=" + Spawn + " village=" + Village + " checkpoint=" + (HasCheckpoint ? Checkpoint.ToString() : "нет") +
            " ruins=" + (HasRuins ? Ruins.ToString() : "нет") + " forest=" + (HasForest ? Forest.ToString() : "нет");
    }
}
