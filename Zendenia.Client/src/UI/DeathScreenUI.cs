/*
 * Checks the local player's IsDead flag every frame and shows or hides a full-screen overlay to
 * match. The overlay's button sends a respawn request through PlayerNet, limited by a cooldown
 * counted in unscaled time. Nothing here hides the screen directly; it stays up until the server
 * clears IsDead.
 */
using Mirror;
using Zendenia.Net.Adapters;
using UnityEngine;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Экран смерти: виден, пока у локального игрока стоит IsDead; кнопка «Возродиться» просит
    /// сервер о возрождении.
    /// </summary>
    public sealed class DeathScreenUI : MonoBehaviour
    {
        public static DeathScreenUI Instance { get; private set; }

        private CanvasGroup group;
        private PlayerNet local;
        /// <summary>
        /// The last visibility applied, so SetVisible runs only when IsDead actually changes.
        /// </summary>
        private bool shown;
        /// <summary>
        /// Seconds left before another respawn request may go out; Update counts it down to zero.
        /// </summary>
        private float cooldown;

        public static DeathScreenUI CreateIfMissing(Transform parent)
        {
            // Returns the existing screen rather than building a second canvas.
            if (Instance != null) return Instance;
            var canvas = UiFactory.CreateCanvas("DeathCanvas", 140);
            canvas.transform.SetParent(parent, false);
            var ui = canvas.gameObject.AddComponent<DeathScreenUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Build(Transform root)
        {
            // Hidden through the group, so Update keeps watching IsDead.
            group = root.gameObject.AddComponent<CanvasGroup>();
            UiFactory.Stretch(UiFactory.CreatePanel(root, "Dim", new Color(0.10f, 0.01f, 0.01f, 0.72f)).rectTransform);
            var title = UiFactory.CreateText(root, "Title", "ВЫ ПОГИБЛИ", 54, TextAnchor.MiddleCenter, UiFactory.Danger);
            title.fontStyle = FontStyle.Bold;
            UiFactory.SetAnchored(title.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 90), new Vector2(900, 70));
            var note = UiFactory.CreateText(root, "Note", "Вещи остались на месте смерти.\nВозрождение — у своей кровати, если она привязана, иначе на общем спавне.",
                17, TextAnchor.MiddleCenter, UiFactory.Ink);
            UiFactory.SetAnchored(note.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 20), new Vector2(900, 54));
            var respawn = UiFactory.CreateMenuButton(root, "ВОЗРОДИТЬСЯ", new Vector2(360, 54), true, 21);
            UiFactory.SetAnchored(respawn.GetComponent<RectTransform>(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -60), new Vector2(360, 54));
            respawn.onClick.AddListener(Respawn);
            SetVisible(false);
        }

        private void Update()
        {
            // Unscaled time keeps the countdown running even when the game's time scale is zero.
            cooldown = Mathf.Max(0f, cooldown - Time.unscaledDeltaTime);
            // The local player may not exist yet at startup, so the lookup repeats every frame
            // until it succeeds.
            if (local == null)
                local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            // With no local player the screen stays hidden.
            bool dead = local != null && local.IsDead;
            if (dead != shown) SetVisible(dead);
        }

        private void Respawn()
        {
            // One request a second; the screen hides once the server clears IsDead.
            if (local == null || cooldown > 0f) return;
            // The cooldown starts only after a request is actually sent, not when a click is
            // refused.
            local.SendRespawn();
            cooldown = 1f;
        }

        private void SetVisible(bool visible)
        {
            shown = visible;
            group.alpha = visible ? 1f : 0f; group.interactable = visible; group.blocksRaycasts = visible;
        }
    }
}
