/*
 * Client-side panel for a camp leader NPC. It builds its widgets once in code, and then turns
 * button clicks into requests sent through the local player's PlayerNet component. Incoming
 * reputation, quest-offer and quest-state messages come in through Apply, ApplyQuestOffer and
 * ApplyQuestState, which rewrite labels and bars and decide which buttons are interactable. One
 * static Instance holds the panel, and Build must run before Show or the quest methods, because
 * those use the widgets it creates. While the panel is open, typed characters arrive through
 * Keyboard.onTextInput, and Update handles Backspace, Enter and a delayed Escape close.
 */
using System;
using Mirror;
using Zendenia.Core.Services;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Панель фракции у лидера лагеря. Чисто интерфейс: вся
    /// логика — на сервере. Панель шлёт NpcInteract (0 = данные,
    /// 1 = сдать припасы, 2 = лечение, 3 = компас) и Join/Leave, а результат
    /// приходит сообщениями о репутации и поручениях.
    /// </summary>
    public sealed class FactionPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Faction ids as byte values: the leader's id is sent on join, and FactionNone is sent to
        /// leave. RenderQuest also compares a raid target against FactionBandits.
        /// </summary>
        private const byte FactionNone = 0;
        private const byte FactionOrder = 1;
        private const byte FactionBandits = 2;

        /// <summary>
        /// Choice codes passed to SendNpcInteract; the server decides the outcome of each one.
        /// </summary>
        private const byte ChoiceInfo = 0;
        private const byte ChoiceDonate = 1;
        private const byte ChoiceHeal = 2;
        private const byte ChoiceCompass = 3;

        /// <summary>
        /// Values of QuestStateMessage.State. ApplyQuestOffer also builds a local message with
        /// QuestStateOffered so that offers and server states render through the same path.
        /// </summary>
        private const byte QuestStateNone = 0;
        private const byte QuestStateOffered = 1;
        private const byte QuestStateActive = 2;
        private const byte QuestStateReady = 3;
        private const byte QuestStateExpired = 4;

        /// <summary>
        /// The only quest type with its own goal text; RenderQuest treats every other type as an
        /// item-delivery goal.
        /// </summary>
        private const byte QuestTypeRaid = 2;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this object.
        /// </summary>
        public static FactionPanelUI Instance { get; private set; }
        /// <summary>
        /// The panel counts as open only while its GameObject is active, because Close hides it
        /// with SetActive(false) rather than destroying it.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.gameObject.activeSelf;

        /// <summary>
        /// Stays -1 until Escape first closes the panel; after that it holds the Time.frameCount of
        /// that close, so other code can see which frame consumed the key.
        /// </summary>
        public static int LastEscapeFrame { get; private set; } = -1;

        // Последняя известная репутация: её могут читать другие панели.
        public static short LastRepOrder { get; private set; }
        /// <summary>
        /// Both values start at 0 and change only in Apply. They are static, so
        /// RefreshCompassButton reads the last values received even after the panel is closed and
        /// reopened.
        /// </summary>
        public static short LastRepBandits { get; private set; }

        private Text title, orderRepLabel, banditsRepLabel, orderStanding, banditsStanding, hint;
        private Image orderBar, banditsBar;
        private Button joinButton, leaveButton, donateButton, healButton;
        private Text joinLabel;

        // Кнопка компаса, вкладка поручений и строка «Сказать лидеру» (SimpleTextField).
        private Button compassButton;
        private Text questInfo;
        private Button questAskButton, questAcceptButton, questTurnInButton;
        private SimpleTextField sayField;
        private Button sayButton;

        /// <summary>
        /// npcId is the target of interact, quest request and turn-in calls, and also filters
        /// NotifyNpcSay. factionId picks which reputation gates the compass and is the id sent on
        /// join.
        /// </summary>
        private int npcId;
        private byte factionId;
        /// <summary>
        /// Unscaled time of the last Show; Update compares it against the Escape delay.
        /// </summary>
        private float openedAt;

        // Поручение, присланное сервером (QuestOfferMessage / QuestStateMessage).
        private bool hasOffer;
        /// <summary>
        /// The offer is kept so OnQuestAccept can send its QuestId. hasOffer is true only after a
        /// non-zero offer that has not since been accepted or replaced by a non-offered state.
        /// </summary>
        private QuestNet offer;
        /// <summary>
        /// Non-zero only while the server reports the quest as Active or Ready; it enables turn-in
        /// and blocks accepting a new offer.
        /// </summary>
        private byte activeQuestId;

        public static FactionPanelUI CreateIfMissing(Transform parent)
        {
            // A second call returns the existing panel instead of building another canvas.
            if (Instance != null)
            {
                return Instance;
            }

            var canvas = UiFactory.CreateCanvas("FactionPanelCanvas", 58);
            canvas.transform.SetParent(parent, false);
            // AddComponent runs Awake at once on an active object, so Instance is already set
            // before Build runs.
            var panelUi = canvas.gameObject.AddComponent<FactionPanelUI>();
            panelUi.Build(canvas.transform);
            // The component lives on the canvas object, so deactivating it hides the whole canvas
            // until Show.
            panelUi.gameObject.SetActive(false);
            return panelUi;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Removes the keyboard delegate so the device no longer calls into a destroyed panel.
            UnsubscribeText();
            if (Instance == this)
            {
                // The check keeps a newer panel's registration from being wiped out.
                Instance = null;
            }
        }

        /// <summary>
        /// Lays out a fixed 620x800 centered panel, with every row placed by a negative offset from
        /// the top edge. The rows step down through reputation at 118 and 190, a divider at -264,
        /// buttons at -286/-350/-414, the heal and compass row at -478, quests from -526 to -658,
        /// and the say row at -712, so resizing one row means shifting every row below it.
        /// </summary>
        private void Build(Transform root)
        {
            var panel = UiFactory.CreatePanel(root, "Panel", new Color(0.055f, 0.06f, 0.065f, 0.96f));
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(620f, 800f));
            var accent = UiFactory.CreatePanel(panel.transform, "Accent", UiFactory.Accent);
            accent.raycastTarget = false;
            UiFactory.SetAnchored(accent.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 3f));

            title = UiFactory.CreateText(panel.transform, "Title", "ЛИДЕР ЛАГЕРЯ", 26, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -18f), new Vector2(-200f, 36f));

            var closeButton = UiFactory.CreateButton(panel.transform, "Close", "Закрыть", UiFactory.Surface, UiFactory.Dim);
            UiFactory.SetAnchored(closeButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(1f, 1f), new Vector2(-22f, -16f), new Vector2(120f, 34f));
            closeButton.onClick.AddListener(Close);

            hint = UiFactory.CreateText(panel.transform, "Hint", string.Empty, 15, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(hint.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -58f), new Vector2(-44f, 42f));

            // The top value is given as a positive distance, and BuildReputationRow negates it.
            BuildReputationRow(panel.transform, "ОРДЕН · СТАРЫЕ ДОКИ", 118f, out orderRepLabel, out orderStanding, out orderBar);
            BuildReputationRow(panel.transform, "БАНДИТЫ · ЗА КПП «ШЛАГБАУМЫ»", 190f, out banditsRepLabel, out banditsStanding, out banditsBar);

            var divider = UiFactory.CreatePanel(panel.transform, "Divider", UiFactory.Line);
            divider.raycastTarget = false;
            UiFactory.SetAnchored(divider.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -264f), new Vector2(-44f, 1f));

            joinButton = MakeButton(panel.transform, "Join", "Вступить", 22f, -286f, out joinLabel);
            joinButton.onClick.AddListener(OnJoin);

            leaveButton = MakeButton(panel.transform, "Leave", "Выйти из фракции", 22f, -350f, out var leaveLabel);
            leaveButton.onClick.AddListener(OnLeave);

            donateButton = MakeButton(panel.transform, "Donate", "Сдать припасы (+1..+2, дневной лимит)", 22f, -414f, out var donateLabel);
            donateButton.onClick.AddListener(OnDonate);

            // Heal and compass share one row, split at 49% of the width.
            healButton = MakeRowButton(panel.transform, "Heal", "Лечение у медика", 0f, 0.49f, -478f);
            healButton.onClick.AddListener(OnHeal);

            compassButton = MakeRowButton(panel.transform, "Compass", "Компас · 300 реп. / 150 тал.", 0.49f, 1f, -478f);
            compassButton.onClick.AddListener(OnCompass);

            var questDivider = UiFactory.CreatePanel(panel.transform, "QuestDivider", UiFactory.Line);
            questDivider.raycastTarget = false;
            UiFactory.SetAnchored(questDivider.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -526f), new Vector2(-44f, 1f));

            var questHeader = UiFactory.CreateText(panel.transform, "QuestHeader", "ПОРУЧЕНИЕ ЛИДЕРА", 16, TextAnchor.MiddleLeft, UiFactory.Accent);
            UiFactory.SetAnchored(questHeader.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -534f), new Vector2(-44f, 22f));

            questInfo = UiFactory.CreateText(panel.transform, "QuestInfo", "Нет активного поручения. Попросите работу у лидера.",
                14, TextAnchor.UpperLeft, UiFactory.Ink);
            UiFactory.SetAnchored(questInfo.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -558f), new Vector2(-44f, 94f));

            questAskButton = MakeRowButton(panel.transform, "QuestAsk", "Попросить поручение", 0f, 0.335f, -658f);
            questAskButton.onClick.AddListener(OnQuestAsk);
            questAcceptButton = MakeRowButton(panel.transform, "QuestAccept", "Принять", 0.335f, 0.67f, -658f);
            questAcceptButton.onClick.AddListener(OnQuestAccept);
            questTurnInButton = MakeRowButton(panel.transform, "QuestTurnIn", "Сдать поручение", 0.67f, 1f, -658f);
            questTurnInButton.onClick.AddListener(OnQuestTurnIn);

            sayField = new SimpleTextField(panel.transform, "SayField", "сказать лидеру…",
                new Vector2(0f, 0f), new Vector2(540f, 40f), "");
            UiFactory.SetAnchored(sayField.Rect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -712f), new Vector2(-192f, 40f));
            // The field itself is capped at 200 characters, the same cap NotifyNpcSay applies to
            // lines shown in the hint.
            sayField.MaxLength = 200;
            sayButton = UiFactory.CreateButton(panel.transform, "SayButton", "Сказать", UiFactory.Surface, UiFactory.Ink);
            UiFactory.SetAnchored(sayButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-22f, -712f), new Vector2(150f, 40f));
            sayButton.onClick.AddListener(OnSay);
        }

        private void BuildReputationRow(Transform parent, string label, float top,
            out Text value, out Text standing, out Image bar)
        {
            // Longer labels get smaller fonts: more than 24 characters gives 13, 19 to 24 gives
            // 15, otherwise 18. The Order label has 19 characters and gets 15; the Bandits label
            // has 28 and gets 13.
            int fontSize = label.Length > 24 ? 13 : label.Length > 18 ? 15 : 18;
            var name = UiFactory.CreateText(parent, label + "_Name", label, fontSize, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(name.rectTransform, new Vector2(0f, 1f), new Vector2(0.55f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -top), new Vector2(-10f, 24f));
            value = UiFactory.CreateText(parent, label + "_Value", "0", 18, TextAnchor.MiddleRight, UiFactory.Accent);
            UiFactory.SetAnchored(value.rectTransform, new Vector2(0.55f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-22f, -top), new Vector2(-10f, 24f));
            // The bar is placed through the background returned alongside it, 28 px below the row
            // top; the standing text sits 38 px below the top.
            bar = UiFactory.CreateReputationBar(parent, label + "_Bar", out var background);
            UiFactory.SetAnchored(background.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -top - 28f), new Vector2(-44f, 8f));
            standing = UiFactory.CreateText(parent, label + "_Standing", "нейтрал", 14, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(standing.rectTransform, new Vector2(0f, 1f), new Vector2(0.6f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -top - 38f), new Vector2(-10f, 20f));
        }

        /// <summary>
        /// Full-width button 48 px tall with left-aligned text. Only y is passed into the
        /// placement, and the text may be null if the factory created none.
        /// </summary>
        private Button MakeButton(Transform parent, string name, string label, float x, float y, out Text text)
        {
            var button = UiFactory.CreateButton(parent, name, label, UiFactory.Surface, UiFactory.Ink);
            UiFactory.SetAnchored(button.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(-44f, 48f));
            text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleLeft;
            }

            return button;
        }

        // Кнопка в ряду: minX/maxX — доли ширины панели; top — отступ сверху.
        private Button MakeRowButton(Transform parent, string name, string label,
            float minX, float maxX, float top)
        {
            var button = UiFactory.CreateButton(parent, name, label, UiFactory.Surface, UiFactory.Ink);
            // Places a cell spanning minX..maxX of the width. The leftmost cell (minX 0) gets
            // offset 22, while other cells get 6. Size deltas are -10, except -22 for a cell that
            // is not leftmost and reaches maxX 1.
            UiFactory.SetAnchored(button.GetComponent<RectTransform>(), new Vector2(minX, 1f), new Vector2(maxX, 1f),
                new Vector2(0f, 1f), new Vector2(minX <= 0f ? 22f : 6f, top),
                new Vector2(minX <= 0f ? -10f : (maxX >= 1f ? -22f : -10f), 44f));
            var text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleCenter;
                text.fontSize = 14;
            }

            return button;
        }

        public void Show(int leaderNpcId, byte leaderFactionId)
        {
            npcId = leaderNpcId;
            factionId = leaderFactionId;
            // Recorded so that an Escape press in the first 0.25 s after opening is ignored.
            openedAt = Time.unscaledTime;
            gameObject.SetActive(true);
            // Showing the panel forces normal time speed and frees the cursor; Close locks the
            // cursor again but leaves timeScale unchanged.
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            var isOrder = leaderFactionId == FactionOrder;
            title.text = isOrder ? "СТАРШИНА КРЕМЕНЬ · СТАРЫЕ ДОКИ" : "РЖАВЫЙ · ЗА КПП «ШЛАГБАУМЫ»";
            hint.text = "Орден держит Старые Доки, бандиты — за КПП «Шлагбаумы». "
                      + "Сторона определяется репутацией; поручения и компас — «своим» (от +100, компас от +300).";
            joinLabel.text = isOrder ? "Вступить в Орден Сбежавших" : "Вступить к Бандитам";
            // Donating is always allowed from the client side, healing only at the Order leader,
            // and the compass depends on the stored reputation.
            donateButton.interactable = true;
            healButton.interactable = isOrder;
            RefreshCompassButton();
            sayField.Value = string.Empty;
            sayField.Refresh();
            sayField.SetFocus(true);
            SubscribeText();
            // Quest fields survive Close, so reopening restores the button states of the last
            // known quest.
            questAcceptButton.interactable = hasOffer && activeQuestId == 0;
            questTurnInButton.interactable = activeQuestId != 0;
            // The info text is only reset when empty; otherwise the last rendered quest stays
            // visible.
            if (questInfo.text.Length == 0)
            {
                questInfo.text = "Нет активного поручения. Попросите работу у лидера.";
            }
            // Without a spawned local player, no info request is sent and the panel shows the
            // cached values.
            var local = Local();
            if (local != null)
            {
                // Sent after the widgets are set up, so the server's answer updates an
                // already-visible panel.
                local.SendNpcInteract(leaderNpcId, ChoiceInfo);
            }
        }

        public void Close()
        {
            // Deactivating also stops Update, so Escape and text handling end here. npcId and
            // quest state are kept.
            gameObject.SetActive(false);
            UnsubscribeText();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public void Apply(RepStateMessage message)
        {
            // The statics are stored first because RefreshCompassButton reads them rather than the
            // message.
            LastRepOrder = message.RepOrder;
            LastRepBandits = message.RepBandits;
            ApplyBar(orderRepLabel, orderStanding, orderBar, message.RepOrder);
            ApplyBar(banditsRepLabel, banditsStanding, banditsBar, message.RepBandits);
            RefreshCompassButton();
        }

        // Компас у своей стороны, если репутация набрана (300+).
        private void RefreshCompassButton()
        {
            // Guards against calls made before Build has created the button.
            if (compassButton == null)
            {
                return;
            }
            // Any factionId other than Order, including none, is gated by the Bandits reputation.
            // A value of 299 leaves the button disabled, and 300 enables it.
            var rep = factionId == FactionOrder ? LastRepOrder : LastRepBandits;
            compassButton.interactable = rep >= 300;
        }

        public void ApplyQuestOffer(QuestOfferMessage message)
        {
            offer = message.Quest;
            // QuestId 0 means no offer: Accept is disabled, but the currently shown quest text is
            // left in place.
            hasOffer = message.Quest.QuestId != 0;
            questAcceptButton.interactable = hasOffer && activeQuestId == 0;
            if (!hasOffer)
            {
                return;
            }
            // Converts the offer into a state message so RenderQuest has one input type. Progress
            // is not set and keeps its default, so an item goal shows as "×count".
            // DeadlineGameMinute is shown in the minutes-left slot.
            var state = new QuestStateMessage
            {
                QuestId = message.Quest.QuestId,
                State = QuestStateOffered,
                Type = message.Quest.Type,
                Title = message.Quest.Title,
                Description = message.Quest.Description,
                TargetItemId = message.Quest.TargetItemId,
                TargetCount = message.Quest.TargetCount,
                TargetFaction = message.Quest.TargetFaction,
                Talons = message.Quest.Talons,
                RewardItemId = message.Quest.RewardItemId,
                RewardCount = message.Quest.RewardCount,
                Rep = message.Quest.Rep,
                MinutesLeft = message.Quest.DeadlineGameMinute,
            };
            RenderQuest(state, offered: true);
        }

        public void ApplyQuestState(QuestStateMessage message)
        {
            // A None state or quest id 0 clears both the offer and the active quest and restores
            // the default text.
            if (message.State == QuestStateNone || message.QuestId == 0)
            {
                hasOffer = false;
                offer = default;
                activeQuestId = 0;
                questInfo.text = "Нет активного поручения. Попросите работу у лидера.";
                questAcceptButton.interactable = false;
                questTurnInButton.interactable = false;
                return;
            }

            // An Offered state keeps hasOffer as it was and does not set it, so Accept turns on
            // only if ApplyQuestOffer delivered the offer.
            if (message.State != QuestStateOffered)
            {
                hasOffer = false;
            }

            // Only Active and Ready count as the current quest. Offered and Expired leave
            // activeQuestId at 0, which disables turn-in and leaves Accept to depend on hasOffer.
            activeQuestId = message.State == QuestStateActive
                || message.State == QuestStateReady
                    ? message.QuestId
                    : (byte)0;
            questAcceptButton.interactable = hasOffer && activeQuestId == 0;
            questTurnInButton.interactable = activeQuestId != 0;
            RenderQuest(message);
            // Offered and Expired states leave the hint text unchanged.
            if (message.State == QuestStateActive)
            {
                hint.text = "Поручение активно. Прогресс и срок видны ниже.";
            }
            else if (message.State == QuestStateReady)
            {
                hint.text = "Цель выполнена. Нажмите «Сдать поручение».";
            }
        }

        // Реплика NPC: если панель открыта и говорит этот NPC,
        // показываем её в строке подсказки.
        public void NotifyNpcSay(int speakerNpcId, string speakerName, string text)
        {
            // Lines arriving while the panel is closed, or from another NPC, are dropped rather
            // than stored.
            if (!IsOpen || speakerNpcId != npcId || string.IsNullOrEmpty(text))
            {
                return;
            }
            var line = string.IsNullOrEmpty(speakerName) ? text : $"{speakerName}: {text}";
            // Keeps the hint at 200 characters at most: 199 characters plus one ellipsis
            // character.
            if (line.Length > 200)
            {
                line = line.Substring(0, 199) + "…";
            }
            hint.text = line;
        }

        private void RenderQuest(QuestStateMessage message, bool offered = false)
        {
            // This local title shadows the title field; the header label is not changed here.
            var title = string.IsNullOrEmpty(message.Title) ? "Поручение" : message.Title;
            string goal;
            if (message.Type == QuestTypeRaid)
            {
                // A raid against Bandits gets the bandit wording, and any other target faction
                // gets the Order wording. For example, Progress 3 and TargetCount 5 show as 3/5.
                var side = message.TargetFaction == FactionBandits
                    ? "налётчики Бандитов" : "стражники Ордена";
                goal = $"Цель: {side} {message.Progress}/{message.TargetCount}";
            }
            else
            {
                var item = string.IsNullOrEmpty(message.TargetItemId)
                    ? "предметы" : Zendenia.Core.Inventory.ItemCatalog.DisplayName(message.TargetItemId);
                // Item goals show progress only once it is above zero: Progress 2 of 5 reads
                // "2/5", while Progress 0 reads "×5".
                goal = message.Progress > 0
                    ? $"Нужно: {item} {message.Progress}/{message.TargetCount}"
                    : $"Нужно: {item} ×{message.TargetCount}";
            }
            var reward = $"Награда: {message.Talons} талонов";
            // Talons are always listed; an item is added only with a non-empty id and a positive
            // count, and reputation only when positive.
            if (!string.IsNullOrEmpty(message.RewardItemId) && message.RewardCount > 0)
            {
                reward += $", {Zendenia.Core.Inventory.ItemCatalog.DisplayName(message.RewardItemId)} ×{message.RewardCount}";
            }
            if (message.Rep > 0)
            {
                reward += $", репутация +{message.Rep}";
            }
            var deadline = message.State == QuestStateExpired
                ? "Срок истёк" : $"Срок: ~{message.MinutesLeft} игровых минут";
            // The deadline shares the reward line, separated by three spaces.
            questInfo.text = title + "\n" + message.Description + "\n" + goal + "\n" + reward + "   " + deadline;
            if (offered)
            {
                hint.text = "Поручение предложено: нажмите «Принять».";
            }
        }

        // Репутация: число, название отношения и цветная полоса.
        private static void ApplyBar(Text value, Text standing, Image bar, short rep)
        {
            if (value != null)
            {
                // The three format sections give a sign to non-zero values: 15 becomes "+15", -7
                // becomes "-7", and 0 stays "0".
                value.text = rep.ToString("+0;-0;0");
            }
            if (standing != null)
            {
                standing.text = FactionService.StandingName(rep);
            }
            UiFactory.SetReputationBar(bar, rep);
        }

        private void OnJoin()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // Joins the faction of the leader this panel was opened for. Nothing changes locally;
            // the scales update only when a reputation message arrives.
            local.SendJoinFaction(factionId);
            hint.text = "Запрос на вступление отправлен. Ответ сервера обновит шкалы.";
        }

        private void OnLeave()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // Leaving is sent as a join request for faction 0.
            local.SendJoinFaction(FactionNone);
            hint.text = "Вы выходите из фракции.";
        }

        private void OnDonate()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // Donation limits and accepted goods are decided by the server; the hint text only
            // describes them.
            local.SendNpcInteract(npcId, ChoiceDonate);
            hint.text = "Лидер принимает еду, воду, медикаменты и материалы.";
        }

        private void OnHeal()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // The heal button is disabled at non-Order leaders, but this handler itself sends the
            // request without checking.
            local.SendNpcInteract(npcId, ChoiceHeal);
            hint.text = "Медик Ордена лечит «своих» бесплатно, остальным — 5 талонов.";
        }

        private void OnCompass()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // The 300 reputation gate is also applied to the button state, but payment is decided
            // by the server.
            local.SendNpcInteract(npcId, ChoiceCompass);
            hint.text = "Компас продаётся за 150 талонов при репутации 300+.";
        }

        private void OnQuestAsk()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // The request carries only the NPC id; the offer arrives later through
            // ApplyQuestOffer.
            local.SendQuestRequest(npcId);
            hint.text = "Лидер обдумывает поручение. Ответ придёт в чат и в панель (J).";
        }

        private void OnQuestAccept()
        {
            if (!hasOffer)
            {
                return;
            }
            var local = Local();
            if (local == null)
            {
                return;
            }
            // hasOffer is cleared at once so a second click cannot resend. Turn-in stays disabled
            // until ApplyQuestState reports Active or Ready.
            local.SendQuestAccept(offer.QuestId);
            hasOffer = false;
            questAcceptButton.interactable = false;
            hint.text = "Поручение принято. Сдать его можно здесь же.";
        }

        private void OnQuestTurnIn()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // Sends the NPC id rather than a quest id, so the server chooses which quest is being
            // turned in.
            local.SendQuestTurnIn(npcId);
            hint.text = "Проверяем предметы и награду на сервере…";
        }

        private void OnSay()
        {
            var local = Local();
            if (local == null)
            {
                return;
            }
            // Whitespace-only input is ignored, and the field keeps its text if there is no local
            // player.
            var line = (sayField.Value ?? string.Empty).Trim();
            if (line.Length == 0)
            {
                return;
            }
            // Sent as an ordinary chat line, not addressed to npcId; the leader's reply comes back
            // through NotifyNpcSay.
            local.SendChat(line);
            sayField.Value = string.Empty;
            sayField.Refresh();
            hint.text = "Реплика отправлена. Если лидер рядом, он ответит.";
        }

        private static PlayerNet Local()
        {
            // Returns null when no local player has spawned or the player lacks a PlayerNet
            // component; every sender checks for that.
            return NetworkClient.localPlayer != null
                ? NetworkClient.localPlayer.GetComponent<PlayerNet>()
                : null;
        }

        // Текстовый ввод — через Keyboard.onTextInput. Подписка только
        // пока панель открыта.
        private void SubscribeText()
        {
            if (Keyboard.current != null)
            {
                // Removing before adding leaves exactly one subscription even if Show runs twice
                // while the panel is open.
                Keyboard.current.onTextInput -= OnTextInput;
                Keyboard.current.onTextInput += OnTextInput;
            }
        }

        private void UnsubscribeText()
        {
            if (Keyboard.current != null)
            {
                Keyboard.current.onTextInput -= OnTextInput;
            }
            // Null-conditional because OnDestroy can run on a panel whose field was never built.
            sayField?.SetFocus(false);
        }

        private void OnTextInput(char character)
        {
            // A late event after Close or before Build is ignored. Backspace and Enter are handled
            // in Update, not here.
            if (!IsOpen || sayField == null)
            {
                return;
            }
            sayField.Insert(character);
        }

        // Esc закрывает панель не раньше чем через 0,25 с после открытия;
        // кадр закрытия запоминается в LastEscapeFrame.
        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }
            // Ввод реплики лидеру: печатные символы приходят из onTextInput,
            // здесь только Backspace; Enter шлёт реплику.
            if (sayField != null)
            {
                if (keyboard.backspaceKey.wasPressedThisFrame)
                {
                    // Backspace is only forwarded when the field has text.
                    if ((sayField.Value ?? string.Empty).Length > 0)
                    {
                        sayField.Backspace();
                    }
                }
                // Enter sends the line, even an empty one that OnSay drops. The return also skips
                // the Escape check for that frame.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    OnSay();
                    return;
                }
            }
            // Unscaled time makes the delay independent of timeScale. If the panel opened at 10.0,
            // Escape at 10.2 is ignored and Escape at 10.3 closes it.
            if (Time.unscaledTime - openedAt > 0.25f && keyboard.escapeKey.wasPressedThisFrame)
            {
                // Recorded before Close so the frame is stored even though the panel goes
                // inactive.
                LastEscapeFrame = Time.frameCount;
                Close();
            }
        }
    }
}
