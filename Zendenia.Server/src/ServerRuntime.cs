/*
 * Runs one game-server session as a process-wide singleton. Start builds it once, and Initialize
 * creates the data folder, world, clock, storage and every gameplay system in a fixed order, then
 * plugs this runtime's handlers into the static NetServices hooks. The host calls Tick each frame:
 * it advances the systems in order, updates bodies once per second, broadcasts world state every
 * five seconds and autosaves on a configurable interval. Player state lives in PlayerRecord
 * objects from PlayerRegistry; this class changes them for death, sleep and respawn, pushes them
 * to each PlayerNet and writes them through Backend. Shutdown stops the systems, saves, and clears
 * the static hooks and Instance so Start can run again.
 */
using System;
using Mirror;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using Zendenia.Core;
using Zendenia.Core.Commands;
using Zendenia.Core.Config;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Persistence;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using Zendenia.Server.Commands;
using Zendenia.Server.Gameplay;
using UnityEngine;

namespace Zendenia.Server
{
    // Данные серверной сессии.
    public sealed class ServerRuntime
    {
        /// <summary>
        /// One limiter is shared by every player, but ExecuteChatCommand keys each request as
        /// "cmd:" plus the record id, so players are limited separately.
        /// </summary>
        private readonly RateLimiter commandLimiter = new RateLimiter(8, 3d);
        /// <summary>
        /// Seconds since the last autosave; Tick resets it to zero when it reaches the configured
        /// interval.
        /// </summary>
        private float saveTimer;
        /// <summary>
        /// Set by Start and cleared by Shutdown; while it is set, a second Start returns this
        /// instance and ignores the new config.
        /// </summary>
        public static ServerRuntime Instance { get; private set; }

        public ServerConfig Config { get; private set; }
        public ServerMetaStore Meta { get; private set; }
        public JsonFileBackend Backend { get; private set; }
        public PlayerRegistry Players { get; private set; }
        public CommandRouter Commands { get; private set; }
        public AuditLogger Audit { get; private set; }
        public ChatService Chat { get; private set; }
        public ServerItemSystem Items { get; private set; }
        public ServerHouseSystem Houses { get; private set; }
        public ServerPartySystem Parties { get; private set; }
        public ServerTraderSystem Traders { get; private set; }
        public ServerAtmosphereSystem Atmosphere { get; private set; }
        public ServerCombatSystem Combat { get; private set; }
        public ServerCraftingSystem Crafting { get; private set; }
        public ServerFactionNpcSystem Factions { get; private set; }
        public ServerAiSystem Ai { get; private set; }
        public ServerControlPointService ControlPoints { get; private set; }
        public ServerGateSystem Gates { get; private set; }
        public ServerRadioSystem Radio { get; private set; }
        public ServerTraumaSystem Trauma { get; private set; }
        public ServerCacheSystem Caches { get; private set; }
        public ServerQueueService Queue { get; private set; }
        public ServerStatusService Status { get; private set; }
        public TimeWeatherService Clock { get; private set; }
        public string DataDirectory { get; private set; }

        /// <summary>
        /// Before Clock exists these fall back to fixed values, so status and world-state messages
        /// still have something to report.
        /// </summary>
        public float GameHour => Clock != null ? Clock.GameHour : 8f;

        public byte WeatherIndex => Clock != null ? (byte)Clock.Weather : (byte)1;

        public string Weather => TimeWeatherService.NameOf(Clock != null ? Clock.Weather : WeatherKind.Drizzle);
        public ServerWorld World { get; private set; }
        /// <summary>
        /// Accumulates frame time until a whole second has passed, then TickBodies runs once.
        /// </summary>
        private float bodyTimer;
        /// <summary>
        /// Accumulates frame time for the five-second BroadcastWorldState cycle.
        /// </summary>
        private float worldStateTimer;
        /// <summary>
        /// Counts autosaves since the last backup; SavePlayers resets it when a backup is taken.
        /// </summary>
        private int savesSinceBackup;

