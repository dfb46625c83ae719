/*
 * Builds a modal pause overlay under a given parent and drives it from the keyboard. Escape runs
 * through a priority chain: other panels that are open, or that handled Escape this frame, keep
 * it; an open settings panel closes next; chat keeps it after that; only then does the menu
 * toggle. Visibility is switched through a CanvasGroup, and opening or closing also unlocks or
 * relocks the cursor. The buttons close the menu, switch the local player's camera view, open
 * settings, or ask ClientEntry to disconnect to the main menu.
 */
using Zendenia.Client.Bootstrap;
using Zendenia.Client.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    public sealed class PauseMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points to the object being destroyed,
        /// so destroying an older copy cannot null out a newer one.
        /// </summary>
        public static PauseMenuUI Instance { get; private set; }
        /// <summary>
        /// Reads false when no menu exists, so other panels can query it without their own null
        /// checks.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.open;

        /// <summary>
        /// The one visibility flag: Open and Close change it together with the CanvasGroup
        /// settings, and Update uses it to gate the V key.
        /// </summary>
        bool open;
        CanvasGroup group;
        SettingsPanel settings;
        Text viewLabel;
        Text hint;

        public static PauseMenuUI Create(Transform parent)
        {
            Canvas canvas = UiFactory.CreateCanvas("PauseCanvas", 150);
            canvas.transform.SetParent(parent, false);
            PauseMenuUI menu = canvas.gameObject.AddComponent<PauseMenuUI>();
            // Build runs right after the component is added, so the hidden layout and the settings
            // panel exist before Update can call Open.
            menu.Build(canvas.transform);
            return menu;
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
            // The menu is hidden through the CanvasGroup instead of deactivating the GameObject.
            // Update keeps running while the menu is hidden, and it must, to catch the Escape
            // press that opens it.
            group = root.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            // A full-screen backdrop at 72% black alpha sits behind the centred 520×560 panel.
            Image dim = UiFactory.CreatePanel(root, "Dim", new Color(0, 0, 0, 0.72f));
            UiFactory.Stretch(dim.rectTransform);

            Image panel = UiFactory.CreatePanel(root, "Panel", UiFactory.Background);
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), Vector2.zero, new Vector2(520f, 560f));

            Text kicker = UiFactory.CreateText(panel.transform, "Kicker", "ТАЛЬВЕН", 12, TextAnchor.MiddleLeft,
                UiFactory.Accent);
            UiFactory.SetAnchored(kicker.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(44, -42), new Vector2(-88, 18));

            Text title = UiFactory.CreateText(panel.transform, "Title", "ПАУЗА", 38, TextAnchor.MiddleLeft,
                UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(44, -62), new Vector2(-88, 52));

            Image rule = UiFactory.CreateRule(panel.transform);
            UiFactory.SetAnchored(rule.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, 1), new Vector2(44, -122), new Vector2(-88, 1));

            Button resume = UiFactory.CreateMenuButton(panel.transform, "ПРОДОЛЖИТЬ",
                new Vector2(432f, 50f), true, 20);
            // The buttons are 50 px tall and placed 60 px apart from the panel top (-152, -212,
            // -292, -352). The view label at -264 fits in the gap under the switch-view button.
            UiFactory.SetAnchored(resume.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 1), new Vector2(44, -152), new Vector2(432, 50));
            resume.onClick.AddListener(Close);

            Button switchView = UiFactory.CreateMenuButton(panel.transform, "ПЕРЕКЛЮЧИТЬ ВИД",
                new Vector2(432f, 50f), false, 18);
            UiFactory.SetAnchored(switchView.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 1), new Vector2(44, -212), new Vector2(432, 50));
            switchView.onClick.AddListener(ToggleView);

            viewLabel = UiFactory.CreateText(panel.transform, "ViewLabel", "СЕЙЧАС: 1-Е ЛИЦО", 13,
                TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(viewLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 1), new Vector2(60, -264), new Vector2(432, 18));

            Button settingsButton = UiFactory.CreateMenuButton(panel.transform, "НАСТРОЙКИ",
                new Vector2(432f, 50f), false, 18);
            UiFactory.SetAnchored(settingsButton.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 1), new Vector2(44, -292), new Vector2(432, 50));
            // The lambda reads the settings field when clicked, so it is harmless that the field
            // is only assigned at the end of Build.
            settingsButton.onClick.AddListener(() => settings?.Open());

            Button disconnect = UiFactory.CreateMenuButton(panel.transform, "ОТКЛЮЧИТЬСЯ В ГЛАВНОЕ МЕНЮ",
                new Vector2(432f, 50f), false, 16);
            UiFactory.SetAnchored(disconnect.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 1), new Vector2(44, -352), new Vector2(432, 50));
            disconnect.onClick.AddListener(() => ClientEntry.Instance?.DisconnectToMenu());

            hint = UiFactory.CreateText(panel.transform, "Hint", "Сервер продолжает жить, пока вы здесь."
                + "\nEsc — вернуться в игру.", 13, TextAnchor.LowerCenter, UiFactory.Dim);
            UiFactory.SetAnchored(hint.rectTransform, new Vector2(0, 0), new Vector2(1, 0),
                new Vector2(0, 0), new Vector2(44, 36), new Vector2(-88, 46));

            // Created after all the panel elements on the same root. RefreshViewLabel is passed in
            // as a delegate, and the last argument is null.
            settings = SettingsPanel.Create(root, RefreshViewLabel, null);
        }

        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                // The LastEscapeFrame checks matter when a panel closed itself on this same Escape
                // press earlier in the frame. It already reports IsOpen false, so without these
                // checks the same press would also open the pause menu. CraftingUI and
                // NoteReaderUI are tested only through IsOpen.
                bool lightPanelOwnsEscape = InventoryUI.IsOpen
                    || InventoryUI.LastEscapeFrame == Time.frameCount
                    || ContainerWindowUI.IsOpen
                    || ContainerWindowUI.LastEscapeFrame == Time.frameCount
                    || StallWindowUI.IsOpen
                    || StallWindowUI.LastEscapeFrame == Time.frameCount
                    || TradeWindowUI.IsOpen
                    || TradeWindowUI.LastEscapeFrame == Time.frameCount
                    || RadioPanelUI.IsOpen
                    || RadioPanelUI.LastEscapeFrame == Time.frameCount
                    || FactionPanelUI.IsOpen
                    || FactionPanelUI.LastEscapeFrame == Time.frameCount || CraftingUI.IsOpen || NoteReaderUI.IsOpen;

                if (lightPanelOwnsEscape)
                {
                    return;
                }

                // Escape backs out one level at a time: an open settings panel is closed and the
                // menu stays up.
                if (settings != null && settings.IsOpen)
                {
                    settings.Close();
                    return;
                }

                bool chatOpen = ChatUI.Instance != null && ChatUI.Instance.IsOpen;
                if (chatOpen || ChatUI.LastEscapeFrame == Time.frameCount)
                {
                    return;
                }

                Toggle();
            }

            if (open && keyboard.vKey.wasPressedThisFrame)
            {
                ToggleView();
            }
        }

        public void Toggle()
        {
            if (open)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Does nothing when already open. Frees and shows the cursor for clicking, and refreshes
        /// the label because the camera may have changed while the menu was closed.
        /// </summary>
        public void Open()
        {
            if (open)
            {
                return;
            }

            open = true;
            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            RefreshViewLabel();
            if (hint != null)
            {
                hint.text = "Сервер продолжает жить, пока вы здесь.\nEsc — вернуться в игру.";
            }
        }

        /// <summary>
        /// Closes a nested settings panel too, so it does not stay on screen over the game. Then it
        /// relocks and hides the cursor.
        /// </summary>
        public void Close()
        {
            if (!open)
            {
                return;
            }

            open = false;
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            if (settings != null && settings.IsOpen)
            {
                settings.Close();
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Does nothing without a local player, and the label then stays as it was.
        /// </summary>
        void ToggleView()
        {
            PlayerController local = PlayerController.Local;
            if (local == null)
            {
                return;
            }
            local.ToggleCamera();
            RefreshViewLabel();
        }

        void RefreshViewLabel()
        {
            if (viewLabel == null)
            {
                return;
            }
            // With no local player the label falls back to the first-person text.
            bool tp = PlayerController.Local != null && PlayerController.Local.IsThirdPerson;
            viewLabel.text = tp ? "СЕЙЧАС: 3-Е ЛИЦО" : "СЕЙЧАС: 1-Е ЛИЦО";
        }
    }
}
