using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Services;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.UI;

#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
#endif

namespace Zendenia.Client.UI
{
    /// <summary>Клиентская панель рации.</summary>
    public sealed class RadioPanelUI : MonoBehaviour
    {
        public static RadioPanelUI Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance.open;
        public static bool IsTyping => Instance != null && Instance.open && Instance.input != null && Instance.input.Focused;
        public static int LastEscapeFrame { get; private set; } = -1;

        private readonly List<string> lines = new List<string>(12);
        private readonly Image[] signal = new Image[5];
        private GameObject panel, modalBlocker;
        private Text channelText, subText, statusText, logText, hintText;
        private SimpleTextField input;
        private PlayerNet local;
        private bool open, hasRadio;
        private int channel = 1;

        public static RadioPanelUI Create(Transform parent)
        {
            Canvas canvas = UiFactory.CreateCanvas("RadioCanvas", 120);
            RadioPanelUI ui = canvas.gameObject.AddComponent<RadioPanelUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Build(Transform root)
        {
            Image blocker = UiFactory.CreatePanel(root, "RadioBlocker", new Color(0.01f, 0.012f, 0.014f, .22f));
            UiFactory.Stretch(blocker.rectTransform);
            modalBlocker = blocker.gameObject; modalBlocker.SetActive(false);

            panel = UiFactory.CreatePanel(root, "RadioPanel", new Color(.045f, .05f, .055f, .97f)).gameObject;
            UiFactory.SetAnchored(panel.GetComponent<RectTransform>(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(680, 500));

            UiFactory.SetAnchored(UiFactory.CreateText(panel.transform, "Title", "ПЕРЕНОСНАЯ РАЦИЯ «ВЕРЕЩАЛКА»", 22, TextAnchor.UpperLeft, UiFactory.Accent).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(24, -18), new Vector2(-48, 28));

            channelText = UiFactory.CreateText(panel.transform, "Channel", "КАНАЛ 01 / 50", 42, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(channelText.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -58), new Vector2(420, 56));
            subText = UiFactory.CreateText(panel.transform, "Sub", "только целые частоты · 50 волн · шаг 1", 14, TextAnchor.LowerLeft, UiFactory.Dim);
            UiFactory.SetAnchored(subText.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -112), new Vector2(560, 20));

            statusText = UiFactory.CreateText(panel.transform, "Status", string.Empty, 15, TextAnchor.UpperRight, UiFactory.Dim);
            UiFactory.SetAnchored(statusText.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -24), new Vector2(300, 40));
            for (int i = 0; i < signal.Length; i++)
            {
                signal[i] = UiFactory.CreatePanel(panel.transform, "Signal_" + i, new Color(.2f, .2f, .2f, .9f));
                UiFactory.SetAnchored(signal[i].rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-26 - i * 13, -72), new Vector2(8, 14 + i * 7));
            }

            Button down = UiFactory.CreateButton(panel.transform, "Down", "◀  −1", new Color(.14f, .13f, .11f), UiFactory.Ink);
            UiFactory.SetAnchored(down.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -136), new Vector2(160, 40));
            down.onClick.AddListener(() => SetChannel(channel - 1));
            Button up = UiFactory.CreateButton(panel.transform, "Up", "+1  ▶", new Color(.14f, .13f, .11f), UiFactory.Ink);
            UiFactory.SetAnchored(up.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(196, -136), new Vector2(160, 40));
            up.onClick.AddListener(() => SetChannel(channel + 1));
            Button ten = UiFactory.CreateButton(panel.transform, "Ten", "+10", new Color(.11f, .11f, .1f), UiFactory.Dim);
            UiFactory.SetAnchored(ten.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(368, -136), new Vector2(92, 40));
            ten.onClick.AddListener(() => SetChannel(channel + 10));

            Image logBack = UiFactory.CreatePanel(panel.transform, "LogBack", new Color(0, 0, 0, .25f));
            UiFactory.SetAnchored(logBack.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(24, -192), new Vector2(-48, 150));
            logText = UiFactory.CreateText(logBack.transform, "Log", "Эфир тих. Настройте целый канал и слушайте.", 15, TextAnchor.UpperLeft, UiFactory.Ink);
            logText.supportRichText = false;
            UiFactory.SetRect(logText.rectTransform, Vector2.zero, Vector2.one, new Vector2(10, 8), new Vector2(-10, -8));

