/*
 * Boots the game client and moves it between the main menu and the world. Awake loads the saved
 * profile and settings into AuthPayload and subscribes handlers to ClientNetEvents, PlayerNet and
 * the Mirror disconnect event. Start finds the network manager, optionally runs the auto-updater
 * behind a boot screen, then builds the menu, music and the launch intro. Connect starts the
 * client; AuthPayload then calls back with success, queue or failure, and success leads to
 * EnterWorld and BuildGameUi. Game views are created on demand, by the UI build or by the first
 * message that needs them, and ResetToMenu destroys them all and returns to the menu.
 */
using System.Collections;
using Mirror;
using Zendenia.Client.Audio;
using Zendenia.Client.Atmosphere;
using Zendenia.Client.Houses;
using Zendenia.Client.Intro;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Client.World;
using Zendenia.Core.World;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Auth;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zendenia.Client.Bootstrap
{
    /// <summary>
    /// Gives this component an execution order ahead of scripts left at the default of 0, so its
    /// Awake, which installs the AuthPayload callbacks and event subscriptions, runs before theirs.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ClientEntry : MonoBehaviour
    {
        /// <summary>
        /// Set in every Awake, so a later instance replaces an earlier one; OnDestroy clears it
        /// only while it still points at the object being destroyed.
        /// </summary>
        public static ClientEntry Instance { get; private set; }
        /// <summary>
        /// Found in Start. While it is null, Connect returns at once and DisconnectToMenu skips
        /// stopping the network.
        /// </summary>
        private ZendeniaNetworkManager manager;
        private MainMenuUI menu;
        /// <summary>
        /// Each view field below is filled by BuildGameUi, OnLocalPlayerStarted or a message
        /// handler, and ResetToMenu destroys it and sets it back to null. Most creation checks use
        /// `is null`, which tests only the C# reference, so that nulling is what lets the next
        /// session create fresh objects.
        /// </summary>
        private GameHud hud;
        private ChatUI chat;
        private PauseMenuUI pause;
        private PlayerIdOverlay overlay;
        private ChunkRenderer chunkRenderer;
        private WorldItemViewManager worldItems;
        private InventoryUI inventory;
        private HouseViewManager houseViews;
        private HouseInteraction houseInteraction;
        private PartyUI partyUi;
        private TraderViewManager traderViews;
        private TraderInteraction traderInteraction;
        private AtmosphereController atmosphere;
        private CraftingUI crafting;
        private CampViewManager campViews;
        private FactionNpcViewManager factionNpcViews;
        private FactionLeaderInteraction factionInteraction;
        private QuestPanelUI questPanel;
        private NpcBubbleView npcBubbles;
        private ControlPointHud controlPointHud;
        private ControlPointViewManager controlPointViews;
        private RadioPanelUI radioPanel;
        private NoteReaderUI noteReader;
        private CacheViewManager cacheViews;
        private CacheInteraction cacheInteraction;
        private GateViewManager gateViews;
        private GateInteraction gateInteraction;
        private MusicController music;
        private DamageSfx damageSfx;
        /// <summary>
        /// True from Connect until authentication succeeds or fails, or the connection drops.
        /// OnQueued sets it again. It blocks a second Connect and an intro replay while a
        /// connection attempt is open.
        /// </summary>
        private bool connecting;
        // The refusal that the disconnect after a rejected login shows instead of its own text.
        private string authFailure;
        /// <summary>
        /// Lets BuildGameUi run once per session. ResetToMenu clears it, and OnPlayerSpawned checks
        /// it before building.
        /// </summary>
        private bool gameUiBuilt;
        /// <summary>
        /// Set while a menu-requested intro replay plays, so a second request is refused.
        /// </summary>
        private bool introReplayRunning;
        /// <summary>
        /// Set while the intro that plays at launch is running, so StartLaunchIntro and
        /// PlayIntroFromMenu do not start another.
        /// </summary>
        private bool launchIntroRunning;

        private void Awake()
        {
            Instance = this;
            // Profile and settings are loaded before AuthPayload is filled, because the stored id,
            // token and name come from ClientProfile.Data.
            ClientProfile.Load();
            GameSettings.Load();
            AuthPayload.PlayerId = ClientProfile.Data.PlayerId;
            AuthPayload.Token = ClientProfile.Data.Token;
            AuthPayload.PlayerName = ClientProfile.Data.Name;
            // The password starts empty, so the stored id and token are what identify the player
            // until PrepareIdentity reads a password from the menu.
            AuthPayload.Password = string.Empty;
            // The three AuthPayload callbacks are assigned with `=`, not added, so each holds only
            // this instance's handler. They are the only route by which login results reach this
            // class.
            AuthPayload.ResponseReceived = OnAuthenticated;
            AuthPayload.Queued = OnQueued;
            AuthPayload.Failed = OnAuthFailed;
            ClientNetEvents.ChatReceived += OnChatMessage;
            ClientNetEvents.WorldStateReceived += OnWorldState;
            ClientNetEvents.NotificationReceived += OnNotification;
            ClientNetEvents.PartyStateReceived += OnPartyState;
            ClientNetEvents.PartyInviteReceived += OnPartyInvite;
            ClientNetEvents.TraderEventReceived += OnTraderEvent;
            ClientNetEvents.TradeStateReceived += OnTradeState;
            ClientNetEvents.CombatEventReceived += OnCombatEvent;
            ClientNetEvents.CraftStateReceived += OnCraftState;
            ClientNetEvents.NpcSnapshotReceived += OnNpcSnapshot;
            ClientNetEvents.NpcDeltaReceived += OnNpcDelta;
            ClientNetEvents.NpcEventReceived += OnNpcEvent;
            ClientNetEvents.RepStateReceived += OnRepState;
            ClientNetEvents.CampStateReceived += OnCampState;
            ClientNetEvents.GateStateReceived += OnGateState;
            ClientNetEvents.NpcSayReceived += OnNpcSay;
            ClientNetEvents.QuestOfferReceived += OnQuestOffer;
            ClientNetEvents.QuestStateReceived += OnQuestState;
            ClientNetEvents.ControlPointReceived += OnControlPoint;
            ClientNetEvents.RadioChatReceived += OnRadioChat;
            ClientNetEvents.RadioStateReceived += OnRadioState;
            ClientNetEvents.TraumaEventReceived += OnTraumaEvent;
            ClientNetEvents.CacheStateReceived += OnCacheState;
            ClientNetEvents.CacheLootReceived += OnCacheLoot;
            ClientNetEvents.NoteTextReceived += OnNoteText;
            // ClientSpawned fires for any spawned player and drives visuals. LocalPlayerStarted
            // fires for the local one and drives controls and UI binding.
            PlayerNet.ClientSpawned += OnPlayerSpawned;
            PlayerNet.LocalPlayerStarted += OnLocalPlayerStarted;
            SubscribeNetworkEvents();
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one registration. Connect calls this
        /// on every attempt, so without the removal each reconnect would add another call to
        /// OnDisconnected.
        /// </summary>
        private void SubscribeNetworkEvents()
        {
            NetworkClient.OnDisconnectedEvent -= OnDisconnected;
            NetworkClient.OnDisconnectedEvent += OnDisconnected;
        }

        private void Start()
        {
            manager = FindFirstObjectByType<ZendeniaNetworkManager>();
            if (manager == null)
            {
                Debug.LogError("[Client] ZendeniaNetworkManager не найден в сцене.");
                return;
            }
            // With automatic player creation off, the player object exists only after EnterWorld
            // calls NetworkClient.AddPlayer.
            manager.autoCreatePlayer = false;

            // When the updater has to run, client building waits until the updater coroutine ends.
            // Otherwise the client is built in the same frame.
            if (AutoUpdater.ShouldRun)
            {
                StartCoroutine(BootThenStart());
                return;
            }
            BuildClient();
        }

        /// <summary>
        /// Shows the boot screen, yields until AutoUpdater.Run finishes with it, removes the
        /// screen, then builds the client. The null check covers a boot screen already destroyed
        /// while the update ran.
        /// </summary>
        private IEnumerator BootThenStart()
        {
            BootScreenUI boot = BootScreenUI.Create(transform);
            yield return AutoUpdater.Run(boot);
            if (boot != null) Destroy(boot.gameObject);
            BuildClient();
        }

        /// <summary>
        /// Wires the menu's connect and intro buttons, then creates music and damage sound before
        /// StartLaunchIntro, because the intro's end switches music to the menu. The chunk renderer
        /// and house views are made up front so the world is visible before login.
        /// </summary>
        private void BuildClient()
        {
            menu = MainMenuUI.Create(transform);
            menu.ConnectRequested = Connect;
            menu.IntroRequested = PlayIntroFromMenu;
            music = MusicController.Create(transform);
            damageSfx = DamageSfx.Create(transform);
            StartLaunchIntro();
            if (EnsureChunkRenderer() == null)
            {
                Debug.LogWarning("[Client] ChunkRenderer не создан.");
            }
            EnsureHouseViews();
            // These four views are created without keeping a reference, so ResetToMenu does not
            // destroy them and they last for the whole run.
            MillHillView.Create(transform);
            DistrictSignView.Create(transform);
            AccountSquareView.Create(transform);
            HospitalView.Create(transform);
        }

        /// <summary>
        /// Mirrors the subscriptions made in Awake and SubscribeNetworkEvents, so static events do
        /// not keep calling a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            NetworkClient.OnDisconnectedEvent -= OnDisconnected;
            ClientNetEvents.ChatReceived -= OnChatMessage;
            ClientNetEvents.WorldStateReceived -= OnWorldState;
            ClientNetEvents.NotificationReceived -= OnNotification;
            ClientNetEvents.PartyStateReceived -= OnPartyState;
            ClientNetEvents.PartyInviteReceived -= OnPartyInvite;
            ClientNetEvents.TraderEventReceived -= OnTraderEvent;
            ClientNetEvents.TradeStateReceived -= OnTradeState;
            ClientNetEvents.CombatEventReceived -= OnCombatEvent;
            ClientNetEvents.CraftStateReceived -= OnCraftState;
            ClientNetEvents.NpcSnapshotReceived -= OnNpcSnapshot;
            ClientNetEvents.NpcDeltaReceived -= OnNpcDelta;
            ClientNetEvents.NpcEventReceived -= OnNpcEvent;
            ClientNetEvents.RepStateReceived -= OnRepState;
            ClientNetEvents.CampStateReceived -= OnCampState;
            ClientNetEvents.GateStateReceived -= OnGateState;
            ClientNetEvents.NpcSayReceived -= OnNpcSay;
            ClientNetEvents.QuestOfferReceived -= OnQuestOffer;
            ClientNetEvents.QuestStateReceived -= OnQuestState;
            ClientNetEvents.ControlPointReceived -= OnControlPoint;
            ClientNetEvents.RadioChatReceived -= OnRadioChat;
            ClientNetEvents.RadioStateReceived -= OnRadioState;
            ClientNetEvents.TraumaEventReceived -= OnTraumaEvent;
            ClientNetEvents.CacheStateReceived -= OnCacheState;
            ClientNetEvents.CacheLootReceived -= OnCacheLoot;
            ClientNetEvents.NoteTextReceived -= OnNoteText;
            // Another instance may have already replaced Instance, so it is cleared only when it
            // still refers to this object.
            if (Instance == this)
            {
                Instance = null;
            }
            PlayerNet.ClientSpawned -= OnPlayerSpawned;
            PlayerNet.LocalPlayerStarted -= OnLocalPlayerStarted;
        }

        private void Update()
        {
        }

        /// <summary>
        /// Creates the renderer on first use and after ResetToMenu has destroyed it. Unity's `!=`
        /// also treats a destroyed object as null, so a stale reference is replaced too.
        /// </summary>
        private ChunkRenderer EnsureChunkRenderer()
        {
            if (chunkRenderer != null)
            {
                return chunkRenderer;
            }

            GameObject go = new GameObject("ChunkRenderer");
            go.transform.SetParent(transform, false);
            chunkRenderer = go.AddComponent<ChunkRenderer>();
            return chunkRenderer;
        }

        /// <summary>
        /// Same lazy pattern as EnsureChunkRenderer. BuildGameUi and OnLocalPlayerStarted call it
        /// before creating HouseInteraction, which is given these views.
        /// </summary>
        private HouseViewManager EnsureHouseViews()
        {
            if (houseViews != null)
            {
                return houseViews;
            }
            houseViews = HouseViewManager.Create(transform);
            return houseViews;
        }


        /// <summary>
        /// Entry point for the menu's connect button. The ip and port arguments are replaced below,
        /// so every attempt goes to ClientProfile.DefaultServerIp on port 7777.
        /// </summary>
        public void Connect(string ip, string port)
        {
            if (connecting || manager == null)
            {
                return;
            }
            // Главное меню могло отключить объект со слушателями сети — вернём их.
            SubscribeNetworkEvents();
            connecting = true;
            // Must run before StartClient, because the login message is built from the AuthPayload
            // values it sets.
            PrepareIdentity();
            EnsureHouseViews();

            // Официальный сервер проекта — заданы НАПРЯМУЮ, чтобы подключение не зависело
            // от кэша GameSettings / старого PlayerPrefs на машине игрока.
            ClientProfile.EnsureOfficialServer();
            ip = ClientProfile.DefaultServerIp;
            port = "7777";
            // A blank address falls back to DefaultServerIp and any other address is trimmed. A
            // port that fails to parse as ushort, such as "70000", or that parses to 0, becomes
            // 7777.
            string host = string.IsNullOrWhiteSpace(ip) ? ClientProfile.DefaultServerIp : ip.Trim();
            if (!ushort.TryParse(port, out ushort validPort) || validPort == 0)
            {
                validPort = 7777;
            }
            // Saves the chosen address to settings before the attempt, so it is kept even if the
            // connection fails.
            GameSettings.SetServer(host, validPort.ToString());
            manager.networkAddress = host;
            // Only transports that implement PortTransport take the port. With any other
            // transport, the transport's own port setting stays in use.
            if (manager.transport is PortTransport portTransport)
            {
                portTransport.Port = validPort;
            }
            menu.SetStatus($"Подключение к {host}:{validPort}...", UiFactory.Dim);
            // Clears a refusal left over from an earlier attempt, so a plain disconnect on this
            // attempt does not show old text.
            authFailure = null;
            // The result comes back asynchronously, through OnAuthenticated, OnQueued,
            // OnAuthFailed or OnDisconnected.
            manager.StartClient();
        }

        /// <summary>
        /// Copies the name and password typed in the menu into AuthPayload. With a password, it
        /// sends player id 0 and an empty token. Without one, it sends the stored id and token.
        /// With no menu, it uses the profile name and an empty password.
        /// </summary>
        private void PrepareIdentity()
        {
            menu?.ApplyNameToProfile();
            string password = menu != null ? menu.PlayerPassword : string.Empty;
            AuthPayload.PlayerName = menu != null ? menu.PlayerName : ClientProfile.Data.Name;
            AuthPayload.Password = password;
            if (!string.IsNullOrEmpty(password))
            {
                AuthPayload.PlayerId = 0;
                AuthPayload.Token = string.Empty;
            }
            else
            {
                AuthPayload.PlayerId = ClientProfile.Data.PlayerId;
                AuthPayload.Token = ClientProfile.Data.Token;
            }
        }

        /// <summary>
        /// Login succeeded. The server's id, token, name, intro flag and camera mode are stored in
        /// the profile and copied back into AuthPayload, so a later reconnect without a password
        /// presents the server-issued identity.
        /// </summary>
        private void OnAuthenticated(AuthResponseMessage message)
        {
            ClientProfile.ApplyServerProfile(message.PlayerId, message.Token, message.Name,
                message.IntroSeen, message.CameraMode);
            AuthPayload.PlayerId = ClientProfile.Data.PlayerId;
            AuthPayload.Token = ClientProfile.Data.Token;
            // The world seed is applied before EnsureChunkRenderer, which recreates the renderer
            // if an earlier ResetToMenu destroyed it.
            GameWorld.Configure(message.WorldSeed);
            // Cleared here, so an intro replay or a new Connect is allowed again once the player
            // is in.
            connecting = false;
            Debug.Log($"[Client] Авторизован: {message.Name} #{message.PlayerId} роль={(Core.Model.PlayerRole)message.Role} сид={message.WorldSeed}");
            if (menu != null)
            {
                menu.SetIdentity(message.PlayerId);
                menu.ClearPassword();
                // The menu is hidden rather than destroyed, so ResetToMenu can show it again and
                // write its status.
                menu.gameObject.SetActive(false);
            }
            EnsureChunkRenderer();
            EnsureHouseViews();
            StartCoroutine(EnterWorld(message));
        }

        private IEnumerator EnterWorld(AuthResponseMessage message)
        {
            // localPlayer появляется только когда клиент НАСТОЯЩИЙ Mirror-client
            // (ready). До этого AddPlayer молчаливо ничего не делает — и игрок
            // «входил в пустоту». Ждём ready с таймаутом, затем отправляем
            // дополнительную реплику (autoCreatePlayer = false — без неё игрока нет).
            float waitForReady = 0f;
            // Counts unscaled time, which advances even when Time.timeScale is 0. The limit is 5
            // seconds, about 300 frames at 60 fps.
            while (!NetworkClient.ready && waitForReady < 5f)
            {
                waitForReady += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!NetworkClient.ready)
            {
                Debug.LogError("[Client] NetworkClient не перешёл в ready — спавн отменён.");
                // On timeout the attempt is abandoned: the network is stopped and the game returns
                // to the menu instead of leaving an unready client connected.
                DisconnectToMenu();
                yield break;
            }
            // The game UI is built right after the request is sent. The local player may not exist
            // yet; in that case binding is left to OnLocalPlayerStarted.
            NetworkClient.AddPlayer();
            BuildGameUi();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            music?.PlayGame();
            // Started as its own coroutine, so entering the world does not wait on the local
            // player appearing.
            StartCoroutine(MarkIntroSeenOnServer());
        }

        /// <summary>
        /// Waits up to 5 unscaled seconds for the local player, then sends the intro-seen flag
        /// through its PlayerNet. If no player appears in that time, nothing is sent. It runs on
        /// every world entry.
        /// </summary>
        private IEnumerator MarkIntroSeenOnServer()
        {
            float waitForPlayer = 0f;
            while (NetworkClient.localPlayer == null && waitForPlayer < 5f)
            {
                waitForPlayer += Time.unscaledDeltaTime;
                yield return null;
            }
            PlayerNet net = NetworkClient.localPlayer != null
                ? NetworkClient.localPlayer.GetComponent<PlayerNet>()
                : null;
            net?.SendIntroSeen();
        }

        /// <summary>
        /// Used only from BuildClient; the flag stops a second launch intro from starting.
        /// </summary>
        private void StartLaunchIntro()
        {
            if (launchIntroRunning)
            {
                return;
            }

            StartCoroutine(LaunchIntroRoutine());
        }

        /// <summary>
        /// Hides the menu and frees the cursor during the intro. markSeen is false, so the
        /// profile's IntroSeen flag is left alone. Afterwards the menu returns with its ready
        /// message and menu music starts.
        /// </summary>
        private IEnumerator LaunchIntroRoutine()
        {
            launchIntroRunning = true;
            if (menu != null)
            {
                menu.gameObject.SetActive(false);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            yield return PlayIntroRoutine(markSeen: false);

            if (menu != null)
            {
                menu.gameObject.SetActive(true);
                menu.SetStatus("Тальвен ждёт. Подключение — одной кнопкой.", UiFactory.Dim);
            }
            music?.PlayMenu();
            launchIntroRunning = false;
        }

        /// <summary>
        /// Shared by the launch intro and the replay. Loads IntroScene additively, or builds a bare
        /// IntroSequence when the scene cannot be loaded, waits for it to report Finished, then
        /// tears down whatever it created.
        /// </summary>
        private IEnumerator PlayIntroRoutine(bool markSeen)
        {
            GameObject fallback = null;
            bool sceneLoaded = false;
            AsyncOperation load = SceneManager.LoadSceneAsync("IntroScene", LoadSceneMode.Additive);
            // LoadSceneAsync returns null when the scene is not in the build settings, which is
            // the case that uses the fallback object.
            if (load != null)
            {
                yield return load;
                sceneLoaded = true;
            }
            else
            {
                Debug.LogWarning("[Intro] IntroScene отсутствует в Build Settings — создаём вступление на лету.");
            }

            // Searches every loaded scene, so it finds the sequence that lives in the additively
            // loaded IntroScene.
            IntroSequence sequence = FindFirstObjectByType<IntroSequence>();
            if (sequence == null)
            {
                Debug.LogWarning("[Intro] IntroSequence не найден — создаём резервный экземпляр.");
                fallback = new GameObject("IntroFallback");
                sequence = fallback.AddComponent<IntroSequence>();
            }

            bool done = false;
            // Assigning rather than adding replaces any Finished handler the sequence already had.
            // The lambda sets a local flag that the loop below polls.
            sequence.Finished = () => done = true;

            float timeout = 0f;
            // The limit is 180 seconds of unscaled time. After that the routine goes on as if the
            // intro had ended and only logs a warning.
            while (!done && timeout < 180f)
            {
                timeout += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!done)
            {
                Debug.LogWarning("[Intro] Таймаут вступления — продолжаем вход в мир.");
            }
            else
            {
                Debug.Log("[Intro] Вступление завершено.");
            }

            // The fallback object sits outside IntroScene, so unloading the scene would not remove
            // it; it is destroyed separately.
            if (fallback != null) Destroy(fallback);
            if (sceneLoaded)
            {
                yield return SceneManager.UnloadSceneAsync("IntroScene");
            }

            // Both current callers pass false, so this profile update runs only for a caller that
            // asks for it.
            if (markSeen)
            {
                ClientProfile.Data.IntroSeen = true;
                ClientProfile.Save();
            }
        }

        /// <summary>
        /// Menu intro button. The request is refused, with a status line and a log entry, while the
        /// launch intro or a replay is running, while connecting, or while this client is
        /// connected. Only when all four checks pass does the replay start.
        /// </summary>
        public void PlayIntroFromMenu()
        {
            if (launchIntroRunning)
            {
                menu?.SetStatus("Вступление уже идёт.", UiFactory.Dim);
                Debug.LogWarning("[Intro] Стартовое вступление ещё идёт.");
                return;
            }

            if (introReplayRunning)
            {
                menu?.SetStatus("Вступление уже идёт.", UiFactory.Dim);
                Debug.LogWarning("[Intro] Повтор уже запущен.");
                return;
            }
            // Повторный показ возможен только с главного меню: во время подключения и
            // внутри игры запуск вступления ломает сетевую сцену.
            if (connecting)
            {
                menu?.SetStatus("Сначала дождитесь подключения или отмените его.", UiFactory.Accent);
                Debug.LogWarning("[Intro] Кнопка недоступна: идёт подключение к серверу.");
                return;
            }
            // Only this client's own connection counts: a server in the same process (ClientHost)
            // runs on whether or not the player is in the game.
            if (NetworkClient.active)
            {
                menu?.SetStatus("Вступление доступно только из главного меню — сначала отключитесь.",
                    UiFactory.Accent);
                Debug.LogWarning("[Intro] Вступление можно смотреть только из главного меню (сначала отключитесь).");
                return;
            }
            StartCoroutine(ReplayIntroRoutine());
        }

        /// <summary>
        /// Like the launch intro, but it stops all music first and ends with a different menu
        /// message. ResetToMenu also clears its flag, because StopAllCoroutines can end it early.
        /// </summary>
        private IEnumerator ReplayIntroRoutine()
        {
            introReplayRunning = true;
            music?.StopAll();
            if (menu != null)
            {
                menu.gameObject.SetActive(false);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            yield return PlayIntroRoutine(markSeen: false);

            if (menu != null)
            {
                menu.gameObject.SetActive(true);
                menu.SetStatus("Вступление завершено. Можно подключаться.", UiFactory.Accent);
            }
            music?.PlayMenu();
            introReplayRunning = false;
        }

        /// <summary>
        /// The server has put the login in a queue. Setting connecting keeps Connect and the intro
        /// button blocked while waiting. The menu is made interactive so the status is visible.
        /// </summary>
        private void OnQueued(AuthResponseMessage message)
        {
            // Сервер держит нас в очереди до освобождения слота — ОЖИДАНИЕ, не ошибка.
            connecting = true;
            if (menu != null)
            {
                menu.EnsureInteractive();
                // The queue position is shown only when the total is known. For example, position
                // 3 of total 10 gives "Очередь: 3 из 10"; a total of 0 gives the generic waiting
                // text.
                string text = message.QueueTotal > 0
                    ? $"Сервер полон. Очередь: {message.QueuePosition} из {message.QueueTotal}. Ждём свободный слот…"
                    : "Сервер полон. Вы в очереди — ждём свободный слот…";
                menu.SetStatus(text, UiFactory.Accent);
            }
        }

        /// <summary>
        /// Shows the refusal in the danger color and keeps it in authFailure, so the disconnect
        /// that follows shows the same reason rather than the generic one.
        /// </summary>
        private void OnAuthFailed(string reason)
        {
            connecting = false;
            authFailure = reason;
            if (menu != null)
            {
                menu.EnsureInteractive();
                menu.SetStatus(reason, UiFactory.Danger);
            }
        }

        /// <summary>
        /// Subscribed to NetworkClient.OnDisconnectedEvent. It covers drops, refusals and stops,
        /// and uses the stored refusal when there is one.
        /// </summary>
        private void OnDisconnected()
        {
            connecting = false;
            ResetToMenu(authFailure ?? "Соединение закрыто. Попробуйте снова.");
        }

        /// <summary>
        /// Used by the pause flow and by EnterWorld's timeout. StopHost is used when this process
        /// also runs the server as host; a client-only session uses StopClient. Calling it again is
        /// harmless, because every field in ResetToMenu is null-checked.
        /// </summary>
        public void DisconnectToMenu()
        {
            connecting = false;
            introReplayRunning = false;
            if (manager != null)
            {
                if (NetworkServer.active && NetworkClient.active)
                {
                    manager.StopHost();
                }
                else if (NetworkClient.active)
                {
                    manager.StopClient();
                }
            }
            ResetToMenu("Вы вернулись в главное меню.");
        }

        /// <summary>
        /// Tears down every game-session object and returns to the menu with the given status.
        /// StopAllCoroutines comes first, so EnterWorld, the intro-seen sender and any intro
        /// routine cannot keep acting on objects destroyed below.
        /// </summary>
        private void ResetToMenu(string message)
        {
            StopAllCoroutines();
            connecting = false;
            introReplayRunning = false;
            gameUiBuilt = false;

            // Destroy takes effect at the end of the frame, so each field is also set to null at
            // once; the `is null` checks elsewhere would otherwise still see the old object.
            if (chunkRenderer != null)
            {
                Destroy(chunkRenderer.gameObject);
                chunkRenderer = null;
            }
            if (hud != null)
            {
                Destroy(hud.gameObject);
                hud = null;
            }
            if (chat != null)
            {
                Destroy(chat.gameObject);
                chat = null;
            }
            if (pause != null)
            {
                Destroy(pause.gameObject);
                pause = null;
            }
            if (overlay != null)
            {
                Destroy(overlay.gameObject);
                overlay = null;
            }
            if (inventory != null)
            {
                Destroy(inventory.gameObject);
                inventory = null;
            }
            if (worldItems != null)
            {
                Destroy(worldItems.gameObject);
                worldItems = null;
            }
            if (houseInteraction != null)
            {
                Destroy(houseInteraction.gameObject);
                houseInteraction = null;
            }
            if (houseViews != null)
            {
                Destroy(houseViews.gameObject);
                houseViews = null;
            }
            if (partyUi != null)
            {
                Destroy(partyUi.gameObject);
                partyUi = null;
            }
            if (traderInteraction != null)
            {
                Destroy(traderInteraction.gameObject);
                traderInteraction = null;
            }
            if (traderViews != null)
            {
                Destroy(traderViews.gameObject);
                traderViews = null;
            }
            if (campViews != null)
            {
                Destroy(campViews.gameObject);
                campViews = null;
            }
            if (gateInteraction != null)
            {
                Destroy(gateInteraction.gameObject);
                gateInteraction = null;
            }
            if (gateViews != null)
            {
                Destroy(gateViews.gameObject);
                gateViews = null;
            }
            if (factionNpcViews != null)
            {
                Destroy(factionNpcViews.gameObject);
                factionNpcViews = null;
            }
            if (factionInteraction != null)
            {
                Destroy(factionInteraction.gameObject);
                factionInteraction = null;
            }
            // Singleton windows created with CreateIfMissing are not held in fields, so they are
            // reached through their static Instance.
            if (FactionPanelUI.Instance != null)
            {
                Destroy(FactionPanelUI.Instance.gameObject);
            }
            if (atmosphere != null)
            {
                Destroy(atmosphere.gameObject);
                atmosphere = null;
            }
            if (crafting != null)
            {
                Destroy(crafting.gameObject);
                crafting = null;
            }
            if (questPanel != null)
            {
                Destroy(questPanel.gameObject);
                questPanel = null;
            }
            if (npcBubbles != null)
            {
                Destroy(npcBubbles.gameObject);
                npcBubbles = null;
            }
            if (controlPointHud != null)
            {
                Destroy(controlPointHud.gameObject);
                controlPointHud = null;
            }
            if (controlPointViews != null)
            {
                Destroy(controlPointViews.gameObject);
                controlPointViews = null;
            }
            if (radioPanel != null)
            {
                Destroy(radioPanel.gameObject);
                radioPanel = null;
            }
            if (noteReader != null)
            {
                Destroy(noteReader.gameObject);
                noteReader = null;
            }
            if (cacheViews != null)
            {
                Destroy(cacheViews.gameObject);
                cacheViews = null;
            }
            if (cacheInteraction != null)
            {
                Destroy(cacheInteraction.gameObject);
                cacheInteraction = null;
            }
            if (DeathScreenUI.Instance != null)
            {
                Destroy(DeathScreenUI.Instance.gameObject);
            }
            if (ContainerWindowUI.Instance != null)
            {
                Destroy(ContainerWindowUI.Instance.gameObject);
            }
            if (StallWindowUI.Instance != null)
            {
                Destroy(StallWindowUI.Instance.gameObject);
            }
            if (TradeWindowUI.Instance != null)
            {
                Destroy(TradeWindowUI.Instance.gameObject);
            }

            // Камеры подключённого игрока нужно убрать сразу, иначе главное меню
            // «мерцает» игровой сценой до окончательной очистки.
            Zendenia.Client.Player.PlayerCameraRig[] rigs =
                FindObjectsByType<Zendenia.Client.Player.PlayerCameraRig>(FindObjectsSortMode.None);
            for (int i = 0; i < rigs.Length; i++)
            {
                if (rigs[i] != null)
                {
                    Destroy(rigs[i].gameObject);
                }
            }

            if (menu != null)
            {
                menu.EnsureInteractive();
                menu.SetStatus(message, UiFactory.Accent);
            }
            music?.PlayMenu();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Restores normal time, so scaled-time animation and timers in the menu run at normal
            // speed.
            Time.timeScale = 1f;
            // Started after StopAllCoroutines, so this cleanup is the one coroutine that survives
            // the reset.
            StartCoroutine(CleanupAfterDisconnect());
        }

        /// <summary>
        /// Waits one frame, so the Destroy calls queued by ResetToMenu have taken effect. It then
        /// unloads an IntroScene left loaded by an intro routine that was stopped, and removes any
        /// leftover IntroSequence, such as the fallback object.
        /// </summary>
        private IEnumerator CleanupAfterDisconnect()
        {
            yield return null;

            Scene intro = SceneManager.GetSceneByName("IntroScene");
            if (intro.IsValid() && intro.isLoaded)
            {
                yield return SceneManager.UnloadSceneAsync(intro);
            }

            IntroSequence stray = FindFirstObjectByType<IntroSequence>();
            if (stray != null)
            {
                Destroy(stray.gameObject);
            }
            if (menu != null)
            {
                menu.EnsureInteractive();
            }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Creates every in-game view and panel that is still missing, once per session. Views are
        /// created before the interaction components that are given them, such as houseViews before
        /// HouseInteraction.
        /// </summary>
        private void BuildGameUi()
        {
            if (gameUiBuilt)
            {
                return;
            }
            gameUiBuilt = true;
            if (hud is null)
            {
                hud = GameHud.Create(transform);
            }
            if (chat is null)
            {
                chat = ChatUI.Create(transform);
            }
            if (pause is null)
            {
                pause = PauseMenuUI.Create(transform);
            }
            if (worldItems is null)
            {
                worldItems = WorldItemViewManager.Create(transform);
            }
            if (inventory is null)
            {
                inventory = InventoryUI.Create(transform);
            }
            if (houseViews is null)
            {
                houseViews = EnsureHouseViews();
            }
            if (houseInteraction is null)
            {
                houseInteraction = HouseInteraction.Create(transform, houseViews);
            }
            if (traderViews is null)
            {
                traderViews = TraderViewManager.Create(transform);
            }
            if (traderInteraction is null)
            {
                traderInteraction = TraderInteraction.Create(transform, traderViews);
            }
            if (campViews is null)
            {
                campViews = CampViewManager.Create(transform);
            }
            if (gateViews is null)
            {
                gateViews = GateViewManager.Create(transform);
            }
            if (gateInteraction is null)
            {
                gateInteraction = GateInteraction.Create(transform, gateViews);
            }
            if (factionNpcViews is null)
            {
                factionNpcViews = FactionNpcViewManager.Create(transform);
            }
            if (factionInteraction is null)
            {
                factionInteraction = FactionLeaderInteraction.Create(transform, factionNpcViews);
            }
            FactionPanelUI.CreateIfMissing(transform);
            if (questPanel is null)
            {
                questPanel = QuestPanelUI.CreateIfMissing(transform);
            }
            if (npcBubbles is null)
            {
                npcBubbles = NpcBubbleView.Create(transform);
            }
            if (atmosphere is null)
            {
                atmosphere = AtmosphereController.Create(transform);
            }
            if (partyUi is null)
            {
                partyUi = PartyUI.Create(transform);
            }
            if (crafting is null)
            {
                crafting = CraftingUI.Create(transform);
            }
            if (controlPointViews is null)
            {
                controlPointViews = ControlPointViewManager.Create(transform);
            }
            if (cacheViews is null)
            {
                cacheViews = CacheViewManager.Create(transform);
            }
            if (controlPointHud is null)
            {
                controlPointHud = ControlPointHud.Create(transform);
            }
            if (radioPanel is null)
            {
                radioPanel = RadioPanelUI.Create(transform);
            }
            if (noteReader is null)
            {
                noteReader = NoteReaderUI.Create(transform);
            }
            DeathScreenUI.CreateIfMissing(transform);
            if (cacheInteraction is null)
            {
                cacheInteraction = CacheInteraction.Create(transform, cacheViews);
            }
            ContainerWindowUI.CreateIfMissing(transform);
            StallWindowUI.CreateIfMissing(transform);
            TradeWindowUI.CreateIfMissing(transform);
            // Unlike the other objects, the player-id overlay is created only here, and its check
            // uses Unity's `==`.
            if (overlay == null)
            {
                GameObject overlayGo = new GameObject("PlayerIdOverlay");
                overlayGo.transform.SetParent(transform, false);
                overlay = overlayGo.AddComponent<PlayerIdOverlay>();
            }
            // Binding and the four state requests happen here only if the local player already
            // exists. Otherwise OnLocalPlayerStarted does them. When both paths see the player,
            // both bind and both send the requests.
            PlayerNet net = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            if (net != null)
            {
                hud.Bind(net);
                chat.Bind(net);
                radioPanel?.Bind(net);
                net.SendInventoryRequest();
                net.SendWorldItemsRequest();
                net.SendPartyStateRequest();
                net.SendTradersRequest();
            }
            if (chat != null)
            {
                chat.SystemLine("Добро пожаловать в Тальвен. /help — команды, /id — ваш постоянный ID.");
            }
        }

        /// <summary>
        /// Runs when the local PlayerNet starts. It attaches the movement controller and weapon
        /// view model, creates the same missing views as BuildGameUi except the overlay, then
        /// always binds and requests state. It does not set gameUiBuilt.
        /// </summary>
        private void OnLocalPlayerStarted(PlayerNet net)
        {
            if (net == null || !net.isLocalPlayer)
            {
                return;
            }
            // Ignores calls for remote players; only the local one gets controls.
            PlayerController.Attach(net);
            WeaponViewModel.Attach(net);
            if (hud is null)
            {
                hud = GameHud.Create(transform);
            }
            if (chat is null)
            {
                chat = ChatUI.Create(transform);
            }
            if (pause is null)
            {
                pause = PauseMenuUI.Create(transform);
            }
            if (worldItems is null)
            {
                worldItems = WorldItemViewManager.Create(transform);
            }
            if (inventory is null)
            {
                inventory = InventoryUI.Create(transform);
            }
            if (houseViews is null)
            {
                houseViews = EnsureHouseViews();
            }
            if (houseInteraction is null)
            {
                houseInteraction = HouseInteraction.Create(transform, houseViews);
            }
            if (traderViews is null)
            {
                traderViews = TraderViewManager.Create(transform);
            }
            if (traderInteraction is null)
            {
                traderInteraction = TraderInteraction.Create(transform, traderViews);
            }
            if (campViews is null)
            {
                campViews = CampViewManager.Create(transform);
            }
            if (gateViews is null)
            {
                gateViews = GateViewManager.Create(transform);
            }
            if (gateInteraction is null)
            {
                gateInteraction = GateInteraction.Create(transform, gateViews);
            }
            if (factionNpcViews is null)
            {
                factionNpcViews = FactionNpcViewManager.Create(transform);
            }
            if (factionInteraction is null)
            {
                factionInteraction = FactionLeaderInteraction.Create(transform, factionNpcViews);
            }
            FactionPanelUI.CreateIfMissing(transform);
            if (questPanel is null)
            {
                questPanel = QuestPanelUI.CreateIfMissing(transform);
            }
            if (npcBubbles is null)
            {
                npcBubbles = NpcBubbleView.Create(transform);
            }
            if (atmosphere is null)
            {
                atmosphere = AtmosphereController.Create(transform);
            }
            if (partyUi is null)
            {
                partyUi = PartyUI.Create(transform);
            }
            if (crafting is null)
            {
                crafting = CraftingUI.Create(transform);
            }
            if (controlPointViews is null)
            {
                controlPointViews = ControlPointViewManager.Create(transform);
            }
            if (cacheViews is null)
            {
                cacheViews = CacheViewManager.Create(transform);
            }
            if (controlPointHud is null)
            {
                controlPointHud = ControlPointHud.Create(transform);
            }
            if (radioPanel is null)
            {
                radioPanel = RadioPanelUI.Create(transform);
            }
            if (noteReader is null)
            {
                noteReader = NoteReaderUI.Create(transform);
            }
            DeathScreenUI.CreateIfMissing(transform);
            if (cacheInteraction is null)
            {
                cacheInteraction = CacheInteraction.Create(transform, cacheViews);
            }
            ContainerWindowUI.CreateIfMissing(transform);
            StallWindowUI.CreateIfMissing(transform);
            TradeWindowUI.CreateIfMissing(transform);
            hud.Bind(net);
            chat.Bind(net);
            radioPanel?.Bind(net);
            net.SendInventoryRequest();
            net.SendWorldItemsRequest();
            net.SendPartyStateRequest();
            net.SendTradersRequest();
        }

        /// <summary>
        /// Runs for every spawned player. A failure while building visuals is logged and caught, so
        /// the game UI below is still built for the local player.
        /// </summary>
        private void OnPlayerSpawned(PlayerNet net)
        {
            if (net == null)
            {
                return;
            }
            try
            {
                PlayerVisualFactory.CreateVisual(net.transform, net.isLocalPlayer);
                WeaponViewModel.Attach(net);
            }
            catch (System.Exception error)
            {
                Debug.LogError("[Client] Ошибка визуала игрока: " + error);
            }
            // Covers the case where the local player spawns before EnterWorld's BuildGameUi call,
            // or after a reset cleared the flag.
            if (net.isLocalPlayer && !gameUiBuilt)
            {
                BuildGameUi();
            }
        }

        /// <summary>
        /// Messages that arrive before the chat exists are dropped.
        /// </summary>
        private void OnChatMessage(ChatMessage message)
        {
            if (chat == null)
            {
                return;
            }
            // Channels 1, 2 and 3 each get a fixed tint; any other value uses UiFactory.Ink.
            Color color = message.Channel switch
            {
                1 => new Color(0.86f, 0.66f, 0.28f),
                3 => new Color(0.85f, 0.45f, 0.40f),
                2 => new Color(0.60f, 0.80f, 0.60f),
                _ => UiFactory.Ink
            };
            chat.Append(message.Sender, message.Text, color);
        }

        /// <summary>
        /// World hour, weather and curfew go into static fields, so any view can read them without
        /// a reference to this class.
        /// </summary>
        private void OnWorldState(WorldStateMessage message)
        {
            Zendenia.Client.UI.ClientWorldClock.GameHour = message.GameHour;
            Zendenia.Client.UI.ClientWorldClock.Weather = message.Weather;
            Zendenia.Client.UI.ClientWorldClock.Curfew = message.Curfew;
        }

        /// <summary>
        /// Each notification goes both to the chat, if it exists, and to HouseInteraction's static
        /// notifier.
        /// </summary>
        private void OnNotification(NotificationMessage message)
        {
            chat?.SystemLine(message.Text);
            HouseInteraction.Notify(message.Text);
        }

        private void OnPartyState(PartyStateMessage message)
        {
            partyUi?.Apply(message);
        }

        private void OnPartyInvite(PartyInviteMessage message)
        {
            partyUi?.ShowInvite(message);
        }

        private void OnTraderEvent(TraderEventMessage message)
        {
            traderViews?.Apply(message);
        }

        /// <summary>
        /// A Close message only closes the window. Any other message opens it or refreshes it with
        /// the new state. Nothing happens when no trade window exists.
        /// </summary>
        private void OnTradeState(TradeStateMessage message)
        {
            if (message.Close)
            {
                TradeWindowUI.Instance?.Close();
                return;
            }
            TradeWindowUI.Instance?.Open(message);
        }

        /// <summary>
        /// Every combat event goes to the weapon view models. A sound plays only for an unblocked
        /// hit on a player, at the event's end position, with volume argument 1 and the killed flag
        /// passed on.
        /// </summary>
        private void OnCombatEvent(CombatEventMessage message)
        {
            WeaponViewModel.Broadcast(message);
            // Удар по игроку слышат ОБА: для цели это сигнал тревоги,
            // для нападавшего — что попадание прошло.
            if (message.Hit && !message.Blocked && !message.TargetIsNpc)
            {
                damageSfx?.PlayAt(message.End, 1f, message.Killed);
            }
        }

        /// <summary>
        /// Close goes through the static instance, while any other message creates the crafting UI
        /// on demand before applying the state.
        /// </summary>
        private void OnCraftState(CraftStateMessage message)
        {
            if (message.Close)
            {
                CraftingUI.Instance?.Close();
                return;
            }
            if (crafting is null)
            {
                crafting = CraftingUI.Create(transform);
            }
            crafting.Apply(message);
        }

        /// <summary>
        /// A snapshot creates the NPC view manager if needed. Deltas and events below are applied
        /// only when it already exists, so ones that arrive before any snapshot are dropped.
        /// </summary>
        private void OnNpcSnapshot(NpcSnapshotMessage message)
        {
            if (factionNpcViews is null)
            {
                factionNpcViews = FactionNpcViewManager.Create(transform);
            }
            factionNpcViews.Apply(message);
        }

        private void OnNpcDelta(NpcDeltaMessage message)
        {
            factionNpcViews?.Apply(message);
        }

        /// <summary>
        /// Every NPC event goes to the NPC views and the atmosphere. Kind 1 also plays a damage
        /// sound with volume argument 0.95 and no kill flag.
        /// </summary>
        private void OnNpcEvent(NpcEventMessage message)
        {
            factionNpcViews?.Apply(message);
            atmosphere?.ApplyNpcEvent(message);
            if (message.Kind == 1)
            {
                Vector3 at = message.TargetPosition;
                // A target position within about 0.03 of the origin (squared length under 0.001)
                // counts as unset. For example, a target of (0,0,0) makes the sound play at the
                // NPC's own Position.
                if (at.sqrMagnitude < 0.001f)
                {
                    at = message.Position;
                }
                damageSfx?.PlayAt(at, 0.95f, false);
            }
        }

        private void OnRepState(RepStateMessage message)
        {
            Zendenia.Client.UI.FactionPanelUI.Instance?.Apply(message);
        }

        /// <summary>
        /// Offers and state go to the quest panel, created on demand, and also to the faction panel
        /// if one exists.
        /// </summary>
        private void OnQuestOffer(QuestOfferMessage message)
        {
            if (questPanel is null)
            {
                questPanel = QuestPanelUI.CreateIfMissing(transform);
            }
            questPanel.Apply(message);
            Zendenia.Client.UI.FactionPanelUI.Instance?.ApplyQuestOffer(message);
        }

        private void OnQuestState(QuestStateMessage message)
        {
            if (questPanel is null)
            {
                questPanel = QuestPanelUI.CreateIfMissing(transform);
            }
            questPanel.Apply(message);
            Zendenia.Client.UI.FactionPanelUI.Instance?.ApplyQuestState(message);
        }

        /// <summary>
        /// Control point updates reach both the world markers and the HUD, and each is created if
        /// it is missing.
        /// </summary>
        private void OnControlPoint(ControlPointMessage message)
        {
            if (controlPointViews is null)
            {
                controlPointViews = ControlPointViewManager.Create(transform);
            }
            controlPointViews.Apply(message);
            if (controlPointHud is null)
            {
                controlPointHud = ControlPointHud.Create(transform);
            }
            controlPointHud.Apply(message);
        }

        /// <summary>
        /// Radio lines go to the radio panel and are also copied into chat under an "Эфир" label
        /// with the channel. NPC speakers get the same amber tint as chat channel 1; others get
        /// blue.
        /// </summary>
        private void OnRadioChat(RadioChatMessage message)
        {
            if (radioPanel is null)
            {
                radioPanel = RadioPanelUI.Create(transform);
            }
            radioPanel.Append(message);
            chat?.Append($"Эфир {message.Channel}", $"{message.Speaker}: {message.Text}",
                message.Npc ? new Color(0.86f, 0.66f, 0.28f) : new Color(0.62f, 0.78f, 0.86f));
        }

        private void OnRadioState(RadioStateMessage message)
        {
            if (radioPanel is null)
            {
                radioPanel = RadioPanelUI.Create(transform);
            }
            radioPanel.Apply(message);
        }
        /// <summary>
        /// Action 1 reads as removed ("снята"); any other value reads as received ("получена").
        /// </summary>
        private void OnTraumaEvent(TraumaEventMessage message)
        {
            string action = message.Action == 1 ? "снята" : "получена";
            chat?.SystemLine(
                $"Травма {action}: {Core.Services.TraumaSystem.Describe(message.Trauma)} (игрок #{message.PlayerId}).");
        }

        private void OnCampState(CampStateMessage message)
        {
            if (campViews is null)
            {
                campViews = CampViewManager.Create(transform);
            }
            campViews.Apply(message);
        }

        private void OnGateState(GateStateMessage message)
        {
            if (gateViews is null)
            {
                gateViews = GateViewManager.Create(transform);
            }
            gateViews.Apply(message);
        }

        /// <summary>
        /// The bubble is shown at the message's position with a duration argument of 4, and the
        /// line is also passed to the faction panel with the NPC's id and name.
        /// </summary>
        private void OnNpcSay(NpcSayMessage message)
        {
            if (npcBubbles is null)
            {
                npcBubbles = NpcBubbleView.Create(transform);
            }
            npcBubbles.Show(message.Position, message.Text, 4f);
            Zendenia.Client.UI.FactionPanelUI.Instance?.NotifyNpcSay(
                message.NpcId, message.NpcName, message.Text);
        }


        private void OnCacheState(CacheStateMessage message)
        {
            if (cacheViews is null)
            {
                cacheViews = CacheViewManager.Create(transform);
            }
            cacheViews.Apply(message);
        }

        /// <summary>
        /// Lists each stack with a positive count as display name and count, and skips empty
        /// stacks. For example, stacks of 2 and 0 give one entry; with no entries the line ends in
        /// "пусто". A null item array counts as empty.
        /// </summary>
        private void OnCacheLoot(CacheLootMessage message)
        {
            System.Collections.Generic.List<string> parts =
                new System.Collections.Generic.List<string>(
                    message.Items != null ? message.Items.Length : 0);
            if (message.Items != null)
            {
                for (int i = 0; i < message.Items.Length; i++)
                {
                    Zendenia.Net.Messages.NetItemStack stack = message.Items[i];
                    if (stack.Count > 0)
                    {
                        parts.Add($"{Core.Inventory.ItemCatalog.DisplayName(stack.ItemId)} ×{stack.Count}");
                    }
                }
            }
            chat?.SystemLine($"Тайник #{message.CacheId} раскопан: {(parts.Count > 0 ? string.Join(", ", parts) : "пусто")}.");
            // A note is shown only when the cache has one and its text is not empty. Its x and z
            // come from the cache position, with the last argument true.
            if (message.HasNote && !string.IsNullOrEmpty(message.NoteText))
            {
                if (noteReader is null)
                {
                    noteReader = NoteReaderUI.Create(transform);
                }
                noteReader.Show(message.NoteText, message.CacheId,
                    message.Position.x, message.Position.z, true);
            }
        }

        /// <summary>
        /// Opens the note reader, creating it if needed, with the text, the cache id, the
        /// coordinates and the has-cache flag exactly as received.
        /// </summary>
        private void OnNoteText(NoteTextMessage message)
        {
            if (noteReader is null)
            {
                noteReader = NoteReaderUI.Create(transform);
            }
            noteReader.Show(message.Text, message.CacheId, message.X, message.Z, message.HasCache);
        }
    }
}
