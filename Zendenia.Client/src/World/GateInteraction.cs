/*
 * Shows a key prompt for the gate nearest the local player and sends an interact request when F is
 * pressed. Each frame, Update clears the prompt in three cases: a panel from Blocked is open, the
 * local PlayerNet is not yet known, or no gate lies within 6. Otherwise it asks
 * GateViewManager.Nearest for the gate and its open flag, and words the prompt from the gate's
 * kind and owner. A press of F calls SendGateInteract, limited by a 0.6 s cooldown.
 */
using Zendenia.Client.UI;
using Zendenia.Core.Services;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.World
{
    public sealed class GateInteraction : MonoBehaviour
    {
        /// <summary>
        /// Source of the nearest gate and its current open flag; assigned once by Create.
        /// </summary>
        private GateViewManager views;
        private Text prompt;
        /// <summary>
        /// Cached on first success; it stays null, and is looked up again every frame, until Mirror
        /// reports a local player.
        /// </summary>
        private Net.Adapters.PlayerNet local;
        /// <summary>
        /// Seconds left before F may send again.
        /// </summary>
        private float cooldown;

        public static GateInteraction Create(Transform parent, GateViewManager views)
        {
            Canvas canvas = UiFactory.CreateCanvas("GateCanvas", 54);
            GateInteraction interaction = canvas.gameObject.AddComponent<GateInteraction>();
            interaction.views = views;
            // Build runs after the component is attached, so the prompt is created under the same
            // canvas.
            interaction.Build(canvas.transform);
            return interaction;
        }

        private void Build(Transform root)
        {
            prompt = UiFactory.CreateText(root, "GatePrompt", string.Empty, 17, TextAnchor.MiddleCenter, UiFactory.Accent);
            // Centre anchor and pivot, offset 104 down: the prompt sits just below screen centre
            // in an 820 by 28 box.
            UiFactory.SetAnchored(prompt.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(0f, -104f), new Vector2(820f, 28f));
            Outline outline = prompt.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        private void Update()
        {
            // Decays before any early return and on unscaled time, so it keeps counting while a
            // panel blocks input or the time scale is zero.
            cooldown = Mathf.Max(0f, cooldown - Time.unscaledDeltaTime);
            if (prompt == null || views == null)
            {
                return;
            }

            if (Blocked())
            {
                prompt.text = string.Empty;
                return;
            }

            if (local == null)
            {
                local = Mirror.NetworkClient.localPlayer != null
                    ? Mirror.NetworkClient.localPlayer.GetComponent<Net.Adapters.PlayerNet>()
                    : null;
            }

            if (local == null)
            {
                prompt.text = string.Empty;
                return;
            }

            // The gate's centre must be closer than 6 on the horizontal plane; open is the
            // manager's stored state, which may still be animating.
            Core.World.Generation.GateRecord nearest = views.Nearest(local.transform.position, 6f, out bool open);
            if (nearest == null)
            {
                prompt.text = string.Empty;
                return;
            }

            FactionId owner = (FactionId)nearest.OwnerFactionId;
            // The noun checks IsMassiveGate first, but the verb checks only Door: a massive gate
            // that is not a door gets the boom verbs.
            string noun = nearest.IsMassiveGate ? "ворота" : nearest.Door ? "дверь" : "шлагбаум";
            string verb = nearest.Door ? (open ? "закрыть" : "открыть") : (open ? "опустить" : "поднять");
            // A checkpoint still owned by Oversight shows the capture hint instead of the key prompt,
            // but F below is still handled.
            if (nearest.CheckpointGate && owner == FactionId.Oversight)
            {
                prompt.text = "КПП не захвачено · удержите зону 8 м 3 минуты";
            }
            else
            {
                string subject = nearest.CheckpointGate
                    ? FactionService.DisplayName(owner) + " · КПП"
                    : FactionService.DisplayName(owner);
                prompt.text = "F — " + verb + " " + noun + " (" + subject + ")";
            }

            Keyboard keyboard = Keyboard.current;
            // A press inside the 0.6 s window is dropped rather than queued; nothing here changes
            // the open flag.
            if (keyboard != null && keyboard.fKey.wasPressedThisFrame && cooldown <= 0f)
            {
                local.SendGateInteract(nearest.GateId);
                cooldown = 0.6f;
            }
        }

        private static bool Blocked()
        {
            // True while any listed panel or the chat input is open; ChatUI is reached through its
            // instance, which is null-checked.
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
