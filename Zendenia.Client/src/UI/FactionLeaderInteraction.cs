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
    /// Prompt for the camp leader under the player's gaze; F opens the faction panel for him.
    /// </summary>
    public sealed class FactionLeaderInteraction : MonoBehaviour
    {
        /// <summary>Horizontal reach, inside the server's 6 m talk range.</summary>
        private const float Range = 5.5f;

        private static FactionLeaderInteraction current;
        private FactionNpcViewManager views;
        private Text prompt;
        private PlayerNet local;
        private int aimed;
        private bool wasBlocked;

        public static FactionLeaderInteraction Create(Transform parent, FactionNpcViewManager views)
        {
            Canvas canvas = UiFactory.CreateCanvas("FactionLeaderCanvas", 54);
            canvas.transform.SetParent(parent, false);
            FactionLeaderInteraction interaction = canvas.gameObject.AddComponent<FactionLeaderInteraction>();
            interaction.views = views;
            interaction.Build(canvas.transform);
            return interaction;
        }

        /// <summary>True while a leader is aimed at, so the house prompt gives up the F key.</summary>
        public static bool IsAimingAt() => current != null && current.aimed != 0;

        private void Awake() { current = this; }
        private void OnDestroy() { if (current == this) current = null; }

        private void Build(Transform root)
        {
            prompt = UiFactory.CreateText(root, "LeaderPrompt", string.Empty, 19, TextAnchor.MiddleCenter, UiFactory.Accent);
            UiFactory.SetAnchored(prompt.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -82), new Vector2(1000, 28));
            Outline outline = prompt.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.90f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);
        }

        private void Update()
        {
            if (local == null)
                local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            bool blocked = Blocked();
            int target = 0;
            byte faction = 0;
            string name = string.Empty;
            if (!blocked && local != null && views != null && views.HasLeaderNear(local.transform.position, Range))
            {
                Camera gaze = PlayerController.Local != null ? PlayerController.Local.PlayerCamera : null;
                Vector3 forward = gaze != null ? gaze.transform.forward : local.transform.forward;
                // The search compares flat directions, so the gaze is flattened too.
                forward.y = 0f;
                if (forward.sqrMagnitude > 0.0001f)
                    views.TryFindLeaderAimed(local.transform.position, forward.normalized, Range, out target, out faction, out name);
            }
            if (target != aimed)
            {
                aimed = target;
                if (views != null) { if (aimed != 0) views.HighlightLeader(aimed); else views.ClearHighlight(); }
            }
            // The name is the leader's label, which may carry a health line below it.
            int cut = name.IndexOf('\n');
            prompt.text = aimed != 0 ? "F — говорить с лидером: " + (cut >= 0 ? name.Substring(0, cut) : name) : string.Empty;
            // F counts only after a frame without any window, so the press that closed one does
            // not open the panel again.
            Keyboard keyboard = Keyboard.current;
            if (aimed != 0 && !wasBlocked && keyboard != null && keyboard.fKey.wasPressedThisFrame)
                FactionPanelUI.Instance?.Show(aimed, faction);
            wasBlocked = blocked;
        }

        private static bool Blocked()
        {
            return PauseMenuUI.IsOpen || SettingsPanel.AnyOpen || InventoryUI.IsOpen || ContainerWindowUI.IsOpen ||
                StallWindowUI.IsOpen || TradeWindowUI.IsOpen || CraftingUI.IsOpen || FactionPanelUI.IsOpen ||
                RadioPanelUI.IsOpen || NoteReaderUI.IsOpen || (ChatUI.Instance != null && ChatUI.Instance.IsOpen);
        }
    }
}