        /// <summary>
        /// Returns the existing instance if there is one, so only the first call's config takes
        /// effect until Shutdown clears Instance.
        /// </summary>
        public static ServerRuntime Start(ServerConfig config)
        {
            if (Instance != null)
            {
                return Instance;
            }
            Instance = new ServerRuntime();
            Instance.Initialize(config);
            return Instance;
        }

        private void Initialize(ServerConfig config)
        {
            // A null config becomes a default one, and an empty DataDirectory is resolved by
            // ServerBootstrap; the config is then written back to config.json, so any defaults end
            // up on disk.
            Config = config ?? new ServerConfig();
            DataDirectory = string.IsNullOrEmpty(Config.DataDirectory) ? ServerBootstrap.ResolveDataDirectory(null) : Config.DataDirectory;
            Directory.CreateDirectory(DataDirectory);
            Config.Save(Path.Combine(DataDirectory, "config.json"));
            // Core Log output is routed to the Unity console at info and warning level.
            Log.InfoSink = message => Debug.Log(message);
            Log.WarnSink = message => Debug.LogWarning(message);
            // The same seed goes to GameWorld, ServerWorld, NetServices and the clock, so terrain,
            // collision and weather are generated from one value; GameWorld is configured before
            // ServerWorld is built.
            GameWorld.Configure(Config.WorldSeed);
            World = new ServerWorld(Config.WorldSeed, Mathf.Max(1, Config.ChunkLoadRadius));
            NetServices.WorldSeed = Config.WorldSeed;
            // The start hour is clamped into one day, so a configured 30 becomes 23.99 and -1
            // becomes 0.
            Clock = new TimeWeatherService(Mathf.Clamp(Config.WorldStartHour, 0f, 23.99f), WeatherKind.Drizzle, Config.WorldSeed);
            Backend = new JsonFileBackend(DataDirectory);
            Meta = new ServerMetaStore(DataDirectory, Config.WorldSeed, Config.WorldName);
            // PlayerRegistry needs both Backend and Meta, so those two must be created above it.
            Players = new PlayerRegistry(Backend, Meta);
            // Each system receives this runtime, but its properties are assigned one by one; a
            // system that reads another system's property during its own Initialize sees only
            // those created above it.
            Queue = new ServerQueueService(this);
            Queue.Initialize();
            Audit = new AuditLogger(DataDirectory);
            Chat = new ChatService(this);
            Commands = new CommandRouter();
            Items = new ServerItemSystem(this);
            Items.Initialize();
            Houses = new ServerHouseSystem(this);
            Houses.Initialize();
            Parties = new ServerPartySystem(this);
            Parties.Initialize();
            Traders = new ServerTraderSystem(this);
            Traders.Initialize();
            Atmosphere = new ServerAtmosphereSystem(this);
            Atmosphere.Initialize();
            Combat = new ServerCombatSystem(this);
            Combat.Initialize();
            Crafting = new ServerCraftingSystem(this);
            Crafting.Initialize();
            Factions = new ServerFactionNpcSystem(this);
            Factions.Initialize();
            Ai = new ServerAiSystem(this);
            Ai.Initialize();
            ControlPoints = new ServerControlPointService(this);
            ControlPoints.Initialize();
            Gates = new ServerGateSystem(this);
            Gates.Initialize();
            Radio = new ServerRadioSystem(this);
            Radio.Initialize();
            Trauma = new ServerTraumaSystem(this);
            Trauma.Initialize();
            Caches = new ServerCacheSystem(this);
            Caches.Initialize();
            // The status service listens on Config.StatusPort and is started after all gameplay
            // systems exist.
            Status = new ServerStatusService(this, Config.StatusPort);
            Status.Start();
            // Налог владельца дома зависит от контрольных точек.
            if (Houses != null)
            {
                // House tax asks ControlPoints for a multiplier at the house position, using the
                // owner's record (which may be null if the id is unknown); without ControlPoints
                // the multiplier is 1.
                OwnershipService.TerritoryTaxMultiplier = (ownerId, position) =>
                {
                    PlayerRecord owner = Players.Get(ownerId);
                    return ControlPoints == null ? 1f : ControlPoints.TaxMultiplier(owner, position);
                };
            }
            // Commands are registered only after all systems exist, because handlers receive this
            // runtime.
            PlayerCommands.Register(Commands, this);
            AdminCommands.Register(Commands, this);

            // Login goes through PlayerRegistry, which also receives the configured admin name and
            // IP whitelist.
            NetServices.AuthHandler = (playerId, token, name, password, remoteAddress) => Players.AuthenticateAccount(playerId, token, name, password, remoteAddress, Config.AdminName, Config.AdminIpWhitelist);
            NetServices.RequiredPassword = string.Empty;
            NetServices.SpawnResolver = ResolveSpawn;
            NetServices.PlayerConnected = OnConnectionOpened;
            NetServices.PlayerDisconnected = OnConnectionClosed;
            NetServices.ChatHandler = (net, text) => Chat.Handle(net, text);
            // The intro flag is written to storage at once rather than waiting for the next
            // autosave.
            NetServices.IntroSeenHandler = net =>
            {
                PlayerRecord rec = Players.Get(net.PlayerId);
                if (rec == null)
                {
                    return;
                }
                rec.Settings ??= new PlayerSettings();
                rec.Settings.IntroSeen = true;
                Backend.UpsertPlayer(rec);
            };
            // On failure the error from RespawnPlayer, for example a living player pressing
            // respawn, goes back as a system chat line.
            NetServices.RespawnHandler = net =>
            {
                if (!RespawnPlayer(net, out var message))
                {
                    Chat.SendSystem(net, message);
                }
            };
            // Whatever handler was set before is captured and called first, so this one adds to it
            // rather than replacing it.
            var previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = net =>
            {
                previousReady?.Invoke(net);
                PlayerRecord rec = net != null ? Players.Get(net.PlayerId) : null;
                // Only a player who reconnects while dead needs extra work: the client is told it
                // is dead and gets its stored body values with Hp forced to 0.
                if (rec == null || !rec.IsDead)
                {
                    return;
                }
                rec.Body ??= new BodyState();
                net.ServerSetDead(true);
                net.ServerPushBody(0f, rec.Body.Food, rec.Body.Fatigue, rec.Body.Warmth, rec.Body.Morale, rec.Body.Illness, rec.Body.Wet, rec.Body.Suspicion, rec.Body.TraumaMask);
            };
            Debug.Log($"[Server] Инициализирован «{Config.WorldName}». Данные: {DataDirectory}");
        }

