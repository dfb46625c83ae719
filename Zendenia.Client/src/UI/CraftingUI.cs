/*
 * Shows the recipe list from a server CraftStateMessage and turns clicks into craft requests. Each
 * Apply call rewrites the station label and refills a pool of row buttons. The pool grows as
 * needed, and rows past the message's length are hidden. The first Apply also opens the window and
 * frees the cursor. A row click sends that row's stored recipe id through the local player's
 * PlayerNet, and the server's next state message redraws the list. Close, called from the button
 * or from Escape in Update, hides the canvas group and locks the cursor again.
 */
using System.Collections.Generic;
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
    /// Окно крафта: рецепты, доступные у ближайшей станции, из CraftStateMessage. Клик по
    /// доступному рецепту просит сервер его изготовить; ответ сервера обновляет список.
    /// </summary>
    public sealed class CraftingUI : MonoBehaviour
    {
        /// <summary>
        /// Height of one recipe row in the scroll content; each row sits index × RowHeight below
        /// the top and is drawn 6 units shorter, which leaves a gap between rows.
        /// </summary>
        private const float RowHeight = 52f;

        public static CraftingUI Instance { get; private set; }
        /// <summary>
        /// True only while an instance exists and Apply has opened it without a later Close.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.open;

        /// <summary>
        /// Row pool kept across messages; rows are only hidden, never destroyed, so a list that
        /// shrinks and grows again reuses the same buttons.
        /// </summary>
        private readonly List<Row> rows = new List<Row>(24);
        private CanvasGroup group;
        private Text station;
        private RectTransform content;
        private ScrollRect scroll;
        /// <summary>
        /// Set by the first Apply and cleared by Close; Update ignores keys while it is false.
        /// </summary>
        private bool open;

        public static CraftingUI Create(Transform parent)
        {
            var canvas = UiFactory.CreateCanvas("CraftingCanvas", 115);
            canvas.transform.SetParent(parent, false);
            var ui = canvas.gameObject.AddComponent<CraftingUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Build(Transform root)
        {
            group = root.gameObject.AddComponent<CanvasGroup>();
            var panel = UiFactory.CreatePanel(root, "Panel", new Color(0.040f, 0.045f, 0.050f, 0.98f));
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(760, 640));
            var rule = UiFactory.CreatePanel(panel.transform, "TopRule", UiFactory.Accent);
            UiFactory.SetAnchored(rule.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0, 3));
            var title = UiFactory.CreateText(panel.transform, "Title", "КРАФТ", 28, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, -20), new Vector2(300, 40));
            station = UiFactory.CreateText(panel.transform, "Station", string.Empty, 15, TextAnchor.MiddleRight, UiFactory.Accent);
            UiFactory.SetAnchored(station.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-28, -28), new Vector2(420, 24));
            var close = UiFactory.CreateButton(panel.transform, "Close", "Закрыть", UiFactory.Surface, UiFactory.Dim);
            UiFactory.SetAnchored(close.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-28, 12), new Vector2(120, 30));
            close.onClick.AddListener(Close);
            scroll = UiFactory.CreateScrollView(panel.transform, "Recipes", new Vector2(28, -76), new Vector2(704, 500), out content);
            var footer = UiFactory.CreateText(panel.transform, "Footer", "ЛКМ — изготовить   ·   Esc — закрыть", 13, TextAnchor.MiddleCenter, UiFactory.Dim);
            UiFactory.SetAnchored(footer.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(28, 16), new Vector2(-56, 20));
            // The window starts hidden and appears only when the first Apply arrives.
            SetVisible(false);
        }

        public void Apply(CraftStateMessage message)
        {
            var context = new CraftContext
            {
                NearWorkbench = message.NearWorkbench, NearStove = message.NearStove, StoveLit = message.StoveLit
            };
            station.text = "Станция: " + context.Label;
            // A missing id array counts as an empty list, so every row is hidden and the content
            // keeps its minimum height.
            string[] ids = message.RecipeIds ?? new string[0];
            for (int i = 0; i < ids.Length; i++)
            {
                // Since i climbs from zero one step at a time, adding a single row here is enough
                // to make rows[i] exist on the next line.
                if (i >= rows.Count) rows.Add(CreateRow(i));
                // Craftable is matched to ids by index; if the array is missing or shorter, the
                // extra recipes are still listed but cannot be clicked.
                bool craftable = message.Craftable != null && i < message.Craftable.Length && message.Craftable[i];
                ApplyRow(rows[i], ids[i], craftable);
            }
            // Walks the whole pool rather than just ids, so rows left over from a longer earlier
            // list are hidden.
            for (int i = 0; i < rows.Count; i++) rows[i].Button.gameObject.SetActive(i < ids.Length);
            // Content height grows with the rows but never drops below the 500-unit viewport: 12
            // recipes give 12 × 52 = 624, while 5 recipes still give 500.
            content.sizeDelta = new Vector2(0, Mathf.Max(500f, ids.Length * RowHeight));
            // Only the message that opens the window scrolls to the top; later updates while it is
            // open keep the player's scroll position.
            if (!open)
            {
                open = true; SetVisible(true);
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                scroll.verticalNormalizedPosition = 1f;
            }
        }

        public void Close()
        {
            // Returns early when already closed, so Escape or the button cannot lock the cursor
            // when this window never unlocked it.
            if (!open) return;
            open = false; SetVisible(false);
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }

        private Row CreateRow(int index)
        {
            var row = new Row();
            row.Button = UiFactory.CreateButton(content, "Recipe_" + index, string.Empty, UiFactory.Surface, UiFactory.Ink);
            // Anchored to the top edge and stretched across the content width; the offset -index ×
            // RowHeight stacks rows downward, so index 3 sits 156 units below the top.
            UiFactory.SetAnchored(row.Button.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, -index * RowHeight), new Vector2(0, RowHeight - 6));
            row.Label = row.Button.GetComponentInChildren<Text>();
            row.Label.alignment = TextAnchor.MiddleLeft;
            row.Label.fontSize = 14;
            UiFactory.Stretch(row.Label.rectTransform, 10f);
            // The listener captures the row object, not an id, so a click sends whatever RecipeId
            // ApplyRow last stored on that row.
            row.Button.onClick.AddListener(() => Craft(row));
            return row;
        }

        private static void ApplyRow(Row row, string recipeId, bool craftable)
        {
            // Stored on the row so the click handler reads the recipe currently shown after the
            // pool is reused.
            row.RecipeId = recipeId;
            // Unknown ids still show, so a newer server's recipe is at least named.
            row.Label.text = CraftingService.TryGet(recipeId, out CraftRecipe recipe)
                ? $"{recipe.OutputName}   ·   {recipe.StationName}\n{recipe.InputsText()}"
                : recipeId;
            // Rows the message did not mark craftable are dimmed and disabled, so they send
            // nothing when clicked.
            row.Label.color = craftable ? UiFactory.Ink : UiFactory.Dim;
            row.Button.interactable = craftable;
        }

        private static void Craft(Row row)
        {
            // No request goes out when there is no local player or it has no PlayerNet.
            var local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            local?.SendCraft(row.RecipeId);
        }

        private void Update()
        {
            if (!open) return;
            var keyboard = Keyboard.current;
            // C is not a close key: the player controller would read the same press as "open".
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) Close();
        }

        private void SetVisible(bool visible)
        {
            // Hiding works through the canvas group, so the object stays active and Update keeps
            // running.
            group.alpha = visible ? 1f : 0f; group.interactable = visible; group.blocksRaycasts = visible;
        }

        private sealed class Row
        {
            public Button Button;
            public Text Label;
            public string RecipeId;
        }
    }
}
