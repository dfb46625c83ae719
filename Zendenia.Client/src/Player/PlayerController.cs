/*
 * Drives the local player from keyboard and mouse. Each frame it reads input, steps CharacterMover
 * against the world collision grid, writes the predicted position to the networked player, and
 * sends input messages to the server. Server corrections arriving through PlayerNet are blended in
 * or snapped, depending on drift. Death, or a gap of more than 3, restarts prediction from the
 * server position. The controller owns a head transform and a PlayerCameraRig, feeds them and the
 * humanoid visual with speed and grounded state, and frees the cursor and ignores input while any
 * UI panel is open.
 */
using Mirror;
using Zendenia.Client.Bootstrap;
using Zendenia.Client.Houses;
using Zendenia.Client.World;
using Zendenia.Core.Combat;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;
using Zendenia.Core.World;
using Zendenia.Client.UI;
using Zendenia.Net.Adapters;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zendenia.Client.Player
{
    public sealed class PlayerController : MonoBehaviour
    {
        /// <summary>
        /// Eye height while crouched; the standing height is 1.62, used in Initialize, Simulate and
        /// the eyeHeight field.
        /// </summary>
        private const float CrouchEyeHeight = 1.12f;
        /// <summary>
        /// Input is sent at least every 0.05 s, about 20 times a second, and sooner when it
        /// changes.
        /// </summary>
        private const float SendInterval = 0.05f;

        private PlayerNet net;
        private PlayerCameraRig rig;
        private HumanoidRig visualRig;
        private Transform head;
        /// <summary>
        /// The predicted movement state; resets replace it wholesale through MoveState.At.
        /// </summary>
        private MoveState state;
        private float yaw;
        private float pitch;
        private float sendTimer;
        /// <summary>
        /// The values last sent, compared in Simulate to decide whether a message is due early.
        /// </summary>
        private Vector2 lastSentMove;
        private bool lastSentRun;
        private bool lastSentCrouch;
        /// <summary>
        /// Set on each dead frame and cleared by HandleAuthoritativeReset on the first frame alive
        /// again.
        /// </summary>
        private bool wasDead;

        /// <summary>
        /// Set by Initialize; cleared only by the OnDestroy of the instance it points to.
        /// </summary>
        public static PlayerController Local { get; private set; }
        public bool IsThirdPerson => rig != null && rig.ThirdPerson;
        public Camera PlayerCamera => rig != null ? rig.Camera : null;
        public float PlanarSpeed => new Vector2(state.Velocity.X, state.Velocity.Z).magnitude;
        public float Yaw => yaw;
        public float Pitch => pitch;
        public bool Grounded => state.Grounded;
        public bool IsCrouching { get; private set; }

        /// <summary>Трансформ, к которому привязан оружейный вид от первого лица.</summary>
        public Transform WeaponHand => PlayerCamera != null ? PlayerCamera.transform : null;

        /// <summary>
        /// Оружейная модель в руке не используется.
        /// </summary>
        public bool HandHeldWeapon => false;

        /// <summary>
        /// The controller is a child of the player root. Initialize runs before this returns, so
        /// Local and the camera exist by then.
        /// </summary>
        public static PlayerController Attach(PlayerNet player)
        {
            GameObject go = new GameObject("PlayerController");
            go.transform.SetParent(player.transform, false);
            PlayerController controller = go.AddComponent<PlayerController>();
            controller.Initialize(player);
            return controller;
        }

        /// <summary>
        /// Order matters here: head must exist before PlayerCameraRig.Create. Local and rig must be
        /// set before CreateVisual, which reads Local.IsThirdPerson for the local visual.
        /// </summary>
        private void Initialize(PlayerNet player)
        {
            net = player;
            Local = this;

            GameObject headObject = new GameObject("Head");
            headObject.transform.SetParent(player.transform, false);
            headObject.transform.localPosition = new Vector3(0, 1.62f, 0);
            head = headObject.transform;
            // Prediction starts from the player's current transform and assumes the player is
            // grounded.
            state = MoveState.At(PlayerNet.ToVec3(player.transform.position));
            state.Grounded = true;
            yaw = player.transform.eulerAngles.y;

            rig = PlayerCameraRig.Create(head);
            // CameraMode 1 means third person; any other value gives first person. Snap then
            // places the camera with no transition.
            rig.SetThirdPerson(ClientProfile.Data.CameraMode == 1);
            rig.Snap();
            PlayerVisualFactory.CreateVisual(player.transform, true);
            visualRig = PlayerVisualFactory.GetRig(player.transform);
            PlayerVisualFactory.SetFirstPersonView(player.transform, !rig.ThirdPerson);

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            player.SendInventoryRequest();
            player.SendWorldItemsRequest();
        }

        /// <summary>
        /// The rig is a separate root object, so it is not destroyed with this one and must be
        /// removed here; the cursor is also handed back.
        /// </summary>
        private void OnDestroy()
        {
            if (Local == this)
            {
                Local = null;
            }

            if (rig != null)
            {
                Destroy(rig.gameObject);
            }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Update()
        {
            UpdateFlat();
        }

        /// <summary>
        /// Мёртвый игрок не ходит: пока игрок мёртв, управление заморожено,
        /// а курсор освобождён.
        /// </summary>
        private bool HandleDeadState()
        {
            // While dead, the caller returns before Simulate, so no movement is predicted and no
            // input is sent.
            if (!net.IsDead)
            {
                return false;
            }

            wasDead = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return true;
        }

        /// <summary>
        /// После смерти или при расхождении с серверной позицией больше 3 м
        /// движение начинается заново с позиции сервера.
        /// </summary>
        private void HandleAuthoritativeReset()
        {
            // The first frame after death always restarts from the server position, whatever the
            // distance.
            if (wasDead)
            {
                wasDead = false;
                state = MoveState.At(PlayerNet.ToVec3(net.transform.position));
                rig?.Snap();
                return;
            }

            // Simulate writes the predicted position to net.transform each frame, so a gap over 3
            // here means the transform was moved between frames outside this method.
            if (Vector3.Distance(PlayerNet.ToVector3(state.Position), net.transform.position) <= 3f)
            {
                return;
            }

            state = MoveState.At(PlayerNet.ToVec3(net.transform.position));
            rig?.Snap();
        }

        /// <summary>
        /// True while the chat, any listed window or a pending party invite is open.
        /// </summary>
        private static bool IsInputBlocked()
        {
            return (ChatUI.Instance != null && ChatUI.Instance.IsOpen)
                   || PauseMenuUI.IsOpen || SettingsPanel.AnyOpen || InventoryUI.IsOpen
                   || ContainerWindowUI.IsOpen || StallWindowUI.IsOpen || TradeWindowUI.IsOpen
                   || PartyUI.HasPendingInvite || CraftingUI.IsOpen
                   || FactionPanelUI.IsOpen || RadioPanelUI.IsOpen || NoteReaderUI.IsOpen;
        }

        private void Simulate(float moveX, float moveZ, bool run, bool jump, float up, bool crouch)
        {
            MoveInput input = new MoveInput
            {
                MoveX = moveX,
                MoveZ = moveZ,
                Run = run,
                Jump = jump,
                Yaw = yaw,
                Fly = net.Flying,
                Up = up,
                Crouch = crouch
            };
            // The grid is refreshed before CharacterMover reads it, as the camera rig does before
            // its raycast.
            GameWorld.Collision.RebuildIfDirty();
            state = CharacterMover.Step(state, input, net.MovementSettings,
                GameWorld.Collision.Grid, 0, Time.deltaTime);
            // The controller and the player root both get the predicted position; the root turns
            // only by yaw, and pitch goes to the head.
            transform.position = PlayerNet.ToVector3(state.Position);
            net.transform.position = PlayerNet.ToVector3(state.Position);
            net.transform.rotation = Quaternion.Euler(0, yaw, 0);

            if (head != null)
            {
                // Eye height approaches its target at rate 12, which is about 18% of the gap per
                // frame at 60 fps.
                float targetEyeHeight = crouch ? CrouchEyeHeight : 1.62f;
                // Плавный переход в позу, чтобы не было скачка камеры.
                eyeHeight = Mathf.Lerp(eyeHeight, targetEyeHeight,
                    1 - Mathf.Exp(-12 * Time.deltaTime));
                head.localPosition = new Vector3(0, eyeHeight, 0);
                // Pitch sits on the head's local rotation; the head inherits yaw from the player
                // root.
                head.localRotation = Quaternion.Euler(pitch, 0, 0);
            }
            IsCrouching = crouch;

            float planarSpeed = new Vector2(state.Velocity.X, state.Velocity.Z).magnitude;
            rig?.SetMovementSpeed(planarSpeed, state.Grounded);
            if (visualRig != null)
            {
                visualRig.SetMotion(planarSpeed, state.Grounded, crouch);
            }

            sendTimer += Time.deltaTime;
            Vector2 move = new Vector2(moveX, moveZ);
            // A move change over 0.02 squared (about 0.14 in length), a run or crouch change, or
            // any jump forces an immediate send. Pressing W from rest gives a difference of 1, so
            // it is sent that frame.
            bool changed = (move - lastSentMove).sqrMagnitude > 0.02f ||
                      run != lastSentRun || crouch != lastSentCrouch || jump;
            if (sendTimer >= SendInterval || changed)
            {
                sendTimer = 0;
                lastSentMove = move;
                lastSentRun = run;
                lastSentCrouch = crouch;
                // Bit flags: 1 run, 2 jump, 4 fly up, 8 fly down, 16 crouch; up and down are set
                // only while flying.
                byte flags = 0;
                if (run)
                {
                    flags |= 1;
                }
                if (jump)
                {
                    flags |= 2;
                }
                if (net.Flying && up > 0.5f)
                {
                    flags |= 4;
                }
                if (net.Flying && up < -0.5f)
                {
                    flags |= 8;
                }
                if (crouch)
                {
                    flags |= 16;
                }
                net.SendInput(move, yaw, pitch, flags);
            }

            // The player counts as idle when no movement key is held, which loosens the grounded
            // correction threshold.
            ApplyCorrection(moveX == 0 && moveZ == 0);

            // Below -20 the player is put back at the spawn X and Z at height 0.2, and the camera
            // is snapped.
            if (transform.position.y < -20)
            {
                state.Position = new Vec3(GameWorld.SpawnPoint.X, 0.2f, GameWorld.SpawnPoint.Z);
                net.transform.position = PlayerNet.ToVector3(state.Position);
                rig?.Snap();
            }
        }

        /// <summary>
        /// Only horizontal drift is measured. Grounded, soft correction starts above 0.6 when
        /// moving or 1.2 when idle and snaps above 3; airborne, it starts above 2 and snaps above
        /// 6. A pending correction is consumed even when drift is under the threshold.
        /// </summary>
        private void ApplyCorrection(bool idle)
        {
            if (!net.HasCorrection)
            {
                return;
            }

            Vector3 authoritative = net.AuthoritativePosition;
            float drift = Vector2.Distance(
                new Vector2(transform.position.x, transform.position.z),
                new Vector2(authoritative.x, authoritative.z));
            bool airborne = !state.Grounded;
            float threshold = airborne ? 2 : (idle ? 1.2f : 0.6f);
            float hardCatchup = airborne ? 6 : 3;

            if (drift > hardCatchup)
            {
                state.Position = PlayerNet.ToVec3(authoritative);
                net.transform.position = authoritative;
                rig?.Snap();
            }
            else if (drift > threshold)
            {
                Vec3 target = PlayerNet.ToVec3(authoritative);
                // A soft pull takes about 8% of the gap per frame at 60 fps when grounded, and
                // half that airborne.
                float strength = 1 - Mathf.Exp((airborne ? -2.5f : -5f) * Time.deltaTime);
                float y = state.Position.Y;
                state.Position = Vec3.Lerp(state.Position, target, strength);
                // Height is kept from prediction, so a soft correction never fights local gravity
                // or jumps.
                state.Position.Y = y;
                net.transform.position = PlayerNet.ToVector3(state.Position);
            }
            net.ConsumeCorrection();
        }

        /// <summary>Обычное управление: WASD, Space, мышь.</summary>
        private void UpdateFlat()
        {
            if (net == null)
            {
                return;
            }

            // A dead frame returns before the reset check, so the post-death restart happens on
            // the first frame alive.
            if (HandleDeadState())
            {
                return;
            }
            HandleAuthoritativeReset();

            // With no keyboard nothing is simulated or sent this frame, though a reset may already
            // have run.
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (keyboard == null)
            {
                return;
            }

            bool inputBlocked = IsInputBlocked();
            if (inputBlocked)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                if (mouse != null)
                {
                    // The raw delta is scaled by 0.11 and the user setting: 10 pixels at setting 1
                    // turn the view 1.1 degrees. Yaw is unbounded, and pitch stays within ±85.
                    Vector2 delta = mouse.delta.ReadValue() * sensitivity * GameSettings.MouseSensitivity;
                    yaw += delta.x;
                    pitch = Mathf.Clamp(pitch - delta.y, -85, 85);
                }
            }

            if (keyboard.vKey.wasPressedThisFrame && !inputBlocked)
            {
                ToggleCamera();
            }

            if (keyboard.eKey.wasPressedThisFrame && !inputBlocked)
            {
                TryPickup();
            }

            if (!inputBlocked)
            {
                HandleCombatInput(keyboard, mouse);
            }

            // While blocked, Simulate still runs with zero input, so gravity and corrections
            // continue and input messages keep being sent.
            float moveX = 0;
            float moveZ = 0;
            bool run = false;
            bool jump = false;
            float up = 0;
            if (!inputBlocked)
            {
                if (keyboard.aKey.isPressed)
                {
                    moveX -= 1;
                }
                if (keyboard.dKey.isPressed)
                {
                    moveX += 1;
                }
                if (keyboard.sKey.isPressed)
                {
                    moveZ -= 1;
                }
                if (keyboard.wKey.isPressed)
                {
                    moveZ += 1;
                }

                run = keyboard.leftShiftKey.isPressed;
                // Jump fires only on the frame Space goes down; while flying, holding Space also
                // drives up.
                jump = keyboard.spaceKey.wasPressedThisFrame;
                if (net.Flying)
                {
                    // While flying, Space rises and left Ctrl descends; Space wins if both are
                    // held.
                    up = keyboard.spaceKey.isPressed ? 1 : keyboard.leftCtrlKey.isPressed ? -1 : 0;
                }
            }

            // Either Ctrl key crouches, but not while flying, where left Ctrl means descend.
            bool crouch = !inputBlocked && !net.Flying &&
                          (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed);

            Simulate(moveX, moveZ, run, jump, up, crouch);
        }

        /// <summary>
        /// Also persists the mode, so the next Initialize restores it.
        /// </summary>
        public void ToggleCamera()
        {
            if (rig == null)
            {
                return;
            }

            rig.Toggle();
            PlayerVisualFactory.SetFirstPersonView(net.transform, !rig.ThirdPerson);
            ClientProfile.Data.CameraMode = rig.ThirdPerson ? 1 : 0;
            ClientProfile.Save();
        }

        /// <summary>
        /// C opens crafting and ends combat handling for the frame; during house placement, attack
        /// and reload are skipped entirely.
        /// </summary>
        private void HandleCombatInput(Keyboard keyboard, Mouse mouse)
        {
            if (net == null)
            {
                return;
            }

            if (keyboard.cKey.wasPressedThisFrame && !HouseInteraction.IsPlacementActive)
            {
                net.SendCraftOpen();
                return;
            }

            if (HouseInteraction.IsPlacementActive)
            {
                return;
            }

            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                // With a flashlight in the active slot, a left click only toggles the light
                // locally and sends no attack.
                if (IsFlashlightHeld())
                {
                    ToggleLocalFlashlight();
                }
                else
                {
                    net.SendAttack(ActiveQuickIndex(), yaw, pitch);
                }
            }

            if (keyboard.rKey.wasPressedThisFrame && IsRangedHeld())
            {
                net.SendReload(ActiveQuickIndex());
            }
        }

        /// <summary>
        /// Falls back to slot 0 when there is no inventory UI.
        /// </summary>
        private static int ActiveQuickIndex()
        {
            return InventoryUI.Instance != null ? InventoryUI.Instance.ActiveQuick : 0;
        }

        private bool IsFlashlightHeld()
        {
            if (net == null)
            {
                return false;
            }
            // A negative result means the quick slot is empty.
            int invIndex = net.QuickSlotAt(ActiveQuickIndex());
            return invIndex >= 0 && net.InventoryItemAt(invIndex) == "flashlight";
        }

        private bool IsRangedHeld()
        {
            if (net == null)
            {
                return false;
            }
            int invIndex = net.QuickSlotAt(ActiveQuickIndex());
            return invIndex >= 0 && WeaponCatalog.IsRanged(net.InventoryItemAt(invIndex));
        }

        /// <summary>
        /// Prefers the shared local view model and falls back to the one on the player object.
        /// </summary>
        private void ToggleLocalFlashlight()
        {
            WeaponViewModel weapon = WeaponViewModel.Local;
            if (weapon == null && net != null)
            {
                weapon = net.GetComponent<WeaponViewModel>();
            }
            weapon?.ToggleFlashlight();
        }

        /// <summary>
        /// The look ray starts at the camera, so in third person it starts behind the shoulder.
        /// Only the target's netId is sent.
        /// </summary>
        private bool TryPickup()
        {
            WorldItemViewManager views = WorldItemViewManager.Instance;
            Camera cam = PlayerCamera;
            if (views == null || cam == null || net == null)
            {
                return false;
            }

            Vector3 origin = cam.transform.position;
            Vector3 dir = cam.transform.forward;
            if (!views.TryGetLookTarget(origin, dir, out uint netId, out _, out _))
            {
                return false;
            }

            net.SendPickupItem(netId);
            return true;
        }

        /// <summary>
        /// Starts at standing height; Simulate eases it toward the crouch or standing target.
        /// </summary>
        private float eyeHeight = 1.62f;
        /// <summary>
        /// Base mouse scale, multiplied by GameSettings.MouseSensitivity.
        /// </summary>
        private float sensitivity = 0.11f;
    }
}
