/*
 * Builds a modal settings screen on its own canvas, with three step sliders for mouse sensitivity,
 * master volume and camera shake that write each change through to GameSettings. Create makes the
 * canvas, attaches the panel, builds the layout and leaves it inactive. Open shows it and moves
 * the sliders to the stored values. Close hides it and then runs the optional onClose callback.
 * UiSlider draws a bar and a value label, and its value changes only through its minus and plus
 * buttons or through SetValue.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>Клиентские настройки: чувствительность мыши, громкость и интенсивность тряски. Сохраняются локально.</summary>
    public sealed class SettingsPanel : MonoBehaviour
    {
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Static, so it is shared by every instance and set or cleared by whichever panel last
        /// opened or closed; RadioPanelUI reads it so its hotkey does not open over this screen.
        /// </summary>
        public static bool AnyOpen { get; private set; }

        private Action onClose;
        private Action<float> onSensitivity;
        private Action<float> onVolume;
        private UiSlider sensitivitySlider;
        private UiSlider volumeSlider;
        private UiSlider cameraShakeSlider;
        private CanvasGroup group;

        public static SettingsPanel Create(Transform parent, Action onClose = null, Action<float> onSensitivity = null, Action<float> onVolume = null)
        {
            Canvas canvas = UiFactory.CreateCanvas("SettingsCanvas", 300);
            // The canvas goes under the root of the given parent; with a null parent it stays at
            // the scene's top level.
            Transform persistentParent = parent != null ? parent.root : null;
            canvas.transform.SetParent(persistentParent, false);
            SettingsPanel panel = canvas.gameObject.AddComponent<SettingsPanel>();
            panel.onClose = onClose;
            panel.onSensitivity = onSensitivity;
            panel.onVolume = onVolume;
            panel.Build(canvas.transform);
            // The panel starts hidden and only Open makes it visible.
            panel.gameObject.SetActive(false);
            return panel;
        }

        private void Build(Transform root)
        {
            // The blocker is created before the panel, so it draws behind it and dims the whole
            // screen at 0.78 alpha.
            RectTransform backRoot = UiFactory.CreatePanel(root, "Blocker", new Color(0f, 0f, 0f, 0.78f)).rectTransform; UiFactory.Stretch(backRoot);

            const float width = 560f;
            const float height = 560f;
            Image panel = UiFactory.CreatePanel(root, "SettingsPanel", UiFactory.Background);
            // The panel is 80 px wider than the sliders, which leaves the 40 px side margins that
            // the title, note and button offsets also use.
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width + 80f, height));

            Text title = UiFactory.CreateText(panel.transform, "Title", "НАСТРОЙКИ", 26, TextAnchor.MiddleLeft, UiFactory.Ink);
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(40f, -52f), new Vector2(-80f, 40f));
            UiFactory.SetAnchored(UiFactory.CreateRule(panel.transform).rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -84f), new Vector2(-80f, 1f));

            // Each callback saves through GameSettings first and then forwards the value to the
            // optional hook; camera shake has no hook.
            sensitivitySlider = new UiSlider(panel.transform, "ЧУВСТВИТЕЛЬНОСТЬ МЫШИ", 0.2f, 2f, GameSettings.MouseSensitivity, new Vector2(0f, -140f), width, v => { GameSettings.SetSensitivity(v); onSensitivity?.Invoke(v); });
            volumeSlider = new UiSlider(panel.transform, "ГРОМКОСТЬ ЗВУКА", 0f, 1f, GameSettings.MasterVolume, new Vector2(0f, -250f), width, v => { GameSettings.SetVolume(v); onVolume?.Invoke(v); });
            cameraShakeSlider = new UiSlider(panel.transform, "ТРЯСКА КАМЕРЫ (0 — ВЫКЛ.)", 0f, 1f, GameSettings.CameraShake, new Vector2(0f, -360f), width, v => { GameSettings.SetCameraShake(v); });

            UiFactory.SetAnchored(UiFactory.CreateText(panel.transform, "Note", "Настройки сохраняются сразу и действуют на этом компьютере.", 14, TextAnchor.MiddleLeft, UiFactory.Dim).rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(40f, 80f), new Vector2(-80f, 24f));

            Button back = UiFactory.CreateMenuButton(panel.transform, "НАЗАД", new Vector2(200f, 46f), true, 19);
            UiFactory.SetAnchored(back.GetComponent<RectTransform>(), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(40f, 24f), new Vector2(200f, 46f));
            back.onClick.AddListener(Close);
        }

        public void Open()
        {
            Debug.Log("[Settings] Open");
            gameObject.SetActive(true);
            IsOpen = true; AnyOpen = true;
            // SetValue notifies by default, so each opening writes the stored values back to
            // GameSettings and invokes onSensitivity and onVolume again.
            sensitivitySlider.SetValue(GameSettings.MouseSensitivity);
            volumeSlider.SetValue(GameSettings.MasterVolume);
            cameraShakeSlider.SetValue(GameSettings.CameraShake);
            // The CanvasGroup is added on the first Open only, and later opens reuse it.
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
            group.alpha = 1f;
        }

        public void Close()
        {
            Debug.Log("[Settings] Close");
            // The flags are cleared before the object is deactivated, and onClose runs last, so
            // the callback already sees the panel closed.
            IsOpen = false; AnyOpen = false;
            gameObject.SetActive(false);
            onClose?.Invoke();
        }
    }

    /// <summary>
    /// A plain class rather than a component; it keeps references to the Unity objects it created
    /// and updates them directly.
    /// </summary>
    internal sealed class UiSlider
    {
        public float Value { get; private set; }

        private readonly float min, max, step;
        private readonly Text valueLabel;
        private readonly RectTransform fill;
        private readonly Action<float> onChanged;

        public UiSlider(Transform parent, string title, float min, float max, float value, Vector2 anchoredPosition, float width, Action<float> onChanged)
        {
            this.min = min;
            this.max = max;
            // Each click moves a twentieth of the range: 0.09 for sensitivity (0.2 to 2) and 0.05
            // for volume and shake (0 to 1).
            step = (max - min) / 20f;
            this.onChanged = onChanged;
            Value = value;

            RectTransform row = UiFactory.CreateRect(parent, "Slider_" + title);
            UiFactory.SetAnchored(row, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), anchoredPosition, new Vector2(width, 74f));

            UiFactory.SetAnchored(UiFactory.CreateText(row, "Title", title, 15, TextAnchor.UpperLeft, UiFactory.Dim).rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(-70f, 22f));
            valueLabel = UiFactory.CreateText(row, "Value", string.Empty, 16, TextAnchor.UpperRight, UiFactory.Accent);
            UiFactory.SetAnchored(valueLabel.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(70f, 22f));

            Image track = UiFactory.CreatePanel(row, "Track", new Color(0.16f, 0.15f, 0.14f));
            // With the pivot at the left, the track starts 42 px in and is 126 px narrower than
            // the row, so for a 560 px row it spans x 42 to 476.
            UiFactory.SetAnchored(track.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(42f, 26f), new Vector2(-42f - 42f - 42, 8f));

            Image fillImage = UiFactory.CreatePanel(track.transform, "Fill", UiFactory.Accent);
            fillImage.raycastTarget = false;
            fill = fillImage.rectTransform;
            fill.anchorMin = new Vector2(0f, 0f);
            // The fill width is set only by anchorMax.x with zero offsets; this 0.5 is replaced by
            // the SetValue call at the end of the constructor.
            fill.anchorMax = new Vector2(0.5f, 1f);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;

            // The lambdas read Value when clicked, so steps add up from the current value and stop
            // at the clamped ends.
            SmallButton(row, "-", false, () => SetValue(Value - step));
            SmallButton(row, "+", true, () => SetValue(Value + step));

            // Passing notify as false means building a slider clamps and displays the starting
            // value without saving it or calling onChanged.
            SetValue(value, false);
        }

        private static Button SmallButton(Transform parent, string label, bool rightSide, Action onClick)
        {
            Image image = UiFactory.CreatePanel(parent, "Btn" + label, new Color(0.13f, 0.12f, 0.11f));
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Vector2 anchor = rightSide ? new Vector2(1f, 0f) : new Vector2(0f, 0f);
            UiFactory.SetAnchored(image.rectTransform, anchor, anchor, anchor, new Vector2(0f, 22f), new Vector2(34f, 30f));
            UiFactory.Stretch(UiFactory.CreateText(image.transform, "Label", label, 20, TextAnchor.MiddleCenter, UiFactory.Ink).rectTransform);
            // The Action is wrapped in a lambda because onClick takes a UnityAction, not a
            // System.Action.
            button.onClick.AddListener(() => onClick());
            return button;
        }

        public void SetValue(float value, bool notify = true)
        {
            Value = Mathf.Clamp(value, min, max);
            // Example: sensitivity 1.1 gives (1.1 - 0.2) / 1.8 = 0.5, so the fill covers half the
            // track.
            float normalized = Mathf.InverseLerp(min, max, Value);
            fill.anchorMax = new Vector2(normalized, 1f);
            valueLabel.text = Format(Value);
            // Listeners always receive the clamped value, not the requested one.
            if (notify) onChanged?.Invoke(Value);
        }

        private string Format(float value)
        {
            // Ranges wider than 1.5 show two decimals (sensitivity 1.1 as "1.10"); the 0 to 1
            // ranges show a rounded percent (0.05 as "5%").
            if (max > 1.5f) return value.ToString("0.00");
            return Mathf.RoundToInt(value * 100f) + "%";
        }
    }
}
