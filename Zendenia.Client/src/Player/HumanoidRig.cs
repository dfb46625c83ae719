/*
 * Builds a third-person body from scaled primitive meshes hung under a tree of empty pivot
 * transforms, then poses those pivots procedurally each frame. Create adds the component and runs
 * Build, which lays out the hip, torso, head, arm and leg chains, stores the joint references,
 * adds role-specific clothing and records a first position sample. Motion comes either from the
 * rig's own world-position changes, which is the default, or from SetMotion; LateUpdate feeds
 * Tick, which eases speed, advances a gait phase by distance travelled, blends crouch, air and
 * aim, and writes local rotations to hips, torso, head, legs and arms. SetAim, SetSupportHand and
 * ApplyArmTargets add aiming and two-bone arm solving on top, and Tick rewrites shoulder and elbow
 * rotations every frame after them. Materials are created once per name in a static cache that
 * every rig shares.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zendenia.Client.Player
{
    /// <summary>
    /// 第三人称人形体块模型：用缩放的基本体拼出躯干、头、手臂和腿，
    /// 再按角色加上各自的服饰：幸存者=军装外套与背包，管制者=防护背心、徽记与警棍，
    /// 拾荒者=打补丁的旧外衣与麻袋，补给者=带兜帽的斗篷与马甲。
    /// 关节动画（待机呼吸/行走摆腿/奔跑幅度/蹲伏/空中姿态/瞄准）
    /// 由 Tick() 每帧驱动；几何本身保持静态。
    /// </summary>
    public sealed class HumanoidRig : MonoBehaviour
    {
        /// <summary>
        /// Local height of the Hips pivot above the rig root when standing; Tick rebuilds the hip
        /// height from it every frame, subtracting step bob and up to 0.27 of crouch, so a full
        /// crouch puts the pelvis at 0.65.
        /// </summary>
        private const float HipHeight = 0.92f;
        /// <summary>
        /// Local height of both shoulder pivots on the torso pivot; DressSupplier also uses it as
        /// the cloak's centre height.
        /// </summary>
        private const float ShoulderHeight = 0.43f;
        private const float HeadHeight = 0.56f;
        /// <summary>
        /// Upper bound in metres per second for both SetMotion input and the auto-measured speed;
        /// Tick also caps one frame's measured distance at MaxSpeed times delta.
        /// </summary>
        private const float MaxSpeed = 20f;

        /// <summary>
        /// Shared by every rig instance and keyed only by name, so the first colour registered
        /// under a name wins and later calls with that name but another colour get the cached
        /// material.
        /// </summary>
        private static readonly Dictionary<string, Material> MaterialCache = new Dictionary<string, Material>();

        /// <summary>
        /// Joint pivots filled in by Build; elbow, hand, knee and ankle come from Transform.Find by
        /// name and stay null if a lookup fails, which the pose code checks before using them.
        /// </summary>
        private Transform hips;
        private Transform torso;
        private GameObject torsoRoot;
        private Transform head;
        private GameObject headRoot;
        private Transform leftShoulder;
        private Transform rightShoulder;
        private Transform leftElbow;
        private Transform rightElbow;
        private Transform leftHand;
        private Transform rightHand;
        private Transform leftHip;
        private Transform rightHip;
        private Transform leftKnee;
        private Transform rightKnee;
        private Transform leftAnkle;
        private Transform rightAnkle;

        /// <summary>
        /// Gait phase in radians, advanced by distance travelled so that one stride length equals
        /// 2π.
        /// </summary>
        private float phase;
        /// <summary>
        /// Breathing clock in radians, advancing 1.7 per second whether or not the character moves.
        /// </summary>
        private float breathe;
        private float smoothedSpeed;
        /// <summary>
        /// Target speed for smoothing; SetMotion writes it in external mode and the position
        /// measurement in Tick writes it in automatic mode.
        /// </summary>
        private float externalSpeed;
        private float crouchBlend;
        private float airBlend;
        /// <summary>
        /// Starts true so a fresh rig does not ease toward the airborne pose before its first
        /// measurement.
        /// </summary>
        private bool grounded = true;
        private bool crouchRequested;
        /// <summary>
        /// True means Tick derives speed and grounded state from transform movement; SetMotion
        /// clears it and UseAutomaticMotion sets it again.
        /// </summary>
        private bool autoMotion = true;
        private bool hasLastPosition;
        private Vector3 lastPosition;
        /// <summary>
        /// 0..1 weight that moves toward 1 while aimRequested is set; aimYaw and aimPitch hold
        /// degrees already clamped by SetAim.
        /// </summary>
        private float aimBlend;
        private float aimYaw;
        private float aimPitch;
        private bool aimRequested;

        // 瞄准时左手的支撑点与旋转（世界空间）。
        private bool hasLeftHandTarget;
        private Vector3 leftHandTarget;
        private Quaternion leftHandTargetRotation;

        /// <summary>
        /// Set once by Build; changing role later would need a new rig, since the geometry is built
        /// only there.
        /// </summary>
        public HumanoidRole Role { get; private set; }
        public bool FirstPersonActive { get; private set; }

        // 动画状态：步态相位、平滑速度、蹲伏与空中混合量。
        public float Phase => phase;
        public float SmoothedSpeed => smoothedSpeed;
        public float CrouchBlend => crouchBlend;
        public float AirBlend => airBlend;

        //   LeftHipRotation    — 左腿的实时局部旋转。
        //   TorsoRotation      — 躯干枢轴的实时局部旋转。
        //   HipsLocalY         — 骨盆节点的实时局部高度。
        public Quaternion LeftHipRotation => leftHip != null ? leftHip.localRotation : Quaternion.identity;
        /// <summary>
        /// Like LeftHipRotation, this and HipsLocalY return identity or zero when read before Build
        /// has created the pivots.
        /// </summary>
        public Quaternion TorsoRotation => torso != null ? torso.localRotation : Quaternion.identity;
        public float HipsLocalY => hips != null ? hips.localPosition.y : 0f;

        //   Torso      — 躯干枢轴（位于骨盆处）。
        //   RightHand  — 右手腕枢轴。
        //   LeftHand   — 左手腕枢轴。
        public Transform Torso => torso;
        /// <summary>
        /// Callers get the live transforms, so anything parented to them follows the animated pose;
        /// Tick rewrites the torso's local position and rotation every frame.
        /// </summary>
        public Transform RightHand => rightHand;
        public Transform LeftHand => leftHand;

        /// <summary>
        /// Parents the new root under parent keeping local offsets, adds the rig and builds the
        /// body at once, so the returned rig is fully assembled and ready for SetMotion or Tick.
        /// </summary>
        public static HumanoidRig Create(Transform parent, HumanoidRole role, string name = "Visual")
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            HumanoidRig rig = root.AddComponent<HumanoidRig>();
            rig.Build(role);
            return rig;
        }

        /// <summary>
        /// Order matters: the arm and leg chains must exist before the Find calls fill the joint
        /// fields, and the hand and shoulder fields must be set before the Dress methods, which
        /// attach gloves, a baton and an armband to them.
        /// </summary>
        private void Build(HumanoidRole role)
        {
            Role = role;
            // Resets the root so every pivot offset below is measured from the parent's origin.
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;

            // Materials come through the cache, so only the first Build in a session actually
            // creates them.
            Material skin = Mat("skin", new Color(0.72f, 0.60f, 0.48f));
            Material eye = Mat("eye", new Color(0.08f, 0.07f, 0.07f));
            Material boot = Mat("boot", new Color(0.11f, 0.11f, 0.12f));
            Material metal = Mat("metal", new Color(0.32f, 0.33f, 0.35f));

            // 只建模身体，不包含武器。
            hips = Pivot(transform, "Hips", new Vector3(0f, HipHeight, 0f));
            // The torso pivot sits at the hips' origin, so torso lean in Tick rotates about the
            // pelvis; the head pivot sits HeadHeight above it.
            torso = Pivot(hips, "TorsoPivot", Vector3.zero);
            torsoRoot = torso.gameObject;
            head = Pivot(torso, "HeadPivot", new Vector3(0f, HeadHeight, 0f));
            headRoot = head.gameObject;

            // 每名角色共用同样的骨架，只在服饰与颜色上区分。

            // 腰部与躯干
            Box(hips, "Pelvis", new Vector3(0f, -0.01f, 0f), new Vector3(0.34f, 0.17f, 0.23f), ClothFor(role));
            // ClothFor runs for each part but returns the same cached material each time.
            Box(torso, "Torso", new Vector3(0f, 0.235f, 0f), new Vector3(0.42f, 0.46f, 0.24f), ClothFor(role));
            // 胸腔上方在更宽的肩线处封顶。
            Box(torso, "Chest", new Vector3(0f, 0.395f, 0f), new Vector3(0.44f, 0.17f, 0.25f), ClothFor(role));

            // 颈、头与面部
            Capsule(torso, "Neck", new Vector3(0f, 0.505f, 0f), 0.105f, 0.10f, skin);
            Sphere(head, "Head", new Vector3(0f, 0.10f, 0f), new Vector3(0.21f, 0.24f, 0.21f), skin);
            Box(head, "Nose", new Vector3(0f, 0.095f, 0.105f), new Vector3(0.035f, 0.05f, 0.035f), skin);
            Box(head, "Eye_L", new Vector3(-0.045f, 0.13f, 0.096f), new Vector3(0.028f, 0.018f, 0.014f), eye);
            Box(head, "Eye_R", new Vector3(0.045f, 0.13f, 0.096f), new Vector3(0.028f, 0.018f, 0.014f), eye);

            // 手臂（肩部枢轴即肩膀；上臂、肘部、前臂，再接到手腕）
            leftShoulder = Pivot(torso, "Shoulder_L", new Vector3(-0.245f, ShoulderHeight, 0f));
            rightShoulder = Pivot(torso, "Shoulder_R", new Vector3(0.245f, ShoulderHeight, 0f));
            BuildArm(leftShoulder, "L", ClothFor(role), skin, true);
            BuildArm(rightShoulder, "R", ClothFor(role), skin, false);
            // These names match the ones BuildArm and BuildLeg assign; renaming a pivot there
            // would leave the field null and drop that joint from animation and solving.
            leftElbow = leftShoulder.Find("Elbow_L");
            rightElbow = rightShoulder.Find("Elbow_R");
            leftHand = leftElbow != null ? leftElbow.Find("Hand_L") : null;
            rightHand = rightElbow != null ? rightElbow.Find("Hand_R") : null;

            // 腿（髋部枢轴即腿根；大腿、膝部、小腿，再接到靴子）
            leftHip = Pivot(hips, "Hip_L", new Vector3(-0.115f, -0.02f, 0f));
            rightHip = Pivot(hips, "Hip_R", new Vector3(0.115f, -0.02f, 0f));
            BuildLeg(leftHip, "L", PantsFor(role), boot);
            BuildLeg(rightHip, "R", PantsFor(role), boot);
            leftKnee = leftHip.Find("Knee_L");
            rightKnee = rightHip.Find("Knee_R");
            leftAnkle = leftKnee != null ? leftKnee.Find("Ankle_L") : null;
            rightAnkle = rightKnee != null ? rightKnee.Find("Ankle_R") : null;

            // 腰带
            Box(hips, "Belt", new Vector3(0f, 0.03f, 0f), new Vector3(0.37f, 0.06f, 0.25f), metal);

            // Any role value without its own case, Survivor included, gets the survivor outfit.
            switch (role)
            {
                case HumanoidRole.Warden:
                    DressWarden(metal);
                    break;
                case HumanoidRole.Scavenger:
                    DressScavenger(skin);
                    break;
                case HumanoidRole.Supplier:
                    DressSupplier(skin);
                    break;
                default:
                    DressSurvivor(skin);
                    break;
            }

            // 默认根据自身世界坐标的位移自动推算速度；
            // 调用 SetMotion 后改用外部传入的速度。
            lastPosition = transform.position;
            // Marking the sample valid lets the first automatic Tick measure movement since Build
            // instead of skipping that frame.
            hasLastPosition = true;
            grounded = true;
        }

        /// 在肩部枢轴下组装手臂：肩垫、上臂、肘部枢轴与前臂、袖口、手部枢轴与手掌。
        private void BuildArm(Transform shoulder, string side, Material cloth, Material skin, bool left)
        {
            // 肩部布料垫把胳膊和身体连接起来。
            Sphere(shoulder, "ShoulderPad_" + side, new Vector3(0f, -0.015f, 0f), new Vector3(0.155f, 0.16f, 0.165f), cloth);
            // 上臂（直径0.12，长度0.30）。
            Capsule(shoulder, "UpperArm_" + side, new Vector3(0f, -0.16f, 0f), 0.12f, 0.30f, cloth);
            // The elbow sits 0.31 below the shoulder and the hand pivot 0.27 below the elbow;
            // SolveArm reads these as bone lengths from the live world positions. The shoulder
            // splay set at the end is replaced by the outward angle Tick writes every frame.
            Transform elbow = Pivot(shoulder, "Elbow_" + side, new Vector3(0f, -0.31f, 0f));
            Capsule(elbow, "Forearm_" + side, new Vector3(0f, -0.13f, 0f), 0.105f, 0.26f, cloth);
            // 袖口。
            Box(elbow, "Cuff_" + side, new Vector3(0f, -0.02f, 0f), new Vector3(0.125f, 0.05f, 0.125f), cloth);

            Transform hand = Pivot(elbow, "Hand_" + side, new Vector3(0f, -0.27f, 0f));
            Sphere(hand, "Palm_" + side, new Vector3(0f, -0.02f, 0f), new Vector3(0.10f, 0.12f, 0.09f), skin);

            // 肩部略向外张开。
            shoulder.localRotation = Quaternion.Euler(0f, 0f, left ? -7f : 7f);
        }

        // 在髋部枢轴下组装腿：大腿、膝部枢轴与小腿、护膝、踝部枢轴与靴子。
        private void BuildLeg(Transform hip, string side, Material pants, Material boot)
        {
            // The thigh is centred at half its 0.43 length so it spans from the hip pivot to the
            // knee pivot at -0.43; the shin and ankle follow the same rule with 0.39.
            Capsule(hip, "Thigh_" + side, new Vector3(0f, -0.215f, 0f), 0.165f, 0.43f, pants);
            Transform knee = Pivot(hip, "Knee_" + side, new Vector3(0f, -0.43f, 0f));
            Capsule(knee, "Shin_" + side, new Vector3(0f, -0.195f, 0f), 0.135f, 0.39f, pants);
            // 护膝位于膝部前方。
            Box(knee, "KneePad_" + side, new Vector3(0f, -0.01f, 0.065f), new Vector3(0.14f, 0.12f, 0.05f), pants);
            Transform ankle = Pivot(knee, "Ankle_" + side, new Vector3(0f, -0.39f, 0f));
            Box(ankle, "Boot_" + side, new Vector3(0f, -0.025f, 0.05f), new Vector3(0.16f, 0.11f, 0.25f), boot);
        }

        /// 幸存者：立领、拉链、胸袋、背包与肩带、针织帽、手套。
        private void DressSurvivor(Material skin)
        {
            // Every piece is parented to the torso, head or hand pivots, so it follows their
            // animation without extra code.
            Material cloth = ClothFor(HumanoidRole.Survivor);
            Material pack = Mat("pack", new Color(0.30f, 0.25f, 0.18f));
            Material strap = Mat("strap", new Color(0.18f, 0.15f, 0.12f));
            Material knit = Mat("knit", new Color(0.17f, 0.18f, 0.21f));
            Material zipper = Mat("zipper", new Color(0.38f, 0.38f, 0.40f));

            // 立领。
            Box(torso, "Collar", new Vector3(0f, 0.465f, 0.010f), new Vector3(0.30f, 0.07f, 0.20f), cloth);
            // 胸前中线的拉链。
            Box(torso, "Zipper", new Vector3(0f, 0.25f, 0.123f), new Vector3(0.022f, 0.36f, 0.012f), zipper);
            // 胸前口袋。
            Box(torso, "Pocket_L", new Vector3(-0.14f, 0.13f, 0.125f), new Vector3(0.11f, 0.08f, 0.015f), strap);
            Box(torso, "Pocket_R", new Vector3(0.14f, 0.13f, 0.125f), new Vector3(0.11f, 0.08f, 0.015f), strap);
            // 背包及翻盖。
            Box(torso, "Backpack", new Vector3(0f, 0.28f, -0.215f), new Vector3(0.31f, 0.38f, 0.17f), pack);
            Box(torso, "BackpackFlap", new Vector3(0f, 0.45f, -0.215f), new Vector3(0.32f, 0.10f, 0.18f), pack);
            // 背包肩带。
            Box(torso, "Strap_L", new Vector3(-0.13f, 0.32f, -0.06f), new Vector3(0.05f, 0.37f, 0.045f), strap);
            Box(torso, "Strap_R", new Vector3(0.13f, 0.32f, -0.06f), new Vector3(0.05f, 0.37f, 0.045f), strap);

            // 头顶的针织帽与帽边。
            Sphere(head, "Beanie", new Vector3(0f, 0.20f, 0f), new Vector3(0.228f, 0.12f, 0.228f), knit);
            Box(head, "BeanieBrim", new Vector3(0f, 0.157f, 0f), new Vector3(0.232f, 0.035f, 0.232f), knit);

            // 手套。
            Box(leftHand, "Glove_L", new Vector3(0f, -0.020f, 0f), new Vector3(0.105f, 0.115f, 0.095f), strap);
            // Gloves hang from the hand pivots, so they stay on the palms when Tick or SolveArm
            // turns the arms.
            Box(rightHand, "Glove_R", new Vector3(0f, -0.020f, 0f), new Vector3(0.105f, 0.115f, 0.095f), strap);
        }

        /// <summary>
        /// Warden outfit from cached materials; metal is the same material as the shared belt. The
        /// armband hangs from the left shoulder pivot and the baton from the right hand pivot, so
        /// both move with the arm, and raising the right arm for aiming carries the baton forward.
        /// </summary>
        private void DressWarden(Material metal)
        {
            Material cloth = ClothFor(HumanoidRole.Warden);
            Material vest = Mat("warden_vest", new Color(0.09f, 0.10f, 0.12f));
            Material plate = Mat("warden_armor", new Color(0.13f, 0.14f, 0.16f));
            Material band = Mat("concession_band", new Color(0.72f, 0.17f, 0.12f));
            Material brass = Mat("brass", new Color(0.78f, 0.66f, 0.30f));
            Material dark = Mat("visor", new Color(0.07f, 0.08f, 0.09f));

            // 防护背心、胸前护板、弹袋、徽记与肩章
            Box(torso, "ArmorVest", new Vector3(0f, 0.31f, 0f), new Vector3(0.47f, 0.31f, 0.29f), vest);
            Box(torso, "ArmorPlate", new Vector3(0f, 0.33f, 0.155f), new Vector3(0.29f, 0.20f, 0.035f), plate);
            Box(torso, "Pouch_L", new Vector3(-0.13f, 0.18f, 0.160f), new Vector3(0.13f, 0.11f, 0.06f), vest);
            Box(torso, "Pouch_R", new Vector3(0.13f, 0.18f, 0.160f), new Vector3(0.13f, 0.11f, 0.06f), vest);
            Box(torso, "Badge", new Vector3(-0.13f, 0.42f, 0.150f), new Vector3(0.06f, 0.055f, 0.02f), brass);
            Box(torso, "Epaulette_L", new Vector3(-0.245f, 0.50f, 0f), new Vector3(0.14f, 0.035f, 0.15f), plate);
            Box(torso, "Epaulette_R", new Vector3(0.245f, 0.50f, 0f), new Vector3(0.14f, 0.035f, 0.15f), plate);
            // 左臂臂章
            Box(leftShoulder, "Armband", new Vector3(0f, -0.09f, 0f), new Vector3(0.148f, 0.075f, 0.148f), band);

            // 勤务腰带与腰包
            Box(hips, "DutyBelt", new Vector3(0f, 0.02f, 0f), new Vector3(0.39f, 0.065f, 0.27f), dark);
            Box(hips, "BeltPouch", new Vector3(-0.18f, -0.02f, 0.1f), new Vector3(0.10f, 0.12f, 0.09f), vest);
            // 头盔、护目檐与金色徽记
            Sphere(head, "Helmet", new Vector3(0f, 0.195f, 0f), new Vector3(0.248f, 0.155f, 0.256f), dark);
            Box(head, "HelmetVisor", new Vector3(0f, 0.158f, 0.115f), new Vector3(0.25f, 0.035f, 0.14f), dark);
            Box(head, "HelmetBadge", new Vector3(0f, 0.205f, 0.132f), new Vector3(0.05f, 0.045f, 0.018f), brass);

            // 右手持警棍（胶囊）与握把
            Capsule(rightHand, "Baton", new Vector3(0f, -0.17f, 0.015f), 0.038f, 0.40f, dark);
            Box(rightHand, "BatonGrip", new Vector3(0f, -0.015f, 0.015f), new Vector3(0.055f, 0.11f, 0.055f), metal);
            // 腰间提灯
            Box(hips, "Lantern", new Vector3(0.2f, -0.04f, 0.075f), new Vector3(0.09f, 0.14f, 0.09f), brass);
            Box(hips, "LanternFrame", new Vector3(0.2f, 0.04f, 0.075f), new Vector3(0.11f, 0.03f, 0.11f), dark);
        }

        /// <summary>
        /// Scavenger outfit; the coat skirt and sack are children of the torso pivot, so they lean
        /// and sway with the torso while the legs swing freely below.
        /// </summary>
        private void DressScavenger(Material skin)
        {
            Material cloth = ClothFor(HumanoidRole.Scavenger);
            Material older = Mat("scav_old", new Color(0.27f, 0.23f, 0.16f));
            Material scarf = Mat("scav_scarf", new Color(0.47f, 0.29f, 0.22f));
            Material sack = Mat("scav_sack", new Color(0.31f, 0.27f, 0.19f));
            Material cap = Mat("scav_cap", new Color(0.30f, 0.25f, 0.17f));

            // 补过的旧外衣：外衣下摆、粗围巾、扣环和补丁。
            Box(torso, "CoatSkirt", new Vector3(0f, -0.060f, 0f), new Vector3(0.46f, 0.30f, 0.28f), cloth);
            Box(torso, "Scarf", new Vector3(0f, 0.465f, 0.015f), new Vector3(0.31f, 0.09f, 0.22f), scarf);
            Box(torso, "CoatBuckle", new Vector3(0f, 0.22f, 0.135f), new Vector3(0.05f, 0.05f, 0.02f), older);
            Box(torso, "Patch_L", new Vector3(-0.135f, 0.10f, 0.128f), new Vector3(0.10f, 0.08f, 0.015f), older);

            // 背上的大麻袋、扎口与肩带。
            Sphere(torso, "Sack", new Vector3(0f, 0.30f, -0.28f), new Vector3(0.38f, 0.46f, 0.27f), sack);
            Sphere(torso, "SackTie", new Vector3(0f, 0.545f, -0.27f), new Vector3(0.10f, 0.10f, 0.09f), older);
            Box(torso, "SackStrap_L", new Vector3(-0.12f, 0.30f, -0.06f), new Vector3(0.05f, 0.38f, 0.045f), older);
            Box(torso, "SackStrap_R", new Vector3(0.12f, 0.30f, -0.06f), new Vector3(0.05f, 0.38f, 0.045f), older);

            // 平顶帽，帽檐向前伸。
            Box(head, "Cap", new Vector3(0f, 0.198f, -0.005f), new Vector3(0.235f, 0.07f, 0.23f), cap);
            Box(head, "CapBrim", new Vector3(0f, 0.163f, 0.115f), new Vector3(0.22f, 0.028f, 0.13f), cap);

            // 旧皮手套。
            Box(leftHand, "Glove_L", new Vector3(0f, -0.020f, 0f), new Vector3(0.105f, 0.110f, 0.095f), older);
            Box(rightHand, "Glove_R", new Vector3(0f, -0.020f, 0f), new Vector3(0.105f, 0.110f, 0.095f), older);
        }

        // 补给者：带兜帽的斗篷、马甲与口袋、手套。
        private void DressSupplier(Material skin)
        {
            Material cloth = ClothFor(HumanoidRole.Supplier);
            Material vest = Mat("supplier_vest", new Color(0.29f, 0.25f, 0.18f));
            Material pocket = Mat("supplier_pocket", new Color(0.36f, 0.31f, 0.22f));
            Material silver = Mat("supplier_trim", new Color(0.15f, 0.20f, 0.23f));
            Material boots = Mat("supplier_boots", new Color(0.16f, 0.13f, 0.10f));

            // 斗篷上部与下摆。
            Box(torso, "Cloak", new Vector3(0f, ShoulderHeight, 0f), new Vector3(0.58f, 0.18f, 0.33f), cloth);
            // The skirt is centred below the torso pivot, so torso lean tilts it forward over the
            // legs; the cloak top above is wider than the chest and covers both shoulder pivots.
            Box(torso, "CloakSkirt", new Vector3(0f, -0.05f, 0f), new Vector3(0.48f, 0.30f, 0.30f), cloth);
            // 斗篷饰边。
            Box(torso, "CloakTrim", new Vector3(0f, 0.19f, 0.145f), new Vector3(0.44f, 0.03f, 0.03f), silver);

            // 马甲、四个口袋与搭扣。
            Box(torso, "Vest", new Vector3(0f, 0.29f, 0.01f), new Vector3(0.40f, 0.34f, 0.27f), vest);
            Box(torso, "Pocket_1", new Vector3(-0.105f, 0.34f, 0.155f), new Vector3(0.12f, 0.10f, 0.045f), pocket);
            Box(torso, "Pocket_2", new Vector3(0.105f, 0.34f, 0.155f), new Vector3(0.12f, 0.10f, 0.045f), pocket);
            Box(torso, "Pocket_3", new Vector3(-0.105f, 0.20f, 0.155f), new Vector3(0.12f, 0.10f, 0.045f), pocket);
            Box(torso, "Pocket_4", new Vector3(0.105f, 0.20f, 0.155f), new Vector3(0.12f, 0.10f, 0.045f), pocket);
            Box(torso, "Clasp", new Vector3(0f, 0.32f, 0.175f), new Vector3(0.035f, 0.12f, 0.025f), silver);

            // 兜帽罩住头顶与后脑。
            Sphere(head, "Hood", new Vector3(0f, 0.14f, -0.04f), new Vector3(0.29f, 0.30f, 0.245f), cloth);
            // 兜帽边沿。
            Box(head, "HoodRim", new Vector3(0f, 0.17f, 0.065f), new Vector3(0.24f, 0.04f, 0.06f), silver);

            // 手套。
            Box(leftHand, "Glove_L", new Vector3(0f, -0.02f, 0f), new Vector3(0.105f, 0.115f, 0.095f), boots);
            Box(rightHand, "Glove_R", new Vector3(0f, -0.02f, 0f), new Vector3(0.105f, 0.115f, 0.095f), boots);
        }

        /// 各角色外衣的材质。
        private static Material ClothFor(HumanoidRole role)
        {
            // Each role maps to one cache key, so all outer-layer parts of a role share one
            // material.
            switch (role)
            {
                case HumanoidRole.Warden:
                    return Mat("warden_cloth", new Color(0.20f, 0.21f, 0.23f));
                case HumanoidRole.Scavenger:
                    return Mat("scav_cloth", new Color(0.36f, 0.30f, 0.21f));
                case HumanoidRole.Supplier:
                    return Mat("supplier_cloth", new Color(0.20f, 0.27f, 0.31f));
                default:
                    return Mat("survivor_jacket", new Color(0.20f, 0.21f, 0.24f));
            }
        }

        /// <summary>
        /// Same scheme as ClothFor, used for thighs, shins and knee pads.
        /// </summary>
        private static Material PantsFor(HumanoidRole role)
        {
            switch (role)
            {
                case HumanoidRole.Warden:
                    return Mat("warden_pants", new Color(0.14f, 0.15f, 0.17f));
                case HumanoidRole.Scavenger:
                    return Mat("scav_pants", new Color(0.25f, 0.23f, 0.19f));
                case HumanoidRole.Supplier:
                    return Mat("supplier_pants", new Color(0.18f, 0.17f, 0.16f));
                default:
                    return Mat("survivor_pants", new Color(0.15f, 0.16f, 0.19f));
            }
        }

        /// <summary>外部驱动姿态：传入速度、着地与蹲伏状态。
        /// 非法速度按 0 处理，其余限制在 0 到 MaxSpeed（20 米/秒）之间。
        /// 调用后不再根据位移自动推算速度。
        ///</summary>
        public void SetMotion(float speed, bool isGrounded, bool crouch)
        {
            // Examples: NaN or infinity becomes 0, -3 becomes 0, 25 becomes 20; the grounded and
            // crouch flags hold until the next call.
            if (float.IsNaN(speed) || float.IsInfinity(speed)) speed = 0f;
            externalSpeed = Mathf.Clamp(speed, 0f, MaxSpeed);
            grounded = isGrounded;
            crouchRequested = crouch;
            // From now on Tick advances the gait by speed times delta and ignores transform
            // movement until UseAutomaticMotion.
            autoMotion = false;
        }

        /// <summary>
        /// Yaw is clamped to ±65 and pitch to ±35 degrees, so a yaw of 90 becomes 65; passing
        /// aiming false keeps the angles but lets aimBlend fall to zero in about a sixth of a
        /// second, fading them out.
        /// </summary>
        public void SetAim(float yawDegrees, float pitchDegrees, bool aiming = true)
        {
            aimYaw = Mathf.Clamp(yawDegrees, -65f, 65f);
            aimPitch = Mathf.Clamp(pitchDegrees, -35f, 35f);
            aimRequested = aiming;
        }

        /// <summary>
        /// Stores a world-space target for the left hand; Tick solves toward it only while aimBlend
        /// exceeds 0.35, and it stays set until ClearSupportHand.
        /// </summary>
        public void SetSupportHand(Vector3 worldPosition, Quaternion worldRotation)
        {
            hasLeftHandTarget = true;
            leftHandTarget = worldPosition;
            leftHandTargetRotation = worldRotation;
        }

        public void ClearSupportHand()
        {
            hasLeftHandTarget = false;
        }

        /// <summary>
        /// Solves both arms once toward world targets. Tick runs in LateUpdate and rewrites
        /// shoulder and elbow local rotations every frame, so the solved arm lasts only until the
        /// next Tick; the hand rotations are not rewritten there.
        /// </summary>
        public void ApplyArmTargets(Vector3 rightHandWorld, Quaternion rightHandWorldRotation,
            Vector3 leftHandWorld, Quaternion leftHandWorldRotation)
        {
            SolveArm(rightShoulder, rightElbow, rightHand, rightHandWorld, rightHandWorldRotation, true);
            SolveArm(leftShoulder, leftElbow, leftHand, leftHandWorld, leftHandWorldRotation, false);
        }

        /// <summary>
        /// Two-bone solver: takes the current upper and lower bone lengths, finds the shoulder
        /// angle by the law of cosines, bends the arm in a plane chosen from the torso's outward
        /// side and writes world rotations to shoulder, elbow and hand.
        /// </summary>
        private void SolveArm(Transform shoulder, Transform elbow, Transform hand,
            Vector3 target, Quaternion targetRotation, bool right)
        {
            if (shoulder == null || elbow == null || hand == null) return;

            Vector3 s = shoulder.position;
            Vector3 toTarget = target - s;
            float upper = Vector3.Distance(s, elbow.position);
            float lower = Vector3.Distance(elbow.position, hand.position);
            // Returns early when a bone is near zero length or the target sits on the shoulder,
            // since the angle formula divides by upper times dist.
            if (upper < 0.01f || lower < 0.01f) return;

            float dist = toTarget.magnitude;
            if (dist < 0.01f) return;
            // Clamping keeps the triangle solvable. At unit scale upper 0.31 and lower 0.27 give a
            // reach of 0.045 to 0.575, so a target 0.8 away is solved as if 0.575 away and the arm
            // ends nearly straight.
            float maxReach = upper + lower - 0.005f;
            float minReach = Mathf.Abs(upper - lower) + 0.005f;
            dist = Mathf.Clamp(dist, minReach, maxReach);

            Vector3 targetDir = toTarget.normalized;
            // Law of cosines for the shoulder angle between the upper arm and the
            // shoulder-to-target line. Example: dist 0.4 gives (0.0961 + 0.16 - 0.0729) / 0.248 ≈
            // 0.739, about 42 degrees.
            float cosElbowAngle = Mathf.Clamp((upper * upper + dist * dist - lower * lower) /
                (2f * upper * dist), -1f, 1f);
            float elbowAngleDeg = Mathf.Acos(cosElbowAngle) * Mathf.Rad2Deg;

            Vector3 bodyOutward = torso != null
                ? torso.right * (right ? 1f : -1f)
                : Vector3.right;
            // Rotating the target direction about the cross of it with the outward side turns it
            // toward that side, so the elbow flares away from the body; the forward and up axes
            // are fallbacks when the vectors are parallel.
            Vector3 bendAxis = Vector3.Cross(targetDir, bodyOutward);
            if (bendAxis.sqrMagnitude < 0.0001f)
                bendAxis = Vector3.Cross(targetDir, torso != null ? torso.forward : Vector3.forward);
            if (bendAxis.sqrMagnitude < 0.0001f) bendAxis = Vector3.up;
            bendAxis.Normalize();

            // The upper arm leaves the shoulder at the solved angle off the target line, and the
            // elbow lands one upper length along it.
            Vector3 upperDir = Quaternion.AngleAxis(elbowAngleDeg, bendAxis) * targetDir;

            Vector3 elbowPos = s + upperDir * upper;
            // The forearm aims at the real target, not the clamped distance, so a target out of
            // reach leaves the hand short of it along that line.
            Vector3 lowerDir = (target - elbowPos).normalized;
            if (lowerDir.sqrMagnitude < 0.0001f) lowerDir = targetDir;

            // 关节本身就是屈曲枢轴：上臂的默认状态就是向下悬垂（Vector3.down），
            // 前臂则随着上臂的弯曲沿同一方向继续延伸并在肘部处屈曲。
            shoulder.rotation = Quaternion.FromToRotation(Vector3.down, upperDir);
            // Both bones hang along down at rest, so these rotations point each bone along its
            // solved direction; twist about the bone is whatever FromToRotation picks, and the
            // hand simply takes the target rotation.
            elbow.rotation = Quaternion.FromToRotation(Vector3.down, lowerDir);
            hand.rotation = targetRotation;
        }

        /// <summary>
        /// Re-seeding lastPosition keeps the first automatic frame from counting movement made
        /// while external motion was driving the rig.
        /// </summary>
        public void UseAutomaticMotion()
        {
            autoMotion = true;
            lastPosition = transform.position;
            hasLastPosition = true;
        }

        /// <summary>
        /// Deactivating the torso pivot also hides everything under it: chest, shoulders, arms,
        /// hands and the head; the pelvis, belt and legs on the hips stay visible.
        /// </summary>
        public void SetFirstPerson(bool firstPerson)
        {
            FirstPersonActive = firstPerson;
            // 第一人称时隐藏躯干与头部，避免自己的身体挡住摄像机视野。
            if (torsoRoot != null) torsoRoot.SetActive(!firstPerson);
            if (headRoot != null) headRoot.SetActive(!firstPerson);
        }

        /// <summary>
        /// Running in LateUpdate reads the transform after Update-time movement, so the automatic
        /// speed reflects this frame's motion.
        /// </summary>
        private void LateUpdate()
        {
            Tick(Time.deltaTime);
        }

        /// <summary>逐帧推进身体动画。</summary>
        public void Tick(float delta)
        {
            // Skips non-positive or non-finite deltas and then writes a full pose; results depend
            // on earlier calls, since speed, crouch, air and aim all ease toward their targets.
            if (delta <= 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return;
            // Capping long frames at 0.25 s keeps one hitch from jumping the blends or inflating
            // the measured speed.
            if (delta > 0.25f) delta = 0.25f;
            if (torso == null || hips == null) return;
            float measuredDistance = 0f;
            // 自动模式：根据两帧之间的水平位移推算速度，根据高度变化判断是否着地。
            if (autoMotion)
            {
                Vector3 current = transform.position;
                if (hasLastPosition)
                {
                    float dx = current.x - lastPosition.x;
                    float dz = current.z - lastPosition.z;
                    float horizontal = new Vector2(dx, dz).magnitude;
                    if (float.IsNaN(horizontal) || float.IsInfinity(horizontal)) horizontal = 0f;
                    // Example: 0.05 m across in 1/60 s measures 3 m/s; vertical change under 0.05
                    // plus that 0.05 m counts as grounded, so a 0.08 m rise that frame is grounded
                    // and a 0.12 m rise is not.
                    float measured = horizontal / delta;
                    if (float.IsNaN(measured) || float.IsInfinity(measured)) measured = 0f;
                    externalSpeed = Mathf.Clamp(measured, 0f, MaxSpeed);
                    measuredDistance = Mathf.Min(horizontal, MaxSpeed * delta);
                    grounded = Mathf.Abs(current.y - lastPosition.y) < 0.05f + measured * delta;
                }
                lastPosition = current;
                hasLastPosition = true;
            }
            // Easing that holds across frame rates: at 1/60 s the gap closes by 1 - e^-0.2, about
            // 18% per frame.
            smoothedSpeed = Mathf.Lerp(smoothedSpeed, externalSpeed, 1f - Mathf.Exp(-12f * delta));
            if (float.IsNaN(smoothedSpeed) || float.IsInfinity(smoothedSpeed)) smoothedSpeed = 0f;
            // Smoothed 0..1 weights: move01 reaches 1 by 0.9 m/s and run01 rises between 3.2 and
            // 5.6 m/s. Example: 4.4 m/s gives run01 0.5 and a stride of 2.15 m per full gait
            // cycle.
            float move01 = Smooth01(Mathf.InverseLerp(0.08f, 0.9f, smoothedSpeed));
            float run01 = Smooth01(Mathf.InverseLerp(3.2f, 5.6f, smoothedSpeed));
            float idle01 = 1f - move01;
            float stride = Mathf.Lerp(1.55f, 2.75f, run01);
            // 外部驱动模式只给出速度：用速度乘以帧时长得到位移，
            // 使步态相位与角色的实际移动速度成比例。
            if (!autoMotion) measuredDistance = smoothedSpeed * delta;
            // Phase grows 2π per stride of distance, so with a 2.15 m stride, 1.075 m of travel
            // moves the legs half a cycle; near-zero speed or distance leaves the phase where it
            // is.
            if (smoothedSpeed > 0.02f && measuredDistance > 0.00001f)
                phase += (measuredDistance / stride) * Mathf.PI * 2f;
            if (float.IsNaN(phase) || float.IsInfinity(phase)) phase = 0f;
            // 防止相位在长时间会话中无限增长。
            if (phase > 100000f) phase -= 100000f;
            if (phase < -100000f) phase += 100000f;
            // Breathing always runs; bob and sway scale it by idle01, so it fades out as the
            // character starts moving.
            breathe += delta * 1.7f;
            // MoveTowards gives linear ramps: a full crouch takes about 0.22 s, settling on
            // landing about 0.17 s and going airborne 0.25 s.
            crouchBlend = Mathf.MoveTowards(crouchBlend, crouchRequested ? 1f : 0f, delta * 4.5f);
            airBlend = Mathf.MoveTowards(airBlend, grounded ? 0f : 1f, delta * (grounded ? 6f : 4f));

            float aimTarget = aimRequested ? 1f : 0f;
            aimBlend = Mathf.MoveTowards(aimBlend, aimTarget, delta * 6f);

            // Swing amplitudes in radians, zero when standing still. Example: walking with move01
            // 1 and run01 0 gives 0.38 for legs and 0.30 for arms.
            float legSwing = Mathf.Lerp(0.38f, 0.78f, run01) * move01;
            float armSwing = Mathf.Lerp(0.30f, 0.58f, run01) * move01;

            float step = Mathf.Sin(phase);
            float bob = Mathf.Sin(breathe) * idle01;
            float sway = Mathf.Sin(breathe * 0.55f) * idle01;
            // Lean in degrees. Example: full run, no crouch, grounded: 2.5 + 9 = 11.5.
            float forwardLean = move01 * 2.5f + run01 * 9f + crouchBlend * 17f + airBlend * 4f;

            // 躯干绕自身枢轴前倾、随呼吸起伏，并叠加瞄准旋转。
            torso.localPosition = new Vector3(0f, bob * 0.006f, 0f);
            // The aim rotation is multiplied on the right, so its yaw and pitch apply inside the
            // already leaned torso frame.
            torso.localRotation = Quaternion.Euler(
                forwardLean + bob * 1.1f,
                sway * 2.4f,
                0f)
                * Quaternion.Euler(aimPitch * aimBlend, aimYaw * aimBlend, 0f);
            if (headRoot != null)
                head.localRotation = Quaternion.Euler(-forwardLean * 0.45f + bob * 1.5f, -sway * 2.2f, 0f);

            // abs(sin) peaks twice per gait cycle, so the hips dip up to 0.022 m on each step.
            float stepBob = Mathf.Abs(step) * 0.022f * move01;
            hips.localPosition = new Vector3(0f, HipHeight - stepBob - crouchBlend * 0.27f + bob * 0.004f, 0f);
            hips.localRotation = Quaternion.Euler(0f, 0f, sway * 1.6f);

            // Opposite signs make the legs alternate; ApplyLeg negates swing for the hip while the
            // shoulder uses it directly, so each arm swings against the leg on its own side.
            float legSwingLeft = step;
            float legSwingRight = -step;
            float crouchHip = -0.95f * crouchBlend;
            float crouchKnee = 1.22f * crouchBlend;
            ApplyLeg(leftHip, leftKnee, leftAnkle, legSwingLeft, legSwing, crouchHip, crouchKnee);
            ApplyLeg(rightHip, rightKnee, rightAnkle, legSwingRight, legSwing, crouchHip, crouchKnee);

            // Both in radians: elbowBend tilts both shoulders back while airborne, and
            // lowerArmSwing is a steady forearm bend that grows with movement, running, crouch and
            // air.
            float elbowBend = -0.32f * airBlend;
            float lowerArmSwing = 0.12f + move01 * 0.10f + run01 * 0.34f + crouchBlend * 0.35f + airBlend * 0.25f;
            // Outward splay in degrees, mirrored by sign for the left and right shoulder.
            float outward = 7f + crouchBlend * 4f + run01 * 2f;
            if (leftShoulder != null)
            {
                leftShoulder.localRotation = Quaternion.Euler((legSwingLeft * armSwing + elbowBend) * Mathf.Rad2Deg + sway * 1.6f, 0f, -outward);
            }
            if (rightShoulder != null)
            {
                rightShoulder.localRotation = Quaternion.Euler((legSwingRight * armSwing + elbowBend) * Mathf.Rad2Deg - sway * 1.6f, 0f, outward);
                // Blends toward a fixed raised pose in proportion to aimBlend, fully replacing the
                // walking swing at full aim.
                if (aimBlend > 0.001f)
                {
                    // 瞄准时右臂向前抬起。
                    rightShoulder.localRotation = Quaternion.Slerp(rightShoulder.localRotation, Quaternion.Euler(-68f, 0f, 8f), aimBlend);
                }
            }
            if (leftElbow != null)
                leftElbow.localRotation = Quaternion.Euler(-lowerArmSwing * Mathf.Rad2Deg, 0f, 0f);
            if (rightElbow != null)
                rightElbow.localRotation = Quaternion.Euler(-lowerArmSwing * Mathf.Rad2Deg, 0f, 0f);

            // Runs last so the left-hand solve overrides the swing pose written above; below 0.35
            // aim the left arm keeps its normal animation.
            if (hasLeftHandTarget && aimBlend > 0.35f)
            {
                SolveArm(leftShoulder, leftElbow, leftHand, leftHandTarget, leftHandTargetRotation, false);
            }
        }

        /// <summary>
        /// Angles are built in radians and converted. The knee bends only in the half of the cycle
        /// where swing is negative, scaled by amplitude / 0.38, so a character standing still keeps
        /// only crouch and air bend.
        /// </summary>
        private void ApplyLeg(Transform hip, Transform knee, Transform ankle, float swing, float amplitude, float crouchHip, float crouchKnee)
        {
            if (hip == null || knee == null) return;
            float hipAngle = (-swing * amplitude + crouchHip - airBlend * 0.32f) * Mathf.Rad2Deg;
            // Example walking: swing -1 with amplitude 0.38 gives a hip of 0.38 rad ≈ 21.8°, a
            // knee of 0.61 rad ≈ 34.9° and an ankle of about -56.7°.
            float kneeAngle = ((0.06f + Mathf.Max(0f, -swing) * 0.55f) * Mathf.Clamp01(amplitude / 0.38f) + crouchKnee + airBlend * 0.58f) * Mathf.Rad2Deg;
            hip.localRotation = Quaternion.Euler(hipAngle, 0f, 0f);
            knee.localRotation = Quaternion.Euler(kneeAngle, 0f, 0f);
            if (ankle != null)
            {
                // 抵消髋、膝的弯曲，让脚底大致保持水平；空中时脚尖略微下垂。
                float ankleAngle = -(hipAngle + kneeAngle) + airBlend * 0.25f * Mathf.Rad2Deg;
                ankle.localRotation = Quaternion.Euler(ankleAngle, 0f, 0f);
            }
        }

        /// <summary>
        /// Smoothstep 3v² - 2v³ after clamping: 0.25 maps to 0.15625 and 0.5 to 0.5, with zero
        /// slope at both ends.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Identity rotation and unit scale let children keep the exact offsets and sizes given to
        /// them.
        /// </summary>
        private static Transform Pivot(Transform parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            return go.transform;
        }

        private static GameObject Box(Transform parent, string name, Vector3 center, Vector3 size, Material material)
        {
            return Part(parent, name, PrimitiveType.Cube, center, size, material);
        }

        /// <summary>
        /// Unity's built-in capsule is 2 units tall and 1 wide, so half the length on Y gives the
        /// requested length and the diameter goes straight onto X and Z.
        /// </summary>
        private static GameObject Capsule(Transform parent, string name, Vector3 center, float diameter, float length, Material material)
        {
            return Part(parent, name, PrimitiveType.Capsule, center, new Vector3(diameter, length * 0.5f, diameter), material);
        }

        private static GameObject Sphere(Transform parent, string name, Vector3 center, Vector3 size, Material material)
        {
            return Part(parent, name, PrimitiveType.Sphere, center, size, material);
        }

        /// <summary>
        /// Every visible part is a primitive child with its collider removed so the body does not
        /// collide; in play mode Destroy takes effect at the end of the frame, in edit mode
        /// DestroyImmediate removes it at once.
        /// </summary>
        private static GameObject Part(Transform parent, string name, PrimitiveType type, Vector3 center, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = center;
            part.transform.localRotation = Quaternion.identity;
            part.transform.localScale = scale;

            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                if (Application.isPlaying) Destroy(collider);
                else DestroyImmediate(collider);
            }

            Renderer renderer = part.GetComponent<Renderer>();
            // sharedMaterial avoids a per-renderer copy; with a null material the primitive keeps
            // its default.
            if (renderer != null && material != null) renderer.sharedMaterial = material;
            return part;
        }

        /// 按名称缓存材质；依次尝试 URP Lit、Standard、Unlit/Color 与内置错误着色器，
        /// 都找不到时返回 null，部件保留默认材质。
        private static Material Mat(string name, Color color)
        {
            // The null check also catches cached materials Unity has since destroyed, which are
            // then recreated under the same key.
            if (MaterialCache.TryGetValue(name, out Material cached) && cached != null) return cached;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Hidden/InternalErrorShader");
            if (shader == null)
            {
                // Nothing is cached on this path, so every later call searches the shaders and
                // logs again.
                Debug.LogWarning("[HumanoidRig] No usable shader found; visual part will use the default material.");
                return null;
            }
            Material mat = new Material(shader) { name = "Humanoid_" + name };
            // _BaseColor is the URP colour property and _Color the built-in one; any property the
            // chosen shader lacks is skipped.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.12f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            MaterialCache[name] = mat;
            return mat;
        }
    }
}
