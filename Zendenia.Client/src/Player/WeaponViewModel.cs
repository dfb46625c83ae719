/*
 * Shows the item a player holds and animates it. Attach adds one instance per networked player.
 * Each frame, Update resolves the held item: the local player's quick slot, or the synced held
 * item for other players. It rebuilds a model under a pivot on the rig's hand and, for the local
 * player, a first-person model under the controller's weapon hand, then layers bob, swing, recoil,
 * reload and muzzle flash on top. Combat events reach an instance through the static Broadcast,
 * which matches the attacker's player id against a registry of live instances.
 */
using Mirror;
using Zendenia.Client.UI;
using Zendenia.Core.Combat;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Client.Player
{
    public sealed class WeaponViewModel : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach only for the local player and cleared in OnDestroy, so it is null until
        /// the local player has been attached.
        /// </summary>
        public static WeaponViewModel Local { get; private set; }
        /// <summary>
        /// Reports the last built item, which can trail ResolveWeapon by one frame; empty means
        /// nothing is held.
        /// </summary>
        public string WeaponId => builtWeapon;

        /// <summary>
        /// Registry that Broadcast searches; entries join in Awake and leave in OnDestroy.
        /// </summary>
        private static readonly System.Collections.Generic.List<WeaponViewModel> Instances = new System.Collections.Generic.List<WeaponViewModel>(8);
        private PlayerNet net;
        private HumanoidRig rig;
        private Transform handPivot;
        private GameObject handModel;
        private GameObject fpModel;
        private GameObject handMuzzle;
        private GameObject fpMuzzle;
        private Light handFlashlight;
        private Light fpFlashlight;
        private bool flashlightOn;
        private AudioSource audioSource;
        /// <summary>
        /// Empty means no item; Update compares it with ResolveWeapon to decide when to rebuild.
        /// </summary>
        private string builtWeapon = string.Empty;
        /// <summary>
        /// Rest poses that each Animate frame starts from; set by EnsureHandPivot,
        /// EnableRemoteVrHand, DisableRemoteVrHand and BuildFirstPersonModel.
        /// </summary>
        private Vector3 handBasePosition;
        private Quaternion handBaseRotation;
        private Vector3 fpBasePosition;
        private Quaternion fpBaseRotation;
        /// <summary>
        /// swing, recoil and reload run from 1 down to 0 as normalized progress, while flash counts
        /// down in seconds.
        /// </summary>
        private float swing;
        private float swingDuration = 0.42f;
        private float recoil;
        private float flash;
        private float reload;
        private float reloadDuration = 1f;
        private float noiseCooldown;
        private float bobTime;
        /// <summary>
        /// Generated on first use and then shared by every instance.
        /// </summary>
        private static AudioClip shotClip;
        private static AudioClip meleeClip;

        /// <summary>
        /// A second call for the same player returns the existing component unchanged. AddComponent
        /// runs Awake at once, so the view is registered before net is assigned, and Update returns
        /// early while net is null. The local player's audio is 2D (spatialBlend 0); other players'
        /// audio is 3D with linear falloff between 2 and 40 units.
        /// </summary>
        public static WeaponViewModel Attach(PlayerNet player)
        {
            if (player == null) return null;
            var existing = player.GetComponent<WeaponViewModel>();
            if (existing != null) return existing;
            var view = player.gameObject.AddComponent<WeaponViewModel>();
            view.net = player;
            if (player.isLocalPlayer) Local = view;
            view.audioSource = player.gameObject.AddComponent<AudioSource>();
            view.audioSource.playOnAwake = false;
            view.audioSource.spatialBlend = player.isLocalPlayer ? 0f : 1f;
            view.audioSource.minDistance = 2f;
            view.audioSource.maxDistance = 40f;
            view.audioSource.rolloffMode = AudioRolloffMode.Linear;
            if (player.GetComponent<VrRemoteHandsView>() == null) player.gameObject.AddComponent<VrRemoteHandsView>();
            return view;
        }

        /// <summary>
        /// The loop stops at the first instance whose player id equals the attacker, so at most one
        /// view plays the effect.
        /// </summary>
        public static void Broadcast(CombatEventMessage message)
        {
            for (var i = 0; i < Instances.Count; i++)
            {
                var view = Instances[i];
                if (view != null && view.net != null && view.net.PlayerId == message.AttackerId)
                {
                    view.PlayEffect(message);
                    return;
                }
            }
        }

        private void Awake()
        {
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        /// <summary>
        /// The models hang under the rig pivot and the controller's weapon hand, not under this
        /// component, so they are destroyed here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            Instances.Remove(this);
            if (Local == this) Local = null;
            if (handModel != null) Destroy(handModel);
            if (fpModel != null) Destroy(fpModel);
        }

        /// <summary>
        /// Compares against the built item, so it turns true only after Update has rebuilt for the
        /// flashlight.
        /// </summary>
        public bool IsFlashlight => builtWeapon == "flashlight";

        /// <summary>
        /// The flag outlives rebuilds because CreateFlashlightLight starts each new light in the
        /// current state.
        /// </summary>
        public void ToggleFlashlight()
        {
            if (!IsFlashlight) return;
            flashlightOn = !flashlightOn;
            if (handFlashlight != null) handFlashlight.enabled = flashlightOn;
            if (fpFlashlight != null) fpFlashlight.enabled = flashlightOn;
        }

        private void Update()
        {
            // The rig is looked up lazily because it may not exist yet when the view is attached.
            if (net == null) return;
            if (rig == null) rig = PlayerVisualFactory.GetRig(net.transform);
            // True only on the frame the pivot is created.
            var handReady = EnsureHandPivot();
            var weapon = ResolveWeapon();
            if (weapon != builtWeapon)
            {
                Rebuild(weapon);
            }
            else if (handReady && handModel == null && !string.IsNullOrEmpty(builtWeapon))
            {
                // Covers an item resolved before the rig existed: builtWeapon was set, but there
                // was no pivot to hang the hand model on. The item is rebuilt once the pivot
                // appears.
                Rebuild(builtWeapon);
            }
            // Builds the first-person model late if PlayerController.Local was missing when
            // Rebuild ran.
            EnsureFirstPersonModel();
            Animate(Time.deltaTime);
        }

        /// <summary>
        /// For the local player, the inventory UI's active quick slot takes precedence over the
        /// networked one, and a negative index means the slot is empty. Other players use the
        /// synchronised HeldItem, with null mapped to empty.
        /// </summary>
        private string ResolveWeapon()
        {
            if (net == null) return string.Empty;
            if (net.isLocalPlayer)
            {
                var slot = InventoryUI.Instance != null ? InventoryUI.Instance.ActiveQuick : net.ActiveQuick;
                var idx = net.QuickSlotAt(slot);
                if (idx < 0) return string.Empty;
                var item = net.InventoryItemAt(idx);
                if (!string.IsNullOrEmpty(item)) return item;
                return string.Empty;
            }
            return net.HeldItem ?? string.Empty;
        }

        /// <summary>
        /// Returns false both when a pivot already exists and when one cannot be made yet, so the
        /// result only signals creation. Falls back to the torso when the rig has no right hand,
        /// and tilts the pivot 90 degrees about X.
        /// </summary>
        private bool EnsureHandPivot()
        {
            if (handPivot != null || rig == null) return false;
            var hand = rig.RightHand != null ? rig.RightHand : rig.Torso;
            if (hand == null) return false;
            var pivot = new GameObject("WeaponPivot");
            pivot.transform.SetParent(hand, false);
            handPivot = pivot.transform;
            handBasePosition = Vector3.zero;
            handBaseRotation = Quaternion.Euler(90f, 0f, 0f);
            handPivot.localPosition = handBasePosition;
            handPivot.localRotation = handBaseRotation;
            return true;
        }

        /// <summary>
        /// Moves the existing pivot onto a tracked hand with a small offset; the hand model follows
        /// because it is the pivot's child. Does nothing before the pivot exists or if it is
        /// already there.
        /// </summary>
        public void EnableRemoteVrHand(Transform hand)
        {
            if (hand == null || handPivot == null || handPivot.parent == hand) return;
            handPivot.SetParent(hand, false);
            handBasePosition = new Vector3(0f, -0.02f, 0.06f);
            handBaseRotation = Quaternion.Euler(-4f, 0f, 0f);
            handPivot.localPosition = handBasePosition;
            handPivot.localRotation = handBaseRotation;
        }

        /// <summary>
        /// Restores the same parent and rest pose that EnsureHandPivot uses, so the two must be
        /// kept in step.
        /// </summary>
        public void DisableRemoteVrHand()
        {
            if (handPivot == null || rig == null) return;
            var desired = rig.RightHand != null ? rig.RightHand : rig.Torso;
            if (desired == null || handPivot.parent == desired) return;
            handPivot.SetParent(desired, false);
            handBasePosition = Vector3.zero;
            handBaseRotation = Quaternion.Euler(90f, 0f, 0f);
            handPivot.localPosition = handBasePosition;
            handPivot.localRotation = handBaseRotation;
        }

        private void EnsureFirstPersonModel()
        {
            // Only the local player gets a first-person model.
            if (!net.isLocalPlayer) return;
            if (fpModel != null) return;
            if (string.IsNullOrEmpty(builtWeapon)) return;
            if (PlayerController.Local == null) return;
            fpModel = BuildFirstPersonModel();
            if (fpModel == null) return;
            fpMuzzle = fpModel.transform.Find("Muzzle")?.gameObject;
            ApplyMuzzleFlash(fpMuzzle, false);
            // Rebuild creates flashlight lights only in its own pass, so a model built here needs
            // its own light.
            if (builtWeapon == "flashlight") fpFlashlight = CreateFlashlightLight(fpModel);
        }

        /// <summary>
        /// Chooses between two rest poses: close offsets when the controller holds the weapon in
        /// hand, or further forward and right otherwise. Items that WeaponCatalog.IsWeapon accepts
        /// get the larger scale, for example 0.9 against 0.72 in the second case. The pose is
        /// stored so Animate can add bob and recoil to it.
        /// </summary>
        private GameObject BuildFirstPersonModel()
        {
            var controller = PlayerController.Local;
            if (controller == null) return null;
            var hand = controller.WeaponHand;
            if (hand == null) return null;
            var model = HeldItemModelFactory.Build(builtWeapon, hand, "FirstPersonWeapon");
            if (model == null) return null;
            var ranged = WeaponCatalog.IsWeapon(builtWeapon);
            if (controller.HandHeldWeapon)
            {
                fpBasePosition = ranged ? new Vector3(0f, -0.018f, 0.055f) : new Vector3(0f, -0.03f, 0.045f);
                fpBaseRotation = ranged ? Quaternion.Euler(-4f, 0f, 0f) : Quaternion.Euler(-12f, 10f, 0f);
                model.transform.localScale = Vector3.one * (ranged ? 0.8f : 0.65f);
            }
            else
            {
                fpBasePosition = ranged ? new Vector3(0.24f, -0.2f, 0.45f) : new Vector3(0.2f, -0.15f, 0.36f);
                fpBaseRotation = ranged ? Quaternion.Euler(2f, -4f, 0f) : Quaternion.Euler(-6f, 6f, 0f);
                model.transform.localScale = Vector3.one * (ranged ? 0.9f : 0.72f);
            }
            model.transform.localPosition = fpBasePosition;
            model.transform.localRotation = fpBaseRotation;
            return model;
        }

        /// <summary>
        /// Clears animation state first, so a swing or reload from the previous item does not carry
        /// onto the new one. It also drops every reference to the old models, muzzles and lights.
        /// An empty id leaves the player empty-handed.
        /// </summary>
        private void Rebuild(string weaponId)
        {
            builtWeapon = weaponId;
            swing = 0f;
            recoil = 0f;
            flash = 0f;
            reload = 0f;
            if (handModel != null) Destroy(handModel);
            if (fpModel != null) Destroy(fpModel);
            handModel = null;
            fpModel = null;
            handMuzzle = null;
            fpMuzzle = null;
            handFlashlight = null;
            fpFlashlight = null;
            if (string.IsNullOrEmpty(weaponId)) return;
            if (handPivot != null)
            {
                handModel = HeldItemModelFactory.Build(weaponId, handPivot, "Weapon");
                if (handModel != null)
                {
                    var ranged = WeaponCatalog.IsWeapon(weaponId);
                    // Non-weapon items get a small offset and tilt in the hand, while weapons sit
                    // at the pivot origin.
                    handModel.transform.localPosition = ranged ? Vector3.zero : new Vector3(-0.04f, -0.02f, 0f);
                    handModel.transform.localRotation = ranged ? Quaternion.identity : Quaternion.Euler(-10f, 8f, 0f);
                    handMuzzle = handModel.transform.Find("Muzzle")?.gameObject;
                    ApplyMuzzleFlash(handMuzzle, false);
                }
            }

            if (net.isLocalPlayer)
            {
                fpModel = BuildFirstPersonModel();
                if (fpModel != null)
                {
                    fpMuzzle = fpModel.transform.Find("Muzzle")?.gameObject;
                    ApplyMuzzleFlash(fpMuzzle, false);
                }
            }

            // Flashlight beams are created only for the local player; other players show the model
            // without a light.
            if (net.isLocalPlayer && weaponId == "flashlight")
            {
                if (handModel != null) handFlashlight = CreateFlashlightLight(handModel);
                if (fpModel != null) fpFlashlight = CreateFlashlightLight(fpModel);
            }
        }

        /// <summary>
        /// The spot sits 0.3 units along the model's forward axis, casts no shadows, and starts
        /// enabled only if flashlightOn is already set.
        /// </summary>
        private Light CreateFlashlightLight(GameObject model)
        {
            var beamGo = new GameObject("FlashlightBeam");
            beamGo.transform.SetParent(model.transform, false);
            beamGo.transform.localPosition = new Vector3(0f, 0f, 0.3f);
            beamGo.transform.localRotation = Quaternion.identity;
            var light = beamGo.AddComponent<Light>();
            light.type = LightType.Spot;
            light.range = 35f;
            light.spotAngle = 52f;
            light.intensity = 2.4f;
            light.color = new Color(1f, 0.96f, 0.84f);
            light.shadows = LightShadows.None;
            light.enabled = flashlightOn;
            return light;
        }

        /// <summary>
        /// Kind 2 starts a reload and Kind 0 a melee swing. Any other kind is a shot, which is
        /// ignored unless the built item is a weapon in WeaponCatalog. A shot sets recoil and shows
        /// both muzzle flashes for 0.055 seconds.
        /// </summary>
        private void PlayEffect(CombatEventMessage message)
        {
            if (message.Kind == 2)
            {
                StartReload(message);
                return;
            }
            var melee = message.Kind == 0;
            if (!melee && !WeaponCatalog.IsWeapon(builtWeapon)) return;
            swingDuration = melee ? 0.38f : 0.22f;
            if (melee) swing = 1f;
            else
            {
                recoil = 1f;
                flash = 0.055f;
                ApplyMuzzleFlash(handMuzzle, true);
                ApplyMuzzleFlash(fpMuzzle, true);
            }
            if (audioSource != null)
            {
                var clip = melee ? MeleeClip() : ShotClip();
                if (clip != null) audioSource.PlayOneShot(clip, melee ? 0.55f : 0.85f);
            }
        }

        private void StartReload(CombatEventMessage message)
        {
            // Ignored for non-ranged items and for events naming a different weapon; an empty
            // WeaponId matches any weapon. The duration is floored at 0.25 seconds, so a message
            // with 0.1 gives a 0.25-second reload. Swing, recoil and flash are cancelled so they
            // do not mix with the reload pose.
            if (!WeaponCatalog.IsRanged(builtWeapon)) return;
            if (!string.IsNullOrEmpty(message.WeaponId) && message.WeaponId != builtWeapon) return;
            reloadDuration = Mathf.Max(0.25f, message.Duration);
            reload = 1f;
            swing = 0f;
            recoil = 0f;
            flash = 0f;
            ApplyMuzzleFlash(handMuzzle, false);
            ApplyMuzzleFlash(fpMuzzle, false);
        }

        /// <summary>
        /// Steps run in a fixed order, and later ones overwrite earlier ones: rest pose plus bob,
        /// then swing, then recoil, then reload. With swing and recoil both active the pivot shows
        /// only the recoil rotation, and a reload overrides both.
        /// </summary>
        private void Animate(float delta)
        {
            var controller = PlayerController.Local;
            // Other players always count as third person, and the movement values below come from
            // PlayerController.Local for every view.
            var thirdPerson = controller == null || controller.IsThirdPerson || !net.isLocalPlayer;
            var planarSpeed = controller != null ? controller.PlanarSpeed : 0f;
            var grounded = controller == null || controller.Grounded;
            var crouched = controller != null && controller.IsCrouching;
            var handHeld = controller != null && controller.HandHeldWeapon;
            // Bob phase speeds up with movement: at 2.1 units per second it advances 3 + 2.1 ×
            // 1.15 ≈ 5.4 radians per second. The amount is speed / 4.2 clamped to 1, so 2.1 gives
            // 0.5, or 0.3 while crouched. It is zero when the weapon is hand-held or the player is
            // airborne.
            bobTime += delta * (3f + planarSpeed * 1.15f);
            var bobAmount = handHeld || !grounded ? 0f : Mathf.Clamp01(planarSpeed / 4.2f);
            if (crouched) bobAmount *= 0.6f;
            var bobPosition = new Vector3(
                Mathf.Sin(bobTime) * 0.014f * bobAmount,
                Mathf.Abs(Mathf.Cos(bobTime)) * 0.01f * bobAmount - (crouched ? 0.02f : 0f),
                0f);
            // The hand model gets three quarters of the bob that the first-person model gets.
            var thirdPersonHandPosition = handBasePosition + bobPosition * 0.75f;
            var firstPersonPosition = fpBasePosition + bobPosition;
            if (handPivot != null)
            {
                handPivot.localPosition = thirdPersonHandPosition;
                handPivot.localRotation = handBaseRotation;
            }

            // In third person, a ranged item raises the local rig's aim, and the carbine places
            // the support hand 0.28 units below the right hand in that hand's local space.
            if (thirdPerson && net != null && net.isLocalPlayer && rig != null)
            {
                var ranged = WeaponCatalog.IsRanged(builtWeapon);
                rig.SetAim(0f, ranged ? 4f : 0f, ranged);
                if (ranged && builtWeapon == "carbine" && rig.RightHand != null)
                {
                    var supportWorldPos = rig.RightHand.TransformPoint(new Vector3(0f, -0.28f, 0f));
                    rig.SetSupportHand(supportWorldPos, rig.RightHand.rotation);
                }
                else
                {
                    rig.ClearSupportHand();
                }
            }
            else if (rig != null && net != null && net.isLocalPlayer)
            {
                // When the local player is in first person, aim and support hand are reset.
                rig.SetAim(0f, 0f, false);
                rig.ClearSupportHand();
            }

            // The hand model stays visible when there is no local controller, so other players
            // still show their model in that case.
            if (handModel != null) handModel.SetActive(thirdPerson || PlayerController.Local == null);
            if (fpModel != null) fpModel.SetActive(!thirdPerson);

            if (swing > 0f)
            {
                // The angle peaks at 78 degrees halfway through (swing 0.5) and is 0 at both ends;
                // swing drains over swingDuration seconds.
                var value = Mathf.Sin((1f - swing) * Mathf.PI) * 78f;
                if (handPivot != null) handPivot.localRotation = handBaseRotation * Quaternion.Euler(-value, value * 0.15f, value * 0.35f);
                if (fpModel != null) fpModel.transform.localRotation = fpBaseRotation * Quaternion.Euler(-value * 0.55f, 0f, -value * 0.18f);
                swing = Mathf.Max(0f, swing - delta / swingDuration);
            }
            else if (fpModel != null)
            {
                fpModel.transform.localRotation = fpBaseRotation;
            }

            if (recoil > 0f)
            {
                // Squaring makes the kick fall off fast: at recoil 0.5 the pivot pitches back 14 ×
                // 0.25 = 3.5 degrees. Recoil drains over 0.24 seconds.
                var value = recoil * recoil;
                if (handPivot != null) handPivot.localRotation = handBaseRotation * Quaternion.Euler(-value * 14f, 0f, 0f);
                if (fpModel != null)
                {
                    fpModel.transform.localPosition = firstPersonPosition + new Vector3(0f, value * 0.015f, -value * 0.07f);
                    fpModel.transform.localRotation = fpBaseRotation * Quaternion.Euler(-value * 11f, 0f, 0f);
                }
                recoil = Mathf.Max(0f, recoil - delta / 0.24f);
            }
            else if (fpModel != null)
            {
                fpModel.transform.localPosition = firstPersonPosition;
            }

            if (reload > 0f)
            {
                // The phase is the sine of progress times pi, so the hand dips and turns most at
                // mid-reload and returns to rest at the end.
                var phase = Mathf.Sin((1f - Mathf.Clamp01(reload)) * Mathf.PI);
                var reloadPosition = new Vector3(-0.055f * phase, -0.16f * phase, -0.05f * phase);
                var reloadRotation = Quaternion.Euler(30f * phase, 12f * phase, -20f * phase);
                if (handPivot != null)
                {
                    handPivot.localPosition = thirdPersonHandPosition + reloadPosition;
                    handPivot.localRotation = handBaseRotation * reloadRotation;
                }
                if (fpModel != null)
                {
                    fpModel.transform.localPosition = firstPersonPosition + reloadPosition;
                    fpModel.transform.localRotation = fpBaseRotation * reloadRotation;
                }
                reload = Mathf.Max(0f, reload - delta / reloadDuration);
            }

            if (flash > 0f)
            {
                // Muzzle flashes are hidden once the countdown crosses zero.
                flash -= delta;
                if (flash <= 0f)
                {
                    ApplyMuzzleFlash(handMuzzle, false);
                    ApplyMuzzleFlash(fpMuzzle, false);
                }
            }
            noiseCooldown = Mathf.Max(0f, noiseCooldown - delta);
        }

        /// <summary>
        /// Expects a child named Flash under the muzzle; a muzzle without one is left alone.
        /// </summary>
        private static void ApplyMuzzleFlash(GameObject muzzle, bool visible)
        {
            if (muzzle == null) return;
            var flash = muzzle.transform.Find("Flash");
            if (flash == null) return;
            flash.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Builds 0.24 seconds of mono audio at 44100 Hz by mixing noise with a decaying 72 Hz sine
        /// under an exponential envelope. The noise comes from a multiplicative state reduced
        /// modulo 2147483647. The envelope exp(-26t) is already about 0.07 at t = 0.1 seconds, and
        /// the fixed seed makes the clip identical on every run.
        /// </summary>
        private static AudioClip ShotClip()
        {
            if (shotClip != null) return shotClip;
            var length = Mathf.CeilToInt(44100 * 0.24f);
            var samples = new float[length];
            var state = 0.713f;
            for (var i = 0; i < length; i++)
            {
                var time = i / 44100f;
                var envelope = Mathf.Exp(-time * 26f);
                state = Mathf.Repeat(state * 16807f, 2147483647f);
                var noise = (state / 2147483647f) * 2f - 1f;
                var tone = Mathf.Sin(2f * Mathf.PI * 72f * time) * Mathf.Exp(-time * 14f);
                samples[i] = Mathf.Clamp((noise * 0.55f + tone * 0.7f) * envelope, -1f, 1f);
            }
            shotClip = AudioClip.Create("ZendeniaShot", length, 1, 44100, false);
            shotClip.SetData(samples, 0);
            return shotClip;
        }

        /// <summary>
        /// Builds 0.18 seconds at 44100 Hz under a half-sine envelope that peaks at 0.09 seconds.
        /// It mixes noise from a linear recurrence with a rising tone whose frequency term, 180 +
        /// 900t, reaches 342 at the end. The fixed seed gives the same clip each run.
        /// </summary>
        private static AudioClip MeleeClip()
        {
            if (meleeClip != null) return meleeClip;
            var length = Mathf.CeilToInt(44100 * 0.18f);
            var samples = new float[length];
            var state = 0.193f;
            for (var i = 0; i < length; i++)
            {
                var time = i / 44100f;
                var envelope = Mathf.Sin(Mathf.Clamp01(time / 0.18f) * Mathf.PI);
                state = Mathf.Repeat(state * 1103515245f + 12345f, 2147483647f);
                var noise = (state / 2147483647f) * 2f - 1f;
                var tone = Mathf.Sin(2f * Mathf.PI * (180f + time * 900f) * time) * 0.25f;
                samples[i] = Mathf.Clamp((noise * 0.35f + tone) * envelope, -1f, 1f);
            }
            meleeClip = AudioClip.Create("ZendeniaMelee", length, 1, 44100, false);
            meleeClip.SetData(samples, 0);
            return meleeClip;
        }
    }
}
