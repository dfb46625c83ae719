/*
 * Runs the server side of faction camp NPCs. It builds camps and their NPCs from generated camp
 * records and saved camp state, then advances them from Tick. Each frame Tick moves NPCs; every
 * half second it resolves player and NPC-versus-NPC combat and streams NPC snapshots and deltas to
 * nearby players; every second it updates targeting, respawns and camp alerts. Players reach it
 * through Mirror messages for talking, donating, healing, buying a compass and joining a faction,
 * and through the combat system, which pulls targets from BuildCombatNpcTargets and pushes hits
 * back through ApplyNpcCombatDamage. A separate skirmish timeline starts when world patrols come
 * near a camp, plays visual shots, then rewards nearby friendly players. NPC timing runs on
 * nowSeconds, the sum of clamped tick deltas; faction switching uses wall-clock Unix time and camp
 * alerts use game hours.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using Zendenia.Core.Combat;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Needs a runtime at construction, and Initialize must run before Tick. Shutdown unregisters
    /// the two message handlers and drops all NPC, camp and per-player state.
    /// </summary>
    public sealed class ServerFactionNpcSystem
    {
        /// <summary>
        /// Hard cap on the npcs list. AddNpc, BuildNpcs and BuildExpedition all stop adding once it
        /// is reached, so camps late in the list may get fewer NPCs or none.
        /// </summary>
        public const int MaxNpcs = 28;
        public const int RecordBytes = 128;
        /// <summary>
        /// Flat distance in world units within which a player receives snapshots and deltas for an
        /// NPC; used by SendInitial, BroadcastDeltas and BroadcastAllSnapshots.
        /// </summary>
        public const float VisionRadius = 120.0f;
        public const short MaxHp = 100;
        public const float NpcSpeed = 2.0f;
        /// <summary>
        /// Measured on nowSeconds, so a stalled or slowed tick delays respawns by the same amount.
        /// </summary>
        public const float RespawnRealSeconds = 50.0f;
        /// <summary>
        /// Length of a camp alert after a skirmish starts or ends. It is converted to game hours as
        /// 5 / 60 ≈ 0.083 h and compared with the clock's total game hours.
        /// </summary>
        public const float CampAlertGameMinutes = 5.0f;
        /// <summary>
        /// How long an NPC stays angry at the player who last hit it; see HasLocalAggro and
        /// ApplyNpcCombatDamage.
        /// </summary>
        public const float LocalAggroSeconds = 90.0f;

        /// <summary>
        /// Mutable per-NPC state that every pass reads and writes. Records live by reference in
        /// npcs and are exposed through Npcs, so outside readers see live values. post is the home
        /// point for camp NPCs and the route start for expedition NPCs, and pos is the current
        /// position. The time fields (nextShotAt, respawnAt, aggroUntil and the duel, patrol and
        /// avoid timers) are all in nowSeconds.
        /// </summary>
        public sealed class FactionNpcRecord
        {
            public int npcId;
            public byte factionId;
            public byte role;
            public int slot;
            public Vec3 post;
            public Vec3 pos;
            /// <summary>
            /// Heading packed by ToYawByte into 256 steps per turn, about 1.4 degrees each.
            /// </summary>
            public byte yawDeg;
            public short hp;
            /// <summary>
            /// Holds a FactionNpcState value. The Idle, Alert, Combat and Down states decide what
            /// every pass does with the NPC.
            /// </summary>
            public byte state;
            /// <summary>
            /// Player id being engaged; 0 means none.
            /// </summary>
            public int targetId;
            public float nextShotAt;
            public float respawnAt;
            /// <summary>
            /// Player who last damaged this NPC, and the nowSeconds time the grudge ends.
            /// </summary>
            public int aggroPlayerId;
            public float aggroUntil;
            /// <summary>
            /// Expedition NPCs walk routeA to routeB and back instead of circling a post. Only they
            /// pick NPC duel targets.
            /// </summary>
            public bool expedition;
            public Vec3 routeA;
            public Vec3 routeB;
            public float routePhase;
            /// <summary>
            /// Id of an enemy NPC this NPC is duelling; 0 means none.
            /// </summary>
            public int duelTargetId;
            public float duelNextShotAt;
            public float patrolFightUntil;
            public float patrolNextShotAt;
            public float patrolLossAt;
            /// <summary>
            /// Side, +1 or -1, that Step tries first when a move is blocked. It is reset to 0 after
            /// an unblocked step.
            /// </summary>
            public sbyte avoidSign;
            public float avoidUntil;
        }

        /// <summary>
        /// One line of camps.jsonl. SaveCamp appends a new line on every change, and LoadCampStates
        /// keeps the last line per CampId, so later lines win.
        /// </summary>
        [Serializable]
        public sealed class CampStateRecord
        {
            public int CampId;
            public byte OwnerFactionId;
            public double AlertUntilTotalHours;
            public short[] BarricadeHp;
        }

        /// <summary>
        /// Live state of one camp wrapped around its generated record. AlertLevel is not written by
        /// SaveCamp, so camps reloaded from disk start at level 0.
        /// </summary>
        private sealed class CampRuntime
        {
            public CampRecord Record;
            public byte OwnerFactionId;
            public byte AlertLevel;
            public short[] BarricadeHp;
            public double AlertUntilTotalHours;
        }

        private readonly ServerRuntime runtime;
        private readonly List<FactionNpcRecord> npcs = new List<FactionNpcRecord>(MaxNpcs);
        private readonly List<CampRuntime> camps = new List<CampRuntime>(3);
        /// <summary>
        /// Per player id, the NPC ids that client has already received in a snapshot.
        /// BroadcastDeltas sends a snapshot only for ids newly added here.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> visible = new Dictionary<int, HashSet<int>>(24);
        /// <summary>
        /// Keyed by playerId * 10 + faction byte, holding the nowSeconds time the aggression
        /// expires. Player 42 against faction 1 uses key 421. Keys stay distinct only while faction
        /// bytes are below 10.
        /// </summary>
        private readonly Dictionary<int, double> aggression = new Dictionary<int, double>(64);
        /// <summary>
        /// Unscaled time of each player's last faction-join request, used for the 10-second
        /// throttle in OnJoinFaction.
        /// </summary>
        private readonly Dictionary<int, double> lastJoin = new Dictionary<int, double>(24);
        private readonly RateLimiter interactLimiter = new RateLimiter(2.0, 2.0);
        /// <summary>
        /// Reused buffer for patrol positions collected in SlowPass; it is cleared before each
        /// fill.
        /// </summary>
        private readonly List<Vec3> patrolScratch = new List<Vec3>(8);
        /// <summary>
        /// Ids of players friendly to the defending faction who were seen within 30 units of the
        /// camp centre on any tick of the active skirmish. They are rewarded and the set is cleared
        /// when the skirmish ends.
        /// </summary>
        private readonly HashSet<int> skirmishHelpers = new HashSet<int>();
        /// <summary>
        /// Simulation clock: the running sum of clamped Tick deltas since construction. Every NPC
        /// timer and the skirmish schedule compare against it.
        /// </summary>
        private double nowSeconds;
        private float slowTimer;
        private float combatTimer;
        private float broadcastTimer;
        /// <summary>
        /// nowSeconds before which no skirmish may start. The initial 120 keeps the first two
        /// simulated minutes free, and each finished skirmish pushes it 900 seconds ahead.
        /// </summary>
        private double skirmishCooldownUntil = 2 * 60.0;
        private const float SkirmishCooldownSeconds = 900.0f;
        private const float SkirmishShotMinInterval = 0.35f;
        /// <summary>
        /// EmitSkirmishShot spaces shots by the minimum plus up to 0.35 s, which reaches this
        /// maximum. CombatPass also reuses the minimum as its retry delay.
        /// </summary>
        private const float SkirmishShotMaxInterval = 0.7f;
        /// <summary>
        /// Separate patrol buffer for EmitSkirmishShot, so it does not disturb patrolScratch during
        /// a slow pass.
        /// </summary>
        private readonly List<Vec3> skirmishPatrols = new List<Vec3>(8);
        /// <summary>
        /// Camp under attack, or null when no skirmish runs. While it is set, NPCs of the defending
        /// faction that are not in combat hold still in DesiredPoint.
        /// </summary>
        private CampRuntime activeSkirmish;
        private double skirmishEndsAt;
        private double nextSkirmishShotAt;
        /// <summary>
        /// Derived once per skirmish in StartSkirmish. Shot spacing, shooter choice and patrol
        /// losses all come from it, mixed with skirmishShotCounter for each shot.
        /// </summary>
        private ulong skirmishSeed;
        private int skirmishShotCounter;

        public int NpcCount { get { return npcs.Count; } }
        public IReadOnlyList<FactionNpcRecord> Npcs { get { return npcs; } }

        /// <summary>
        /// Builds a fresh array on every read, so callers may keep it, but the CampRecord objects
        /// inside are the live ones.
        /// </summary>
        public IReadOnlyList<CampRecord> Camps
        {
            get
            {
                CampRecord[] output = new CampRecord[camps.Count];
                for (int i = 0; i < camps.Count; i++)
                {
                    output[i] = camps[i].Record;
                }

                return output;
            }
        }

        public bool SkirmishActive { get { return activeSkirmish != null; } }
        /// <summary>
        /// Returns 0 when no skirmish is active.
        /// </summary>
        public int ActiveSkirmishCampId { get { return activeSkirmish == null ? 0 : activeSkirmish.Record.campId; } }

        public static int EstimatedRamBytes { get { return 4640; } }

        public ServerFactionNpcSystem(ServerRuntime runtime)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException("runtime");
            }

            this.runtime = runtime;
        }

        /// <summary>
        /// The order of steps matters. Camps must be loaded before BuildNpcs reads them.
        /// Expeditions are added after camp NPCs so NextNpcId continues past their ids.
        /// RelocateAllToCamps then resets every NPC and recomputes camp posts.
        /// </summary>
        public void Initialize()
        {
            CampRecord[] generated = CampGen.EnsureCamps(GameWorld.Seed);
            LoadCampStates(generated);
            BuildNpcs();
            BuildExpeditions();
            RelocateAllToCamps();
            LogCampLayout();

            // Wraps any existing ready handler instead of replacing it. The earlier handler runs
            // first, then this system sends reputation, camp states and nearby NPCs.
            Action<PlayerNet> previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = delegate (PlayerNet net)
            {
                if (previousReady != null)
                {
                    previousReady(net);
                }

                SendInitial(net);
            };

            // On disconnect, the player's visibility set and the aggression entries for faction
            // bytes 1 and 2 are removed before the earlier handler runs.
            Action<PlayerNet> previousStopped = NetServices.PlayerStopped;
            NetServices.PlayerStopped = delegate (PlayerNet net)
            {
                if (net != null)
                {
                    visible.Remove(net.PlayerId);
                    aggression.Remove(net.PlayerId * 10 + 1);
                    aggression.Remove(net.PlayerId * 10 + 2);
                }

                if (previousStopped != null)
                {
                    previousStopped(net);
                }
            };

            // Both handlers look up the sender's PlayerNet and player record and ignore the
            // message if either is missing.
            NetworkServer.RegisterHandler<NpcInteractMessage>(OnNpcInteract, false);
            NetworkServer.RegisterHandler<JoinFactionMessage>(OnJoinFaction, false);
            Debug.Log(string.Format("[Factions] Раскладка v{0}: лагеря {1}, NPC {2}, RAM≈{3:0.0} КБ", 14, camps.Count, npcs.Count, EstimatedRamBytes / 1024.0f));
        }

        /// <summary>
        /// Unregisters both message handlers, empties NPC, camp and per-player state, and ends any
        /// skirmish without its end effects.
        /// </summary>
        public void Shutdown()
        {
            NetworkServer.UnregisterHandler<NpcInteractMessage>();
            NetworkServer.UnregisterHandler<JoinFactionMessage>();
            npcs.Clear();
            camps.Clear();
            visible.Clear();
            aggression.Clear();
            lastJoin.Clear();
            skirmishHelpers.Clear();
            activeSkirmish = null;
        }

        /// <summary>
        /// Called every server frame. Movement and the skirmish timeline run on each call; combat
        /// and broadcasts run every 0.5 s and the slow pass every 1 s of accumulated delta. Timers
        /// reset to zero instead of subtracting, so a 0.7 s frame fires a pass once and discards
        /// the extra 0.2 s.
        /// </summary>
        public void Tick(float deltaSeconds)
        {
            // Negative deltas count as zero, so nowSeconds never goes backwards.
            float delta = Mathf.Max(0.0f, deltaSeconds);
            nowSeconds += delta;
            MoveNpcs(delta);

            combatTimer += delta;
            if (combatTimer >= 0.5f)
            {
                combatTimer = 0.0f;
                CombatPass();
            }

            slowTimer += delta;
            if (slowTimer >= 1.0f)
            {
                slowTimer = 0.0f;
                SlowPass();
            }

            broadcastTimer += delta;
            if (broadcastTimer >= 0.5f)
            {
                broadcastTimer = 0.0f;
                BroadcastDeltas();
            }

            TickSkirmish();
        }

        /// <summary>
        /// Builds one CampRuntime per generated camp, in generated order, then overlays saved
        /// state. Saved records whose ids match no generated camp are ignored.
        /// </summary>
        private void LoadCampStates(CampRecord[] generated)
        {
            Dictionary<int, CampStateRecord> loaded = new Dictionary<int, CampStateRecord>(4);
            List<CampStateRecord> records = runtime.Meta != null ? runtime.Meta.LoadJsonLines<CampStateRecord>("camps.jsonl") : new List<CampStateRecord>();
            for (int i = 0; i < records.Count; i++)
            {
                CampStateRecord record = records[i];
                if (record != null)
                {
                    // Later lines overwrite earlier ones, so the last saved state per camp is
                    // used.
                    loaded[record.CampId] = record;
                }
            }

            for (int i = 0; i < generated.Length; i++)
            {
                CampRecord record = generated[i];
                CampRuntime runtimeCamp = new CampRuntime
                {
                    Record = record,
                    OwnerFactionId = record.factionId,
                    BarricadeHp = BuildBarricadeHp(record),
                };

                CampStateRecord state;
                if (loaded.TryGetValue(record.campId, out state))
                {
                    // A saved owner of 0 falls back to the generated faction.
                    runtimeCamp.OwnerFactionId = state.OwnerFactionId == 0 ? record.factionId : state.OwnerFactionId;
                    runtimeCamp.AlertUntilTotalHours = state.AlertUntilTotalHours;
                    // Saved barricade HP is used only when its count matches the current layout;
                    // otherwise every barricade keeps its full 350.
                    if (state.BarricadeHp != null && state.BarricadeHp.Length == runtimeCamp.BarricadeHp.Length)
                    {
                        Array.Copy(state.BarricadeHp, runtimeCamp.BarricadeHp, state.BarricadeHp.Length);
                    }
                }

                camps.Add(runtimeCamp);
            }
        }

        /// <summary>
        /// One entry per Barricade prop, each starting at 350. A camp with no barricades still gets
        /// a single entry, so the array is never empty.
        /// </summary>
        private static short[] BuildBarricadeHp(CampRecord record)
        {
            int count = 0;
            for (int i = 0; i < record.props.Length; i++)
            {
                if (record.props[i].Kind == PropKind.Barricade)
                {
                    count += 1;
                }
            }

            short[] hp = new short[Mathf.Max(1, count)];
            for (int i = 0; i < hp.Length; i++)
            {
                hp[i] = 350;
            }

            return hp;
        }

        /// <summary>
        /// Order camps get a leader in slot 0, a medic in slot 1 and three guards in slots 2 to 4,
        /// whose roles come from FactionNpcRules. Every other camp is built as a bandit camp: a
        /// leader, then guards in slots 1 onward, where guard index 1 is melee and the rest are
        /// raiders. The first such camp gets four guards and later ones three. Ids run from 1 in
        /// creation order.
        /// </summary>
        private void BuildNpcs()
        {
            int nextId = 1;
            int banditCamp = 0;
            for (int campIndex = 0; campIndex < camps.Count && npcs.Count < MaxNpcs; campIndex++)
            {
                CampRecord camp = camps[campIndex].Record;
                if (camp.factionId == (byte)FactionId.Order)
                {
                    nextId = AddNpc(nextId, camp, FactionNpcRole.Leader, 0, CampGen.LeaderPost(camp));
                    nextId = AddNpc(nextId, camp, FactionNpcRole.Medic, 1, CampGen.MedicPost(camp));
                    for (int guard = 0; guard < 3 && npcs.Count < MaxNpcs; guard++)
                    {
                        byte role = FactionNpcRules.RoleForSlot(true, guard + 2);
                        nextId = AddNpc(nextId, camp, role, guard + 2, CampGen.GuardPost(camp, guard));
                    }
                }
                else
                {
                    int guards = banditCamp == 0 ? 4 : 3;
                    nextId = AddNpc(nextId, camp, FactionNpcRole.Leader, 0, CampGen.LeaderPost(camp));
                    for (int guard = 0; guard < guards && npcs.Count < MaxNpcs; guard++)
                    {
                        byte role = guard == 1 ? FactionNpcRole.Melee : FactionNpcRole.Raider;
                        nextId = AddNpc(nextId, camp, role, guard + 1, CampGen.GuardPost(camp, guard));
                    }

                    banditCamp++;
                }
            }
        }

        /// <summary>
        /// Returns the next id to use, or the same id unchanged when the cap stops the add. Leaders
        /// keep their post exactly; other roles are first moved out of buildings.
        /// </summary>
        private int AddNpc(int npcId, CampRecord camp, byte role, int slot, Vec3 post)
        {
            if (npcs.Count >= MaxNpcs)
            {
                return npcId;
            }

            if (role != FactionNpcRole.Leader)
            {
                post = KeepPostOutsideStructures(camp, post);
            }

            npcs.Add(new FactionNpcRecord
            {
                npcId = npcId,
                factionId = camp.factionId,
                role = role,
                slot = slot,
                post = post,
                pos = post,
                yawDeg = 0,
                hp = 100,
                state = 0,
                targetId = 0,
                nextShotAt = 0.0f,
                respawnAt = 0.0f,
            });
            return npcId + 1;
        }

        /// <summary>
        /// Only the first Order camp and the first Bandits camp in list order each get one
        /// three-NPC expedition, and only while the cap allows.
        /// </summary>
        private void BuildExpeditions()
        {
            bool orderDone = false;
            bool banditDone = false;
            for (int i = 0; i < camps.Count && npcs.Count < MaxNpcs; i++)
            {
                CampRuntime camp = camps[i];
                if (camp.Record.factionId == (byte)FactionId.Order && !orderDone)
                {
                    BuildExpedition(camp, 3);
                    orderDone = true;
                }
                else if (camp.Record.factionId == (byte)FactionId.Bandits && !banditDone)
                {
                    BuildExpedition(camp, 3);
                    banditDone = true;
                }
            }
        }

        /// <summary>
        /// Lays a route along the road nearest the camp's main entrance. It takes a point 62 units
        /// back and one 62 units forward along the road direction and snaps each to a road
        /// centerline. If the two snap within 24 units of each other, a fixed diagonal through the
        /// camp centre is used instead, from (+18, -28) to (-18, +28), about 66.6 units long.
        /// </summary>
        private void BuildExpedition(CampRuntime camp, int count)
        {
            if (camp == null || count <= 0)
            {
                return;
            }

            Vec3 close = CampGen.MainEntrance(camp.Record);
            RoadKind ownerKind;
            Vec3 dir = RoadNetwork.DirectionNear(GameWorld.Seed, close.X, close.Z, out ownerKind);
            // A near-zero road direction falls back to +X, so the two probe points are still
            // distinct.
            if (dir.LengthSquared < 0.001f)
            {
                dir = new Vec3(1.0f, 0.0f, 0.0f);
            }

            Vec3 a = RoadNetwork.NearestCenterline(GameWorld.Seed, close.X - dir.X * 62.0f, close.Z - dir.Z * 62.0f, out ownerKind);
            Vec3 b = RoadNetwork.NearestCenterline(GameWorld.Seed, close.X + dir.X * 62.0f, close.Z + dir.Z * 62.0f, out ownerKind);
            if (Vec3.Distance(a, b) < 24.0f)
            {
                a = new Vec3(camp.Record.center.X + 18.0f, 0.0f, camp.Record.center.Z - 28.0f);
                b = new Vec3(camp.Record.center.X - 18.0f, 0.0f, camp.Record.center.Z + 28.0f);
            }
            // NPCs start spread evenly along the route; with count 3 they sit at fractions 0.167,
            // 0.5 and 0.833. Index 1 is melee; the rest are guards for the Order and raiders
            // otherwise. routePhase offsets of 0.37, 0.74 and 1.11 keep them out of step.
            for (int i = 0; i < count && npcs.Count < MaxNpcs; i++)
            {
                if (npcs.Count >= MaxNpcs)
                {
                    return;
                }

                byte role = i == 1 ? FactionNpcRole.Melee : camp.Record.factionId == (byte)FactionId.Order ? FactionNpcRole.Guard : FactionNpcRole.Raider;
                Vec3 start = Vec3.Lerp(a, b, (i + 0.5f) / count);
                npcs.Add(new FactionNpcRecord
                {
                    npcId = NextNpcId(),
                    factionId = camp.Record.factionId,
                    role = role,
                    slot = i,
                    post = start,
                    pos = start,
                    yawDeg = ToYawByte(Mathf.Atan2(b.X - a.X, b.Z - a.Z) * Mathf.Rad2Deg),
                    hp = 100,
                    state = 0,
                    targetId = 0,
                    nextShotAt = 0.0f,
                    respawnAt = 0.0f,
                    expedition = true,
                    routeA = a,
                    routeB = b,
                    routePhase = (i + 1) * 0.37f,
                });
            }
        }

        /// <summary>
        /// Returns one more than the largest id in use, or 1 for an empty list, so expedition ids
        /// follow whatever AddNpc produced. It scans the whole list on each call.
        /// </summary>
        private int NextNpcId()
        {
            int next = 1;
            for (int i = 0; i < npcs.Count; i++)
            {
                if (npcs[i].npcId >= next)
                {
                    next = npcs[i].npcId + 1;
                }
            }

            return next;
        }

        /// <summary>
        /// If the point falls within any building's footprint grown by 0.55 units, returns a
        /// fallback point on the camp centre's X, 2 units beyond the camp's half extent on the
        /// negative Z side. The first matching building decides, so every moved NPC of a camp lands
        /// on the same point. A null camp, a null building array and null entries leave the point
        /// unchanged.
        /// </summary>
        private static Vec3 KeepPostOutsideStructures(CampRecord camp, Vec3 point)
        {
            BuildingRecord[] buildings = camp != null ? camp.buildings : null;
            if (buildings == null)
            {
                return point;
            }

            for (int i = 0; i < buildings.Length; i++)
            {
                BuildingRecord building = buildings[i];
                if (building == null)
                {
                    continue;
                }

                Aabb b = building.Bounds;
                bool insideWalls = point.X > b.Min.X - 0.55f && point.X < b.Max.X + 0.55f && point.Z > b.Min.Z - 0.55f && point.Z < b.Max.Z + 0.55f;
                if (insideWalls)
                {
                    return new Vec3(camp.center.X, 0.0f, camp.center.Z - CampGen.HalfExtentOf(camp) - 2.0f);
                }
            }

            return point;
        }

        /// <summary>
        /// Runs once per second of accumulated delta. It expires camp alerts by game hours,
        /// respawns downed NPCs whose timer has passed, and re-validates or acquires a player
        /// target for each live NPC. It then advances Idle to Alert to Combat, and finally lets
        /// world patrols trigger skirmishes and expedition fire.
        /// </summary>
        private void SlowPass()
        {
            // Without a clock, game hours are derived as nowSeconds / 300, so one game hour lasts
            // five simulated minutes. The same conversion appears wherever the clock is optional.
            double hours = runtime.Clock != null ? runtime.Clock.TotalGameHours : nowSeconds / 300.0;
            bool night = IsNight();
            WeatherKind weather = runtime.Clock != null ? runtime.Clock.Weather : WeatherKind.Clear;

            for (int i = 0; i < camps.Count; i++)
            {
                CampRuntime campRuntime = camps[i];
                // An alert expires only when a positive end time exists; an end time of 0 keeps
                // the alert until something else clears it.
                if (campRuntime.AlertLevel != 0 && campRuntime.AlertUntilTotalHours > 0.0 && hours >= campRuntime.AlertUntilTotalHours)
                {
                    campRuntime.AlertLevel = 0;
                    campRuntime.AlertUntilTotalHours = 0.0;
                    SaveCamp(campRuntime);
                    BroadcastCampState(campRuntime);
                }
            }

            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                if (npc.state == (byte)FactionNpcState.Down)
                {
                    // A respawnAt of 0 means no respawn is scheduled.
                    if (nowSeconds >= npc.respawnAt && npc.respawnAt > 0.0f)
                    {
                        Respawn(npc);
                    }

                    continue;
                }

                // A still-valid current target is kept, and a new nearest hostile is searched only
                // otherwise, so an NPC does not switch between players on every pass.
                PlayerNet target = ResolveTarget(npc, night, weather);
                if (target == null)
                {
                    target = FindHostilePlayer(npc, night, weather);
                }

                if (target == null)
                {
                    if (npc.state != (byte)FactionNpcState.Idle)
                    {
                        npc.state = (byte)FactionNpcState.Idle;
                        npc.targetId = 0;
                    }

                    // Only expedition NPCs without a player target look for an NPC to duel.
                    if (npc.expedition)
                    {
                        UpdateDuelTarget(npc);
                    }

                    continue;
                }

                // A player target overrides any NPC duel.
                npc.duelTargetId = 0;
                PlayerRecord record = runtime.Players.Get(target.PlayerId);
                if (record == null)
                {
                    continue;
                }

                npc.targetId = target.PlayerId;
                // An idle NPC first shouts and waits 1.5 s in Alert. Because this pass runs once
                // per second, the switch to Combat comes on a later pass, usually about two
                // seconds after the alert, and the first shot is then scheduled 0.6 s out.
                if (npc.state == (byte)FactionNpcState.Idle)
                {
                    npc.state = (byte)FactionNpcState.Alert;
                    npc.nextShotAt = (float)nowSeconds + 1.5f;
                    BroadcastSay(npc, AlertLine(npc));
                }

                if (npc.state == (byte)FactionNpcState.Alert && nowSeconds >= npc.nextShotAt)
                {
                    npc.state = (byte)FactionNpcState.Combat;
                    npc.nextShotAt = (float)nowSeconds + 0.6f;
                }
            }

            // Patrol positions are gathered once and shared by the skirmish trigger and the
            // expedition patrol fire.
            if (runtime.Atmosphere != null && camps.Count > 0)
            {
                patrolScratch.Clear();
                runtime.Atmosphere.CollectPatrolPositions(patrolScratch);
                ObservePatrols(patrolScratch);
                ObserveExpeditionPatrols(patrolScratch);
            }
        }

        /// <summary>
        /// Re-checks an existing target. The player must be online and alive, and faction rules
        /// must still call for engaging, with a local grudge or recent aggression counting as
        /// grounds. Immortal roles also need line of sight, and the player must be within range.
        /// Melee roles reach 35 units and others the night- and weather-dependent fire range.
        /// Non-immortal NPCs raise the range to at least 55 when the player stands within 3 units
        /// of their faction's camp.
        /// </summary>
        private PlayerNet ResolveTarget(FactionNpcRecord npc, bool night, WeatherKind weather)
        {
            if (npc.targetId <= 0)
            {
                return null;
            }

            PlayerNet net = runtime.FindOnline(npc.targetId);
            if (net == null)
            {
                return null;
            }

            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null || record.Body == null || record.Body.Hp <= 0.0f)
            {
                return null;
            }

            FactionId faction = (FactionId)npc.factionId;
            bool local = HasLocalAggro(npc, net.PlayerId);
            bool engage = FactionService.ShouldEngage(record, faction, local || IsAggressor(net.PlayerId, npc.factionId));
            if (!engage)
            {
                return null;
            }

            Vec3 playerFeet = PlayerNet.ToVec3(net.transform.position);
            float horizontal = NpcPerception.FlatDistance(npc.pos, playerFeet);
            if (FactionNpcRules.IsImmortal(npc.role) && !NpcPerception.HasLineOfSight(GameWorld.Collision.Grid, NpcPerception.Eyes(npc.pos), NpcPerception.Chest(playerFeet)))
            {
                return null;
            }

            float range = FactionNpcRules.IsMelee(npc.role) ? 35.0f : NpcHitscan.FireRange(night, weather);
            bool insideCamp = !FactionNpcRules.IsImmortal(npc.role) && IsInsideCamp(npc, playerFeet, 3.0f);
            if (insideCamp)
            {
                range = Mathf.Max(range, 55.0f);
            }

            return horizontal <= range ? net : null;
        }

        private bool HasLocalAggro(FactionNpcRecord npc, int playerId)
        {
            return FactionNpcRules.IsLocalAggro(playerId, npc.aggroPlayerId, nowSeconds, npc.aggroUntil);
        }

        /// <summary>
        /// Picks the nearest online, living player that faction rules say to engage. Inside the
        /// NPC's faction camp (3-unit margin), the vision range, indoor and view-cone checks are
        /// waived, and so is line of sight for mortal roles. Immortal roles always need line of
        /// sight. Medics never acquire targets.
        /// </summary>
        private PlayerNet FindHostilePlayer(FactionNpcRecord npc, bool night, WeatherKind weather)
        {
            if (npc.role == FactionNpcRole.Medic)
            {
                return null;
            }

            float visionRange = NpcPerception.RangeFor(night, weather);
            FactionId faction = (FactionId)npc.factionId;
            Vec3 eyes = NpcPerception.Eyes(npc.pos);
            bool immortal = FactionNpcRules.IsImmortal(npc.role);
            PlayerNet best = null;
            float bestDistance = float.MaxValue;
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                if (net == null)
                {
                    continue;
                }

                PlayerRecord record = runtime.Players.Get(net.PlayerId);
                if (record == null || record.Body == null || record.Body.Hp <= 0.0f)
                {
                    continue;
                }

                // Only recent faction-wide aggression counts here. An NPC's own grudge is honored
                // by ResolveTarget and by ApplyNpcCombatDamage setting targetId directly.
                if (!FactionService.ShouldEngage(record, faction, IsAggressor(net.PlayerId, npc.factionId)))
                {
                    continue;
                }

                Vec3 playerPos = PlayerNet.ToVec3(net.transform.position);
                float flat = NpcPerception.FlatDistance(npc.pos, playerPos);
                bool insideCamp = IsInsideCamp(npc, playerPos, 3.0f);
                if (flat > visionRange && !insideCamp)
                {
                    continue;
                }

                bool indoors = runtime.Atmosphere != null && runtime.Atmosphere.IsIndoors(playerPos);
                if (indoors && !insideCamp)
                {
                    continue;
                }

                bool sees = insideCamp || NpcPerception.CanSee(npc.pos, npc.yawDeg, playerPos, night, weather, false);
                if (!sees && !insideCamp)
                {
                    continue;
                }

                bool lineOfSight = NpcPerception.HasLineOfSight(GameWorld.Collision.Grid, eyes, NpcPerception.Chest(playerPos));
                if (immortal && !lineOfSight)
                {
                    continue;
                }

                if (!insideCamp && !lineOfSight)
                {
                    continue;
                }

                if (flat < bestDistance)
                {
                    bestDistance = flat;
                    best = net;
                }
            }

            return best;
        }

        /// <summary>
        /// Tests against the bounds of the first camp in the list owned by the NPC's faction. Edges
        /// are inclusive and widened by margin on every side. Returns false when the faction has no
        /// camp.
        /// </summary>
        private bool IsInsideCamp(FactionNpcRecord npc, Vec3 feet, float margin)
        {
            CampRecord record = FindCampRecord(npc.factionId);
            if (record == null)
            {
                return false;
            }

            IntRect b = record.bounds;
            return feet.X >= b.X - margin && feet.X <= b.MaxX + margin && feet.Z >= b.Z - margin && feet.Z <= b.MaxZ + margin;
        }

        /// <summary>
        /// Keeps a live duel target. Otherwise it picks the closest NPC under 32 flat units that
        /// FactionExpedition says to fight, whether or not that NPC is on an expedition. Picking a
        /// foe sets Combat, turns to face it and delays the first exchange by 0.8 s.
        /// </summary>
        private void UpdateDuelTarget(FactionNpcRecord npc)
        {
            if (npc == null || !npc.expedition || npc.state == (byte)FactionNpcState.Down)
            {
                return;
            }

            if (npc.duelTargetId > 0)
            {
                FactionNpcRecord existing = FindNpc(npc.duelTargetId);
                if (existing != null && existing.state != (byte)FactionNpcState.Down)
                {
                    return;
                }

                npc.duelTargetId = 0;
            }

            FactionNpcRecord best = null;
            float bestFlat = 32.0f;
            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord other = npcs[i];
                if (other == npc || other.state == (byte)FactionNpcState.Down || !FactionExpedition.ShouldFight(npc.factionId, other.factionId))
                {
                    continue;
                }

                float flat = NpcPerception.FlatDistance(npc.pos, other.pos);
                if (flat < bestFlat)
                {
                    bestFlat = flat;
                    best = other;
                }
            }

            if (best == null)
            {
                return;
            }

            npc.duelTargetId = best.npcId;
            npc.duelNextShotAt = (float)nowSeconds + 0.8f;
            npc.state = (byte)FactionNpcState.Combat;
            npc.yawDeg = ToYawByte(Mathf.Atan2(best.pos.X - npc.pos.X, best.pos.Z - npc.pos.Z) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// During oversight patrol hours, each free ranged expedition NPC fires visual shots at the
        /// nearest patrol under 25 units every 0.55 s. Every 20 s it also removes one patrol member
        /// near that point. patrolLossAt starts at 0, so the first loss applies on the first pass
        /// in range.
        /// </summary>
        private void ObserveExpeditionPatrols(List<Vec3> patrols)
        {
            if (patrols == null || patrols.Count == 0)
            {
                return;
            }

            if (!FactionExpedition.IsOversightPatrolHour(runtime.GameHour))
            {
                return;
            }

            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                if (!npc.expedition || npc.state == (byte)FactionNpcState.Down || !FactionNpcRules.IsRanged(npc.role) || npc.targetId > 0 || npc.duelTargetId > 0)
                {
                    continue;
                }

                Vec3 target = default(Vec3);
                // limit doubles as the best distance found; if it is still 25 afterwards, no
                // patrol was close enough.
                float limit = 25.0f;
                for (int patrolIndex = 0; patrolIndex < patrols.Count; patrolIndex++)
                {
                    float flat = NpcPerception.FlatDistance(npc.pos, patrols[patrolIndex]);
                    if (flat < limit)
                    {
                        limit = flat;
                        target = patrols[patrolIndex];
                    }
                }

                if (limit >= 25.0f)
                {
                    continue;
                }

                if (nowSeconds >= npc.patrolNextShotAt)
                {
                    npc.patrolNextShotAt = (float)nowSeconds + 0.55f;
                    npc.yawDeg = ToYawByte(Mathf.Atan2(target.X - npc.pos.X, target.Z - npc.pos.Z) * Mathf.Rad2Deg);
                    BroadcastNpcEvent(7, npc.npcId, 0, new Vec3(npc.pos.X, 1.35f, npc.pos.Z), string.Empty, new Vec3(target.X, 1.15f, target.Z));
                }

                if (nowSeconds >= npc.patrolLossAt)
                {
                    npc.patrolLossAt = (float)nowSeconds + 20.0f;
                    if (runtime.Atmosphere != null)
                    {
                        runtime.Atmosphere.ApplySkirmishPatrolLosses(target, 25.0f, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Runs every 0.5 s. NPCs with a duel target are resolved by TickDuel and skip player
        /// combat for that pass. The rest shoot or strike only in Combat, with a target, and once
        /// nextShotAt has passed.
        /// </summary>
        private void CombatPass()
        {
            bool night = IsNight();
            WeatherKind weather = runtime.Clock != null ? runtime.Clock.Weather : WeatherKind.Clear;
            float range = NpcHitscan.FireRange(night, weather);
            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                if (npc.state == (byte)FactionNpcState.Down)
                {
                    continue;
                }

                if (npc.duelTargetId > 0)
                {
                    TickDuel(npc);
                    continue;
                }

                if (npc.state != (byte)FactionNpcState.Combat || npc.targetId <= 0 || nowSeconds < npc.nextShotAt)
                {
                    continue;
                }

                PlayerNet net = runtime.FindOnline(npc.targetId);
                if (net == null)
                {
                    continue;
                }

                PlayerRecord record = runtime.Players.Get(net.PlayerId);
                if (record == null || record.Body == null || record.Body.Hp <= 0.0f)
                {
                    // A dead or bodiless target ends the engagement.
                    npc.state = (byte)FactionNpcState.Idle;
                    npc.targetId = 0;
                    continue;
                }

                FactionId faction = (FactionId)npc.factionId;
                bool local = HasLocalAggro(npc, net.PlayerId);
                // Uses the same hostility test as targeting, and the result is passed to TryFire
                // as friendlyFire.
                bool friendlyFire = FactionService.ShouldEngage(record, faction, local || IsAggressor(net.PlayerId, npc.factionId));
                Vec3 feet = PlayerNet.ToVec3(net.transform.position);
                // The per-shot seed mixes the time in milliseconds with the NPC id times
                // 2654435761, so NPCs acting in the same pass roll differently.
                ulong seed = (ulong)(long)(nowSeconds * 1000.0) ^ (ulong)npc.npcId * 2654435761UL;
                if (FactionNpcRules.IsMelee(npc.role))
                {
                    // Melee needs the player within 1.5 flat units. Until then it retries every
                    // 0.2 s while DesiredPoint closes the distance.
                    if (NpcPerception.FlatDistance(npc.pos, feet) > 1.5f)
                    {
                        npc.nextShotAt = (float)nowSeconds + 0.2f;
                        continue;
                    }

                    npc.yawDeg = ToYawByte(Mathf.Atan2(feet.X - npc.pos.X, feet.Z - npc.pos.Z) * Mathf.Rad2Deg);
                    float melee;
                    if (NpcHitscan.TryMelee(runtime.Combat.Damage, record, npc.npcId, npc.pos, feet, GameWorld.Collision.Grid, seed, out melee))
                    {
                        PushBody(net, record);
                        // A landed blow sends two events, kinds 8 and 1, both aimed 1.2 units
                        // above the player's feet.
                        BroadcastNpcEvent(8, npc.npcId, net.PlayerId, npc.pos, string.Empty, new Vec3(feet.X, feet.Y + 1.2f, feet.Z));
                        BroadcastNpcEvent(1, npc.npcId, net.PlayerId, npc.pos, string.Empty, new Vec3(feet.X, feet.Y + 1.2f, feet.Z));
                        if (record.Body.Hp <= 0.0f)
                        {
                            runtime.Chat.SendSystem(net, NpcName(npc) + " отправил вас в нокаут.");
                            npc.state = (byte)FactionNpcState.Idle;
                            npc.targetId = 0;
                        }
                    }

                    // The next swing is scheduled whether or not the blow landed.
                    npc.nextShotAt = (float)nowSeconds + NpcHitscan.ShotInterval(npc.role);
                }
                else
                {
                    float flat = NpcPerception.FlatDistance(npc.pos, feet);
                    // Inside the faction camp the NPC keeps the target out to 55 units; outside
                    // it, leaving fire range drops the target. Between fire range and 55 units it
                    // holds fire and retries every 0.35 s.
                    float engageRange = IsInsideCamp(npc, feet, 3.0f) ? 55.0f : range;
                    if (flat > engageRange)
                    {
                        npc.state = (byte)FactionNpcState.Idle;
                        npc.targetId = 0;
                        npc.nextShotAt = 0.0f;
                        continue;
                    }

                    if (flat > range)
                    {
                        npc.nextShotAt = (float)nowSeconds + SkirmishShotMinInterval;
                        continue;
                    }

                    Vec3 muzzle = NpcPerception.Eyes(npc.pos);
                    Vec3 chest = NpcPerception.Chest(feet);
                    // Blocked line of sight also retries in 0.35 s. Meanwhile a mortal ranged NPC
                    // walks toward the player, because DesiredPoint moves it whenever it lacks
                    // line of sight.
                    if (!NpcPerception.HasLineOfSight(GameWorld.Collision.Grid, muzzle, chest))
                    {
                        npc.nextShotAt = (float)nowSeconds + SkirmishShotMinInterval;
                        continue;
                    }

                    npc.yawDeg = ToYawByte(Mathf.Atan2(feet.X - npc.pos.X, feet.Z - npc.pos.Z) * Mathf.Rad2Deg);
                    float damage;
                    bool hit = NpcHitscan.TryFire(runtime.Combat.Damage, record, npc.npcId, npc.factionId, npc.role, npc.pos, feet, GameWorld.Collision.Grid, seed, friendlyFire, out damage, local, range);
                    if (hit)
                    {
                        PushBody(net, record);
                        BroadcastNpcEvent(1, npc.npcId, net.PlayerId, npc.pos, string.Empty, new Vec3(feet.X, feet.Y + 1.2f, feet.Z));
                        if (record.Body.Hp <= 0.0f)
                        {
                            runtime.Chat.SendSystem(net, NpcName(npc) + " отправил вас в нокаут.");
                            npc.state = (byte)FactionNpcState.Idle;
                            npc.targetId = 0;
                        }
                    }

                    npc.nextShotAt = (float)nowSeconds + NpcHitscan.ShotInterval(npc.role);
                    // Kind 0 is broadcast for every shot taken, after any hit event.
                    BroadcastNpcEvent(0, npc.npcId, net.PlayerId, npc.pos, string.Empty, new Vec3(feet.X, feet.Y + 1.2f, feet.Z));
                }
            }
        }

        /// <summary>
        /// Resolves one exchange between NPCs. Melee needs 1.5 units and deals a flat 16, so a 100
        /// HP foe falls on the seventh hit. Ranged needs 26 units and gets its damage from
        /// FactionSkirmish.ExchangeDamage. Immortal foes still get the shot event but lose no HP. A
        /// kill here passes no killer, so no reputation changes.
        /// </summary>
        private void TickDuel(FactionNpcRecord npc)
        {
            FactionNpcRecord foe = FindNpc(npc.duelTargetId);
            if (foe == null || foe.state == (byte)FactionNpcState.Down)
            {
                npc.duelTargetId = 0;
                // If the foe is gone, an NPC that still has a player target keeps its state;
                // otherwise it returns to Idle.
                npc.state = npc.targetId > 0 ? npc.state : (byte)FactionNpcState.Idle;
                return;
            }

            float flat = NpcPerception.FlatDistance(npc.pos, foe.pos);
            bool melee = FactionNpcRules.IsMelee(npc.role);
            if (melee && flat > 1.5f)
            {
                return;
            }

            if (!melee && flat > 26.0f)
            {
                return;
            }

            if (nowSeconds < npc.duelNextShotAt)
            {
                return;
            }

            npc.duelNextShotAt = (float)nowSeconds + NpcHitscan.ShotInterval(npc.role);
            npc.yawDeg = ToYawByte(Mathf.Atan2(foe.pos.X - npc.pos.X, foe.pos.Z - npc.pos.Z) * Mathf.Rad2Deg);
            if (melee)
            {
                BroadcastNpcEvent(8, npc.npcId, foe.npcId, npc.pos, string.Empty, new Vec3(foe.pos.X, 1.2f, foe.pos.Z));
            }
            else
            {
                BroadcastNpcEvent(7, npc.npcId, foe.npcId, new Vec3(npc.pos.X, 1.35f, npc.pos.Z), string.Empty, new Vec3(foe.pos.X, 1.2f, foe.pos.Z));
            }

            if (FactionNpcRules.IsImmortal(foe.role))
            {
                return;
            }

            ulong seed = Pcg32.Mix64((ulong)(long)(nowSeconds * 1000.0) ^ (uint)npc.npcId ^ (uint)foe.npcId);
            int damage = melee ? 16 : FactionSkirmish.ExchangeDamage(npc.role, flat, seed);
            if (damage <= 0)
            {
                return;
            }

            foe.hp = (short)Mathf.Max(0, foe.hp - damage);
            BroadcastNpcEvent(1, foe.npcId, 0, foe.pos, string.Empty, new Vec3(foe.pos.X, 1.2f, foe.pos.Z));
            if (foe.hp <= 0)
            {
                KillNpc(foe, null);
            }
        }

        /// <summary>
        /// Downed NPCs never move; every other NPC steps toward the point DesiredPoint chooses this
        /// frame.
        /// </summary>
        private void MoveNpcs(float delta)
        {
            if (delta <= 0.0f)
            {
                return;
            }

            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                if (npc.state == (byte)FactionNpcState.Down)
                {
                    continue;
                }

                Vec3 desired = DesiredPoint(npc);
                Step(npc, desired, delta);
            }
        }

        /// <summary>
        /// Chooses where an NPC walks this frame, in priority order. NPCs of an active skirmish's
        /// defending faction hold position unless in combat. A duelling melee NPC closes on its foe
        /// while a ranged one holds. In combat with an online player, immortal roles return to
        /// post, melee chases, and ranged hold only while they see the player within fire range.
        /// Alert holds. Expedition NPCs follow their route, and everyone else circles near their
        /// post.
        /// </summary>
        private Vec3 DesiredPoint(FactionNpcRecord npc)
        {
            if (activeSkirmish != null && npc.factionId == activeSkirmish.Record.factionId && npc.state != (byte)FactionNpcState.Combat)
            {
                return npc.pos;
            }

            if (npc.duelTargetId > 0)
            {
                FactionNpcRecord foe = FindNpc(npc.duelTargetId);
                if (foe != null && foe.state != (byte)FactionNpcState.Down)
                {
                    if (FactionNpcRules.IsMelee(npc.role))
                    {
                        return new Vec3(foe.pos.X, 0.0f, foe.pos.Z);
                    }

                    return npc.pos;
                }

                npc.duelTargetId = 0;
            }

            if (npc.state == (byte)FactionNpcState.Combat && npc.targetId > 0)
            {
                PlayerNet net = runtime.FindOnline(npc.targetId);
                if (net != null)
                {
                    Vec3 feet = PlayerNet.ToVec3(net.transform.position);
                    if (FactionNpcRules.IsImmortal(npc.role))
                    {
                        return npc.post;
                    }

                    if (FactionNpcRules.IsMelee(npc.role))
                    {
                        return new Vec3(feet.X, 0.0f, feet.Z);
                    }

                    float flat = NpcPerception.FlatDistance(npc.pos, feet);
                    bool los = NpcPerception.HasLineOfSight(GameWorld.Collision.Grid, NpcPerception.Eyes(npc.pos), NpcPerception.Chest(feet));
                    float range = NpcHitscan.FireRange(IsNight(), runtime.Clock != null ? runtime.Clock.Weather : WeatherKind.Clear);
                    if (los && flat <= range)
                    {
                        return npc.pos;
                    }

                    return new Vec3(feet.X, 0.0f, feet.Z);
                }

                return npc.pos;
            }

            if (npc.state == (byte)FactionNpcState.Alert)
            {
                return npc.pos;
            }

            if (npc.expedition)
            {
                // A triangle wave over the route: the phase rises 0.014 per second from
                // routePhase, and values over 1 fold back, so a full A-B-A cycle takes about 143
                // s. With routePhase 0.37 at nowSeconds 100, the raw phase is 1.77 and the NPC
                // sits 0.23 of the way from A.
                float phase = (float)((nowSeconds * 0.014 + npc.routePhase) % 2.0);
                if (phase > 1.0f)
                {
                    phase = 2.0f - phase;
                }

                return Vec3.Lerp(npc.routeA, npc.routeB, phase);
            }

            // Idle wander is a small loop, up to 1.7 units in X and 1.4 in Z around the post,
            // offset by the id so that neighbours move out of step.
            float angle = (float)(nowSeconds * 0.22 + npc.npcId * 0.73);
            return new Vec3(npc.post.X + Mathf.Sin(angle) * 1.7f, 0.0f, npc.post.Z + Mathf.Cos(angle * 0.87f) * 1.4f);
        }

        /// <summary>
        /// Moves at most speed × delta toward the target: 2.0 units per second normally and 3.1 for
        /// melee in combat. It stops once within 0.15. A blocked step tries detours rotated 32, 54,
        /// 76, 98 and 120 degrees to the preferred side, then the same angles to the other side. If
        /// all are blocked, the NPC stays put this frame.
        /// </summary>
        private void Step(FactionNpcRecord npc, Vec3 target, float delta)
        {
            Vec3 delta2 = target - npc.pos;
            float distance = delta2.Length;
            if (distance < 0.15f)
            {
                return;
            }

            Vec3 dir = delta2 / distance;
            float speed = FactionNpcRules.IsMelee(npc.role) && npc.state == (byte)FactionNpcState.Combat ? 2.0f + 1.1f : NpcSpeed;
            float step = Mathf.Min(distance, speed * delta);
            Vec3 next = npc.pos + dir * step;
            Vector3 world = new Vector3(next.X, 0.1f, next.Z);
            if (GameWorld.Collision.IsBlocked(new Vec3(world.x, world.y, world.z), 0.35f, 1.7f))
            {
                // The preferred side is fixed by the id (even ids +1, odd -1) and held for 1.6 s,
                // so repeated blocks keep turning the same way instead of flipping.
                if (npc.avoidSign == 0 || nowSeconds >= npc.avoidUntil)
                {
                    npc.avoidSign = (sbyte)(npc.npcId % 2 == 0 ? 1 : -1);
                    npc.avoidUntil = (float)nowSeconds + 1.6f;
                }

                bool moved = false;
                int firstSign = npc.avoidSign;
                for (int pass = 0; pass < 2 && !moved; pass++)
                {
                    float sign = pass == 0 ? firstSign : -firstSign;
                    for (int attempt = 0; attempt < 5; attempt++)
                    {
                        float angle = sign * (32.0f + attempt * 22.0f);
                        Vec3 detour = npc.pos + Rotate(dir, angle) * step;
                        if (GameWorld.Collision.IsBlocked(new Vec3(detour.X, world.y, detour.Z), 0.35f, 1.7f))
                        {
                            continue;
                        }

                        next = detour;
                        dir = Rotate(dir, angle);
                        moved = true;
                        break;
                    }
                }

                if (!moved)
                {
                    return;
                }
            }
            else
            {
                npc.avoidSign = 0;
            }

            // NPCs are always kept at Y = 0, and facing follows the actual move direction,
            // including a detour.
            npc.pos = new Vec3(next.X, 0.0f, next.Z);
            if (Math.Abs(dir.X) > 0.001f || Math.Abs(dir.Z) > 0.001f)
            {
                npc.yawDeg = ToYawByte(Mathf.Atan2(dir.X, dir.Z) * Mathf.Rad2Deg);
            }
        }

        /// <summary>
        /// Wraps degrees into [0, 360) and scales to 256 steps with wraparound. For example, 90
        /// gives 64; -90 becomes 270 and gives 192; 359.9 rounds to 256, which masks to 0.
        /// </summary>
        public static byte ToYawByte(float degrees)
        {
            float normalized = degrees % 360.0f;
            if (normalized < 0.0f)
            {
                normalized += 360.0f;
            }

            return (byte)(Mathf.RoundToInt(normalized / 360.0f * 256.0f) & 255);
        }

        /// <summary>
        /// Rotates a direction in the XZ plane by the given degrees and drops Y.
        /// </summary>
        private static Vec3 Rotate(Vec3 direction, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            return new Vec3(direction.X * cos - direction.Z * sin, 0f, direction.X * sin + direction.Z * cos);
        }

        /// <summary>
        /// Appends every living NPC as a hit target for an attack by the given player, flagging
        /// friendliness toward the attacker and immortality. Downed and 0-HP NPCs are left out. A
        /// null attacker marks every target unfriendly.
        /// </summary>
        public void BuildCombatNpcTargets(List<CombatNpcTarget> output, PlayerRecord attacker)
        {
            if (output == null)
            {
                return;
            }

            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                if (npc.hp <= 0 || npc.state == (byte)FactionNpcState.Down)
                {
                    continue;
                }

                output.Add(new CombatNpcTarget
                {
                    NpcId = npc.npcId,
                    FactionId = npc.factionId,
                    Feet = npc.pos,
                    Hp = npc.hp,
                    Friendly = attacker != null && FactionService.IsFriendly(attacker, (FactionId)npc.factionId),
                    Immortal = FactionNpcRules.IsImmortal(npc.role),
                });
            }
        }

        /// <summary>
        /// Applies a resolved player attack. Any such result, even one that deals no damage, makes
        /// the NPC target the attacker. It also sets the NPC's grudge for 90 s, ends any duel and
        /// marks the player aggressive toward the whole faction for 60 s. An idle NPC goes to Alert
        /// with a 0.8 s delay; an alerted one has its delay set to 0.6 s.
        /// </summary>
        public void ApplyNpcCombatDamage(AttackResult result, PlayerRecord attacker)
        {
            if (result == null || !result.IsNpcTarget || attacker == null)
            {
                return;
            }

            FactionNpcRecord npc = FindNpc(result.NpcId);
            if (npc == null)
            {
                return;
            }

            npc.aggroPlayerId = attacker.Id;
            npc.aggroUntil = (float)nowSeconds + LocalAggroSeconds;
            npc.targetId = attacker.Id;
            npc.duelTargetId = 0;
            NotifyPlayerAggression(attacker.Id, npc.factionId);
            if (npc.state == (byte)FactionNpcState.Idle)
            {
                npc.state = (byte)FactionNpcState.Alert;
                npc.nextShotAt = (float)nowSeconds + 0.8f;
                BroadcastSay(npc, "Ты что творишь?!");
            }
            else if (npc.state == (byte)FactionNpcState.Alert)
            {
                npc.nextShotAt = (float)nowSeconds + 0.6f;
            }

            // Immortal NPCs only get the hit event here; their HP is untouched.
            if (result.BlockedByImmortal || FactionNpcRules.IsImmortal(npc.role))
            {
                BroadcastNpcEvent(1, npc.npcId, attacker.Id, npc.pos, string.Empty, new Vec3(npc.pos.X, 1.2f, npc.pos.Z));
                return;
            }

            if (result.BlockedByFriendlyFire || result.DamageDealt <= 0.0f)
            {
                UnityEngine.Debug.Log(string.Format("[NpcDmg] skip npc={0} dmg={1:0.#} ff={2}", result.NpcId, result.DamageDealt, result.BlockedByFriendlyFire));
                return;
            }

            // Damage is rounded to whole HP, so 12.6 takes 100 down to 87. The NPC dies when HP
            // reaches 0 or when the combat result already reports a kill.
            npc.hp = (short)Mathf.Max(0, npc.hp - Mathf.RoundToInt(result.DamageDealt));
            UnityEngine.Debug.Log(string.Format("[NpcDmg] npc={0} role={1} dmg={2:0.#} hp={3} state={4}", npc.npcId, npc.role, result.DamageDealt, npc.hp, npc.state));
            BroadcastNpcEvent(1, npc.npcId, attacker.Id, npc.pos, string.Empty, new Vec3(npc.pos.X, 1.2f, npc.pos.Z));
            if (npc.hp <= 0 || result.KilledNpc)
            {
                KillNpc(npc, attacker);
            }
        }

        /// <summary>
        /// Immortal roles are never downed. A kill schedules a respawn 50 simulated seconds out,
        /// then drops loot. With a killer, it also applies reputation through FactionService, saves
        /// the player, pushes their new standing and informs the AI system.
        /// </summary>
        private void KillNpc(FactionNpcRecord npc, PlayerRecord killer)
        {
            if (npc == null || FactionNpcRules.IsImmortal(npc.role))
            {
                return;
            }

            npc.state = (byte)FactionNpcState.Down;
            npc.hp = 0;
            npc.respawnAt = (float)nowSeconds + RespawnRealSeconds;
            npc.targetId = 0;
            BroadcastNpcEvent(NpcEventKind.Death, npc.npcId, killer != null ? killer.Id : 0, npc.pos, string.Empty);
            if (killer != null)
            {
                FactionService.OnNpcKilled(killer, (FactionId)npc.factionId, 3);
                runtime.Backend.UpsertPlayer(killer);
                SendRepState(runtime.FindOnline(killer.Id));
                if (runtime.Ai != null)
                {
                    runtime.Ai.OnNpcKilled(killer.Id, npc.factionId);
                }
            }

            DropLoot(npc);
        }

        /// <summary>
        /// Drops one or two loot rolls, the count taken from the low bit of a hash of the NPC id
        /// and the time in tenths of a second. Each roll uses seed + i. The pieces land 0.35 units
        /// to either side of the body and 0.25 units along Z; a failed roll drops nothing for that
        /// piece.
        /// </summary>
        private void DropLoot(FactionNpcRecord npc)
        {
            if (runtime.Items == null)
            {
                return;
            }

            ulong seed = Pcg32.Mix64((ulong)npc.npcId ^ (ulong)(long)(nowSeconds * 10.0));
            int pieces = 1 + (int)(Pcg32.Mix64(seed) & 1UL);
            for (int i = 0; i < pieces; i++)
            {
                string itemId;
                int quantity;
                if (!Core.Inventory.LootTable.RollLoot(seed + (ulong)i, (ushort)1, 0, false, out itemId, out quantity))
                {
                    continue;
                }

                Vec3 point = new Vec3(npc.pos.X + (i == 0 ? 0.35f : -0.35f), 0.03f, npc.pos.Z + 0.25f);
                runtime.Items.SpawnLootAt(itemId, quantity, point, npc.yawDeg);
            }
        }

        /// <summary>
        /// Puts the NPC back at full HP at its post with all combat and aggro state cleared, and a
        /// 1 s delay before it can shoot.
        /// </summary>
        private void Respawn(FactionNpcRecord npc)
        {
            npc.hp = 100;
            npc.pos = npc.post;
            npc.state = (byte)FactionNpcState.Idle;
            npc.targetId = 0;
            npc.respawnAt = 0.0f;
            npc.nextShotAt = (float)nowSeconds + 1.0f;
            npc.aggroPlayerId = 0;
            npc.aggroUntil = 0.0f;
            npc.duelTargetId = 0;
            npc.patrolFightUntil = 0.0f;
            npc.patrolLossAt = 0.0f;
            BroadcastNpcEvent(NpcEventKind.Respawn, npc.npcId, 0, npc.pos, string.Empty);
        }

        /// <summary>
        /// Linear search by id; returns null when no NPC has it.
        /// </summary>
        public FactionNpcRecord FindNpc(int npcId)
        {
            for (int i = 0; i < npcs.Count; i++)
            {
                if (npcs[i].npcId == npcId)
                {
                    return npcs[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the nearest living NPC of the given faction and role within range, inclusive. On
        /// equal distance the later NPC in the list wins because the test is &lt;=. Returns null if
        /// none.
        /// </summary>
        private FactionNpcRecord FindNearestNpc(byte factionId, byte role, Vec3 from, float range)
        {
            FactionNpcRecord best = null;
            float bestFlat = range;
            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                if (npc.factionId != factionId || npc.role != role || npc.state == (byte)FactionNpcState.Down)
                {
                    continue;
                }

                float flat = NpcPerception.FlatDistance(from, npc.pos);
                if (flat <= bestFlat)
                {
                    bestFlat = flat;
                    best = npc;
                }
            }

            return best;
        }

        /// <summary>
        /// The gates run in order: the sender and record must exist, the player must be able to
        /// act, the limiter must allow the request, the NPC id must exist, and the player must
        /// stand within 6 flat units. Unknown NPC ids and unrecognized actions get no reply.
        /// </summary>
        private void OnNpcInteract(NetworkConnectionToClient conn, NpcInteractMessage message)
        {
            PlayerNet net = PlayerNet.FromConnection(conn);
            if (net == null)
            {
                return;
            }

            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                return;
            }

            if (!DeathRules.CanAct(record))
            {
                Reply(net, "Вы мертвы. Нажмите «Возродиться».");
                return;
            }

            // The limiter key is per player, so all interaction actions share one budget.
            if (!interactLimiter.TryAcquire("npc:" + record.Id, Time.unscaledTimeAsDouble))
            {
                Reply(net, "Не так быстро.");
                return;
            }

            FactionNpcRecord npc = FindNpc(message.NpcId);
            if (npc == null)
            {
                return;
            }

            if (NpcPerception.FlatDistance(PlayerNet.ToVec3(net.transform.position), npc.pos) > 6.0f)
            {
                Reply(net, "Подойдите ближе.");
                return;
            }

            switch (message.Action)
            {
                case NpcInteractAction.Talk:
                    SendRepState(net);
                    Reply(net, NpcName(npc) + " [" + FactionService.DisplayName((FactionId)npc.factionId) + "]: «" + FactionService.StandingName(FactionService.RepOf(record, (FactionId)npc.factionId)) + "».");
                    if (runtime.Ai != null)
                    {
                        runtime.Ai.OnNpcTalk(net, npc);
                        runtime.Ai.SendQuestState(net);
                    }
                    break;
                case NpcInteractAction.Donate:
                    Donate(net, record, npc);
                    break;
                case NpcInteractAction.Heal:
                    Heal(net, record, npc);
                    break;
                case NpcInteractAction.BuyCompass:
                    BuyCompass(net, record, npc);
                    break;
            }
        }

        /// <summary>
        /// Only leaders accept donations. Items are removed from the inventory before reputation is
        /// awarded, and the reward covers only the items actually removed.
        /// </summary>
        private void Donate(PlayerNet net, PlayerRecord record, FactionNpcRecord npc)
        {
            if (npc.role != FactionNpcRole.Leader)
            {
                Reply(net, "Припасы принимает только лидер.");
                return;
            }

            // The day index counts whole game days as floor(hours / 24), so hour 50 is day 2. The
            // cap blocks only when the player's recorded donation day is today; on a new day the
            // request passes straight through.
            int today = (int)Math.Floor((runtime.Clock != null ? runtime.Clock.TotalGameHours : nowSeconds / 300.0) / 24.0);
            if (record.DonateRepDay == today && record.DonateRepToday >= FactionService.DonateDailyCap)
            {
                Reply(net, string.Format("Дневной лимит репутации за припасы исчерпан ({0}/{1}). Приходите на следующий день.", record.DonateRepToday, FactionService.DonateDailyCap));
                return;
            }

            const string DonateOrder = "canned,crackers,dirty_water,clean_water,bandage,medkit,scrap,cloth,parts,chem";
            // Items are taken one at a time in this fixed priority, each id drained before the
            // next, until DonationStackSize items are taken. A failed removal moves on to the next
            // id.
            string[] ids = DonateOrder.Split(',');
            int donated = 0;
            for (int id = 0; id < ids.Length && donated < FactionService.DonationStackSize; id++)
            {
                string removed;
                while (donated < FactionService.DonationStackSize && record.Inventory != null && record.Inventory.CountOf(ids[id]) > 0)
                {
                    if (runtime.Items.Inventories.TryRemoveItem(record, ids[id], 1, out removed))
                    {
                        donated += 1;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if (donated == 0)
            {
                Reply(net, "Нечего сдать. Лидер принимает еду, воду, медикаменты и материалы.");
                return;
            }

            // The player is then saved and sent their inventory, reputation and a summary that
            // includes today's total against the cap.
            int gained = FactionService.AwardDonation(record, (FactionId)npc.factionId, donated, today);
            runtime.Backend.UpsertPlayer(record);
            runtime.Items.SendInventory(net);
            SendRepState(net);
            Reply(net, string.Format("Сдано {0} ед. ", donated) + string.Format("Репутация +{0} ", gained) + "(" + FactionService.DisplayName((FactionId)npc.factionId) + " " + string.Format("{0:+0;-0;0}, сегодня {1}/{2}).", FactionService.RepOf(record, (FactionId)npc.factionId), record.DonateRepToday, FactionService.DonateDailyCap));
        }

        /// <summary>
        /// Heals the caller for 25 HP, capped at 100, and cures all traumas; for example, 90 HP
        /// becomes 100. Players whom FactionService.CanUseMedic allows pay nothing; everyone else
        /// pays 5 currency and is refused when short. A player already at 100 HP with no traumas is
        /// turned away without charge.
        /// </summary>
        private void Heal(PlayerNet net, PlayerRecord record, FactionNpcRecord npc)
        {
            if (npc.role != FactionNpcRole.Medic)
            {
                // Asking a non-medic redirects to the nearest living medic of the same faction
                // within 50 units, which covers the docks medic's tent, about 46 units from the
                // leader the panel talks to. Only an Order medic heals.
                npc = FindNearestNpc(npc.factionId, FactionNpcRole.Medic, npc.pos, 50.0f);
            }

            if (npc == null || npc.role != FactionNpcRole.Medic || npc.factionId != (byte)FactionId.Order)
            {
                Reply(net, "Лечит только медик Ордена.");
                return;
            }

            PlayerRecord target = record;
            // A missing body is created first, so the checks below never see null.
            if (target.Body == null)
            {
                target.Body = new BodyState();
            }

            bool hadTrauma = target.Body.TraumaMask != 0;
            if (target.Body.Hp >= 100.0f && !hadTrauma)
            {
                Reply(net, "Вы здоровы.");
                return;
            }

            bool friendly = FactionService.CanUseMedic(record, FactionId.Order);
            if (!friendly)
            {
                if (record.Currency < 5)
                {
                    Reply(net, "Медик лечит бесплатно только «своих». Для остальных — 5 талонов.");
                    return;
                }

                record.Currency -= 5;
            }

            target.Body.Hp = Mathf.Min(100.0f, target.Body.Hp + 25.0f);
            TraumaSystem.CureAll(target.Body);
            runtime.Backend.UpsertPlayer(record);
            PushBody(net, record);
            Reply(net, friendly ? "Медик перевязал вас бесплатно и снял травмы." : "Медик перевязал вас за 5 талонов и снял травмы.");
        }

        /// <summary>
        /// Leaders only. Currency is deducted only after the compass is actually added to the
        /// inventory, so a failed add costs nothing.
        /// </summary>
        private void BuyCompass(PlayerNet net, PlayerRecord record, FactionNpcRecord npc)
        {
            if (npc.role != FactionNpcRole.Leader)
            {
                Reply(net, "Компас продаёт только лидер лагеря.");
                return;
            }

            FactionId faction = (FactionId)npc.factionId;
            string reason;
            if (!FactionService.CanBuyCompass(record, faction, out reason))
            {
                Reply(net, reason);
                return;
            }

            int price = FactionService.CompassPriceTickets;
            if (record.Currency < price)
            {
                Reply(net, string.Format("Нужно {0} талонов (у вас {1}).", price, record.Currency));
                return;
            }

            int added;
            if (runtime.Items == null || !runtime.Items.Inventories.TryAdd(record, ItemCatalog.Compass, 1, out added, out reason) || added <= 0)
            {
                Reply(net, string.IsNullOrEmpty(reason) ? "В инвентаре нет места." : reason);
                return;
            }

            record.Currency -= price;
            runtime.Backend.UpsertPlayer(record);
            runtime.Items.SendInventory(net);
            SendRepState(net);
            Reply(net, string.Format("Компас куплен за {0} талонов. Теперь HUD показывает стороны света и координаты.", price));
        }

        /// <summary>
        /// Throttled to one attempt per 10 unscaled seconds per player. The timestamp is recorded
        /// before validation, so rejected requests also start the wait, and a missing entry reads
        /// as 0. Only None, Order and Bandits are accepted. The longer switching cooldown is
        /// checked by FactionService against wall-clock Unix seconds.
        /// </summary>
        private void OnJoinFaction(NetworkConnectionToClient conn, JoinFactionMessage message)
        {
            PlayerNet net = PlayerNet.FromConnection(conn);
            if (net == null)
            {
                return;
            }

            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                return;
            }

            if (!DeathRules.CanAct(record))
            {
                Reply(net, "Вы мертвы. Нажмите «Возродиться».");
                return;
            }

            double last;
            lastJoin.TryGetValue(record.Id, out last);
            if (Time.unscaledTimeAsDouble - last < 10.0)
            {
                Reply(net, "Смена стороны доступна раз в 10 секунд.");
                return;
            }

            lastJoin[record.Id] = Time.unscaledTimeAsDouble;
            FactionId faction = (FactionId)message.FactionId;
            if (faction != FactionId.None && faction != FactionId.Order && faction != FactionId.Bandits)
            {
                Reply(net, "Корпус Надзора не принимает в свои ряды.");
                return;
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long remaining;
            if (!FactionService.CanSwitch(record, faction, now, out remaining))
            {
                Reply(net, "Смена стороны заблокирована ещё на " + FactionService.FormatCooldown(remaining) + " (24 часа после вступления/выхода).");
                return;
            }

            FactionId current = FactionService.CurrentFaction(record);
            // A request to join the current faction is answered with a reply and fresh standing,
            // with nothing changed.
            if (faction == current && faction != FactionId.None)
            {
                Reply(net, "Вы уже во фракции " + FactionService.DisplayName(current) + ".");
                SendRepState(net);
                return;
            }

            if (faction == FactionId.None)
            {
                FactionService.Leave(record, "выход", now);
                Reply(net, "Вы вышли из фракции. Вернуться или сменить сторону можно через 24 часа.");
            }
            else
            {
                FactionService.Join(record, faction, "вступление", now);
                Reply(net, "Вы вступили: " + FactionService.DisplayName(faction) + ". Смена стороны — не раньше чем через 24 часа.");
            }

            runtime.Backend.UpsertPlayer(record);
            SendRepState(net);
        }

        /// <summary>
        /// Starts a skirmish at the first camp, in list order, that any patrol position is near.
        /// This happens only when no skirmish runs, the cooldown has passed and FactionSkirmish
        /// allows a start.
        /// </summary>
        private void ObservePatrols(List<Vec3> patrols)
        {
            if (activeSkirmish != null || patrols == null || patrols.Count == 0)
            {
                return;
            }

            if (nowSeconds < skirmishCooldownUntil)
            {
                return;
            }

            byte activeFaction = (byte)(activeSkirmish != null ? 1 : 0);
            if (!FactionSkirmish.CanStart(activeFaction, true))
            {
                return;
            }

            for (int i = 0; i < camps.Count; i++)
            {
                CampRuntime camp = camps[i];
                for (int p = 0; p < patrols.Count; p++)
                {
                    if (FactionSkirmish.IsNear(patrols[p], camp.Record.center))
                    {
                        StartSkirmish(camp);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Seeds the skirmish from the world seed, camp id and game hour, and takes its duration
        /// from that seed. The camp goes to alert level 1 for five game minutes; this is saved,
        /// broadcast and announced to all players with a start event and a system message. The
        /// first visual shot follows 0.5 s later.
        /// </summary>
        private void StartSkirmish(CampRuntime camp)
        {
            float hour = runtime.GameHour;
            skirmishSeed = FactionSkirmish.Seed(GameWorld.Seed, camp.Record.campId, hour);
            float duration = FactionSkirmish.DurationSeconds(skirmishSeed);
            activeSkirmish = camp;
            skirmishEndsAt = nowSeconds + duration;
            skirmishHelpers.Clear();
            skirmishShotCounter = 0;
            nextSkirmishShotAt = nowSeconds + 0.5;
            camp.AlertLevel = 1;
            camp.AlertUntilTotalHours = (runtime.Clock != null ? runtime.Clock.TotalGameHours : nowSeconds / 300.0) + CampAlertGameMinutes / 60.0;
            SaveCamp(camp);
            BroadcastCampState(camp);
            string faction = FactionService.DisplayName((FactionId)camp.Record.factionId);
            BroadcastNpcEvent(NpcEventKind.SkirmishStart, 0, 0, camp.Record.center, "Лагерь " + faction, default(Vec3));
            runtime.BroadcastSystem(string.Format("Стычка у лагеря {0} (#{1}): патруль Корпуса Надзора атакует.", faction, camp.Record.campId));
        }

        /// <summary>
        /// Runs every frame while a skirmish is active. Any player friendly to the defenders who
        /// comes within 30 units of the camp centre is kept as a helper for the rest of the
        /// skirmish. At the end the cooldown starts and patrols within 60 units lose a seed-derived
        /// number of members. The alert is also renewed for five game minutes, and each helper
        /// gains reputation and is saved, online or not.
        /// </summary>
        private void TickSkirmish()
        {
            if (activeSkirmish == null)
            {
                return;
            }

            FactionId defenders = (FactionId)activeSkirmish.Record.factionId;
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                if (net == null)
                {
                    continue;
                }

                PlayerRecord record = runtime.Players.Get(net.PlayerId);
                if (record == null || !FactionService.IsFriendly(record, defenders))
                {
                    continue;
                }

                if (NpcPerception.FlatDistance(PlayerNet.ToVec3(net.transform.position), activeSkirmish.Record.center) <= 30.0f)
                {
                    skirmishHelpers.Add(net.PlayerId);
                }
            }

            if (nowSeconds >= skirmishEndsAt)
            {
                CampRuntime camp = activeSkirmish;
                activeSkirmish = null;
                skirmishCooldownUntil = nowSeconds + SkirmishCooldownSeconds;
                int losses = FactionSkirmish.PatrolLosses(skirmishSeed);
                if (runtime.Atmosphere != null)
                {
                    runtime.Atmosphere.ApplySkirmishPatrolLosses(camp.Record.center, 60.0f, losses);
                }

                camp.AlertLevel = 1;
                camp.AlertUntilTotalHours = (runtime.Clock != null ? runtime.Clock.TotalGameHours : nowSeconds / 300.0) + CampAlertGameMinutes / 60.0;
                SaveCamp(camp);
                BroadcastCampState(camp);
                foreach (int helperId in skirmishHelpers)
                {
                    PlayerRecord helper = runtime.Players.Get(helperId);
                    if (helper == null)
                    {
                        continue;
                    }

                    FactionService.AddRep(helper, (FactionId)camp.Record.factionId, FactionService.SkirmishHelperRep(), "помощь в стычке");
                    runtime.Backend.UpsertPlayer(helper);
                    SendRepState(runtime.FindOnline(helperId));
                }

                skirmishHelpers.Clear();
                string faction = FactionService.DisplayName((FactionId)camp.Record.factionId);
                BroadcastNpcEvent(NpcEventKind.SkirmishEnd, 0, 0, camp.Record.center, string.Format("Патруль Надзора потерял {0}", losses), default(Vec3));
                runtime.BroadcastSystem(string.Format("Стычка у лагеря {0} окончена. Патруль Надзора потерял {1} бойца(ов) до следующего дня.", faction, losses));
                return;
            }

            if (nowSeconds >= nextSkirmishShotAt)
            {
                EmitSkirmishShot();
            }
        }

        /// <summary>
        /// Schedules the next shot 0.35 to 0.70 s out from seed % 36. It aims at the patrol nearest
        /// the camp centre, or at the centre itself when no patrols are found. When patrols exist
        /// and the seed's low two bits are clear (one seed in four), a patrol shoots at a point 2.1
        /// units off in X and 1.7 in Z from the centre, the side picked by bits 3 and 4. Otherwise
        /// a defending ranged NPC shoots. A shot blocked by terrain is dropped without an event.
        /// </summary>
        private void EmitSkirmishShot()
        {
            if (activeSkirmish == null)
            {
                return;
            }

            CampRuntime camp = activeSkirmish;
            skirmishShotCounter += 1;
            ulong seed = Pcg32.Mix64(skirmishSeed + (uint)skirmishShotCounter * 0x9E3779B97F4A7C15UL);
            nextSkirmishShotAt = nowSeconds + SkirmishShotMinInterval + (seed % 36UL) * 0.01;
            skirmishPatrols.Clear();
            if (runtime.Atmosphere != null)
            {
                runtime.Atmosphere.CollectPatrolPositions(skirmishPatrols);
            }

            Vec3 target = camp.Record.center;
            float best = float.MaxValue;
            for (int i = 0; i < skirmishPatrols.Count; i++)
            {
                float flat = NpcPerception.FlatDistance(skirmishPatrols[i], camp.Record.center);
                if (flat < best)
                {
                    best = flat;
                    target = skirmishPatrols[i];
                }
            }

            if (skirmishPatrols.Count > 0 && (seed & 3UL) == 0)
            {
                Vec3 from = new Vec3(target.X, 1.35f, target.Z);
                Vec3 aimed = new Vec3(
                    camp.Record.center.X + ((seed & 8UL) == 0 ? 2.1f : -2.1f),
                    1.2f,
                    camp.Record.center.Z + ((seed & 16UL) == 0 ? 1.7f : -1.7f));
                float sampleDistance;
                float sampleHit;
                if (Ballistics.IsObstacleCloser(GameWorld.Collision.Grid, from, aimed, out sampleDistance, out sampleHit))
                {
                    return;
                }

                BroadcastNpcEvent(NpcEventKind.SkirmishShot, 0, 0, from, string.Empty, aimed);
                // One seed in sixteen also shows a hit on a defender picked from the seed shifted
                // right by five bits. Every such seed also has its low two bits clear, so within
                // this branch it is one patrol shot in four.
                if ((seed & 15UL) == 0)
                {
                    FactionNpcRecord defender = FindSkirmishDefender(camp, seed >> 5);
                    if (defender != null)
                    {
                        BroadcastNpcEvent(NpcEventKind.Hit, defender.npcId, 0, defender.pos, string.Empty, new Vec3(defender.pos.X, 1.2f, defender.pos.Z));
                    }
                }
            }
            else
            {
                FactionNpcRecord shooter = FindSkirmishShooter(camp, seed);
                if (shooter == null)
                {
                    return;
                }

                Vec3 from = new Vec3(shooter.pos.X, 1.35f, shooter.pos.Z);
                Vec3 to = new Vec3(target.X, 1.15f, target.Z);
                shooter.yawDeg = ToYawByte(Mathf.Atan2(to.X - shooter.pos.X, to.Z - shooter.pos.Z) * Mathf.Rad2Deg);
                float sampleDistance;
                float sampleHit;
                if (Ballistics.IsObstacleCloser(GameWorld.Collision.Grid, from, to, out sampleDistance, out sampleHit))
                {
                    return;
                }

                BroadcastNpcEvent(NpcEventKind.SkirmishShot, shooter.npcId, 0, from, string.Empty, to);
                // Any seed with its low four bits clear also has its low two bits clear, so this
                // hit event appears only when no patrol positions were collected.
                if ((seed & 15UL) == 0)
                {
                    BroadcastNpcEvent(NpcEventKind.Hit, shooter.npcId, 0, shooter.pos, string.Empty, new Vec3(shooter.pos.X, 1.2f, shooter.pos.Z));
                }
            }
        }

        /// <summary>
        /// Starts at a seed-chosen index and walks the whole list once with wraparound, returning
        /// the first live ranged NPC of the camp's faction, or null. FindSkirmishDefender does the
        /// same without the ranged test.
        /// </summary>
        private FactionNpcRecord FindSkirmishShooter(CampRuntime camp, ulong seed)
        {
            if (npcs.Count == 0)
            {
                return null;
            }

            int start = (int)(seed % (ulong)npcs.Count);
            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[(start + i) % npcs.Count];
                if (npc.factionId == camp.Record.factionId && npc.state != (byte)FactionNpcState.Down && FactionNpcRules.IsRanged(npc.role))
                {
                    return npc;
                }
            }

            return null;
        }

        private FactionNpcRecord FindSkirmishDefender(CampRuntime camp, ulong seed)
        {
            if (npcs.Count == 0)
            {
                return null;
            }

            int start = (int)(seed % (ulong)npcs.Count);
            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[(start + i) % npcs.Count];
                if (npc.factionId == camp.Record.factionId && npc.state != (byte)FactionNpcState.Down)
                {
                    return npc;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the joining player their reputation, every camp's state and one snapshot of NPCs
        /// within VisionRadius. It then records those ids as known, so the next BroadcastDeltas
        /// sends only deltas for them.
        /// </summary>
        private void SendInitial(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null)
            {
                return;
            }

            SendRepState(net);

            for (int i = 0; i < camps.Count; i++)
            {
                SendCampState(net, camps[i]);
            }

            List<NpcNet> all = new List<NpcNet>(MaxNpcs);
            Vec3 feet = PlayerNet.ToVec3(net.transform.position);
            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                if (NpcPerception.FlatDistance(feet, npc.pos) <= VisionRadius)
                {
                    all.Add(ToNet(npc));
                }
            }

            if (all.Count > 0)
            {
                net.connectionToClient.Send(new NpcSnapshotMessage { Npcs = all.ToArray() });
            }

            HashSet<int> known = new HashSet<int>();
            for (int i = 0; i < all.Count; i++)
            {
                known.Add(all[i].NpcId);
            }

            visible[net.PlayerId] = known;
        }

        /// <summary>
        /// Does nothing for a null PlayerNet, a missing connection or an unknown player, so callers
        /// pass FindOnline results directly even for offline players.
        /// </summary>
        public void SendRepState(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null)
            {
                return;
            }

            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                return;
            }

            net.connectionToClient.Send(new RepStateMessage
            {
                RepOrder = FactionService.Clamp(record.RepOrder),
                RepBandits = FactionService.Clamp(record.RepBandits),
                StandingFlags = FactionService.StandingFlags(record),
            });
        }

        private void SendCampState(PlayerNet net, CampRuntime camp)
        {
            if (net == null || net.connectionToClient == null || camp == null)
            {
                return;
            }

            net.connectionToClient.Send(ToCampMessage(camp));
        }

        private void BroadcastCampState(CampRuntime camp)
        {
            if (!NetworkServer.active || camp == null)
            {
                return;
            }

            NetworkServer.SendToAll(ToCampMessage(camp));
        }

        /// <summary>
        /// Copies the barricade array so the message does not share the live one. campId is cast to
        /// a byte, so ids above 255 wrap.
        /// </summary>
        private CampStateMessage ToCampMessage(CampRuntime camp)
        {
            short[] hp = new short[camp.BarricadeHp.Length];
            Array.Copy(camp.BarricadeHp, hp, hp.Length);
            return new CampStateMessage
            {
                CampId = (byte)camp.Record.campId,
                OwnerFactionId = camp.OwnerFactionId,
                AlertLevel = camp.AlertLevel,
                BarricadeHp = hp,
            };
        }

        /// <summary>
        /// Every 0.5 s, for each connected player: NPCs beyond VisionRadius are forgotten, and NPCs
        /// newly in range are sent together in one snapshot. Every NPC in range, new or not, also
        /// gets its own delta message with position, yaw, state and HP. An NPC that leaves range
        /// and comes back is snapshotted again.
        /// </summary>
        private void BroadcastDeltas()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                if (net == null || net.connectionToClient == null)
                {
                    continue;
                }

                Vec3 feet = PlayerNet.ToVec3(net.transform.position);
                HashSet<int> known;
                if (!visible.TryGetValue(net.PlayerId, out known))
                {
                    known = new HashSet<int>();
                    visible[net.PlayerId] = known;
                }

                List<FactionNpcRecord> deltas = new List<FactionNpcRecord>(10);
                List<NpcNet> newcomers = new List<NpcNet>(4);
                for (int i = 0; i < npcs.Count; i++)
                {
                    FactionNpcRecord npc = npcs[i];
                    if (NpcPerception.FlatDistance(feet, npc.pos) > VisionRadius)
                    {
                        known.Remove(npc.npcId);
                        continue;
                    }

                    if (known.Add(npc.npcId))
                    {
                        newcomers.Add(ToNet(npc));
                    }

                    deltas.Add(npc);
                }

                if (newcomers.Count > 0)
                {
                    net.connectionToClient.Send(new NpcSnapshotMessage { Npcs = newcomers.ToArray() });
                }

                for (int i = 0; i < deltas.Count; i++)
                {
                    FactionNpcRecord npc = deltas[i];
                    net.connectionToClient.Send(new NpcDeltaMessage
                    {
                        NpcId = npc.npcId,
                        Position = new Vector3(npc.pos.X, npc.pos.Y, npc.pos.Z),
                        YawDeg = npc.yawDeg,
                        State = npc.state,
                        Hp = npc.hp,
                    });
                }
            }
        }

        private NpcNet ToNet(FactionNpcRecord npc)
        {
            return new NpcNet
            {
                NpcId = npc.npcId,
                FactionId = npc.factionId,
                Role = npc.role,
                Position = new Vector3(npc.pos.X, npc.pos.Y, npc.pos.Z),
                YawDeg = npc.yawDeg,
                Hp = npc.hp,
                State = npc.state,
            };
        }

        /// <summary>
        /// Sends one event to every client. It does nothing while the server is not active, and a
        /// null text is sent as empty.
        /// </summary>
        private void BroadcastNpcEvent(byte kind, int npcId, int targetId, Vec3 position, string text, Vec3 targetPosition = default(Vec3))
        {
            if (!NetworkServer.active)
            {
                return;
            }

            NetworkServer.SendToAll(new NpcEventMessage
            {
                Kind = kind,
                NpcId = npcId,
                TargetId = targetId,
                Position = new Vector3(position.X, position.Y, position.Z),
                TargetPosition = new Vector3(targetPosition.X, targetPosition.Y, targetPosition.Z),
                Text = text ?? string.Empty,
            });
        }

        private void BroadcastSay(FactionNpcRecord npc, string text)
        {
            BroadcastNpcEvent(NpcEventKind.Say, npc.npcId, 0, npc.pos, text);
        }

        /// <summary>
        /// Marks the player hostile to the faction for 60 simulated seconds; ApplyNpcCombatDamage
        /// uses it too.
        /// </summary>
        public void NotifyPlayerAggression(int playerId, byte factionId)
        {
            MarkAggression(playerId, factionId, 60.0);
        }

        /// <summary>
        /// Ignores non-positive player ids and the None and Oversight factions. A new mark
        /// overwrites the stored expiry.
        /// </summary>
        private void MarkAggression(int playerId, byte factionId, double seconds)
        {
            if (playerId <= 0 || factionId == (byte)FactionId.None || factionId == (byte)FactionId.Oversight)
            {
                return;
            }

            aggression[playerId * 10 + factionId] = nowSeconds + seconds;
        }

        /// <summary>
        /// True while nowSeconds is strictly before the stored expiry.
        /// </summary>
        private bool IsAggressor(int playerId, byte factionId)
        {
            double until;
            return aggression.TryGetValue(playerId * 10 + factionId, out until) && nowSeconds < until;
        }


        /// <summary>
        /// Heals and calms every NPC and clears all timers, grudges and duels. Expedition NPCs go
        /// back to their route start. Camp NPCs get posts recomputed from the first camp of their
        /// faction: leaders exactly, others pushed out of buildings, with the old post kept when
        /// the faction has no camp. visible is then cleared and full snapshots are sent, so the
        /// next delta pass resends these NPCs as newcomers too.
        /// </summary>
        public void RelocateAllToCamps()
        {
            for (int i = 0; i < npcs.Count; i++)
            {
                FactionNpcRecord npc = npcs[i];
                npc.hp = 100;
                npc.state = (byte)FactionNpcState.Idle;
                npc.targetId = 0;
                npc.respawnAt = 0.0f;
                npc.nextShotAt = 0.0f;
                npc.aggroPlayerId = 0;
                npc.aggroUntil = 0.0f;
                npc.duelTargetId = 0;
                npc.patrolFightUntil = 0.0f;
                npc.patrolLossAt = 0.0f;
                if (npc.expedition)
                {
                    npc.pos = npc.post;
                    continue;
                }

                CampRecord camp = FindCampRecord(npc.factionId);
                if (camp == null)
                {
                    npc.pos = npc.post;
                    continue;
                }

                Vec3 post = npc.role == FactionNpcRole.Leader ? CampGen.LeaderPost(camp)
                    : npc.role == FactionNpcRole.Medic ? CampGen.MedicPost(camp)
                    : CampGen.GuardPost(camp, npc.slot);
                if (npc.role != FactionNpcRole.Leader)
                {
                    post = KeepPostOutsideStructures(camp, post);
                }

                npc.post = post;
                npc.pos = post;
            }

            visible.Clear();
            BroadcastAllSnapshots();
        }

        /// <summary>
        /// Also ends any skirmish without its end effects: no patrol losses, no alert renewal and
        /// no helper reputation. The skirmish cooldown is left as it was.
        /// </summary>
        public void ResetAll()
        {
            RelocateAllToCamps();
            activeSkirmish = null;
            skirmishHelpers.Clear();
            BroadcastSystemNotification("NPC лагерей сброшены и перемещены к новым базам.");
        }

        /// <summary>
        /// Returns the first camp in list order owned by the faction, or null.
        /// </summary>
        private CampRecord FindCampRecord(byte factionId)
        {
            for (int i = 0; i < camps.Count; i++)
            {
                if (camps[i].Record != null && camps[i].Record.factionId == factionId)
                {
                    return camps[i].Record;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends each connected player one snapshot of NPCs within VisionRadius; players with none
        /// in range get nothing. visible is not updated here.
        /// </summary>
        private void BroadcastAllSnapshots()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            foreach (PlayerNet n in runtime.AllPlayerNets())
            {
                if (n == null || n.connectionToClient == null)
                {
                    continue;
                }

                Vec3 feet = PlayerNet.ToVec3(n.transform.position);
                List<NpcNet> npcList = new List<NpcNet>(npcs.Count);
                for (int i = 0; i < npcs.Count; i++)
                {
                    FactionNpcRecord npc = npcs[i];
                    if (NpcPerception.FlatDistance(feet, npc.pos) <= VisionRadius)
                    {
                        npcList.Add(ToNet(npc));
                    }
                }

                if (npcList.Count > 0)
                {
                    n.connectionToClient.Send(new NpcSnapshotMessage { Npcs = npcList.ToArray() });
                }
            }
        }

        /// <summary>
        /// Applies the same rules as OnJoinFaction, without the 10-second throttle, for callers
        /// that hold a PlayerRecord. Oversight is refused, and nowUnix of 0 or less means the
        /// current time. A player already in the faction gets true with nothing changed. Otherwise
        /// the change is saved and the player's standing is sent if they are online.
        /// </summary>
        public bool TryJoinFaction(PlayerRecord record, FactionId faction, out string reply, long nowUnix = 0L)
        {
            if (record == null)
            {
                reply = "Профиль не найден.";
                return false;
            }

            if (faction == FactionId.Oversight)
            {
                reply = "Корпус Надзора не принимает в свои ряды.";
                return false;
            }

            if (nowUnix <= 0L)
            {
                nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            long remaining;
            if (!FactionService.CanSwitch(record, faction, nowUnix, out remaining))
            {
                reply = "Смена стороны заблокирована ещё на " + FactionService.FormatCooldown(remaining) + " (24 часа после вступления/выхода).";
                return false;
            }

            FactionId current = FactionService.CurrentFaction(record);
            if (faction != FactionId.None && faction == current)
            {
                reply = "Вы уже во фракции " + FactionService.DisplayName(current) + ".";
                return true;
            }

            if (faction == FactionId.None)
            {
                FactionService.Leave(record, "выход", nowUnix);
                reply = "Вы вышли из фракции. Вернуться или сменить сторону можно через 24 часа.";
            }
            else
            {
                FactionService.Join(record, faction, "вступление", nowUnix);
                reply = "Вы вступили: " + FactionService.DisplayName(faction) + ". Смена стороны — не раньше чем через 24 часа.";
            }

            runtime.Backend.UpsertPlayer(record);
            SendRepState(runtime.FindOnline(record.Id));
            return true;
        }

        public void BroadcastSystemNotification(string text)
        {
            if (NetworkServer.active)
            {
                runtime.BroadcastSystem(text);
            }
        }


        /// <summary>
        /// Falls back to the world spawn point when no camp exists for the faction.
        /// </summary>
        public Vec3 CampCenter(byte factionId)
        {
            CampRecord record = CampRecordFor(factionId);
            return record == null ? GameWorld.SpawnPoint : record.center;
        }

        /// <summary>
        /// Looks in the live camp list first, then in the cached generated camps, and only then
        /// asks CampGen to generate them. Returns null if no source has a camp for the faction.
        /// </summary>
        public CampRecord CampRecordFor(byte factionId)
        {
            CampRecord found = FindCampRecord(factionId);
            if (found != null)
            {
                return found;
            }

            found = CampGen.FindCamp(CampGen.Cached(GameWorld.Seed), factionId);
            return found != null ? found : CampGen.FindCamp(CampGen.EnsureCamps(GameWorld.Seed), factionId);
        }

        /// <summary>
        /// Returns the approach entrance of the faction's camp, or the spawn point when none
        /// exists; the overload below picks the approach relative to a given position.
        /// </summary>
        public Vec3 CampEntrance(byte factionId)
        {
            CampRecord record = CampRecordFor(factionId);
            return record == null ? GameWorld.SpawnPoint : CampGen.ApproachEntrance(record);
        }

        public Vec3 CampEntrance(byte factionId, Vec3 from)
        {
            CampRecord record = CampRecordFor(factionId);
            return record == null ? GameWorld.SpawnPoint : CampGen.ApproachEntrance(record, from);
        }

        /// <summary>
        /// Builds a one-line summary: a version tag, then for each camp its id, a faction label,
        /// centre and approach entrance, separated by bars. Any faction other than the Order is
        /// labeled as bandits. Returns a fixed placeholder when there are no camps.
        /// </summary>
        public string DescribeCampLayout()
        {
            if (camps.Count == 0)
            {
                return "нет";
            }

            StringBuilder sb = new StringBuilder(RecordBytes);
            sb.Append('v').Append(14);
            for (int i = 0; i < camps.Count; i++)
            {
                CampRecord record = camps[i].Record;
                if (record == null)
                {
                    continue;
                }
                Vec3 entrance = CampGen.ApproachEntrance(record);
                string label = record.factionId == (byte)FactionId.Order ? "орден" : "бандиты";
                sb.Append(string.Format(" | #{0} {1} центр {2:0.#},{3:0.#} ", record.campId, label, record.center.X, record.center.Z));
                sb.Append(string.Format("вход {0:0.#},{1:0.#}", entrance.X, entrance.Z));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Logs one line per camp with the same label rule, centre and main approach entrance.
        /// </summary>
        private void LogCampLayout()
        {
            for (int i = 0; i < camps.Count; i++)
            {
                CampRecord record = camps[i].Record;
                if (record == null)
                {
                    continue;
                }
                Vec3 entrance = CampGen.ApproachEntrance(record);
                string label = record.factionId == (byte)FactionId.Order ? "орден" : "бандиты";
                Debug.Log(string.Format("[Factions] Лагерь #{0} ({1}): центр {2:0.#},{3:0.#}, ", record.campId, label, record.center.X, record.center.Z)
                    + string.Format("главный вход {0:0.#},{1:0.#}", entrance.X, entrance.Z));
            }
        }

        /// <summary>
        /// Appends a full snapshot line with a copied barricade array rather than rewriting the
        /// file. AlertLevel is not written. Does nothing without a Meta store.
        /// </summary>
        private void SaveCamp(CampRuntime camp)
        {
            if (runtime.Meta == null || camp == null)
            {
                return;
            }

            short[] hp = new short[camp.BarricadeHp.Length];
            Array.Copy(camp.BarricadeHp, hp, hp.Length);
            runtime.Meta.AppendJsonLine("camps.jsonl", new CampStateRecord
            {
                CampId = camp.Record.campId,
                OwnerFactionId = camp.OwnerFactionId,
                AlertUntilTotalHours = camp.AlertUntilTotalHours,
                BarricadeHp = hp,
            });
        }

        /// <summary>
        /// Leaders get a fixed name per faction, and other Order NPCs are named by role, with the
        /// id in melee and guard names. Every non-Order NPC uses the bandit names.
        /// </summary>
        public static string NpcName(FactionNpcRecord npc)
        {
            if (npc == null)
            {
                return "NPC";
            }

            if (npc.role == FactionNpcRole.Leader)
            {
                return npc.factionId == (byte)FactionId.Order ? "Старшина Кремень" : "Ржавый";
            }

            if (npc.factionId == (byte)FactionId.Order)
            {
                if (npc.role == FactionNpcRole.Melee)
                {
                    return string.Format("Орденец-топорщик #{0}", npc.npcId);
                }
                return npc.role == FactionNpcRole.Medic ? "Медик Ордена" : string.Format("Орденец-стражник #{0}", npc.npcId);
            }

            return npc.role == FactionNpcRole.Melee ? string.Format("Ржавый головорез #{0}", npc.npcId) : string.Format("Ржавый налётчик #{0}", npc.npcId);
        }

        /// <summary>
        /// The line shouted when an NPC first spots a target: leaders have their own, others a
        /// generic one per faction, with non-Order NPCs counted as bandits.
        /// </summary>
        private static string AlertLine(FactionNpcRecord npc)
        {
            if (npc.role == FactionNpcRole.Leader)
            {
                return npc.factionId == (byte)FactionId.Order ? "Старшина Кремень: «Стоять! Чужой на территории!»" : "Ржавый: «Гляньте, кто к нам забрёл!»";
            }

            return npc.factionId == (byte)FactionId.Order ? "Орденец: «Стой! Кто идёт?»" : "Налётчик: «Проваливай, пока цел!»";
        }

        /// <summary>
        /// Night runs from game hour 20 up to, but not including, 6.
        /// </summary>
        private bool IsNight()
        {
            float hour = runtime.GameHour;
            return hour >= 20.0f || hour < 6.0f;
        }

        /// <summary>
        /// Pushes the full body state to the owning client after any HP or trauma change.
        /// </summary>
        private static void PushBody(PlayerNet net, PlayerRecord record)
        {
            if (net == null || record == null || record.Body == null)
            {
                return;
            }

            BodyState b = record.Body;
            net.ServerPushBody(b.Hp, b.Food, b.Fatigue, b.Warmth, b.Morale, b.Illness, b.Wet, b.Suspicion, b.TraumaMask);
        }

        /// <summary>
        /// Sends a notification to one client; empty text or a missing connection sends nothing.
        /// </summary>
        private static void Reply(PlayerNet net, string text)
        {
            if (net == null || net.connectionToClient == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            net.connectionToClient.Send(new NotificationMessage { Text = text });
        }
    }
}