        /// <summary>
        /// Gives the network layer a spawn for a joining player: a fresh safe spawn with a default
        /// name when there is no record, otherwise the saved position, moved to the respawn point
        /// if it is now inside collision.
        /// </summary>
        private PlayerSpawnInfo ResolveSpawn(NetworkConnectionInfo info)
        {
            PlayerRecord rec = Players.Get(info.PlayerId);
            if (rec == null)
            {
                // Нет профиля: безопасная точка спавна.
                return new PlayerSpawnInfo { PlayerId = info.PlayerId, DisplayName = "Выживший", Position = net_Vector3(GameWorld.FindSafeSpawn()), Role = 0, Yaw = 0f };
            }
            // Сохранённая позиция могла остаться внутри стены (мир менялся после
            // сохранения): тогда ставим на точку возрождения.
            Vector3 pos = net_Vector3(rec.Position);
            // A stored height below 0.05 is raised to 0.05; for example y = -2 becomes 0.05 and
            // the probe below checks at 0.15.
            if (pos.y < 0.05f)
            {
                pos.y = 0.05f;
            }
            Vec3 probe = new Vec3(pos.x, pos.y + 0.1f, pos.z);
            // RespawnPlayer uses the same probe offset and sizes, so both paths judge a spot as
            // blocked in the same way.
            if (GameWorld.Collision.IsBlocked(probe, 0.3f, 1.7f))
            {
                pos = net_Vector3(RespawnPointOf(rec));
                Debug.Log($"[Spawn] Позиция {rec.Name} была занята стеной — перенос на точку прибытия.");
            }
            return new PlayerSpawnInfo { PlayerId = rec.Id, DisplayName = rec.Name, Position = pos, Role = (byte)rec.Role, Yaw = rec.Yaw };
        }

