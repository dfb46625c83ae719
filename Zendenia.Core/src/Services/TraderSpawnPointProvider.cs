/*
 * Callback shape for placing a trader of a given kind from the current player positions: it
 * returns true with a spawn position and a route end, or false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core;
using Zendenia.Core.Combat;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Persistence;
using Zendenia.Core.Physics;

namespace Zendenia.Core.Services
{
    public delegate bool TraderSpawnPointProvider(TraderKind kind,
                                                  IReadOnlyList<Vec3> playerPositions,
                                                  out Vec3 position,
                                                  out Vec3 routeEnd);
}
