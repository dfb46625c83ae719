/*
 * Builds a boot canvas with a backdrop, a title, a thin progress track with a fill, a centred
 * status line and a version line in the lower right. It exposes setters for the status text, the
 * progress share and the version. The fields are filled only by Build, so instances should come
 * from Create.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>Экран запуска на время проверки обновлений: статус, полоса прогресса, версия.</summary>
    public sealed class BootScreenUI : MonoBehaviour
    {
        private Text status;
        private Text version;
        private Image progress;

        public static BootScreenUI Create(Transform parent)
        {
            var canvas = UiFactory.CreateCanvas("BootCanvas", 400);
            canvas.transform.SetParent(parent, false);
            var ui = canvas.gameObject.AddComponent<BootScreenUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Build(Transform root)
        {
            // The backdrop is stretched over the whole canvas and added first, so it is drawn
            // beneath the rest.
            UiFactory.Stretch(UiFactory.CreatePanel(root, "Backdrop", UiFactory.Background).rectTransform);
            var title = UiFactory.CreateText(root, "Title", "Т А Л Ь В Е Н", 64, TextAnchor.MiddleCenter, UiFactory.Ink);
            title.fontStyle = FontStyle.Bold;
            UiFactory.SetAnchored(title.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 60), new Vector2(900, 90));

            var track = UiFactory.CreatePanel(root, "ProgressTrack", UiFactory.Surface);
            UiFactory.SetAnchored(track.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -20), new Vector2(640, 6));
            // The fill is a child of the track, so the anchors set in SetStatus are shares of the
            // track's 640 px.
            progress = UiFactory.CreatePanel(track.transform, "ProgressFill", UiFactory.Accent);

            status = UiFactory.CreateText(root, "Status", string.Empty, 16, TextAnchor.MiddleCenter, UiFactory.Dim);
            UiFactory.SetAnchored(status.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -50), new Vector2(900, 24));
            version = UiFactory.CreateText(root, "Version", string.Empty, 13, TextAnchor.LowerRight, UiFactory.Dim);
            UiFactory.SetAnchored(version.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-40, 28), new Vector2(520, 20));
            // Starts with no status and an empty bar.
            SetStatus(string.Empty, 0f);
        }

        public void SetStatus(string text, float progress01)
        {
            status.text = text;
            // The fill spans the track from its left edge to the given share.
            UiFactory.SetRect(progress.rectTransform, Vector2.zero, new Vector2(Mathf.Clamp01(progress01), 1f), Vector2.zero, Vector2.zero);
        }

        public void SetVersion(string text)
        {
            version.text = text;
        }
    }
}
