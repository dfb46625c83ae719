/*
 * Crafting and economy enums: the station a craft uses (by hand, workbench or stove) and the
 * economy's item categories, which unlike ItemCategory include Chem.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Combat;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Persistence;
using Zendenia.Core.Physics;
using Zendenia.Core.World.Generation;

namespace Zendenia.Core.Services
{
    public enum CraftStationKind : byte
    {
        Hand,
        Workbench,
        Stove
    }

    public enum EconomyCategory : byte
    {
        Metal,
        Cloth,
        Material,
        Parts,
        Chem,
        Food,
        Water,
        Medical,
        Fuel
    }
}
