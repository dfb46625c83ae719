/*
 * Shows a prompt when the local player stands near a buried cache and sends an open request when F
 * is pressed. Each frame, Update ticks a cooldown and clears the prompt while a blocking window is
 * open or no local player exists. Otherwise it asks CacheViewManager.Nearest for the closest cache
 * within 3.5 units. On F it calls PlayerNet.SendCacheOpen, at most once per 0.6 seconds.
 */
using Zendenia.Client.UI;
using Zendenia.Net.Adapters;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.World
{
    /// <summary>Shows the dig prompt near a cache and sends the uncover request.</summary>
    public sealed class CacheInteraction : MonoBehaviour
    {
        private CacheViewManager views;
        private Text prompt;
        private PlayerNet local;
        private float cooldown;

        public static CacheInteraction Create(Transform parent, CacheViewManager views)
        {
            Canvas canvas = UiFactory.CreateCanvas("CacheCanvas", 54);
            CacheInteraction interaction = canvas.gameObject.AddComponent<CacheInteraction>();
            interaction.views = views;
            interaction.Build(canvas.transform);
            return interaction;
        }

        private void Build(Transform root)
        {
            prompt = UiFactory.CreateText(root, "CachePrompt", string.Empty, 17, TextAnchor.MiddleCenter, UiFactory.Accent);
            // Centered on screen, 82 pixels below the middle.
            UiFactory.SetAnchored(prompt.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -82), new Vector2(760, 28));
            Outline outline = prompt.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.85f);
            outline.effectDistance = new Vector2(1, -1);
        }

        private void Update()
        {
            // Runs before the early returns so the cooldown keeps counting down while the prompt
            // is hidden. Unscaled time keeps it moving even when the time scale is zero.
            cooldown = Mathf.Max(0, cooldown - Time.unscaledDeltaTime);
            if (prompt == null || views == null) return;
            if (Blocked())
            {
                prompt.text = string.Empty;
                return;
            }
            // Looks up the local player only while nothing live is cached, retrying each frame until a
            // player exists.
            if (local == null)
                local = Mirror.NetworkClient.localPlayer != null ? Mirror.NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            if (local == null)
            {
                prompt.text = string.Empty;
                return;
            }
            Vector3 world = local.transform.position;
            int cacheId;
            // Distance is measured on the ground plane only, using X and Z; see Nearest.
            Zendenia.Core.Services.CacheRecord record = views.Nearest(world, 3.5f, out cacheId);
            if (record == null)
            {
                prompt.text = string.Empty;
                return;
            }
            prompt.text = "F — раскопать тайник #" + cacheId;
            // The cooldown blocks another request if F is pressed again within 0.6 seconds of the
            // last send.
            if (Keyboard.current != null && Keyboard.current.fKey.wasPressedThisFrame && cooldown <= 0)
            {
                local.SendCacheOpen(cacheId);
                cooldown = 0.6f;
            }
        }

        /// <summary>
        /// True when any listed window or the chat is open, so pressing F there never triggers a
        /// dig.
        /// </summary>
        private static bool Blocked()
        {
            return PauseMenuUI.IsOpen
                   || SettingsPanel.AnyOpen
                   || InventoryUI.IsOpen
                   || ContainerWindowUI.IsOpen
                   || StallWindowUI.IsOpen
                   || TradeWindowUI.IsOpen
                   || CraftingUI.IsOpen
                   || FactionPanelUI.IsOpen
                   || RadioPanelUI.IsOpen
                   || NoteReaderUI.IsOpen
                   || (ChatUI.Instance != null && ChatUI.Instance.IsOpen);
        }
    }
}