        /// <summary>
        /// Copies a core Vec3 into a Unity Vector3 component by component.
        /// </summary>
        private static Vector3 net_Vector3(Vec3 value) => new Vector3(value.X, value.Y, value.Z);

        private void OnConnectionOpened(int connectionId)
        {
            Debug.Log($"[Server] Соединение открыто: {connectionId}");
        }

        private void OnConnectionClosed(int connectionId)
        {
            // Queue is told before the log line; it may be null if a connection closes before or
            // after its lifetime.
            Queue?.OnConnectionClosed(connectionId);
            Debug.Log($"[Server] Соединение закрыто: {connectionId}");
        }

        /// <summary>
        /// Does nothing until Initialize has set Config. World runs first with the current online
        /// players, and collision is rebuilt before the other systems; Clock advances just before
        /// TickSleep, so the dawn check uses the new hour.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (Config == null)
            {
                return;
            }
            World?.Tick(deltaTime, AllPlayerNets());
            GameWorld.Collision.RebuildIfDirty();
            Items?.Tick(deltaTime);
            Houses?.Tick(deltaTime);
            Parties?.Tick(deltaTime);
            Traders?.Tick(deltaTime);
            Clock?.Tick(deltaTime);
            TickSleep();
            Combat?.Tick(deltaTime);
            Atmosphere?.Tick(deltaTime);
            Factions?.Tick(deltaTime);
            Ai?.Tick(deltaTime);
            ControlPoints?.Tick(deltaTime);
            Gates?.Tick(deltaTime);
            Radio?.Tick(deltaTime);
            Caches?.Tick(deltaTime);
            Status?.Tick();
            bodyTimer += deltaTime;
            // Bodies step in fixed one-second units and any extra time is dropped: frames of 0.6 s
            // and 0.6 s give one tick and 0.2 s is lost, and a single 3 s frame still gives only
            // one tick.
            if (bodyTimer >= 1f)
            {
                bodyTimer = 0f;
                TickBodies(1f);
            }
            // Deaths are checked every frame, not only on body ticks, so damage from other systems
            // is caught in the same frame.
            TickDeaths();
            Queue?.Tick(deltaTime);
            worldStateTimer += deltaTime;
            if (worldStateTimer >= 5f)
            {
                worldStateTimer = 0f;
                BroadcastWorldState();
            }
            saveTimer += deltaTime;
            // The autosave interval is at least 5 seconds; for example an AutoSaveSeconds of 2
            // still saves every 5.
            if (saveTimer >= Mathf.Max(5, Config.AutoSaveSeconds))
            {
                saveTimer = 0f;
                SavePlayers();
            }
        }