            input = new SimpleTextField(panel.transform, "RadioInput", "сообщение в эфир (≤120)", Vector2.zero, new Vector2(536, 38));
            input.MaxLength = 120;
            UiFactory.SetAnchored(input.Rect, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 74), new Vector2(536, 38));
            Button send = UiFactory.CreateButton(panel.transform, "Send", "В ЭФИР", new Color(.24f, .19f, .1f), UiFactory.Ink);
            UiFactory.SetAnchored(send.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(572, 74), new Vector2(84, 38));
            send.onClick.AddListener(Send);

            hintText = UiFactory.CreateText(panel.transform, "Hint", "Esc — закрыть   ·   канал — кнопками ◀/▶   ·   Enter — передать   ·   вас слышат все на этой волне", 13, TextAnchor.LowerLeft, UiFactory.Dim);
            UiFactory.SetAnchored(hintText.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(24, 18), new Vector2(-48, 40));
            panel.SetActive(false);
        }

        public void Bind(PlayerNet net) { local = net; hasRadio = net != null && net.HasQuickItem("radio_handset"); Refresh(); }

        public void Open()
        {
            if (open) return;
            open = true;
            if (modalBlocker != null) modalBlocker.SetActive(true); panel.SetActive(true);
            if (local == null) local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            hasRadio = local != null && local.HasQuickItem("radio_handset");
            input.Value = string.Empty; input.Refresh(); input.SetFocus(true);
            SetCursor(false);
#if ENABLE_INPUT_SYSTEM
            if (Keyboard.current != null) Keyboard.current.onTextInput += OnTextInput;
#endif
            if (hasRadio) SetChannel(channel, true);
            Refresh();
        }

        public void Close()
        {
            if (!open) return;
            open = false; if (modalBlocker != null) modalBlocker.SetActive(false);
            panel.SetActive(false); input.SetFocus(false); SetCursor(true);
#if ENABLE_INPUT_SYSTEM
            if (Keyboard.current != null) Keyboard.current.onTextInput -= OnTextInput;
#endif
        }

        public void Apply(RadioStateMessage message)
        {
            hasRadio = message.HasRadio;
            if (RadioService.IsValidChannel(message.Channel)) channel = message.Channel;
            Refresh();
        }

        public void Append(RadioChatMessage message)
        {
            string name = string.IsNullOrEmpty(message.Speaker) ? RadioService.AnonymousName(message.Channel) : message.Speaker;
            lines.Add($"[{message.Channel:00}] {name}: {message.Text}");
            while (lines.Count > 9) lines.RemoveAt(0);
            if (logText != null) logText.text = string.Join("\n", lines);
        }

        private void Update()
        {
#if ENABLE_INPUT_SYSTEM
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (!open)
            {
                if (keyboard.yKey.wasPressedThisFrame && !BlockedByOtherUi()) Open();
                return;
            }
            if (keyboard.escapeKey.wasPressedThisFrame) { LastEscapeFrame = Time.frameCount; Close(); return; }
            if (keyboard.backspaceKey.wasPressedThisFrame) input.Backspace();
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) Send();
#endif
        }

        private void SetChannel(int value, bool force = false)
        {
            int next = value;
            while (next > 50) next -= 50;
            while (next < 1) next += 50;
            if (!force && next == channel) return;
            channel = next;
            if (local == null) local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            hasRadio = local != null && local.HasQuickItem("radio_handset");
            if (hasRadio && local != null) local.SendRadioTune((byte)channel, 0);
            Refresh();
        }

        private void Send()
        {
            if (local == null) local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            hasRadio = local != null && local.HasQuickItem("radio_handset");
            if (!hasRadio) { if (statusText != null) statusText.text = "НЕТ РАЦИИ"; return; }
            string text = (input.Value ?? string.Empty).Trim(); if (text.Length == 0) return;
            local.SendRadioChat(text); input.Value = string.Empty; input.Refresh(); input.SetFocus(true);
        }

        private void Refresh()
        {
            if (channelText == null) return;
            channelText.text = $"КАНАЛ {channel:00} / {50}";
            channelText.color = hasRadio ? UiFactory.Ink : UiFactory.Dim;
            statusText.text = hasRadio ? "В ЭФИРЕ" : "НЕТ РАЦИИ";
            statusText.color = hasRadio ? new Color(.42f, .75f, .44f) : UiFactory.Danger;
            for (int i = 0; i < signal.Length; i++)
            {
                bool on = hasRadio && (i < 2 || ((i * 7 + channel) % 11) > i);
                signal[i].color = on ? new Color(.42f, .72f, .44f, .92f) : new Color(.18f, .18f, .18f, .9f);
            }
            if (subText != null) subText.text = hasRadio ? "только целые частоты · 50 волн · шаг 1 · отправитель анонимен" : "нужна рация «верещалка» в быстром слоте";
        }

        private void OnTextInput(char c) { if (open) input.Insert(c); }
        private static bool BlockedByOtherUi()
        {
            return PauseMenuUI.IsOpen || SettingsPanel.AnyOpen || InventoryUI.IsOpen || ContainerWindowUI.IsOpen ||
                StallWindowUI.IsOpen || TradeWindowUI.IsOpen || CraftingUI.IsOpen || FactionPanelUI.IsOpen || NoteReaderUI.IsOpen ||
                QuestPanelUI.IsOpen || (ChatUI.Instance != null && ChatUI.Instance.IsOpen);
        }
        private static void SetCursor(bool locked) { Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !locked; }
    }
}
