using Mirror;
using Zendenia.Client.Player;
using Zendenia.Client.World;
using Zendenia.Net.Adapters;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Prompt for the trader under the player's gaze; F asks the server to open trade with him.
    /// </summary>
    public sealed class TraderInteraction : MonoBehaviour
    {
        /// <summary>Horizontal reach, just inside the server's 3.6 m trade range.</summary>
        private const float Range = 3.4f;

        private static TraderInteraction current;
        private TraderViewManager views;
        private Text prompt;
        private PlayerNet local;
        private uint aimed;
        private float cooldown;
        private bool wasBlocked;

        public static TraderInteraction Create(Transform parent, TraderViewManager views)
        {
            Canvas canvas = UiFactory.CreateCanvas("TraderCanvas", 54);
            canvas.transform.SetParent(parent, false);
            TraderInteraction interaction = canvas.gameObject.AddComponent<TraderInteraction>();
            interaction.views = views;
            interaction.Build(canvas.transform);
            return interaction;
        }

        /// <summary>True while a trader is aimed at, so the house prompt gives up the F key.</summary>
        public static bool IsAimingAt() => current != null && current.aimed != 0;

        private void Awake() { current = this; }
        private void OnDestroy() { if (current == this) current = null; }

        private void Build(Transform root)
        {
            prompt = UiFactory.CreateText(root, "TraderPrompt", string.Empty, 19, TextAnchor.MiddleCenter, UiFactory.Accent);
            UiFactory.SetAnchored(prompt.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -82), new Vector2(1000, 28));
            Outline outline = prompt.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.90f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);
        }

        private void Update()
        {
            cooldown = Mathf.Max(0f, cooldown - Time.unscaledDeltaTime);
            if (local == null)
                local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            bool blocked = Blocked();
            uint target = 0;
            if (!blocked && local != null && views != null && views.HasNearby(local.transform.position, Range))
            {
                Camera gaze = PlayerController.Local != null ? PlayerController.Local.PlayerCamera : null;
                Vector3 forward = gaze != null ? gaze.transform.forward : local.transform.forward;
                // The search compares flat directions, so the gaze is flattened too.
                forward.y = 0f;
                if (forward.sqrMagnitude > 0.0001f) views.TryFindAimed(local.transform.position, forward.normalized, Range, out target);
            }
            if (target != aimed)
            {
                aimed = target;
                if (views != null) { if (aimed != 0) views.Highlight(aimed); else views.ClearHighlight(); }
                prompt.text = aimed != 0 ? "F — торговать: " + views.RoleOf(aimed) : string.Empty;
            }
            // A window closed by this frame's F must not reopen trade at once, so F counts only
            // after a frame without any window.
            Keyboard keyboard = Keyboard.current;
            if (aimed != 0 && !wasBlocked && cooldown <= 0f && keyboard != null && keyboard.fKey.wasPressedThisFrame)
            {
                local.SendTradeOpen(aimed);
                cooldown = 0.6f;
            }
            wasBlocked = blocked;
        }

        private static bool Blocked()
        {
            return PauseMenuUI.IsOpen || SettingsPanel.AnyOpen || InventoryUI.IsOpen || ContainerWindowUI.IsOpen ||
                StallWindowUI.IsOpen || TradeWindowUI.IsOpen || CraftingUI.IsOpen || FactionPanelUI.IsOpen ||
                RadioPanelUI.IsOpen || NoteReaderUI.IsOpen || QuestPanelUI.IsOpen || (ChatUI.Instance != null && ChatUI.Instance.IsOpen);
        }
    }
}
