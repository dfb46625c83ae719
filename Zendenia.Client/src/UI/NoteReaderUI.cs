/*
 * Shows the unfolded note panel with the note's text, an optional cache number and cache
 * coordinates, and handles the N and Esc keys around it. Other code reaches the one live instance
 * through the static Instance, which is set in Awake and cleared in OnDestroy, and uses it to call
 * Show and read IsOpen. When the panel is closed, pressing N with no other window blocking asks
 * the local player's PlayerNet to send a note-read request. Show then fills and opens the panel.
 * Opening unlocks the mouse cursor and closing relocks it.
 */
using Zendenia.Net.Adapters;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>Экран развёрнутой записки: текст, координаты тайника, N/Esc.</summary>
    public sealed class NoteReaderUI : MonoBehaviour
    {
        /// <summary>
        /// Points at the most recently awakened reader; false or null checks go through IsOpen.
        /// </summary>
        public static NoteReaderUI Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance.open;

        private GameObject panel;
        private Text title;
        private Text body;
        private Text coordinates;
        /// <summary>
        /// Cached on the first N press that finds a local player, and looked up again while still
        /// null.
        /// </summary>
        private PlayerNet local;
        private bool open;

        public static NoteReaderUI Create(Transform parent)
        {
            var canvas = UiFactory.CreateCanvas("NoteCanvas", 125);
            // Adding the component runs Awake, which sets Instance before Build creates the panel.
            var root = canvas.gameObject.AddComponent<NoteReaderUI>();
            root.Build(canvas.transform);
            return root;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Only the current instance clears the static, so destroying an older copy does not
            // drop a newer one.
            if (Instance == this)
                Instance = null;
        }

        private void Build(Transform root)
        {
            panel = UiFactory.CreatePanel(root, "NotePanel",
                new Color(0.11f, 0.095f, 0.07f, 0.98f)).gameObject;
            UiFactory.SetAnchored(panel.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(780f, 500f));

            title = UiFactory.CreateText(panel.transform, "Title", "ЗАПИСКА ВЫЖИВШЕГО",
                22, TextAnchor.UpperLeft, UiFactory.Accent);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(28f, -20f), new Vector2(-56f, 30f));

            body = UiFactory.CreateText(panel.transform, "Body", string.Empty,
                18, TextAnchor.UpperLeft, UiFactory.Ink);
            body.lineSpacing = 1.15f;
            UiFactory.SetAnchored(body.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(28f, -64f), new Vector2(-56f, 260f));

            coordinates = UiFactory.CreateText(panel.transform, "Coordinates", string.Empty,
                20, TextAnchor.LowerLeft, new Color(1f, 0.82f, 0.42f));
            UiFactory.SetAnchored(coordinates.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f),
                new Vector2(28f, 66f), new Vector2(-56f, 58f));

            var hint = UiFactory.CreateText(panel.transform, "Hint",
                "F — раскопать тайник, когда будете рядом   ·   N / Esc — закрыть",
                14, TextAnchor.LowerLeft, UiFactory.Dim);
            UiFactory.SetAnchored(hint.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f),
                new Vector2(28f, 24f), new Vector2(-56f, 26f));

            // The panel starts hidden until Show or Open.
            panel.SetActive(false);
        }

        /// <summary>Показать записку. Вызывается клиентским слоем после чтения.</summary>
        public void Show(string text, int cacheId, float x, float z, bool hasCache)
        {
            // Null or empty text is replaced by a fallback line, so the body is never blank.
            body.text = string.IsNullOrEmpty(text)
                ? "Бумага истлела, остались только размытые строки."
                : text;
            // Only a positive cacheId adds the cache number to the title.
            title.text = cacheId > 0 ? $"ЗАПИСКА ВЫЖИВШЕГО · ТАЙНИК #{cacheId}" : "ЗАПИСКА ВЫЖИВШЕГО";
            // The "0" format rounds to whole units: x 12.6 and z -3.4 show as X 13 and Z -3.
            coordinates.text = hasCache
                ? $"Координаты тайника:   X {x:0}   ·   Z {z:0}"
                : "Координаты не читаются.";
            Open();
        }

        public void Open()
        {
            // Open and Close both return early if already in that state, so repeated calls do not
            // touch the cursor again.
            if (open)
                return;
            open = true;
            panel.SetActive(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public void Close()
        {
            if (!open)
                return;
            open = false;
            panel.SetActive(false);
            // Closing always relocks and hides the cursor for gameplay.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            // While open, only N or Esc are handled, and the method returns so N cannot also send
            // a new read request.
            if (open)
            {
                if (keyboard.nKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame)
                    Close();
                return;
            }
            // N is ignored while any other listed window or an open chat has the player's input.
            if (!keyboard.nKey.wasPressedThisFrame || BlockedByOtherUi())
                return;
            if (local == null)
                local = NetworkClient.localPlayer != null
                    ? NetworkClient.localPlayer.GetComponent<PlayerNet>()
                    : null;
            // With no local player yet, the key press does nothing.
            local?.SendNoteRead(-1);
        }

        /// <summary>
        /// Returns true if any of the listed windows reports itself open; chat counts only when its
        /// instance exists.
        /// </summary>
        private static bool BlockedByOtherUi()
        {
            return PauseMenuUI.IsOpen
                || SettingsPanel.AnyOpen
                || InventoryUI.IsOpen
                || ContainerWindowUI.IsOpen
                || StallWindowUI.IsOpen
                || TradeWindowUI.IsOpen
                || CraftingUI.IsOpen
                || FactionPanelUI.IsOpen
                || RadioPanelUI.IsOpen
                || (ChatUI.Instance != null && ChatUI.Instance.IsOpen);
        }
    }
}
