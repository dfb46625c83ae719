/*
 * Keeps the world's control points on the server. Their layout comes from ControlPointRules.Roll
 * on the world seed, and saved ownership and capture progress are laid over it from an append-only
 * journal. Once per second, Tick counts living defenders and members of the first capturing
 * faction inside each zone, then lets ControlPointRules.ApplyCapture move the capture. Changes are
 * broadcast, and completed captures are also saved and announced. Other systems query the points
 * for territory bonuses, and patrols can force a point back to Oversight. Initialize must run
 * before Tick and the queries, because until then the point array is empty.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// Серверный контроллер КПП: точки детерминированно рассчитываются из seed мира,
    /// состояние меняет только сервер, клиенты получают короткие сообщения о состоянии точек.
    /// </summary>
    public sealed class ServerControlPointService
    {
        public static int EstimatedRamBytes => ControlPointRules.EstimatedRamBytes;
        public ControlPointRecord[] Points => points;
        /// <summary>
        /// Counts the points with cpId 3 or lower whose last capture was a patrol raid.
        /// </summary>
        public int PatrolCapturedStartPoints
        {
            get
            {
                int count = 0;
                for (int i = 0; i < points.Length; i++)
                {
                    if (points[i] != null && points[i].cpId <= 3 && points[i].patrolRaidCaptured)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        private readonly ServerRuntime runtime;
        /// <summary>
        /// Maps cpId to the same record objects held in points; used when loading and by Get.
        /// </summary>
        private readonly Dictionary<int, ControlPointRecord> byId = new Dictionary<int, ControlPointRecord>(8);
        /// <summary>
        /// Parallel lists rebuilt each tick: entry i of playerPositions is the position of
        /// playerIds[i].
        /// </summary>
        private readonly List<Vec3> playerPositions = new List<Vec3>(24);
        private readonly List<int> playerIds = new List<int>(24);
        /// <summary>
        /// Last time, in unscaled seconds, each player was shown the neutral-faction hint; it
        /// throttles HintNeutral.
        /// </summary>
        private readonly Dictionary<int, double> lastCaptureHints = new Dictionary<int, double>(24);
        private ControlPointRecord[] points = Array.Empty<ControlPointRecord>();
        /// <summary>
        /// Seconds accumulated since the last capture pass.
        /// </summary>
        private float captureTimer;

        public ServerControlPointService(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public void Initialize()
        {
            points = ControlPointRules.Roll(runtime.Config.WorldSeed);
            byId.Clear();
            for (int i = 0; i < points.Length; i++)
            {
                byId[points[i].cpId] = points[i];
            }

            // Saved state is applied before the ready hook is installed, so a joining player
            // receives the loaded ownership rather than the rolled defaults.
            LoadState();
            // Wraps the existing PlayerReady so earlier handlers still run, then sends the player
            // every point.
            Action<PlayerNet> previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = net =>
            {
                previousReady?.Invoke(net);
                SendAll(net);
            };
        }

        /// <summary>Пишет в мета-журнал состояние всех точек. Журнал append-only — последняя запись побеждает при загрузке.</summary>
        public void Shutdown()
        {
            SaveAll();
        }

        /// <summary>
        /// Reads the journal lines in order, so a later line for the same cpId overwrites an
        /// earlier one; records with a cpId not among the rolled points are ignored. Only owner,
        /// capture faction, progress and the patrol flag are restored; everything else comes from
        /// the seed.
        /// </summary>
        private void LoadState()
        {
            List<ControlPointRecord> saved = runtime.Meta.LoadJsonLines<ControlPointRecord>("control_points.jsonl");
            for (int i = 0; i < saved.Count; i++)
            {
                ControlPointRecord record = saved[i];
                if (record != null && byId.TryGetValue(record.cpId, out ControlPointRecord point))
                {
                    point.ownerFactionId = record.ownerFactionId;
                    point.captureFactionId = record.captureFactionId;
                    point.captureProgress = record.captureProgress;
                    point.patrolRaidCaptured = record.patrolRaidCaptured;
                }
            }
        }

        /// <summary>
        /// Appends one line per point, so each call grows the journal by points.Length lines.
        /// </summary>
        private void SaveAll()
        {
            for (int i = 0; i < points.Length; i++)
            {
                Persist(points[i]);
            }
        }

        private void Persist(ControlPointRecord point)
        {
            runtime.Meta.AppendJsonLine("control_points.jsonl", point);
        }

        public void Tick(float deltaSeconds)
        {
            if (points.Length == 0)
            {
                return;
            }

            // Negative deltas are ignored. The timer resets to 0 instead of subtracting 1, so
            // overshoot is lost: 0.6 + 0.6 s runs a pass at 1.2 s, and the next count starts from
            // 0.
            captureTimer += Mathf.Max(0f, deltaSeconds);
            if (captureTimer < 1f)
            {
                return;
            }

            captureTimer = 0f;
            playerIds.Clear();
            playerPositions.Clear();
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                if (net == null || net.PlayerId <= 0)
                {
                    continue;
                }

                playerIds.Add(net.PlayerId);
                playerPositions.Add(PlayerNet.ToVec3(net.transform.position));
            }

            // With nobody online no point is evaluated, so all capture progress stays frozen.
            if (playerIds.Count == 0)
            {
                return;
            }

            for (int pointIndex = 0; pointIndex < points.Length; pointIndex++)
            {
                ControlPointRecord point = points[pointIndex];
                int attackers = 0;
                int defenders = 0;
                byte dominantFaction = 0;

                for (int i = 0; i < playerIds.Count; i++)
                {
                    if (!ControlPointRules.InZone(point, playerPositions[i], 0f))
                    {
                        continue;
                    }

                    int playerId = playerIds[i];
                    PlayerRecord player = runtime.Players.Get(playerId);
                    // Dead or body-less players inside the zone count for nothing.
                    if (player == null || player.Body == null || !DeathRules.CanAct(player))
                    {
                        continue;
                    }

                    // Defenders are checked first, so a player who is both a defender and a
                    // possible capturer counts only as a defender.
                    if (ControlPointRules.IsDefender(player, point))
                    {
                        defenders++;
                        continue;
                    }

                    if (ControlPointRules.CanCapture(player, point))
                    {
                        FactionId faction = FactionService.CurrentFaction(player);
                        if (faction != FactionId.None)
                        {
                            // The first capturing faction met, in player order, becomes dominant;
                            // capturers from any other faction are counted neither as attackers
                            // nor as defenders.
                            if (dominantFaction == 0)
                            {
                                dominantFaction = (byte)faction;
                            }

                            if ((byte)faction == dominantFaction)
                            {
                                attackers++;
                            }
                        }

                        continue;
                    }

                    // Only players who are neither defenders nor capturers reach this check; those
                    // without a faction in an Oversight-held zone get a throttled hint.
                    if (point.ownerFactionId == (byte)FactionId.Oversight && FactionService.CurrentFaction(player) == FactionId.None)
                    {
                        HintNeutral(playerId, point);
                    }
                }

                // Empty zones skip ApplyCapture entirely, so their progress stays where it was.
                if (attackers == 0 && defenders == 0)
                {
                    continue;
                }

                byte oldOwner = point.ownerFactionId;
                byte oldCaptureFaction = point.captureFactionId;
                int oldProgress = point.captureProgress;
                // On a completed capture the patrol flag is cleared, the point is saved and sent
                // to all clients, the gates are told and a server-wide message names the new
                // owner.
                if (ControlPointRules.ApplyCapture(point, attackers, defenders, dominantFaction))
                {
                    point.patrolRaidCaptured = false;
                    Persist(point);
                    Broadcast(point);
                    runtime.Gates?.OnControlPointCaptured(point);
                    runtime.BroadcastSystem($"{FactionService.DisplayName((FactionId)point.ownerFactionId)} заняли КПП #{point.cpId}. " +
                                            "Бонус территории действует в радиусе 40 м. Шлагбаум перешёл под их контроль.");
                }
                else if (oldOwner != point.ownerFactionId || oldProgress != point.captureProgress || oldCaptureFaction != point.captureFactionId)
                {
                    if (oldProgress == 0 && point.captureProgress > 0)
                    {
                        runtime.BroadcastSystem($"Начался захват КПП #{point.cpId}: {FactionService.DisplayName((FactionId)point.captureFactionId)}. " +
                                                "Держите зону 8 м — 180 секунд.");
                    }
                    else if (oldProgress > 0 && point.captureProgress == 0)
                    {
                        runtime.BroadcastSystem($"Захват КПП #{point.cpId} сорван: в зоне защитник.");
                    }

                    Broadcast(point);
                }
            }
        }

        private void HintNeutral(int playerId, ControlPointRecord point)
        {
            double now = Time.unscaledTimeAsDouble;
            // At most one hint per player every 8 s; the timestamp is stored even if the player
            // then turns out to be offline.
            if (lastCaptureHints.TryGetValue(playerId, out double last) && now - last < 8d)
            {
                return;
            }

            lastCaptureHints[playerId] = now;
            PlayerNet net = runtime.FindOnline(playerId);
            if (net == null)
            {
                return;
            }

            runtime.Chat.SendSystem(net, $"КПП #{point.cpId}: вы вне фракций. Захват доступен членам Ордена или Бандитов — вступите во фракцию.");
        }

        /// <summary>
        /// Linear scan by distance to each center, keeping the earlier point on ties; with no
        /// points it returns null and distance float.MaxValue.
        /// </summary>
        public ControlPointRecord Nearest(Vec3 position, out float distance)
        {
            ControlPointRecord best = null;
            distance = float.MaxValue;
            for (int i = 0; i < points.Length; i++)
            {
                float d = Vec3.Distance(position, points[i].center);
                if (d < distance)
                {
                    best = points[i];
                    distance = d;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the first point, in array order, whose territory contains the position, or null.
        /// </summary>
        public ControlPointRecord PointInTerritory(Vec3 position)
        {
            for (int i = 0; i < points.Length; i++)
            {
                if (ControlPointRules.InTerritory(points[i], position))
                {
                    return points[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The first point giving a nonzero bonus wins; curfew counts as off when there is no
        /// clock.
        /// </summary>
        public float SuspicionBonus(PlayerRecord player, Vec3 position)
        {
            bool curfew = runtime.Clock != null && runtime.Clock.Curfew;
            for (int i = 0; i < points.Length; i++)
            {
                float bonus = ControlPointRules.SuspicionBonus(player, points[i], position, curfew);
                if (bonus != 0f)
                {
                    return bonus;
                }
            }

            return 0f;
        }

        /// <summary>
        /// The first nonzero discount in array order wins; 0 when none applies.
        /// </summary>
        public int TradeDiscount(PlayerRecord player, Vec3 position)
        {
            for (int i = 0; i < points.Length; i++)
            {
                int discount = ControlPointRules.TradeDiscount(player, points[i], position);
                if (discount != 0)
                {
                    return discount;
                }
            }

            return 0;
        }

        /// <summary>
        /// Only multipliers below 1 are taken, first match winning; anything 1 or above from the
        /// rules is passed over, and 1 is returned when nothing lowers it.
        /// </summary>
        public float TaxMultiplier(PlayerRecord player, Vec3 position)
        {
            for (int i = 0; i < points.Length; i++)
            {
                float multiplier = ControlPointRules.TaxMultiplier(player, points[i], position);
                if (multiplier < 1f)
                {
                    return multiplier;
                }
            }

            return 1f;
        }

        public ControlPointRecord Get(int cpId)
        {
            return byId.TryGetValue(cpId, out ControlPointRecord point) ? point : null;
        }

        /// <summary>
        /// Forces the point to Oversight, clears any capture in progress and marks it as a patrol
        /// capture. It then saves, broadcasts, notifies the gates and announces the actor and the
        /// optional point name. It returns false only for a null point.
        /// </summary>
        public bool CaptureByPatrol(ControlPointRecord point, string actor = "Патруль Надзора")
        {
            if (point == null)
            {
                return false;
            }

            point.ownerFactionId = (byte)FactionId.Oversight;
            point.captureFactionId = 0;
            point.captureProgress = 0;
            point.patrolRaidCaptured = true;
            Persist(point);
            Broadcast(point);
            runtime.Gates?.OnControlPointCaptured(point);
            runtime.BroadcastSystem($"{actor} захватил КПП #{point.cpId}" +
                (string.IsNullOrEmpty(point.name) ? "." : $" «{point.name}».") +
                " Шлагбаум снова под контролем Надзора.");

            return true;
        }

        /// <summary>
        /// Sends the point's state to every player with a client connection.
        /// </summary>
        private void Broadcast(ControlPointRecord point)
        {
            ControlPointMessage message = ToMessage(point);
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                if (net?.connectionToClient != null)
                {
                    net.connectionToClient.Send(message);
                }
            }
        }

        /// <summary>
        /// Sends one message per point to a single player.
        /// </summary>
        private void SendAll(PlayerNet net)
        {
            if (net?.connectionToClient == null)
            {
                return;
            }

            for (int i = 0; i < points.Length; i++)
            {
                net.connectionToClient.Send(ToMessage(points[i]));
            }
        }

        /// <summary>
        /// CapturerCount is not a headcount: it is 1 whenever progress is above 0, otherwise 0.
        /// </summary>
        private static ControlPointMessage ToMessage(ControlPointRecord point)
        {
            return new ControlPointMessage
            {
                CpId = (byte)point.cpId,
                OwnerFactionId = point.ownerFactionId,
                CaptureFactionId = point.captureFactionId,
                CaptureProgress = point.captureProgress,
                CapturerCount = point.captureProgress > 0 ? (byte)1 : (byte)0
            };
        }
    }
}