        // Состояние тела каждого игрока ведёт сервер.
        private void TickBodies(float deltaSeconds)
        {
            // Game time for body needs is 0.2 hours per real second, so the one-second tick from
            // Tick advances the body by 0.2 hours.
            float deltaHours = deltaSeconds * 0.2f;
            foreach (PlayerNet net in AllPlayerNets())
            {
                PlayerRecord rec = Players.Get(net.PlayerId);
                if (rec == null)
                {
                    continue;
                }
                // A missing body is created even for dead players before they are skipped.
                rec.Body ??= new BodyState();
                if (rec.IsDead)
                {
                    continue;
                }
                Vec3 position = PlayerNet.ToVec3(net.transform.position);
                // Without Atmosphere every player counts as outdoors and never near a stove;
                // Sleeping is always false here because sleep recovery happens in TickSleep.
                bool outdoors = Atmosphere == null || !Atmosphere.IsIndoors(position);
                BodyEnvironment env = new BodyEnvironment
                {
                    Outdoors = outdoors,
                    NearStove = Atmosphere != null && Atmosphere.IsNearStove(position),
                    Running = net.ServerRunning,
                    Sleeping = false,
                    Weather = Clock != null ? Clock.Weather : WeatherKind.Clear
                };
                BodyStateService.Advance(rec.Body, env, deltaHours);
                // Trauma runs on real seconds, not game hours, and only counts as resting in bed
                // under the RestingInOwnBed checks.
                TraumaSystem.Tick(rec.Body, deltaSeconds, RestingInOwnBed(rec, position, outdoors));
                // At least one second is added each call; the normal one-second tick adds exactly
                // 1.
                rec.PlaySeconds += (int)Mathf.Max(1f, deltaSeconds);
                net.ServerPushBody(rec.Body.Hp, rec.Body.Food, rec.Body.Fatigue, rec.Body.Warmth, rec.Body.Morale, rec.Body.Illness, rec.Body.Wet, rec.Body.Suspicion, rec.Body.TraumaMask);
            }
        }

        /// <summary>
        /// True only indoors, with a bed binding to a positive house id, while that house is still
        /// owned by the player and within 12 m of the bed (distance squared at most 144).
        /// </summary>
        private bool RestingInOwnBed(PlayerRecord record, Vec3 position, bool outdoors)
        {
            if (record == null || !record.HasBedSpawn || record.BedSpawnHouseId <= 0 || outdoors)
            {
                return false;
            }
            if (Houses == null)
            {
                return false;
            }
            HouseRecord house = Houses.Ownership.Get(record.BedSpawnHouseId);
            if (house == null || house.OwnerId != record.Id)
            {
                return false;
            }
            return Vec3.DistanceSquared(position, record.BedSpawnPosition) <= 12f * 12f;
        }

        // Проверка смерти онлайн-игроков.
        private void TickDeaths()
        {
            // Players with no positive id or no record are skipped; DeathRules alone decides, and
            // KillPlayer does the rest.
            foreach (PlayerNet net in AllPlayerNets())
            {
                if (net == null || net.PlayerId <= 0)
                {
                    continue;
                }
                PlayerRecord rec = Players.Get(net.PlayerId);
                if (rec != null && DeathRules.ShouldDie(rec))
                {
                    KillPlayer(net, rec);
                }
            }
        }

        /// <summary>
        /// Counts living online players that have records, and how many of them have the Sleeping
        /// flag; TickSleep uses both numbers.
        /// </summary>
        public void CountSleepers(out int online, out int sleepers)
        {
            online = 0;
            sleepers = 0;
            foreach (PlayerNet net in AllPlayerNets())
            {
                if (net == null || net.PlayerId <= 0)
                {
                    continue;
                }
                PlayerRecord rec = Players.Get(net.PlayerId);
                if (rec == null || rec.IsDead)
                {
                    continue;
                }
                online++;
                if (net.Sleeping)
                {
                    sleepers++;
                }
            }
        }

