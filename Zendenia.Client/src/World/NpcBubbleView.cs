/*
 * Shows short-lived floating text labels at world positions. Each label is a root GameObject
 * holding two TextMeshes: a dark shadow and a light label. Show evicts the oldest labels, stacks
 * the new one above the labels already present, and appends it to the bubbles list; oldest entries
 * sit at index 0. Every frame, Update walks that list and removes expired labels. It then hides
 * any label outside the draw distance, turns the rest to match the camera, raises them slowly and
 * fades their alpha. OnDestroy destroys any roots that remain.
 */
using System.Collections.Generic;
using Zendenia.Client.UI;
using UnityEngine;

namespace Zendenia.Client.World
{
    public sealed class NpcBubbleView : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds when the caller gives none; Show raises any value below 0.5 to 0.5.
        /// </summary>
        public const float DefaultLifetime = 4f;
        /// <summary>
        /// Show removes from index 0 until fewer than this remain, so the list never holds more
        /// than six.
        /// </summary>
        public const int MaxBubbles = 6;

        private sealed class Bubble
        {
            public GameObject Root;
            public TextMesh Text;
            public TextMesh Shadow;
            /// <summary>
            /// Both times are Time.time seconds; Update derives fade-in from BornAt and fade-out
            /// from ExpiresAt.
            /// </summary>
            public float ExpiresAt;
            public float BornAt;
            /// <summary>
            /// The label's full-opacity colour, kept so Update can reapply it each frame with a new
            /// alpha.
            /// </summary>
            public Color Color;
        }

        private readonly List<Bubble> bubbles = new(MaxBubbles);

        /// <summary>
        /// SetParent with false keeps the new object's local pose, so it sits at the parent's
        /// origin.
        /// </summary>
        public static NpcBubbleView Create(Transform parent)
        {
            var go = new GameObject("NpcBubbleViews");
            go.transform.SetParent(parent, false);
            return go.AddComponent<NpcBubbleView>();
        }

        public void Show(Vector3 position, string text, float seconds = DefaultLifetime)
        {
            // Blank or whitespace-only text creates nothing.
            if (string.IsNullOrWhiteSpace(text)) return;
            while (bubbles.Count >= MaxBubbles) RemoveAt(0);

            var root = new GameObject("NpcBubble");
            root.transform.SetParent(transform, false);
            // Each existing label lifts the new one 0.34 units. With three present, it sits 2.35 +
            // 1.02 = 3.37 above position.
            var yOffset = bubbles.Count * 0.34f;
            root.transform.position = position + new Vector3(0f, 2.35f + yOffset, 0f);

            var wrapped = Wrap(text.Trim(), 34);
            var fill = new Color(0.96f, 0.94f, 0.86f);
            // The shadow is created first and offset -0.012 on local z; both meshes get the same
            // wrapped text.
            var shadow = CreateText(root.transform, wrapped, new Color(0f, 0f, 0f, 0.85f), -0.012f);
            var label = CreateText(root.transform, wrapped, fill, 0f);

            bubbles.Add(new Bubble
            {
                Root = root,
                Text = label,
                Shadow = shadow,
                BornAt = Time.time,
                ExpiresAt = Time.time + Mathf.Max(0.5f, seconds),
                Color = fill
            });
        }

        /// <summary>
        /// LowerCenter anchoring makes extra wrapped lines grow upward from the root. Shadow
        /// casting and receiving are turned off on the renderer.
        /// </summary>
        private TextMesh CreateText(Transform parent, string value, Color color, float zOffset)
        {
            var go = new GameObject("Line");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, zOffset);
            var mesh = go.AddComponent<TextMesh>();
            mesh.font = UiFactory.Font;
            mesh.fontSize = 52;
            mesh.characterSize = 0.055f;
            mesh.anchor = TextAnchor.LowerCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.color = color;
            mesh.text = value;
            var rend = go.GetComponent<Renderer>();
            if (rend != null)
            {
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            return mesh;
        }

        private void Update()
        {
            if (bubbles.Count == 0) return;
            var camera = Camera.main;
            var now = Time.time;
            // The loop walks backwards so RemoveAt(i) never shifts an entry that has not been
            // visited yet.
            for (var i = bubbles.Count - 1; i >= 0; i--)
            {
                var bubble = bubbles[i];
                // A root destroyed elsewhere is also dropped here, so later steps never touch a
                // null Root.
                if (now >= bubble.ExpiresAt || bubble.Root == null)
                {
                    bubbles.RemoveAt(i);
                    if (bubble.Root != null) Destroy(bubble.Root);
                    continue;
                }

                // Пузырь живёт дольше удаления чанка: без этой проверки он
                // висел бы в пустоте, когда ближний чанк под ним уже скрыт.
                var visible = camera == null
                    || ChunkRenderer.IsWithinDrawDistance(camera.transform.position,
                        bubble.Root.transform.position);
                // SetActive is only called when the state actually changes.
                if (bubble.Root.activeSelf != visible) bubble.Root.SetActive(visible);
                if (!visible) continue;

                if (camera != null) bubble.Root.transform.rotation = camera.transform.rotation;
                var remaining = bubble.ExpiresAt - now;
                var age = now - bubble.BornAt;
                // Alpha ramps up over the first 0.15 s and down over the last 0.6 s. With 0.3 s
                // left at age 2, fade = 0.5 × 1 = 0.5.
                var fade = Mathf.Clamp01(remaining / 0.6f) * Mathf.Clamp01(age / 0.15f);
                // Rise speed grows with age, capped at 0.25 units/s; at age 1 it is 0.12 units/s.
                var rise = Mathf.Min(0.25f, age * 0.12f);
                bubble.Root.transform.position += new Vector3(0f, rise * Time.deltaTime, 0f);
                var color = bubble.Color;
                color.a = fade;
                if (bubble.Text != null) bubble.Text.color = color;
                // The shadow peaks at 0.8 alpha here, slightly below the 0.85 it was created with.
                var shadow = new Color(0f, 0f, 0f, 0.8f * fade);
                if (bubble.Shadow != null) bubble.Shadow.color = shadow;
            }
        }

        private void OnDestroy()
        {
            for (var i = 0; i < bubbles.Count; i++)
                if (bubbles[i].Root != null) Destroy(bubbles[i].Root);
            bubbles.Clear();
        }

        private void RemoveAt(int index)
        {
            var bubble = bubbles[index];
            bubbles.RemoveAt(index);
            if (bubble.Root != null) Destroy(bubble.Root);
        }

        /// <summary>
        /// Greedy wrap on single spaces that never splits a word, so a longer word gets a line to
        /// itself. Widths below 8 become 8 and empty words from repeated spaces are skipped. After
        /// four breaks (five lines), the next break appends '…' and returns.
        /// </summary>
        public static string Wrap(string text, int maxCharsPerLine)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (maxCharsPerLine < 8) maxCharsPerLine = 8;
            var words = text.Split(' ');
            var builder = new System.Text.StringBuilder(text.Length + 8);
            var lineLength = 0;
            var lines = 0;
            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i];
                if (word.Length == 0) continue;
                if (lineLength > 0 && lineLength + 1 + word.Length > maxCharsPerLine)
                {
                    if (lines >= 4)
                    {
                        builder.Append('…');
                        return builder.ToString();
                    }
                    builder.Append('\n');
                    lines++;
                    lineLength = 0;
                }
                if (lineLength > 0) builder.Append(' ');
                builder.Append(word);
                // The count includes the separating space, matching the space appended above.
                lineLength += (lineLength > 0 ? 1 : 0) + word.Length;
            }
            return builder.ToString();
        }
    }
}
