/*
 * Core model enums: staff roles numbered upward from Player to Owner, bit-flag permissions and
 * trader kinds.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Combat;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Persistence;
using WindowRecord = Zendenia.Core.World.Generation.WindowRecord;

namespace Zendenia.Core.Model
{
    public enum PlayerRole
    {
        Player = 0,
        Mod = 1,
        Admin = 2,
        Owner = 3
    }

    [Flags]
    public enum Permission
    {
        None = 0,
        GrantRole = 1 << 0,
        GiveItem = 1 << 1,
        Teleport = 1 << 2,
        SpawnTrader = 1 << 3,
        Flight = 1 << 4,
        GodMode = 1 << 5,
        RevealIds = 1 << 6,
        KickBan = 1 << 7,
        TimeWeather = 1 << 8,
        Inspect = 1 << 9,
        SaveWorld = 1 << 10,
        Announce = 1 << 11,
        /// <summary>
        /// -1 sets every bit, so All also covers any bit beyond the twelve listed.
        /// </summary>
        All = -1
    }

    public enum TraderKind : byte
    {
        Scavenger,
        Supplier,
        MillKeeper
    }
}
