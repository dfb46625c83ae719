using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using Zendenia.Core.Inventory;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Works as a single instance: Awake stores itself in Instance, and OnDestroy clears Instance
    /// only if it still points here, so a newer window is not unset.
    /// </summary>
    public sealed class ContainerWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Slots sit on a 70-unit pitch (64 size plus 6 gap), used both for placement and for the
        /// scroll content height.
        /// </summary>
        private const float SlotSize = 64f;
        private const float SlotGap = 6f;
        private const int LeftColumns = 6;
        private const int RightColumns = 5;

        public static ContainerWindowUI Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance.open;
        /// <summary>
        /// Set only when Esc is what closed the window, to the frame number of that press; it stays
        /// -1 until that first happens.
        /// </summary>
        public static int LastEscapeFrame { get; private set; } = -1;
        private bool open;
        private CanvasGroup group;
        private PlayerNet local;
        /// <summary>
        /// houseId, containerId and version all come from the last Open message, and every transfer
        /// request sends them back unchanged.
        /// </summary>
        private int houseId;
        private int containerId;
        private string containerType = "crate";
        private uint version;
        /// <summary>
        /// Never null, because Open replaces a missing slot array with an empty one.
        /// </summary>
        private NetItemStack[] slots = Array.Empty<NetItemStack>();
        private float refreshTimer;
        private SlotView[] left;
        private SlotView[] right;
        private RectTransform leftContent;
        private ScrollRect leftScroll;
        private Text title;
        private Text subtitle;
        private Text footer;
        /// <summary>
        /// Number of left slots that are currently active; LayoutLeft always keeps it between 30
        /// and 60.
        /// </summary>
        private int visibleLeft = 30;

        public static ContainerWindowUI Create(Transform parent)
        {
            var c = UiFactory.CreateCanvas("ContainerCanvas", 125); c.transform.SetParent(parent, false);
            // AddComponent runs Awake first, so Instance is set and the inventory event is
            // subscribed before Build creates any widgets.
            var ui = c.gameObject.AddComponent<ContainerWindowUI>(); ui.Build(c.transform); return ui;
        }

        public static ContainerWindowUI CreateIfMissing(Transform parent)
        {
            return Instance != null ? Instance : Create(parent);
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
            // The window starts fully hidden, and the CanvasGroup stops it from taking input until
            // SetVisible(true).
            group = root.gameObject.AddComponent<CanvasGroup>(); group.alpha = 0; group.interactable = false; group.blocksRaycasts = false;
            UiFactory.Stretch(UiFactory.CreatePanel(root, "Dim", new Color(0.015f, 0.017f, 0.019f, 0.80f)).rectTransform, 0f);
            var panel = UiFactory.CreatePanel(root, "Panel", new Color(0.040f, 0.045f, 0.050f, 0.99f));
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1030f, 710f));
            var rule = UiFactory.CreatePanel(panel.transform, "TopRule", UiFactory.Accent);
            UiFactory.SetAnchored(rule.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0f, 3f));
            title = UiFactory.CreateText(panel.transform, "Title", "ХРАНИЛИЩЕ", 30, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(30, -24), new Vector2(-60, 42));
            subtitle = UiFactory.CreateText(panel.transform, "Subtitle", string.Empty, 14, TextAnchor.MiddleRight, UiFactory.Accent);
            UiFactory.SetAnchored(subtitle.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-30, -28), new Vector2(480, 22));
            var ll = UiFactory.CreateText(panel.transform, "LeftLabel", "ВАШ ИНВЕНТАРЬ", 12, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(ll.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -70), new Vector2(300, 18));
            var rl = UiFactory.CreateText(panel.transform, "RightLabel", "СОДЕРЖИМОЕ", 12, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(rl.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(490, -70), new Vector2(300, 18));
            var div = UiFactory.CreatePanel(panel.transform, "Divider", UiFactory.Line);
            UiFactory.SetAnchored(div.rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f), new Vector2(470, 0), new Vector2(1f, -150f));

            leftScroll = UiFactory.CreateScrollView(panel.transform, "LeftScroll", new Vector2(30, -96), new Vector2(420, 570), out leftContent);
            // All 60 inventory slots are created up front in 6 columns inside the scroll content;
            // slot 13 lands in column 1, row 2, at (70, -140).
            left = new SlotView[60];
            for (int i = 0; i < left.Length; i++)
                left[i] = CreateSlot(leftContent, i, new Vector2((i % LeftColumns) * (SlotSize + SlotGap), -(i / LeftColumns) * (SlotSize + SlotGap)), OnLeftClicked);
            // Activates the first 30 slots and sizes the scroll content before any inventory data
            // is known.
            LayoutLeft(visibleLeft);

            // The 40 container slots sit directly on the panel in 5 columns from (490, -100); slot
            // 12 is column 2, row 2, at (630, -240).
            right = new SlotView[40];
            for (int i = 0; i < right.Length; i++)
                right[i] = CreateSlot(panel.transform, i, new Vector2(490 + (i % RightColumns) * (SlotSize + SlotGap), -100 - (i / RightColumns) * (SlotSize + SlotGap)), OnRightClicked);

            footer = UiFactory.CreateText(panel.transform, "Footer", "ЛКМ — переложить 1   ·   Shift+ЛКМ — весь стак   ·   Esc — закрыть", 13, TextAnchor.MiddleCenter, UiFactory.Dim);
            UiFactory.SetAnchored(footer.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(30, 18), new Vector2(-60, 20));
            // Refresh returns early if no local player exists yet, and the window is hidden either
            // way.
            Refresh(); SetVisible(false);
        }

        private SlotView CreateSlot(Transform parent, int index, Vector2 position, Action<int> onClick)
        {
            var bg = UiFactory.CreatePanel(parent, "Slot_" + index, UiFactory.Surface);
            UiFactory.SetAnchored(bg.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), position, new Vector2(SlotSize, SlotSize));
            // The lambda captures this call's index parameter, so each button reports its own slot
            // number.
            var button = bg.gameObject.AddComponent<Button>(); button.targetGraphic = bg; button.onClick.AddListener(() => onClick(index));
            // A highlighted tint above 1 makes hovered slots look brighter than normal.
            var colors = button.colors; colors.normalColor = Color.white; colors.highlightedColor = new Color(1.3f, 1.25f, 1.1f, 1f);
            colors.pressedColor = new Color(0.8f, 0.78f, 0.72f, 1f); colors.selectedColor = Color.white; button.colors = colors;
            var icon = UiFactory.CreatePanel(bg.transform, "Icon", new Color(.2f, .2f, .2f, .3f));
            UiFactory.SetAnchored(icon.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -7), new Vector2(26, 20));
            var accent = UiFactory.CreatePanel(bg.transform, "Accent", UiFactory.Accent);
            UiFactory.SetAnchored(accent.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), Vector2.zero, new Vector2(0, 2));
            var name = UiFactory.CreateText(bg.transform, "Name", string.Empty, 10, TextAnchor.MiddleCenter, UiFactory.Ink);
            UiFactory.SetAnchored(name.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(.5f, .5f), new Vector2(0, -3), new Vector2(-6, -28));
            var count = UiFactory.CreateText(bg.transform, "Count", string.Empty, 11, TextAnchor.LowerRight, UiFactory.Accent);
            UiFactory.SetAnchored(count.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-5, 3), new Vector2(38, 16));
            return new SlotView { Index = index, Background = bg, Icon = icon, Accent = accent, Name = name, Count = count };
        }

        private void OnInventoryUpdated(PlayerNet net)
        {
            // Redraws only for the local player's inventory and only while the window is open.
            if (net != null && net.isLocalPlayer && open) Refresh();
        }

        public void Open(ContainerStateMessage message)
        {
            // A state message with Close set closes the window instead of opening it.
            if (message.Close) { Close(); return; }
            houseId = message.HouseId; containerId = message.ContainerId;
            containerType = string.IsNullOrEmpty(message.Type) ? "crate" : message.Type;
            // Whenever a new message arrives, the slot array and version are replaced wholesale.
            version = message.Version; slots = message.Slots ?? Array.Empty<NetItemStack>();
            open = true; SetVisible(true);
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // Looks up the local PlayerNet once and caches it, then asks the server for a current
            // inventory so the left side matches.
            if (local == null) local = Mirror.NetworkClient.localPlayer != null ? Mirror.NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            local?.SendInventoryRequest();
            title.text = "ХРАНИЛИЩЕ: " + ItemCatalog.DisplayName(containerType).ToUpperInvariant();
            Refresh();
            // Scrolls the inventory list back to its top on every open.
            if (leftScroll != null) leftScroll.verticalNormalizedPosition = 1f;
        }

        public void Close()
        {
            if (!open) return;
            open = false; SetVisible(false);
            // Relocks and hides the cursor only if the stall window is not also open.
            if (!StallWindowUI.IsOpen) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }

        private void SetVisible(bool visible)
        {
            if (group == null) return;
            group.alpha = visible ? 1f : 0f; group.interactable = visible; group.blocksRaycasts = visible;
        }

        private void Refresh()
        {
            if (local == null) local = Mirror.NetworkClient.localPlayer != null ? Mirror.NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            // With no local player the method returns before touching any slot, so the previous
            // contents stay on screen.
            if (local == null) return;
            int capacity = local.InvCapacity;
            // последний непустой слот инвентаря, чтобы может было ~сколько занято
            int lastFilled = -1;
            // Scans all 60 slots regardless of capacity to find the last filled index, so items
            // past capacity still get a visible slot.
            for (int i = 0; i < 60; i++)
                if (!string.IsNullOrEmpty(local.InventoryItemAt(i)) && local.InventoryCountAt(i) > 0) lastFilled = i;
            // With capacity 24 and an item at index 40, this asks for 41 slots; with nothing past
            // capacity, LayoutLeft raises 24 to its minimum of 30.
            LayoutLeft(Mathf.Max(capacity, lastFilled + 1));
            for (int i = 0; i < visibleLeft; i++)
            {
                string item = local.InventoryItemAt(i); int count = local.InventoryCountAt(i);
                ApplySlot(left[i], item, count, string.IsNullOrEmpty(item) || count <= 0);
            }
            for (int i = 0; i < right.Length; i++)
            {
                // Container entries past index 39 have no slot to show them.
                bool has = i < slots.Length && i < 40;
                string item = has ? slots[i].ItemId : string.Empty;
                int count = has ? slots[i].Count : 0;
                // The container grid shows at least 20 and at most 40 slots: an empty array shows
                // 20, 25 slots show 25, and 50 show 40.
                right[i].Background.gameObject.SetActive(i < Mathf.Max(20, Mathf.Min(40, slots.Length)));
                ApplySlot(right[i], item, count, string.IsNullOrEmpty(item) || count <= 0);
            }
            // The subtitle reports 20 slots when the message carried none, matching the minimum
            // grid.
            int cap = slots.Length > 0 ? slots.Length : 20;
            subtitle.text = $"{ItemCatalog.DisplayName(containerType)}  ·  {cap} слотов  ·  версия {version}";
        }

        private void LayoutLeft(int count)
        {
            // Row count is rounded up: 41 slots make 7 rows, so 7*70-6 = 484, raised to the 570
            // viewport height; 60 slots make 10 rows, so 694.
            visibleLeft = Mathf.Clamp(count, 30, 60);
            for (int i = 0; i < left.Length; i++)
                if (left[i] != null) left[i].Background.gameObject.SetActive(i < visibleLeft);
            if (leftContent == null) return;
            int rows = Mathf.CeilToInt(visibleLeft / (float)LeftColumns);
            float h = rows * (SlotSize + SlotGap) - SlotGap;
            leftContent.sizeDelta = new Vector2(0, Mathf.Max(570, h));
        }

        private static void ApplySlot(SlotView view, string itemId, int count, bool empty)
        {
            if (view == null) return;
            view.Name.text = empty ? string.Empty : ItemVisuals.CellLabel(itemId);
            // A count appears only for stacks larger than one.
            view.Count.text = empty ? string.Empty : (count > 1 ? count.ToString() : string.Empty);
            ItemVisuals.ApplyIcon(view.Icon, itemId, empty);
            // Empty slots get a darker background than filled ones.
            view.Background.color = empty ? new Color(.085f, .088f, .092f, .95f) : UiFactory.Surface;
        }

        private void OnLeftClicked(int index)
        {
            if (local == null) return;
            if (index < 0 || index >= left.Length) return;
            int count = local.InventoryCountAt(index);
            // Clicks on empty inventory slots send nothing.
            if (count <= 0) return;
            int take = ShiftHeld() ? count : 1;
            // Direction 0 moves from the inventory slot into the container; Shift sends the whole
            // stack, otherwise one item.
            local.SendContainerTransfer(houseId, containerId, 0, index, take, version);
        }

        private void OnRightClicked(int index)
        {
            if (local == null) return;
            // Checked against the message's slot count, so clicks on padding slots shown beyond it
            // do nothing.
            if (index < 0 || index >= slots.Length) return;
            var stack = slots[index];
            if (string.IsNullOrEmpty(stack.ItemId) || stack.Count <= 0) return;
            int take = ShiftHeld() ? stack.Count : 1;
            // Direction 1 moves from the container slot into the inventory, with the same Shift
            // rule.
            local.SendContainerTransfer(houseId, containerId, 1, index, take, version);
        }

        private static bool ShiftHeld()
        {
            // Without a keyboard device this reports false, so clicks move a single item.
            var k = Keyboard.current; return k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
        }

        private void Update()
        {
            if (!open) return;
            var k = Keyboard.current; if (k == null) return;
            // Any of the four keys closes the window, and this frame skips the periodic refresh.
            if (k.escapeKey.wasPressedThisFrame || k.tabKey.wasPressedThisFrame || k.iKey.wasPressedThisFrame || k.fKey.wasPressedThisFrame)
            { if (k.escapeKey.wasPressedThisFrame) LastEscapeFrame = Time.frameCount; Close(); return; }
            // Unscaled time keeps the refresh running even when the time scale is zero.
            refreshTimer += Time.unscaledDeltaTime;
            if (refreshTimer >= .30f) { refreshTimer = 0f; Refresh(); }
        }

        /// <summary>
        /// Holds the widgets of one slot so that ApplySlot can redraw it without searching the
        /// hierarchy.
        /// </summary>
        private sealed class SlotView
        {
            public int Index;
            public Image Background;
            public Image Icon;
            public Image Accent;
            public Text Name;
            public Text Count;
        }
    }

    public sealed class ControlPointHud : MonoBehaviour
    {
        /// <summary>
        /// Holds the latest message per control point id; each new message replaces the earlier
        /// one.
        /// </summary>
        private readonly Dictionary<byte, ControlPointMessage> states = new(6);
        private Text header;
        private Text detail;
        private Text bonus;
        /// <summary>
        /// The point layout is computed on the client from the world seed, not received from the
        /// server.
        /// </summary>
        private Zendenia.Core.Model.ControlPointRecord[] points = Array.Empty<Zendenia.Core.Model.ControlPointRecord>();
        private float refreshTimer;

        public static ControlPointHud Create(Transform parent)
        {
            // The canvas is created at sort order 52 and left without a parent.
            var c = UiFactory.CreateCanvas("ControlPointCanvas", 52); var ui = c.gameObject.AddComponent<ControlPointHud>();
            ui.Build(c.transform); return ui;
        }

        private void Build(Transform root)
        {
            header = UiFactory.CreateText(root, "CpHeader", "КПП: данные недоступны", 14, TextAnchor.UpperLeft, UiFactory.Accent);
            UiFactory.SetAnchored(header.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -88), new Vector2(680, 20));
            detail = UiFactory.CreateText(root, "CpDetail", string.Empty, 14, TextAnchor.UpperLeft, UiFactory.Ink);
            UiFactory.SetAnchored(detail.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -110), new Vector2(720, 58));
            bonus = UiFactory.CreateText(root, "CpBonus", string.Empty, 13, TextAnchor.UpperLeft, UiFactory.Dim);
            UiFactory.SetAnchored(bonus.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -174), new Vector2(720, 38));
        }

        private void Awake()
        {
            points = Zendenia.Core.Model.ControlPointRules.Roll(Zendenia.Core.World.GameWorld.Seed);
        }

        public void Apply(ControlPointMessage message)
        {
            // Stores the message, then redraws at once instead of waiting for the timer.
            states[message.CpId] = message;
            Refresh();
        }

        private void Update()
        {
            refreshTimer += Time.unscaledDeltaTime;
            if (refreshTimer < .35f) return;
            refreshTimer = 0f;
            Refresh();
        }

        private void Refresh()
        {
            if (header == null) return;
            // If the roll in Awake produced no points, each refresh tries the roll again.
            if (points.Length == 0) points = Zendenia.Core.Model.ControlPointRules.Roll(Zendenia.Core.World.GameWorld.Seed);

            // Points with no message count as Neutral through StateOf, and any owner id other than
            // Order or Bandits goes to the neutral tally.
            int order = 0, bandits = 0, neutral = 0;
            foreach (var t in points)
                switch (StateOf((byte)t.cpId).OwnerFactionId)
                {
                    case (byte)Zendenia.Core.Services.FactionId.Order: order++; break;
                    case (byte)Zendenia.Core.Services.FactionId.Bandits: bandits++; break;
                    default: neutral++; break;
                }
            header.text = $"КПП: {points.Length}  ·  Орден {order}  ·  Бандиты {bandits}  ·  Надзор {neutral}" +
                          $"  ·  вы: {MyFactionName()}";

            var player = Mirror.NetworkClient.localPlayer != null ? Mirror.NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            // Without a local player or any points, only a prompt to approach a checkpoint is
            // shown and the bonus line is cleared.
            if (player == null || points.Length == 0)
            {
                detail.text = "Подойдите к блокпосту, чтобы увидеть прогресс захвата.";
                if (bonus != null) bonus.text = string.Empty;
                return;
            }
            // ближайший КПП по клиентской копии карты
            Zendenia.Core.Model.ControlPointRecord nearest = null;
            // Nearest point is picked by horizontal distance on X and Z only, ignoring height.
            float best = float.MaxValue;
            Vector3 pos = player.transform.position;
            foreach (var t in points)
            {
                float dx = t.center.X - pos.x, dz = t.center.Z - pos.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < best) { best = d; nearest = t; }
            }
            if (nearest == null)
            {
                detail.text = string.Empty;
                if (bonus != null) bonus.text = string.Empty;
                return;
            }
            var state = StateOf((byte)nearest.cpId);
            string owner = Zendenia.Core.Model.ControlPointRules.OwnerName(state.OwnerFactionId);
            string progress = string.Empty;
            if (state.CaptureProgress > 0)
            {
                // Progress is read against 180: a value of 90 gives 50%, and the result is clamped
                // to 0..100.
                int pct = Mathf.Clamp(Mathf.RoundToInt(state.CaptureProgress * 100f / 180f), 0, 100);
                string who = Zendenia.Core.Model.ControlPointRules.OwnerName(state.CaptureFactionId);
                progress = $"  ·  захват {pct}% ({who})";
            }
            // Uses the point's name when it has one, otherwise its id, such as #3.
            string label = string.IsNullOrEmpty(nearest.name) ? $"#{nearest.cpId}" : $"«{nearest.name}»";
            detail.text = $"Ближайший КПП {label} ({best:0} м): {owner}{progress}";
            // The in-territory note also appears up to 12 m outside TerritoryRadius.
            if (best <= Zendenia.Core.Model.ControlPointRules.TerritoryRadius + 12f)
                detail.text += "  ·  вы в зоне территории";
            detail.text += "\n" + CaptureHint(state);
            // The bonus line describes what the current owner of the nearest point grants.
            if (bonus != null) bonus.text = Zendenia.Core.Model.ControlPointRules.BonusSummary(state.OwnerFactionId);
        }

        private static string MyFactionName()
        {
            // Membership is inferred from a cached reputation of 100 or more; Order is checked
            // first, so a player qualifying for both is shown as Order.
            if (FactionPanelUI.LastRepOrder >= 100) return "Орден";
            if (FactionPanelUI.LastRepBandits >= 100) return "Бандиты";
            return "вне фракций";
        }

        // Подсказка по механикам захвата для ближайшего КПП.
        private static string CaptureHint(ControlPointMessage state)
        {
            // Checks run in order: capture in progress, neutral owner, owned by the player's own
            // faction, and finally owned by another faction.
            var owner = (Zendenia.Core.Services.FactionId)state.OwnerFactionId;
            bool order = FactionPanelUI.LastRepOrder >= 100, bandits = FactionPanelUI.LastRepBandits >= 100;
            bool member = order || bandits;
            if (state.CaptureProgress > 0)
                return "Захват идёт: +1/с за каждого члена атакующей фракции, нужно 180 с. Держитесь в кольце 8 м.";
            if (owner == Zendenia.Core.Services.FactionId.Neutral)
                return member ? "Захват: стойте в кольце 8 м. Надзор не защищает КПП."
                              : "Захват недоступен: сначала вступите во фракцию для захвата точек.";
            // A player whose reputation qualifies for both factions counts as a member of either
            // here.
            if ((owner == Zendenia.Core.Services.FactionId.Order && order) ||
                (owner == Zendenia.Core.Services.FactionId.Bandits && bandits))
                return "Это КПП вашей фракции — его защищают, захват не начнётся.";
            // Names the opposing side of the owner: Bandits for an Order-owned point, and Order
            // for any other owner.
            return "Захват: нужен Standing ≥ +15 к " +
                   (owner == Zendenia.Core.Services.FactionId.Order ? "Бандитам" : "Ордену") + ".";
        }

        /// <summary>
        /// Unseen ids get a neutral, uncaptured default that is built fresh on each call and never
        /// stored.
        /// </summary>
        private ControlPointMessage StateOf(byte cpId) =>
            states.TryGetValue(cpId, out var s) ? s : new ControlPointMessage
            {
                CpId = cpId, OwnerFactionId = (byte)Zendenia.Core.Services.FactionId.Neutral,
                CaptureFactionId = 0, CaptureProgress = 0, CapturerCount = 0
            };
    }
}
