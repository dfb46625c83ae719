/*
 * Keeps a top-right quest journal in step with two server messages. A QuestOfferMessage fills the
 * panel with a proposed quest and shows it; a QuestStateMessage updates progress, deadline and
 * hint text, or clears the panel. A questId of 0 means no quest, and SetEmpty then fills in
 * placeholder text. Visibility is the active state of the background object, which IsOpen reads.
 * The J key toggles the panel unless another screen is open or the panel was shown less than 0.2 s
 * earlier.
 */
using System;
using Zendenia.Core.Inventory;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Quest journal: a lightweight panel that mirrors the faction leader's current mission.
    /// The update model accepts a proposal, ticking progress and status changes from the server.
    /// </summary>
    public sealed class QuestPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Byte codes compared against the server's state and type fields. Any state other than 0,
        /// 1, 3 or 4 falls through to the generic progress hint in Apply.
        /// </summary>
        const byte StateNone = 0;
        const byte StatePublished = 1;
        const byte StateReady = 3;
        const byte StateExpired = 4;
        const byte QuestTypeKill = 2;
        /// <summary>
        /// Any other faction byte gets the Order guards text in KillTargetGroup.
        /// </summary>
        const byte BanditFaction = 2;

        public static QuestPanelUI Instance { get; private set; }
        /// <summary>
        /// Only the background child is toggled, not the canvas, so Update keeps running while the
        /// panel is hidden and can catch J.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.background != null && Instance.background.gameObject.activeSelf;

        Image background;
        Text header;
        Text title;
        Text description;
        Text target;
        Text reward;
        Text deadline;
        Text hint;

        /// <summary>
        /// Zero means no active quest. Show checks it to decide whether to fill in the placeholder
        /// text.
        /// </summary>
        byte questId;
        byte state;
        /// <summary>
        /// The unscaled time of the last Show. Update ignores J for 0.2 s after it: shown at 10.00,
        /// a J press at 10.15 is ignored and one at 10.25 hides the panel.
        /// </summary>
        float openedAt;

        /// <summary>
        /// Returns the existing instance when there is one. Otherwise it builds a new panel that
        /// starts hidden until Show.
        /// </summary>
        public static QuestPanelUI CreateIfMissing(Transform parent)
        {
            if (Instance != null)
            {
                return Instance;
            }

            Canvas canvas = UiFactory.CreateCanvas("QuestPanelCanvas", 56);
            canvas.transform.SetParent(parent, false);
            QuestPanelUI view = canvas.gameObject.AddComponent<QuestPanelUI>();
            view.Build(canvas.transform);
            view.background.gameObject.SetActive(false);
            return view;
        }

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void Build(Transform root)
        {
            background = UiFactory.CreatePanel(root, "QuestPanel", new Color(0.05f, 0.055f, 0.06f, 0.94f));
            // The panel does not take UI pointer raycasts, so clicks pass through it.
            background.raycastTarget = false;
            UiFactory.SetAnchored(background.rectTransform, new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(1, 1), new Vector2(-24, -120), new Vector2(372, 250));

            Image accent = UiFactory.CreatePanel(background.transform, "Accent", UiFactory.Accent);
            accent.raycastTarget = false;
            UiFactory.SetAnchored(accent.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(.5f, 1), Vector2.zero, new Vector2(0, 2));

            header = UiFactory.CreateText(background.transform, "Header", "ПОРУЧЕНИЕ", 17,
                TextAnchor.MiddleLeft, UiFactory.Accent);
            UiFactory.SetAnchored(header.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(16, -10), new Vector2(-32, 24));

            title = UiFactory.CreateText(background.transform, "Title", string.Empty, 17,
                TextAnchor.UpperLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(16, -36), new Vector2(-32, 26));

            description = UiFactory.CreateText(background.transform, "Description", string.Empty, 14,
                TextAnchor.UpperLeft, UiFactory.Dim);
            UiFactory.SetAnchored(description.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(16, -64), new Vector2(-32, 58));

            target = UiFactory.CreateText(background.transform, "Target", string.Empty, 14,
                TextAnchor.UpperLeft, UiFactory.Ink);
            UiFactory.SetAnchored(target.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(16, -124), new Vector2(-32, 22));

            reward = UiFactory.CreateText(background.transform, "Reward", string.Empty, 14,
                TextAnchor.UpperLeft, UiFactory.Ink);
            UiFactory.SetAnchored(reward.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(16, -148), new Vector2(-32, 22));

            deadline = UiFactory.CreateText(background.transform, "Deadline", string.Empty, 14,
                TextAnchor.UpperLeft, UiFactory.Dim);
            UiFactory.SetAnchored(deadline.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(16, -172), new Vector2(-32, 22));

            hint = UiFactory.CreateText(background.transform, "Hint", string.Empty, 13,
                TextAnchor.LowerCenter, UiFactory.Accent);
            UiFactory.SetAnchored(hint.rectTransform, new Vector2(0, 0), new Vector2(1, 0),
                new Vector2(0, 0), new Vector2(16, 10), new Vector2(-32, 32));
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Hide();
                return;
            }

            Show();
        }

        /// <summary>
        /// Resets the J debounce even when called from Apply. Existing quest text is kept, and the
        /// placeholder is written only when no quest is set.
        /// </summary>
        public void Show()
        {
            if (background != null)
            {
                background.gameObject.SetActive(true);
            }
            openedAt = Time.unscaledTime;
            if (questId == 0)
            {
                SetEmpty();
            }
        }

        public void Hide()
        {
            if (background != null)
            {
                background.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Marks the quest as published and passes zero progress, so the target line uses the
        /// "×count" form. A deadline of zero or less is shown as unspecified. An offer always makes
        /// the panel visible.
        /// </summary>
        public void Apply(QuestOfferMessage message)
        {
            QuestNet quest = message.Quest;
            questId = quest.QuestId;
            state = StatePublished;
            title.text = quest.Title;
            description.text = quest.Description;
            target.text = TargetLine(quest.Type, quest.TargetItemId, quest.TargetCount, quest.TargetFaction, 0);
            reward.text = RewardLine(quest.Talons, quest.RewardItemId, quest.RewardCount, quest.Rep);
            deadline.text = quest.DeadlineGameMinute > 0
                ? $"Срок: ~{quest.DeadlineGameMinute} игровых минут"
                : "Срок: не указан";
            hint.text = "Откройте диалог с лидером и нажмите «Принять поручение».";
            Show();
        }

        /// <summary>
        /// A None state or a zero id clears back to the placeholder without showing the panel. A
        /// published state refreshes the text in place but does not force the panel open; every
        /// other state does.
        /// </summary>
        public void Apply(QuestStateMessage message)
        {
            state = message.State;
            if (message.State == StateNone || message.QuestId == 0)
            {
                questId = 0;
                SetEmpty();
                return;
            }

            questId = message.QuestId;
            title.text = message.Title;
            description.text = message.Description;
            target.text = TargetLine(message.Type, message.TargetItemId, message.TargetCount, message.TargetFaction, message.Progress);
            reward.text = RewardLine(message.Talons, message.RewardItemId, message.RewardCount, message.Rep);
            // Every state except expired shows MinutesLeft, including published and ready.
            deadline.text = message.State == StateExpired
                ? "Срок истёк"
                : $"Осталось: ~{message.MinutesLeft} игровых минут";
            if (message.State == StateReady)
            {
                hint.text = "Цель выполнена. Сдайте поручение лидеру (F).";
            }
            else if (message.State == StateExpired)
            {
                hint.text = "Поручение просрочено. Награды не будет.";
            }
            else if (message.State == StatePublished)
            {
                hint.text = "Поручение предложено. Примите его в диалоге с лидером.";
            }
            else
            {
                hint.text = "Прогресс обновляется сервером. Сдать — в диалоге с лидером.";
            }
            if (message.State != StatePublished)
            {
                Show();
            }
        }

        /// <summary>
        /// Only rewrites the text and never changes visibility. Callers decide whether the panel is
        /// shown.
        /// </summary>
        void SetEmpty()
        {
            title.text = "Нет активного поручения";
            description.text = "Лидеры Ордена и Бандитов выдают работу «своим» (репутация от +15).";
            target.text = string.Empty;
            reward.text = string.Empty;
            deadline.text = string.Empty;
            hint.text = "Подойдите к лидеру и нажмите F. J — свернуть эту панель.";
        }

        // Russian name of the group a kill quest targets.
        static string KillTargetGroup(byte faction)
        {
            return faction == BanditFaction ? "налётчиков Бандитов" : "стражников Ордена";
        }

        /// <summary>
        /// Kill quests always show progress over count, for example "0/5". Item quests show "×3"
        /// while progress is 0 and "2/3" once it rises. An empty item id is replaced by a generic
        /// word instead of a catalog lookup.
        /// </summary>
        static string TargetLine(byte type, string itemId, byte count, byte faction, byte progress)
        {
            if (type == QuestTypeKill)
            {
                // Kill quests have no inventory item.
                return $"Цель: устранить {KillTargetGroup(faction)} {progress}/{count}";
            }

            string item = string.IsNullOrEmpty(itemId) ? "предметы" : ItemCatalog.DisplayName(itemId);
            return progress <= 0
                ? $"Нужно: {item} ×{count}"
                : $"Нужно: {item} {progress}/{count}";
        }

        /// <summary>
        /// Talons are always printed, even 0. The item part needs both a non-empty id and a
        /// positive count, and reputation appears only above 0. For example, 50 talons, no item and
        /// rep 5 produce the talons text followed by ", репутация +5".
        /// </summary>
        static string RewardLine(short talons, string itemId, byte itemCount, byte rep)
        {
            string line = $"Награда: {talons} талонов";
            if (!string.IsNullOrEmpty(itemId) && itemCount > 0)
            {
                line += $", {ItemCatalog.DisplayName(itemId)} ×{itemCount}";
            }
            if (rep > 0)
            {
                line += $", репутация +{rep}";
            }
            return line;
        }

        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // The 0.2 s window after the last Show stops a J press from hiding a panel that was
            // just shown.
            if (keyboard.jKey.wasPressedThisFrame && Time.unscaledTime - openedAt > 0.2f)
            {
                // J is ignored while any other screen owns input.
                if (RadioPanelUI.IsOpen || FactionPanelUI.IsOpen || CraftingUI.IsOpen || NoteReaderUI.IsOpen
                    || PauseMenuUI.IsOpen || SettingsPanel.AnyOpen
                    || InventoryUI.IsOpen || ContainerWindowUI.IsOpen || StallWindowUI.IsOpen || TradeWindowUI.IsOpen
                    || (ChatUI.Instance != null && ChatUI.Instance.IsOpen))
                {
                    return;
                }
                Toggle();
            }
        }
    }
}