        // Если спят 70% живых игроков — время переходит к рассвету, спящие высыпаются.
        private void TickSleep()
        {
            CountSleepers(out int online, out int sleepers);
            if (online <= 0 || sleepers <= 0)
            {
                return;
            }
            // The threshold rounds up: 3 online needs ceil(2.1) = 3 sleepers, 10 online needs 7.
            int required = Mathf.CeilToInt(online * 0.7f);
            if (sleepers < required)
            {
                return;
            }
            float hour = Clock != null ? Clock.GameHour : 8f;
            // Time jumps to the next 06:00: at 22:00 that is 8 hours, at 03:00 it is 3 hours, and
            // at exactly 06:00 it is a full 24 hours.
            float hoursToDawn = hour < 6f ? 6f - hour : 24f - hour + 6f;
            Clock?.AdvanceHours(hoursToDawn);
            Chat.Broadcast(0, "Рассвет", "Спящих набралось 70% — наступило утро.");
            foreach (PlayerNet net in AllPlayerNets())
            {
                if (net == null || net.PlayerId <= 0)
                {
                    continue;
                }
                // Every player's Sleeping flag is cleared, but only those who were sleeping get
                // rested, a bed binding and an immediate save.
                bool wasSleeping = net.Sleeping;
                net.Sleeping = false;
                if (!wasSleeping)
                {
                    continue;
                }
                PlayerRecord rec = Players.Get(net.PlayerId);
                if (rec?.Body == null)
                {
                    continue;
                }
                BodyStateService.Sleep(rec.Body);
                // Место сна становится точкой возрождения.
                rec.HasBedSpawn = true;
                // The bed position and house come from what the PlayerNet recorded when the player
                // lay down; RespawnPointOf still checks house ownership later.
                rec.BedSpawnPosition = net.SleepBedPosition;
                rec.BedSpawnHouseId = net.SleepBedHouseId;
                rec.LastSleepUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                net.ServerPushBody(rec.Body.Hp, rec.Body.Food, rec.Body.Fatigue, rec.Body.Warmth, rec.Body.Morale, rec.Body.Illness, rec.Body.Wet, rec.Body.Suspicion, rec.Body.TraumaMask);
                Chat.SendSystem(net, "Вы выспались. Усталость прошла, точка возврата привязана к кровати.");
                Backend.UpsertPlayer(rec);
            }
        }

        // Смерть обрабатывается только на сервере.
        private void KillPlayer(PlayerNet net, PlayerRecord record)
        {
            // The death position comes from the live transform, and IsDead and Hp are set before
            // the inventory is dropped there.
            Vec3 position = PlayerNet.ToVec3(net.transform.position);
            record.IsDead = true;
            record.Body ??= new BodyState();
            record.Body.Hp = 0f;
            record.Position = position;
            int dropped = Items != null ? Items.DropInventoryOnDeath(record, position) : 0;
            net.ServerSetDead(true);
            net.ServerPushBody(0f, record.Body.Food, record.Body.Fatigue, record.Body.Warmth, record.Body.Morale, record.Body.Illness, record.Body.Wet, record.Body.Suspicion, record.Body.TraumaMask);
            // The inventory is sent after the drop so the client sees what is left, and the record
            // is saved at once so the death survives a crash.
            Items?.SendInventory(net);
            Backend.UpsertPlayer(record);
            Chat.SendSystem(net, $"Вы погибли. Вещи остались на месте смерти ({dropped} ед.). Нажмите «Возродиться»: кровать (если привязана) или общий спавн.");
        }

