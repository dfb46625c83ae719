/*
 * A single-line text input built from a Unity UI panel with a child label, driven by explicit
 * calls rather than by an input component: callers set focus, pass in typed characters and
 * backspaces, and each change ends in Refresh, which rebuilds the label's text and colour from
 * Value, focus and selection. Selection here only means the whole value will be replaced by the
 * next edit.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    public sealed class SimpleTextField
    {
        public readonly RectTransform Rect;
        public readonly Image Background;
        public readonly Text Label;
        public string Value;
        public string Placeholder = string.Empty;
        public bool Focused;
        public bool Masked;
        public bool SelectAllOnFocus;
        public int MaxLength = 24;
        /// <summary>
        /// Set only when focus is gained while SelectAllOnFocus is on; the next Insert or Backspace
        /// empties Value first, and Clear or losing focus resets it.
        /// </summary>
        private bool selected;

        public SimpleTextField(Transform parent, string name, string placeholder, Vector2 anchoredPosition, Vector2 size, string initial = "")
        {
            Placeholder = placeholder;
            Value = initial ?? string.Empty;
            Background = UiFactory.CreatePanel(parent, name, new Color(0.10f, 0.11f, 0.12f, 0.95f));
            Rect = Background.rectTransform;
            UiFactory.SetAnchored(Rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), anchoredPosition, size);
            Label = UiFactory.CreateText(Rect, "Value", string.Empty, 20, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetRect(Label.rectTransform, Vector2.zero, Vector2.one, new Vector2(12, 4), new Vector2(-12, -4));
            Refresh();
        }

        public void SetFocus(bool value)
        {
            Focused = value;
            selected = value && SelectAllOnFocus;
            Background.color = value ? new Color(0.16f, 0.18f, 0.20f, 0.98f) : new Color(0.10f, 0.11f, 0.12f, 0.95f);
            Refresh();
        }

        public void Insert(char character)
        {
            if (!Focused)
                return;
            if (char.IsControl(character))
                return;
            // The selection is replaced before the length check, so a full field with everything
            // selected still takes the typed character.
            if (selected)
            {
                Value = string.Empty;
                selected = false;
            }
            // With the default MaxLength of 24, a 25th character is ignored.
            if (Value.Length >= MaxLength)
                return;
            Value += character.ToString();
            Refresh();
        }

        public void Backspace()
        {
            if (!Focused)
                return;
            // With the whole value selected, one backspace empties it instead of removing a single
            // character.
            if (selected)
            {
                Value = string.Empty;
                selected = false;
                Refresh();
                return;
            }
            if (Value.Length == 0)
                return;
            Value = Value.Substring(0, Value.Length - 1);
            Refresh();
        }

        public void Clear()
        {
            Value = string.Empty;
            selected = false;
            Refresh();
        }

        public void Refresh()
        {
            bool empty = string.IsNullOrEmpty(Value);
            // Selection colour takes priority over the dim placeholder colour, which takes
            // priority over normal ink.
            Label.color = selected ? UiFactory.Accent : empty ? UiFactory.Dim : UiFactory.Ink;
            string suffix = selected ? "▌" : Focused ? "|" : string.Empty;
            // Masking caps the bullets at 18, so a 24-character value still shows 18; an empty
            // value shows the placeholder even when masked.
            string display = empty ? Placeholder : Masked ? new string('•', Mathf.Min(Value.Length, 18)) : Value;
            Label.text = display + suffix;
        }

        /// <summary>
        /// No camera is passed, which suits a screen-space overlay canvas.
        /// </summary>
        public bool ContainsScreenPoint(Vector2 screenPoint) =>
            RectTransformUtility.RectangleContainsScreenPoint(Rect, screenPoint, null);
    }
}
