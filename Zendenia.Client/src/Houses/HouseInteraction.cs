/*
 * Turns the player's F key, mouse buttons and R key into house actions on the client, and draws
 * the prompt, subtitle and toast text that go with them. Each frame, Update gathers the local
 * player, the house target under the camera ray from HouseViewManager, the item being placed, and
 * any empty doorway nearby. It then writes the matching prompt, and HandleInput acts on those same
 * decisions by sending requests through PlayerNet. One shared cooldown throttles these requests.
 * Container and stall state events from HouseViewManager open or close their windows, and the
 * static Notify shows a fading toast.
 */
using Mirror;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.Houses
{
    /// <summary>
    /// Acts as a singleton through Instance, which Awake sets. Create is the intended way to build
    /// it, so that houses is assigned before the first Update.
    /// </summary>
    public sealed class HouseInteraction : MonoBehaviour
    {
        /// <summary>
        /// True only while a placeable item is resolved and has not been cancelled. It is cleared
        /// when input is blocked or the camera is missing.
        /// </summary>
        private bool placementActive;

        /// <summary>
        /// False when no instance exists, so other input code can safely check it at any time.
        /// </summary>
        public static bool IsPlacementActive =>
            Instance != null && Instance.placementActive;

        /// <summary>
        /// Radius around the player's position, not the gaze, that is searched for an empty
        /// doorway.
        /// </summary>
        private const float DoorClaimRange = 1.9f;
        /// <summary>
        /// Horizontal distance in front of the player where the placement ghost sits.
        /// </summary>
        private const float GhostDistance = 1.9f;
        /// <summary>
        /// Inventory slots 0 to 59 are scanned by HasItem and FindBestDoor.
        /// </summary>
        private const int InventorySlotCount = 60;
        /// <summary>
        /// Action code sent with SendModuleAction to light a stove. Beds and sleeping bags use
        /// SleepAction.
        /// </summary>
        private const byte IgniteAction = 0;
        private const byte SleepAction = 2;

        /// <summary>
        /// Cleared in OnDestroy only if it still points at this component, so a newer instance is
        /// never wiped.
        /// </summary>
        public static HouseInteraction Instance { get; private set; }

        private HouseViewManager houses;
        private PlayerNet local;
        /// <summary>
        /// Seconds left before F or left click may send another request. It counts down in unscaled
        /// time and stops at 0.
        /// </summary>
        private float cooldown;
        private Text prompt;
        private Text subtitle;
        private Text toast;
        private CanvasGroup toastGroup;
        /// <summary>
        /// Seconds of toast left. Alpha tracks this value clamped to 1, so the toast fades over its
        /// last second.
        /// </summary>
        private float toastTimer;
        private GameObject ghost;
        private MeshRenderer ghostRenderer;
        /// <summary>
        /// Item whose mesh the ghost shows now. A change triggers a rebuild in EnsureGhost.
        /// </summary>
        private string ghostItem = string.Empty;
        /// <summary>
        /// Item chosen through BeginPlacement. It overrides the quick slot until it is placed,
        /// cancelled or no longer in the inventory.
        /// </summary>
        private string forcedItem = string.Empty;
        /// <summary>
        /// Item cancelled with right click. It stays hidden only while suppressionActive is set and
        /// the resolved item is still this one.
        /// </summary>
        private string suppressedItem = string.Empty;
        /// <summary>
        /// Extra yaw added by R in 90-degree steps. It resets whenever the placement item changes.
        /// </summary>
        private float ghostYawOffset;
        private bool ghostVisible;
        private bool suppressionActive;
        private bool placementValid;
        private string lastPlacementItem = string.Empty;
        /// <summary>
        /// House id, position and yaw from the last UpdatePlacement. ConfirmPlacement sends these
        /// values.
        /// </summary>
        private int placementHouseId;
        private Vector3 placementPosition;
        private float placementYaw;
        /// <summary>
        /// Result of the latest doorway scan. It refreshes at most every 0.2 s and keeps its old
        /// value between scans.
        /// </summary>
        private BuildingRecord claimBuilding;
        private int claimDoorwayIndex;
        private string claimDoorItem = string.Empty;
        private float claimTimer;

        /// <summary>
        /// AddComponent runs Awake at once, so Instance is set before houses is assigned. Build
        /// then creates the text elements under the new canvas.
        /// </summary>
        public static HouseInteraction Create(Transform parent, HouseViewManager manager)
        {
            Canvas canvas = UiFactory.CreateCanvas("HouseInteractionCanvas", 55);
            canvas.transform.SetParent(parent, false);
            HouseInteraction interaction = canvas.gameObject.AddComponent<HouseInteraction>();
            interaction.houses = manager;
            interaction.Build(canvas.transform);
            return interaction;
        }

        /// <summary>
        /// The unsubscribes in OnDestroy match these subscriptions, so the static events never call
        /// a destroyed component.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            HouseViewManager.ContainerStateReceived += OnContainerState;
            HouseViewManager.StallStateReceived += OnStallState;
        }

        private void OnDestroy()
        {
            HouseViewManager.ContainerStateReceived -= OnContainerState;
            HouseViewManager.StallStateReceived -= OnStallState;

            // The ghost is parented under the houses transform, not this canvas, so destroying the
            // canvas would leave it behind. It has to be destroyed here.
            if (ghost != null)
            {
                Destroy(ghost);
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Build(Transform root)
        {
            // Places the prompt 82 px below screen centre and the subtitle 108 px below. The
            // outline offset gives the text a dark edge so it stays readable over the world.
            prompt = UiFactory.CreateText(root, "Prompt", string.Empty, 19, TextAnchor.MiddleCenter, UiFactory.Accent);
            UiFactory.SetAnchored(prompt.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -82), new Vector2(1000, 28));
            Outline promptOutline = prompt.gameObject.AddComponent<Outline>();
            promptOutline.effectColor = new Color(0f, 0f, 0f, 0.90f);
            promptOutline.effectDistance = new Vector2(1.2f, -1.2f);

            subtitle = UiFactory.CreateText(root, "Subtitle", string.Empty, 14, TextAnchor.MiddleCenter, UiFactory.Dim);
            UiFactory.SetAnchored(subtitle.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -108), new Vector2(1000, 22));

            toast = UiFactory.CreateText(root, "Toast", string.Empty, 17, TextAnchor.MiddleCenter, UiFactory.Ink);
            // The toast sits 48 px below the top centre. It starts at alpha 0 and only appears
            // through ShowToast.
            UiFactory.SetAnchored(toast.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -48), new Vector2(1000, 26));
            toastGroup = toast.gameObject.AddComponent<CanvasGroup>();
            toastGroup.alpha = 0f;
            Outline toastOutline = toast.gameObject.AddComponent<Outline>();
            toastOutline.effectColor = new Color(0f, 0f, 0f, 0.90f);
            toastOutline.effectDistance = new Vector2(1.2f, -1.2f);
        }

        /// <summary>
        /// Does nothing when no instance exists, so callers need no null check.
        /// </summary>
        public static void Notify(string text)
        {
            if (Instance != null)
            {
                Instance.ShowToast(text);
            }
        }

        private void ShowToast(string text)
        {
            // Guards calls that arrive before Build has created the text.
            if (toast == null)
            {
                return;
            }

            toast.text = text;
            // Alpha stays 1 until the timer falls below 1 second, then fades linearly. For
            // example, 0.5 s left gives alpha 0.5.
            toastTimer = 3.2f;
            toastGroup.alpha = 1f;
        }

        private void OnContainerState(ContainerStateMessage message)
        {
            // A close message closes only its own window. An open message first closes every
            // house-related window, so at most one is shown.
            if (message.Close)
            {
                ContainerWindowUI.Instance?.Close();
                return;
            }

            CloseOtherWindows();
            ContainerWindowUI.Instance?.Open(message);
        }

        private void OnStallState(StallStateMessage message)
        {
            if (message.Close)
            {
                StallWindowUI.Instance?.Close();
                return;
            }

            CloseOtherWindows();
            StallWindowUI.Instance?.Open(message);
        }

        private static void CloseOtherWindows()
        {
            ContainerWindowUI.Instance?.Close();
            StallWindowUI.Instance?.Close();
            TradeWindowUI.Instance?.Close();
        }

        private void Update()
        {
            // Unscaled time keeps the toast fade and the cooldown running even when the time scale
            // is 0.
            float dt = Time.unscaledDeltaTime;
            if (toastTimer > 0f)
            {
                toastTimer -= dt;
                toastGroup.alpha = Mathf.Clamp01(toastTimer);
            }
            else if (toastGroup.alpha > 0f)
            {
                toastGroup.alpha = 0f;
            }

            if (local == null)
            {
                // Looked up lazily and retried every frame until the local player has spawned.
                local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            }

            // The cooldown keeps ticking even on frames where input is blocked.
            cooldown = Mathf.Max(0f, cooldown - dt);
            // Aiming at a trader or faction leader counts as a block, so F is not shared.
            if (local == null || houses == null || IsBlocked() || TraderInteraction.IsAimingAt() || FactionLeaderInteraction.IsAimingAt())
            {
                // Clears the prompt, ghost and highlight. Returning before HandleInput means no
                // house input is handled on blocked frames.
                placementActive = false;
                SetPrompt(string.Empty);
                HideGhost();
                houses?.ClearHighlight();
                return;
            }

            PlayerController controller = PlayerController.Local;
            Camera gaze = controller != null ? controller.PlayerCamera : null;
            // Without a camera the frame ends before any prompt is set or input is handled.
            if (gaze == null)
            {
                placementActive = false;
                return;
            }
            Vector3 eye = gaze.transform.position;
            Vector3 forward = gaze.transform.forward;
            bool hasTarget = houses.TryGetTarget(eye, forward, out HouseTarget target);

            string placement = ResolvePlacementItem();
            // Suppression lifts once the resolved item differs from the cancelled one, for example
            // after switching quick slots. Coming back to that item later shows the ghost again.
            if (placement != suppressedItem)
            {
                suppressionActive = false;
            }

            // A new placement item starts with no extra rotation.
            if (placement != lastPlacementItem)
            {
                lastPlacementItem = placement;
                ghostYawOffset = 0f;
            }

            bool placementItem = !string.IsNullOrEmpty(placement) && !suppressionActive;
            placementActive = placementItem;

            // Runs every frame but does its own throttling, so the claim fields may hold a scan up
            // to 0.2 s old.
            FindClaimDoorway();
            // Priority is: aimed house target, then placement, then doorway claim. HandleInput
            // checks these in the same order, so the prompt always describes what F will do.
            if (hasTarget)
            {
                HideGhost();
                houses.Highlight(target);
                SetPrompt(PromptFor(target), SubtitleFor(target));
            }
            else if (placementItem)
            {
                houses.ClearHighlight();
                UpdatePlacement(placement);
                // placementValid was just computed by UpdatePlacement, so the text matches the
                // ghost's colour this frame.
                SetPrompt(placementValid ? $"ЛКМ / F — установить {ItemVisuals.DisplayName(placement)}" : "Красная зона — здесь ставить нельзя", "R — повернуть   ·   ПКМ — отмена");
            }
            else
            {
                HideGhost();
                houses.ClearHighlight();
                // No house under the crosshair but an empty doorway nearby: F fits a door into it.
                if (claimBuilding != null && !string.IsNullOrEmpty(claimDoorItem))
                {
                    int claimTier = HouseItems.DoorTierOf(claimDoorItem);
                    SetPrompt($"F — Установить дверь {Roman(claimTier)}", "Пустой дверной проём целого дома");
                }
                else if (claimBuilding != null)
                {
                    // The doorway is in range but the inventory has no door of a high enough tier,
                    // so the prompt names the tier that is required.
                    int houseCount = houses.CountHousesOwnedBy(local.PlayerId);
                    int needed = OwnershipService.RequiredDoorTier(houseCount);
                    SetPrompt($"Нужна укреплённая дверь {Roman(needed)}", "Дверь I–III выпадает в луте или продаётся");
                }
                else
                {
                    SetPrompt(string.Empty);
                }
            }

            HandleInput(hasTarget, target, placementItem, placement);
        }

        /// <summary>
        /// An F press that is handled returns early, so mouse and R input are skipped on that
        /// frame. An F press during the cooldown is not handled and falls through to the checks
        /// below.
        /// </summary>
        private void HandleInput(bool hasTarget, HouseTarget target, bool placementItem, string activePlacement)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            if (keyboard.fKey.wasPressedThisFrame && cooldown <= 0f)
            {
                if (hasTarget)
                {
                    Perform(target);
                }
                else if (placementItem)
                {
                    ConfirmPlacement(activePlacement);
                }
                else if (claimBuilding != null && !string.IsNullOrEmpty(claimDoorItem))
                {
                    local.SendClaimDoor(claimBuilding.Id, claimDoorwayIndex, claimDoorItem);
                    cooldown = 0.8f;
                }
                return;
            }

            if (placementItem && Mouse.current != null)
            {
                // Left click respects the cooldown. Right click cancels at any time.
                if (Mouse.current.leftButton.wasPressedThisFrame && cooldown <= 0f)
                {
                    ConfirmPlacement(activePlacement);
                }
                else if (Mouse.current.rightButton.wasPressedThisFrame)
                {
                    CancelPlacement(activePlacement);
                }
            }

            if (placementItem && keyboard.rKey.wasPressedThisFrame)
            {
                // Each press adds a quarter turn. UpdatePlacement snaps the total to a multiple of
                // 90 on the next frame.
                ghostYawOffset += 90f;
            }
        }

        /// <summary>
        /// Branches that send a request set a cooldown, while branches that only show a toast leave
        /// it unchanged. The checks here mirror PromptFor.
        /// </summary>
        private void Perform(HouseTarget target)
        {
            switch (target.Kind)
            {
                case HouseTargetKind.Door:
                    // Without access, a broken or already open door only shows a message. A closed
                    // door gets an attack request.
                    if (!target.HasAccess)
                    {
                        if (target.DoorBroken)
                        {
                            ShowToast("Замок сломан, дверь открыта.");
                        }
                        else if (target.DoorOpen)
                        {
                            ShowToast("Дверь открыта — можно войти.");
                        }
                        else
                        {
                            local.SendDoorAttack(target.HouseId);
                            cooldown = 0.5f;
                        }
                    }
                    else
                    {
                        // With access, the request asks for the opposite of the door's current
                        // state.
                        local.SendToggleDoor(target.HouseId, !target.DoorOpen);
                        cooldown = 0.35f;
                    }

                    break;

                case HouseTargetKind.Container:
                    if (!target.HasAccess)
                    {
                        ShowToast("Это чужой дом. Хранилище недоступно.");
                    }
                    else
                    {
                        local.SendOpenContainer(target.HouseId, target.TargetId);
                        cooldown = 0.5f;
                    }

                    break;

                case HouseTargetKind.Barrel:
                    if (!target.HasAccess)
                    {
                        ShowToast("Бочка находится на чужой территории.");
                    }
                    else if (target.Water <= 0)
                    {
                        ShowToast("Бочка пуста — дождь ещё не наполнил её.");
                    }
                    else
                    {
                        local.SendBarrelTake(target.HouseId, target.TargetId);
                        cooldown = 0.8f;
                    }

                    break;

                case HouseTargetKind.Stall:
                    // No access check happens here. PromptFor only tells owner and visitor apart
                    // for the wording.
                    local.SendOpenStall(target.HouseId, target.TargetId);
                    cooldown = 0.5f;
                    break;

                case HouseTargetKind.Module:
                    if (!target.HasAccess)
                    {
                        ShowToast("Это чужой дом.");
                        break;
                    }

                    switch (target.StructureKind)
                    {
                        case HouseStructureKind.Stove:
                            // A lit stove opens the recipe book; otherwise F lights it.
                            if (target.Lit)
                            {
                                local.SendCraftOpen();
                            }
                            else
                            {
                                local.SendModuleAction(target.HouseId, target.TargetId, IgniteAction);
                            }
                            break;
                        case HouseStructureKind.Bed:
                        case HouseStructureKind.SleepingBag:
                            local.SendModuleAction(target.HouseId, target.TargetId, SleepAction);
                            break;
                        case HouseStructureKind.Workbench:
                            local.SendCraftOpen();
                            break;
                    }

                    // Applies after any module kind, including kinds with no case in the inner
                    // switch.
                    cooldown = 0.8f;
                    break;
            }
        }

        /// <summary>
        /// Returns the F action text for a target, following the same branches as Perform.
        /// </summary>
        private string PromptFor(HouseTarget target)
        {
            switch (target.Kind)
            {
                case HouseTargetKind.Door:
                    if (!target.HasAccess && !target.DoorOpen)
                    {
                        return target.DoorBroken ? "Дверь сломана — проход открыт" : "F — Взломать дверь (лом/топор)";
                    }

                    if (!target.HasAccess)
                    {
                        return "Дверь открыта";
                    }

                    return target.DoorOpen ? "F — Закрыть дверь" : "F — Открыть дверь";
                case HouseTargetKind.Container:
                    return !target.HasAccess ? "Заперто — чужой дом" : $"F — Открыть {ContainerWord(target.ContainerType)}";
                case HouseTargetKind.Barrel:
                    if (!target.HasAccess)
                    {
                        return "Бочка на чужой территории";
                    }

                    // The barrel shows its water against a fixed 10. For example, Water 4 shows
                    // "(4/10)".
                    return target.Water <= 0 ? "Бочка пуста" : $"F — Собрать воду из бочки ({target.Water}/{10})";
                case HouseTargetKind.Stall:
                    // The owner check decides between manage and browse wording.
                    return target.OwnerId == local.PlayerId ? "F — Управление торговой лавкой" : "F — Открыть торговую лавку";
                case HouseTargetKind.Module:
                    if (!target.HasAccess)
                    {
                        return "Чужой дом — модуль недоступен";
                    }

                    if (target.StructureKind == HouseStructureKind.Stove)
                    {
                        if (!target.Lit)
                        {
                            return "F — Растопить печку";
                        }
                        // A lit stove opens the recipe book.
                        return "F — Готовить на печке (рецепты)";
                    }
                    if (target.StructureKind == HouseStructureKind.Bed)
                    {
                        return "F — Лечь спать (точка возврата)";
                    }
                    if (target.StructureKind == HouseStructureKind.SleepingBag)
                    {
                        return "F — Лечь спать (ночлег)";
                    }
                    if (target.StructureKind == HouseStructureKind.Workbench)
                    {
                        return "F — Открыть верстак (крафт и ремонт)";
                    }

                    return "F — Использовать модуль";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Module targets and unknown kinds get an empty subtitle. Door HP is formatted with no
        /// decimals, so 245.6 shows as 246.
        /// </summary>
        private string SubtitleFor(HouseTarget target)
        {
            switch (target.Kind)
            {
                case HouseTargetKind.Door:
                    return $"Укреплённая дверь {Roman(target.DoorTier)}  ·  дом #{target.HouseId}" + (target.DoorBroken ? "  ·  замок сломан" : $"  ·  {target.DoorHp:0} HP");
                case HouseTargetKind.Container:
                    return $"{target.ContainerDisplayName}  ·  дом #{target.HouseId}";
                case HouseTargetKind.Barrel:
                    return "Дождевая бочка — чистая вода";
                case HouseTargetKind.Stall:
                    return $"Уличная лавка  ·  дом #{target.HouseId}";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only "shelf" and "safe" have their own words. Any other value, including null, uses the
        /// crate word.
        /// </summary>
        private static string ContainerWord(string type)
        {
            return type == "shelf" ? "стеллаж" : type == "safe" ? "сейф" : "ящик";
        }

        /// <summary>
        /// Tiers 1 to 3 become Roman numerals. Any other value prints as a plain number, so 4 shows
        /// as "4".
        /// </summary>
        private static string Roman(int tier)
        {
            switch (tier)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                default: return tier.ToString();
            }
        }

        private void SetPrompt(string text, string sub = null)
        {
            if (prompt != null)
            {
                prompt.text = text;
            }

            if (subtitle != null)
            {
                // A missing sub clears the subtitle, so the default one-argument call never leaves
                // stale text.
                subtitle.text = sub ?? string.Empty;
            }
        }

        /// <summary>
        /// Between scans the timer goes negative, then resets to 0.2. Each scan clears the old
        /// claim first, so a failed search leaves claimBuilding null.
        /// </summary>
        private void FindClaimDoorway()
        {
            claimTimer -= Time.unscaledDeltaTime;
            if (claimTimer > 0f)
            {
                return;
            }

            claimTimer = 0.2f;
            claimBuilding = null;
            claimDoorItem = string.Empty;
            if (local == null)
            {
                return;
            }

            Vector3 origin = local.transform.position;
            // Uses the player's position, so the doorway does not have to be under the crosshair.
            if (!houses.TryFindEmptyDoorway(origin, DoorClaimRange, out BuildingRecord record, out int index, out Vector3 _))
            {
                return;
            }

            int houseCount = houses.CountHousesOwnedBy(local.PlayerId);
            int needed = OwnershipService.RequiredDoorTier(houseCount);
            // May return empty when no owned door meets the tier. Update uses that to pick the
            // required-tier prompt instead of the fit prompt.
            string item = FindBestDoor(needed);
            claimBuilding = record;
            claimDoorwayIndex = index;
            claimDoorItem = item;
        }

        /// <summary>
        /// Picks the lowest tier that still meets requiredTier, which saves stronger doors. With
        /// required 2 and doors of tier 3 and tier 2, the result is tier 2. Ties keep the earliest
        /// slot because the comparison is strict.
        /// </summary>
        private string FindBestDoor(int requiredTier)
        {
            string best = string.Empty;
            int bestTier = int.MaxValue;
            for (int slot = 0; slot < InventorySlotCount; slot++)
            {
                string id = local.InventoryItemAt(slot);
                if (string.IsNullOrEmpty(id) || local.InventoryCountAt(slot) <= 0)
                {
                    continue;
                }
                int tier = HouseItems.DoorTierOf(id);
                if (tier >= requiredTier && tier < bestTier)
                {
                    bestTier = tier;
                    best = id;
                }
            }
            return best;
        }

        /// <summary>
        /// A forced item wins while it remains in the inventory. Once it is gone it is cleared, and
        /// the active quick slot decides instead.
        /// </summary>
        private string ResolvePlacementItem()
        {
            if (!string.IsNullOrEmpty(forcedItem))
            {
                if (HasItem(forcedItem))
                {
                    return forcedItem;
                }

                forcedItem = string.Empty;
            }

            InventoryUI inventory = InventoryUI.Instance;
            if (inventory == null)
            {
                return string.Empty;
            }

            int slot = local.QuickSlotAt(inventory.ActiveQuick);
            // A negative index means the active quick slot is not bound to any inventory slot.
            if (slot < 0)
            {
                return string.Empty;
            }

            string item = local.InventoryItemAt(slot);
            if (string.IsNullOrEmpty(item) || local.InventoryCountAt(slot) <= 0)
            {
                return string.Empty;
            }

            return IsPlaceable(item) ? item : string.Empty;
        }

        /// <summary>
        /// A non-placeable id is ignored silently. A missing item shows a toast. Clearing
        /// suppression lets a cancelled item be started again right away.
        /// </summary>
        public void BeginPlacement(string itemId)
        {
            if (!IsPlaceable(itemId))
            {
                return;
            }
            if (!HasItem(itemId))
            {
                ShowToast("Этого предмета нет в инвентаре.");
                return;
            }

            forcedItem = itemId;
            suppressedItem = string.Empty;
            suppressionActive = false;
            ghostYawOffset = 0f;
        }

        /// <summary>
        /// Linear scan that stops at the first slot holding the item with a positive count.
        /// </summary>
        private bool HasItem(string itemId)
        {
            for (int slot = 0; slot < InventorySlotCount; slot++)
            {
                if (local.InventoryItemAt(slot) == itemId && local.InventoryCountAt(slot) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsPlaceable(string itemId)
        {
            return HouseItems.IsContainerItem(itemId) || HouseItems.IsStructureItem(itemId);
        }

        /// <summary>
        /// Places the ghost GhostDistance ahead on the horizontal plane, at the height of the
        /// player's feet.
        /// </summary>
        private void UpdatePlacement(string itemId)
        {
            PlayerController controller = PlayerController.Local;
            if (controller == null || local == null)
            {
                placementValid = false;
                return;
            }

            Camera gaze = controller.PlayerCamera;
            Vector3 forward = gaze != null ? gaze.transform.forward : local.transform.forward;

            forward.y = 0f;
            // Looking straight up or down leaves almost no horizontal component, so the body's
            // forward is used instead.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = local.transform.forward;
            }
            forward.Normalize();

            placementPosition = local.transform.position + forward * GhostDistance;
            placementPosition.y = local.transform.position.y;
            // Rounds to the nearest quarter turn. Yaw 130 plus offset 90 gives 220, which divides
            // to 2.44, rounds to 2, and becomes 180.
            placementYaw = Mathf.Round((local.Yaw + ghostYawOffset) / 90f) * 90f;

            // The non-short-circuit & evaluates both values. Placement is valid only when a house
            // is found and the item fits.
            placementValid = houses.TryFindPlacementHouse(itemId, placementPosition, placementYaw, out placementHouseId, out bool fits) & fits;

            EnsureGhost(itemId);
            if (ghost == null)
            {
                return;
            }
            ghostVisible = true;
            ghost.SetActive(true);
            ghost.transform.position = placementPosition;
            ghost.transform.rotation = Quaternion.Euler(0f, placementYaw, 0f);
            // The material is swapped every frame so the ghost's colour follows placementValid.
            ghostRenderer.sharedMaterial = HouseVisualFactory.Ghost(placementValid);
            ghostRenderer.enabled = true;
        }

        /// <summary>
        /// The mesh is rebuilt only when the item changes. Otherwise the existing ghost is reused.
        /// </summary>
        private void EnsureGhost(string itemId)
        {
            if (ghost != null && ghostItem == itemId)
            {
                return;
            }

            if (ghost != null)
            {
                Destroy(ghost);
            }

            ghostItem = itemId;
            ghost = new GameObject("PlacementGhost");
            // Parented with world position kept. Shadows and light probes are off so the preview
            // does not affect scene lighting.
            ghost.transform.SetParent(houses != null ? houses.transform : transform, true);
            MeshFilter filter = ghost.AddComponent<MeshFilter>();
            filter.sharedMesh = BuildGhostMesh(itemId);
            ghostRenderer = ghost.AddComponent<MeshRenderer>();
            ghostRenderer.sharedMaterial = HouseVisualFactory.Ghost(true);
            ghostRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ghostRenderer.receiveShadows = false;
            ghostRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            // The new ghost stays hidden until UpdatePlacement moves it and marks it visible.
            ghostVisible = false;
        }

        /// <summary>
        /// Containers get a mesh by item id and structures by their kind. Any other item gets null,
        /// which leaves the ghost with no mesh.
        /// </summary>
        private static Mesh BuildGhostMesh(string itemId)
        {
            if (HouseItems.IsContainerItem(itemId))
            {
                return HouseVisualFactory.ContainerBody(itemId);
            }

            if (HouseItems.TryGetStructure(itemId, out HouseStructureKind kind, out Vec3 _))
            {
                return HouseVisualFactory.StructureBody(kind);
            }

            return null;
        }

        private void ConfirmPlacement(string itemId)
        {
            // A house id of 0 or less means no house was found, so the request is refused locally
            // with a toast.
            if (!placementValid || placementHouseId <= 0)
            {
                ShowToast("Красная зона: предмет нельзя поставить здесь.");
                return;
            }

            local.SendPlaceHouseItem(placementHouseId, itemId, placementPosition, placementYaw);
            cooldown = 0.45f;
            // After a placement the quick slot decides the item again, so a forced item does not
            // repeat.
            forcedItem = string.Empty;
        }

        private void CancelPlacement(string itemId)
        {
            forcedItem = string.Empty;
            // Marks this item as suppressed so the next Update does not resolve it straight back
            // into placement.
            suppressedItem = itemId;
            suppressionActive = true;
            // A cancelled placement must not leave its wireframe hanging in the world —
            // otherwise it reads as if the furniture had already been placed.
            HideGhost();
        }

        /// <summary>
        /// Only deactivates the ghost. The object is kept and reused by EnsureGhost.
        /// </summary>
        private void HideGhost()
        {
            if (ghost != null && ghostVisible)
            {
                ghostVisible = false;
                ghost.SetActive(false);
            }
        }

        /// <summary>
        /// Any open chat, menu, settings, inventory, trade, crafting or info panel blocks house
        /// input, so F and the mouse go to that UI instead.
        /// </summary>
        private static bool IsBlocked()
        {
            if (ChatUI.Instance != null && ChatUI.Instance.IsOpen)
            {
                return true;
            }

            if (PauseMenuUI.IsOpen || SettingsPanel.AnyOpen)
            {
                return true;
            }

            if (InventoryUI.IsOpen || ContainerWindowUI.IsOpen || StallWindowUI.IsOpen || TradeWindowUI.IsOpen)
            {
                return true;
            }

            if (CraftingUI.IsOpen)
            {
                return true;
            }

            if (FactionPanelUI.IsOpen || RadioPanelUI.IsOpen || NoteReaderUI.IsOpen || QuestPanelUI.IsOpen)
            {
                return true;
            }

            return false;
        }
    }
}
