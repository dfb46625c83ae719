/*
 * Runs one player over Mirror, on both the server and the clients. For players on remote clients,
 * the server steps movement at a fixed 20 Hz from the latest CmdInput, using CharacterMover, the
 * world collision grid and an optional MovementBlocker. For the host's own player, the server
 * instead copies position and yaw from its transform. About every 0.1 s the server sends
 * RpcSnapshot to every client except the owner, and RpcCorrect to a remote owner. Other clients
 * store the snapshots in a 24-entry ring buffer and render them 100 ms late by interpolating.
 * Owner-side Send* wrappers pass gameplay requests through commands or messages to handlers in
 * NetServices. Inventory and body stats come back through TargetRpcs, and each SyncVar is sent
 * under its own dirty bit.
 */
using Mirror;
using Mirror.RemoteCalls;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;
using Zendenia.Core.Services;
using UnityEngine;

namespace Zendenia.Net.Adapters
{
    /// <summary>
    /// Сетевая сторона игрока. Сервер симулирует движение и рассылает снимки.
    /// Локальный игрок не воспроизводит свои снимки и только сглаживает ошибки;
    /// удалённые игроки отображаются через буфер интерполяции из 100 мс.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class PlayerNet : NetworkBehaviour
    {
        /// <summary>
        /// Fixed simulation step of 0.05 s, so 20 steps per simulated second. ServerTick adds frame
        /// time to simAccumulator and runs one CharacterMover.Step for each whole step held there.
        /// </summary>
        public const float SimStep = 1f / 20f;
        /// <summary>
        /// Seconds between snapshot broadcasts, which gives about ten snapshots per second.
        /// ServerTick measures it with broadcastAccumulator and counts only whole frames, so the
        /// real gap is the first frame time that reaches 0.1 s.
        /// </summary>
        private const float SnapshotInterval = 0.1f;
        /// <summary>
        /// How far behind NetworkTime.time remote players are drawn. It equals the snapshot
        /// interval, so the sampled time usually falls between two snapshots that have already
        /// arrived instead of past the newest one.
        /// </summary>
        private const double InterpolationDelay = 0.1;

        /// <summary>
        /// Replicated under dirty bit 1. The server writes it through NetworkPlayerId, whose setter
        /// records the change. A plain assignment to the field does not go through
        /// GeneratedSyncVarSetter, so it is not marked for SerializeSyncVars.
        /// </summary>
        [SyncVar] public int PlayerId;
        /// <summary>
        /// Replicated under dirty bit 2. ServerInitialize replaces a null or empty spawn name with
        /// this same default, so clients never see an empty name from that path.
        /// </summary>
        [SyncVar] public string DisplayName = "Выживший";
        /// <summary>
        /// Replicated under dirty bit 4. It is set from the spawn info and later only through
        /// ServerSetRole.
        /// </summary>
        [SyncVar] public byte Role;
        /// <summary>
        /// Replicated under dirty bit 8. ServerSetRevealIds is its only writer here.
        /// </summary>
        [SyncVar] public bool RevealIds;
        /// <summary>
        /// Replicated under dirty bit 16. CmdInput copies it into serverInput.Fly on every accepted
        /// command, so the client cannot choose flight through its button bits.
        /// </summary>
        [SyncVar] public bool Flying;
        /// <summary>
        /// Replicated under dirty bit 32. ServerSetGod is its only writer here.
        /// </summary>
        [SyncVar] public bool GodMode;
        /// <summary>
        /// Replicated under dirty bits 64, 128 and 256. These start as empty strings and 0; their
        /// Network* setters below are the way to change them so the dirty bit is set.
        /// </summary>
        [SyncVar] public string EquippedWeapon = string.Empty;
        [SyncVar] public string HeldItem = string.Empty;
        [SyncVar] public int ActiveQuick;
        /// <summary>
        /// Not replicated, and hidden from Unity serialization. CmdInput clears it on the server as
        /// soon as the player sends real movement input, with a squared stick length above 0.01.
        /// </summary>
        [System.NonSerialized] public bool Sleeping;
        [System.NonSerialized] public Vec3 SleepBedPosition;
        [System.NonSerialized] public int SleepBedHouseId;
        /// <summary>
        /// On the owning client these hold the last values from RpcBody, starting at 100, 100, 100
        /// and 60, with the rest at zero. On the server, ServerPushBody updates only TraumaMask.
        /// </summary>
        public float Hp { get; private set; } = 100f;
        public float Food { get; private set; } = 100f;
        public float Warmth { get; private set; } = 100f;
        public float Morale { get; private set; } = 60f;
        public float Fatigue { get; private set; }
        public float Illness { get; private set; }
        public float Wet { get; private set; }
        public float Suspicion { get; private set; }
        /// <summary>
        /// Bit mask passed to TraumaSystem.SpeedMultiplier in MovementSettings, so it scales walk
        /// and run speed on whichever side reads it.
        /// </summary>
        public byte TraumaMask { get; private set; }
        /// <summary>
        /// Replicated under dirty bit 512. While it is true, ServerTick stops simulating and
        /// broadcasting, and CmdInput and CmdVrHandPose drop their input.
        /// </summary>
        [SyncVar] public bool IsDead;
        /// <summary>
        /// Replicated under dirty bit 1024. CmdVrHandPose sets it, and ServerTick clears it once no
        /// pose has arrived for more than 1.5 s.
        /// </summary>
        [SyncVar] public bool VrHandsValid;
        /// <summary>
        /// Hand positions pass through ClampHandPose and rotations through SafeRotation before they
        /// are stored. The rotations start at identity rather than the all-zero quaternion, so they
        /// are valid before the first pose arrives.
        /// </summary>
        [SyncVar] public Vector3 VrRightHandPos;
        [SyncVar] public Quaternion VrRightHandRot = Quaternion.identity;
        [SyncVar] public Vector3 VrLeftHandPos;
        [SyncVar] public Quaternion VrLeftHandRot = Quaternion.identity;
        /// <summary>
        /// Server Time.time of the last accepted hand pose, used for the 1.5 s expiry in
        /// ServerTick.
        /// </summary>
        private float lastVrHandPoseTime;

        /// <summary>
        /// Base movement parameters. Awake resets them to MoveSettings.Default, and
        /// MovementSettings applies the trauma speed factor on top.
        /// </summary>
        public MoveSettings Settings = MoveSettings.Default;

        /// <summary>
        /// Authoritative movement state kept on the server. For remote players CharacterMover
        /// advances it. For the host's local player it is overwritten from the transform each
        /// frame.
        /// </summary>
        private MoveState serverState;
        /// <summary>
        /// Latest input accepted by CmdInput. It stays in effect for every simulation step until
        /// the next accepted command, so a held key keeps moving the player between packets.
        /// </summary>
        private MoveInput serverInput;
        /// <summary>
        /// Unsimulated time in seconds, which ServerTick uses in SimStep chunks.
        /// </summary>
        private float simAccumulator;
        /// <summary>
        /// Time since the last snapshot broadcast. It is reset to zero, not reduced by the
        /// interval, when a broadcast goes out.
        /// </summary>
        private float broadcastAccumulator;
        /// <summary>
        /// Unscaled time of the last command that passed the 4 ms rate check. It is updated even if
        /// the sequence or NaN checks then reject that command.
        /// </summary>
        private float lastCommandTime;
        /// <summary>
        /// Used on both sides. SendInput on the owner increments it before each command. On the
        /// server, CmdInput accepts only a sequence greater than its own copy, which drops
        /// duplicates and late arrivals from the unreliable channel.
        /// </summary>
        private uint lastSequence;
        /// <summary>
        /// View angles in degrees. On the owner SendInput and SetLook set them. On the server
        /// CmdInput sets them for remote players and the transform does so for the host's player.
        /// On other clients RemoteTick sets them from snapshots.
        /// </summary>
        private float yaw;
        private float pitch;

        /// <summary>
        /// One received server sample. Time is NetworkTime.time when the RPC arrived on this
        /// client, not when the server sent it.
        /// </summary>
        private struct Snapshot
        {
            public double Time;
            public Vector3 Position;
            public float Yaw;
            public float Pitch;
        }

        /// <summary>
        /// Ring buffer of 24 snapshots, about 2.4 s of history at one snapshot every 0.1 s. Once it
        /// is full, each new snapshot overwrites the oldest.
        /// </summary>
        private readonly Snapshot[] snapshots = new Snapshot[24];
        /// <summary>
        /// Number of valid entries, capped at the buffer length. snapshotHead is the index the next
        /// snapshot will be written to.
        /// </summary>
        private int snapshotCount;
        private int snapshotHead;

        /// <summary>
        /// Client-side copy of the last position the server asserted, through RpcCorrect or
        /// RpcTeleport. OnStartClient seeds it from the spawn transform so it never starts at the
        /// origin.
        /// </summary>
        public Vector3 AuthoritativePosition { get; private set; }
        /// <summary>
        /// Set by RpcCorrect and RpcTeleport, and it stays true until ConsumeCorrection is called.
        /// </summary>
        public bool HasCorrection { get; private set; }
        public float Yaw => yaw;
        public float Pitch => pitch;
        public Vector3 ServerPosition => ToVector3(serverState.Position);
        public MoveState ServerMoveState => serverState;
        /// <summary>
        /// Settings with walk and run speed multiplied by the trauma factor for the current
        /// TraumaMask; the other fields are read from Settings unchanged. For example, if
        /// SpeedMultiplier returned 0.5, a WalkSpeed of 4 would become 2. ServerTick reads this on
        /// every step, so a TraumaMask change set by ServerPushBody takes effect at the next step.
        /// </summary>
        public MoveSettings MovementSettings
        {
            get
            {
                MoveSettings s = Settings;
                float m = TraumaSystem.SpeedMultiplier(TraumaMask);
                s.WalkSpeed *= m;
                s.RunSpeed *= m;
                return s;
            }
        }
        /// <summary>
        /// Always false on a client, because serverInput is only filled on the server.
        /// </summary>
        public bool ServerRunning => isServer && serverInput.Run;
        /// <summary>
        /// Owner-side inventory view, filled by RpcInventory. The arrays are index-aligned by slot:
        /// item id, stack count and loaded amount.
        /// </summary>
        public uint InvVersion;
        public string[] InvItemIds = System.Array.Empty<string>();
        public int[] InvCounts = System.Array.Empty<int>();
        public int[] InvLoaded = System.Array.Empty<int>();
        /// <summary>
        /// Five quick slots, each holding an inventory slot index. QuickSlotAt returns -1 for an
        /// index outside the array.
        /// </summary>
        public int[] InvQuick = new int[5];
        public float InvWeight;
        public int Currency;
        /// <summary>
        /// Capacity and weight limit are worked out from the item ids held, through InventoryData,
        /// so the items carried set these values.
        /// </summary>
        public int InvCapacity => InventoryData.CapacityForItemIds(InvItemIds);
        public float InvMaxWeight => InventoryData.MaxWeightForItemIds(InvItemIds);
        /// <summary>
        /// Static event shared by every PlayerNet. Handlers receive the instance whose inventory
        /// just changed.
        /// </summary>
        public static event System.Action<PlayerNet> InventoryUpdated;
        /// <summary>
        /// These accessors check bounds and return a neutral value instead of throwing. A null
        /// array or an index past the end gives an empty string, 0, 0 or -1. For example,
        /// InventoryCountAt(7) with a 5-slot array returns 0.
        /// </summary>
        public string InventoryItemAt(int slot) => InvItemIds == null || slot < 0 || slot >= InvItemIds.Length ? string.Empty : (InvItemIds[slot] ?? string.Empty);
        public int InventoryCountAt(int slot) => InvCounts == null || slot < 0 || slot >= InvCounts.Length ? 0 : InvCounts[slot];
        public int InventoryLoadedAt(int slot) => InvLoaded == null || slot < 0 || slot >= InvLoaded.Length ? 0 : InvLoaded[slot];
        public int QuickSlotAt(int quickIndex) => InvQuick == null || quickIndex < 0 || quickIndex >= InvQuick.Length ? -1 : InvQuick[quickIndex];

        /// <summary>
        /// Overwrites any inspector value of Settings with MoveSettings.Default when the object
        /// wakes.
        /// </summary>
        private void Awake()
        {
            Settings = MoveSettings.Default;
        }

        /// <summary>
        /// Server-side spawn setup. Name, id and role go through the Network* setters so they
        /// replicate. The transform and serverState are placed at the spawn point facing info.Yaw,
        /// with pitch level.
        /// </summary>
        public void ServerInitialize(PlayerSpawnInfo info)
        {
            NetworkPlayerId = info.PlayerId;
            NetworkDisplayName = string.IsNullOrEmpty(info.DisplayName) ? "Выживший" : info.DisplayName;
            NetworkRole = info.Role;
            yaw = info.Yaw;
            pitch = 0f;
            transform.position = info.Position;
            transform.rotation = Quaternion.Euler(0f, info.Yaw, 0f);
            serverState = MoveState.At(ToVec3(info.Position));
            // Marked grounded so the first simulation step starts on the ground, not in a falling
            // state.
            serverState.Grounded = true;
            // Clears any leftover input and both accumulators, so the first ServerTick does not
            // run catch-up steps or send a snapshot at once.
            serverInput = new MoveInput();
            simAccumulator = 0f;
            broadcastAccumulator = 0f;
        }

        /// <summary>
        /// Tells NetServices the player is ready, after making sure serverState has a position.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            // A squared length under 0.0001, a point within 0.01 units of the origin, is taken to
            // mean no start position was set. serverState is then seeded from the transform, which
            // covers spawns that skipped ServerInitialize.
            if (serverState.Position.LengthSquared < 0.0001f)
            {
                serverState = MoveState.At(ToVec3(transform.position));
            }
            NetServices.PlayerReady?.Invoke(this);
        }

