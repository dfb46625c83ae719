/*
 * Runs the server's AI layer: NPC chat replies, quests from faction leaders, and the storage of
 * those quests. A chat or quest request first passes a rate limiter. It then takes either a local
 * path (a template phrase or a procedural quest) or an async gateway call. The async code only
 * posts its result to an inbox. Tick drains that inbox, so the async code never touches the
 * dictionaries or sends network messages itself. Tick also reloads the config when its file
 * changes, replaces timed-out calls with local fallbacks, expires quests and prunes the reply
 * cache. Initialize must run before Tick and the handlers, and Shutdown sets a stop flag that most
 * entry points check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Mirror;
using Zendenia.Core;
using Zendenia.Core.Combat;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using Zendenia.Server.Ai;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    /// <summary>
    /// ИИ-слой сервера: облачные диалоги NPC, поручения лидеров и локальный чат.
    /// Сетевое ядро, сохранения, физика и бой никогда не ждут ответа модели:
    /// любой сбой шлюза (нет ключа, таймаут, HTTP-ошибка, мусор в ответе) мгновенно
    /// переключает игру на режим-заглушку. Весь hot-path строится без LINQ.
    /// </summary>
    public sealed class ServerAiSystem
    {
        /// <summary>
        /// Monotonic clock started once per process. Now() reads it, and every rate-limit, cache
        /// and quota timestamp in this class uses it, so those values are seconds since process
        /// start.
        /// </summary>
        private static readonly Stopwatch LocalClock = Stopwatch.StartNew();

        /// <summary>
        /// Resolved under runtime.DataDirectory by Initialize. Its last-write time is polled to
        /// detect edits.
        /// </summary>
        public const string ConfigFileName = "ai_config.json";
        /// <summary>
        /// Append-only JSON-lines file. PersistQuest adds one line per quest change, and LoadQuests
        /// replays the lines in order.
        /// </summary>
        public const string QuestsFileName = "quests.jsonl";
        /// <summary>Радиус триггера диалога и удержания поручения — одинаковый критерий (ход 5 м).</summary>
        public const float DefaultTriggerRadius = 5f;
        /// <summary>Дальность трансляции реплики рядом стоящим игрокам.</summary>
        public const float DefaultBroadcastRadius = 15f;
        /// <summary>Радиус локального чат-захвата у скоупа ИИ.</summary>
        public const float TalkRadius = 6f;
        /// <summary>Оценка памяти скоупа, байт.</summary>
        public const int EstimatedRamBytes = 768 * 1024;

        /// <summary>
        /// NPC role codes as stored in FactionNpcRecord.role and AiNpcRef.Role. FromFactionNpc and
        /// FromTrader pick the post text and merchant role from them.
        /// </summary>
        private const byte RoleMedic = 1;
        private const byte RoleLeader = 2;
        private const byte RoleMerchant = 4;
        /// <summary>
        /// Faction NPCs in this state are skipped by FindNearestNpc, so nobody can chat with them.
        /// </summary>
        private const byte NpcStateDead = 3;
        /// <summary>
        /// Only quests of this type gain progress from kills (OnNpcKilled). Every other type counts
        /// the target item in the player's inventory instead.
        /// </summary>
        private const byte QuestTypeKillFaction = 2;
        /// <summary>
        /// Quest state codes sent to the client in QuestStateMessage.State. SendQuestState picks
        /// among them in a fixed order of precedence.
        /// </summary>
        private const byte QuestStateNone = 0;
        private const byte QuestStateOffered = 1;
        private const byte QuestStateAccepted = 2;
        private const byte QuestStateReady = 3;
        private const byte QuestStateExpired = 4;
        private const byte QuestStateCompleted = 5;

        /// <summary>
        /// Shared server services: players, clock, chat, factions, traders, items and the storage
        /// backends.
        /// </summary>
        private readonly ServerRuntime runtime;
        /// <summary>
        /// Counters and the last error. The gateway updates them, and StatusReport and
        /// NotifyAiFailure read them.
        /// </summary>
        private readonly AiStatus status = new AiStatus();
        /// <summary>
        /// Hands results from the async gateway tasks back to Tick.
        /// </summary>
        private readonly AiInbox inbox = new AiInbox();

        /// <summary>
        /// Replaced as a whole on reload. Null until Initialize, and most methods return early
        /// while it is null.
        /// </summary>
        private AiConfig config;
        private string configPath = string.Empty;
        private string apiKey = string.Empty;
        /// <summary>
        /// Rebuilt (and the old one disposed) whenever the config or key changes, so requests
        /// started afterwards use the new settings.
        /// </summary>
        private AiGatewayClient gateway;
        private AiRateLimiter limiter;

        /// <summary>
        /// Accepted quests keyed by player id, at most one per player. Quests leave this map when
        /// completed, expired or turned in.
        /// </summary>
        private readonly Dictionary<int, QuestRecord> activeQuests = new Dictionary<int, QuestRecord>(24);
        /// <summary>
        /// Offered but not yet accepted quests keyed by player id. A new offer for the same player
        /// overwrites the old one.
        /// </summary>
        private readonly Dictionary<int, QuestRecord> offers = new Dictionary<int, QuestRecord>(24);
        /// <summary>
        /// Per-player times (seconds from Now) of quest requests that QuotaAllows counted during
        /// the last hour.
        /// </summary>
        private readonly Dictionary<int, List<double>> questRequests = new Dictionary<int, List<double>>(24);
        /// <summary>
        /// Next quest id to hand out per player, cycling from 1 to 255.
        /// </summary>
        private readonly Dictionary<int, byte> nextQuestId = new Dictionary<int, byte>(24);
        /// <summary>
        /// Recent model replies keyed by "npcId|lowercased text". Each entry expires at its Until
        /// time.
        /// </summary>
        private readonly Dictionary<string, CachedReply> cache = new Dictionary<string, CachedReply>(64, StringComparer.Ordinal);
        /// <summary>
        /// Gateway calls still running, keyed by ticket id. HandleStaleCall uses this to know which
        /// fallback to send when a call times out.
        /// </summary>
        private readonly Dictionary<long, PendingAiCall> pendingCalls = new Dictionary<long, PendingAiCall>(16);
        /// <summary>
        /// Tickets that already timed out. A reply that arrives later for one of them is dropped
        /// instead of being applied a second time.
        /// </summary>
        private readonly HashSet<long> expiredTickets = new HashSet<long>();
        /// <summary>
        /// Scratch lists reused on every call so that the tick path does not allocate new lists.
        /// </summary>
        private readonly List<AiInboxItem> drained = new List<AiInboxItem>(8);
        private readonly List<AiPlayerPoint> playerPoints = new List<AiPlayerPoint>(32);
        private readonly List<QuestRecord> expiredScratch = new List<QuestRecord>(8);
        private readonly List<string> cacheScratch = new List<string>(8);

        /// <summary>
        /// Accumulates delta time. Slow housekeeping runs once it reaches 1 second.
        /// </summary>
        private float slowTimer;
        /// <summary>
        /// Accumulates delta time. The config file is checked once it reaches 5 seconds.
        /// </summary>
        private float configTimer;
        /// <summary>
        /// Incremented before each procedural quest, so repeated quests for the same player and
        /// faction get different inputs.
        /// </summary>
        private int proceduralIndex;
        private bool stopped;
        /// <summary>
        /// Last-write time of the config file as last seen. A different value on disk triggers a
        /// reload.
        /// </summary>
        private System.DateTime configWriteTime;

        public ServerAiSystem(ServerRuntime runtime)
        {
            // A null runtime fails at construction, which lets every other method use it without a
            // check.
            this.runtime = runtime ?? throw new ArgumentNullException("runtime");
        }

        public AiConfig Config { get { return config; } }
        public AiStatus Status { get { return status; } }
        public bool Enabled { get { return config != null && config.Enabled; } }
        /// <summary>
        /// A key made only of whitespace counts as missing.
        /// </summary>
        public bool HasKey { get { return !string.IsNullOrWhiteSpace(apiKey); } }
        /// <summary>Локальный бэкенд (Ollama/LM Studio): ключ не нужен, он не уходит в интернет.</summary>
        public bool LocalEndpoint { get { return config != null && AiGatewayClient.IsLocalUrl(config.ApiUrl); } }
        /// <summary>Облако или локальная модель готовы отвечать; иначе — заглушки-шаблоны.</summary>
        public bool CloudActive { get { return Enabled && (HasKey || LocalEndpoint); } }
        public string ConfigPath { get { return configPath; } }
        public int ActiveQuestCount { get { return activeQuests.Count; } }
        public AiRateLimiter Limiter { get { return limiter; } }

        /// <summary>Канал времени скоупа: сек. от старта процесса, без Environment.TickCount (wrap bug).</summary>
        public static double Now()
        {
            // Stopwatch time never wraps, unlike an int tick count, so differences such as now -
            // bucket[i] stay valid however long the process runs.
            return LocalClock.Elapsed.TotalSeconds;
        }

        public void Initialize()
        {
            // The order below matters. The limiter and gateway are built from the loaded config
            // and key, and quests are loaded before the handlers can receive requests.
            configPath = Path.Combine(runtime.DataDirectory, ConfigFileName);
            bool created;
            config = AiConfigStore.LoadOrCreate(configPath, out created);
            apiKey = AiConfigStore.ResolveApiKey(configPath, config);
            // Remembered now, so the first periodic check does not reload a file that was just
            // read.
            configWriteTime = SafeWriteTime();
            BuildLimiter();
            BuildGateway();
            LoadQuests();

            // Keeps the existing PlayerReady delegate and calls it first, so other subscribers
            // still run after this one is chained in.
            Action<PlayerNet> previousReady = NetServices.PlayerReady;
            NetServices.PlayerReady = net =>
            {
                if (previousReady != null)
                {
                    previousReady(net);
                }
                // The wrapper stays installed after Shutdown, so the stopped flag is what turns it
                // into a no-op.
                if (stopped || net == null)
                {
                    return;
                }
                // Активное поручение переживает выход/вход: состояние шлём даже без квеста.
                SendQuestState(net);
            };

            // The second argument is Mirror's requireAuthentication, so these messages are
            // accepted from connections that have not been authenticated.
            NetworkServer.RegisterHandler<QuestRequestMessage>(OnQuestRequest, false);
            NetworkServer.RegisterHandler<QuestAcceptMessage>(OnQuestAccept, false);
            NetworkServer.RegisterHandler<QuestTurnInMessage>(OnQuestTurnIn, false);

            Log.Info("[AI] " + (created ? "Создан конфиг" : "Конфиг")
                + " " + configPath + "; "
                + (CloudActive
                    ? (LocalEndpoint ? "локальная модель " + config.Model + ", " + config.ApiUrl
                        : "облачный режим, модель " + config.Model + ", " + config.ApiUrl)
                    : "локальный режим (ключ не задан или ИИ отключён)"));
            // The hint about where to put a key is logged only for a freshly created config that
            // has no key and no local endpoint.
            if (created && !HasKey && !LocalEndpoint)
            {
                Log.Info("[AI] Впишите API-ключ в " + configPath + " (поле apiKey) или задайте переменную окружения ZENDENIA_AI_KEY. "
                    + "До этого NPC отвечают шаблонами.");
            }
        }

        public void Shutdown()
        {
            // Set first, so that the PlayerReady wrapper and async results arriving during
            // teardown are ignored.
            stopped = true;
            NetworkServer.UnregisterHandler<QuestRequestMessage>();
            NetworkServer.UnregisterHandler<QuestAcceptMessage>();
            NetworkServer.UnregisterHandler<QuestTurnInMessage>();
            if (gateway != null)
            {
                gateway.Dispose();
                gateway = null;
            }
            // Clears all in-memory state. Accepted quests already written to the quests file come
            // back on the next Initialize through LoadQuests.
            inbox.Clear();
            activeQuests.Clear();
            offers.Clear();
            questRequests.Clear();
            nextQuestId.Clear();
            cache.Clear();
            pendingCalls.Clear();
            expiredTickets.Clear();
            playerPoints.Clear();
        }

        public void Tick(float deltaSeconds)
        {
            if (config == null || stopped)
            {
                return;
            }
            // Gateway results are applied every tick, while the config check and housekeeping
            // below run on slower timers.
            DrainInbox();

            // A negative delta is treated as zero, so a backwards clock step cannot make the
            // timers run down.
            float delta = Mathf.Max(0f, deltaSeconds);
            configTimer += delta;
            if (configTimer >= 5f)
            {
                // The timer resets to zero rather than subtracting 5, so an overshoot is not
                // carried into the next interval.
                configTimer = 0f;
                ReloadConfigIfChanged();
            }

            slowTimer += delta;
            if (slowTimer < 1f)
            {
                return;
            }
            slowTimer = 0f;

            double now = Now();
            // Asks the limiter for tickets older than 10 seconds. For each one the timeout is
            // recorded before a fallback is sent, so a late reply is discarded in DrainInbox.
            List<long> stale = limiter.DropStale(now, 10.0);
            for (int i = 0; i < stale.Count; i++)
            {
                expiredTickets.Add(stale[i]);
                HandleStaleCall(stale[i]);
            }
            // Caps the set of timed-out tickets. Once it passes 128 entries it is emptied
            // completely, and a reply arriving after that for an old ticket is no longer
            // recognised as late.
            if (expiredTickets.Count > 128)
            {
                expiredTickets.Clear();
            }
            ExpireQuests(now);
            PruneCache(now);
        }

        // ------------------------------------------------------------------ конфиг

        private void BuildLimiter()
        {
            // A positive CooldownPerPlayerSeconds overrides the RateLimit section. Otherwise the
            // section's value is used with a floor of 1 second: PerPlayerSeconds = 0 gives 1, and
            // 30 gives 30.
            int perPlayer = config.CooldownPerPlayerSeconds > 0
                ? config.CooldownPerPlayerSeconds
                : Math.Max(1, config.RateLimit.PerPlayerSeconds);
            limiter = new AiRateLimiter(
                config.RateLimit.GlobalPerMinute,
                perPlayer,
                config.RateLimit.MaxPending);
        }

        private void BuildGateway()
        {
            if (gateway != null)
            {
                gateway.Dispose();
            }
            // The old client is disposed before being replaced. The status object is shared, so
            // the counters survive rebuilds.
            gateway = new AiGatewayClient(config, apiKey, status, null);
        }

        private System.DateTime SafeWriteTime()
        {
            try
            {
                // Returns DateTime.MinValue when the file is missing or the check throws. The
                // reload logic treats that value as "no change".
                return File.Exists(configPath) ? File.GetLastWriteTimeUtc(configPath) : System.DateTime.MinValue;
            }
            catch (Exception)
            {
                return System.DateTime.MinValue;
            }
        }

        private void ReloadConfigIfChanged()
        {
            System.DateTime writeTime = SafeWriteTime();
            // A missing or unreadable file keeps the current config instead of reverting to
            // defaults.
            if (writeTime == System.DateTime.MinValue || writeTime == configWriteTime)
            {
                return;
            }
            // The time is stored before loading, so a file that fails to parse is not retried
            // every 5 seconds until it is written again.
            configWriteTime = writeTime;
            AiConfig fresh = AiConfigStore.Load(configPath);
            string freshKey = AiConfigStore.ResolveApiKey(configPath, fresh);
            config = fresh;
            apiKey = freshKey;
            BuildLimiter();
            BuildGateway();
            // Cached replies were produced under the previous model and settings, so they are
            // discarded.
            cache.Clear();
            Log.Info("[AI] Конфиг перечитан: " + config.ApiUrl + ", модель " + config.Model + ", ключ " + (HasKey ? "есть" : "нет") + ".");
        }

        // ------------------------------------------------------------------ локальный чат

        /// <summary>
        /// Локальный чат-захват: игрок рядом с NPC под ИИ — отвечает контекстный агент.
        /// Возвращает мгновенно, обращение к модели идёт асинхронно.
        /// </summary>
        public void OnLocalChat(PlayerNet sender, string text)
        {
            if (stopped || sender == null || config == null)
            {
                return;
            }
            // Picks the closest living faction NPC or trader within the chat trigger radius. If
            // none is in range, the message is plain chat and nothing happens here.
            AiNpcRef npc = FindNearestNpc(sender, config.NpcChat.TriggerRadiusM);
            if (npc == null)
            {
                return;
            }
            Respond(sender, npc, text);
        }

        /// <summary>Диалог окна «Говорить»: реплика-шаблон от NPC.</summary>
        public void OnNpcTalk(PlayerNet net, object npcRecord)
        {
            if (stopped || net == null || config == null || npcRecord == null)
            {
                return;
            }
            // npcRecord is typed as object. A value that is not a FactionNpcRecord makes
            // FromFactionNpc return null, and nothing is said.
            AiNpcRef npc = FromFactionNpc(npcRecord);
            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (npc == null || record == null)
            {
                return;
            }
            // The Talk window always answers with a template phrase, even when the cloud model is
            // active.
            DeliverFallback(net, record, npc);
        }

        public void OnTraderTalk(PlayerNet net, TraderRecord trader)
        {
            if (stopped || net == null || config == null || trader == null)
            {
                return;
            }
            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                return;
            }
            DeliverFallback(net, record, FromTrader(trader));
        }

        private void Respond(PlayerNet net, AiNpcRef npc, string playerText)
        {
            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                return;
            }
            double now = Now();
            // The player's text is cleaned and limited to 200 characters before use. Input that is
            // empty after cleaning consumes no rate-limit slot.
            string clipped = AiOutputSanitizer.SanitizeInput(playerText, 200);
            if (clipped.Length == 0)
            {
                return;
            }
            AiTicket ticket;
            string reason;
            // Each request needs a limiter ticket. Every path after this point completes the
            // ticket: here for the fallback and cache cases, and in DrainInbox for gateway calls.
            if (!limiter.TryBegin(record.Id, now, out ticket, out reason))
            {
                // A refused request is only counted in the status. The player gets no reply and no
                // message.
                status.MarkRateLimited();
                return;
            }
            if (!CloudActive)
            {
                // Без ключа игра обязана жить: отвечаем контекстной заглушкой.
                limiter.Complete(ticket, now);
                DeliverFallback(net, record, npc);
                return;
            }
            // Key example: NPC 42 and input "Hello There" give "42|hello there". The same question
            // to the same NPC then reuses a cached reply until it expires.
            string cacheKey = npc.NpcId + "|" + clipped.ToLowerInvariant();
            CachedReply cached;
            // Expired entries may still be in the map until the next PruneCache, so the Until
            // check is needed here too.
            if (cache.TryGetValue(cacheKey, out cached) && cached.Until > now)
            {
                limiter.Complete(ticket, now);
                DeliverSay(npc, cached.Text);
                return;
            }
            AiNpcContext context = BuildContext(npc, record);
            AiRequest request = new AiRequest
            {
                Kind = AiRequestKind.Chat,
                PlayerId = record.Id,
                NpcId = npc.NpcId,
                NpcName = npc.Name,
                Faction = npc.Faction,
                Ticket = ticket.Id,
                CreatedAt = now,
                CacheKey = cacheKey,
                SystemPrompt = AiPromptBuilder.BuildSystemPrompt(context),
                UserPrompt = AiPromptBuilder.BuildUserPrompt(clipped),
                MaxTokens = 320,
                Temperature = 0.75f
            };
            StartChat(request, npc);
        }

        private void StartChat(AiRequest request, AiNpcRef npc)
        {
            // Registered before the call starts, so a timeout always finds the player and NPC and
            // can send a template reply.
            pendingCalls[request.Ticket] = new PendingAiCall
            {
                Kind = AiRequestKind.Chat,
                PlayerId = request.PlayerId,
                NpcId = npc.NpcId,
                NpcKind = npc.Kind,
                Faction = npc.Faction
            };
            // The task is not awaited. The method returns at once, and the result comes back only
            // through the inbox.
            RunChatAsync(request, npc);
        }

        private async Task RunChatAsync(AiRequest request, AiNpcRef npc)
        {
            AiReply reply;
            try
            {
                // ConfigureAwait(false) lets the continuation run on a thread-pool thread. For
                // that reason the method only builds an inbox item and touches no game state.
                reply = await gateway.ChatAsync(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any exception, cancellation included, becomes a fallback reply whose reason is
                // the exception type name. The inbox therefore gets exactly one item for each
                // call.
                reply = AiReply.FallbackReply(exception.GetType().Name);
            }
            AiInboxItem item = new AiInboxItem
            {
                Kind = AiRequestKind.Chat,
                PlayerId = request.PlayerId,
                NpcId = request.NpcId,
                NpcKind = npc.Kind,
                NpcRole = npc.Role,
                FactionId = (byte)npc.Faction,
                NpcName = npc.Name,
                CacheKey = request.CacheKey,
                Ticket = request.Ticket,
                Reply = reply,
                CompletedAt = Now()
            };
            inbox.Post(item);
        }

        // ------------------------------------------------------------------ inbox

        private void DrainInbox()
        {
            drained.Clear();
            // The second argument, 8, caps how many results one tick applies.
            inbox.Drain(drained, 8);
            for (int i = 0; i < drained.Count; i++)
            {
                AiInboxItem item = drained[i];
                // The ticket is released and the pending entry removed before anything else,
                // including for replies that are then discarded, so limiter slots are not held by
                // finished calls.
                limiter.Complete(item.Ticket, Now());
                pendingCalls.Remove(item.Ticket);
                // Remove both tests and clears the mark. A late reply is dropped once, and a
                // ticket id that comes up again later is not affected.
                if (expiredTickets.Remove(item.Ticket))
                {
                    // Тикет уже отменялся по истечении max-wait — заглушка ушла в главном потоке.
                    status.MarkDropped();
                    continue;
                }
                if (item.Kind == AiRequestKind.Chat)
                {
                    ApplyChat(item);
                }
                else
                {
                    ApplyQuestOffer(item);
                }
            }
        }

        private void HandleStaleCall(long ticket)
        {
            PendingAiCall call;
            // A ticket may time out after its reply was already applied, or may not belong to this
            // class. Either way there is no pending entry and nothing is sent.
            if (!pendingCalls.TryGetValue(ticket, out call))
            {
                return;
            }
            pendingCalls.Remove(ticket);
            status.MarkDropped();
            PlayerNet net = runtime.FindOnline(call.PlayerId);
            // The player record is only looked up for players who are online, because the fallback
            // must be delivered to a live connection.
            PlayerRecord record = net != null ? runtime.Players.Get(call.PlayerId) : null;
            if (net == null || record == null)
            {
                return;
            }
            if (call.Kind == AiRequestKind.Quest)
            {
                // A timed-out quest call gives the player a procedural offer, unless they already
                // hold a quest or an offer.
                if (activeQuests.ContainsKey(call.PlayerId) || offers.ContainsKey(call.PlayerId))
                {
                    return;
                }
                OfferProcedural(net, record, call.Faction);
                runtime.Chat.SendSystem(net, "Лидер продиктовал поручение по старой разнарядке.");
                return;
            }
            // A timed-out chat call gets a template phrase, provided the NPC still exists.
            AiNpcRef npc = FindNpcRef(call.NpcId, call.NpcKind);
            if (npc != null)
            {
                DeliverFallback(net, record, npc);
            }
        }

        private void ApplyChat(AiInboxItem item)
        {
            PlayerNet net = runtime.FindOnline(item.PlayerId);
            // The player may have left while the model was answering. Their reply is then dropped
            // without being cached.
            if (net == null || net.connectionToClient == null)
            {
                return;
            }
            PlayerRecord record = runtime.Players.Get(item.PlayerId);
            if (record == null)
            {
                return;
            }
            AiNpcRef npc = FindNpcRef(item.NpcId, item.NpcKind);
            if (npc == null)
            {
                return;
            }
            int limit = config.NpcChat.MaxReplyChars;
            string text;
            string reason;
            // A model reply is used only when it is Ok, passes the sanitizer within MaxReplyChars,
            // and is not empty. Only such replies are broadcast and cached.
            if (item.Reply != null && item.Reply.Ok && AiOutputSanitizer.TrySanitize(item.Reply.Text, limit, out text, out reason) && text.Length > 0)
            {
                DeliverSay(npc, text);
                CacheReply(item.CacheKey, text, Now());
                return;
            }
            // Сбой модели в рантайме: тихо в лог, игроку — короткое системное сообщение.
            NotifyAiFailure(net, record, item.Reply == null ? "no_reply" : (item.Reply.Ok ? "sanitized" : item.Reply.Reason));
            DeliverFallback(net, record, npc);
        }

        private void NotifyAiFailure(PlayerNet net, PlayerRecord record, string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return;
            }
            string shown = reason;
            // Generic transport reasons are replaced with the status's last error text, which says
            // more. Text longer than 220 characters is cut to 219 characters plus an ellipsis, so
            // it stays 220 long.
            if (reason == "network" || reason == "gateway")
            {
                // Нужен текст причины (например HTTP 401 или «неверная модель»), не просто «network».
                if (!string.IsNullOrEmpty(status.LastError))
                {
                    shown = status.LastError;
                    if (shown.Length > 220)
                    {
                        shown = shown.Substring(0, 219) + "…";
                    }
                }
            }
            Log.Warn("[AI] Ответ модели недоступен (" + shown + "); использую локальный шаблон.");
            // Only admins and the host's own local player see the failure in chat. Other players
            // just get the template reply.
            bool staff = record != null && record.Role >= PlayerRole.Admin;
            if (net != null && net.isLocalPlayer)
            {
                staff = true;
            }
            if (staff && net != null)
            {
                runtime.Chat.SendSystem(net, "[ИИ] модель недоступна: " + shown + ". Отвечаю шаблоном.");
            }
        }

        private void DeliverFallback(PlayerNet net, PlayerRecord record, AiNpcRef npc)
        {
            // Neutral NPCs always report the standing "нейтрал". Other NPCs turn the player's
            // reputation with their faction into a standing name.
            string standing = npc.Faction == FactionId.Neutral
                ? "нейтрал"
                : FactionService.StandingName(FactionService.RepOf(record, npc.Faction));
            // The phrase depends on NPC id, role, faction, game hour, weather, curfew, standing
            // and name. Without a clock the weather counts as clear and there is no curfew.
            string phrase = NpcPhraseBank.Pick(
                npc.NpcId,
                npc.Role,
                npc.Faction,
                runtime.GameHour,
                runtime.Clock != null ? runtime.Clock.Weather : WeatherKind.Clear,
                runtime.Clock != null && runtime.Clock.Curfew,
                standing,
                npc.Name);
            string clean;
            string reason;
            // Template phrases go through the same sanitizer as model output. A rejected template
            // is replaced with one fixed line, so the player always gets an answer.
            if (!AiOutputSanitizer.TrySanitize(phrase, config.NpcChat.MaxReplyChars, out clean, out reason))
            {
                // Реплика по таблице должна пройти фильтр; страховка на случай пустого шаблона.
                phrase = "Не сейчас. Иди своей дорогой.";
            }
            else
            {
                phrase = clean;
            }
            DeliverSay(npc, phrase);
        }

        /// <summary>
        /// Маршрутизация событийной модели: реплика доставляется всем живым игрокам
        /// в пределах радиуса трансляции НПС. Никакого регулярного перебора —
        /// сообщение отправляется по факту ответа, если кому-то оно нужно.
        /// </summary>
        private void DeliverSay(AiNpcRef npc, string text)
        {
            if (npc == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            float radius = config.NpcChat.BroadcastRadiusM;
            // Takes a snapshot of every player's position on each call, then keeps those within
            // BroadcastRadiusM of the NPC. The reply is heard by everyone nearby, not only the
            // player who spoke.
            playerPoints.Clear();
            foreach (PlayerNet other in runtime.AllPlayerNets())
            {
                if (other == null)
                {
                    continue;
                }
                playerPoints.Add(new AiPlayerPoint(other.PlayerId, PlayerNet.ToVec3(other.transform.position)));
            }
            List<int> recipients = AiRouting.RecipientsWithin(playerPoints, npc.Position, radius);
            for (int i = 0; i < recipients.Count; i++)
            {
                // Recipients are looked up again by id, and players who are offline or have no
                // connection are skipped.
                PlayerNet target = runtime.FindOnline(recipients[i]);
                if (target == null || target.connectionToClient == null)
                {
                    continue;
                }
                // Each recipient gets two messages: an NPC speech message with the NPC's position,
                // and a copy on chat channel 0 under the NPC's name.
                target.connectionToClient.Send(new NpcSayMessage
                {
                    NpcId = npc.NpcId,
                    Kind = npc.Kind,
                    NpcName = npc.Name,
                    Text = text,
                    Position = new Vector3(npc.Position.X, npc.Position.Y, npc.Position.Z)
                });
                target.connectionToClient.Send(new ChatMessage
                {
                    Channel = 0,
                    Sender = npc.Name,
                    Text = text
                });
            }
        }

        // ------------------------------------------------------------------ поручения

        private void OnQuestRequest(NetworkConnectionToClient conn, QuestRequestMessage message)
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
            // The checks run from cheapest to most specific. Each refusal sends the player a
            // system message explaining why.
            if (!DeathRules.CanAct(record))
            {
                runtime.Chat.SendSystem(net, "Вы мертвы. Нажмите «Возродиться».");
                return;
            }
            if (!config.Quests.Enabled)
            {
                runtime.Chat.SendSystem(net, "Лидеры пока не выдают поручений.");
                return;
            }
            ServerFactionNpcSystem.FactionNpcRecord npc = runtime.Factions != null ? runtime.Factions.FindNpc(message.NpcId) : null;
            if (npc == null || npc.role != RoleLeader)
            {
                runtime.Chat.SendSystem(net, "Поручения выдаёт только лидер фракции.");
                return;
            }
            // The player must be within 6 m of the leader, measured on the flat ground plane.
            if (NpcPerception.FlatDistance(PlayerNet.ToVec3(net.transform.position), npc.pos) > 6f)
            {
                runtime.Chat.SendSystem(net, "Подойдите к лидеру ближе.");
                return;
            }
            FactionId faction = (FactionId)npc.factionId;
            if (!FactionService.IsFriendly(record, faction))
            {
                runtime.Chat.SendSystem(net, string.Format("Лидер доверяет только «своим» (репутация от {0}).", 100));
                return;
            }
            if (activeQuests.ContainsKey(record.Id))
            {
                SendQuestState(net);
                runtime.Chat.SendSystem(net, "Сначала сдайте текущее поручение.");
                return;
            }
            double gameHours = runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0;
            QuestRecord existingOffer;
            // An offer that is still valid is sent again without using quota or calling the model.
            if (offers.TryGetValue(record.Id, out existingOffer) && !existingOffer.IsOverdue(gameHours))
            {
                SendOffer(net, existingOffer);
                return;
            }
            double now = Now();
            // The quota slot is used here, before the choice between procedural and model-made
            // quests, so both kinds count toward PerPlayerPerHour.
            if (!QuotaAllows(record.Id, now))
            {
                runtime.Chat.SendSystem(net, "Лидер уже выдал всё, что мог, на этот час.");
                return;
            }
            AiNpcRef npcRef = FromFactionNpc(npc);
            if (npcRef == null)
            {
                return;
            }
            if (!CloudActive)
            {
                OfferProcedural(net, record, faction);
                return;
            }
            AiTicket ticket;
            string reason;
            if (!limiter.TryBegin(record.Id, now, out ticket, out reason))
            {
                status.MarkRateLimited();
                runtime.Chat.SendSystem(net, "Лидер обдумывает поручение. Подождите немного.");
                return;
            }
            AiNpcContext context = BuildContext(npcRef, record);
            // Quest requests allow more tokens than chat, because the reply must contain a whole
            // quest that AiQuestValidator can parse.
            AiRequest request = new AiRequest
            {
                Kind = AiRequestKind.Quest,
                PlayerId = record.Id,
                NpcId = npcRef.NpcId,
                NpcName = npcRef.Name,
                Faction = faction,
                Ticket = ticket.Id,
                CreatedAt = now,
                SystemPrompt = AiPromptBuilder.BuildQuestSystemPrompt(context),
                UserPrompt = AiPromptBuilder.BuildQuestUserPrompt(record.Name),
                MaxTokens = 700,
                Temperature = 0.8f
            };
            StartQuest(request);
        }

        private void StartQuest(AiRequest request)
        {
            // NpcKind is 0 because quests come only from faction leaders. A faction is stored so
            // that a timeout can build a procedural quest.
            pendingCalls[request.Ticket] = new PendingAiCall
            {
                Kind = AiRequestKind.Quest,
                PlayerId = request.PlayerId,
                NpcId = request.NpcId,
                NpcKind = 0,
                Faction = request.Faction
            };
            RunQuestAsync(request);
        }

        private async Task RunQuestAsync(AiRequest request)
        {
            AiReply reply;
            try
            {
                reply = await gateway.ChatAsync(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                reply = AiReply.FallbackReply(exception.GetType().Name);
            }
            AiInboxItem item = new AiInboxItem
            {
                Kind = AiRequestKind.Quest,
                PlayerId = request.PlayerId,
                NpcId = request.NpcId,
                FactionId = (byte)request.Faction,
                NpcName = request.NpcName,
                Ticket = request.Ticket,
                Reply = reply,
                CompletedAt = Now()
            };
            inbox.Post(item);
        }

        /// <summary>Процедурное поручение из детерминированной меры мира — без модели.</summary>
        private void OfferProcedural(PlayerNet net, PlayerRecord record, FactionId faction)
        {
            QuestRecord quest = AiQuestValidator.BuildRecord(
                AiQuestValidator.Normalize(ProceduralQuestTable.Generate(faction, record.Id, GameWorld.Seed, ++proceduralIndex), config.Quests),
                faction,
                record.Id,
                NextQuestId(record.Id),
                runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0);
            // Replaces any earlier offer, so a player holds at most one offer.
            offers[record.Id] = quest;
            SendOffer(net, quest);
        }

        private void ApplyQuestOffer(AiInboxItem item)
        {
            PlayerNet net = runtime.FindOnline(item.PlayerId);
            if (net == null || net.connectionToClient == null)
            {
                return;
            }
            PlayerRecord record = runtime.Players.Get(item.PlayerId);
            if (record == null)
            {
                return;
            }
            FactionId faction = (FactionId)item.FactionId;
            AiQuest parsed = null;
            bool valid = false;
            // Starts with a reason for the case with no usable reply. TryParse and Validate
            // overwrite it with their own reason when they reject a reply that was Ok.
            string reason = item.Reply == null ? "no_reply" : (item.Reply.Ok ? "invalid_quest" : item.Reply.Reason);
            if (item.Reply != null && item.Reply.Ok)
            {
                if (!AiQuestValidator.TryParse(item.Reply.Text, out parsed, out reason))
                {
                    valid = false;
                }
                else if (!AiQuestValidator.Validate(parsed, config.Quests, faction, out reason))
                {
                    valid = false;
                }
                else
                {
                    valid = true;
                }
            }
            if (!valid)
            {
                NotifyAiFailure(net, record, reason);
                // Any failure (no reply, gateway error, bad JSON or failed validation) is replaced
                // by a procedural quest, so the player always receives an offer.
                parsed = ProceduralQuestTable.Generate(faction, item.PlayerId, GameWorld.Seed, ++proceduralIndex);
                runtime.Chat.SendSystem(net, "Лидер продиктовал поручение по старой разнарядке.");
            }
            // Normalizes both model-made and procedural quests against the quest config before the
            // record is built.
            parsed = AiQuestValidator.Normalize(parsed, config.Quests);
            QuestRecord quest = AiQuestValidator.BuildRecord(
                parsed,
                faction,
                item.PlayerId,
                NextQuestId(item.PlayerId),
                runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0);
            offers[item.PlayerId] = quest;
            SendOffer(net, quest);
        }

        private void SendOffer(PlayerNet net, QuestRecord quest)
        {
            if (net == null || net.connectionToClient == null || quest == null)
            {
                return;
            }
            double gameHours = runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0;
            // Counts are clamped to 0..255 and the deadline in minutes to 0..32767 to fit the
            // message fields. A quest with 300 targets is therefore sent as 255.
            net.connectionToClient.Send(new QuestOfferMessage
            {
                Quest = new QuestNet
                {
                    QuestId = quest.QuestId,
                    Type = quest.Type,
                    Title = quest.Title,
                    Description = quest.Description,
                    TargetItemId = quest.TargetItemId,
                    TargetCount = (byte)Mathf.Clamp(quest.TargetCount, 0, 255),
                    TargetFaction = quest.TargetFaction,
                    Talons = (short)quest.Talons,
                    RewardItemId = quest.RewardItemId,
                    RewardCount = (byte)Mathf.Clamp(quest.RewardCount, 0, 255),
                    Rep = (byte)Mathf.Clamp(quest.Rep, 0, 255),
                    DeadlineGameMinute = (short)Mathf.Clamp((int)quest.MinutesLeft(gameHours), 0, short.MaxValue)
                }
            });
            SendQuestState(net, quest, QuestStateOffered);
        }

        private void OnQuestAccept(NetworkConnectionToClient conn, QuestAcceptMessage message)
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
                runtime.Chat.SendSystem(net, "Вы мертвы. Нажмите «Возродиться».");
                return;
            }
            QuestRecord quest;
            // The accept must name the quest id of the current offer. An accept for an older offer
            // that was since replaced is refused.
            if (!offers.TryGetValue(record.Id, out quest) || quest.QuestId != message.QuestId)
            {
                runtime.Chat.SendSystem(net, "Поручение устарело. Попросите новое.");
                return;
            }
            if (activeQuests.ContainsKey(record.Id))
            {
                runtime.Chat.SendSystem(net, "У вас уже есть активное поручение.");
                SendQuestState(net);
                return;
            }
            double gameHours = runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0;
            // An offer that expired between being offered and being accepted is discarded here.
            if (quest.IsOverdue(gameHours))
            {
                offers.Remove(record.Id);
                runtime.Chat.SendSystem(net, "Срок поручения истёк. Попросите новое.");
                return;
            }
            // The quest becomes active and the offer is removed. It is then written to the quests
            // file so it survives a restart.
            quest.Accepted = true;
            activeQuests[record.Id] = quest;
            offers.Remove(record.Id);
            PersistQuest(quest);
            runtime.Chat.SendSystem(net, "Поручение принято: «" + quest.Title + "».");
            SendQuestState(net);
        }

        private void OnQuestTurnIn(NetworkConnectionToClient conn, QuestTurnInMessage message)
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
                runtime.Chat.SendSystem(net, "Вы мертвы. Нажмите «Возродиться».");
                return;
            }
            ServerFactionNpcSystem.FactionNpcRecord npc = runtime.Factions != null ? runtime.Factions.FindNpc(message.NpcId) : null;
            if (npc == null || npc.role != RoleLeader)
            {
                runtime.Chat.SendSystem(net, "Сдать поручение можно только лидеру.");
                return;
            }
            // Turn-in has the same leader and 6 m rules as requesting a quest.
            if (NpcPerception.FlatDistance(PlayerNet.ToVec3(net.transform.position), npc.pos) > 6f)
            {
                runtime.Chat.SendSystem(net, "Подойдите к лидеру ближе.");
                return;
            }
            QuestRecord quest;
            if (!activeQuests.TryGetValue(record.Id, out quest))
            {
                runtime.Chat.SendSystem(net, "У вас нет активного поручения.");
                SendQuestState(net);
                return;
            }
            double gameHours = runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0;
            string error;
            // TryTurnIn decides both outcomes, and its error text is shown to the player in both
            // cases. On failure the quest stays active unless the check marked it Expired.
            if (!AiQuestTurnIn.TryTurnIn(quest, record, runtime.Items.Inventories, gameHours, out error))
            {
                if (quest.Expired)
                {
                    // Просроченное поручение снимаем с игрока.
                    activeQuests.Remove(record.Id);
                    PersistQuest(quest);
                }
                runtime.Chat.SendSystem(net, error);
                SendQuestState(net);
                return;
            }
            // After a successful turn-in the quest is removed and written in its final state. The
            // player is saved and sent fresh inventory and reputation, since the reward may have
            // changed both.
            activeQuests.Remove(record.Id);
            PersistQuest(quest);
            runtime.Backend.UpsertPlayer(record);
            runtime.Items.SendInventory(net);
            runtime.Factions?.SendRepState(net);
            runtime.Chat.SendSystem(net, error);
            SendQuestState(net);
        }

        /// <summary>Поручения с целью «убить фракцию» засчитывают убийства NPC нужной фракции.</summary>
        public void OnNpcKilled(int killerPlayerId, byte victimFactionId)
        {
            // Kills without a player killer (id 0 or below) are ignored.
            if (stopped || killerPlayerId <= 0)
            {
                return;
            }
            QuestRecord quest;
            if (!activeQuests.TryGetValue(killerPlayerId, out quest))
            {
                return;
            }
            if (quest.Type != QuestTypeKillFaction)
            {
                return;
            }
            if (quest.TargetFaction != victimFactionId)
            {
                return;
            }
            // Progress stops at TargetCount. Kills beyond the target are neither counted nor
            // written to the quests file.
            if (quest.Progress >= quest.TargetCount)
            {
                return;
            }
            // Every counted kill is written to the file, so progress survives a restart.
            quest.Progress++;
            PersistQuest(quest);
            SendQuestState(runtime.FindOnline(killerPlayerId));
        }

        public void SendQuestState(PlayerNet net)
        {
            if (net == null || net.connectionToClient == null)
            {
                return;
            }
            QuestRecord quest;
            if (!activeQuests.TryGetValue(net.PlayerId, out quest))
            {
                // A player without an active quest gets state 0, which clears any quest shown by
                // the client. This also runs on every PlayerReady.
                net.connectionToClient.Send(new QuestStateMessage { State = QuestStateNone });
                return;
            }
            SendQuestState(net, quest, QuestStateAccepted);
        }

        private void SendQuestState(PlayerNet net, QuestRecord quest, byte fallbackState)
        {
            if (net == null || net.connectionToClient == null || quest == null)
            {
                return;
            }
            double gameHours = runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0;
            PlayerRecord record = runtime.Players.Get(net.PlayerId);
            int progress = quest.Progress;
            // For item quests the progress shown is the live count of the target item in the
            // player's inventory. The stored Progress is used only for kill quests.
            if (quest.Type != QuestTypeKillFaction && record != null && runtime.Items != null)
            {
                InventoryData inventory = runtime.Items.Inventories.Ensure(record);
                progress = inventory != null ? inventory.CountOf(quest.TargetItemId) : 0;
            }
            // State precedence: completed, then expired or overdue, then ready when progress meets
            // the target, then accepted. If none apply, the caller's fallback is used. An
            // unaccepted offer with progress 0 and a target of 3 therefore stays Offered.
            byte state = fallbackState;
            if (quest.Completed)
            {
                state = QuestStateCompleted;
            }
            else if (quest.Expired || quest.IsOverdue(gameHours))
            {
                state = QuestStateExpired;
            }
            else if (progress >= quest.TargetCount)
            {
                state = QuestStateReady;
            }
            else if (quest.Accepted)
            {
                state = QuestStateAccepted;
            }
            net.connectionToClient.Send(new QuestStateMessage
            {
                QuestId = quest.QuestId,
                State = state,
                Type = quest.Type,
                Title = quest.Title,
                Description = quest.Description,
                TargetItemId = quest.TargetItemId,
                TargetCount = (byte)Mathf.Clamp(quest.TargetCount, 0, 255),
                Progress = (byte)Mathf.Clamp(progress, 0, 255),
                TargetFaction = quest.TargetFaction,
                Talons = (short)quest.Talons,
                RewardItemId = quest.RewardItemId,
                RewardCount = (byte)Mathf.Clamp(quest.RewardCount, 0, 255),
                Rep = (byte)Mathf.Clamp(quest.Rep, 0, 255),
                MinutesLeft = quest.MinutesLeft(gameHours)
            });
        }
        // ------------------------------------------------------------------ квоты и кулдауны

        private bool QuotaAllows(int playerId, double now)
        {
            List<double> bucket;
            if (!questRequests.TryGetValue(playerId, out bucket))
            {
                bucket = new List<double>(4);
                questRequests[playerId] = bucket;
            }
            // Sliding one-hour window. With PerPlayerPerHour = 3 and requests at 0, 100 and 200 s,
            // a request at 300 s is refused. At 3601 s the 0 s entry is older than 3600 s and is
            // dropped, so that request is allowed.
            for (int i = bucket.Count - 1; i >= 0; i--)
            {
                if (now - bucket[i] > 3600.0)
                {
                    bucket.RemoveAt(i);
                }
            }
            // A limit of 0 or less is treated as 1 request per hour.
            if (bucket.Count >= Math.Max(1, config.Quests.PerPlayerPerHour))
            {
                return false;
            }
            bucket.Add(now);
            return true;
        }

        private byte NextQuestId(int playerId)
        {
            byte id;
            // Ids run 1, 2, …, 255 and then wrap to 1. The next id is stored before this one is
            // returned.
            id = nextQuestId.TryGetValue(playerId, out id) ? id : (byte)1;
            nextQuestId[playerId] = id == 255 ? (byte)1 : (byte)(id + 1);
            return id;
        }

        private void ExpireQuests(double now)
        {
            expiredScratch.Clear();
            double gameHours = runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0;
            // Overdue quests are collected first and removed afterwards, because a Dictionary
            // cannot be changed while it is being enumerated.
            foreach (KeyValuePair<int, QuestRecord> pair in activeQuests)
            {
                if (pair.Value.IsOverdue(gameHours))
                {
                    expiredScratch.Add(pair.Value);
                }
            }
            for (int i = 0; i < expiredScratch.Count; i++)
            {
                QuestRecord quest = expiredScratch[i];
                // Marked Expired and written before removal, so LoadQuests also treats the quest
                // as finished after a restart.
                quest.Expired = true;
                activeQuests.Remove(quest.PlayerId);
                PersistQuest(quest);
                PlayerNet net = runtime.FindOnline(quest.PlayerId);
                if (net != null)
                {
                    runtime.Chat.SendSystem(net, "Срок поручения «" + quest.Title + "» истёк. Награды не будет.");
                    SendQuestState(net);
                }
            }
            expiredScratch.Clear();
            // Unaccepted offers are pruned against the same game-hour value, through the
            // RemoveAllExpired extension.
            QuestOfferDictionaryExtensions.RemoveAllExpired(offers, gameHours);
        }

        private void PruneCache(double now)
        {
            if (cache.Count == 0)
            {
                return;
            }
            cacheScratch.Clear();
            foreach (KeyValuePair<string, CachedReply> pair in cache)
            {
                if (pair.Value.Until <= now)
                {
                    cacheScratch.Add(pair.Key);
                }
            }
            for (int i = 0; i < cacheScratch.Count; i++)
            {
                cache.Remove(cacheScratch[i]);
            }
            cacheScratch.Clear();

            // If 64 or more entries remain after removing expired ones, half of the keys are
            // removed in dictionary enumeration order, not by age. With 70 entries, 35 are
            // removed.
            if (cache.Count < 64)
            {
                return;
            }
            // Потолок RAM: вымываем половину записей, если кэш перерастает отведённое место.
            List<string> keys = new List<string>(cache.Keys);
            int drop = keys.Count / 2;
            for (int i = 0; i < drop; i++)
            {
                cache.Remove(keys[i]);
            }
        }

        private void CacheReply(string key, string text, double now)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // Above 96 entries, new replies are not cached until PruneCache has made room.
            if (cache.Count >= 96)
            {
                return;
            }
            // A CacheSeconds of 0 or less turns caching off.
            int seconds = Math.Max(0, config.NpcChat.CacheSeconds);
            if (seconds == 0)
            {
                return;
            }
            cache[key] = new CachedReply { Text = text, Until = now + seconds };
        }

        // ------------------------------------------------------------------ персистентность

        private void LoadQuests()
        {
            if (runtime.Meta == null)
            {
                return;
            }
            List<QuestRecord> stored = runtime.Meta.LoadJsonLines<QuestRecord>(QuestsFileName);
            // Lines are replayed oldest first, so the last line for a player decides their state.
            // A completed or expired line removes an earlier accepted one.
            for (int i = 0; i < stored.Count; i++)
            {
                QuestRecord quest = stored[i];
                if (quest == null || quest.PlayerId <= 0)
                {
                    continue;
                }
                // Resumes the id counter after the last stored quest id: 7 gives 8, and 255 wraps
                // to 1.
                nextQuestId[quest.PlayerId] = quest.QuestId >= 255 ? (byte)1 : (byte)(quest.QuestId + 1);
                if (quest.Completed || quest.Expired)
                {
                    activeQuests.Remove(quest.PlayerId);
                    continue;
                }
                // Unaccepted offers in the file are ignored, so offers do not survive a restart.
                if (quest.Accepted)
                {
                    // Дедлайн перезапущенного процесса заново привязывается к игровому времени.
                    if (runtime.Clock != null)
                    {
                        // The game clock may differ after a restart, so the deadline is rebuilt
                        // from the saved remaining minutes. With 30 minutes saved and the clock at
                        // 10.0 hours, the deadline becomes 10.5 hours.
                        quest.DeadlineTotalGameHours = runtime.Clock.TotalGameHours + Math.Max(0.0, quest.RemainingGameMinutes) / 60.0;
                    }
                    activeQuests[quest.PlayerId] = quest;
                }
            }
            if (activeQuests.Count > 0)
            {
                Log.Info(string.Format("[AI] Загружено активных поручений: {0}.", activeQuests.Count));
            }
        }

        private void PersistQuest(QuestRecord quest)
        {
            if (quest == null || runtime.Meta == null)
            {
                return;
            }
            double gameHours = runtime.Clock != null ? runtime.Clock.TotalGameHours : 0.0;
            // Before appending, the remaining minutes are recomputed from the deadline, and an
            // overdue quest stores 0. A deadline of 130.5 h at game hour 130.0 stores 30 minutes.
            quest.RemainingGameMinutes = Math.Max(0.0, (quest.DeadlineTotalGameHours - gameHours) * 60.0);
            runtime.Meta.AppendJsonLine(QuestsFileName, quest);
        }

        // ------------------------------------------------------------------ консольные команды

        /// <summary>Включение/выключение ИИ в рантайме; пишет config и сбрасывает кэш.</summary>
        public bool SetEnabled(bool enabled, out string reply)
        {
            if (config == null)
            {
                reply = "Конфиг ИИ не загружен.";
                return false;
            }
            // The config file is saved and its write time recorded at once, so the 5-second check
            // does not reload this class's own write.
            config.Enabled = enabled;
            AiConfigStore.Save(configPath, config);
            configWriteTime = SafeWriteTime();
            apiKey = AiConfigStore.ResolveApiKey(configPath, config);
            // The gateway is rebuilt and the cache cleared so the change applies to the next
            // request. The limiter keeps its current settings.
            BuildGateway();
            cache.Clear();
            reply = enabled
                ? (CloudActive ? "ИИ включён: облачный шлюз доступен." : "ИИ включён, но ключ пуст — NPC отвечают шаблонами.")
                : "ИИ выключен: NPC отвечают шаблонами, поручения процедурные.";
            return true;
        }

        public string StatusReport()
        {
            if (config == null)
            {
                return "ИИ не инициализирован.";
            }
            // Four modes: local model, cloud, templates because AI is enabled but has no key or
            // local endpoint, and off.
            string mode = CloudActive
                ? (LocalEndpoint ? "локальная модель" : "облако")
                : (Enabled ? "локальные шаблоны (нет ключа)" : "выключен");
            string line1 = "ИИ: " + mode
                + "   модель: " + config.Model
                + "   ключ: " + (HasKey ? "есть" : "нет");
            string line2 = string.Format("Запросы: {0}   успешно: {1}   fallback: {2}   ", status.Requests, status.Successes, status.Fallbacks)
                + string.Format("таймауты: {0}   429: {1}",
                    status.Timeouts, status.Http429);
            string line3 = string.Format("Лимит: {0}/мин, пауза на игрока {1} с, ", config.RateLimit.GlobalPerMinute, config.CooldownPerPlayerSeconds)
                + string.Format("в полёте: {0}   в inbox: {1}",
                    limiter != null ? limiter.PendingCount : 0, inbox.Count);
            string line4 = string.Format("Активных поручений: {0}   RAM≈{1} КБ", activeQuests.Count, EstimatedRamBytes / 1024);
            string report = line1 + "\n" + line2 + "\n" + line3 + "\n" + line4;
            if (!string.IsNullOrEmpty(status.LastError))
            {
                report += "\nПоследняя ошибка: " + status.LastError;
            }
            return report;
        }

        // ------------------------------------------------------------------ вспомогательное
        private AiNpcRef FindNearestNpc(PlayerNet net, float radius)
        {
            Vec3 position = PlayerNet.ToVec3(net.transform.position);
            AiNpcRef best = null;
            // The search radius starts as the best distance so far. Each NPC that
            // AiRouting.CanTrigger accepts lowers that bound to its own distance, so the closest
            // match wins.
            float bestDistance = radius;
            if (runtime.Factions != null)
            {
                IReadOnlyList<ServerFactionNpcSystem.FactionNpcRecord> npcs = runtime.Factions.Npcs;
                for (int i = 0; i < npcs.Count; i++)
                {
                    ServerFactionNpcSystem.FactionNpcRecord record = npcs[i];
                    if (record == null || record.state == NpcStateDead)
                    {
                        continue;
                    }
                    float distance = NpcPerception.FlatDistance(position, record.pos);
                    if (!AiRouting.CanTrigger(distance, bestDistance))
                    {
                        continue;
                    }
                    bestDistance = distance;
                    best = FromFactionNpc(record);
                }
            }
            // Traders are checked against the bound left by faction NPCs, so a closer trader
            // replaces a faction NPC.
            if (runtime.Traders != null)
            {
                foreach (TraderRecord trader in runtime.Traders.Scheduler.All)
                {
                    if (trader == null)
                    {
                        continue;
                    }
                    float distance = NpcPerception.FlatDistance(position, trader.Position);
                    if (!AiRouting.CanTrigger(distance, bestDistance))
                    {
                        continue;
                    }
                    bestDistance = distance;
                    best = FromTrader(trader);
                }
            }
            return best;
        }

        private AiNpcRef FindNpcRef(int npcId, byte kind)
        {
            // Kind 1 means a trader, looked up by its network id. Any other kind means a faction
            // NPC. FromTrader stores the id as int, and it is cast back to uint here.
            if (kind == 1)
            {
                TraderRecord trader = runtime.Traders != null ? runtime.Traders.Scheduler.Get((uint)npcId) : null;
                return trader != null ? FromTrader(trader) : null;
            }
            ServerFactionNpcSystem.FactionNpcRecord record = runtime.Factions != null ? runtime.Factions.FindNpc(npcId) : null;
            return record != null ? FromFactionNpc(record) : null;
        }

        private AiNpcRef FromFactionNpc(object record)
        {
            // Accepts object so that OnNpcTalk can pass its record directly. Any other type gives
            // null, and callers treat null as "no NPC".
            ServerFactionNpcSystem.FactionNpcRecord npc = record as ServerFactionNpcSystem.FactionNpcRecord;
            if (npc == null)
            {
                return null;
            }
            return new AiNpcRef
            {
                NpcId = npc.npcId,
                Kind = 0,
                Role = npc.role,
                Faction = (FactionId)npc.factionId,
                Name = ServerFactionNpcSystem.NpcName(npc),
                Post = npc.role == RoleLeader ? "у лагерного костра" : npc.role == RoleMedic ? "у медицинской палатки" : "на посту у баррикады",
                Position = npc.pos
            };
        }

        private static AiNpcRef FromTrader(TraderRecord trader)
        {
            return new AiNpcRef
            {
                NpcId = (int)trader.NetId,
                Kind = 1,
                Role = RoleMerchant,
                Faction = FactionId.Neutral,
                Name = trader.Title,
                Post = trader.Kind == TraderKind.Scavenger ? "на дороге" : "у торгового прилавка",
                Position = trader.Position
            };
        }

        private AiNpcContext BuildContext(AiNpcRef npc, PlayerRecord record)
        {
            string role = npc.Kind == 1 ? "торговец" : FactionNpcRole.Name(npc.Role);
            // A neutral NPC reports reputation 0. Otherwise the context carries the player's raw
            // reputation together with its standing name.
            short repValue = npc.Faction == FactionId.Neutral ? (short)0 : FactionService.RepOf(record, npc.Faction);
            string standing = npc.Faction == FactionId.Neutral
                ? "нейтрал"
                : FactionService.StandingName(repValue);
            return new AiNpcContext
            {
                NpcId = npc.NpcId,
                NpcName = npc.Name,
                RoleName = role,
                Faction = npc.Faction,
                Post = npc.Post,
                GameHour = runtime.GameHour,
                Weather = runtime.Clock != null ? runtime.Clock.Weather : WeatherKind.Clear,
                Curfew = runtime.Clock != null && runtime.Clock.Curfew,
                Reputation = repValue,
                Standing = standing
            };
        }

        /// <summary>
        /// Snapshot of an NPC taken when the request is made. The position stored here is where a
        /// reply is broadcast from.
        /// </summary>
        private sealed class AiNpcRef
        {
            public int NpcId;
            public byte Kind;
            public byte Role;
            public FactionId Faction;
            public string Name = string.Empty;
            public string Post = string.Empty;
            public Vec3 Position;
        }

        /// <summary>
        /// Keeps enough from a running call for HandleStaleCall to send a fallback to the right
        /// player, NPC or faction after a timeout.
        /// </summary>
        private sealed class PendingAiCall
        {
            public AiRequestKind Kind;
            public int PlayerId;
            public int NpcId;
            public byte NpcKind;
            public FactionId Faction;
        }

        /// <summary>
        /// Until is measured in Now() seconds. CacheReply sets it to now plus CacheSeconds.
        /// </summary>
        private struct CachedReply
        {
            public string Text;
            public double Until;
        }
    }
}
