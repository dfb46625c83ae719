using Mirror;
using Zendenia.Client.Houses;
using Zendenia.Client.Player;
using Zendenia.Core.Inventory;
using Zendenia.Net.Adapters;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Инвентарь и панель быстрых слотов. Панель видна всегда: 1–5 выбирают активный слот.
    /// Окно (Tab / I): клик берёт предмет, клик по другой ячейке переносит его; 1–5 кладут
    /// выбранный предмет в быстрый слот; кнопки — использовать, выбросить, установить.
    /// </summary>
    public sealed class InventoryUI : MonoBehaviour
    {
        /// <summary>
        /// Number of cell views built; the player's capacity decides how many of them are shown.
        /// </summary>
        private const int SlotCount = 60;
        private const int Columns = 10;
        private const int QuickCount = 5;
        /// <summary>
        /// Cell is the slot size and Gap the spacing between slots, so slots repeat every 70 units.
        /// </summary>
        private const float Cell = 64f;
        private const float Gap = 6f;

        public static InventoryUI Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance.open;
        /// <summary>
        /// Frame number of the Escape press that last closed this window; -1 until that happens.
        /// </summary>
        public static int LastEscapeFrame { get; private set; } = -1;
        /// <summary>
        /// Quick slot 0–4 drawn highlighted on the bar.
        /// </summary>
        public int ActiveQuick => activeQuick;

        private readonly SlotView[] cells = new SlotView[SlotCount];
        private readonly SlotView[] quick = new SlotView[QuickCount];
        private CanvasGroup window;
        private Text header;
        private Text detailTitle;
        private Text detailBody;
        private Button useButton;
        private Button dropButton;
        private Button placeButton;
        private PlayerNet local;
        private bool open;
        private int activeQuick;
        /// <summary>
        /// Index of the picked-up cell, or -1 when nothing is picked; Open, Close and every sent
        /// move reset it.
        /// </summary>
        private int selected = -1;

        public static InventoryUI Create(Transform parent)
        {
            var canvas = UiFactory.CreateCanvas("InventoryCanvas", 110);
            canvas.transform.SetParent(parent, false);
            var ui = canvas.gameObject.AddComponent<InventoryUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Awake()
        {
            Instance = this;
            PlayerNet.InventoryUpdated += OnInventoryUpdated;
        }

        private void OnDestroy()
        {
            PlayerNet.InventoryUpdated -= OnInventoryUpdated;
            if (Instance == this) Instance = null;
        }

        private void Build(Transform root)
        {
            var bar = UiFactory.CreateRect(root, "QuickBar");
            // Bar width is 5 × 70 − 6 = 344, because no gap follows the last slot.
            UiFactory.SetAnchored(bar, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 20), new Vector2(QuickCount * (Cell + Gap) - Gap, Cell));
            for (int i = 0; i < QuickCount; i++)
            {
                // Quick slots get no click handler and index -1, so they only display.
                quick[i] = CreateSlot(bar, "Quick_" + i, new Vector2(i * (Cell + Gap), 0), null, -1);
                quick[i].Key.text = (i + 1).ToString();
            }

            var panel = UiFactory.CreatePanel(root, "Window", new Color(0.040f, 0.045f, 0.050f, 0.98f));
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 40), new Vector2(1090, 560));
            window = panel.gameObject.AddComponent<CanvasGroup>();
            var rule = UiFactory.CreatePanel(panel.transform, "TopRule", UiFactory.Accent);
            UiFactory.SetAnchored(rule.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0, 3));
            var title = UiFactory.CreateText(panel.transform, "Title", "ИНВЕНТАРЬ", 28, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, -20), new Vector2(300, 40));
            header = UiFactory.CreateText(panel.transform, "Header", string.Empty, 14, TextAnchor.MiddleRight, UiFactory.Accent);
            UiFactory.SetAnchored(header.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(1, 1), new Vector2(722, -28), new Vector2(400, 22));
            for (int i = 0; i < SlotCount; i++)
                cells[i] = CreateSlot(panel.transform, "Slot_" + i, new Vector2(28 + (i % Columns) * (Cell + Gap), -72 - (i / Columns) * (Cell + Gap)), OnCellClicked, i);

            var divider = UiFactory.CreatePanel(panel.transform, "Divider", UiFactory.Line);
            UiFactory.SetAnchored(divider.rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f), new Vector2(744, -10), new Vector2(1, -120));
            detailTitle = UiFactory.CreateText(panel.transform, "DetailTitle", string.Empty, 20, TextAnchor.UpperLeft, UiFactory.Accent);
            UiFactory.SetAnchored(detailTitle.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(766, -72), new Vector2(300, 52));
            detailBody = UiFactory.CreateText(panel.transform, "DetailBody", string.Empty, 14, TextAnchor.UpperLeft, UiFactory.Ink);
            UiFactory.SetAnchored(detailBody.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(766, -128), new Vector2(300, 190));
            useButton = CreateAction(panel.transform, "Use", "ИСПОЛЬЗОВАТЬ", -330, UseSelected);
            placeButton = CreateAction(panel.transform, "Place", "УСТАНОВИТЬ", -378, PlaceSelected);
            dropButton = CreateAction(panel.transform, "Drop", "ВЫБРОСИТЬ", -426, DropSelected);

            var footer = UiFactory.CreateText(panel.transform, "Footer",
                "ЛКМ — взять / переложить (Shift — одну штуку)   ·   1–5 — в быстрый слот   ·   Tab / I / Esc — закрыть",
                13, TextAnchor.MiddleCenter, UiFactory.Dim);
            UiFactory.SetAnchored(footer.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(28, 16), new Vector2(-56, 20));
            // The window starts hidden; because open is false, this Refresh draws only the quick
            // bar.
            SetWindowVisible(false);
            Refresh();
        }

        private SlotView CreateSlot(Transform parent, string name, Vector2 position, System.Action<int> onClick, int index)
        {
            var bg = UiFactory.CreatePanel(parent, name, UiFactory.Surface);
            UiFactory.SetAnchored(bg.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), position, new Vector2(Cell, Cell));
            if (onClick != null)
            {
                var button = bg.gameObject.AddComponent<Button>();
                button.targetGraphic = bg;
                // The lambda captures this call's index, so each cell reports its own slot number.
                button.onClick.AddListener(() => onClick(index));
            }
            else
            {
                // The quick bar only shows; it must not catch clicks meant for the game.
                bg.raycastTarget = false;
            }
            var icon = UiFactory.CreatePanel(bg.transform, "Icon", new Color(0f, 0f, 0f, 0f));
            icon.raycastTarget = false;
            UiFactory.SetAnchored(icon.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -7), new Vector2(26, 20));
            var label = UiFactory.CreateText(bg.transform, "Name", string.Empty, 10, TextAnchor.MiddleCenter, UiFactory.Ink);
            UiFactory.SetAnchored(label.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(.5f, .5f), new Vector2(0, -3), new Vector2(-6, -28));
            var count = UiFactory.CreateText(bg.transform, "Count", string.Empty, 11, TextAnchor.LowerRight, UiFactory.Accent);
            UiFactory.SetAnchored(count.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-5, 3), new Vector2(38, 16));
            var key = UiFactory.CreateText(bg.transform, "Key", string.Empty, 10, TextAnchor.UpperLeft, UiFactory.Dim);
            UiFactory.SetAnchored(key.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -2), new Vector2(20, 14));
            return new SlotView { Background = bg, Icon = icon, Name = label, Count = count, Key = key };
        }

        private Button CreateAction(Transform parent, string name, string label, float y, UnityEngine.Events.UnityAction action)
        {
            var button = UiFactory.CreateButton(parent, name, label, UiFactory.Surface, UiFactory.Ink);
            UiFactory.SetAnchored(button.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(766, y), new Vector2(300, 40));
            button.onClick.AddListener(action);
            return button;
        }

        private void OnInventoryUpdated(PlayerNet net)
        {
            // Only the local player's inventory updates cause a redraw; updates for other players
            // are ignored.
            if (net != null && net.isLocalPlayer) Refresh();
        }

        private void Update()
        {
            // Without a keyboard device nothing below runs, including the local player lookup.
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Refreshes once when the player is first found, so the quick bar shows the server's
            // state without waiting for an event.
            if (local == null && FindLocal()) Refresh();
            if (open)
            {
                if (keyboard.escapeKey.wasPressedThisFrame || keyboard.tabKey.wasPressedThisFrame || keyboard.iKey.wasPressedThisFrame)
                {
                    if (keyboard.escapeKey.wasPressedThisFrame) LastEscapeFrame = Time.frameCount;
                    Close();
                    // Returning here keeps the closing press from also reaching the number-key
                    // handling below.
                    return;
                }
                int bind = PressedQuickKey(keyboard);
                // While the window is open, 1–5 bind the picked cell to that quick slot; with
                // nothing picked they do nothing.
                if (bind >= 0 && selected >= 0 && local != null) local.SendQuickSlot(selected, bind);
                // The open window takes the number keys, so they never change the active slot
                // while it is shown.
                return;
            }
            // The inventory neither opens nor switches quick slots while any blocking window is
            // open.
            if (BlockedByOtherUi()) return;
            if (keyboard.tabKey.wasPressedThisFrame || keyboard.iKey.wasPressedThisFrame) { Open(); return; }
            int pick = PressedQuickKey(keyboard);
            if (pick >= 0 && local != null)
            {
                // The highlight moves at once on the client while the server is told; it does not
                // wait for a reply.
                activeQuick = pick;
                local.SendSelectQuick(pick);
                Refresh();
            }
        }

        private static int PressedQuickKey(Keyboard keyboard)
        {
            // Checked in order, so if several digits are pressed in the same frame the lowest one
            // wins.
            if (keyboard.digit1Key.wasPressedThisFrame) return 0;
            if (keyboard.digit2Key.wasPressedThisFrame) return 1;
            if (keyboard.digit3Key.wasPressedThisFrame) return 2;
            if (keyboard.digit4Key.wasPressedThisFrame) return 3;
            if (keyboard.digit5Key.wasPressedThisFrame) return 4;
            return -1;
        }

        private bool FindLocal()
        {
            local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            // The server's choice is the starting active slot.
            if (local != null) activeQuick = Mathf.Clamp(local.ActiveQuick, 0, QuickCount - 1);
            return local != null;
        }

        private void Open()
        {
            open = true; selected = -1;
            SetWindowVisible(true);
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // Asks the server for fresh contents; the Refresh below draws what is already known
            // until the reply's update event arrives.
            local?.SendInventoryRequest();
            Refresh();
        }

        private void Close()
        {
            open = false; selected = -1;
            SetWindowVisible(false);
            // Closing always locks and hides the cursor.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }

        private void SetWindowVisible(bool visible)
        {
            window.alpha = visible ? 1f : 0f; window.interactable = visible; window.blocksRaycasts = visible;
        }

        private void OnCellClicked(int index)
        {
            if (local == null) return;
            // A cell counts as filled only when it has a positive count and a non-empty item id,
            // so clicking an empty cell picks nothing up.
            bool filled = local.InventoryCountAt(index) > 0 && !string.IsNullOrEmpty(local.InventoryItemAt(index));
            if (selected < 0 || selected == index)
            {
                // The first click picks an item up; a second click on it puts it back.
                selected = selected == index || !filled ? -1 : index;
            }
            else
            {
                // Count 0 moves the whole stack; Shift moves one item. The version lets the server
                // refuse a move made on a stale view.
                var k = Keyboard.current;
                bool shift = k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
                local.SendMoveItem(selected, index, shift ? 1 : 0, local.InvVersion);
                // The pick is cleared as soon as the move is sent; the grid shows the result when
                // the server's inventory update arrives.
                selected = -1;
            }
            Refresh();
        }

        private void UseSelected()
        {
            // Sends only the slot index, and the pick stays, so repeated clicks use the same cell
            // again.
            if (local != null && selected >= 0) local.SendUseItem(selected);
        }

        private void DropSelected()
        {
            if (local == null || selected < 0) return;
            int count = local.InventoryCountAt(selected);
            // Nothing is sent when the picked cell is empty.
            if (count <= 0) return;
            var k = Keyboard.current;
            bool shift = k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
            // Thrown where the camera looks; Shift throws the whole stack.
            Camera cam = PlayerController.Local != null ? PlayerController.Local.PlayerCamera : null;
            // Without Shift a single item is dropped; with Shift the count read above, which is
            // the whole stack.
            local.SendDropItem(selected, shift ? count : 1, cam != null ? cam.transform.forward : local.transform.forward);
        }

        private void PlaceSelected()
        {
            // Needs a picked cell and a HouseInteraction instance; without either, the click does
            // nothing and the window stays open.
            if (local == null || selected < 0 || HouseInteraction.Instance == null) return;
            string item = local.InventoryItemAt(selected);
            // Placement runs in the world, so the window gets out of the way.
            Close();
            HouseInteraction.Instance.BeginPlacement(item);
        }

        private void Refresh()
        {
            for (int q = 0; q < QuickCount; q++)
            {
                // A negative slot from QuickSlotAt is drawn as an empty quick slot.
                int slot = local != null ? local.QuickSlotAt(q) : -1;
                string item = slot >= 0 ? local.InventoryItemAt(slot) : string.Empty;
                int count = slot >= 0 ? local.InventoryCountAt(slot) : 0;
                ApplySlot(quick[q], item, count, q == activeQuick);
            }
            // The quick bar is redrawn even while the window is closed; the grid and details are
            // redrawn only while it is open and the player is known.
            if (!open || local == null) return;
            int capacity = local.InvCapacity, lastFilled = -1;
            for (int i = 0; i < SlotCount; i++)
                if (local.InventoryCountAt(i) > 0) lastFilled = i;
            // Slots past the capacity stay visible while they still hold items.
            int visible = Mathf.Clamp(Mathf.Max(capacity, lastFilled + 1), 0, SlotCount);
            for (int i = 0; i < SlotCount; i++)
            {
                // Hidden cells are still filled in, so they show the right contents as soon as
                // they become visible.
                cells[i].Background.gameObject.SetActive(i < visible);
                ApplySlot(cells[i], local.InventoryItemAt(i), local.InventoryCountAt(i), i == selected);
                cells[i].Key.text = QuickKeyOf(i);
            }
            // If the picked cell has emptied since the last update, the pick is dropped.
            if (selected >= 0 && local.InventoryCountAt(selected) <= 0) selected = -1;
            header.text = $"{capacity} ячеек  ·  вес {local.InvWeight:0.0} / {local.InvMaxWeight:0} кг  ·  талоны {local.Currency}";
            RefreshDetail();
        }

        private string QuickKeyOf(int slot)
        {
            for (int q = 0; q < QuickCount; q++)
                if (local.QuickSlotAt(q) == slot) return (q + 1).ToString();
            return string.Empty;
        }

        private void RefreshDetail()
        {
            string item = selected >= 0 ? local.InventoryItemAt(selected) : string.Empty;
            // An unknown or empty id hides all three buttons and shows the prompt text instead of
            // details.
            bool has = ItemCatalog.TryGet(item, out ItemDef def);
            useButton.gameObject.SetActive(has && def.IsUsable);
            // Place appears only for container items or structure items.
            placeButton.gameObject.SetActive(has && (HouseItems.IsContainerItem(item) || HouseItems.IsStructureItem(item)));
            dropButton.gameObject.SetActive(has);
            if (!has)
            {
                detailTitle.text = string.Empty;
                detailBody.text = "Выберите предмет.";
                return;
            }
            int count = local.InventoryCountAt(selected);
            detailTitle.text = def.DisplayName;
            // The weight shown is per-item weight times count: 0.25 kg × 6 shows 1.5 kg.
            detailBody.text = $"{def.Description}\n\nКоличество: {count}\nВес: {def.WeightKg * count:0.##} кг";
        }

        private static void ApplySlot(SlotView view, string itemId, int count, bool highlighted)
        {
            // A cell is empty when either the id or the count is missing, and then its label and
            // count are blanked.
            bool empty = string.IsNullOrEmpty(itemId) || count <= 0;
            view.Name.text = empty ? string.Empty : ItemVisuals.CellLabel(itemId);
            // The count is shown only for stacks of two or more.
            view.Count.text = empty || count <= 1 ? string.Empty : count.ToString();
            ItemVisuals.ApplyIcon(view.Icon, itemId, empty);
            // The highlight color overrides both the empty and the filled color.
            view.Background.color = highlighted ? new Color(0.30f, 0.24f, 0.12f, 0.98f)
                : empty ? new Color(.085f, .088f, .092f, .95f) : UiFactory.Surface;
        }

        private static bool BlockedByOtherUi()
        {
            return PauseMenuUI.IsOpen || SettingsPanel.AnyOpen || ContainerWindowUI.IsOpen || StallWindowUI.IsOpen ||
                TradeWindowUI.IsOpen || CraftingUI.IsOpen || FactionPanelUI.IsOpen || RadioPanelUI.IsOpen ||
                NoteReaderUI.IsOpen || QuestPanelUI.IsOpen || (ChatUI.Instance != null && ChatUI.Instance.IsOpen);
        }

        private sealed class SlotView
        {
            public Image Background;
            public Image Icon;
            public Text Name;
            public Text Count;
            public Text Key;
        }
    }
}