        public override void OnStopServer()
        {
            // The stop notice goes out before base.OnStopServer, while the object is still in its
            // server state.
            NetServices.PlayerStopped?.Invoke(this);
            base.OnStopServer();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Seeds the correction target before any RpcCorrect arrives, then raises ClientSpawned
            // for every client-side instance, local or not.
            AuthoritativePosition = transform.position;
            ClientSpawned?.Invoke(this);
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // Raised only on the owning client, after Mirror marks this object as the local
            // player.
            LocalPlayerStarted?.Invoke(this);
        }

        /// <summary>
        /// Per-frame driver. On a host, both branches run for other players' objects, ServerTick
        /// first and RemoteTick second; a pure client only runs RemoteTick for players it does not
        /// own.
        /// </summary>
        private void Update()
        {
            if (isServer)
            {
                // Brings the shared collision grid up to date before this player's movement is
                // simulated against it. It runs once per player object per frame.
                Zendenia.Core.World.GameWorld.Collision.RebuildIfDirty();
                ServerTick(Time.deltaTime);
            }
            if (isClient && !isLocalPlayer)
            {
                RemoteTick(Time.deltaTime);
            }
        }

        /// <summary>
        /// One server frame for this player: expire stale VR hands, simulate or copy movement, then
        /// broadcast when the interval has passed.
        /// </summary>
        private void ServerTick(float deltaTime)
        {
            // Руки пропадают через 1.5 с после последнего пакета позы.
            if (VrHandsValid && Time.time - lastVrHandPoseTime > 1.5f)
            {
                NetworkVrHandsValid = false;
            }
            // True only for the host's own player, whose movement comes from its transform rather
            // than from commands.
            bool local = isLocalPlayer;
            // A dead player gets cleared input and zero velocity, and the method returns before
            // broadcasting. That is why ServerSetDead sends one last snapshot itself.
            if (IsDead)
            {
                serverInput = new MoveInput();
                serverState.Velocity = Vec3.Zero;
                return;
            }
            if (!local)
            {
                // Frame time is capped at 0.25 s and at most 5 steps run per frame, which is 0.25
                // s of simulation. For example, a 0.4 s stall adds only 0.25 s, which runs as
                // exactly 5 steps. At 60 fps, 0.0167 s is added per frame, so a step runs about
                // every third frame.
                simAccumulator += Mathf.Min(deltaTime, 0.25f);
                int guard = 0;
                while (simAccumulator >= SimStep && guard++ < 5)
                {
                    bool wasGrounded = serverState.Grounded;
                    // Downward speed before the step, kept as a positive number. It is read before
                    // CharacterMover can zero the vertical velocity on touchdown.
                    float fallBefore = serverState.Velocity.Y < 0f ? -serverState.Velocity.Y : 0f;
                    Vec3 before = serverState.Position;
                    // Advances exactly one SimStep using the latest input, trauma-adjusted
                    // settings and the current collision grid.
                    serverState = CharacterMover.Step(serverState, serverInput, MovementSettings, Zendenia.Core.World.GameWorld.Collision.Grid, 0f, SimStep);
                    if (NetServices.MovementBlocker != null)
                    {
                        float radius = MovementSettings.Radius;
                        // The blocker is checked both before and after the step. Only a step from
                        // a free position into a blocked one is undone; a player already inside a
                        // blocked area can still move, and may leave it.
                        bool blockedBefore = NetServices.MovementBlocker(before, radius);
                        bool blockedAfter = NetServices.MovementBlocker(serverState.Position, radius);
                        if (blockedAfter && !blockedBefore)
                        {
                            // Undoing restores the position and clears horizontal velocity only.
                            // Vertical velocity is kept, so falling or jumping goes on.
                            serverState.Position = before;
                            serverState.Velocity.X = 0f;
                            serverState.Velocity.Z = 0f;
                        }
                    }
                    // Приземление после быстрого падения.
                    if (!wasGrounded && serverState.Grounded && fallBefore >= 15.5f)
                    {
                        NetServices.FallLanded?.Invoke(PlayerId, fallBefore);
                    }
                    // Any leftover smaller than one step stays in the accumulator for the next
                    // frame.
                    simAccumulator -= SimStep;
                }
                // The transform is written once after all steps, with yaw only; pitch is kept for
                // snapshots but never rotates the body.
                transform.position = ToVector3(serverState.Position);
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            else
            {
                // Локальный игрок вращается на клиенте: сервер использует его наблюдаемое состояние.
                serverState.Position = ToVec3(transform.position);
                // Grounded is forced true, so the host player's snapshots always report grounded.
                serverState.Grounded = true;
                yaw = transform.eulerAngles.y;
            }

            broadcastAccumulator += deltaTime;
            if (broadcastAccumulator < SnapshotInterval)
            {
                return;
            }
            // Reset to zero instead of subtracting the interval, so the overshoot is lost. With 16
            // ms frames, broadcasts go out every seventh frame, about 0.112 s apart.
            broadcastAccumulator = 0f;
            Vector3 pos = ToVector3(serverState.Position);
            // Sent to every client except the owner, who moves by its own input.
            RpcSnapshot(pos, yaw, pitch, serverState.Grounded);
            // Only a player owned by a remote connection gets a correction. The host's player is
            // skipped, and a server-owned object has no connectionToClient.
            if (!local && connectionToClient != null)
            {
                RpcCorrect(pos, serverState.Grounded);
            }
        }

        /// <summary>
        /// Goes out on Mirror's unreliable channel 1, so snapshots can be lost or reordered. Each
        /// one is stamped with its arrival time, not its send time, and then buffered for
        /// interpolation.
        /// </summary>
        [ClientRpc(channel = 1, includeOwner = false)]
        private void RpcSnapshot(Vector3 position, float snapshotYaw, float snapshotPitch, bool grounded)
        {
            PushSnapshot(NetworkTime.time, position, snapshotYaw, snapshotPitch);
        }

        /// <summary>
        /// Sent on the unreliable channel to the owning connection only. It records the server
        /// position and raises HasCorrection for the owner's own code to act on.
        /// </summary>
        [TargetRpc(channel = 1)]
        private void RpcCorrect(Vector3 position, bool grounded)
        {
            AuthoritativePosition = position;
            HasCorrection = true;
        }

        /// <summary>
        /// Server-side handling of one movement packet from the owner. Checks run in order: not the
        /// host's own player, not dead, at least 4 ms since the last command, a newer sequence, and
        /// finite values. Only then does the packet replace serverInput.
        /// </summary>
        [Command(channel = 1)]
        private void CmdInput(Vector2 move, float sentYaw, float sentPitch, byte buttons, uint sequence)
        {
            // The host's own player takes its movement from the transform in ServerTick, so any
            // command for it is ignored.
            if (isServer && isLocalPlayer)
            {
                return;
            }
            // Мёртвым ввод не применяем.
            if (IsDead)
            {
                return;
            }
            // Commands less than 0.004 s apart in unscaled time are dropped, which caps accepted
            // input at about 250 packets per second.
            if (Time.unscaledTime - lastCommandTime < 0.004f)
            {
                return;
            }
            lastCommandTime = Time.unscaledTime;
            // Sequences must strictly increase. lastSequence is stored before the NaN checks
            // below, so a packet rejected there still uses up its number.
            if (sequence <= lastSequence)
            {
                return;
            }
            lastSequence = sequence;
            if (float.IsNaN(move.x) || float.IsNaN(move.y) || float.IsInfinity(move.x) || float.IsInfinity(move.y))
            {
                return;
            }
            if (float.IsNaN(sentYaw) || float.IsNaN(sentPitch) || float.IsInfinity(sentYaw))
            {
                return;
            }
            // Longer stick vectors are cut to unit length, so a diagonal cannot be faster than a
            // straight push. For example, (1, 1) becomes about (0.707, 0.707), while (0.5, 0) is
            // left alone.
            if (move.sqrMagnitude > 1f)
            {
                move = move.normalized;
            }
            // Сигнал: если игрок даёт реальный ввод движения, то он проснулся
            if (move.sqrMagnitude > 0.01f)
            {
                Sleeping = false;
            }
            serverInput.MoveX = move.x;
            serverInput.MoveZ = move.y;
            // Button bits: 1 run, 2 jump, 4 up, 8 down, 16 crouch. If both 4 and 8 are set, up
            // wins and Up is 1.
            serverInput.Run = (buttons & 1) != 0;
            serverInput.Jump = (buttons & 2) != 0;
            serverInput.Up = (buttons & 4) != 0 ? 1f : (buttons & 8) != 0 ? -1f : 0f;
            serverInput.Crouch = (buttons & 16) != 0;
            // Flight comes from the Flying SyncVar that the server controls, not from the client's
            // bits.
            serverInput.Fly = Flying;
            serverInput.Yaw = sentYaw;
            // The server keeps yaw as sent, without wrapping it into a range, and clamps pitch to
            // ±85 degrees, matching the client's own limit in SendInput.
            yaw = sentYaw;
            pitch = Mathf.Clamp(sentPitch, -85f, 85f);
        }

        /// <summary>
        /// Owner-only entry point. On any other instance the call is dropped before a command is
        /// made.
        /// </summary>
        public void SendVrHandPose(Vector3 rightPos, Quaternion rightRot, Vector3 leftPos, Quaternion leftRot)
        {
            if (!isLocalPlayer)
            {
                return;
            }
            CmdVrHandPose(rightPos, rightRot, leftPos, leftRot);
        }

        /// <summary>
        /// Stores sanitized hand poses into the VR SyncVars and refreshes the 1.5 s validity timer
        /// that ServerTick checks. Poses from a dead player are ignored.
        /// </summary>
        [Command(channel = 1)]
        private void CmdVrHandPose(Vector3 rightPos, Quaternion rightRot, Vector3 leftPos, Quaternion leftRot)
        {
            if (IsDead)
            {
                return;
            }
            NetworkVrRightHandPos = ClampHandPose(rightPos);
            NetworkVrRightHandRot = SafeRotation(rightRot);
            NetworkVrLeftHandPos = ClampHandPose(leftPos);
            NetworkVrLeftHandRot = SafeRotation(leftRot);
            NetworkVrHandsValid = true;
            lastVrHandPoseTime = Time.time;
        }

        /// <summary>
        /// Limits a hand position to a box of ±1.5 on x and z and ±1.2 on y. For example, (2, -3,
        /// 0.5) becomes (1.5, -1.2, 0.5).
        /// </summary>
        private static Vector3 ClampHandPose(Vector3 value) =>
            new Vector3(Mathf.Clamp(value.x, -1.5f, 1.5f), Mathf.Clamp(value.y, -1.2f, 1.2f), Mathf.Clamp(value.z, -1.5f, 1.5f));

        /// <summary>
        /// Returns identity if any component is NaN or infinite. Otherwise it returns the
        /// normalized quaternion, so a stored rotation always has unit length.
        /// </summary>
        private static Quaternion SafeRotation(Quaternion value)
        {
            // Поворот с NaN/Inf заменяем единичным.
            if (float.IsNaN(value.x) || float.IsNaN(value.y) || float.IsNaN(value.z) || float.IsNaN(value.w))
            {
                return Quaternion.identity;
            }
            if (float.IsInfinity(value.x) || float.IsInfinity(value.y) || float.IsInfinity(value.z) || float.IsInfinity(value.w))
            {
                return Quaternion.identity;
            }
            return value.normalized;
        }

        /// <summary>
        /// Positions a player this client does not own. It samples the snapshot buffer at
        /// NetworkTime minus 0.1 s and does nothing until the first snapshot arrives.
        /// </summary>
        private void RemoteTick(float deltaTime)
        {
            double renderTime = NetworkTime.time - InterpolationDelay;
            if (!Sample(renderTime, out Vector3 position, out float outYaw, out float outPitch))
            {
                return;
            }
            // Exponential smoothing that does not depend on frame rate. At 60 fps, dt is 0.0167 s
            // and the factor is 1 − e^(−0.333) ≈ 0.28, so the body closes about 28% of the gap
            // each frame. Rotation snaps to the sampled yaw.
            transform.position = Vector3.Lerp(transform.position, position, 1f - Mathf.Exp(-20f * deltaTime));
            transform.rotation = Quaternion.Euler(0f, outYaw, 0f);
            yaw = outYaw;
            pitch = outPitch;
        }

        /// <summary>
        /// Owner-side input send. Yaw is wrapped into [0, 360) and pitch clamped to ±85 degrees
        /// before sending. The sequence is incremented before the call, so the first command
        /// carries 1, which is more than the server's starting value of 0.
        /// </summary>
        public void SendInput(Vector2 move, float newYaw, float newPitch, byte buttons)
        {
            yaw = NormalizeAngle(newYaw);
            pitch = Mathf.Clamp(newPitch, -85f, 85f);
            lastSequence++;
            CmdInput(move, yaw, pitch, buttons, lastSequence);
        }

        /// <summary>
        /// Updates the local view angles only. Nothing is sent until the next SendInput.
        /// </summary>
        public void SetLook(float newYaw, float newPitch)
        {
            yaw = NormalizeAngle(newYaw);
            pitch = Mathf.Clamp(newPitch, -85f, 85f);
        }

        /// <summary>
        /// Client code calls this after applying AuthoritativePosition; until then HasCorrection
        /// stays true.
        /// </summary>
        public void ConsumeCorrection()
        {
            HasCorrection = false;
        }

        [Command]
        private void CmdChat(string text)
        {
            // Empty or whitespace-only text is dropped on the server before it reaches the chat
            // handler.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            NetServices.ChatHandler?.Invoke(this, text);
        }

        /// <summary>
        /// Owner-only. No command is made from another player's instance.
        /// </summary>
        public void SendChat(string text)
        {
            if (!isLocalPlayer)
            {
                return;
            }
            CmdChat(text);
        }

        /// <summary>
        /// Server-side notice that the intro was seen; the handler gets this player and no payload.
        /// </summary>
        [Command] private void CmdIntroSeen() { NetServices.IntroSeenHandler?.Invoke(this); }
        public void SendIntroSeen() { if (isLocalPlayer) CmdIntroSeen(); }

        // Инвентарь, вес и валюта уходят только владельцу.
        [TargetRpc]
        private void RpcInventory(string[] ids, int[] counts, int[] loaded, int[] quick, uint version, float weight, int currency)
        {
            // A null array from the wire is replaced with an empty one, or with a fresh array of
            // five zeros for quick slots, so the accessors always have an array. InventoryUpdated
            // fires only after every field is written.
            InvItemIds = ids ?? System.Array.Empty<string>();
            InvCounts = counts ?? System.Array.Empty<int>();
            InvLoaded = loaded ?? System.Array.Empty<int>();
            InvQuick = quick ?? new int[5];
            InvVersion = version;
            InvWeight = weight;
            Currency = currency;
            InventoryUpdated?.Invoke(this);
        }

        /// <summary>
        /// Marked [Server], so Mirror refuses to run it while no server is active. The TargetRpc
        /// has no connection argument, so it goes to this object's owner.
        /// </summary>
        [Server]
        public void ServerPushInventory(string[] ids, int[] counts, int[] loaded, int[] quick, uint version, float weight, int currency)
        {
            RpcInventory(ids, counts, loaded, quick, version, weight, currency);
        }

        /// <summary>
        /// The command and Send pairs from here on all follow one pattern. The owner-only Send
        /// method runs the command, and on the server the command passes the sending PlayerNet and
        /// its arguments unchanged to the matching NetServices handler, or does nothing if that
        /// handler is null.
        /// </summary>
        [Command] private void CmdInventoryRequest() { NetServices.InventoryRequestHandler?.Invoke(this); }
        public void SendInventoryRequest() { if (isLocalPlayer) CmdInventoryRequest(); }

        /// <summary>
        /// expectedVersion travels with the move, so the handler can compare it with the current
        /// inventory version, such as InvVersion on the client.
        /// </summary>
        [Command] private void CmdMoveItem(int from, int to, int count, uint expectedVersion) { NetServices.MoveItemHandler?.Invoke(this, from, to, count, expectedVersion); }
        public void SendMoveItem(int from, int to, int count, uint expectedVersion) { if (isLocalPlayer) CmdMoveItem(from, to, count, expectedVersion); }

        [Command] private void CmdUseItem(int slot) { NetServices.UseItemHandler?.Invoke(this, slot); }
        public void SendUseItem(int slot) { if (isLocalPlayer) CmdUseItem(slot); }

        [Command] private void CmdQuickSlot(int slot, int quickIndex) { NetServices.QuickSlotHandler?.Invoke(this, slot, quickIndex); }
        public void SendQuickSlot(int slot, int quickIndex) { if (isLocalPlayer) CmdQuickSlot(slot, quickIndex); }

        [Command] private void CmdSelectQuick(int quickIndex) { NetServices.QuickSelectHandler?.Invoke(this, quickIndex); }
        public void SendSelectQuick(int quickIndex) { if (isLocalPlayer) CmdSelectQuick(quickIndex); }

        /// <summary>
        /// aimDir is sent as-is. This layer does not normalize or check it.
        /// </summary>
        [Command] private void CmdDropItem(int slot, int count, Vector3 aimDir) { NetServices.DropItemHandler?.Invoke(this, slot, count, aimDir); }
        public void SendDropItem(int slot, int count, Vector3 aimDir) { if (isLocalPlayer) CmdDropItem(slot, count, aimDir); }

        /// <summary>
        /// netId names the world object to pick up; no lookup happens here.
        /// </summary>
        [Command] private void CmdPickupItem(uint netId) { NetServices.PickupItemHandler?.Invoke(this, netId); }
        public void SendPickupItem(uint netId) { if (isLocalPlayer) CmdPickupItem(netId); }

        [Command] private void CmdWorldItemsRequest() { NetServices.WorldItemsRequestHandler?.Invoke(this); }
        public void SendWorldItemsRequest() { if (isLocalPlayer) CmdWorldItemsRequest(); }

        [Command] private void CmdHouseRequest() { NetServices.HouseRequestHandler?.Invoke(this); }
        public void SendHouseRequest() { if (isLocalPlayer) CmdHouseRequest(); }

        /// <summary>
        /// The door item id is turned from null into an empty string twice: on the client before
        /// sending, and again on the server, where a received string can still be null.
        /// </summary>
        [Command] private void CmdClaimDoor(uint buildingId, int doorwayIndex, string doorItemId) { NetServices.ClaimDoorHandler?.Invoke(this, buildingId, doorwayIndex, doorItemId ?? string.Empty); }
        public void SendClaimDoor(uint buildingId, int doorwayIndex, string doorItemId) { if (isLocalPlayer) CmdClaimDoor(buildingId, doorwayIndex, doorItemId ?? string.Empty); }

        [Command] private void CmdToggleDoor(int houseId, bool open) { NetServices.ToggleDoorHandler?.Invoke(this, houseId, open); }
        public void SendToggleDoor(int houseId, bool open) { if (isLocalPlayer) CmdToggleDoor(houseId, open); }

        /// <summary>
        /// Null item ids are turned into empty strings on both sides. Position and yaw pass through
        /// without range checks.
        /// </summary>
        [Command] private void CmdPlaceHouseItem(int houseId, string itemId, UnityEngine.Vector3 position, float yaw) { NetServices.PlaceHouseItemHandler?.Invoke(this, houseId, itemId ?? string.Empty, position, yaw); }
        public void SendPlaceHouseItem(int houseId, string itemId, UnityEngine.Vector3 position, float yaw) { if (isLocalPlayer) CmdPlaceHouseItem(houseId, itemId ?? string.Empty, position, yaw); }

        [Command] private void CmdOpenContainer(int houseId, int containerId) { NetServices.OpenContainerHandler?.Invoke(this, houseId, containerId); }
        public void SendOpenContainer(int houseId, int containerId) { if (isLocalPlayer) CmdOpenContainer(houseId, containerId); }
        /// <summary>
        /// direction, slot and count are passed through as raw integers; their meaning and limits
        /// belong to the container handler.
        /// </summary>
        [Command] private void CmdContainerTransfer(int houseId, int containerId, int direction, int slot, int count, uint expectedVersion) { NetServices.ContainerTransferHandler?.Invoke(this, houseId, containerId, direction, slot, count, expectedVersion); }
        public void SendContainerTransfer(int houseId, int containerId, int direction, int slot, int count, uint expectedVersion) { if (isLocalPlayer) CmdContainerTransfer(houseId, containerId, direction, slot, count, expectedVersion); }

        [Command] private void CmdBarrelTake(int houseId, int structureId) { NetServices.BarrelTakeHandler?.Invoke(this, houseId, structureId); }
        public void SendBarrelTake(int houseId, int structureId) { if (isLocalPlayer) CmdBarrelTake(houseId, structureId); }

        [Command] private void CmdOpenStall(int houseId, int structureId) { NetServices.OpenStallHandler?.Invoke(this, houseId, structureId); }
        public void SendOpenStall(int houseId, int structureId) { if (isLocalPlayer) CmdOpenStall(houseId, structureId); }
        /// <summary>
        /// The stall listing carries both a stall slot and an inventory slot, plus price and
        /// currency id. A null currency id is turned into an empty string on both sides.
        /// </summary>
        [Command] private void CmdStallList(int houseId, int structureId, int stallSlot, int inventorySlot, int count, int price, string currencyId) { NetServices.StallListHandler?.Invoke(this, houseId, structureId, stallSlot, inventorySlot, count, price, currencyId ?? string.Empty); }
        public void SendStallList(int houseId, int structureId, int stallSlot, int inventorySlot, int count, int price, string currencyId) { if (isLocalPlayer) CmdStallList(houseId, structureId, stallSlot, inventorySlot, count, price, currencyId ?? string.Empty); }
        [Command] private void CmdStallUnlist(int houseId, int structureId, int stallSlot) { NetServices.StallUnlistHandler?.Invoke(this, houseId, structureId, stallSlot); }
        public void SendStallUnlist(int houseId, int structureId, int stallSlot) { if (isLocalPlayer) CmdStallUnlist(houseId, structureId, stallSlot); }
        /// <summary>
        /// expectedVersion is carried as in the inventory move, so the buy handler can check which
        /// state the buyer saw.
        /// </summary>
        [Command] private void CmdStallBuy(int houseId, int structureId, int stallSlot, uint expectedVersion) { NetServices.StallBuyHandler?.Invoke(this, houseId, structureId, stallSlot, expectedVersion); }
        public void SendStallBuy(int houseId, int structureId, int stallSlot, uint expectedVersion) { if (isLocalPlayer) CmdStallBuy(houseId, structureId, stallSlot, expectedVersion); }
        [Command] private void CmdStallCollect(int houseId) { NetServices.StallCollectHandler?.Invoke(this, houseId); }
        public void SendStallCollect(int houseId) { if (isLocalPlayer) CmdStallCollect(houseId); }

        /// <summary>
        /// action is a raw byte; no values are checked here.
        /// </summary>
        [Command] private void CmdModuleAction(int houseId, int structureId, byte action) { NetServices.ModuleActionHandler?.Invoke(this, houseId, structureId, action); }
        public void SendModuleAction(int houseId, int structureId, byte action) { if (isLocalPlayer) CmdModuleAction(houseId, structureId, action); }

        [Command] private void CmdDoorAttack(int houseId) { NetServices.DoorAttackHandler?.Invoke(this, houseId); }
        public void SendDoorAttack(int houseId) { if (isLocalPlayer) CmdDoorAttack(houseId); }

        /// <summary>
        /// The aim angles are sent straight from the caller, without the wrapping or clamping
        /// SendInput applies.
        /// </summary>
        [Command] private void CmdAttack(int quickIndex, float aimYaw, float aimPitch) { NetServices.AttackHandler?.Invoke(this, quickIndex, aimYaw, aimPitch); }
        public void SendAttack(int quickIndex, float aimYaw, float aimPitch) { if (isLocalPlayer) CmdAttack(quickIndex, aimYaw, aimPitch); }
        [Command] private void CmdReload(int quickIndex) { NetServices.ReloadHandler?.Invoke(this, quickIndex); }
        public void SendReload(int quickIndex) { if (isLocalPlayer) CmdReload(quickIndex); }

        [Command] private void CmdCraftOpen() { NetServices.CraftOpenHandler?.Invoke(this); }
        public void SendCraftOpen() { if (isLocalPlayer) CmdCraftOpen(); }
        /// <summary>
        /// A null recipe id becomes an empty string before sending and again on the server.
        /// </summary>
        [Command] private void CmdCraft(string recipeId) { NetServices.CraftHandler?.Invoke(this, recipeId ?? string.Empty); }
        public void SendCraft(string recipeId) { if (isLocalPlayer) CmdCraft(recipeId ?? string.Empty); }

        [Command] private void CmdPartyAction(int op, int targetId) { NetServices.PartyActionHandler?.Invoke(this, op, targetId); }
        /// <summary>
        /// targetId defaults to 0 for party operations that need no target.
        /// </summary>
        public void SendPartyAction(int op, int targetId = 0) { if (isLocalPlayer) CmdPartyAction(op, targetId); }
        [Command] private void CmdPartyStateRequest() { NetServices.PartyStateRequestHandler?.Invoke(this); }
        public void SendPartyStateRequest() { if (isLocalPlayer) CmdPartyStateRequest(); }

        [Command] private void CmdTradersRequest() { NetServices.TradersRequestHandler?.Invoke(this); }
        public void SendTradersRequest() { if (isLocalPlayer) CmdTradersRequest(); }
        /// <summary>
        /// Trader commands name the trader by network id; slot and count are not checked at this
        /// layer.
        /// </summary>
        [Command] private void CmdTradeOpen(uint traderNetId) { NetServices.TradeOpenHandler?.Invoke(this, traderNetId); }
        public void SendTradeOpen(uint traderNetId) { if (isLocalPlayer) CmdTradeOpen(traderNetId); }
        [Command] private void CmdTradeBuy(uint traderNetId, int slot, int count) { NetServices.TradeBuyHandler?.Invoke(this, traderNetId, slot, count); }
        public void SendTradeBuy(uint traderNetId, int slot, int count) { if (isLocalPlayer) CmdTradeBuy(traderNetId, slot, count); }
        [Command] private void CmdTradeSell(uint traderNetId, int inventorySlot, int count) { NetServices.TradeSellHandler?.Invoke(this, traderNetId, inventorySlot, count); }
        public void SendTradeSell(uint traderNetId, int inventorySlot, int count) { if (isLocalPlayer) CmdTradeSell(traderNetId, inventorySlot, count); }
        [Command] private void CmdTradeClose() { NetServices.TradeCloseHandler?.Invoke(this); }
        public void SendTradeClose() { if (isLocalPlayer) CmdTradeClose(); }

        /// <summary>
        /// Sent as a standalone network message through NetworkClient rather than as a command, so
        /// it is not tied to this object's authority and goes out over the client's connection.
        /// </summary>
        public void SendGateInteract(int gateId)
        {
            NetworkClient.Send(new Messages.GateInteractMessage { GateId = gateId });
        }

        /// <summary>
        /// Message-based sends, like the ones below, are dropped on non-local instances and for ids
        /// of zero or less.
        /// </summary>
        public void SendNpcInteract(int npcId, byte action)
        {
            if (!isLocalPlayer || npcId <= 0)
            {
                return;
            }
            NetworkClient.Send(new Messages.NpcInteractMessage { NpcId = npcId, Action = action });
        }

        public void SendJoinFaction(byte factionId)
        {
            if (!isLocalPlayer)
            {
                return;
            }
            NetworkClient.Send(new Messages.JoinFactionMessage { FactionId = factionId });
        }

        public void SendQuestRequest(int npcId)
        {
            if (!isLocalPlayer || npcId <= 0)
            {
                return;
            }
            NetworkClient.Send(new Messages.QuestRequestMessage { NpcId = npcId });
        }

        /// <summary>
        /// Quest ids are bytes, and 0 is filtered out before sending.
        /// </summary>
        public void SendQuestAccept(byte questId)
        {
            if (!isLocalPlayer || questId == 0)
            {
                return;
            }
            NetworkClient.Send(new Messages.QuestAcceptMessage { QuestId = questId });
        }

        public void SendQuestTurnIn(int npcId)
        {
            if (!isLocalPlayer || npcId <= 0)
            {
                return;
            }
            NetworkClient.Send(new Messages.QuestTurnInMessage { NpcId = npcId });
        }

        /// <summary>
        /// slot defaults to 0 when only a channel is tuned.
        /// </summary>
        public void SendRadioTune(byte channel, byte slot = 0)
        {
            if (!isLocalPlayer)
            {
                return;
            }
            NetworkClient.Send(new Messages.RadioTuneMessage { Channel = channel, Slot = slot });
        }

        /// <summary>
        /// Null or empty text is dropped before sending; whitespace-only text is still sent.
        /// </summary>
        public void SendRadioChat(string text)
        {
            if (!isLocalPlayer || string.IsNullOrEmpty(text))
            {
                return;
            }
            NetworkClient.Send(new Messages.RadioChatInputMessage { Text = text });
        }

        /// <summary>
        /// Cache ids of zero or less are dropped on the client.
        /// </summary>
        public void SendCacheOpen(int cacheId)
        {
            if (!isLocalPlayer || cacheId <= 0)
            {
                return;
            }
            NetworkClient.Send(new Messages.CacheOpenMessage { CacheId = cacheId });
        }

        /// <summary>
        /// The slot is sent without a range check on the client.
        /// </summary>
        public void SendNoteRead(int slot)
        {
            if (!isLocalPlayer)
            {
                return;
            }
            NetworkClient.Send(new Messages.NoteReadRequestMessage { Slot = slot });
        }

        /// <summary>
        /// The respawn request only reaches the handler; IsDead is changed through ServerSetDead,
        /// not here.
        /// </summary>
        [Command] private void CmdRespawn() { NetServices.RespawnHandler?.Invoke(this); }
        public void SendRespawn() { if (isLocalPlayer) CmdRespawn(); }

        /// <summary>
        /// Owner-only stats update. Every field is replaced together, then LocalStateUpdated fires
        /// once, so listeners see a consistent set.
        /// </summary>
        [TargetRpc]
        private void RpcBody(float hp, float food, float fatigue, float warmth, float morale, float illness, float wet, float suspicion, byte traumaMask)
        {
            Hp = hp;
            Food = food;
            Fatigue = fatigue;
            Warmth = warmth;
            Morale = morale;
            Illness = illness;
            Wet = wet;
            Suspicion = suspicion;
            TraumaMask = traumaMask;
            LocalStateUpdated?.Invoke(this);
        }

        /// <summary>
        /// The server itself keeps only TraumaMask, because MovementSettings needs it during server
        /// steps. The other stats go only to the owner, with defaults of 60 morale and zero for
        /// illness, wetness, suspicion and trauma.
        /// </summary>
        [Server]
        public void ServerPushBody(float hp, float food, float fatigue, float warmth, float morale = 60f,
            float illness = 0f, float wet = 0f, float suspicion = 0f, byte traumaMask = 0)
        {
            TraumaMask = traumaMask;
            RpcBody(hp, food, fatigue, warmth, morale, illness, wet, suspicion, traumaMask);
        }

        /// <summary>
        /// Marked [Server]. The IsDead flag is replicated either way. Reviving only clears the
        /// flag. Dying also clears input and velocity and sends one final snapshot at the current
        /// transform, because ServerTick sends no more snapshots while the player is dead.
        /// </summary>
        [Server]
        public void ServerSetDead(bool dead)
        {
            NetworkIsDead = dead;
            if (!dead)
            {
                return;
            }
            serverInput = new MoveInput();
            serverState.Velocity = Vec3.Zero;
            // RpcSnapshot excludes the owner, so this final grounded sample reaches only the other
            // clients.
            RpcSnapshot(transform.position, yaw, pitch, true);
        }

        [Server]
        public void ServerSetRole(byte role)
        {
            NetworkRole = role;
        }

        [Server]
        public void ServerSetRevealIds(bool value)
        {
            NetworkRevealIds = value;
        }

        /// <summary>
        /// Also writes serverInput.Fly at once, so flight changes on the next step instead of
        /// waiting for the next CmdInput.
        /// </summary>
        [Server]
        public void ServerSetFlying(bool value)
        {
            NetworkFlying = value;
            serverInput.Fly = value;
        }

        [Server]
        public void ServerSetGod(bool value)
        {
            NetworkGodMode = value;
        }

        /// <summary>
        /// Rebuilds serverState at the target marked airborne, so the mover looks for ground from
        /// there. It then moves the server transform and tells every client, including the owner,
        /// through RpcTeleport.
        /// </summary>
        [Server]
        public void ServerTeleport(Vector3 position)
        {
            serverState = MoveState.At(ToVec3(position));
            serverState.Grounded = false;
            transform.position = position;
            RpcTeleport(position);
        }

        /// <summary>
        /// On each client, moves the transform at once and sets a correction. For the owner, that
        /// correction carries the new position.
        /// </summary>
        [ClientRpc]
        private void RpcTeleport(Vector3 position)
        {
            transform.position = position;
            AuthoritativePosition = position;
            HasCorrection = true;
        }

        /// <summary>
        /// Writes at snapshotHead and advances it modulo 24, so once 24 snapshots are stored each
        /// new one overwrites the oldest. On the very first snapshot the transform jumps to the
        /// position, so a remote player does not slide over from where it spawned.
        /// </summary>
        private void PushSnapshot(double time, Vector3 position, float snapshotYaw, float snapshotPitch)
        {
            snapshots[snapshotHead] = new Snapshot { Time = time, Position = position, Yaw = snapshotYaw, Pitch = snapshotPitch };
            snapshotHead = (snapshotHead + 1) % snapshots.Length;
            if (snapshotCount < snapshots.Length)
            {
                snapshotCount++;
            }
            if (snapshotCount == 1)
            {
                transform.position = position;
            }
        }

        /// <summary>
        /// Returns the interpolated pose at the given time, and false only when no snapshot has
        /// arrived. Before the oldest snapshot it returns the oldest. Between two snapshots it
        /// blends them. After the newest it holds the newest, with no extrapolation.
        /// </summary>
        private bool Sample(double time, out Vector3 position, out float outYaw, out float outPitch)
        {
            position = Vector3.zero;
            outYaw = 0f;
            outPitch = 0f;
            if (snapshotCount == 0)
            {
                return false;
            }
            // Index of the oldest entry. For example, with 24 stored and head at 1, (1 − 24 + 24)
            // % 24 = 1. With 3 stored and head at 3, it is 0.
            int oldest = (snapshotHead - snapshotCount + snapshots.Length) % snapshots.Length;
            if (snapshotCount == 1 || time <= snapshots[oldest].Time)
            {
                Snapshot only = snapshots[oldest];
                position = only.Position;
                outYaw = only.Yaw;
                outPitch = only.Pitch;
                return true;
            }
            // Walks consecutive pairs from oldest to newest and uses the first pair whose later
            // time is at or after the target time.
            for (int i = 0; i < snapshotCount - 1; i++)
            {
                int a = (oldest + i) % snapshots.Length;
                int b = (oldest + i + 1) % snapshots.Length;
                if (snapshots[b].Time < time)
                {
                    continue;
                }
                double span = snapshots[b].Time - snapshots[a].Time;
                // Fraction of the way from a to b. For example, a at 10.0 s, b at 10.1 s and a
                // target of 10.04 s give t = 0.4. If both share a timestamp, which happens when
                // two RPCs arrive in the same frame, t is 1 and b is used.
                float t = span > 0.000001 ? (float)((time - snapshots[a].Time) / span) : 1f;
                position = Vector3.Lerp(snapshots[a].Position, snapshots[b].Position, t);
                // LerpAngle takes the short way around for yaw, so 350 to 10 degrees passes
                // through 0. Pitch, kept within ±85, uses a plain lerp.
                outYaw = Mathf.LerpAngle(snapshots[a].Yaw, snapshots[b].Yaw, t);
                outPitch = Mathf.Lerp(snapshots[a].Pitch, snapshots[b].Pitch, t);
                return true;
            }
            // The target time is past every snapshot, so the newest pose is held until newer data
            // arrives.
            int newest = (snapshotHead - 1 + snapshots.Length) % snapshots.Length;
            position = snapshots[newest].Position;
            outYaw = snapshots[newest].Yaw;
            outPitch = snapshots[newest].Pitch;
            return true;
        }

        /// <summary>
        /// Wraps any finite angle into [0, 360). For example, -30 gives -30 % 360 = -30, then 330;
        /// 725 gives 5.
        /// </summary>
        private static float NormalizeAngle(float angle)
        {
            angle %= 360f;
            if (angle < 0f)
            {
                angle += 360f;
            }
            return angle;
        }

        /// <summary>
        /// True if any of the five quick slots points at an inventory slot with a positive count
        /// holding exactly this item id. An empty or null id always gives false.
        /// </summary>
        public bool HasQuickItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId) || InvItemIds == null)
            {
                return false;
            }
            // The loop always checks five indices; QuickSlotAt returns -1 for any index past a
            // shorter InvQuick, and that index is skipped.
            for (int q = 0; q < 5; q++)
            {
                int slot = QuickSlotAt(q);
                if (slot < 0 || InventoryCountAt(slot) <= 0)
                {
                    continue;
                }
                if (InventoryItemAt(slot) == itemId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Converts between Unity vectors and the core math type component by component, so the
        /// core physics code does not depend on UnityEngine types.
        /// </summary>
        public static Vector3 ToVector3(Vec3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        public static Vec3 ToVec3(Vector3 value)
        {
            return new Vec3(value.x, value.y, value.z);
        }

        /// <summary>
        /// Returns null if the connection is null or has no player identity, or if the identity has
        /// no PlayerNet component, which GetComponent reports as null.
        /// </summary>
        public static PlayerNet FromConnection(NetworkConnectionToClient connection)
        {
            if (connection == null || connection.identity == null)
            {
                return null;
            }
            return connection.identity.GetComponent<PlayerNet>();
        }

        /// <summary>
        /// Static events shared by every instance. ClientSpawned fires on every client for each
        /// player, LocalPlayerStarted only for the owner, and LocalStateUpdated after each RpcBody.
        /// </summary>
        public static event System.Action<PlayerNet> ClientSpawned;
        public static event System.Action<PlayerNet> LocalPlayerStarted;
        public static event System.Action<PlayerNet> LocalStateUpdated;

        // ====== Generated by Unity Mirror Weaver ======
        public override bool Weaved()
        {
            return true;
        }

        /// <summary>
        /// Each Network* property below wraps one SyncVar. The setter hands GeneratedSyncVarSetter
        /// the value and a one-bit mask. Masks run 1, 2, 4 up to 16384 in field order, and must
        /// match the bit tests in SerializeSyncVars and DeserializeSyncVars.
        /// </summary>
        public int NetworkPlayerId
        {
            get { return PlayerId; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref PlayerId, 1UL, null); }
        }

        /// <summary>
        /// Dirty bit 2. ServerInitialize writes through here.
        /// </summary>
        public string NetworkDisplayName
        {
            get { return DisplayName; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref DisplayName, 2UL, null); }
        }

        /// <summary>
        /// Dirty bit 4. ServerInitialize and ServerSetRole write through here.
        /// </summary>
        public byte NetworkRole
        {
            get { return Role; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref Role, 4UL, null); }
        }

        public bool NetworkRevealIds
        {
            get { return RevealIds; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref RevealIds, 8UL, null); }
        }

        /// <summary>
        /// Dirty bit 16. ServerSetFlying writes through here, and CmdInput reads the field.
        /// </summary>
        public bool NetworkFlying
        {
            get { return Flying; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref Flying, 16UL, null); }
        }

        public bool NetworkGodMode
        {
            get { return GodMode; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref GodMode, 32UL, null); }
        }

        /// <summary>
        /// Dirty bits 64, 128 and 256 cover the weapon, held item and active quick slot.
        /// </summary>
        public string NetworkEquippedWeapon
        {
            get { return EquippedWeapon; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref EquippedWeapon, 64UL, null); }
        }

        public string NetworkHeldItem
        {
            get { return HeldItem; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref HeldItem, 128UL, null); }
        }

        public int NetworkActiveQuick
        {
            get { return ActiveQuick; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref ActiveQuick, 256UL, null); }
        }

        /// <summary>
        /// Dirty bit 512. ServerSetDead writes through here.
        /// </summary>
        public bool NetworkIsDead
        {
            get { return IsDead; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref IsDead, 512UL, null); }
        }
        /// <summary>
        /// Dirty bit 1024. CmdVrHandPose sets it true and ServerTick sets it false after 1.5 s
        /// without a pose.
        /// </summary>
        public bool NetworkVrHandsValid
        {
            get { return VrHandsValid; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref VrHandsValid, 1024UL, null); }
        }

        /// <summary>
        /// Dirty bits 2048 to 16384 cover the right and left hand positions and rotations, each
        /// written by CmdVrHandPose.
        /// </summary>
        public Vector3 NetworkVrRightHandPos
        {
            get { return VrRightHandPos; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref VrRightHandPos, 2048UL, null); }
        }

        public Quaternion NetworkVrRightHandRot
        {
            get { return VrRightHandRot; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref VrRightHandRot, 4096UL, null); }
        }

        public Vector3 NetworkVrLeftHandPos
        {
            get { return VrLeftHandPos; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref VrLeftHandPos, 8192UL, null); }
        }

        public Quaternion NetworkVrLeftHandRot
        {
            get { return VrLeftHandRot; }
            [param: System.Runtime.InteropServices.In] set { base.GeneratedSyncVarSetter(value, ref VrLeftHandRot, 16384UL, null); }
        }

        /// <summary>
        /// Server body for CmdInput. The handler registered for it calls this method, with checks
        /// matching CmdInput: not the host's own player, not dead, the 4 ms rate limit, a rising
        /// sequence, finite values, the unit-length cap, and the same button bits. The order
        /// matters, because lastSequence is stored before the NaN checks.
        /// </summary>
        protected void UserCode_CmdInput__Vector2__Single__Single__Byte__UInt32(UnityEngine.Vector2 move, float sentYaw, float sentPitch, byte buttons, uint sequence)
        {
            if (isServer && isLocalPlayer)
            {
                return;
            }
            // Мёртвым ввод не применяем.
            if (IsDead)
            {
                return;
            }
            if (Time.unscaledTime - lastCommandTime < 0.004f)
            {
                return;
            }
            lastCommandTime = Time.unscaledTime;
            if (sequence <= lastSequence)
            {
                return;
            }
            lastSequence = sequence;
            if (float.IsNaN(move.x) || float.IsNaN(move.y) || float.IsInfinity(move.x) || float.IsInfinity(move.y))
            {
                return;
            }
            if (float.IsNaN(sentYaw) || float.IsNaN(sentPitch) || float.IsInfinity(sentYaw))
            {
                return;
            }
            // Stick vectors longer than 1 are normalized, for example (0.8, 0.8) to about (0.707,
            // 0.707). Shorter vectors are kept, so partial stick input stays partial.
            if (move.sqrMagnitude > 1f)
            {
                move = move.normalized;
            }
            // Real movement, a squared length above 0.01 or a stick past about 0.1, wakes a
            // sleeping player.
            if (move.sqrMagnitude > 0.01f)
            {
                Sleeping = false;
            }
            serverInput.MoveX = move.x;
            serverInput.MoveZ = move.y;
            serverInput.Run = (buttons & 1) != 0;
            serverInput.Jump = (buttons & 2) != 0;
            // Bit 4 gives Up = 1 and bit 8 gives Up = -1 only when bit 4 is clear; neither gives
            // 0.
            serverInput.Up = (buttons & 4) != 0 ? 1f : (buttons & 8) != 0 ? -1f : 0f;
            serverInput.Crouch = (buttons & 16) != 0;
            serverInput.Fly = Flying;
            serverInput.Yaw = sentYaw;
            yaw = sentYaw;
            pitch = Mathf.Clamp(sentPitch, -85f, 85f);
        }

        /// <summary>
        /// Server body for CmdVrHandPose. While the player is alive, it clamps and sanitizes both
        /// hands, writes them through the SyncVar setters, sets the valid flag and refreshes the
        /// expiry time.
        /// </summary>
        protected void UserCode_CmdVrHandPose__Vector3__Quaternion__Vector3__Quaternion(UnityEngine.Vector3 rightPos, Quaternion rightRot, UnityEngine.Vector3 leftPos, Quaternion leftRot)
        {
            if (IsDead)
            {
                return;
            }
            NetworkVrRightHandPos = ClampHandPose(rightPos);
            NetworkVrRightHandRot = SafeRotation(rightRot);
            NetworkVrLeftHandPos = ClampHandPose(leftPos);
            NetworkVrLeftHandRot = SafeRotation(leftRot);
            NetworkVrHandsValid = true;
            lastVrHandPoseTime = Time.time;
        }

        /// <summary>
        /// Server body for CmdChat. Whitespace-only text is filtered here before the chat handler
        /// sees it.
        /// </summary>
        protected void UserCode_CmdChat__String(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            NetServices.ChatHandler?.Invoke(this, text);
        }

        protected void UserCode_CmdIntroSeen()
        {
            NetServices.IntroSeenHandler?.Invoke(this);
        }

        /// <summary>
        /// Client body for RpcInventory. Null arrays become empty ones, or five zeros for quick
        /// slots, and InventoryUpdated fires after every field is set.
        /// </summary>
        protected void UserCode_RpcInventory__String_Array__Int32_Array__Int32_Array__Int32_Array__UInt32__Single__Int32(string[] ids, int[] counts, int[] loaded, int[] quick, uint version, float weight, int currency)
        {
            InvItemIds = ids ?? System.Array.Empty<string>();
            InvCounts = counts ?? System.Array.Empty<int>();
            InvLoaded = loaded ?? System.Array.Empty<int>();
            InvQuick = quick ?? new int[5];
            InvVersion = version;
            InvWeight = weight;
            Currency = currency;
            InventoryUpdated?.Invoke(this);
        }

        protected void UserCode_CmdInventoryRequest()
        {
            NetServices.InventoryRequestHandler?.Invoke(this);
        }

        /// <summary>
        /// The server bodies from here on pass their arguments straight through to the NetServices
        /// handler, and do nothing if that handler is null.
        /// </summary>
        protected void UserCode_CmdMoveItem__Int32__Int32__Int32__UInt32(int from, int to, int count, uint expectedVersion)
        {
            NetServices.MoveItemHandler?.Invoke(this, from, to, count, expectedVersion);
        }

        protected void UserCode_CmdUseItem__Int32(int slot)
        {
            NetServices.UseItemHandler?.Invoke(this, slot);
        }

        protected void UserCode_CmdQuickSlot__Int32__Int32(int slot, int quickIndex)
        {
            NetServices.QuickSlotHandler?.Invoke(this, slot, quickIndex);
        }

        protected void UserCode_CmdSelectQuick__Int32(int quickIndex)
        {
            NetServices.QuickSelectHandler?.Invoke(this, quickIndex);
        }

        protected void UserCode_CmdDropItem__Int32__Int32__Vector3(int slot, int count, UnityEngine.Vector3 aimDir)
        {
            NetServices.DropItemHandler?.Invoke(this, slot, count, aimDir);
        }

        protected void UserCode_CmdPickupItem__UInt32(uint netId)
        {
            NetServices.PickupItemHandler?.Invoke(this, netId);
        }

        protected void UserCode_CmdWorldItemsRequest()
        {
            NetServices.WorldItemsRequestHandler?.Invoke(this);
        }

        protected void UserCode_CmdHouseRequest()
        {
            NetServices.HouseRequestHandler?.Invoke(this);
        }

        /// <summary>
        /// The door item id can arrive as null from the wire, so it is turned into an empty string
        /// here.
        /// </summary>
        protected void UserCode_CmdClaimDoor__UInt32__Int32__String(uint buildingId, int doorwayIndex, string doorItemId)
        {
            NetServices.ClaimDoorHandler?.Invoke(this, buildingId, doorwayIndex, doorItemId ?? string.Empty);
        }

        protected void UserCode_CmdToggleDoor__Int32__Boolean(int houseId, bool open)
        {
            NetServices.ToggleDoorHandler?.Invoke(this, houseId, open);
        }

        /// <summary>
        /// A null item id from the wire becomes an empty string; position and yaw pass through.
        /// </summary>
        protected void UserCode_CmdPlaceHouseItem__Int32__String__Vector3__Single(int houseId, string itemId, UnityEngine.Vector3 position, float yaw)
        {
            NetServices.PlaceHouseItemHandler?.Invoke(this, houseId, itemId ?? string.Empty, position, yaw);
        }

        protected void UserCode_CmdOpenContainer__Int32__Int32(int houseId, int containerId)
        {
            NetServices.OpenContainerHandler?.Invoke(this, houseId, containerId);
        }

        protected void UserCode_CmdContainerTransfer__Int32__Int32__Int32__Int32__Int32__UInt32(int houseId, int containerId, int direction, int slot, int count, uint expectedVersion)
        {
            NetServices.ContainerTransferHandler?.Invoke(this, houseId, containerId, direction, slot, count, expectedVersion);
        }

        protected void UserCode_CmdBarrelTake__Int32__Int32(int houseId, int structureId)
        {
            NetServices.BarrelTakeHandler?.Invoke(this, houseId, structureId);
        }

        protected void UserCode_CmdOpenStall__Int32__Int32(int houseId, int structureId)
        {
            NetServices.OpenStallHandler?.Invoke(this, houseId, structureId);
        }

        /// <summary>
        /// A null currency id becomes an empty string before the stall handler is called.
        /// </summary>
        protected void UserCode_CmdStallList__Int32__Int32__Int32__Int32__Int32__Int32__String(int houseId, int structureId, int stallSlot, int inventorySlot, int count, int price, string currencyId)
        {
            NetServices.StallListHandler?.Invoke(this, houseId, structureId, stallSlot, inventorySlot, count, price, currencyId ?? string.Empty);
        }

        protected void UserCode_CmdStallUnlist__Int32__Int32__Int32(int houseId, int structureId, int stallSlot)
        {
            NetServices.StallUnlistHandler?.Invoke(this, houseId, structureId, stallSlot);
        }

        protected void UserCode_CmdStallBuy__Int32__Int32__Int32__UInt32(int houseId, int structureId, int stallSlot, uint expectedVersion)
        {
            NetServices.StallBuyHandler?.Invoke(this, houseId, structureId, stallSlot, expectedVersion);
        }

        protected void UserCode_CmdStallCollect__Int32(int houseId)
        {
            NetServices.StallCollectHandler?.Invoke(this, houseId);
        }

        protected void UserCode_CmdModuleAction__Int32__Int32__Byte(int houseId, int structureId, byte action)
        {
            NetServices.ModuleActionHandler?.Invoke(this, houseId, structureId, action);
        }

        protected void UserCode_CmdDoorAttack__Int32(int houseId)
        {
            NetServices.DoorAttackHandler?.Invoke(this, houseId);
        }

        protected void UserCode_CmdAttack__Int32__Single__Single(int quickIndex, float aimYaw, float aimPitch)
        {
            NetServices.AttackHandler?.Invoke(this, quickIndex, aimYaw, aimPitch);
        }

        protected void UserCode_CmdReload__Int32(int quickIndex)
        {
            NetServices.ReloadHandler?.Invoke(this, quickIndex);
        }

        protected void UserCode_CmdCraftOpen()
        {
            NetServices.CraftOpenHandler?.Invoke(this);
        }

        /// <summary>
        /// A null recipe id becomes an empty string before the craft handler is called.
        /// </summary>
        protected void UserCode_CmdCraft__String(string recipeId)
        {
            NetServices.CraftHandler?.Invoke(this, recipeId ?? string.Empty);
        }

        protected void UserCode_CmdPartyAction__Int32__Int32(int op, int targetId)
        {
            NetServices.PartyActionHandler?.Invoke(this, op, targetId);
        }

        protected void UserCode_CmdPartyStateRequest()
        {
            NetServices.PartyStateRequestHandler?.Invoke(this);
        }

        protected void UserCode_CmdTradersRequest()
        {
            NetServices.TradersRequestHandler?.Invoke(this);
        }

        protected void UserCode_CmdTradeOpen__UInt32(uint traderNetId)
        {
            NetServices.TradeOpenHandler?.Invoke(this, traderNetId);
        }

        protected void UserCode_CmdTradeBuy__UInt32__Int32__Int32(uint traderNetId, int slot, int count)
        {
            NetServices.TradeBuyHandler?.Invoke(this, traderNetId, slot, count);
        }

        protected void UserCode_CmdTradeSell__UInt32__Int32__Int32(uint traderNetId, int inventorySlot, int count)
        {
            NetServices.TradeSellHandler?.Invoke(this, traderNetId, inventorySlot, count);
        }

        protected void UserCode_CmdTradeClose()
        {
            NetServices.TradeCloseHandler?.Invoke(this);
        }

        protected void UserCode_CmdRespawn()
        {
            NetServices.RespawnHandler?.Invoke(this);
        }

        /// <summary>
        /// Client body for RpcBody. All nine stats are replaced and then LocalStateUpdated fires,
        /// including TraumaMask, which feeds MovementSettings on the owner.
        /// </summary>
        protected void UserCode_RpcBody__Single__Single__Single__Single__Single__Single__Single__Single__Byte(float hp, float food, float fatigue, float warmth, float morale, float illness, float wet, float suspicion, byte traumaMask)
        {
            Hp = hp;
            Food = food;
            Fatigue = fatigue;
            Warmth = warmth;
            Morale = morale;
            Illness = illness;
            Wet = wet;
            Suspicion = suspicion;
            TraumaMask = traumaMask;
            LocalStateUpdated?.Invoke(this);
        }

        /// <summary>
        /// Client body for RpcSnapshot. The grounded flag is read off the wire, but only time,
        /// position, yaw and pitch go into the buffer.
        /// </summary>
        protected void UserCode_RpcSnapshot__Vector3__Single__Single__Boolean(UnityEngine.Vector3 position, float snapshotYaw, float snapshotPitch, bool grounded)
        {
            PushSnapshot(NetworkTime.time, position, snapshotYaw, snapshotPitch);
        }

        /// <summary>
        /// Client body for RpcTeleport. The transform snaps at once and a correction is raised with
        /// the new position.
        /// </summary>
        protected void UserCode_RpcTeleport__Vector3(UnityEngine.Vector3 position)
        {
            transform.position = position;
            AuthoritativePosition = position;
            HasCorrection = true;
        }

        /// <summary>
        /// Client body for RpcCorrect. It stores the position and sets HasCorrection for later use.
        /// </summary>
        protected void UserCode_RpcCorrect__Vector3__Boolean(UnityEngine.Vector3 position, bool grounded)
        {
            AuthoritativePosition = position;
            HasCorrection = true;
        }

        /// <summary>
        /// Mirror calls these static handlers with the receiving object and a reader. Each one
        /// refuses to run, and logs an error, if its side of the network is not active. It then
        /// reads the arguments in declared order and calls the matching body. The read order must
        /// match how the sender wrote them.
        /// </summary>
        protected static void InvokeUserCode_CmdInput__Vector2__Single__Single__Byte__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdInput called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdInput__Vector2__Single__Single__Byte__UInt32(reader.ReadVector2(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadByte(), reader.ReadVarUInt());
        }

        /// <summary>
        /// Reads two position and rotation pairs in right-then-left order, as CmdVrHandPose
        /// declares them.
        /// </summary>
        protected static void InvokeUserCode_CmdVrHandPose__Vector3__Quaternion__Vector3__Quaternion(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdVrHandPose called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdVrHandPose__Vector3__Quaternion__Vector3__Quaternion(reader.ReadVector3(), reader.ReadQuaternion(), reader.ReadVector3(), reader.ReadQuaternion());
        }

        protected static void InvokeUserCode_CmdChat__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdChat called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdChat__String(reader.ReadString());
        }

        protected static void InvokeUserCode_CmdIntroSeen(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdIntroSeen called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdIntroSeen();
        }

        /// <summary>
        /// TargetRpc handlers check NetworkClient.active rather than NetworkServer.active, because
        /// they run on the receiving client. The four arrays are read before version, weight and
        /// currency.
        /// </summary>
        protected static void InvokeUserCode_RpcInventory__String_Array__Int32_Array__Int32_Array__Int32_Array__UInt32__Single__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC RpcInventory called on server.");
                return;
            }
            ((PlayerNet)obj).UserCode_RpcInventory__String_Array__Int32_Array__Int32_Array__Int32_Array__UInt32__Single__Int32(GeneratedNetworkCode.ReadStringArray(reader), GeneratedNetworkCode.ReadIntArray(reader), GeneratedNetworkCode.ReadIntArray(reader), GeneratedNetworkCode.ReadIntArray(reader), reader.ReadVarUInt(), reader.ReadFloat(), reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdInventoryRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdInventoryRequest called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdInventoryRequest();
        }

        /// <summary>
        /// Integers use variable-length encoding, VarInt for signed and VarUInt for unsigned values
        /// such as expectedVersion and network ids, so the reader must use the same form the writer
        /// used.
        /// </summary>
        protected static void InvokeUserCode_CmdMoveItem__Int32__Int32__Int32__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMoveItem called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdMoveItem__Int32__Int32__Int32__UInt32(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarUInt());
        }

        protected static void InvokeUserCode_CmdUseItem__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdUseItem called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdUseItem__Int32(reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdQuickSlot__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdQuickSlot called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdQuickSlot__Int32__Int32(reader.ReadVarInt(), reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdSelectQuick__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSelectQuick called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdSelectQuick__Int32(reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdDropItem__Int32__Int32__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDropItem called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdDropItem__Int32__Int32__Vector3(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVector3());
        }

        protected static void InvokeUserCode_CmdPickupItem__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdPickupItem called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdPickupItem__UInt32(reader.ReadVarUInt());
        }

        protected static void InvokeUserCode_CmdWorldItemsRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdWorldItemsRequest called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdWorldItemsRequest();
        }

        protected static void InvokeUserCode_CmdHouseRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdHouseRequest called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdHouseRequest();
        }

        /// <summary>
        /// Reads the building id as unsigned, the doorway as signed, then the string, which may
        /// come back null.
        /// </summary>
        protected static void InvokeUserCode_CmdClaimDoor__UInt32__Int32__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdClaimDoor called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdClaimDoor__UInt32__Int32__String(reader.ReadVarUInt(), reader.ReadVarInt(), reader.ReadString());
        }

        protected static void InvokeUserCode_CmdToggleDoor__Int32__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdToggleDoor called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdToggleDoor__Int32__Boolean(reader.ReadVarInt(), reader.ReadBool());
        }

        protected static void InvokeUserCode_CmdPlaceHouseItem__Int32__String__Vector3__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdPlaceHouseItem called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdPlaceHouseItem__Int32__String__Vector3__Single(reader.ReadVarInt(), reader.ReadString(), reader.ReadVector3(), reader.ReadFloat());
        }

        protected static void InvokeUserCode_CmdOpenContainer__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdOpenContainer called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdOpenContainer__Int32__Int32(reader.ReadVarInt(), reader.ReadVarInt());
        }

        /// <summary>
        /// Reads five signed integers followed by the unsigned expected version.
        /// </summary>
        protected static void InvokeUserCode_CmdContainerTransfer__Int32__Int32__Int32__Int32__Int32__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdContainerTransfer called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdContainerTransfer__Int32__Int32__Int32__Int32__Int32__UInt32(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarUInt());
        }

        protected static void InvokeUserCode_CmdBarrelTake__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdBarrelTake called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdBarrelTake__Int32__Int32(reader.ReadVarInt(), reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdOpenStall__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdOpenStall called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdOpenStall__Int32__Int32(reader.ReadVarInt(), reader.ReadVarInt());
        }

        /// <summary>
        /// Reads six signed integers followed by the currency string.
        /// </summary>
        protected static void InvokeUserCode_CmdStallList__Int32__Int32__Int32__Int32__Int32__Int32__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStallList called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdStallList__Int32__Int32__Int32__Int32__Int32__Int32__String(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadString());
        }

        protected static void InvokeUserCode_CmdStallUnlist__Int32__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStallUnlist called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdStallUnlist__Int32__Int32__Int32(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdStallBuy__Int32__Int32__Int32__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStallBuy called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdStallBuy__Int32__Int32__Int32__UInt32(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarUInt());
        }

        protected static void InvokeUserCode_CmdStallCollect__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStallCollect called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdStallCollect__Int32(reader.ReadVarInt());
        }

        /// <summary>
        /// The action argument is one raw byte, read with ReadByte.
        /// </summary>
        protected static void InvokeUserCode_CmdModuleAction__Int32__Int32__Byte(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdModuleAction called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdModuleAction__Int32__Int32__Byte(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadByte());
        }

        protected static void InvokeUserCode_CmdDoorAttack__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDoorAttack called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdDoorAttack__Int32(reader.ReadVarInt());
        }

        /// <summary>
        /// Reads the quick index followed by two raw floats for aim yaw and pitch.
        /// </summary>
        protected static void InvokeUserCode_CmdAttack__Int32__Single__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdAttack called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdAttack__Int32__Single__Single(reader.ReadVarInt(), reader.ReadFloat(), reader.ReadFloat());
        }

        protected static void InvokeUserCode_CmdReload__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdReload called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdReload__Int32(reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdCraftOpen(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdCraftOpen called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdCraftOpen();
        }

        protected static void InvokeUserCode_CmdCraft__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdCraft called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdCraft__String(reader.ReadString());
        }

        protected static void InvokeUserCode_CmdPartyAction__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdPartyAction called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdPartyAction__Int32__Int32(reader.ReadVarInt(), reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdPartyStateRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdPartyStateRequest called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdPartyStateRequest();
        }

        protected static void InvokeUserCode_CmdTradersRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTradersRequest called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdTradersRequest();
        }

        protected static void InvokeUserCode_CmdTradeOpen__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTradeOpen called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdTradeOpen__UInt32(reader.ReadVarUInt());
        }

        /// <summary>
        /// Trade commands read the trader's network id as unsigned before their signed slot and
        /// count.
        /// </summary>
        protected static void InvokeUserCode_CmdTradeBuy__UInt32__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTradeBuy called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdTradeBuy__UInt32__Int32__Int32(reader.ReadVarUInt(), reader.ReadVarInt(), reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdTradeSell__UInt32__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTradeSell called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdTradeSell__UInt32__Int32__Int32(reader.ReadVarUInt(), reader.ReadVarInt(), reader.ReadVarInt());
        }

        protected static void InvokeUserCode_CmdTradeClose(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTradeClose called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdTradeClose();
        }

        protected static void InvokeUserCode_CmdRespawn(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRespawn called on client.");
                return;
            }
            ((PlayerNet)obj).UserCode_CmdRespawn();
        }

        /// <summary>
        /// Reads eight floats in the order hp, food, fatigue, warmth, morale, illness, wet and
        /// suspicion, then the trauma byte. This order must match the RpcBody parameters.
        /// </summary>
        protected static void InvokeUserCode_RpcBody__Single__Single__Single__Single__Single__Single__Single__Single__Byte(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC RpcBody called on server.");
                return;
            }
            ((PlayerNet)obj).UserCode_RpcBody__Single__Single__Single__Single__Single__Single__Single__Single__Byte(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadByte());
        }

        /// <summary>
        /// Snapshot handler for every client. It reads position, yaw, pitch and the grounded flag.
        /// </summary>
        protected static void InvokeUserCode_RpcSnapshot__Vector3__Single__Single__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcSnapshot called on server.");
                return;
            }
            ((PlayerNet)obj).UserCode_RpcSnapshot__Vector3__Single__Single__Boolean(reader.ReadVector3(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadBool());
        }

        protected static void InvokeUserCode_RpcTeleport__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcTeleport called on server.");
                return;
            }
            ((PlayerNet)obj).UserCode_RpcTeleport__Vector3(reader.ReadVector3());
        }

        protected static void InvokeUserCode_RpcCorrect__Vector3__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC RpcCorrect called on server.");
                return;
            }
            ((PlayerNet)obj).UserCode_RpcCorrect__Vector3__Boolean(reader.ReadVector3(), reader.ReadBool());
        }

        /// <summary>
        /// Runs once per type and registers every command and RPC with Mirror under its full method
        /// signature. The signature text must match the method exactly, or incoming calls will not
        /// find their handler. The true on each command registration marks it as requiring
        /// authority, so only the owning connection may call it.
        /// </summary>
        static PlayerNet()
        {
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdInput(UnityEngine.Vector2,System.Single,System.Single,System.Byte,System.UInt32)", InvokeUserCode_CmdInput__Vector2__Single__Single__Byte__UInt32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdVrHandPose(UnityEngine.Vector3,UnityEngine.Quaternion,UnityEngine.Vector3,UnityEngine.Quaternion)", InvokeUserCode_CmdVrHandPose__Vector3__Quaternion__Vector3__Quaternion, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdChat(System.String)", InvokeUserCode_CmdChat__String, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdIntroSeen()", InvokeUserCode_CmdIntroSeen, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdInventoryRequest()", InvokeUserCode_CmdInventoryRequest, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdMoveItem(System.Int32,System.Int32,System.Int32,System.UInt32)", InvokeUserCode_CmdMoveItem__Int32__Int32__Int32__UInt32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdUseItem(System.Int32)", InvokeUserCode_CmdUseItem__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdQuickSlot(System.Int32,System.Int32)", InvokeUserCode_CmdQuickSlot__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdSelectQuick(System.Int32)", InvokeUserCode_CmdSelectQuick__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdDropItem(System.Int32,System.Int32,UnityEngine.Vector3)", InvokeUserCode_CmdDropItem__Int32__Int32__Vector3, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdPickupItem(System.UInt32)", InvokeUserCode_CmdPickupItem__UInt32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdWorldItemsRequest()", InvokeUserCode_CmdWorldItemsRequest, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdHouseRequest()", InvokeUserCode_CmdHouseRequest, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdClaimDoor(System.UInt32,System.Int32,System.String)", InvokeUserCode_CmdClaimDoor__UInt32__Int32__String, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdToggleDoor(System.Int32,System.Boolean)", InvokeUserCode_CmdToggleDoor__Int32__Boolean, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdPlaceHouseItem(System.Int32,System.String,UnityEngine.Vector3,System.Single)", InvokeUserCode_CmdPlaceHouseItem__Int32__String__Vector3__Single, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdOpenContainer(System.Int32,System.Int32)", InvokeUserCode_CmdOpenContainer__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdContainerTransfer(System.Int32,System.Int32,System.Int32,System.Int32,System.Int32,System.UInt32)", InvokeUserCode_CmdContainerTransfer__Int32__Int32__Int32__Int32__Int32__UInt32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdBarrelTake(System.Int32,System.Int32)", InvokeUserCode_CmdBarrelTake__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdOpenStall(System.Int32,System.Int32)", InvokeUserCode_CmdOpenStall__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdStallList(System.Int32,System.Int32,System.Int32,System.Int32,System.Int32,System.Int32,System.String)", InvokeUserCode_CmdStallList__Int32__Int32__Int32__Int32__Int32__Int32__String, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdStallUnlist(System.Int32,System.Int32,System.Int32)", InvokeUserCode_CmdStallUnlist__Int32__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdStallBuy(System.Int32,System.Int32,System.Int32,System.UInt32)", InvokeUserCode_CmdStallBuy__Int32__Int32__Int32__UInt32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdStallCollect(System.Int32)", InvokeUserCode_CmdStallCollect__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdModuleAction(System.Int32,System.Int32,System.Byte)", InvokeUserCode_CmdModuleAction__Int32__Int32__Byte, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdDoorAttack(System.Int32)", InvokeUserCode_CmdDoorAttack__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdAttack(System.Int32,System.Single,System.Single)", InvokeUserCode_CmdAttack__Int32__Single__Single, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdReload(System.Int32)", InvokeUserCode_CmdReload__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdCraftOpen()", InvokeUserCode_CmdCraftOpen, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdCraft(System.String)", InvokeUserCode_CmdCraft__String, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdPartyAction(System.Int32,System.Int32)", InvokeUserCode_CmdPartyAction__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdPartyStateRequest()", InvokeUserCode_CmdPartyStateRequest, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdTradersRequest()", InvokeUserCode_CmdTradersRequest, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdTradeOpen(System.UInt32)", InvokeUserCode_CmdTradeOpen__UInt32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdTradeBuy(System.UInt32,System.Int32,System.Int32)", InvokeUserCode_CmdTradeBuy__UInt32__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdTradeSell(System.UInt32,System.Int32,System.Int32)", InvokeUserCode_CmdTradeSell__UInt32__Int32__Int32, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdTradeClose()", InvokeUserCode_CmdTradeClose, true);
            RemoteProcedureCalls.RegisterCommand(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::CmdRespawn()", InvokeUserCode_CmdRespawn, true);
            // Client RPCs, including the three TargetRpcs, are registered here with their
            // signature strings and static handlers.
            RemoteProcedureCalls.RegisterRpc(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::RpcSnapshot(UnityEngine.Vector3,System.Single,System.Single,System.Boolean)", InvokeUserCode_RpcSnapshot__Vector3__Single__Single__Boolean);
            RemoteProcedureCalls.RegisterRpc(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::RpcTeleport(UnityEngine.Vector3)", InvokeUserCode_RpcTeleport__Vector3);
            RemoteProcedureCalls.RegisterRpc(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::RpcCorrect(UnityEngine.Vector3,System.Boolean)", InvokeUserCode_RpcCorrect__Vector3__Boolean);
            RemoteProcedureCalls.RegisterRpc(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::RpcInventory(System.String[],System.Int32[],System.Int32[],System.Int32[],System.UInt32,System.Single,System.Int32)", InvokeUserCode_RpcInventory__String_Array__Int32_Array__Int32_Array__Int32_Array__UInt32__Single__Int32);
            RemoteProcedureCalls.RegisterRpc(typeof(PlayerNet), "System.Void Zendenia.Net.Adapters.PlayerNet::RpcBody(System.Single,System.Single,System.Single,System.Single,System.Single,System.Single,System.Single,System.Single,System.Byte)", InvokeUserCode_RpcBody__Single__Single__Single__Single__Single__Single__Single__Single__Byte);
        }

        /// <summary>
        /// When forceAll is true, as for an initial spawn, all 15 SyncVars are written in field
        /// order with no mask. Otherwise the dirty mask is written first, then only the fields
        /// whose bits are set, in bit order. For example, a mask of 1536 (512 + 1024) writes the
        /// mask, then IsDead, then VrHandsValid.
        /// </summary>
        public override void SerializeSyncVars(NetworkWriter writer, bool forceAll)
        {
            base.SerializeSyncVars(writer, forceAll);
            if (forceAll)
            {
                writer.WriteVarInt(PlayerId);
                writer.WriteString(DisplayName);
                writer.WriteByte(Role);
                writer.WriteBool(RevealIds);
                writer.WriteBool(Flying);
                writer.WriteBool(GodMode);
                writer.WriteString(EquippedWeapon);
                writer.WriteString(HeldItem);
                writer.WriteVarInt(ActiveQuick);
                writer.WriteBool(IsDead);
                writer.WriteBool(VrHandsValid);
                writer.WriteVector3(VrRightHandPos);
                writer.WriteQuaternion(VrRightHandRot);
                writer.WriteVector3(VrLeftHandPos);
                writer.WriteQuaternion(VrLeftHandRot);
                return;
            }
            // The mask is written as a variable-length ulong, so DeserializeSyncVars must read it
            // the same way before any field.
            writer.WriteVarULong(base.syncVarDirtyBits);
            if ((base.syncVarDirtyBits & 1UL) != 0UL)
            {
                writer.WriteVarInt(PlayerId);
            }
            if ((base.syncVarDirtyBits & 2UL) != 0UL)
            {
                writer.WriteString(DisplayName);
            }
            if ((base.syncVarDirtyBits & 4UL) != 0UL)
            {
                writer.WriteByte(Role);
            }
            if ((base.syncVarDirtyBits & 8UL) != 0UL)
            {
                writer.WriteBool(RevealIds);
            }
            if ((base.syncVarDirtyBits & 16UL) != 0UL)
            {
                writer.WriteBool(Flying);
            }
            if ((base.syncVarDirtyBits & 32UL) != 0UL)
            {
                writer.WriteBool(GodMode);
            }
            if ((base.syncVarDirtyBits & 64UL) != 0UL)
            {
                writer.WriteString(EquippedWeapon);
            }
            if ((base.syncVarDirtyBits & 128UL) != 0UL)
            {
                writer.WriteString(HeldItem);
            }
            if ((base.syncVarDirtyBits & 256UL) != 0UL)
            {
                writer.WriteVarInt(ActiveQuick);
            }
            if ((base.syncVarDirtyBits & 512UL) != 0UL)
            {
                writer.WriteBool(IsDead);
            }
            if ((base.syncVarDirtyBits & 1024UL) != 0UL)
            {
                writer.WriteBool(VrHandsValid);
            }
            if ((base.syncVarDirtyBits & 2048UL) != 0UL)
            {
                writer.WriteVector3(VrRightHandPos);
            }
            if ((base.syncVarDirtyBits & 4096UL) != 0UL)
            {
                writer.WriteQuaternion(VrRightHandRot);
            }
            if ((base.syncVarDirtyBits & 8192UL) != 0UL)
            {
                writer.WriteVector3(VrLeftHandPos);
            }
            if ((base.syncVarDirtyBits & 16384UL) != 0UL)
            {
                writer.WriteQuaternion(VrLeftHandRot);
            }
        }

        /// <summary>
        /// Reads in the same two shapes SerializeSyncVars writes. An initial state is read as all
        /// 15 fields in order; an update is read as the mask, then each field whose bit is set.
        /// Values go through GeneratedSyncVarDeserialize with no change hook.
        /// </summary>
        public override void DeserializeSyncVars(NetworkReader reader, bool initialState)
        {
            base.DeserializeSyncVars(reader, initialState);
            if (initialState)
            {
                base.GeneratedSyncVarDeserialize(ref PlayerId, null, reader.ReadVarInt());
                base.GeneratedSyncVarDeserialize(ref DisplayName, null, reader.ReadString());
                base.GeneratedSyncVarDeserialize(ref Role, null, reader.ReadByte());
                base.GeneratedSyncVarDeserialize(ref RevealIds, null, reader.ReadBool());
                base.GeneratedSyncVarDeserialize(ref Flying, null, reader.ReadBool());
                base.GeneratedSyncVarDeserialize(ref GodMode, null, reader.ReadBool());
                base.GeneratedSyncVarDeserialize(ref EquippedWeapon, null, reader.ReadString());
                base.GeneratedSyncVarDeserialize(ref HeldItem, null, reader.ReadString());
                base.GeneratedSyncVarDeserialize(ref ActiveQuick, null, reader.ReadVarInt());
                base.GeneratedSyncVarDeserialize(ref IsDead, null, reader.ReadBool());
                base.GeneratedSyncVarDeserialize(ref VrHandsValid, null, reader.ReadBool());
                base.GeneratedSyncVarDeserialize(ref VrRightHandPos, null, reader.ReadVector3());
                base.GeneratedSyncVarDeserialize(ref VrRightHandRot, null, reader.ReadQuaternion());
                base.GeneratedSyncVarDeserialize(ref VrLeftHandPos, null, reader.ReadVector3());
                base.GeneratedSyncVarDeserialize(ref VrLeftHandRot, null, reader.ReadQuaternion());
                return;
            }
            // The mask is read as a ulong and cast to long. Only the low 15 bits are tested, so
            // the cast does not change any test.
            long dirtyBits = (long)reader.ReadVarULong();
            if ((dirtyBits & 1L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref PlayerId, null, reader.ReadVarInt());
            }
            if ((dirtyBits & 2L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref DisplayName, null, reader.ReadString());
            }
            if ((dirtyBits & 4L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref Role, null, reader.ReadByte());
            }
            if ((dirtyBits & 8L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref RevealIds, null, reader.ReadBool());
            }
            if ((dirtyBits & 16L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref Flying, null, reader.ReadBool());
            }
            if ((dirtyBits & 32L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref GodMode, null, reader.ReadBool());
            }
            if ((dirtyBits & 64L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref EquippedWeapon, null, reader.ReadString());
            }
            if ((dirtyBits & 128L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref HeldItem, null, reader.ReadString());
            }
            if ((dirtyBits & 256L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref ActiveQuick, null, reader.ReadVarInt());
            }
            if ((dirtyBits & 512L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref IsDead, null, reader.ReadBool());
            }
            if ((dirtyBits & 1024L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref VrHandsValid, null, reader.ReadBool());
            }
            if ((dirtyBits & 2048L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref VrRightHandPos, null, reader.ReadVector3());
            }
            if ((dirtyBits & 4096L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref VrRightHandRot, null, reader.ReadQuaternion());
            }
            if ((dirtyBits & 8192L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref VrLeftHandPos, null, reader.ReadVector3());
            }
            if ((dirtyBits & 16384L) != 0L)
            {
                base.GeneratedSyncVarDeserialize(ref VrLeftHandRot, null, reader.ReadQuaternion());
            }
        }
    }
}
