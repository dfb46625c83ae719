/*
 * Runs a player stall window with eight showcase rows for every visitor, plus an owner-only panel
 * that lists the local inventory and picks a price and currency. The server pushes state into
 * Open, which stores the house, structure, version and listings and then redraws. Refresh paints
 * the showcase, and for the owner RefreshStock rebuilds the inventory list from the local player's
 * slots. Clicks go out through the local PlayerNet as buy, unlist, list or collect requests; the
 * window never edits listings itself and waits for the next state message. Inventory updates for
 * the local player also redraw it while the owner has it open.
 */
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Inventory;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Уличная лавка игрока: восемь мест витрины. Покупатель покупает с витрины; владелец
    /// выставляет предметы из инвентаря (цена и валюта — здесь же), снимает их и забирает выручку.
    /// </summary>
    public sealed class StallWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Showcase places are indexed 0 to 7, and that index is what buy, unlist and list requests
        /// send as the stall slot.
        /// </summary>
        private const int ShowcaseSlots = 8;
        /// <summary>
        /// RefreshStock reads only inventory slots 0 to 59 when it builds the owner's list.
        /// </summary>
        private const int InventorySlots = 60;
        /// <summary>
        /// Rows are drawn RowHeight − 4 = 40 px tall, so consecutive rows leave a 4 px gap; stock
        /// row 3 sits at y = −132.
        /// </summary>
        private const float RowHeight = 44f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; CreateIfMissing returns it instead of building a
        /// second canvas.
        /// </summary>
        public static StallWindowUI Instance { get; private set; }
        /// <summary>
        /// TradeWindowUI.Close reads this so that it keeps the cursor free while the stall is
        /// showing.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.open;
        /// <summary>
        /// Holds the Time.frameCount of the Esc press that closed this window, so other code can
        /// compare it with the current frame; it stays -1 until then.
        /// </summary>
        public static int LastEscapeFrame { get; private set; } = -1;

        private readonly Button[] showcase = new Button[ShowcaseSlots];
        /// <summary>
        /// A pool of stock buttons that only grows; RefreshStock hides the rows beyond the current
        /// item count instead of destroying them.
        /// </summary>
        private readonly List<Button> stock = new List<Button>(InventorySlots);
        /// <summary>
        /// Maps a stock row index to the inventory slot it shows, and is rebuilt on each
        /// RefreshStock.
        /// </summary>
        private readonly List<int> stockSlots = new List<int>(InventorySlots);
        /// <summary>
        /// Currency item ids from the catalog, in the catalog's order; the currency field indexes
        /// into this list.
        /// </summary>
        private readonly List<string> currencies = new List<string>(4);
        /// <summary>
        /// Listings from the latest state message; it may hold fewer than eight entries, and the
        /// missing places read as empty.
        /// </summary>
        private NetStallListing[] listings = new NetStallListing[0];
        private CanvasGroup group;
        private GameObject ownerSide;
        private Text title;
        private Text subtitle;
        private Text priceText;
        private Text currencyText;
        private Button collect;
        private RectTransform stockContent;
        private bool open;
        private bool isOwner;
        private int houseId;
        private int structureId;
        /// <summary>
        /// Echoed back in buy requests so the server can compare it against the current showcase.
        /// </summary>
        private uint version;
        /// <summary>
        /// An inventory slot number, not a stock row index; -1 means nothing is selected.
        /// </summary>
        private int selectedSlot = -1;
        /// <summary>
        /// Kept in 1..9999 by SetPrice; the starting value of 10 is already inside that range.
        /// </summary>
        private int price = 10;
        private int currency;

        /// <summary>
        /// AddComponent on the new active canvas runs Awake, which sets Instance and subscribes to
        /// inventory updates, before Build creates the widgets that Refresh relies on.
        /// </summary>
        public static StallWindowUI CreateIfMissing(Transform parent)
        {
            if (Instance != null) return Instance;
            var canvas = UiFactory.CreateCanvas("StallCanvas", 125);
            canvas.transform.SetParent(parent, false);
            var ui = canvas.gameObject.AddComponent<StallWindowUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Awake()
        {
            Instance = this;
            // Paired with the unsubscribe in OnDestroy; the handler fires while the window is
            // hidden too, but returns early then.
            PlayerNet.InventoryUpdated += OnInventoryUpdated;
        }

        private void OnDestroy()
        {
            PlayerNet.InventoryUpdated -= OnInventoryUpdated;
            // Clears Instance only when it still points at this object, so a newer window is left
            // in place.
            if (Instance == this) Instance = null;
        }

        private void Build(Transform root)
        {
            // The currency list is filled once; index 0 is the first currency item that
            // ItemCatalog.All yields.
            foreach (ItemDef def in ItemCatalog.All)
                if (def.IsCurrency) currencies.Add(def.Id);
            // SetVisible hides the window through this group rather than by deactivating the
            // object, so the component stays active and Update keeps running.
            group = root.gameObject.AddComponent<CanvasGroup>();
            UiFactory.Stretch(UiFactory.CreatePanel(root, "Dim", new Color(0.015f, 0.017f, 0.019f, 0.80f)).rectTransform);
            var panel = UiFactory.CreatePanel(root, "Panel", new Color(0.040f, 0.045f, 0.050f, 0.99f));
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1030, 640));
            var rule = UiFactory.CreatePanel(panel.transform, "TopRule", UiFactory.Accent);
            UiFactory.SetAnchored(rule.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0, 3));
            title = UiFactory.CreateText(panel.transform, "Title", "УЛИЧНАЯ ЛАВКА", 28, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -20), new Vector2(520, 40));
            subtitle = UiFactory.CreateText(panel.transform, "Subtitle", string.Empty, 14, TextAnchor.MiddleRight, UiFactory.Accent);
            UiFactory.SetAnchored(subtitle.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-30, -28), new Vector2(440, 22));

            var showLabel = UiFactory.CreateText(panel.transform, "ShowcaseLabel", "ВИТРИНА", 12, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(showLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -74), new Vector2(300, 18));
            for (int i = 0; i < ShowcaseSlots; i++)
            {
                // Copies the loop variable so that each listener captures its own place; a
                // for-loop variable is shared across iterations.
                int slot = i;
                // Place i sits at y = −98 − 44·i, so place 7 lands at −406, above the collect
                // button at −466.
                showcase[i] = Row(panel.transform, "Showcase_" + i, new Vector2(30, -98 - i * RowHeight), 480f);
                showcase[i].onClick.AddListener(() => OnShowcaseClicked(slot));
            }
            collect = UiFactory.CreateButton(panel.transform, "Collect", "ЗАБРАТЬ ВЫРУЧКУ", new Color(0.24f, 0.19f, 0.1f), UiFactory.Ink);
            UiFactory.SetAnchored(collect.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -466), new Vector2(480, 40));
            // Collecting names only the house, not the stall structure.
            collect.onClick.AddListener(() => Local()?.SendStallCollect(houseId));

            // Built after the showcase; Open switches it on only for the owner.
            BuildOwnerSide(panel.transform);
            var footer = UiFactory.CreateText(panel.transform, "Footer",
                "Покупка — клик по товару   ·   владелец: выберите предмет справа, затем пустое место (Shift — весь стак)   ·   Esc — закрыть",
                13, TextAnchor.MiddleCenter, UiFactory.Dim);
            UiFactory.SetAnchored(footer.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(30, 52), new Vector2(-60, 20));
            var close = UiFactory.CreateButton(panel.transform, "Close", "Закрыть", UiFactory.Surface, UiFactory.Dim);
            UiFactory.SetAnchored(close.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-30, 12), new Vector2(120, 30));
            close.onClick.AddListener(Close);
            // Starts hidden; the first Open call shows it.
            SetVisible(false);
        }

        private void BuildOwnerSide(Transform panel)
        {
            // The owner side is stretched over the whole panel, and its widgets are placed by
            // top-left offsets from x = 550 onward, beside the showcase.
            var side = UiFactory.CreateRect(panel, "OwnerSide");
            UiFactory.Stretch(side);
            ownerSide = side.gameObject;
            var label = UiFactory.CreateText(side, "StockLabel", "ВАШ ИНВЕНТАРЬ", 12, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(label.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(550, -74), new Vector2(300, 18));
            UiFactory.CreateScrollView(side, "Stock", new Vector2(550, -98), new Vector2(450, 350), out stockContent);

            priceText = UiFactory.CreateText(side, "Price", string.Empty, 16, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(priceText.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(550, -466), new Vector2(150, 40));
            // Step adds 10 with Shift held and 1 without, and SetPrice clamps the result, so
            // Shift+− at a price of 5 gives 1.
            SmallButton(side, "PriceDown", "−", 700, () => SetPrice(price - Step()));
            SmallButton(side, "PriceUp", "+", 748, () => SetPrice(price + Step()));
            var money = UiFactory.CreateButton(side, "Currency", string.Empty, UiFactory.Surface, UiFactory.Ink);
            UiFactory.SetAnchored(money.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(806, -466), new Vector2(194, 40));
            currencyText = money.GetComponentInChildren<Text>();
            // Cycles through the currencies: with three, the index goes 0→1→2→0; with none, it
            // stays 0 and RefreshPrice shows the tickets label.
            money.onClick.AddListener(() => { currency = currencies.Count > 0 ? (currency + 1) % currencies.Count : 0; RefreshPrice(); });
            // Fills the price and currency labels before the first Open.
            RefreshPrice();
        }

        private static void SmallButton(Transform parent, string name, string label, float x, UnityEngine.Events.UnityAction action)
        {
            var button = UiFactory.CreateButton(parent, name, label, UiFactory.Surface, UiFactory.Ink);
            UiFactory.SetAnchored(button.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, -466), new Vector2(40, 40));
            button.onClick.AddListener(action);
        }

        /// <summary>
        /// Every showcase and stock row is built here as a button whose label is left-aligned at 13
        /// pt, so long listing lines show their start.
        /// </summary>
        private static Button Row(Transform parent, string name, Vector2 position, float width)
        {
            var button = UiFactory.CreateButton(parent, name, string.Empty, UiFactory.Surface, UiFactory.Ink);
            // Width 0 stretches the row across its parent.
            UiFactory.SetAnchored(button.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(width > 0 ? 0 : 1, 1), new Vector2(0, 1), position, new Vector2(width, RowHeight - 4));
            var text = button.GetComponentInChildren<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.fontSize = 13;
            UiFactory.Stretch(text.rectTransform, 10f);
            return button;
        }

        /// <summary>
        /// sameStall is computed before the ids are overwritten, so it compares against the stall
        /// shown before. The selection survives only while the same stall refreshes. The cursor
        /// release and the inventory request happen only on the first opening, while Refresh runs
        /// for every message.
        /// </summary>
        public void Open(StallStateMessage message)
        {
            if (message.Close) { Close(); return; }
            bool sameStall = open && houseId == message.HouseId && structureId == message.StructureId;
            houseId = message.HouseId; structureId = message.StructureId; version = message.Version;
            isOwner = message.IsOwner;
            listings = message.Listings ?? new NetStallListing[0];
            if (!sameStall) selectedSlot = -1;
            title.text = $"УЛИЧНАЯ ЛАВКА · ДОМ #{houseId}";
            subtitle.text = isOwner
                ? $"налог {message.TaxPercent}%  ·  выручка: {message.PayoutCount} {ItemCatalog.DisplayName(message.PayoutCurrencyId)}"
                : $"налог {message.TaxPercent}% платит продавец";
            collect.gameObject.SetActive(isOwner);
            // Stays greyed while the payout count is zero.
            collect.interactable = message.PayoutCount > 0;
            ownerSide.SetActive(isOwner);
            if (!open)
            {
                open = true; SetVisible(true);
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                // Requests the owner's inventory once, on opening; the stock list is redrawn when
                // InventoryUpdated fires for the local player.
                if (isOwner) Local()?.SendInventoryRequest();
            }
            Refresh();
        }

        /// <summary>
        /// Only hides the window locally and sends nothing to the server; with no open check first,
        /// a repeated Esc does nothing.
        /// </summary>
        public void Close()
        {
            if (!open) return;
            open = false; SetVisible(false);
            // The cursor stays free under a container window that is still open.
            if (!ContainerWindowUI.IsOpen) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }

        private void OnInventoryUpdated(PlayerNet net)
        {
            // Ignores updates for remote players and does nothing while a buyer has the window
            // open.
            if (net != null && net.isLocalPlayer && open && isOwner) Refresh();
        }

        /// <summary>
        /// Redraws the showcase from listings and, for the owner, also the inventory list.
        /// </summary>
        private void Refresh()
        {
            for (int i = 0; i < ShowcaseSlots; i++)
            {
                // A place counts as filled only when it has an item id and a positive count.
                bool has = i < listings.Length && !string.IsNullOrEmpty(listings[i].ItemId) && listings[i].Count > 0;
                var text = showcase[i].GetComponentInChildren<Text>();
                text.text = has
                    ? $"{ItemCatalog.DisplayName(listings[i].ItemId)} ×{listings[i].Count}   ·   {listings[i].Price} {ItemCatalog.DisplayName(listings[i].CurrencyId)}" + (isOwner ? "   ·   снять" : "   ·   купить")
                    : isOwner ? "пусто — выставить выбранный предмет" : "пусто";
                text.color = has ? UiFactory.Ink : UiFactory.Dim;
                // A filled place is clickable for anyone. An empty place is clickable only for the
                // owner who has an item selected, so a buyer's empty rows stay grey.
                showcase[i].interactable = has || (isOwner && selectedSlot >= 0);
            }
            // Buyers never touch the stock rows, which stay hidden under the inactive owner side.
            if (isOwner) RefreshStock();
        }

        /// <summary>
        /// Rebuilds stockSlots from the non-empty inventory slots, drops a selection whose slot has
        /// emptied, creates rows lazily, hides the spares and sizes the content. With 12 items the
        /// height is 12 × 44 = 528; with 5 it stays at the 350 px viewport height.
        /// </summary>
        private void RefreshStock()
        {
            var local = Local();
            stockSlots.Clear();
            // With no local player the list ends up empty, and every row is hidden below.
            for (int slot = 0; local != null && slot < InventorySlots; slot++)
                if (local.InventoryCountAt(slot) > 0 && !string.IsNullOrEmpty(local.InventoryItemAt(slot))) stockSlots.Add(slot);
            // Clears the selection when that slot is now empty, for example after its whole stack
            // was listed.
            if (selectedSlot >= 0 && !stockSlots.Contains(selectedSlot)) selectedSlot = -1;
            for (int i = 0; i < stockSlots.Count; i++)
            {
                if (i >= stock.Count)
                {
                    // The listener captures the row index, not the slot; SelectStock maps it
                    // through stockSlots at click time, so a reused button follows whichever slot
                    // its row shows now.
                    int row = i;
                    stock.Add(Row(stockContent, "Item_" + i, new Vector2(0, -i * RowHeight), 0f));
                    stock[i].onClick.AddListener(() => SelectStock(row));
                }
                int slot = stockSlots[i];
                stock[i].GetComponentInChildren<Text>().text = $"{ItemCatalog.DisplayName(local.InventoryItemAt(slot))} ×{local.InventoryCountAt(slot)}";
                // Highlights the selected slot's row with a brown tint.
                stock[i].GetComponent<Image>().color = slot == selectedSlot ? new Color(0.30f, 0.24f, 0.12f, 0.98f) : UiFactory.Surface;
            }
            for (int i = 0; i < stock.Count; i++) stock[i].gameObject.SetActive(i < stockSlots.Count);
            stockContent.sizeDelta = new Vector2(0, Mathf.Max(350f, stockSlots.Count * RowHeight));
        }

        private void SelectStock(int row)
        {
            // Guards against a click on a row index that is beyond the current stock list.
            if (row >= stockSlots.Count) return;
            // Clicking the selected row again deselects it.
            selectedSlot = stockSlots[row] == selectedSlot ? -1 : stockSlots[row];
            Refresh();
        }

        /// <summary>
        /// A buyer can only buy from a filled place. The owner unlists a filled place, or lists
        /// into an empty one when an item is selected, and otherwise nothing happens.
        /// </summary>
        private void OnShowcaseClicked(int slot)
        {
            var local = Local();
            if (local == null) return;
            bool has = slot < listings.Length && !string.IsNullOrEmpty(listings[slot].ItemId) && listings[slot].Count > 0;
            if (!isOwner)
            {
                // The version makes the server refuse a purchase made on a stale showcase.
                if (has) local.SendStallBuy(houseId, structureId, slot, version);
                return;
            }
            // An owner clicking a filled place takes the listing down.
            if (has) { local.SendStallUnlist(houseId, structureId, slot); return; }
            if (selectedSlot < 0) return;
            var k = Keyboard.current;
            bool shift = k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
            // With Shift held, the whole stack in the selected slot is listed; otherwise a single
            // item.
            int count = shift ? local.InventoryCountAt(selectedSlot) : 1;
            // With no currencies known, an empty id is sent.
            local.SendStallList(houseId, structureId, slot, selectedSlot, count, price, currencies.Count > 0 ? currencies[currency] : string.Empty);
            // The selection is cleared right after sending, and the rows redraw on the next state
            // message or inventory update.
            selectedSlot = -1;
        }

        /// <summary>
        /// Shared by the price buttons: it gives 10 while either Shift key is held and 1 otherwise.
        /// </summary>
        private static int Step()
        {
            var k = Keyboard.current;
            return k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed) ? 10 : 1;
        }

        private void SetPrice(int value)
        {
            // Keeps the price between 1 and 9999; for example, 9995 + 10 gives 9999.
            price = Mathf.Clamp(value, 1, 9999);
            RefreshPrice();
        }

        private void RefreshPrice()
        {
            priceText.text = $"Цена: {price}";
            // An empty currency id is read by the server as tickets.
            currencyText.text = currencies.Count > 0 ? ItemCatalog.DisplayName(currencies[currency]) : "талоны";
        }

        /// <summary>
        /// Returns null until the local player object exists, which is why every send path uses ?.
        /// or returns early.
        /// </summary>
        private static PlayerNet Local()
        {
            return NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
        }

        /// <summary>
        /// Runs only while the window is open, so Esc is handled here just for this window.
        /// </summary>
        private void Update()
        {
            if (!open) return;
            var k = Keyboard.current;
            // F does not close: the stall prompt would read the same press as "open".
            if (k != null && k.escapeKey.wasPressedThisFrame) { LastEscapeFrame = Time.frameCount; Close(); }
        }

        /// <summary>
        /// The object stays active; blocksRaycasts off also lets clicks pass through to whatever is
        /// underneath.
        /// </summary>
        private void SetVisible(bool visible)
        {
            group.alpha = visible ? 1f : 0f; group.interactable = visible; group.blocksRaycasts = visible;
        }
    }
}
