/*
 * Runs an NPC trade window with two scrolling lists: the trader's stock to buy on the left and the
 * player's items the trader will take on the right. Each TradeStateMessage goes to Open, which
 * rebinds both lists through Fill, reusing row buttons and hiding the extra ones; the scroll
 * positions reset only when the window opens or the trader changes. A row click sends a buy or
 * sell request for the row's slot, with a quantity from Amount, and the result appears only in the
 * next message. Closing through the button or Esc also tells the server, while Close alone just
 * hides the window.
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
    /// Торговля с NPC-торговцем: слева его товар (купить), справа то, что он берёт у игрока
    /// (продать). Цены и остатки приходят с сервера в TradeStateMessage.
    /// </summary>
    public sealed class TradeWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Rows are drawn 36 px tall on a 40 px pitch, so row 2 sits at y = −80.
        /// </summary>
        private const float RowHeight = 40f;
        /// <summary>
        /// The cap that Amount applies to Shift-click deals.
        /// </summary>
        private const int MaxPerDeal = 20;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; CreateIfMissing returns it instead of building a
        /// second canvas.
        /// </summary>
        public static TradeWindowUI Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance.open;
        /// <summary>
        /// Holds the Time.frameCount of the Esc press that closed this window; it stays -1 until
        /// then.
        /// </summary>
        public static int LastEscapeFrame { get; private set; } = -1;
        /// <summary>
        /// Net id of the trader being shown; it is sent with every deal, and Open compares it to
        /// tell a refresh from a switch to another trader.
        /// </summary>
        public uint CurrentTraderId { get; private set; }

        /// <summary>
        /// Separate pools for the two lists, because each pool's click handler (Buy or Sell) is
        /// bound once when a row is created.
        /// </summary>
        private readonly List<Row> stockRows = new List<Row>(24);
        private readonly List<Row> sellRows = new List<Row>(60);
        private CanvasGroup group;
        private Text title;
        private Text wallet;
        private Text note;
        private RectTransform stockContent;
        private RectTransform sellContent;
        private ScrollRect stockScroll;
        private ScrollRect sellScroll;
        private bool open;

        public static TradeWindowUI CreateIfMissing(Transform parent)
        {
            if (Instance != null) return Instance;
            var canvas = UiFactory.CreateCanvas("TradeCanvas", 125);
            canvas.transform.SetParent(parent, false);
            var ui = canvas.gameObject.AddComponent<TradeWindowUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Build(Transform root)
        {
            group = root.gameObject.AddComponent<CanvasGroup>();
            UiFactory.Stretch(UiFactory.CreatePanel(root, "Dim", new Color(0.015f, 0.017f, 0.019f, 0.80f)).rectTransform);
            var panel = UiFactory.CreatePanel(root, "Panel", new Color(0.040f, 0.045f, 0.050f, 0.99f));
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1130, 720));
            var rule = UiFactory.CreatePanel(panel.transform, "TopRule", UiFactory.Accent);
            UiFactory.SetAnchored(rule.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0, 3));
            title = UiFactory.CreateText(panel.transform, "Title", "ТОРГОВЕЦ", 28, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(30, -20), new Vector2(-380, 40));
            wallet = UiFactory.CreateText(panel.transform, "Wallet", string.Empty, 16, TextAnchor.MiddleRight, UiFactory.Accent);
            UiFactory.SetAnchored(wallet.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-30, -28), new Vector2(420, 24));
            note = UiFactory.CreateText(panel.transform, "Note", string.Empty, 13, TextAnchor.UpperLeft, UiFactory.Dim);
            UiFactory.SetAnchored(note.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(30, -64), new Vector2(-60, 36));

            var buyLabel = UiFactory.CreateText(panel.transform, "BuyLabel", "КУПИТЬ", 12, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(buyLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -106), new Vector2(300, 18));
            var sellLabel = UiFactory.CreateText(panel.transform, "SellLabel", "ПРОДАТЬ", 12, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(sellLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(580, -106), new Vector2(300, 18));
            // Both viewports are 530 px tall, and Fill uses that as the minimum content height.
            stockScroll = UiFactory.CreateScrollView(panel.transform, "Stock", new Vector2(30, -130), new Vector2(520, 530), out stockContent);
            sellScroll = UiFactory.CreateScrollView(panel.transform, "Sell", new Vector2(580, -130), new Vector2(520, 530), out sellContent);

            var footer = UiFactory.CreateText(panel.transform, "Footer", "ЛКМ — 1 шт.   ·   Shift+ЛКМ — сколько можно (до 20)   ·   Esc — закрыть", 13, TextAnchor.MiddleCenter, UiFactory.Dim);
            UiFactory.SetAnchored(footer.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(30, 18), new Vector2(-220, 20));
            var close = UiFactory.CreateButton(panel.transform, "Close", "Закрыть", UiFactory.Surface, UiFactory.Dim);
            UiFactory.SetAnchored(close.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-30, 12), new Vector2(120, 30));
            // The close button uses CloseByPlayer so that the server hears about the close.
            close.onClick.AddListener(CloseByPlayer);
            SetVisible(false);
        }

        /// <summary>
        /// wasOpen is computed before CurrentTraderId is overwritten, so it is true only for a
        /// refresh of the same trader that is already showing.
        /// </summary>
        public void Open(TradeStateMessage message)
        {
            bool wasOpen = open && CurrentTraderId == message.TraderNetId;
            CurrentTraderId = message.TraderNetId;
            title.text = string.IsNullOrEmpty(message.Title) ? "ТОРГОВЕЦ" : message.Title.ToUpperInvariant();
            wallet.text = $"Талоны: {message.Wallet}   ·   домов: {message.HousesOwned}";
            note.text = message.EconomyNote ?? string.Empty;

            var stock = message.Stock ?? new NetTradeStock[0];
            // Stock rows store the trader's stock Slot as Index, and sell rows store an
            // InventorySlot; a row whose count is 0 stays listed but cannot be clicked.
            Fill(stockRows, stockContent, stock.Length, i => BuyLabel(stock[i]), i => stock[i].Count > 0,
                (row, i) => { row.Index = stock[i].Slot; row.Count = stock[i].Count; }, Buy);
            var sell = message.Sell ?? new NetTradeSell[0];
            Fill(sellRows, sellContent, sell.Length, i => $"{ItemCatalog.DisplayName(sell[i].ItemId)} ×{sell[i].Count}   ·   {sell[i].UnitPrice} т./шт.",
                i => sell[i].Count > 0, (row, i) => { row.Index = sell[i].InventorySlot; row.Count = sell[i].Count; }, Sell);

            // A refresh of the same trader keeps the scroll positions and the cursor state as they
            // are.
            if (wasOpen) return;
            // A fresh window, or another trader: lists start at the top.
            open = true; SetVisible(true);
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            stockScroll.verticalNormalizedPosition = 1f;
            sellScroll.verticalNormalizedPosition = 1f;
        }

        public void Close()
        {
            if (!open) return;
            open = false; SetVisible(false);
            // The cursor locks again only when neither a container window nor the stall window is
            // still showing.
            if (!ContainerWindowUI.IsOpen && !StallWindowUI.IsOpen) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }

        /// <summary>
        /// Sends the close before hiding; the open check stops a repeated Esc or click from sending
        /// a second close.
        /// </summary>
        private void CloseByPlayer()
        {
            if (!open) return;
            Local()?.SendTradeClose();
            Close();
        }

        /// <summary>
        /// If both flags are set, the shortage mark wins over the surplus mark.
        /// </summary>
        private static string BuyLabel(NetTradeStock item)
        {
            string mark = item.Shortage ? "   ·   дефицит" : item.Surplus ? "   ·   избыток" : string.Empty;
            return $"{ItemCatalog.DisplayName(item.ItemId)}   ·   {item.Count}/{item.MaxCount}   ·   {item.UnitPrice} т.   ·   {item.CategoryName}{mark}";
        }

        /// <summary>
        /// Reuses rows by position. With 5 entries and 8 pooled rows, rows 0–4 are rebound, rows
        /// 5–7 are hidden, and the height becomes max(530, 200) = 530. Each row's click handler is
        /// the onClick given when that row was first created.
        /// </summary>
        private void Fill(List<Row> rows, RectTransform content, int count, System.Func<int, string> label, System.Func<int, bool> enabled,
            System.Action<Row, int> bind, System.Action<Row> onClick)
        {
            for (int i = 0; i < count; i++)
            {
                if (i >= rows.Count) rows.Add(CreateRow(content, i, onClick));
                // Binding runs before the label is drawn, so the row's Index and Count match the
                // text that is shown.
                bind(rows[i], i);
                rows[i].Label.text = label(i);
                rows[i].Button.interactable = enabled(i);
            }
            for (int i = 0; i < rows.Count; i++) rows[i].Button.gameObject.SetActive(i < count);
            // The content grows past the viewport only when there are more than 13 rows (13 × 40 =
            // 520).
            content.sizeDelta = new Vector2(0, Mathf.Max(530f, count * RowHeight));
        }

        private static Row CreateRow(RectTransform content, int index, System.Action<Row> onClick)
        {
            var row = new Row();
            row.Button = UiFactory.CreateButton(content, "Row_" + index, string.Empty, UiFactory.Surface, UiFactory.Ink);
            UiFactory.SetAnchored(row.Button.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, -index * RowHeight), new Vector2(0, RowHeight - 4));
            row.Label = row.Button.GetComponentInChildren<Text>();
            row.Label.alignment = TextAnchor.MiddleLeft;
            row.Label.fontSize = 13;
            UiFactory.Stretch(row.Label.rectTransform, 10f);
            // Captures the Row object itself, so a click reads the Index and Count from the latest
            // bind rather than from when the row was created.
            row.Button.onClick.AddListener(() => onClick(row));
            return row;
        }

        private void Buy(Row row)
        {
            Local()?.SendTradeBuy(CurrentTraderId, row.Index, Amount(row.Count));
        }

        private void Sell(Row row)
        {
            Local()?.SendTradeSell(CurrentTraderId, row.Index, Amount(row.Count));
        }

        /// <summary>
        /// Gives 1 without Shift. With Shift it gives the available count limited to 1..20, so 35
        /// gives 20 and 7 gives 7.
        /// </summary>
        private static int Amount(int available)
        {
            // The server takes 1 to 20 per deal.
            var k = Keyboard.current;
            bool shift = k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
            return shift ? Mathf.Clamp(available, 1, MaxPerDeal) : 1;
        }

        private static PlayerNet Local()
        {
            return NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
        }

        private void Update()
        {
            if (!open) return;
            // Without a keyboard device, Esc cannot close the window, but the close button still
            // works.
            var k = Keyboard.current; if (k == null) return;
            // F does not close: the world interactions would read the same press as "open".
            if (k.escapeKey.wasPressedThisFrame) { LastEscapeFrame = Time.frameCount; CloseByPlayer(); }
        }

        private void SetVisible(bool visible)
        {
            group.alpha = visible ? 1f : 0f; group.interactable = visible; group.blocksRaycasts = visible;
        }

        /// <summary>
        /// A pooled list row. Index is a trader stock slot in the buy list and an inventory slot in
        /// the sell list; Count is the available amount, which caps Shift-click deals.
        /// </summary>
        private sealed class Row
        {
            public Button Button;
            public Text Label;
            public int Index;
            public int Count;
        }
    }
}
