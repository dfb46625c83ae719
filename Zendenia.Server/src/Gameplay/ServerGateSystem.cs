/*
 * Keeps the server-side open or closed state of the world's barriers, gates and doors. It seeds
 * that state from GateCatalog for the world seed and mirrors each closed one into the world
 * collision as a dynamic box keyed by gate id. Initialize builds the table, aligns checkpoint
 * gates with their control point owners, applies collision, hooks PlayerReady so a newly ready
 * player gets every gate's state, and registers the interact handler. An interact request passes
 * rate, lookup, life, distance and faction checks before it toggles a gate, updates collision and
 * broadcasts the result to all players. OnControlPointCaptured moves matching checkpoint gates to
 * the new owner and lowers them, while Shutdown undoes the handler and collision entries.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Commands;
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
    /// Шлагбаумы, ворота и двери мира. Состояние синхронизируется со всеми клиентами.
    /// КПП — точка захвата: шлагбаум КПП контролируется только фракцией, за которой закреплена точка.
    /// </summary>
    public sealed class ServerGateSystem
    {
        /// <summary>
        /// World-unit radius, compared squared against DistanceSquared, so 4.5 means a limit of
        /// 20.25; staff skip this check.
        /// </summary>
        public const float InteractRange = 4.5f;

        private readonly ServerRuntime runtime;
        /// <summary>
        /// Keyed by GateRecord.GateId; if the catalog repeats an id, the later record overwrites
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<int, GateState> gates = new Dictionary<int, GateState>(16);
        /// <summary>
        /// One limiter serves every player, but it is keyed by the player id string, so each player
        /// draws from a separate budget.
        /// </summary>
        private readonly RateLimiter interactLimiter = new RateLimiter(3d, 3d);

        public ServerGateSystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public int GateCount => gates.Count;

        /// <summary>Состояние шлагбаума; false, если id неизвестен.</summary>
        public bool IsOpen(int gateId)
        {
            // An unknown id and a closed gate both yield false.
            return gates.TryGetValue(gateId, out GateState s) && s.Open;
        }

        public void Initialize()
        {
            GateRecord[] records = GateCatalog.All(GameWorld.Seed);
            // Cleared first so a repeated Initialize rebuilds the table instead of merging into
            // it.
            gates.Clear();
            for (int i = 0; i < records.Length; i++)
            {
                GateRecord record = records[i];
                if (record == null)
                {
                    continue;
                }
                // StartOpen only seeds the state; afterwards the Open field is the sole source of
                // truth.
                GateState state = new GateState { Record = record, Open = record.StartOpen };
                gates[record.GateId] = state;
            }
            // Runs before collision is applied and before any client is sent state, so the
            // OwnerFactionId in GateStateMessage already matches the control point.
            SyncCheckpointOwners();
            ApplyAllCollision();
            // Игрок, зашедший после запуска, получает полное состояние шлагбаумов.
            Action<PlayerNet> previousReady = NetServices.PlayerReady;
            // The earlier delegate is captured and invoked first, so other PlayerReady subscribers
            // keep running before the gate states are sent.
            NetServices.PlayerReady = net =>
            {
                previousReady?.Invoke(net);
                SendAll(net);
            };
            NetworkServer.RegisterHandler<GateInteractMessage>(OnInteract, requireAuthentication: false);
            Debug.Log($"[Gates] Шлагбаумов: {gates.Count}, опущено: {CountClosed()}");
        }

        public void Shutdown()
        {
            NetworkServer.UnregisterHandler<GateInteractMessage>();
            foreach (KeyValuePair<int, GateState> pair in gates)
            {
                // Uses the same key format as ApplyCollision and removes entries for open gates
                // too, which have none.
                GameWorld.Collision.RemoveDynamic(KeyOf(pair.Key));
            }
            gates.Clear();
            // A single rebuild after all removals, rather than one per gate.
            GameWorld.Collision.RebuildIfDirty();
        }

        public void Tick(float deltaSeconds)
        {
        }

        // ---------- Коллизия ----------

        private void ApplyAllCollision()
        {
            foreach (KeyValuePair<int, GateState> pair in gates)
            {
                ApplyCollision(pair.Value);
            }
        }

        /// <summary>
        /// An open gate has no collision entry, and a closed gate gets exactly one box from BoomBox
        /// under its key; the rebuild follows each change so movement sees it at once.
        /// </summary>
        private void ApplyCollision(GateState gate)
        {
            string key = KeyOf(gate.Record.GateId);
            if (gate.Open)
            {
                GameWorld.Collision.RemoveDynamic(key);
            }
            else
            {
                List<Aabb> boxes = new List<Aabb>(1) { GateCatalog.BoomBox(gate.Record) };
                GameWorld.Collision.SetDynamic(key, boxes);
            }
            GameWorld.Collision.RebuildIfDirty();
        }

        // ---------- Взаимодействие ----------

        private void OnInteract(NetworkConnectionToClient conn, GateInteractMessage message)
        {
            PlayerNet net = FindNet(conn);
            if (net == null || net.PlayerId <= 0)
            {
                return;
            }
            // Checked before the gate lookup, so requests with unknown gate ids also use up the
            // budget; unscaled time keeps the limit independent of time scale.
            if (!interactLimiter.TryAcquire(net.PlayerId.ToString(), Time.unscaledTimeAsDouble))
            {
                return;
            }
            if (!gates.TryGetValue(message.GateId, out GateState gate))
            {
                return;
            }
            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            // The player needs a stored record and a body, and DeathRules must allow acting.
            if (record == null || record.Body == null || !DeathRules.CanAct(record))
            {
                return;
            }
            // Relies on PlayerRole ordering: every role at or above Mod counts as staff.
            bool isStaff = record.Role >= PlayerRole.Mod;
            Vec3 playerPos = PlayerNet.ToVec3(net.transform.position);
            Vec3 gatePos = GateCatalog.Center(gate.Record);
            // Example: at 5 units, 25 > 20.25 and the player is told to come closer; at 4 units,
            // 16 passes.
            if (!isStaff && Vec3.DistanceSquared(playerPos, gatePos) > InteractRange * InteractRange)
            {
                runtime.Chat.SendSystem(net, "Подойдите ближе к воротам.");
                return;
            }
            // КПП управляется только фракцией-владелицей точки.
            // Остальные шлагбаумы — по правилу CanOperate.
            FactionId owner = OwnerOf(gate.Record);
            // The owner comes from OwnerOf, so a checkpoint reflects its control point's current
            // owner rather than the catalog value.
            bool checkpoint = gate.Record.CheckpointGate;
            bool allowed = checkpoint
                ? CanOperateCheckpoint(record, owner)
                : CanOperate(record, owner);
            if (!allowed)
            {
                // Only a refused checkpoint owned by Oversight gets the capture hint; every other
                // refusal names the owning faction.
                if (checkpoint && owner == FactionId.Oversight)
                {
                    // КПП не захвачено: шлагбаум закреплён за ничьей.
                    runtime.Chat.SendSystem(net,
                        "КПП ещё не захвачено. Удержите его зону 8 м три минуты — после этого шлагбаум откроется только для победившей фракции.");
                }
                else
                {
                    // IsMassiveGate takes precedence over Door, and anything else is called a
                    // barrier.
                    string subject = gate.Record.IsMassiveGate ? "Ворота" : gate.Record.Door ? "Дверь" : "Шлагбаум";
                    runtime.Chat.SendSystem(net, subject + " под контролем: " + FactionService.DisplayName(owner) + ". " +
                                                 (checkpoint
                                                     ? "Открывать могут только те, кто захватил этот КПП."
                                                     : "Открывать могут только союзники этой фракции."));
                }
                return;
            }
            // Order matters: state first, then collision, then the broadcast to everyone, and last
            // the feedback to the acting player only.
            gate.Open = !gate.Open;
            ApplyCollision(gate);
            Broadcast(gate);
            string verb = gate.Record.IsMassiveGate
                ? (gate.Open ? "Ворота открыты." : "Ворота закрыты.")
                : gate.Record.Door
                    ? (gate.Open ? "Дверь открыта." : "Дверь закрыта.")
                    : (gate.Open ? "Шлагбаум поднят." : "Шлагбаум опущен.");
            runtime.Chat.SendSystem(net, verb);
        }

        /// <summary>Фракция шлагбаума сейчас. Обычный шлагбаум — фиксированная фракция каталога.
        /// КПП — фракция его точки, если точка найдена.</summary>
        private FactionId OwnerOf(GateRecord record)
        {
            if (record == null)
            {
                return FactionId.None;
            }
            // Non-checkpoint gates, and checkpoints without a positive point id, use the faction
            // stored on the record.
            if (!record.CheckpointGate || record.ControlPointId <= 0)
            {
                return (FactionId)record.OwnerFactionId;
            }
            ControlPointRecord point = runtime.ControlPoints != null
                ? runtime.ControlPoints.Get(record.ControlPointId)
                : null;
            // With no control point service or no matching point, this falls back to the record's
            // own faction.
            if (point == null)
            {
                return (FactionId)record.OwnerFactionId;
            }
            return (FactionId)point.ownerFactionId;
        }

        /// <summary>Стартовая синхронизация шлагбаумов КПП с владельцами точек:
        /// каждый КПП получает фракцию своей точки.</summary>
        private void SyncCheckpointOwners()
        {
            foreach (KeyValuePair<int, GateState> pair in gates)
            {
                GateState gate = pair.Value;
                if (gate.Record == null || !gate.Record.CheckpointGate || gate.Record.ControlPointId <= 0)
                {
                    continue;
                }
                // The resolved owner is written back into the record because Send reads
                // OwnerFactionId from the record, not from OwnerOf.
                gate.Record.OwnerFactionId = (byte)OwnerOf(gate.Record);
            }
        }

        /// <summary>Вызывается при захвате точки (ownerFactionId уже в модели).</summary>
        public void OnControlPointCaptured(ControlPointRecord point)
        {
            if (point == null)
            {
                return;
            }
            foreach (KeyValuePair<int, GateState> pair in gates)
            {
                GateState gate = pair.Value;
                GateRecord gateRecord = gate.Record;
                // Only checkpoint gates tied to this point's cpId change.
                if (gateRecord == null || !gateRecord.CheckpointGate || gateRecord.ControlPointId != point.cpId)
                {
                    continue;
                }
                // Takes ownerFactionId as already updated on the point by the caller.
                gateRecord.OwnerFactionId = point.ownerFactionId;
                // При смене владельца открытый шлагбаум опускается.
                if (gate.Open)
                {
                    gate.Open = false;
                    ApplyCollision(gate);
                }
                // Broadcast even when the gate was already closed, so clients always learn the new
                // owner.
                Broadcast(gate);
            }
        }

        /// <summary>Право на КПП точки <paramref name="owner"/>. Персонал управляет любым КПП.
        /// Точку, не закреплённую за Newcomers или Directorate, не открывает никто.</summary>
        public static bool CanOperateCheckpoint(PlayerRecord record, FactionId owner)
        {
            // Staff pass regardless of owner; a null record falls through to the faction checks.
            if (record != null && record.Role >= PlayerRole.Mod)
            {
                return true;
            }
            // Non-staff can open a checkpoint only when it belongs to Order or Bandits, and then
            // only if IsFriendly allows it.
            if (owner != FactionId.Order && owner != FactionId.Bandits)
            {
                return false;
            }
            return FactionService.IsFriendly(record, owner);
        }

        /// <summary>
        /// Логика для обычных шлагбаумов: персонал — всегда; шлагбаум Newcomers/Directorate — союзники
        /// этой фракции; иначе — любой игрок, состоящий во фракции.
        /// </summary>
        public static bool CanOperate(PlayerRecord record, FactionId owner)
        {
            if (record != null && record.Role >= PlayerRole.Mod)
            {
                return true;
            }
            // Gates of Order or Bandits need friendliness with that faction.
            if (owner == FactionId.Order || owner == FactionId.Bandits)
            {
                return FactionService.IsFriendly(record, owner);
            }
            // Any other owner lets in every player whose current faction is not None.
            return FactionService.CurrentFaction(record) != FactionId.None;
        }

        private PlayerNet FindNet(NetworkConnectionToClient conn)
        {
            if (conn == null)
            {
                return null;
            }
            // Linear scan over all player nets to map a connection back to its player.
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                if (net != null && net.connectionToClient == conn)
                {
                    return net;
                }
            }
            return null;
        }

        private void SendAll(PlayerNet net)
        {
            // Players without a client connection are skipped.
            if (net?.connectionToClient == null)
            {
                return;
            }
            foreach (KeyValuePair<int, GateState> pair in gates)
            {
                Send(net, pair.Value);
            }
        }

        private void Broadcast(GateState gate)
        {
            foreach (PlayerNet net in runtime.AllPlayerNets())
            {
                Send(net, gate);
            }
        }

        private static void Send(PlayerNet net, GateState gate)
        {
            if (net?.connectionToClient == null)
            {
                return;
            }
            // Each message carries the id, the open flag and the owner, so one message fully
            // describes a gate for the client.
            net.connectionToClient.Send(new GateStateMessage
            {
                GateId = gate.Record.GateId,
                Open = gate.Open,
                OwnerFactionId = gate.Record.OwnerFactionId,
            });
        }

        private static string KeyOf(int gateId)
        {
            // Example: gate 7 gets the collision key "gate:7".
            return "gate:" + gateId;
        }

        private int CountClosed()
        {
            // Counts lowered gates for the startup log.
            int count = 0;
            foreach (KeyValuePair<int, GateState> pair in gates)
            {
                if (!pair.Value.Open)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Mutable pair of catalog record and live open flag; owner changes are written into Record
        /// itself.
        /// </summary>
        private sealed class GateState
        {
            public GateRecord Record;
            public bool Open;
        }
    }
}