        // Возрождение у своей кровати или на общем спавне.
        public bool RespawnPlayer(PlayerNet net, out string error)
        {
            error = string.Empty;
            if (net == null || net.PlayerId <= 0)
            {
                error = "Профиль не найден.";
                return false;
            }
            PlayerRecord record = Players.Get(net.PlayerId);
            if (record == null)
            {
                error = "Профиль не найден.";
                return false;
            }
            if (!record.IsDead)
            {
                error = "Вы живы.";
                return false;
            }
            Vec3 point = RespawnPointOf(record);
            // A fresh safe spawn is computed first as the fallback for when all bed-side spots are
            // blocked.
            Vec3 spawn = GameWorld.FindSafeSpawn();
            // A bed's own box covers the bed point, so the point and the spots 0.8 m beside it are
            // tried in turn. If all are blocked, the safe spawn is used. The bed binding stays set.
            foreach (Vec3 offset in new[] { Vec3.Zero, new Vec3(0.8f, 0f, 0f), new Vec3(-0.8f, 0f, 0f), new Vec3(0f, 0f, 0.8f), new Vec3(0f, 0f, -0.8f) })
            {
                Vec3 spot = point + offset;
                if (!GameWorld.Collision.IsBlocked(new Vec3(spot.X, spot.Y + 0.1f, spot.Z), 0.3f, 1.7f))
                {
                    spawn = spot;
                    break;
                }
            }
            // DeathRules.PrepareRespawn resets the record before the new position is stored and
            // the body values are pushed to the client.
            DeathRules.PrepareRespawn(record);
            record.Position = spawn;
            record.Yaw = 0f;
            // The teleport lands 0.05 above the chosen spot, while the record stores the spot
            // itself.
            net.ServerTeleport(new Vector3(spawn.X, spawn.Y + 0.05f, spawn.Z));
            net.ServerSetDead(false);
            net.ServerPushBody(record.Body.Hp, record.Body.Food, record.Body.Fatigue, record.Body.Warmth, record.Body.Morale, record.Body.Illness, record.Body.Wet, record.Body.Suspicion, record.Body.TraumaMask);
            Items?.SendInventory(net);
            Backend.UpsertPlayer(record);
            Chat.SendSystem(net, record.HasBedSpawn ? "Возрождение у своей кровати. Инвентарь пуст." : "Возрождение на общем спавне. Инвентарь пуст.");
            return true;
        }

        // Кровать, если дом по-прежнему принадлежит игроку, иначе общий спавн.
        public Vec3 RespawnPointOf(PlayerRecord record)
        {
            if (record != null && record.HasBedSpawn && Houses != null)
            {
                HouseRecord house = Houses.Ownership.Get(record.BedSpawnHouseId);
                if (house != null && house.OwnerId == record.Id)
                {
                    return record.BedSpawnPosition;
                }
            }
            return GameWorld.FindSafeSpawn();
        }

        public void SetWeather(byte index)
        {
            Clock?.SetWeather(index);
        }

        /// <summary>
        /// Sends the hour, weather index and curfew flag to every connection through Mirror; Tick
        /// calls this every five seconds.
        /// </summary>
        public void BroadcastWorldState()
        {
            NetworkServer.SendToAll(new WorldStateMessage
            {
                GameHour = GameHour,
                Weather = WeatherIndex,
                Curfew = Clock != null && Clock.Curfew
            });
        }

        /// <summary>
        /// Positions are taken from the server's movement state, not the transform. The backup
        /// count includes calls from Shutdown. A BackupEverySaves of 0 or 1 backs up on every save,
        /// and 3 backs up on every third.
        /// </summary>
        public void SavePlayers()
        {
            foreach (PlayerNet net in AllPlayerNets())
            {
                PlayerRecord record = Players.Get(net.PlayerId);
                if (record == null)
                {
                    continue;
                }
                record.Position = net.ServerMoveState.Position;
                record.Yaw = net.Yaw;
                Backend.UpsertPlayer(record);
            }
            savesSinceBackup++;
            if (Config != null && savesSinceBackup >= Mathf.Max(1, Config.BackupEverySaves))
            {
                savesSinceBackup = 0;
                Backend.Backup("auto");
            }
        }

