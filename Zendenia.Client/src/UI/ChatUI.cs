/*
 * Shows a fixed log of nine lines that scroll up as Append writes at the bottom, plus an input
 * field hidden until Enter opens it. While it is open, typed characters arrive through the
 * keyboard's text-input event, while Update reads Backspace and Enter. Esc closes the field and
 * records its frame in LastEscapeFrame. Sending trims the text, looks up the local player if Bind
 * was never called, passes any non-empty line on, then closes.
 */
using Zendenia.Net.Adapters;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Чат: последние строки всегда на экране; Enter открывает строку ввода, Enter отправляет
    /// (команды тоже — «/help»), Esc закрывает.
    /// </summary>
    public sealed class ChatUI : MonoBehaviour
    {
        /// <summary>
        /// Lines are 22 px tall, so the log is 9 × 22 = 198 px high.
        /// </summary>
        private const int LineCount = 9;
        private const int MaxInput = 240;

        /// <summary>
        /// Set in Awake. OnDestroy clears it only when it still points at this instance.
        /// </summary>
        public static ChatUI Instance { get; private set; }
        /// <summary>
        /// Frame of the last Esc that closed the chat; -1 until one has.
        /// </summary>
        public static int LastEscapeFrame { get; private set; } = -1;
        public bool IsOpen => open;

        private readonly Text[] lines = new Text[LineCount];
        private GameObject inputRoot;
        private SimpleTextField input;
        private PlayerNet local;
        private bool open;

        public static ChatUI Create(Transform parent)
        {
            var canvas = UiFactory.CreateCanvas("ChatCanvas", 60);
            canvas.transform.SetParent(parent, false);
            var ui = canvas.gameObject.AddComponent<ChatUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // Detaches the typing handler in case the chat is destroyed while open.
            if (Keyboard.current != null) Keyboard.current.onTextInput -= OnTextInput;
            if (Instance == this) Instance = null;
        }

        private void Build(Transform root)
        {
            var log = UiFactory.CreateRect(root, "ChatLog");
            // Anchored bottom-left, 206 px up; the input field sits below at 164 px.
            UiFactory.SetAnchored(log, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 206), new Vector2(620, LineCount * 22));
            for (int i = 0; i < LineCount; i++)
            {
                // Line 0 is the oldest, at the top.
                lines[i] = UiFactory.CreateText(log, "Line_" + i, string.Empty, 15, TextAnchor.MiddleLeft, UiFactory.Ink);
                // Rich text is off, so markup in chat text is shown as typed.
                lines[i].supportRichText = false;
                UiFactory.SetAnchored(lines[i].rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, -i * 22), new Vector2(0, 22));
                var outline = lines[i].gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
                outline.effectDistance = new Vector2(1f, -1f);
            }
            input = new SimpleTextField(root, "ChatInput", "сообщение или /команда", Vector2.zero, new Vector2(620, 34));
            input.MaxLength = MaxInput;
            UiFactory.SetAnchored(input.Rect, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 164), new Vector2(620, 34));
            inputRoot = input.Rect.gameObject;
            inputRoot.SetActive(false);
        }

        public void Bind(PlayerNet net) { local = net; }

        public void Append(string sender, string text, Color color)
        {
            // Scrolls up one line and writes the new one at the bottom.
            for (int i = 0; i < LineCount - 1; i++)
            {
                lines[i].text = lines[i + 1].text;
                lines[i].color = lines[i + 1].color;
            }
            // An empty sender shows the text alone; otherwise the line reads "sender: text".
            lines[LineCount - 1].text = string.IsNullOrEmpty(sender) ? text : sender + ": " + text;
            lines[LineCount - 1].color = color;
        }

        public void SystemLine(string text)
        {
            Append(string.Empty, text, UiFactory.Accent);
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Either Enter key opens or sends.
            bool enter = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;
            if (!open)
            {
                // Returns, so the Enter that opens the line does not also send it.
                if (enter && !BlockedByOtherUi()) Open();
                return;
            }
            // Esc is checked before Enter, so pressing both in one frame closes without sending.
            if (keyboard.escapeKey.wasPressedThisFrame) { LastEscapeFrame = Time.frameCount; Close(); return; }
            if (keyboard.backspaceKey.wasPressedThisFrame) input.Backspace();
            if (enter) Send();
        }

        private void Open()
        {
            open = true;
            inputRoot.SetActive(true);
            // Every opening starts from an empty field.
            input.Clear();
            SetTyping(true);
        }

        private void Close()
        {
            open = false;
            inputRoot.SetActive(false);
            SetTyping(false);
        }

        private void Send()
        {
            // Null input counts as empty, and surrounding spaces are trimmed before the length
            // check.
            string text = (input.Value ?? string.Empty).Trim();
            if (local == null)
                local = Mirror.NetworkClient.localPlayer != null ? Mirror.NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            // An empty line just closes the input.
            if (text.Length > 0 && local != null) local.SendChat(text);
            Close();
        }

        private void SetTyping(bool typing)
        {
            // Removed before adding, so the handler is attached at most once.
            if (Keyboard.current != null)
            {
                Keyboard.current.onTextInput -= OnTextInput;
                if (typing) Keyboard.current.onTextInput += OnTextInput;
            }
            input.SetFocus(typing);
        }

        /// <summary>
        /// Guards against characters that arrive after closing.
        /// </summary>
        private void OnTextInput(char c) { if (open) input.Insert(c); }

        private static bool BlockedByOtherUi()
        {
            // Enter opens the chat only while none of these windows is open.
            return PauseMenuUI.IsOpen || SettingsPanel.AnyOpen || InventoryUI.IsOpen || ContainerWindowUI.IsOpen ||
                StallWindowUI.IsOpen || TradeWindowUI.IsOpen || CraftingUI.IsOpen || FactionPanelUI.IsOpen ||
                RadioPanelUI.IsOpen || NoteReaderUI.IsOpen || QuestPanelUI.IsOpen;
        }
    }
}
