/*
 * Runs the server side of the curfew atmosphere: zone, garrison and roaming patrols, fixed and
 * road-side searchlight towers, suspicion-driven penalties and a nightly raid on a control point.
 * Tick advances a shared scan clock and counts game days when the hour wraps past midnight, then
 * updates patrols, towers and the raid. On its own timers it captures beam targets every 0.1 s,
 * broadcasts a snapshot every 0.2 s and runs detection every 1 s. Detection raises each player's
 * suspicion: a first-level crossing is punished at once, while higher ones wait in
 * pendingPenalties until a chasing patrol has been close for a second. Initialize installs the
 * player-ready and movement-blocking hooks; Shutdown removes tower collision and clears the
 * collections; combat code reaches patrols through ids offset by PatrolTargetIdBase.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Combat;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Physics;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Серверная часть атмосферы: комендантский час, прожекторы,
    /// патрули и последствия обнаружения.
    /// </summary>
    public sealed class ServerAtmosphereSystem
    {
        /// <summary>
        /// Seconds between periodic roaming spawn attempts. Initialize fills the timer to this
        /// value, so the first Tick already makes an attempt.
        /// </summary>
        private const float RoamingSpawnInterval = 60f;
        /// <summary>
        /// A player outside the fence with more than RoamingNearbyTarget live patrols of any kind
        /// within this XZ radius gets no roaming patrol. The check is strictly greater, so four or
        /// more block it and three still allow one.
        /// </summary>
        private const float RoamingNearbyRadius = 90f;
        private const int RoamingNearbyTarget = 3;
        /// <summary>
        /// Cap on live roaming patrols as counted by CountRoaming; downed roaming patrols do not
        /// count against it.
        /// </summary>
        private const int MaxRoamingPatrols = 12;
        /// <summary>
        /// A roaming patrol that stays farther than this from every player for
        /// RoamingDespawnSeconds in total is removed. Coming back within range resets the count.
        /// </summary>
        private const float RoamingDespawnRadius = 110f;
        private const float RoamingDespawnSeconds = 60f;
        /// <summary>
        /// Radius range for roaming spawn samples around a player. After road snapping,
        /// TryFindRoamingSpawn only accepts points between 24 and 63 m from the player.
        /// </summary>
        private const float RoamingSpawnMin = 26f;
        private const float RoamingSpawnMax = 55f;
        /// <summary>
        /// HP a patrol gets when restored and whenever a live patrol is found with HP at or below
        /// zero.
        /// </summary>
        private const short PatrolMaxHp = 100;
        /// <summary>
        /// Added to a patrol id to form its combat NPC id, so patrol 7 becomes 100007.
        /// ApplyNpcCombatDamage subtracts it again to find the patrol.
        /// </summary>
        public const int PatrolTargetIdBase = 100000;

        /// <summary>
        /// Supplies the clock, players, world, combat, chat, items and control points that every
        /// method here reads from.
        /// </summary>
        private readonly ServerRuntime runtime;
        /// <summary>
        /// Holds every patrol kind in one list, told apart by the Garrison, Roaming and Inside
        /// flags. Entries are removed from the middle by TrimPatrols and UpdateRoaming, so other
        /// code refers to patrols by Id, never by index.
        /// </summary>
        private readonly List<PatrolAgent> patrols = new List<PatrolAgent>(6);
        /// <summary>
        /// Fixed towers, built once by EnsureTowers and kept until Shutdown.
        /// </summary>
        private readonly List<TowerAgent> towers = new List<TowerAgent>(8);
        /// <summary>
        /// Road towers keyed by their packed 150 m grid cell. They are created near players and
        /// dropped again when every player is more than 260 m away.
        /// </summary>
        private readonly Dictionary<long, TowerAgent> roadTowers = new Dictionary<long, TowerAgent>(16);
        /// <summary>
        /// Scratch list of keys to unload, filled first so the dictionary is not modified while it
        /// is being enumerated.
        /// </summary>
        private readonly List<long> roadTowerKeys = new List<long>(16);
        /// <summary>
        /// Cells that can never host a road tower. The set is cleared only in Shutdown, so these
        /// cells are not generated again.
        /// </summary>
        private readonly HashSet<long> roadTowerMisses = new HashSet<long>();
        private float detectionTimer;
        private float beamTimer;
        private float stateTimer;
        /// <summary>
        /// Seconds accumulated by Tick. It drives scan angles, attack cooldowns, garrison respawn
        /// times and the debug log throttle.
        /// </summary>
        private float scanTime;
        private float towerScanTimer;
        /// <summary>
        /// Set before building, so EnsureTowers runs only once even when fewer towers than
        /// candidates come out.
        /// </summary>
        private bool towersBuilt;
        private bool squareGarrisonSeeded;
        private const float RoadTowerSpacing = 150f;
        private const float RoadTowerLoadRadius = 200f;
        private const float RoadTowerUnloadRadius = 260f;
        /// <summary>
        /// Ids of players who already triggered their first spawn attempt on being seen outside the
        /// fence. Each id triggers this once until Shutdown.
        /// </summary>
        private readonly HashSet<int> roamingSeeded = new HashSet<int>();
        private float roamingTimer = RoamingSpawnInterval;
        /// <summary>
        /// Starts at 1 and only increases, so no patrol has id 0 and ids are never reused within a
        /// run.
        /// </summary>
        private int nextPatrolId = 1;
        /// <summary>
        /// Last curfew state seen by HandleCurfewTransition. Comparing against it turns the clock's
        /// flag into start and end events.
        /// </summary>
        private bool lastCurfew;
        /// <summary>
        /// Set only when this instance announced a curfew start, so an end message is never sent
        /// for a curfew that was not announced.
        /// </summary>
        private bool announcedCurfew;
        /// <summary>
        /// Shared generator for roaming spawn sampling and confiscation. Its seed is fixed, so the
        /// sequence of draws repeats on every server start.
        /// </summary>
        private Pcg32 rng = new Pcg32(20261116ul, 0x2DDul);
        // Защита контрольных точек: рейд перемещает патрульные группы,
        // не создавая второй список врагов.
        private readonly List<int> raidPatrolIds = new List<int>(4);
        /// <summary>
        /// Counts hour wraparounds seen by Tick, starting from 0. Downed patrols compare against it
        /// to come back, and BeginRaid uses it to choose a target.
        /// </summary>
        private int gameDay;
        private float lastGameHour;
        /// <summary>
        /// Makes sure BeginRaid runs only once per curfew period; UpdateRaid resets it when the
        /// curfew ends.
        /// </summary>
        private bool nightRaidStarted;
        private ControlPointRecord raidTarget;
        private float raidProgress;
        private bool raidActive;

        public int PatrolCount => patrols.Count;
        /// <summary>
        /// Sums both tower stores, since road towers are kept apart from the fixed list.
        /// </summary>
        public int TowerCount => towers.Count + roadTowers.Count;
        /// <summary>
        /// Reads false when no clock exists, which turns off tower capture, beam lighting and
        /// raids.
        /// </summary>
        public bool Curfew => runtime.Clock != null && runtime.Clock.Curfew;
        public int PendingPenalties => pendingPenalties.Count;
        /// <summary>
        /// Maps a player id to the highest deferred penalty severity, which is 2 or more.
        /// TryContactPenalty consumes the entry, and DetectPlayers lowers or removes it as
        /// suspicion falls.
        /// </summary>
        private readonly Dictionary<int, int> pendingPenalties = new Dictionary<int, int>(16);
        /// <summary>
        /// Holds the next scanTime at which a searchlight debug line may be written for a player,
        /// one line per player every 5 s.
        /// </summary>
        private readonly Dictionary<int, float> searchlightLogTimes = new Dictionary<int, float>(8);

        public ServerAtmosphereSystem(ServerRuntime runtime)
        {
            // A null runtime is rejected here, since every update path dereferences it without
            // checking.
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public void Initialize()
        {
            // Keeps any existing PlayerReady handler and runs it first, then sends this system's
            // state to the player who just became ready.
            var previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = net =>
            {
                previousReady?.Invoke(net);
                SendState(net);
            };
            // Player movement is checked against live patrol positions through BlocksPlayer from
            // now on.
            NetServices.MovementBlocker = BlocksPlayer;
            // Starting from the current curfew state keeps the first Tick from announcing a
            // transition that did not happen.
            lastCurfew = Curfew;
            announcedCurfew = false;
            roamingTimer = RoamingSpawnInterval;
        }

        public void Shutdown()
        {
            // Removes dynamic collision before the collections are cleared, because collision keys
            // are derived from tower positions held only in those collections.
            NetServices.MovementBlocker = null;
            for (int i = 0; i < towers.Count; i++)
                RemoveTowerCollision(towers[i]);
            foreach (var item in roadTowers)
                RemoveTowerCollision(item.Value);
            patrols.Clear();
            towers.Clear();
            roadTowers.Clear();
            roadTowerMisses.Clear();
            roamingSeeded.Clear();
            pendingPenalties.Clear();
        }

        public void Tick(float deltaSeconds)
        {
            // Clamps a negative delta to zero, so timers and scanTime never run backwards.
            float delta = Mathf.Max(0f, deltaSeconds);
            scanTime += delta;
            // Seeds the two garrison patrols on the first Tick, before EnsurePatrols creates zone
            // patrols, so the garrison takes ids 1 and 2.
            EnsureSquareGarrison();
            // Новый игровой день считаем по переходу суточного времени через
            // полночь, не требуя отдельного серверного календаря.
            float hour = runtime.GameHour;
            // An hour lower than the previous one means the clock passed midnight. For example
            // 23.9 followed by 0.1 adds a day. On the first Tick lastGameHour is 0, so no day is
            // added.
            if (hour < lastGameHour)
                gameDay++;
            lastGameHour = hour;
            // Curfew transitions are handled before patrols and the raid update, so announcements
            // and the raid start see the new state in the same tick.
            HandleCurfewTransition();
            EnsurePatrols(delta);
            UpdatePatrols(delta);
            UpdateRoaming(delta);
            UpdateRaid(delta);
            // A player is marked in roamingSeeded only the first time they are found outside the
            // fence, and that marking triggers one spawn attempt. Players inside the fence are
            // skipped without being marked.
            foreach (var player in runtime.AllPlayerNets())
            {
                if (player == null)
                    continue;
                Vec3 position = PlayerNet.ToVec3(player.transform.position);
                if (StartFenceGen.IsInside(position, GameWorld.Seed))
                    continue;
                if (roamingSeeded.Add(player.PlayerId))
                    TrySpawnRoamingPatrol();
            }
            // The periodic attempt runs on its own timer, which is not reset by the first-sighting
            // attempts above.
            roamingTimer += delta;
            if (roamingTimer >= RoamingSpawnInterval)
            {
                roamingTimer = 0f;
                TrySpawnRoamingPatrol();
            }
            EnsureTowers(delta);
            UpdateTowers(delta);
            UpdateRoadTowers(delta);

            // The timer is reset to zero instead of reduced by the interval, so leftover time is
            // dropped. At a 1/30 s delta three ticks sum to 0.1 minus a little, so capture runs
            // every fourth tick, about 7.5 times a second.
            beamTimer += delta;
            if (beamTimer >= 0.1f)
            {
                beamTimer = 0f;
                CaptureSearchlightTargets();
            }
            stateTimer += delta;
            if (stateTimer >= 0.2f)
            {
                stateTimer = 0f;
                BroadcastState();
            }
            detectionTimer += delta;
            // Detection runs once a second, which matches the 1 second step DetectPlayers passes
            // to SuspicionMath.Step.
            if (detectionTimer >= 1f)
            {
                detectionTimer = 0f;
                DetectPlayers();
            }
        }

        /// <summary>
        /// Определяет укрытие без NavMesh: дома игроков и AABB зданий
        /// загруженных чанков.
        /// </summary>
        public bool IsIndoors(Vec3 point)
        {
            // Player houses are checked first. Building boxes come only from loaded chunk layouts,
            // so a point over an unloaded chunk counts as outdoors.
            if (runtime.Houses != null)
            {
                foreach (var house in runtime.Houses.Ownership.All)
                {
                    if (house.Contains(point))
                        return true;
                }
            }
            foreach (var chunk in runtime.World.LoadedChunkLayouts)
            {
                if (chunk == null)
                    continue;
                if (IsInsideBuilding(chunk.Buildings, point) ||
                    IsInsideBuilding(chunk.OwnedBuildings, point))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A building shelters a point only if it is present, not ruined, its top is no more than
        /// 0.5 m below the point, and its XZ bounds, shrunk by ExpandedXZ(-0.5f), contain the
        /// point. A player standing right at a wall line is therefore still outdoors.
        /// </summary>
        private static bool IsInsideBuilding(List<BuildingRecord> buildings, Vec3 point)
        {
            if (buildings == null)
                return false;
            for (int i = 0; i < buildings.Count; i++)
            {
                BuildingRecord building = buildings[i];
                if (building == null || building.IsRuined || point.Y > building.RoofTop + 0.5f)
                    continue;
                if (building.Bounds.ExpandedXZ(-0.5f).Contains(point))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when any owned house has a lit stove within 6 m of the point; without a
        /// house service it is always false.
        /// </summary>
        public bool IsNearStove(Vec3 point)
        {
            if (runtime.Houses == null)
                return false;
            foreach (var house in runtime.Houses.Ownership.All)
            {
                if (HomeModuleService.IsNearLitStove(house.Structures, point, 6f))
                    return true;
            }
            return false;
        }

        // -- Патрули

        private void EnsurePatrols(float delta)
        {
            // No zone patrols are created before a chunk is loaded. The desired inside count comes
            // from the captured start points, and the outside count from that and the number of
            // players online.
            if (runtime.World == null || runtime.World.LoadedChunks == 0)
                return;
            int onlineCount = CountOnline();
            int desiredInside = PatrolRaidRules.DesiredInside(runtime.ControlPoints != null
                ? runtime.ControlPoints.PatrolCapturedStartPoints
                : 0);
            int desiredOutside = PatrolRaidRules.DesiredOutside(desiredInside, onlineCount);
            // Trimming runs before adding, so both zones reach their targets within a single call.
            // The route index starts at the list size, which gives new patrols routes shifted from
            // those of earlier ones.
            TrimPatrols(true, desiredInside);
            TrimPatrols(false, desiredOutside);
            int nextIndex = patrols.Count;
            while (CountZone(inside: true) < desiredInside)
                AddPatrol(true, nextIndex++);
            while (CountZone(inside: false) < desiredOutside)
                AddPatrol(false, nextIndex++);
        }

        /// <summary>
        /// Counts only zone patrols, leaving out roaming and garrison ones. Downed and
        /// raid-assigned zone patrols still count, so they are not replaced while out of action or
        /// away.
        /// </summary>
        private int CountZone(bool inside)
        {
            int count = 0;
            for (int i = 0; i < patrols.Count; i++)
            {
                if (patrols[i].Roaming || patrols[i].Garrison)
                    continue;
                if (patrols[i].Inside == inside)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Adds two fixed square loops at absolute coordinates, an outer 16 by 14 m square and an
        /// inner 8 by 6 m square. They are added once per run and are never trimmed or counted as
        /// zone patrols.
        /// </summary>
        private void EnsureSquareGarrison()
        {
            if (squareGarrisonSeeded)
                return;
            squareGarrisonSeeded = true;
            AddGarrisonPatrol(new[]
            {
                new Vec3(86f, 0f, 72f), new Vec3(102f, 0f, 72f),
                new Vec3(102f, 0f, 86f), new Vec3(86f, 0f, 86f),
            });
            AddGarrisonPatrol(new[]
            {
                new Vec3(90f, 0f, 76f), new Vec3(98f, 0f, 76f),
                new Vec3(98f, 0f, 82f), new Vec3(90f, 0f, 82f),
            });
        }

        /// <summary>
        /// Garrison patrols start on the first corner heading to the second. HomeRoute keeps the
        /// square, so FinishRaid can give it back after the patrol was used in a raid; Inside false
        /// leaves them open to raid assignment.
        /// </summary>
        private void AddGarrisonPatrol(Vec3[] route)
        {
            int id = nextPatrolId++;
            patrols.Add(new PatrolAgent
            {
                Id = id, Role = PatrolRole.Melee, Inside = false,
                Route = route, Next = 1, Position = route[0], Mode = PatrolMode.Patrol, Garrison = true,
                Hp = PatrolMaxHp, HomeRoute = route,
            });
        }

        private void AddPatrol(bool inside, int index)
        {
            int id = nextPatrolId++;
            // Role cycles with the id: id % 3 equal to 0 gives Senior, 1 gives Melee and 2 gives
            // Normal. With the garrison holding ids 1 and 2, the first zone patrol is id 3, a
            // Senior.
            byte role = id % 3 == 0 ? PatrolRole.Senior : id % 3 == 1 ? PatrolRole.Melee : PatrolRole.Normal;
            Vec3[] route = BuildPatrolRoute(inside, index);
            // The patrol spawns at the route point farthest from any player, so it is less likely
            // to appear in view. With no players online every distance is float.MaxValue and point
            // 0 is used.
            int start = FarthestRouteIndex(route);
            Vec3 city = StartFenceGen.Center(GameWorld.Seed);
            var patrol = new PatrolAgent
            {
                Id = id,
                Role = role,
                Inside = inside,
                Route = route,
                Next = route.Length > 1 ? (start + 1) % route.Length : 0,
                Position = route.Length > 0 ? route[start] : city,
                Mode = PatrolMode.Patrol,
            };
            patrols.Add(patrol);
        }

        /// <summary>
        /// Repeatedly removes the zone patrol farthest from its nearest player, skipping patrols on
        /// a raid. Equal distances let the later patrol win, so with nobody online the last
        /// matching patrol goes.
        /// </summary>
        private void TrimPatrols(bool inside, int wanted)
        {
            while (CountZone(inside) > wanted)
            {
                int removeIndex = -1;
                float bestDistance = -1f;
                for (int i = 0; i < patrols.Count; i++)
                {
                    PatrolAgent patrol = patrols[i];
                    if (patrol.Garrison || patrol.Roaming || patrol.Inside != inside || patrol.RaidCpId != 0)
                        continue;
                    float distance = DistanceToNearestPlayer(patrol.Position);
                    if (distance < bestDistance)
                        continue;
                    bestDistance = distance;
                    removeIndex = i;
                }
                // Falls back to the last matching patrol even when it is on a raid. If that
                // happens, its id stays in raidPatrolIds and FinishRaid simply does not find it.
                if (removeIndex < 0)
                {
                    for (int i = patrols.Count - 1; i >= 0; i--)
                    {
                        if (patrols[i].Garrison || patrols[i].Roaming || patrols[i].Inside != inside)
                            continue;
                        removeIndex = i;
                        break;
                    }
                }
                // Stops the loop when no patrol of this zone is left to remove.
                if (removeIndex < 0)
                    return;
                patrols.RemoveAt(removeIndex);
            }
        }

        /// <summary>
        /// Picks the index with the largest nearest-player distance. Only a strictly larger
        /// distance replaces the best, so ties keep the earliest index.
        /// </summary>
        private int FarthestRouteIndex(Vec3[] route)
        {
            if (route == null || route.Length == 0)
                return 0;
            int best = 0;
            float bestDistance = -1f;
            for (int i = 0; i < route.Length; i++)
            {
                float distance = DistanceToNearestPlayer(route[i]);
                if (distance <= bestDistance)
                    continue;
                bestDistance = distance;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Returns float.MaxValue when nobody is online. Callers read that as very far away:
        /// roaming patrols age toward despawn and road towers unload.
        /// </summary>
        private float DistanceToNearestPlayer(Vec3 point)
        {
            float best = float.MaxValue;
            foreach (var player in runtime.AllPlayerNets())
            {
                if (player == null)
                    continue;
                float distance = Vec3.Distance(PlayerNet.ToVec3(player.transform.position), point);
                if (distance < best)
                    best = distance;
            }
            return best;
        }

        private Vec3[] BuildPatrolRoute(bool inside, int index)
        {
            if (!inside)
                return BuildOutsideRoute(index);
            return BuildInsideRoute(index);
        }

        /// <summary>
        /// Places six samples on a 46 m circle around the city, 60 degrees apart, turned by index *
        /// 57.3 + 17 degrees; index 0 starts at 17 degrees and index 1 at 74.3. Each sample is
        /// snapped to the nearest road centerline, and a near-zero result means no road, so the raw
        /// sample is kept. A point is kept only if it is dry, inside the fence and more than 5 m
        /// from the previous kept point.
        /// </summary>
        private Vec3[] BuildInsideRoute(int index)
        {
            Vec3 city = StartFenceGen.Center(GameWorld.Seed);
            var route = new List<Vec3>(6);
            float baseAngle = index * 57.3f + 17f;
            RoadKind road = default;
            for (int i = 0; i < 6; i++)
            {
                float angle = (baseAngle + i * 60f) * Mathf.Deg2Rad;
                var sample = new Vec3(city.X + Mathf.Sin(angle) * 46f, 0f, city.Z + Mathf.Cos(angle) * 46f);
                Vec3 snapped = RoadNetwork.NearestCenterline(GameWorld.Seed, sample.X, sample.Z, out road);
                if (snapped.LengthSquared < 0.01f)
                    snapped = sample;
                if (!StartRegion.IsWater(snapped.X, snapped.Z) &&
                    StartFenceGen.IsInside(snapped, GameWorld.Seed) &&
                    (route.Count == 0 || Vec3.Distance(route[route.Count - 1], snapped) > 5f))
                    route.Add(snapped);
            }
            // With fewer than three usable road points the route falls back to raw points on a 28
            // m circle. If that still yields fewer than three, the city center is appended, so the
            // route can be as short as the center alone.
            if (route.Count >= 3)
                return route.ToArray();
            route.Clear();
            for (int i = 0; i < 6; i++)
            {
                float angle = (baseAngle + i * 60f) * Mathf.Deg2Rad;
                var sample = new Vec3(city.X + Mathf.Sin(angle) * 28f, 0f, city.Z + Mathf.Cos(angle) * 28f);
                if (StartFenceGen.IsInside(sample, GameWorld.Seed) && !StartRegion.IsWater(sample.X, sample.Z))
                    route.Add(sample);
            }
            if (route.Count < 3)
                route.Add(city);
            return route.ToArray();
        }

        /// <summary>
        /// Builds a U-shaped loop just outside the fence: up the west side, across the north and
        /// down the east side. Index % 3 sets the lane offset to 12, 17 or 22 m, and index * 0.17
        /// shifts where along the path the eight samples start. For index 1 the lane is 17 m and t
        /// runs 0.17, 0.295, 0.42 and so on; t = 0.17 lands halfway up the west leg.
        /// </summary>
        private Vec3[] BuildOutsideRoute(int index)
        {
            var route = new List<Vec3>(8);
            // The shore height at x = -138 plus 4 m is used as the southern end of both the west
            // and east legs.
            float shoreZ = StartRegion.TideShoreZ(-138f) + 4f;
            float northZ = StartFenceGen.NorthZ(GameWorld.Seed);
            float lane = 12f + (index % 3) * 5f;
            float phase = index * 0.17f % 1f;
            int points = 8;
            for (int i = 0; i < points; i++)
            {
                float t = (phase + i / (float)points) % 1f;
                Vec3 point;
                if (t < 0.34f)
                {
                    float phaseT = t / 0.34f;
                    point = new Vec3(-138f - lane, 0f, Mathf.Lerp(shoreZ, northZ, phaseT));
                }
                else if (t < 0.67f)
                {
                    float phaseT = (t - 0.34f) / 0.33f;
                    point = new Vec3(Mathf.Lerp(-138f, 160f, phaseT),
                        0f, northZ + lane);
                }
                else
                {
                    float phaseT = (t - 0.67f) / 0.33f;
                    point = new Vec3(160f + lane, 0f, Mathf.Lerp(northZ, shoreZ, phaseT));
                }
                // Samples in water or inside the fence are dropped. If fewer than three remain,
                // the fixed four-point route below is used.
                if (!StartRegion.IsWater(point.X, point.Z) &&
                    !StartFenceGen.IsInside(point, GameWorld.Seed))
                    route.Add(point);
            }
            if (route.Count >= 3)
                return route.ToArray();
            route.Clear();
            Vec3 city = StartFenceGen.Center(GameWorld.Seed);
            route.Add(new Vec3(-154f, 0f, city.Z));
            route.Add(new Vec3(-154f, 0f, northZ + 16f));
            route.Add(new Vec3(176f, 0f, northZ + 16f));
            route.Add(new Vec3(176f, 0f, city.Z));
            return route.ToArray();
        }

        /// <summary>
        /// Counts only live roaming patrols, so downed ones free their slot under
        /// MaxRoamingPatrols.
        /// </summary>
        private int CountRoaming()
        {
            int count = 0;
            for (int i = 0; i < patrols.Count; i++)
            {
                if (patrols[i].Roaming && patrols[i].DownUntilDay == 0)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts live patrols of every kind within RoamingNearbyRadius on XZ, comparing squared
        /// distances to avoid square roots.
        /// </summary>
        private int CountNearbyPatrols(Vec3 position)
        {
            int count = 0;
            float radiusSquared = RoamingNearbyRadius * RoamingNearbyRadius;
            for (int i = 0; i < patrols.Count; i++)
            {
                PatrolAgent patrol = patrols[i];
                if (patrol.DownUntilDay > 0)
                    continue;
                float dx = patrol.Position.X - position.X;
                float dz = patrol.Position.Z - position.Z;
                if (dx * dx + dz * dz <= radiusSquared)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Spawns at most one patrol per call: the first player in AllPlayerNets order who is
        /// outside the fence, not already crowded and has a usable spawn point and route gets it,
        /// and the method returns.
        /// </summary>
        private void TrySpawnRoamingPatrol()
        {
            if (runtime.World == null || runtime.World.LoadedChunks == 0)
                return;
            if (CountRoaming() >= MaxRoamingPatrols)
                return;
            foreach (var player in runtime.AllPlayerNets())
            {
                if (player == null)
                    continue;
                Vec3 playerPos = PlayerNet.ToVec3(player.transform.position);
                if (StartFenceGen.IsInside(playerPos, GameWorld.Seed))
                    continue;
                int nearby = CountNearbyPatrols(playerPos);
                if (nearby > RoamingNearbyTarget)
                {
                    Debug.Log($"[Atmosphere] Рейд не нужен: у игрока уже {nearby} патрулей рядом.");
                    continue;
                }
                if (!TryFindRoamingSpawn(playerPos, out Vec3 spawn))
                {
                    Debug.Log($"[Atmosphere] Рейд: не найдено свободное место у игрока {playerPos}.");
                    continue;
                }
                Vec3[] route = BuildRoamingRoute(spawn);
                // BuildRoamingRoute returns the anchor alone when it fails, and such a route is
                // rejected here.
                if (route.Length < 2)
                {
                    Debug.Log($"[Atmosphere] Рейд: у точки {spawn} не построился маршрут.");
                    continue;
                }
                int id = nextPatrolId++;
                byte role = id % 3 == 0 ? PatrolRole.Senior : id % 3 == 1 ? PatrolRole.Melee : PatrolRole.Normal;
                patrols.Add(new PatrolAgent
                {
                    Id = id,
                    Role = role,
                    Inside = false,
                    Roaming = true,
                    Route = route,
                    Next = route.Length > 1 ? 1 : 0,
                    Position = route[0],
                    Mode = PatrolMode.Patrol,
                });
                Debug.Log($"[Atmosphere] Рейдовый патруль #{id} заспавнен у игрока: {spawn}.");
                return;
            }
        }

        /// <summary>
        /// Makes 14 samples at attempt * 29 degrees plus a random 0 to 19 degrees, each at a random
        /// radius from 26 to 55 m. Each is snapped to a road and accepted if it lies 24 to 63 m
        /// from the player, is dry, is outside the fence and is not blocked by city geometry. Among
        /// accepted points the one with the smallest DistanceToRoad wins.
        /// </summary>
        private bool TryFindRoamingSpawn(Vec3 player, out Vec3 spawn)
        {
            spawn = Vec3.Zero;
            float bestDistance = float.MaxValue;
            RoadKind roadKind = default;
            for (int attempt = 0; attempt < 14; attempt++)
            {
                float angle = (attempt * 29f + rng.Range(0f, 19f)) * Mathf.Deg2Rad;
                float radius = rng.Range(RoamingSpawnMin, RoamingSpawnMax);
                var sample = new Vec3(player.X + Mathf.Sin(angle) * radius, 0f, player.Z + Mathf.Cos(angle) * radius);
                Vec3 snapped = RoadNetwork.NearestCenterline(GameWorld.Seed, sample.X, sample.Z, out roadKind);
                if (snapped.LengthSquared < 0.01f)
                    snapped = sample;
                float playerDistance = FlatDistance(player, snapped);
                if (playerDistance < 24f || playerDistance > 63f)
                    continue;
                if (StartRegion.IsWater(snapped.X, snapped.Z))
                    continue;
                if (StartFenceGen.IsInside(snapped, GameWorld.Seed))
                    continue;
                if (CityGenerator.IsBlocked(GameWorld.Seed, snapped, 0.45f))
                    continue;
                float roadDistance = RoadNetwork.DistanceToRoad(GameWorld.Seed, snapped.X, snapped.Z, out roadKind);
                if (roadDistance >= bestDistance)
                    continue;
                bestDistance = roadDistance;
                spawn = snapped;
            }
            if (bestDistance < float.MaxValue)
                return true;
            // The fallback takes raw, unsnapped samples and returns the first that passes the
            // water, fence and city checks. Its radius is already within 26 to 55 m, so no
            // distance check is repeated.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                float angle = (attempt * 41f + rng.Range(0f, 31f)) * Mathf.Deg2Rad;
                float radius = rng.Range(RoamingSpawnMin, RoamingSpawnMax);
                var sample = new Vec3(player.X + Mathf.Sin(angle) * radius, 0f, player.Z + Mathf.Cos(angle) * radius);
                if (StartRegion.IsWater(sample.X, sample.Z) ||
                    StartFenceGen.IsInside(sample, GameWorld.Seed) ||
                    CityGenerator.IsBlocked(GameWorld.Seed, sample, 0.45f))
                    continue;
                spawn = sample;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Samples five points at -20, -10, 0, 10 and 20 m along the local road direction, with +X
        /// used when no direction is found, and snaps each to a centerline. A point is dropped if
        /// it is in water, inside the fence, more than 52 m from the anchor, blocked, or within 4 m
        /// of a kept point (16 is 4 squared). Route order runs from the -20 m end to the +20 m end,
        /// and the loop closes back across.
        /// </summary>
        private Vec3[] BuildRoamingRoute(Vec3 anchor)
        {
            var route = new List<Vec3>(6);
            RoadKind kind = default;
            Vec3 direction = RoadNetwork.DirectionNear(GameWorld.Seed, anchor.X, anchor.Z, out kind);
            if (direction.LengthSquared < 0.01f)
                direction = new Vec3(1f, 0f, 0f);
            direction = direction.Normalized;
            for (int i = -2; i <= 2; i++)
            {
                Vec3 sample = anchor + direction * (i * 10f);
                Vec3 road = RoadNetwork.NearestCenterline(GameWorld.Seed, sample.X, sample.Z, out kind);
                if (road.LengthSquared < 0.01f)
                    road = sample;
                if (StartRegion.IsWater(road.X, road.Z) ||
                    StartFenceGen.IsInside(road, GameWorld.Seed) ||
                    Vec3.Distance(road, anchor) > 52f ||
                    CityGenerator.IsBlocked(GameWorld.Seed, road, 0.4f))
                    continue;
                bool duplicate = false;
                for (int j = 0; j < route.Count; j++)
                {
                    if (Vec3.DistanceSquared(route[j], road) < 16f)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                    route.Add(road);
            }
            // Fewer than three road points switch to a 9 m hexagon around the anchor. That ring
            // needs at least two free points, or the anchor alone is returned, which
            // TrySpawnRoamingPatrol rejects.
            if (route.Count >= 3)
                return route.ToArray();
            route.Clear();
            for (int i = 0; i < 6; i++)
            {
                float angle = i * 60f * Mathf.Deg2Rad;
                var sample = new Vec3(
                    anchor.X + Mathf.Sin(angle) * 9f,
                    0f,
                    anchor.Z + Mathf.Cos(angle) * 9f);
                if (StartRegion.IsWater(sample.X, sample.Z))
                    continue;
                if (CityGenerator.IsBlocked(GameWorld.Seed, sample, 0.35f))
                    continue;
                route.Add(sample);
            }
            return route.Count >= 2 ? route.ToArray() : new[] { anchor };
        }

        private void UpdateRoaming(float delta)
        {
            // Walks the list backwards so RemoveAt does not skip the next patrol. Downed roaming
            // patrols neither age nor despawn. At a 0.05 s delta, a patrol far from everyone is
            // removed after 1200 ticks.
            for (int i = patrols.Count - 1; i >= 0; i--)
            {
                PatrolAgent patrol = patrols[i];
                if (!patrol.Roaming || patrol.DownUntilDay > 0)
                    continue;
                float distance = DistanceToNearestPlayer(patrol.Position);
                if (distance > RoamingDespawnRadius)
                    patrol.FarSeconds += delta;
                else
                    patrol.FarSeconds = 0f;
                if (patrol.FarSeconds < RoamingDespawnSeconds)
                    continue;
                Debug.Log($"[Atmosphere] Рейдовый патруль #{patrol.Id} исчез: игроков рядом нет {RoamingDespawnSeconds:0} с.");
                patrols.RemoveAt(i);
            }
        }

        /// <summary>
        /// Installed as the movement blocker. A player's feet are blocked when within radius plus
        /// 0.55 m of a live patrol on XZ; for a 0.35 m player radius that is 0.9 m.
        /// </summary>
        public bool BlocksPlayer(Vec3 feet, float radius)
        {
            const float unitRadius = 0.55f;
            float minimumDistance = radius + unitRadius;
            float minimumDistanceSq = minimumDistance * minimumDistance;
            for (int i = 0; i < patrols.Count; i++)
            {
                PatrolAgent patrol = patrols[i];
                if (patrol.DownUntilDay > 0)
                    continue;
                float dx = patrol.Position.X - feet.X;
                float dz = patrol.Position.Z - feet.Z;
                if (dx * dx + dz * dz <= minimumDistanceSq)
                    return true;
            }
            return false;
        }

        private void UpdatePatrols(float delta)
        {
            for (int i = 0; i < patrols.Count; i++)
            {
                PatrolAgent patrol = patrols[i];
                // Downed garrison patrols return once scanTime reaches RespawnAt; other patrols
                // return when FactionSkirmish.RestoredNextDay says so for the stored day. A
                // restored patrol goes back to its first route point with full HP and is broadcast
                // at once, then runs through the normal update in the same tick.
                if (patrol.DownUntilDay > 0)
                {
                    bool restored = patrol.Garrison
                        ? patrol.RespawnAt > 0f && scanTime >= patrol.RespawnAt
                        : FactionSkirmish.RestoredNextDay(patrol.DownUntilDay, gameDay);
                    if (!restored)
                        continue;
                    patrol.DownUntilDay = 0;
                    patrol.RespawnAt = 0f;
                    patrol.Hp = PatrolMaxHp;
                    patrol.Mode = PatrolMode.Patrol;
                    patrol.Position = patrol.Route.Length > 0 ? patrol.Route[0] : patrol.Position;
                    patrol.Next = patrol.Route.Length > 1 ? 1 : 0;
                    BroadcastState();
                }
                PlayerNet target = ResolveChaseTarget(patrol);
                if (target != null)
                {
                    // Switching to chase or to a different target resets ChaseSeconds.
                    // TryContactPenalty needs a full second of chasing one player, so retargeting
                    // restarts that wait.
                    if (patrol.Mode != PatrolMode.Chase || patrol.TargetPlayerId != target.PlayerId)
                    {
                        patrol.Mode = PatrolMode.Chase;
                        patrol.TargetPlayerId = target.PlayerId;
                        patrol.ChaseSeconds = 0f;
                    }
                    patrol.ChaseSeconds += delta;
                    // Melee patrols close to 1.2 m, inside their 1.5 m reach and the 1.8 m contact
                    // distance. Ranged patrols hold at 6.5 m and fire from there.
                    float stopDistance = FactionNpcRules.IsMelee(patrol.Role) ? 1.2f : 6.5f;
                    // Chasing moves at 5.7 m/s against 2.2 m/s for patrolling and returning.
                    // Contact penalties are checked before the attack, both against the position
                    // after this step.
                    MovePatrol(patrol, PlayerNet.ToVec3(target.transform.position), 5.7f, delta, stopDistance);
                    TryContactPenalty(patrol, target);
                    TryPatrolAttack(patrol, target);
                    continue;
                }
                // Losing the target switches to Return, heading for the route point nearest to
                // where the chase ended instead of the point the patrol left.
                if (patrol.Mode == PatrolMode.Chase)
                {
                    patrol.Mode = PatrolMode.Return;
                    patrol.TargetPlayerId = 0;
                    patrol.ChaseSeconds = 0f;
                    patrol.Next = NearestRouteIndex(patrol);
                }
                if (patrol.Mode == PatrolMode.Return)
                {
                    if (patrol.Route.Length == 0)
                    {
                        patrol.Mode = PatrolMode.Patrol;
                        continue;
                    }
                    Vec3 point = patrol.Route[patrol.Next];
                    MovePatrol(patrol, point, 2.2f, delta);
                    // Arrival within 1 m (squared distance under 1) resumes patrolling toward the
                    // following point, so the point just reached is not visited again.
                    if (Vec3.DistanceSquared(patrol.Position, point) < 1f)
                    {
                        patrol.Mode = PatrolMode.Patrol;
                        patrol.Next = (patrol.Next + 1) % patrol.Route.Length;
                    }
                    continue;
                }
                StepPatrol(patrol, delta);
            }
        }

        /// <summary>
        /// Returns null without a clock. The current target is kept while it is online and
        /// PatrolDetection.ShouldKeepChasing accepts its suspicion, flat distance and indoor state;
        /// otherwise the target is cleared and a new one is looked for.
        /// </summary>
        private PlayerNet ResolveChaseTarget(PatrolAgent patrol)
        {
            if (runtime.Clock == null)
                return null;
            if (patrol.TargetPlayerId != 0)
            {
                PlayerNet current = runtime.FindOnline(patrol.TargetPlayerId);
                if (current != null)
                {
                    PlayerRecord record = runtime.Players.Get(current.PlayerId);
                    Vec3 point = PlayerNet.ToVec3(current.transform.position);
                    float distance = FlatDistance(patrol.Position, point);
                    if (record?.Body != null && PatrolDetection.ShouldKeepChasing(record.Body.Suspicion, distance, IsIndoors(point)))
                        return current;
                }
                patrol.TargetPlayerId = 0;
            }
            PlayerNet best = null;
            float bestScore = float.MaxValue;
            foreach (var candidate in runtime.AllPlayerNets())
            {
                if (candidate == null)
                    continue;
                PlayerRecord record = runtime.Players.Get(candidate.PlayerId);
                if (record?.Body == null)
                    continue;
                Vec3 point = PlayerNet.ToVec3(candidate.transform.position);
                // Indoor players are filtered out here, which is why ShouldChase below is told the
                // candidate is outdoors.
                if (IsIndoors(point))
                    continue;
                float distance = FlatDistance(patrol.Position, point);
                if (!PatrolDetection.ShouldChase(record.Body.Suspicion, distance, false))
                    continue;
                // Suspicion pulls a candidate closer in the ranking. At 20 m with suspicion 40 the
                // score is 18; at 17 m with suspicion 0 it is 17, so the second player is chased.
                float score = distance - record.Body.Suspicion * 0.05f;
                if (score >= bestScore)
                    continue;
                bestScore = score;
                best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Acts only while chasing, after at least one second of chase, and only for a player
        /// holding a deferred penalty. SuspicionMath.ContactPenalty turns the pending level, flat
        /// distance and indoor state into a severity; a non-zero severity consumes the pending
        /// entry, applies it and pushes the body.
        /// </summary>
        private void TryContactPenalty(PatrolAgent patrol, PlayerNet net)
        {
            if (patrol.Mode != PatrolMode.Chase || net == null)
                return;
            if (patrol.ChaseSeconds < 1f)
                return;
            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null)
                return;
            Vec3 point = PlayerNet.ToVec3(net.transform.position);
            float distance = FlatDistance(patrol.Position, point);
            bool indoors = IsIndoors(point);
            if (!pendingPenalties.TryGetValue(net.PlayerId, out int pending))
                return;
            int severity = SuspicionMath.ContactPenalty(pending, distance, indoors);
            if (severity == 0)
                return;
            pendingPenalties.Remove(net.PlayerId);
            ApplySeverity(net, record, severity);
            PushBody(net, record);
        }

        private void TryPatrolAttack(PatrolAgent patrol, PlayerNet net)
        {
            // The cooldown is measured in scanTime. It is set before the hit roll, so misses use
            // it up as well: 0.95 s for melee and 1.45 s for ranged.
            if (scanTime < patrol.NextAttackAt)
                return;
            if (runtime.Combat == null || net == null)
                return;
            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record?.Body == null || record.Body.Hp <= 0f)
                return;
            Vec3 point = PlayerNet.ToVec3(net.transform.position);
            float distance = FlatDistance(patrol.Position, point);
            bool melee = FactionNpcRules.IsMelee(patrol.Role);
            Zendenia.Core.Services.WeatherKind weather = runtime.Clock != null
                ? runtime.Clock.Weather
                : Zendenia.Core.Services.WeatherKind.Clear;
            // Melee reaches 1.5 m. Ranged reach comes from NpcHitscan.FireRange for the current
            // curfew and weather, with clear weather when there is no clock.
            float fireRange = melee ? 1.5f : NpcHitscan.FireRange(Curfew, weather);
            if (distance > fireRange)
                return;
            patrol.NextAttackAt = scanTime + (melee ? 0.95f : 1.45f);
            // The hit roll seed mixes the time in milliseconds with the patrol and record ids, so
            // one patrol and target get one seed per millisecond. The patrol is passed as attacker
            // -patrol.Id.
            ulong seed = Pcg32.Mix64((ulong)(long)(scanTime * 1000f) ^ (uint)patrol.Id ^ (uint)record.Id ^ 0xA77ACu);
            bool success;
            float damage;
            if (melee)
            {
                success = NpcHitscan.TryMelee(runtime.Combat.Damage, record, -patrol.Id,
                    patrol.Position, point, GameWorld.Collision.Grid, seed, out damage);
            }
            else
            {
                success = NpcHitscan.TryFire(runtime.Combat.Damage, record, -patrol.Id,
                    (byte)FactionId.Oversight, patrol.Role, patrol.Position, point,
                    GameWorld.Collision.Grid, seed, true, out damage,
                    true, fireRange);
                // Линия выстрела клиенту неизвестна: объявляем её.
                NetworkServer.SendToAll(new NpcEventMessage
                {
                    Kind = (byte)NpcEventKind.SkirmishShot,
                    NpcId = 0,
                    Position = new UnityEngine.Vector3(patrol.Position.X, 1.35f, patrol.Position.Z),
                    TargetPosition = new UnityEngine.Vector3(point.X, point.Y + 1.2f, point.Z),
                });
            }
            if (!success)
                return;
            // Only a hit pushes the body; a hit that leaves HP at zero or below also sends the
            // knockout message.
            PushBody(net, record);
            if (record.Body.Hp <= 0f)
                runtime.Chat.SendSystem(net, "Патруль Надзора отправил вас в нокаут.");
        }

        /// <summary>
        /// Compares squared distances, which keeps the ordering and skips the square root. An empty
        /// route returns 0.
        /// </summary>
        private int NearestRouteIndex(PatrolAgent patrol)
        {
            if (patrol.Route.Length == 0)
                return 0;
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < patrol.Route.Length; i++)
            {
                float d = Vec3.DistanceSquared(patrol.Position, patrol.Route[i]);
                if (d >= bestDistance)
                    continue;
                bestDistance = d;
                best = i;
            }
            return best;
        }

        private static void MovePatrol(PatrolAgent patrol, Vec3 target, float speed, float delta, float stopDistance = 0.35f)
        {
            TryStepPatrol(patrol, target, speed, delta, stopDistance);
        }

        /// <summary>
        /// Returns true when the patrol is already within stopDistance or managed to move, and
        /// false only when the straight step and both 38 degree sidesteps are blocked. The step is
        /// capped so it never passes stopDistance: from 3 m at 5.7 m/s with delta 0.5 and stop 1.2,
        /// the step is min(2.85, 1.8) = 1.8 and the patrol ends 1.2 m away.
        /// </summary>
        private static bool TryStepPatrol(PatrolAgent patrol, Vec3 target, float speed, float delta, float stopDistance)
        {
            Vec3 toTarget = target - patrol.Position;
            float distance = toTarget.Length;
            if (distance <= stopDistance + 0.01f)
                return true;
            Vec3 direction = toTarget / distance;
            float step = Mathf.Min(speed * delta, distance - stopDistance);
            if (step <= 0.001f)
                return true;

            Vec3 desired = patrol.Position + direction * step;
            if (!PatrolBlocked(desired))
                patrol.Position = desired;
            else
            {
                // A sidestep keeps the same step length, and the facing follows the direction
                // actually taken.
                Vec3 left = RotateY(direction, 38f);
                Vec3 right = RotateY(direction, -38f);
                desired = patrol.Position + left * step;
                if (!PatrolBlocked(desired))
                {
                    patrol.Position = desired;
                    direction = left;
                }
                else
                {
                    desired = patrol.Position + right * step;
                    if (!PatrolBlocked(desired))
                    {
                        patrol.Position = desired;
                        direction = right;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Yaw is atan2(x, z) in degrees, so +Z is 0 and +X is 90; a near-zero direction leaves
            // the facing as it was.
            if (Mathf.Abs(direction.X) > 0.001f || Mathf.Abs(direction.Z) > 0.001f)
                patrol.Yaw = Mathf.Atan2(direction.X, direction.Z) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// Probes at 0.1 m above ground with a 0.35 m radius and 1.7 m height, whatever the
        /// patrol's Y.
        /// </summary>
        private static bool PatrolBlocked(Vec3 position)
        {
            var feet = new Vec3(position.X, 0.1f, position.Z);
            return GameWorld.Collision.IsBlocked(feet, 0.35f, 1.7f);
        }

        /// <summary>
        /// Rotates in the XZ plane and drops Y. (1, 0, 0) turned by 90 degrees gives (0, 0, 1), and
        /// (0, 0, 1) turned by 38 degrees leans toward -X.
        /// </summary>
        private static Vec3 RotateY(Vec3 direction, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            return new Vec3(
                direction.X * cos - direction.Z * sin,
                0f,
                direction.X * sin + direction.Z * cos);
        }

        /// <summary>
        /// Measures on XZ only, so height differences between patrol and player do not count toward
        /// ranges.
        /// </summary>
        private static float FlatDistance(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Within 0.35 m of the waypoint the patrol moves on to the next one without moving this
        /// tick.
        /// </summary>
        private static void StepPatrol(PatrolAgent patrol, float delta)
        {
            if (patrol.Route.Length == 0)
                return;
            Vec3 target = patrol.Route[patrol.Next];
            if (Vec3.DistanceSquared(patrol.Position, target) < 0.35f * 0.35f)
            {
                patrol.Next = (patrol.Next + 1) % patrol.Route.Length;
                return;
            }
            if (TryStepPatrol(patrol, target, 2.2f, delta, 0.35f))
                return;
            // When every step direction is blocked, a waypoint within 2.5 m is skipped so the
            // patrol does not stay pinned beside an obstructed point. Farther away it stays put
            // and tries again next tick.
            if (Vec3.DistanceSquared(patrol.Position, target) < 2.5f * 2.5f)
                patrol.Next = (patrol.Next + 1) % patrol.Route.Length;
        }

        // -- Прожекторные вышки

        private void EnsureTowers(float delta)
        {
            // Runs once, after the first chunk has loaded. There are seven candidate spots offset
            // from the gates, camps, village and ruins; each is moved to a free spot, dropped if
            // within 10 m of an earlier tower, and the list is capped at 8.
            if (towersBuilt)
                return;
            if (runtime.World == null || runtime.World.LoadedChunks == 0)
                return;
            towersBuilt = true;
            towers.Clear();
            Vec3 city = StartFenceGen.Center(GameWorld.Seed);
            var candidates = new List<Vec3>(10)
            {
                StartFenceGen.NorthGateCenter(GameWorld.Seed) + new Vec3(7f, 0f, 0f),
                StartFenceGen.WestGateCenter(GameWorld.Seed) + new Vec3(6f, 0f, 0f),
                StartFenceGen.EastGateCenter(GameWorld.Seed) + new Vec3(-6f, 0f, 0f),
                StartRegion.OrderCampCenter(GameWorld.Seed) + new Vec3(10f, 0f, 8f),
                StartRegion.BanditCampCenter(GameWorld.Seed) + new Vec3(-9f, 0f, 7f),
                StartVillageGen.VillageCenter + new Vec3(8f, 0f, -6f),
                StartVillageGen.RuinsCenter + new Vec3(-7f, 0f, 6f),
            };
            for (int i = 0; i < candidates.Count && towers.Count < 8; i++)
            {
                Vec3 position = FindFreeTowerPosition(candidates[i]);
                bool duplicate = false;
                for (int j = 0; j < towers.Count; j++)
                {
                    if (Vec3.DistanceSquared(towers[j].Position, position) < 10f * 10f)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (duplicate)
                    continue;
                int index = StableTowerIndex(position);
                var tower = new TowerAgent
                {
                    Position = position,
                    Index = index,
                    Yaw = SearchlightMath.ScanYaw(index, scanTime),
                    Pitch = SearchlightMath.ScanPitch(index, scanTime),
                    TargetPlayerId = 0,
                };
                towers.Add(tower);
                AddTowerCollision(tower);
            }
            // Tops up to four towers from a 34 m ring around the city at 45 degree steps. These
            // get no free-spot or spacing check; if three were accepted above, one ring tower is
            // added at angle 0, straight toward +Z.
            for (int i = 0; towers.Count < 4 && i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad;
                var sample = new Vec3(
                    city.X + Mathf.Sin(angle) * 34f,
                    0f,
                    city.Z + Mathf.Cos(angle) * 34f);
                int index = StableTowerIndex(sample);
                var tower = new TowerAgent
                {
                    Position = sample,
                    Index = index,
                    Yaw = SearchlightMath.ScanYaw(index, scanTime),
                    Pitch = SearchlightMath.ScanPitch(index, scanTime),
                    TargetPlayerId = 0,
                };
                towers.Add(tower);
                AddTowerCollision(tower);
            }
        }

        /// <summary>
        /// Runs every 0.5 s. Each player makes sure of the 3 by 3 block of 150 m cells around their
        /// own; a player at (-10, 310) is in cell (-1, 2) and covers cells -2..0 by 1..3.
        /// </summary>
        private void UpdateRoadTowers(float delta)
        {
            towerScanTimer += delta;
            if (towerScanTimer < 0.5f)
                return;
            towerScanTimer = 0f;
            foreach (var player in runtime.AllPlayerNets())
            {
                if (player == null)
                    continue;
                var position = PlayerNet.ToVec3(player.transform.position);
                int centerX = Mathf.FloorToInt(position.X / RoadTowerSpacing);
                int centerZ = Mathf.FloorToInt(position.Z / RoadTowerSpacing);
                for (int x = -1; x <= 1; x++)
                {
                    for (int z = -1; z <= 1; z++)
                        EnsureRoadTower(centerX + x, centerZ + z);
                }
            }
            // Towers farther than 260 m from every player unload; they load within 200 m, so the
            // gap keeps a tower from flickering at the edge. An unloaded cell is not in
            // roadTowerMisses, and its per-cell generator rebuilds the same tower later.
            roadTowerKeys.Clear();
            foreach (var item in roadTowers)
            {
                if (DistanceToNearestPlayer(item.Value.Position) > RoadTowerUnloadRadius)
                    roadTowerKeys.Add(item.Key);
            }
            for (int i = 0; i < roadTowerKeys.Count; i++)
            {
                if (!roadTowers.TryGetValue(roadTowerKeys[i], out var tower))
                    continue;
                RemoveTowerCollision(tower);
                roadTowers.Remove(roadTowerKeys[i]);
            }
        }

        private void EnsureRoadTower(int cellX, int cellZ)
        {
            // Puts cellX in the high 32 bits and cellZ in the low 32. The uint cast keeps a
            // negative Z from sign-extending over the X bits, so (1, -1) packs to
            // 0x00000001FFFFFFFF.
            long key = ((long)cellX << 32) ^ (uint)cellZ;
            if (roadTowers.ContainsKey(key) || roadTowerMisses.Contains(key))
                return;
            // The tower is placed relative to the road nearest the cell center, (cell + 0.5) *
            // 150. Every failure below that cannot change later is cached in roadTowerMisses.
            float cornerX = (cellX + 0.5f) * RoadTowerSpacing;
            float cornerZ = (cellZ + 0.5f) * RoadTowerSpacing;
            RoadKind road = default;
            if (RoadNetwork.DistanceToRoad(GameWorld.Seed, cornerX, cornerZ, out road) > 62.999996f)
            {
                roadTowerMisses.Add(key);
                return;
            }
            Vec3 center = RoadNetwork.NearestCenterline(GameWorld.Seed, cornerX, cornerZ, out road);
            if (center.LengthSquared < 0.01f)
            {
                roadTowerMisses.Add(key);
                return;
            }
            Vec3 direction = RoadNetwork.DirectionNear(GameWorld.Seed, center.X, center.Z, out road);
            if (direction.LengthSquared < 0.01f)
                direction = new Vec3(1f, 0f, 0f);
            direction = direction.Normalized;
            // Turns the road direction 90 degrees in XZ, (x, z) to (-z, x), giving the sideways
            // axis for the road-side offset.
            var side = new Vec3(-direction.Z, 0f, direction.X);
            // Uses a local generator derived from the world seed and cell, not the shared field,
            // so a cell chooses the same side and offset every time it loads.
            var rng = Pcg32.ForFeature(GameWorld.Seed, cellX, cellZ, 0x70E2u);
            float sign = rng.Chance(0.5f) ? 1f : -1f;
            float offset = rng.Range(5.5f, 8.5f);
            var position = center + side * (sign * offset);
            // If the chosen side is in water, the mirrored side at the same offset is tried; water
            // on both sides rejects the cell for good.
            if (StartRegion.IsWater(position.X, position.Z))
            {
                sign = -sign;
                position = center + side * (sign * offset);
                if (StartRegion.IsWater(position.X, position.Z))
                {
                    roadTowerMisses.Add(key);
                    return;
                }
            }
            // Dynamic collision and player distance can change, so these two rejections are not
            // cached. The cell is retried on a later scan; the distance goes first, since the
            // city check below generates nine chunks.
            if (DistanceToNearestPlayer(position) > RoadTowerLoadRadius)
                return;
            if (StartFenceGen.IsInside(position, GameWorld.Seed))
            {
                roadTowerMisses.Add(key);
                return;
            }
            if (CityGenerator.IsBlocked(GameWorld.Seed, position, 0.6f))
            {
                roadTowerMisses.Add(key);
                return;
            }
            if (GameWorld.Collision.IsBlocked(new Vec3(position.X, 0.1f, position.Z), 0.6f, 2f))
                return;
            // Cells that land within 24 m of a fixed tower are rejected for good; road towers are
            // only checked against the fixed list here.
            for (int i = 0; i < towers.Count; i++)
            {
                if (Vec3.DistanceSquared(towers[i].Position, position) < 24f * 24f)
                {
                    roadTowerMisses.Add(key);
                    return;
                }
            }
            int index = StableTowerIndex(position);
            var tower = new TowerAgent
            {
                Position = position,
                Index = index,
                Yaw = SearchlightMath.ScanYaw(index, scanTime),
                Pitch = SearchlightMath.ScanPitch(index, scanTime),
                TargetPlayerId = 0,
                CellKey = key,
            };
            roadTowers[key] = tower;
            AddTowerCollision(tower);
            Debug.Log($"[Atmosphere] Дорожный прожектор: {position} (ячейка {cellX},{cellZ}).");
        }

        /// <summary>
        /// Rounds the position to 0.1 m, so (12.34, 0, -5.06) gives "tower:123:-51". Add and Remove
        /// compute the same key from the same position.
        /// </summary>
        private static string TowerCollisionKey(Vec3 position)
        {
            int x = Mathf.RoundToInt(position.X * 10f);
            int z = Mathf.RoundToInt(position.Z * 10f);
            return "tower:" + x + ":" + z;
        }

        /// <summary>
        /// Registers a 2.4 by 2.4 m box from ground level up to 6.4 m. Patrol movement and
        /// FindFreeTowerPosition for later towers both collide with it.
        /// </summary>
        private static void AddTowerCollision(TowerAgent tower)
        {
            if (tower == null)
                return;
            var min = new Vec3(tower.Position.X - 1.2f, 0f, tower.Position.Z - 1.2f);
            var max = new Vec3(tower.Position.X + 1.2f, 3.2f * 2f, tower.Position.Z + 1.2f);
            GameWorld.Collision.SetDynamic(TowerCollisionKey(tower.Position), new List<Aabb>(1)
            {
                new Aabb(min, max),
            });
        }

        private static void RemoveTowerCollision(TowerAgent tower)
        {
            if (tower == null)
                return;
            GameWorld.Collision.RemoveDynamic(TowerCollisionKey(tower.Position));
        }

        /// <summary>
        /// Rebuilds the grid first so boxes registered by earlier towers are counted. It tries the
        /// spot itself, then eight points 7 m away at 45 degree steps, and if none is free it
        /// returns the original spot at ground level.
        /// </summary>
        private static Vec3 FindFreeTowerPosition(Vec3 position)
        {
            GameWorld.Collision.RebuildIfDirty();
            var min = new Vec3(position.X, 0.1f, position.Z);
            if (!GameWorld.Collision.IsBlocked(min, 0.6f, 2.0f))
                return new Vec3(position.X, 0f, position.Z);
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float angle = attempt * 45f * Mathf.Deg2Rad;
                var candidate = new Vec3(
                    position.X + Mathf.Sin(angle) * 7f,
                    0.1f,
                    position.Z + Mathf.Cos(angle) * 7f);
                if (!GameWorld.Collision.IsBlocked(candidate, 0.6f, 2.0f))
                    return new Vec3(candidate.X, 0f, candidate.Z);
            }
            return new Vec3(position.X, 0f, position.Z);
        }

        /// <summary>
        /// Hashes the position rounded to 0.1 m into 0..996. The same position gives the same index
        /// across restarts, so scan patterns repeat; clients receive the index too.
        /// </summary>
        private static int StableTowerIndex(Vec3 position)
        {
            int x = Mathf.RoundToInt(position.X * 10f);
            uint z = (uint)Mathf.RoundToInt(position.Z * 10f);
            return (int)(Pcg32.Mix64(((ulong)(uint)x) | ((ulong)z << 32)) % 997UL);
        }

        /// <summary>
        /// The lamp sits 6.5 m above the base, and all aiming, beam and line-of-sight math starts
        /// from this point.
        /// </summary>
        private static Vec3 LampOf(TowerAgent tower)
        {
            return tower.Position + new Vec3(0f, 6.5f, 0f);
        }

        private void UpdateTowers(float delta)
        {
            for (int i = 0; i < towers.Count; i++)
                UpdateTower(towers[i], delta);
            foreach (var tower in roadTowers)
                UpdateTower(tower.Value, delta);
        }

        /// <summary>
        /// A tracking tower turns toward the target's chest at up to 95 degrees a second in yaw and
        /// 55 in pitch, 9.5 and 5.5 degrees per tick at a 0.1 s delta. Otherwise it eases back to
        /// its scripted scan at 34 and 16 degrees a second. Because CanTowerSee fails outside
        /// curfew, every target drops on the first update after the curfew ends.
        /// </summary>
        private void UpdateTower(TowerAgent tower, float delta)
        {
            if (tower.TargetPlayerId != 0)
            {
                PlayerNet current = runtime.FindOnline(tower.TargetPlayerId);
                if (current != null && CanTowerSee(tower, current, out Vec3 chest))
                {
                    float desiredYaw = SearchlightMath.YawTo(LampOf(tower), chest);
                    float desiredPitch = SearchlightMath.PitchTo(LampOf(tower), chest);
                    tower.Yaw = SearchlightMath.ApproachAngle(tower.Yaw, desiredYaw, 95f * delta);
                    tower.Pitch = MoveTowardsPitch(tower.Pitch, desiredPitch, 55f * delta);
                    return;
                }
                tower.TargetPlayerId = 0;
            }
            float scanYaw = SearchlightMath.ScanYaw(tower.Index, scanTime);
            float scanPitch = SearchlightMath.ScanPitch(tower.Index, scanTime);
            tower.Yaw = SearchlightMath.ApproachAngle(tower.Yaw, scanYaw, 34f * delta);
            tower.Pitch = MoveTowardsPitch(tower.Pitch, scanPitch, 16f * delta);
        }

        /// <summary>
        /// Targets are captured only during curfew, and tracking follows from capture, so towers
        /// only scan outside that time.
        /// </summary>
        private void CaptureSearchlightTargets()
        {
            if (runtime.Clock == null || !runtime.Clock.Curfew)
                return;
            for (int i = 0; i < towers.Count; i++)
                CaptureTower(towers[i]);
            foreach (var tower in roadTowers)
                CaptureTower(tower.Value);
        }

        /// <summary>
        /// Keeps a visible current target. Otherwise the first player in AllPlayerNets order who is
        /// visible and inside this tower's beam is taken. Capture passes 64 as the last InBeam
        /// argument, while SearchlightBeamOn passes 24 for the same argument.
        /// </summary>
        private void CaptureTower(TowerAgent tower)
        {
            if (tower.TargetPlayerId != 0)
            {
                PlayerNet current = runtime.FindOnline(tower.TargetPlayerId);
                if (current != null && CanTowerSee(tower, current, out _))
                    return;
                tower.TargetPlayerId = 0;
            }
            Vec3 lamp = LampOf(tower);
            foreach (var candidate in runtime.AllPlayerNets())
            {
                if (candidate == null || !CanTowerSee(tower, candidate, out Vec3 chest))
                    continue;
                if (!SearchlightMath.InBeam(lamp, chest, tower.Yaw, tower.Pitch, 26.7f, 64f))
                    continue;
                tower.TargetPlayerId = candidate.PlayerId;
                if (runtime.Config != null && runtime.Config.DebugSearchlights)
                {
                    Debug.Log($"[Searchlight] Прожектор {tower.Index} в ({tower.Position.X:0},{tower.Position.Z:0}) " +
                              $"взял игрока {candidate.PlayerId} на {Vec3.Distance(lamp, chest):0.0} м.");
                }
                break;
            }
        }

        private bool IsInAnySearchlightBeam(Vec3 chest)
        {
            for (int i = 0; i < towers.Count; i++)
            {
                if (SearchlightBeamOn(towers[i], chest))
                    return true;
            }
            foreach (var tower in roadTowers)
            {
                if (SearchlightBeamOn(tower.Value, chest))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lighting depends on the beam's current aim plus line of sight, not on whether the tower
        /// is tracking anyone.
        /// </summary>
        private static bool SearchlightBeamOn(TowerAgent tower, Vec3 chest)
        {
            Vec3 lamp = LampOf(tower);
            if (!SearchlightMath.InBeam(
                    lamp, chest, tower.Yaw, tower.Pitch, 26.7f, 24f))
                return false;
            return HasLineOfSight(lamp, chest, TowerCage(tower));
        }

        /// <summary>
        /// Visibility needs curfew, an outdoor player, an XZ distance from the lamp of 26.7 m or
        /// less and a clear line to the chest, taken as 1.2 m above the feet.
        /// </summary>
        private bool CanTowerSee(TowerAgent tower, PlayerNet net, out Vec3 chest)
        {
            chest = Vec3.Zero;
            if (net == null || runtime.Clock == null || !runtime.Clock.Curfew)
                return false;
            Vec3 feet = PlayerNet.ToVec3(net.transform.position);
            chest = new Vec3(feet.X, feet.Y + 1.2f, feet.Z);
            if (IsIndoors(feet))
                return false;
            Vec3 lamp = LampOf(tower);
            float dx = chest.X - lamp.X;
            float dz = chest.Z - lamp.Z;
            if (dx * dx + dz * dz > 26.7f * 26.7f)
                return false;
            return HasLineOfSight(lamp, chest, TowerCage(tower));
        }

        /// <summary>
        /// This box encloses the lamp at 6.5 m and the tower's own collision box, and is passed to
        /// the raycast as the box to ignore, so the tower does not block its own beam.
        /// </summary>
        private static Aabb TowerCage(TowerAgent tower)
        {
            return new Aabb(
                new Vec3(tower.Position.X - 1.35f, tower.Position.Y - 0.1f, tower.Position.Z - 1.35f),
                new Vec3(tower.Position.X + 1.35f, tower.Position.Y + 6.55f, tower.Position.Z + 1.35f));
        }

        /// <summary>
        /// Used only for debug logging. With no towers it returns -1 with index -1.
        /// </summary>
        private float NearestTowerDistance(Vec3 point, out int index, out Vec3 position)
        {
            float best = float.MaxValue;
            index = -1;
            position = Vec3.Zero;
            for (int i = 0; i < towers.Count; i++)
            {
                float d = Vec3.Distance(towers[i].Position, point);
                if (d >= best)
                    continue;
                best = d;
                index = towers[i].Index;
                position = towers[i].Position;
            }
            foreach (var tower in roadTowers)
            {
                float d = Vec3.Distance(tower.Value.Position, point);
                if (d >= best)
                    continue;
                best = d;
                index = tower.Value.Index;
                position = tower.Value.Position;
            }
            return best == float.MaxValue ? -1f : best;
        }

        /// <summary>
        /// Limits the pitch change to maxDelta per call in either direction, then applies
        /// SearchlightMath.ClampPitch.
        /// </summary>
        private static float MoveTowardsPitch(float current, float target, float maxDelta)
        {
            float delta = target - current;
            if (delta > maxDelta)
                delta = maxDelta;
            else if (delta < -maxDelta)
                delta = -maxDelta;
            return SearchlightMath.ClampPitch(current + delta);
        }

        /// <summary>
        /// Targets under 5 cm away count as visible. The ray stops 0.35 m short of the target, so
        /// geometry right at the end point does not block the view.
        /// </summary>
        private static bool HasLineOfSight(Vec3 from, Vec3 to, Aabb ignore)
        {
            Vec3 vector = to - from;
            float distance = vector.Length;
            if (distance < 0.05f)
                return true;
            GameWorld.Collision.RebuildIfDirty();
            Zendenia.Core.Physics.RaycastHit hit = default;
            return !GameWorld.Collision.Grid.Raycast(
                from, vector / distance, distance - 0.35f, ref hit, ignore);
        }

        // -- Обнаружение и последействия

        private void DetectPlayers()
        {
            if (runtime.Clock == null)
                return;
            bool curfew = runtime.Clock.Curfew;
            WeatherKind weather = runtime.Clock.Weather;
            foreach (var net in runtime.AllPlayerNets())
            {
                PlayerRecord record = runtime.Players.Get(net.PlayerId);
                if (record == null)
                    continue;
                // A missing body is created before the death check, so later code can read
                // suspicion without a null check.
                record.Body ??= new BodyState();
                if (record.IsDead)
                    continue;
                Vec3 feet = PlayerNet.ToVec3(net.transform.position);
                Vec3 chest = new Vec3(feet.X, feet.Y + 1.2f, feet.Z);
                bool indoors = IsIndoors(feet);
                bool lit = false;
                // Searchlights light a player only during curfew and only outdoors; indoor players
                // also skip the patrol sight check below.
                if (curfew && !indoors)
                    lit = IsInAnySearchlightBeam(chest);
                if (runtime.Config != null && runtime.Config.DebugSearchlights)
                {
                    if (!searchlightLogTimes.TryGetValue(net.PlayerId, out float nextLog) || scanTime >= nextLog)
                    {
                        searchlightLogTimes[net.PlayerId] = scanTime + 5f;
                        float nearest = NearestTowerDistance(feet, out int towerIndex, out Vec3 towerPosition);
                        Debug.Log($"[Searchlight] Игрок {net.PlayerId} ({feet.X:0},{feet.Z:0}): " +
                                  $"комендантский={curfew} в помещении={indoors} в луче={lit} " +
                                  $"ближайший прожектор {towerIndex} в ({towerPosition.X:0},{towerPosition.Z:0}) " +
                                  $"{nearest:0.0} м, подозрение {record.Body.Suspicion:0.0}.");
                    }
                }
                bool seenByPatrol = false;
                if (!indoors)
                {
                    for (int i = 0; i < patrols.Count; i++)
                    {
                        if (PatrolDetection.CanSee(
                                patrols[i].Position, patrols[i].Yaw, feet, curfew, weather, false))
                        {
                            seenByPatrol = true;
                            break;
                        }
                    }
                }
                float before = record.Body.Suspicion;
                // Advances suspicion by one second of exposure; the control-point bonus is added
                // after that and the result clamped again.
                record.Body.Suspicion = SuspicionMath.Step(
                    record.Body.Suspicion,
                    1f,
                    curfew, !indoors, lit, seenByPatrol, indoors, 0f);
                if (runtime.ControlPoints != null)
                {
                    float bonus = runtime.ControlPoints.SuspicionBonus(record, feet);
                    if (bonus != 0f)
                        record.Body.Suspicion = SuspicionMath.Clamp(record.Body.Suspicion + bonus);
                }
                // Crossing the first threshold is punished at once. Crossing level 2 or higher is
                // deferred, keeping the highest pending level: a pending 2 followed by a crossing
                // of 3 becomes 3.
                int crossed = SuspicionMath.ThresholdCrossed(before, record.Body.Suspicion);
                if (crossed == 1)
                    ApplySeverity(net, record, crossed);
                else if (crossed >= 2)
                {
                    pendingPenalties.TryGetValue(net.PlayerId, out int earlier);
                    pendingPenalties[net.PlayerId] = Math.Max(earlier, crossed);
                }
                // Pending penalties follow suspicion down. If it has dropped to a level that wants
                // 2 while 3 is pending, the entry becomes 2, and a wanted level of 0 removes the
                // entry.
                int want = SuspicionMath.PendingFor(record.Body.Suspicion);
                if (pendingPenalties.TryGetValue(net.PlayerId, out int have))
                {
                    if (want == 0)
                        pendingPenalties.Remove(net.PlayerId);
                    else if (have > want)
                        pendingPenalties[net.PlayerId] = want;
                }
                PushBody(net, record);
            }
        }

        /// <summary>
        /// Severity 1 only warns. 2 confiscates one or two random items. 3 takes 25 HP (floor 0)
        /// and 20 morale and adds 10 fatigue (cap 100). 4 is arrest: 30% confiscation, suspicion
        /// reset to 0, 10 HP lost but never below 1, 10 morale lost and a teleport to the respawn
        /// point. Only levels 2 to 4 write the record to the backend, and any other value does
        /// nothing.
        /// </summary>
        private void ApplySeverity(PlayerNet net, PlayerRecord record, int severity)
        {
            switch (severity)
            {
                case 1:
                    Notify(net, "Окрик надзора: «Стой! Почему ты на улице в комендантский час?»");
                    runtime.Chat.SendSystem(net, "Подозрение 30: патруль заметил вас. Вернитесь в помещение.");
                    break;
                case 2:
                    var contraband = new List<string>(2);
                    int confiscated = runtime.Items.Inventories.ConfiscateRandom(record, 1, 2, rng, contraband);
                    string names = contraband.Count > 0 ? string.Join(", ", contraband) : "ничего";
                    Notify(net, $"Патруль догнал вас и провёл обыск: изъято {names}.");
                    runtime.Chat.SendSystem(net, $"Патруль догнал вас. Конфисковано {confiscated} ед. ({names}).");
                    runtime.Items.SendInventory(net);
                    runtime.Backend.UpsertPlayer(record);
                    break;
                case 3:
                    record.Body.Hp = Mathf.Max(0f, record.Body.Hp - 25f);
                    record.Body.Morale = Mathf.Max(0f, record.Body.Morale - 20f);
                    record.Body.Fatigue = Mathf.Min(100f, record.Body.Fatigue + 10f);
                    Notify(net, "Патруль догнал и избил вас. −25 HP, −20 морали.");
                    runtime.Chat.SendSystem(net, "Патруль догнал вас: избиение и штраф.");
                    runtime.Backend.UpsertPlayer(record);
                    break;
                case 4:
                    var seized = new List<string>(8);
                    int taken = runtime.Items.Inventories.ConfiscatePercent(record, 0.30f, rng, seized);
                    record.Body.Suspicion = 0f;
                    record.Body.Hp = Mathf.Max(1f, record.Body.Hp - 10f);
                    record.Body.Morale = Mathf.Max(0f, record.Body.Morale - 10f);
                    Vec3 spawn = runtime.RespawnPointOf(record);
                    net.ServerTeleport(PlayerNet.ToVector3(spawn));
                    Notify(net, $"Вас арестовали. Конфисковано 30% вещей ({taken} ед.). Возврат на точку прибытия.");
                    runtime.Chat.SendSystem(net, "Патруль арестовал вас: конфискация 30% инвентаря.");
                    runtime.Items.SendInventory(net);
                    runtime.Backend.UpsertPlayer(record);
                    break;
            }
        }

        /// <summary>
        /// Sends all nine body fields together, so a change to any of them reaches the client in
        /// full.
        /// </summary>
        private static void PushBody(PlayerNet net, PlayerRecord record)
        {
            BodyState body = record.Body;
            net.ServerPushBody(
                body.Hp, body.Food, body.Fatigue, body.Warmth,
                body.Morale, body.Illness, body.Wet, body.Suspicion,
                body.TraumaMask);
        }

        /// <summary>
        /// Players without a client connection are skipped instead of sent to.
        /// </summary>
        private static void Notify(PlayerNet net, string text)
        {
            if (net == null || net.connectionToClient == null)
                return;
            net.connectionToClient.Send(new NotificationMessage { Text = text });
        }

        /// <summary>
        /// Any change rebroadcasts the world state. The end message needs announcedCurfew, so a
        /// server started during curfew stays silent when that curfew ends.
        /// </summary>
        private void HandleCurfewTransition()
        {
            bool curfew = Curfew;
            if (curfew == lastCurfew)
                return;
            lastCurfew = curfew;
            runtime.BroadcastWorldState();
            if (curfew)
            {
                announcedCurfew = true;
                runtime.BroadcastSystem("Комендантский час (23:00–05:00). Улицы под надзором: патрули и прожекторы. Вернитесь в помещение.");
                NotifyAll("Комендантский час. Патрули и прожекторы на улицах.");
            }
            else if (announcedCurfew)
            {
                announcedCurfew = false;
                runtime.BroadcastSystem("Комендантский час окончен. Улицы снова относительно свободны.");
                NotifyAll("Комендантский час окончен.");
            }
        }

        private void NotifyAll(string text)
        {
            NetworkServer.SendToAll(new NotificationMessage { Text = text });
        }

        /// <summary>
        /// Does nothing while the network server is inactive.
        /// </summary>
        public void BroadcastState()
        {
            if (!NetworkServer.active)
                return;
            NetworkServer.SendToAll(Snapshot());
        }

        /// <summary>
        /// Sends world state first, then the atmosphere snapshot; this runs for each player as they
        /// become ready.
        /// </summary>
        public void SendState(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null)
                return;
            net.connectionToClient.Send(new WorldStateMessage
            {
                GameHour = runtime.GameHour,
                Weather = runtime.WeatherIndex,
                Curfew = Curfew,
            });
            net.connectionToClient.Send(Snapshot());
        }

        /// <summary>
        /// Downed patrols are left out of the snapshot, so clients stop showing them until they are
        /// restored. Fixed towers are written before road towers into an array sized for both.
        /// </summary>
        private AtmosphereStateMessage Snapshot()
        {
            var patrolNets = new List<PatrolNet>(patrols.Count);
            for (int i = 0; i < patrols.Count; i++)
            {
                if (patrols[i].DownUntilDay > 0)
                    continue;
                patrolNets.Add(new PatrolNet
                {
                    Id = patrols[i].Id,
                    Position = new UnityEngine.Vector3(
                        patrols[i].Position.X, patrols[i].Position.Y, patrols[i].Position.Z),
                    Yaw = patrols[i].Yaw,
                    State = (byte)patrols[i].Mode,
                    Role = patrols[i].Role,
                });
            }
            var towerNets = new SearchlightNet[towers.Count + roadTowers.Count];
            int towerIndex = 0;
            for (int i = 0; i < towers.Count; i++)
            {
                towerNets[towerIndex++] = new SearchlightNet
                {
                    Position = new UnityEngine.Vector3(
                        towers[i].Position.X, towers[i].Position.Y, towers[i].Position.Z),
                    Index = towers[i].Index,
                    Yaw = towers[i].Yaw,
                    Pitch = towers[i].Pitch,
                    Tracking = towers[i].TargetPlayerId != 0,
                };
            }
            foreach (var tower in roadTowers)
            {
                TowerAgent value = tower.Value;
                towerNets[towerIndex++] = new SearchlightNet
                {
                    Position = new UnityEngine.Vector3(
                        value.Position.X, value.Position.Y, value.Position.Z),
                    Index = value.Index,
                    Yaw = value.Yaw,
                    Pitch = value.Pitch,
                    Tracking = value.TargetPlayerId != 0,
                };
            }
            return new AtmosphereStateMessage
            {
                Curfew = Curfew,
                Patrols = patrolNets.ToArray(),
                Towers = towerNets,
            };
        }

        // Позиции патрулей, которые сейчас в строю.
        public void CollectPatrolPositions(List<Vec3> output)
        {
            if (output == null)
                return;
            output.Clear();
            for (int i = 0; i < patrols.Count; i++)
            {
                if (patrols[i].DownUntilDay <= 0)
                    output.Add(patrols[i].Position);
            }
        }

        // Цели для боевой системы. Идентификаторы патрулей смещены
        // на PatrolTargetIdBase.
        public void BuildCombatNpcTargets(List<CombatNpcTarget> output, PlayerRecord attacker)
        {
            if (output == null)
                return;
            for (int i = 0; i < patrols.Count; i++)
            {
                PatrolAgent patrol = patrols[i];
                if (patrol.DownUntilDay > 0)
                    continue;
                if (patrol.Hp <= 0)
                    patrol.Hp = PatrolMaxHp;
                output.Add(new CombatNpcTarget
                {
                    NpcId = PatrolTargetIdBase + patrol.Id,
                    FactionId = (byte)FactionId.Oversight,
                    Feet = patrol.Position,
                    Hp = patrol.Hp,
                    Friendly = false,
                    Immortal = false,
                });
            }
        }

        /// <summary>
        /// Only positive damage against an NPC target with a known attacker counts. Ids from other
        /// NPC ranges map to no patrol and are ignored.
        /// </summary>
        public void ApplyNpcCombatDamage(AttackResult result, PlayerRecord attacker)
        {
            if (result == null || !result.IsNpcTarget || attacker == null)
                return;
            if (result.DamageDealt <= 0f)
                return;
            PatrolAgent patrol = FindPatrol(result.NpcId - PatrolTargetIdBase);
            if (patrol == null || patrol.DownUntilDay > 0)
                return;
            if (patrol.Hp <= 0)
                patrol.Hp = PatrolMaxHp;
            // Damage is rounded to whole points and HP floors at zero, so 37.6 damage takes 100 HP
            // to 62. The hit also sets the attacker as chase target.
            patrol.Hp = (short)Mathf.Max(0, patrol.Hp - Mathf.RoundToInt(result.DamageDealt));
            patrol.TargetPlayerId = attacker.Id;
            patrol.Mode = PatrolMode.Chase;
            NetworkServer.SendToAll(new NpcEventMessage
            {
                Kind = (byte)NpcEventKind.Hit,
                NpcId = PatrolTargetIdBase + patrol.Id,
                Position = new UnityEngine.Vector3(patrol.Position.X, 1.2f, patrol.Position.Z),
                TargetPosition = new UnityEngine.Vector3(patrol.Position.X, 1.25f, patrol.Position.Z),
            });
            if (patrol.Hp > 0)
                return;
            // A patrol at zero HP is downed until the next game day. A garrison patrol also gets a
            // respawn 180 s of scanTime later, and that timer is what UpdatePatrols checks for it.
            patrol.DownUntilDay = gameDay + 1;
            if (patrol.Garrison)
                patrol.RespawnAt = scanTime + 180f;
            patrol.TargetPlayerId = 0;
            patrol.Mode = PatrolMode.Patrol;
            Debug.Log($"[Atmosphere] Патрульный #{patrol.Id} выведен из строя игроком #{attacker.Id}.");
            BroadcastState();
        }

        private PatrolAgent FindPatrol(int id)
        {
            for (int i = 0; i < patrols.Count; i++)
            {
                if (patrols[i].Id == id)
                    return patrols[i];
            }
            return null;
        }

        // Стычка выводит ближайших патрульных из строя до следующего
        // игрового дня.
        public void ApplySkirmishPatrolLosses(Vec3 center, float radius, int losses)
        {
            if (losses <= 0)
                return;
            // The squared radius is truncated to an integer, so a radius of 10.5 compares against
            // 110 instead of 110.25.
            int radiusSquared = (int)(radius * radius);
            int taken = 0;
            // Each round downs the nearest live patrol within the radius. Downed patrols are
            // skipped in later rounds, so no patrol is counted twice, and the loop stops early
            // when none is left in range.
            for (; taken < losses; taken++)
            {
                int bestIndex = -1;
                float bestDistance = float.MaxValue;
                for (int i = 0; i < patrols.Count; i++)
                {
                    PatrolAgent patrol = patrols[i];
                    if (patrol.DownUntilDay > 0)
                        continue;
                    float dx = patrol.Position.X - center.X;
                    float dz = patrol.Position.Z - center.Z;
                    float distance = dx * dx + dz * dz;
                    if (distance > radiusSquared || distance >= bestDistance)
                        continue;
                    bestDistance = distance;
                    bestIndex = i;
                }
                if (bestIndex < 0)
                    break;
                PatrolAgent victim = patrols[bestIndex];
                victim.DownUntilDay = gameDay + 1;
                if (victim.Garrison)
                    victim.RespawnAt = scanTime + 180f;
                victim.TargetPlayerId = 0;
                victim.Mode = PatrolMode.Patrol;
            }
            if (taken <= 0)
                return;
            Debug.Log($"[Atmosphere] Стычка: {taken} патрульных выбыли до следующего игрового дня.");
            BroadcastState();
        }

        // -- Защита контрольных точек

        private void UpdateRaid(float delta)
        {
            // Outside curfew an active raid ends without capture and the night flag resets, so the
            // next curfew begins a new raid.
            if (!Curfew)
            {
                if (raidActive)
                    FinishRaid(captured: false);
                nightRaidStarted = false;
                return;
            }
            if (!nightRaidStarted)
            {
                nightRaidStarted = true;
                BeginRaid();
            }
            if (!raidActive || raidTarget == null)
                return;
            // Progress needs at least one live squad patrol within 9 m of the point's center. With
            // nobody present it decays at half speed: 100 s of progress followed by 20 s away
            // leaves 90 s.
            int present = 0;
            for (int i = 0; i < patrols.Count; i++)
            {
                PatrolAgent patrol = patrols[i];
                if (patrol.RaidCpId != raidTarget.cpId || patrol.DownUntilDay > 0)
                    continue;
                if (FlatDistance(patrol.Position, raidTarget.center) <= 9f)
                    present++;
            }
            if (present == 0)
            {
                raidProgress = Mathf.Max(0f, raidProgress - delta * 0.5f);
                return;
            }
            // Any defender in the zone resets progress to zero. 120 s without defenders asks the
            // control points to capture, then the raid ends either way.
            if (HasDefenders(raidTarget))
            {
                raidProgress = 0f;
                return;
            }
            raidProgress += delta;
            if (raidProgress < 120f)
                return;
            bool captured = runtime.ControlPoints != null
                && runtime.ControlPoints.CaptureByPatrol(raidTarget, "Патруль Надзора");
            FinishRaid(captured);
        }

        private bool HasDefenders(ControlPointRecord point)
        {
            // Only points owned by Order or Bandits can have defenders; for any other owner this
            // returns false. Defenders are players who can act, are friendly to the owner and
            // stand inside the zone.
            var owner = (FactionId)point.ownerFactionId;
            if (owner != FactionId.Order && owner != FactionId.Bandits)
                return false;
            foreach (var net in runtime.AllPlayerNets())
            {
                if (net == null)
                    continue;
                PlayerRecord record = runtime.Players.Get(net.PlayerId);
                if (record == null || !DeathRules.CanAct(record) || !FactionService.IsFriendly(record, owner))
                    continue;
                Vec3 feet = PlayerNet.ToVec3(net.transform.position);
                if (ControlPointRules.InZone(point, feet, 0f))
                    return true;
            }
            return false;
        }

        private void BeginRaid()
        {
            raidActive = false;
            raidProgress = 0f;
            raidTarget = null;
            raidPatrolIds.Clear();
            if (runtime.ControlPoints == null)
                return;
            var candidates = new List<ControlPointRecord>(3);
            ControlPointRecord[] points = runtime.ControlPoints.Points;
            for (int i = 0; i < points.Length; i++)
            {
                // Candidates are control points with id 3 or less. Those not yet taken by a patrol
                // raid are preferred, and all candidates are used when every one is taken.
                if (points[i] != null && points[i].cpId <= 3)
                    candidates.Add(points[i]);
            }
            if (candidates.Count == 0)
                return;
            var eligible = new List<ControlPointRecord>(3);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!candidates[i].patrolRaidCaptured)
                    eligible.Add(candidates[i]);
            }
            if (eligible.Count == 0)
                eligible = candidates;
            // The target rotates with the day, so day 5 with two eligible points picks index 1.
            raidTarget = eligible[Mathf.Abs(gameDay) % eligible.Count];
            raidActive = true;
            AssignRaidSquad(raidTarget);
            // If no patrol could be assigned, the raid is cancelled with no announcement.
            if (raidPatrolIds.Count == 0)
            {
                raidActive = false;
                raidTarget = null;
                return;
            }
            string targetName = string.IsNullOrEmpty(raidTarget.name)
                ? $"#{raidTarget.cpId}"
                : "«" + raidTarget.name + "»";
            runtime.BroadcastSystem(
                $"Ночной рейд Надзора: патрули выдвинулись к КПП {targetName}. " +
                "Держите зону 8 м, иначе шлагбаум вернётся под контроль Надзора.");
            NotifyAll($"Рейд на КПП {targetName}.");
        }

        /// <summary>
        /// Fills up to three slots. The first pass takes melee patrols, the next two take non-melee
        /// ones, and a last pass takes anything left. Any patrol that is not Inside, not already
        /// raiding and not downed qualifies, garrison and roaming patrols included; its route is
        /// replaced by a raid route.
        /// </summary>
        private void AssignRaidSquad(ControlPointRecord point)
        {
            const int squadSize = 3;
            int assigned = 0;
            for (int melee = 0; melee < 3 && assigned < squadSize; melee++)
            {
                for (int i = 0; i < patrols.Count && assigned < squadSize; i++)
                {
                    PatrolAgent patrol = patrols[i];
                    if (patrol.Inside || patrol.RaidCpId != 0 || patrol.DownUntilDay > 0)
                        continue;
                    bool wantsMelee = melee == 0;
                    if (FactionNpcRules.IsMelee(patrol.Role) != wantsMelee)
                        continue;
                    patrol.RaidCpId = point.cpId;
                    patrol.Route = BuildRaidRoute(point, assigned);
                    patrol.Next = 0;
                    patrol.Mode = PatrolMode.Patrol;
                    patrol.TargetPlayerId = 0;
                    patrol.ChaseSeconds = 0f;
                    raidPatrolIds.Add(patrol.Id);
                    assigned++;
                }
            }
            for (int i = 0; i < patrols.Count && assigned < squadSize; i++)
            {
                PatrolAgent patrol = patrols[i];
                if (patrol.Inside || patrol.RaidCpId != 0 || patrol.DownUntilDay > 0)
                    continue;
                patrol.RaidCpId = point.cpId;
                patrol.Route = BuildRaidRoute(point, assigned);
                patrol.Next = 0;
                patrol.Mode = PatrolMode.Patrol;
                patrol.TargetPlayerId = 0;
                patrol.ChaseSeconds = 0f;
                raidPatrolIds.Add(patrol.Id);
                assigned++;
            }
        }

        private Vec3[] BuildRaidRoute(ControlPointRecord point, int index)
        {
            // Squad slots 0, 1 and 2 get spreads of -2.2, 0 and 2.2 m. Point 1 anchors 2 m past
            // the north fence edge, point 2 at x = -140, and any other at x = 162.
            float spread = (index - 1) * 2.2f;
            Vec3 anchor = point.cpId == 1
                ? new Vec3(point.center.X + spread, 0f, StartFenceGen.NorthZ(GameWorld.Seed) + 2f)
                : point.cpId == 2
                    ? new Vec3(-140f, 0f, point.center.Z + spread)
                    : new Vec3(162f, 0f, point.center.Z + spread);
            // The tangent runs along the fence side with a length equal to the spread, so slot 1
            // gets three identical points and holds still. For slot 2 at point 1 the points are
            // the anchor shifted by +0.77, -0.77 and +2.2 m in X.
            var tangent = point.cpId == 1 ? new Vec3(spread, 0f, 0f) : new Vec3(0f, 0f, spread);
            return new[]
            {
                anchor + tangent * 0.35f,
                anchor - tangent * 0.35f,
                anchor + tangent,
            };
        }

        private void FinishRaid(bool captured)
        {
            if (!raidActive && raidTarget == null)
                return;
            string targetName = raidTarget != null && !string.IsNullOrEmpty(raidTarget.name)
                ? "«" + raidTarget.name + "»"
                : raidTarget != null ? $"#{raidTarget.cpId}" : "КПП";
            // Squad patrols that no longer exist are skipped. Garrison patrols get their HomeRoute
            // back; every other patrol, roaming ones included, gets a fresh zone route built from
            // its Inside flag with its id as the route index.
            for (int i = 0; i < raidPatrolIds.Count; i++)
            {
                int id = raidPatrolIds[i];
                PatrolAgent patrol = null;
                for (int j = 0; j < patrols.Count; j++)
                {
                    if (patrols[j].Id != id)
                        continue;
                    patrol = patrols[j];
                    break;
                }
                if (patrol == null)
                    continue;
                patrol.RaidCpId = 0;
                patrol.Route = patrol.Garrison && patrol.HomeRoute != null
                    ? patrol.HomeRoute
                    : BuildPatrolRoute(patrol.Inside, patrol.Id);
                patrol.Next = 0;
                patrol.Mode = PatrolMode.Patrol;
                patrol.TargetPlayerId = 0;
                patrol.ChaseSeconds = 0f;
            }
            raidPatrolIds.Clear();
            raidActive = false;
            raidProgress = 0f;
            if (captured)
                runtime.BroadcastSystem($"Патруль Надзора удержал КПП {targetName}. Гарнизон внутри периметра усилен.");
            else
                runtime.BroadcastSystem($"Ночной рейд на КПП {targetName} закончился без захвата.");
            raidTarget = null;
        }

        private int CountOnline()
        {
            int count = 0;
            foreach (var player in runtime.AllPlayerNets())
            {
                if (player != null)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Mode values are also sent to clients as the patrol State byte in snapshots.
        /// </summary>
        private static class PatrolMode
        {
            public const int Patrol = 0;
            public const int Chase = 1;
            public const int Return = 2;
        }

        private static class PatrolRole
        {
            public const byte Melee = 0;
            public const byte Normal = 3;
            public const byte Senior = 4;
        }

        /// <summary>
        /// Holds the mutable state of one patrol. Next indexes Route, DownUntilDay and RaidCpId are
        /// 0 while active and not raiding, RespawnAt and HomeRoute are used only by garrison
        /// patrols, and Route starts empty so length checks never see null.
        /// </summary>
        private sealed class PatrolAgent
        {
            public int Id;
            public int Next;
            public Vec3 Position;
            public float Yaw;
            public int Mode;
            public int TargetPlayerId;
            public float ChaseSeconds;
            public int DownUntilDay;
            public byte Role;
            public bool Inside;
            public float NextAttackAt;
            public int RaidCpId;
            public bool Roaming;
            public float FarSeconds;
            public short Hp;
            public bool Garrison;
            public Vec3[] HomeRoute;
            public float RespawnAt;
            public Vec3[] Route = Array.Empty<Vec3>();
        }

        /// <summary>
        /// Holds the aim and target of one tower. CellKey is set only for road towers, and the
        /// starting Pitch is overwritten with the scan pitch when a tower is created.
        /// </summary>
        private sealed class TowerAgent
        {
            public Vec3 Position;
            public int Index;
            public float Yaw;
            public int TargetPlayerId;
            public long CellKey;
            public float Pitch = 30f;
        }
    }
}