        /// <summary>
        /// SavePlayers runs after the systems shut down and before the backend is flushed and
        /// disposed, because it writes through Backend. An exception skips the rest of the try
        /// block, but the static reset below still runs.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                Status?.Stop();
                Ai?.Shutdown();
                Caches?.Shutdown();
                Trauma?.Shutdown();
                Radio?.Shutdown();
                Gates?.Shutdown();
                ControlPoints?.Shutdown();
                Factions?.Shutdown();
                Atmosphere?.Shutdown();
                Traders?.Shutdown();
                Parties?.Shutdown();
                Houses?.Shutdown();
                Items?.Shutdown();
                Queue?.Shutdown();
                SavePlayers();
                Backend?.Flush(true);
                Backend?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Server] Ошибка при остановке: {ex.Message}");
            }
            // Clearing the hooks and Instance lets a later Start build a fresh runtime without
            // handlers from this one.
            NetServices.Reset();
            OwnershipService.TerritoryTaxMultiplier = null;
            Instance = null;
            Debug.Log("[Server] Остановлен.");
        }

        /// <summary>
        /// Lazy: each enumeration reads Mirror's current connections and skips those without a
        /// PlayerNet, so callers always see the current set.
        /// </summary>
        public IEnumerable<PlayerNet> AllPlayerNets()
        {
            foreach (Mirror.NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                PlayerNet net = PlayerNet.FromConnection(connection);
                if (net != null)
                {
                    yield return net;
                }
            }
        }

        // Поиск онлайн-игрока по постоянному PlayerId.
        public PlayerNet FindOnline(int playerId)
        {
            if (playerId <= 0)
            {
                return null;
            }
            foreach (PlayerNet net in AllPlayerNets())
            {
                if (net.PlayerId == playerId)
                {
                    return net;
                }
            }
            return null;
        }

        public PlayerRecord FindRecord(int playerId) => Players.Get(playerId);

        /// <summary>
        /// Commands from an unknown sender or record are ignored. On a listen server the host's own
        /// player runs commands as console with Owner role. The rate limit is checked after that,
        /// so it applies to the host too.
        /// </summary>
        public void ExecuteChatCommand(PlayerNet sender, string rawLine)
        {
            if (sender == null)
            {
                return;
            }
            PlayerRecord record = Players.Get(sender.PlayerId);
            if (record == null)
            {
                return;
            }
            CommandContext ctx = CommandContext.FromPlayer(record, "chat");
            if (NetworkServer.active && NetworkClient.active && sender.isLocalPlayer)
            {
                ctx.Role = PlayerRole.Owner;
                ctx.IsConsole = true;
                ctx.Source = "host";
            }
            if (!commandLimiter.TryAcquire("cmd:" + record.Id, Time.unscaledTimeAsDouble))
            {
                Chat.SendSystem(sender, "Слишком много команд. Подождите.");
                return;
            }
            bool ok = Commands.TryExecute(ctx, rawLine, out string reply);
            // Only a non-empty reply goes back, and it goes to the sender alone as a system line.
            if (!string.IsNullOrEmpty(reply))
            {
                Chat.SendSystem(sender, reply);
            }
        }

        /// <summary>
        /// The reason is sent before Disconnect so the message goes out on the connection before it
        /// closes.
        /// </summary>
        public bool Kick(PlayerNet target, string reason)
        {
            if (target == null || target.connectionToClient == null)
            {
                return false;
            }
            Chat.SendSystem(target, "Вас отключил администратор. Причина: " + reason);
            target.connectionToClient.Disconnect();
            return true;
        }

        /// <summary>A staff announcement, on the admin channel.</summary>
        public void BroadcastSystem(string text)
        {
            Chat.Broadcast(ChatChannel.Admin, "Сервер", text);
        }

        // Старшая роль может модерировать младшую; консоль — всегда.
        public static bool CanModerate(PlayerRole actor, PlayerRole target, bool actorIsConsole)
        {
            if (actorIsConsole)
            {
                return true;
            }
            return (int)actor > (int)target;
        }

        /// <summary>
        /// Same rule as above, but an actor may also always act on their own id, whatever their
        /// role.
        /// </summary>
        public static bool CanModerate(int actorId, PlayerRole actor, int targetId, PlayerRole target, bool actorIsConsole)
        {
            if (actorIsConsole || actorId == targetId)
            {
                return true;
            }
            return (int)actor > (int)target;
        }
    }
}
