/*
 * Client-side view of faction NPCs, built and moved from network messages. A snapshot message
 * creates a view for each new NPC id and updates known ones. A delta message only updates views
 * that already exist. An event message starts short-lived effects (tracer lines, impact flashes)
 * and sets per-view timers that are compared against Time.time. Each view records incoming
 * positions in its motion buffer, and Update samples that buffer a fixed delay in the past, prunes
 * views not heard from recently, poses rigs and labels, then ages the effects. The query methods
 * read the rendered root transforms, one highlighted leader id is tracked across highlight, death
 * and pruning, and one keyed material cache is shared by every view and effect.
 */
using System;
using System.Collections.Generic;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Core.Combat;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zendenia.Client.World
{
    /// <summary>
    /// The component owns every NPC view, tracer and impact object it spawns as children of its own
    /// transform, so destroying it takes them all with it.
    /// </summary>
    public sealed class FactionNpcViewManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake of whichever instance woke last. OnDestroy clears it only if the destroyed
        /// instance is still the current one.
        /// </summary>
        public static FactionNpcViewManager Instance { get; private set; }
        /// <summary>
        /// Includes views switched off by draw distance and dead views, since only pruning removes
        /// entries.
        /// </summary>
        public int Count { get { return views.Count; } }
        /// <summary>
        /// World units from the camera to a label point. Within this, a non-leader label shows
        /// without being aimed at.
        /// </summary>
        public const float NameplateRange = 12f;

        // The looted gear a raider may wear.
        public const byte TrophyNone = 0;
        /// <summary>
        /// Values stored in View.Trophy and chosen by TrophyFor. Order NPCs always get TrophyNone.
        /// </summary>
        public const byte TrophyOrder = 1;    // looted Order uniform as a coat
        public const byte TrophyOversight = 2; // Watcher armour

        /// <summary>
        /// Compared with the dot product of two unit vectors, so a larger value means a narrower
        /// cone. acos(0.965) is about 15 degrees for ordinary labels. LeaderAimDot's acos(0.93) is
        /// about 21.6 degrees.
        /// </summary>
        private const float AimDot = 0.965f;
        // A wider cone for the leader's nameplate.
        private const float LeaderAimDot = 0.93f;
        /// <summary>
        /// Seconds behind Time.time at which Update samples each motion buffer, so what is drawn
        /// trails the latest received position by this much.
        /// </summary>
        private const float InterpolationDelay = 0.6f;
        /// <summary>
        /// Zero stands for no highlighted leader. Death, pruning and ClearHighlight reset it to
        /// zero.
        /// </summary>
        private int highlightedLeaderId;
        /// <summary>
        /// If a snapshot puts an NPC farther than this from where it is drawn, the view jumps there
        /// instead of interpolating across the gap.
        /// </summary>
        private const float SnapshotSnapDistance = 12f;
        /// <summary>
        /// Seconds since LastSeen after which PruneStaleViews destroys a view. LastSeen is
        /// refreshed only by Build, ApplyTarget and a Respawn event.
        /// </summary>
        private const float ViewTimeout = 6f;

        /// <summary>
        /// One entry per NPC id. Entries are added in Build and removed only in PruneStaleViews.
        /// </summary>
        private readonly Dictionary<int, View> views = new Dictionary<int, View>(32);
        /// <summary>
        /// Holds both tracer lines and impact spheres. Line is null for impacts, and UpdateTracers
        /// treats both alike by Life.
        /// </summary>
        private readonly List<Tracer> tracers = new List<Tracer>(8);
        /// <summary>
        /// Keyed cache used by Mat. Once a key exists, later calls with a different colour still
        /// get the first material unchanged.
        /// </summary>
        private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>(32);
        /// <summary>
        /// Scratch list reused every frame so pruning can collect ids first and remove them after
        /// the dictionary enumeration ends.
        /// </summary>
        private readonly List<int> staleViews = new List<int>(8);

        /// <summary>
        /// True for both looted-gear kinds. Update uses this to give such raiders a constant
        /// forward tilt of the rig.
        /// </summary>
        public static bool HasTrophyRedGear(byte trophy)
        {
            return trophy == TrophyOrder || trophy == TrophyOversight;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Nearest body point within radius (inclusive), where a body point is 1.05 above each
        /// root. bestSqr shrinks as matches are found, so only closer views replace the result. For
        /// example, with radius 2, bestSqr starts at 4; a view at squared distance 3 is taken and a
        /// later one at 3.5 is skipped. Dead views and views hidden by draw distance are included.
        /// </summary>
        public bool TryGetNearestBody(Vector3 point, float radius, out Vector3 bodyPosition)
        {
            bodyPosition = Vector3.zero;
            float bestSqr = radius * radius;
            bool found = false;
            foreach (View view in views.Values)
            {
                // A destroyed Root compares equal to null under Unity's equality operator, so such
                // views are skipped.
                if (view == null || view.Root == null) continue;
                Vector3 body = view.Root.transform.position + Vector3.up * 1.05f;
                float sqr = (body - point).sqrMagnitude;
                if (sqr > bestSqr) continue;
                bestSqr = sqr;
                bodyPosition = body;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// The new GameObject keeps its local pose under parent. AddComponent runs Awake at once
        /// when the object is active, which sets Instance.
        /// </summary>
        public static FactionNpcViewManager Create(Transform parent)
        {
            GameObject root = new GameObject("FactionNpcViews");
            root.transform.SetParent(parent, false);
            return root.AddComponent<FactionNpcViewManager>();
        }

        /// <summary>
        /// Unknown ids are built and known ids updated. An id missing from this snapshot is not
        /// removed here; only the ViewTimeout prune does that. A null Npcs array ignores the
        /// message.
        /// </summary>
        public void Apply(NpcSnapshotMessage message)
        {
            if (message.Npcs == null) return;
            for (int i = 0; i < message.Npcs.Length; i++)
            {
                NpcNet npc = message.Npcs[i];
                View view;
                if (views.TryGetValue(npc.NpcId, out view))
                {
                    // Compares the drawn position, which trails by InterpolationDelay, with the
                    // new one. Only a gap over 12 units triggers the snap.
                    if (view.Root != null && Vector3.Distance(view.Root.transform.position, npc.Position) > SnapshotSnapDistance)
                    {
                        // Emptying the buffer stops the sampler from sweeping through the old
                        // positions. ApplyTarget then adds the new position as the only sample.
                        view.Motion.Clear();
                        view.Root.transform.position = npc.Position;
                        view.Yaw = YawOf(npc.YawDeg);
                        view.Root.transform.rotation = Quaternion.Euler(0f, view.Yaw, 0f);
                    }
                    ApplyTarget(view, npc.Position, npc.YawDeg, npc.State, npc.Hp);
                }
                else Build(npc);
            }
        }

        /// <summary>
        /// A delta for an id with no view is dropped, so an NPC first appears only through a
        /// snapshot. There is no snap-distance check here, so any jump arriving by delta is
        /// interpolated.
        /// </summary>
        public void Apply(NpcDeltaMessage message)
        {
            View view;
            if (!views.TryGetValue(message.NpcId, out view)) return;
            ApplyTarget(view, message.Position, message.YawDeg, message.State, message.Hp);
        }

        /// <summary>
        /// Kinds not listed below fall through the switch and do nothing.
        /// </summary>
        public void Apply(NpcEventMessage message)
        {
            switch (message.Kind)
            {
                // The tracer is drawn even when the shooter has no view. A known shooter raises
                // his weapon for 0.18 s and turns toward the target.
                case NpcEventKind.Shot:
                {
                    SpawnTracer(message);
                    View shooter;
                    if (!views.TryGetValue(message.NpcId, out shooter)) break;
                    shooter.FireUntil = Time.time + 0.18f;
                    AimAt(shooter, message);
                    break;
                }
                // NpcId 0 or below means no NPC pose is started. The tracer still starts at
                // message.Position (see SpawnTracer).
                case NpcEventKind.SkirmishShot:
                {
                    SpawnTracer(message);
                    // The shot NPC shows the hit as a brief fire pose, and the
                    // impact lands where the shot ended.
                    View shooter;
                    if (message.NpcId > 0 && views.TryGetValue(message.NpcId, out shooter))
                        shooter.FireUntil = Time.time + 0.22f;
                    if (message.TargetPosition.sqrMagnitude > 0.01f)
                        SpawnImpact(message.TargetPosition);
                    break;
                }
                case NpcEventKind.Hit:
                {
                    // Throughout the file, a position within 0.1 units of the world origin counts
                    // as absent. Here that makes the impact fall back to message.Position.
                    SpawnImpact(message.TargetPosition.sqrMagnitude > 0.01f ? message.TargetPosition : message.Position);
                    View npc;
                    if (!views.TryGetValue(message.NpcId, out npc)) break;
                    // Label flash lasts 0.18 s. The flinch lasts 0.2 s, which matches the 0.2
                    // divisor Update uses to fade the flinch out.
                    npc.FlashUntil = Time.time + 0.18f;
                    npc.FlinchUntil = Time.time + 0.2f;
                    break;
                }
                case NpcEventKind.Melee:
                {
                    // Fired on an empty swing as well as a hit: the swing
                    // animates either way.
                    View attacker;
                    if (views.TryGetValue(message.NpcId, out attacker))
                    {
                        attacker.FireUntil = Time.time + 0.16f;
                        AimAt(attacker, message);
                    }
                    if (message.TargetPosition.sqrMagnitude > 0.01f)
                        SpawnImpact(message.TargetPosition);
                    break;
                }
                // State 3 is the dead state. Update tips the root over, and UpdateLabel hides the
                // name while it holds.
                case NpcEventKind.Death:
                {
                    View view;
                    if (!views.TryGetValue(message.NpcId, out view)) break;
                    view.State = 3;
                    view.Highlighted = false;
                    view.FireUntil = 0f;
                    view.FlinchUntil = 0f;
                    // Update stops writing the rig rotation while State is 3, so any flinch or
                    // trophy tilt is reset here or it would stay frozen on the body.
                    if (view.Rig != null) view.Rig.transform.localRotation = Quaternion.identity;
                    // A dead leader cannot stay highlighted. Only the id is reset; Highlighted was
                    // cleared above.
                    if (highlightedLeaderId == view.NpcId) highlightedLeaderId = 0;
                    if (view.Label != null) view.Label.gameObject.SetActive(false);
                    break;
                }
                case NpcEventKind.Respawn:
                {
                    // The NPC is back on his feet, idle, at the event's position.
                    View view;
                    if (views.TryGetValue(message.NpcId, out view))
                    {
                        // State 0 is the idle state set on respawn.
                        view.State = 0;
                        view.Target = message.Position;
                        view.TargetYaw = view.Yaw;
                        view.HasTarget = true;
                        // Refreshing LastSeen keeps the prune from removing the view right after a
                        // death that lasted longer than ViewTimeout.
                        view.LastSeen = Time.time;
                        view.FireUntil = 0f;
                        view.FlinchUntil = 0f;
                        if (view.Rig != null) view.Rig.transform.localRotation = Quaternion.identity;
                        // The buffer is reset to this single sample so the body does not slide
                        // from where it died to the respawn point.
                        view.Motion.Clear();
                        view.Motion.Add(Time.time, message.Position, view.Yaw, 0);
                        if (view.Root != null)
                        {
                            view.Root.transform.position = message.Position;
                            // Writing the rotation directly removes the 78-degree death roll at
                            // once instead of waiting for Update.
                            view.Root.transform.rotation = Quaternion.Euler(0f, view.TargetYaw, 0f);
                        }
                        if (view.Label != null) view.Label.gameObject.SetActive(true);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Yaw and pitch from a chest point 1.45 above message.Position to the target. Yaw uses
        /// atan2(x, z), so yaw 0 faces +z as in Unity's Euler y. Pitch is negated because a
        /// positive x rotation tips forward and down. For example, a target at ground level 10
        /// units ahead gives to = (0, -1.45, 10), yaw 0 and pitch +8.2 degrees. Update later clamps
        /// pitch to -20..30.
        /// </summary>
        private static void AimAt(View view, NpcEventMessage message)
        {
            if (message.TargetPosition.sqrMagnitude < 0.01f) return;
            Vector3 chest = message.Position + new Vector3(0f, 1.45f, 0f);
            Vector3 to = message.TargetPosition - chest;
            float flat = new Vector2(to.x, to.z).magnitude;
            // A target exactly at chest height and position leaves the previous aim in place. Once
            // set, HasAim stays true for the life of the view.
            if (flat < 0.01f && Mathf.Abs(to.y) < 0.01f) return;
            view.AimYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            view.AimPitch = -Mathf.Atan2(to.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg;
            view.HasAim = true;
        }

        /// <summary>
        /// hp defaults to -1, meaning "unchanged". Zero and positive values are stored. State and
        /// Hp take effect at once, while the drawn position catches up through the buffer.
        /// </summary>
        private void ApplyTarget(View view, Vector3 position, byte yawDeg, byte state, short hp = -1)
        {
            float now = Time.time;
            // The network carries yaw as one byte. See YawOf for the conversion.
            float yaw = YawOf(yawDeg);
            // Every update goes into the motion buffer, which Update samples
            // a fixed delay behind.
            view.Target = position;
            view.TargetYaw = yaw;
            view.State = state;
            view.HasTarget = true;
            if (hp >= 0) view.Hp = hp;
            view.LastSeen = now;
            view.Motion.Add(now, position, yaw, state);
        }

        /// <summary>
        /// Build runs in a fixed order: seed the buffer, place the root, choose the trophy, build
        /// the rig, then the outfit and label. The outfit and label both read Trophy and the rig
        /// bones, so they must come after. The view joins the dictionary last.
        /// </summary>
        private void Build(NpcNet npc)
        {
            View view = new View
            {
                NpcId = npc.NpcId,
                FactionId = npc.FactionId,
                Role = npc.Role,
                State = npc.State,
                Target = npc.Position,
                TargetYaw = YawOf(npc.YawDeg),
                Yaw = YawOf(npc.YawDeg),
                HasTarget = true,
                Hp = npc.Hp,
                LastSeen = Time.time,
            };
            view.Motion.Add(Time.time, npc.Position, view.Yaw, npc.State);
            view.Root = new GameObject("FactionNpc_" + npc.NpcId);
            view.Root.transform.SetParent(transform, false);
            view.Root.transform.position = npc.Position;
            view.Root.transform.rotation = Quaternion.Euler(0f, view.Yaw, 0f);
            // FactionId 1 is dressed as Order. Every other faction id gets the bandit rig and
            // outfit.
            bool order = npc.FactionId == 1;
            // A bandit who looted an Order or Watcher body can be told at a
            // glance from the kit.
            view.Trophy = order ? TrophyNone : TrophyFor(npc.NpcId, npc.Role);

            // Outfit pieces are later attached under this rig's bones, which are found by path.
            view.Rig = HumanoidRig.Create(view.Root.transform, order ? HumanoidRole.OrderGuard : HumanoidRole.Bandit, "Visual");
            view.Rig.UseAutomaticMotion();
            BuildOutfit(view, order, npc.Role);
            BuildLabel(view, order, npc.Role);
            views[npc.NpcId] = view;
        }

        private void BuildOutfit(View view, bool order, byte role)
        {
            if (order) BuildOrderOutfit(view, role);
            else BuildRaiderOutfit(view, role);
        }

        // Which bandit wears looted gear. Deterministic, so every client
        // agrees, and never the boss.
        public static byte TrophyFor(int npcId, byte role)
        {
            // Role 2 (the leader) never gets looted gear.
            if (role == 2) return TrophyNone;
            // The seed falls in 0..99. 0 to 19 gives Order (20%), 20 to 35 gives Oversight (16%),
            // and the rest gives none. For example, id 4: 4*73+19=311, 311 % 100 = 11, so Order.
            // Id 7: 530 % 100 = 30, so Oversight. Id 5: 384 % 100 = 84, so none.
            int seed = Mathf.Abs(npcId * 73 + 19) % 100;
            if (seed < 20) return TrophyOrder;
            if (seed < 36) return TrophyOversight;
            return TrophyNone;
        }

        /// <summary>
        /// The three colour arrays must have the same length. BuildRaiderOutfit indexes
        /// BanditBandanaColors and OrderCoatColors with a seed taken modulo
        /// BanditCoatColors.Length.
        /// </summary>
        private static readonly Color[] BanditCoatColors = new[]
        {
            new Color(0.42f, 0.27f, 0.15f), new Color(0.50f, 0.35f, 0.18f), new Color(0.35f, 0.23f, 0.14f),
        };
        private static readonly Color[] BanditBandanaColors = new[]
        {
            new Color(0.74f, 0.16f, 0.12f), new Color(0.76f, 0.71f, 0.6f), new Color(0.54f, 0.11f, 0.09f),
        };
        /// <summary>
        /// Public, and also used for every trophy wearer's bandana and red pieces.
        /// </summary>
        public static readonly Color TrophyRed = new Color(0.68f, 0.09f, 0.07f);
        private static readonly Color[] OrderCoatColors = new[]
        {
            new Color(0.16f, 0.22f, 0.31f), new Color(0.20f, 0.27f, 0.37f), new Color(0.25f, 0.31f, 0.39f),
        };
        /// <summary>
        /// The seed picks one of three palettes. For example, id 4: 4*37+11=159, 159 % 3 = 0, and
        /// as an Order-trophy raider he gets OrderCoatColors[0] under the key "TrophyOrderCoat0".
        /// </summary>
        private void BuildRaiderOutfit(View view, byte role)
        {
            int seed = Mathf.Abs(view.NpcId * 37 + 11) % BanditCoatColors.Length;
            bool leader = role == 2;
            Color coat = BanditCoatColors[seed];
            if (leader) coat = new Color(0.26f, 0.17f, 0.11f);
            if (view.Trophy == TrophyOrder) coat = OrderCoatColors[seed]; // the Order greatcoat itself
            else if (view.Trophy == TrophyOversight) coat = new Color(0.30f, 0.32f, 0.34f); // Watcher chest plate
            // Coat keys include the seed and trophy kind, so differently coloured coats do not
            // collide in the cache.
            var material = Mat(view.Trophy == TrophyOrder ? "TrophyOrderCoat" + seed
                : view.Trophy == TrophyOversight ? "TrophyOversightCoat" + seed : "BanditCoat" + seed, coat);
            var trim = view.Trophy == TrophyOrder ? Mat("TrophyOrderTrim", new Color(0.56f, 0.72f, 0.86f))
                : view.Trophy == TrophyOversight ? Mat("TrophyOversightTrim", new Color(0.72f, 0.73f, 0.7f))
                : Mat("BanditTrim" + seed, BanditCoatColors[(seed + 1) % BanditCoatColors.Length]);
            // All trophy wearers share one bandana material regardless of seed.
            var bandana = view.Trophy != TrophyNone ? Mat("BanditTrophyBandana", TrophyRed)
                : Mat("BanditBandana" + seed, BanditBandanaColors[seed]);
            // One recognisable red on a marked man.
            var red = Mat("BanditTrophyRed", TrophyRed);
            var leather = Mat("NpcLeather", new Color(0.20f, 0.14f, 0.09f));
            var metal = Mat("NpcMetal", new Color(0.28f, 0.29f, 0.31f));
            Mat("NpcWood", new Color(0.35f, 0.26f, 0.18f));
            // Each bone may be missing. Every piece below is added only when its bone is found.
            Transform torso = view.Rig.Torso;
            Transform hips = Find(view.Rig.transform, "Hips");
            Transform head = Find(view.Rig.transform, "Hips/TorsoPivot/HeadPivot");
            Transform leftArm = Find(view.Rig.transform, "Hips/TorsoPivot/Shoulder_L");
            Transform rightArm = Find(view.Rig.transform, "Hips/TorsoPivot/Shoulder_R");
            Transform hand = view.Rig.RightHand;

            // Ragged layers of coat, trim and a strap, built from flat
            // materials so the group stays legible in 3D.
            if (torso != null)
            {
                // Offsets and scales are in the torso bone's local space, so the pieces follow the
                // rig's animation.
                Box(view.Root.transform, "RaggedJacket", torso, new Vector3(0f, .25f, .015f), new Vector3(.47f, .5f, .28f), material);
                Box(view.Root.transform, "RagHem_L", torso, new Vector3(-.15f, -.03f, 0f), new Vector3(.14f, .17f, .27f), material);
                Box(view.Root.transform, "RagHem_C", torso, new Vector3(.01f, -.06f, 0f), new Vector3(.15f, .23f, .27f), trim);
                Box(view.Root.transform, "RagHem_R", torso, new Vector3(.16f, -.02f, 0f), new Vector3(.12f, .15f, .27f), material);
                Box(view.Root.transform, "BanditCollar", torso, new Vector3(0f, .47f, .02f), new Vector3(.36f, .09f, .24f), trim);
                Box(view.Root.transform, "BanditStrap", torso, new Vector3(.03f, .28f, .15f), new Vector3(.09f, .44f, .02f), leather);
            }
            if (head != null)
            {
                Box(view.Root.transform, "FaceBandana", head, new Vector3(0f, .055f, .105f), new Vector3(.235f, .10f, .045f), bandana);
                Box(view.Root.transform, "BandanaKnot", head, new Vector3(0f, .060f, -.115f), new Vector3(.06f, .09f, .05f), bandana);
            }
            // Looted gear: red armband, sash, insignia and a torn sleeve.
            if (view.Trophy != TrophyNone)
            {
                // Trophy pieces are added on top of the base jacket, so a trophy wearer has both
                // layers.
                if (leftArm != null)
                    Box(view.Root.transform, "TrophyRedArmband", leftArm, new Vector3(0f, -.10f, 0f), new Vector3(.175f, .065f, .175f), red);
                if (torso != null)
                {
                    Box(view.Root.transform, "TrophySash", torso, new Vector3(-.10f, .30f, .155f), new Vector3(.10f, .42f, .03f), red);
                    Box(view.Root.transform, "TrophyInsignia", torso, new Vector3(.14f, .40f, .155f), new Vector3(.10f, .07f, .02f), trim);
                    Box(view.Root.transform, "TrophyTear", torso, new Vector3(-.12f, .12f, .15f), new Vector3(.13f, .18f, .02f), leather);
                    Box(view.Root.transform, "TrophyRag", torso, new Vector3(.18f, -.05f, -.02f), new Vector3(.11f, .19f, .27f), material);
                }
                if (rightArm != null)
                    Box(view.Root.transform, "TrophyTornSleeve", rightArm, new Vector3(.02f, -.16f, 0f), new Vector3(.19f, .10f, .19f), leather);
            }
            // The leader's extra pieces replace the belt that ordinary raiders get in the else
            // branch.
            if (leader)
            {
                // The boss: cloak, mantle, sash, pauldron and a hat instead of the cap.
                SetPartActive(view.Rig.transform, "Hips/TorsoPivot/HeadPivot/Cap", false);
                SetPartActive(view.Rig.transform, "Hips/TorsoPivot/HeadPivot/CapBrim", false);
                if (torso != null)
                {
                    Box(view.Root.transform, "BossCloak", torso, new Vector3(0f, .02f, -.2f), new Vector3(.66f, .98f, .09f), material);
                    Box(view.Root.transform, "BossMantle", torso, new Vector3(0f, .45f, -.03f), new Vector3(.62f, .18f, .34f), leather);
                    Box(view.Root.transform, "BossSash", torso, new Vector3(0f, .23f, .155f), new Vector3(.42f, .09f, .03f), Mat("BanditSash", new Color(0.52f, 0.12f, 0.1f)));
                }
                if (rightArm != null)
                {
                    Box(view.Root.transform, "BossPauldron", rightArm, new Vector3(0f, -.015f, 0f), new Vector3(.27f, .13f, .28f), metal);
                    Box(view.Root.transform, "BossPauldronPlate", rightArm, new Vector3(0f, .055f, 0f), new Vector3(.22f, .05f, .23f), leather);
                }
                if (head != null)
                {
                    Sphere(view.Root.transform, "BossHatCrown", head, new Vector3(0f, .21f, 0f), new Vector3(.26f, .16f, .26f), leather);
                    Box(view.Root.transform, "BossHatBrim", head, new Vector3(0f, .15f, .02f), new Vector3(.43f, .035f, .43f), leather);
                }
            }
            else if (hips != null)
            {
                // Only non-leader raiders get a belt.
                Box(view.Root.transform, "RaiderBelt", hips, new Vector3(0f, .02f, 0f), new Vector3(.38f, .06f, .26f), leather);
            }
            if (hand != null)
            {
                // Role 4 gets an axe; every other role, leader included, gets the sawed-off model.
                var weapon = role == 4
                    ? WeaponModelFactory.Build("axe", hand, "Axe")
                    : WeaponModelFactory.Build("sawed_off", hand, "SawedOff");
                // Turns the weapon 90 degrees about the hand's x axis. The null check covers a
                // factory that returns nothing.
                if (weapon != null) weapon.transform.localRotation = Quaternion.Euler(90, 0, 0);
            }
        }

        /// <summary>
        /// Uses its own seed formula. For example, id 4: 4*31+7=131, 131 % 3 = 2. Id 2: 69 % 3 = 0,
        /// which gives a beret and a white armband. Role 1 (heller) gets medic marks and no weapon;
        /// role 2 is the leader.
        /// </summary>
        private void BuildOrderOutfit(View view, byte role)
        {
            int seed = Mathf.Abs(view.NpcId * 31 + 7) % OrderCoatColors.Length;
            bool leader = role == 2;
            bool heller = role == 1;
            Color coat = leader ? new Color(0.11f, 0.16f, 0.24f) : OrderCoatColors[seed];
            var coatMat = Mat("OrderCoat" + seed, coat);
            var trim = Mat("OrderTrim", new Color(0.56f, 0.72f, 0.86f));
            var white = Mat("OrderWhite", new Color(0.86f, 0.88f, 0.87f));
            var dark = Mat("NpcDark", new Color(0.10f, 0.11f, 0.13f));
            var metal = Mat("NpcMetal", new Color(0.28f, 0.29f, 0.31f));
            Mat("NpcWood", new Color(0.35f, 0.26f, 0.18f));
            var lamp = Mat("OrderLantern", new Color(1f, 0.76f, 0.38f));
            // Emission makes the lantern glow. The material is cached, so each Order build
            // reapplies the same emission to it.
            SetEmission(lamp, new Color(1f, 0.55f, 0.18f) * 1.7f);
            Transform torso = view.Rig.Torso;
            Transform hips = Find(view.Rig.transform, "Hips");
            Transform head = Find(view.Rig.transform, "Hips/TorsoPivot/HeadPivot");
            Transform leftArm = Find(view.Rig.transform, "Hips/TorsoPivot/Shoulder_L");
            Transform rightArm = Find(view.Rig.transform, "Hips/TorsoPivot/Shoulder_R");
            Transform hand = view.Rig.RightHand;
            // The greatcoat and skirt share coatMat. The collar and placket use the trim colour.
            if (torso != null)
            {
                Box(view.Root.transform, "Greatcoat", torso, new Vector3(0f, .25f, .01f), new Vector3(.46f, .5f, .28f), coatMat);
                Box(view.Root.transform, "GreatcoatSkirt", torso, new Vector3(0f, -.10f, 0f), new Vector3(.48f, .32f, .28f), coatMat);
                Box(view.Root.transform, "GreatcoatCollar", torso, new Vector3(0f, .48f, .02f), new Vector3(.36f, .09f, .25f), trim);
                Box(view.Root.transform, "FrontPlacket", torso, new Vector3(0f, .26f, .148f), new Vector3(.05f, .44f, .02f), trim);
                // Three buttons stepping down 0.11 from y 0.36: at 0.36, 0.25 and 0.14.
                for (int i = 0; i < 3; i++)
                    Box(view.Root.transform, "Button" + i, torso, new Vector3(.06f, .36f - i * .11f, .16f), new Vector3(.035f, .035f, .02f), metal);
                // The medic carries a red-crossed satchel at his side.
                if (heller)
                {
                    Box(view.Root.transform, "MedicSatchel", torso, new Vector3(.27f, .12f, .02f), new Vector3(.14f, .20f, .24f), white);
                    Box(view.Root.transform, "MedicCross", torso, new Vector3(.345f, .13f, .02f), new Vector3(.02f, .11f, .055f), Mat("OrderMedicRed", new Color(0.65f, 0.12f, 0.12f)));
                    Box(view.Root.transform, "MedicCrossBar", torso, new Vector3(.345f, .13f, .02f), new Vector3(.02f, .055f, .11f), Mat("OrderMedicRed", new Color(0.65f, 0.12f, 0.12f)));
                }
            }
            // Every Order man wears an armband; the medic's carries a red cross.
            if (leftArm != null)
            {
                // Seed 0 gets a white armband; seeds 1 and 2 get the trim colour.
                Box(view.Root.transform, "OrderArmband", leftArm, new Vector3(0f, -.10f, 0f), new Vector3(.16f, .08f, .16f), seed == 0 ? white : trim);
                if (heller)
                {
                    Box(view.Root.transform, "ArmbandCross_V", leftArm, new Vector3(0f, -.10f, .085f), new Vector3(.035f, .075f, .02f), Mat("OrderMedicRed", new Color(0.65f, 0.12f, 0.12f)));
                    Box(view.Root.transform, "ArmbandCross_H", leftArm, new Vector3(0f, -.10f, .085f), new Vector3(.075f, .035f, .02f), Mat("OrderMedicRed", new Color(0.65f, 0.12f, 0.12f)));
                }
            }
            if (head != null)
            {
                if (leader)
                {
                    // The rig's hood parts are hidden so the officer cap is not buried in them.
                    // Missing parts are skipped silently.
                    SetPartActive(view.Rig.transform, "Hips/TorsoPivot/HeadPivot/Hood", false);
                    SetPartActive(view.Rig.transform, "Hips/TorsoPivot/HeadPivot/HoodRim", false);
                    Box(view.Root.transform, "OfficerCap", head, new Vector3(0f, .205f, 0f), new Vector3(.25f, .11f, .25f), coatMat);
                    Box(view.Root.transform, "OfficerCapBand", head, new Vector3(0f, .165f, 0f), new Vector3(.255f, .035f, .255f), trim);
                    Box(view.Root.transform, "OfficerCapBrim", head, new Vector3(0f, .16f, .11f), new Vector3(.27f, .025f, .14f), dark);
                }
                else if (seed == 0)
                {
                    SetPartActive(view.Rig.transform, "Hips/TorsoPivot/HeadPivot/Hood", false);
                    SetPartActive(view.Rig.transform, "Hips/TorsoPivot/HeadPivot/HoodRim", false);
                    Sphere(view.Root.transform, "Beret", head, new Vector3(0f, .20f, 0f), new Vector3(.28f, .09f, .28f), coatMat);
                    Box(view.Root.transform, "BeretBand", head, new Vector3(0f, .155f, 0f), new Vector3(.235f, .035f, .235f), trim);
                }
                else Box(view.Root.transform, "HoodBadge", head, new Vector3(0f, .17f, .075f), new Vector3(.07f, .05f, .03f), trim);
            }
            // Leader-only pieces: cloak, mantle, epaulettes, lantern and belt.
            if (leader)
            {
                if (torso != null)
                {
                    Box(view.Root.transform, "OfficerCloak", torso, new Vector3(0f, .02f, -.21f), new Vector3(.66f, 1.02f, .09f), coatMat);
                    Box(view.Root.transform, "OfficerMantle", torso, new Vector3(0f, .45f, -.03f), new Vector3(.62f, .16f, .36f), trim);
                }
                if (rightArm != null)
                    Box(view.Root.transform, "OfficerEpaulette_R", rightArm, new Vector3(0f, .035f, 0f), new Vector3(.17f, .045f, .18f), trim);
                if (leftArm != null)
                    Box(view.Root.transform, "OfficerEpaulette_L", leftArm, new Vector3(0f, .035f, 0f), new Vector3(.17f, .045f, .18f), trim);
                if (hips != null)
                {
                    Box(view.Root.transform, "OfficerLantern", hips, new Vector3(.21f, -.03f, .10f), new Vector3(.10f, .15f, .10f), lamp);
                    Box(view.Root.transform, "OfficerLanternFrame", hips, new Vector3(.21f, .06f, .10f), new Vector3(.12f, .03f, .12f), metal);
                    Box(view.Root.transform, "OfficerBelt", hips, new Vector3(0f, .02f, 0f), new Vector3(.39f, .06f, .26f), dark);
                }
            }
            // The heller gets no weapon. Role 4 gets a crowbar and everyone else a carbine.
            if (hand != null && !heller)
            {
                var weapon = role == 4
                    ? WeaponModelFactory.Build("crowbar", hand, "Crowbar")
                    : WeaponModelFactory.Build("carbine", hand, "Carbine");
                if (weapon != null) weapon.transform.localRotation = Quaternion.Euler(90, 0, 0);
            }
        }

        /// <summary>
        /// The label sits 2.15 above the root and uses the UI font. Its text is fixed once here,
        /// and UpdateLabel only appends or removes a health line.
        /// </summary>
        private void BuildLabel(View view, bool order, byte role)
        {
            GameObject tag = new GameObject("NameLabel");
            tag.transform.SetParent(view.Root.transform, false);
            tag.transform.localPosition = new Vector3(0f, 2.15f, 0f);
            TextMesh label = tag.AddComponent<TextMesh>();
            label.font = UiFactory.Font;
            label.fontSize = 48;
            label.characterSize = 0.09f;
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            // Light blue for Order and orange for every other faction. This colour is kept as
            // LabelBaseColor for flashes and highlights.
            Color labelColor = order ? new Color(0.7f, 0.84f, 0.96f) : new Color(1f, 0.66f, 0.4f);
            label.color = labelColor;
            // The leader's name is set by faction, and his font is larger.
            if (role == FactionNpcRole.Leader)
            {
                label.fontSize = 54;
                label.text = order ? "Старшина Кремень" : "Ржавый";
            }
            else if (role == FactionNpcRole.Medic) label.text = "Медик Ордена";
            else if (role == FactionNpcRole.Melee) label.text = order ? "Топорщик" : "Головорез";
            else if (order) label.text = "Стражник";
            else
            {
                // A bandit in looted gear has it named on his label.
                string garb = view.Trophy == TrophyOrder ? " · куртка Ордена" : view.Trophy == TrophyOversight ? " · форма Надзора" : string.Empty;
                // A trophy raider's label gets a suffix naming his gear; others get an empty
                // suffix.
                label.text = "Налётчик" + garb;
            }
            view.Label = label;
            view.LabelBaseColor = labelColor;
            // BaseLabel lets UpdateLabel restore the plain name after the health line goes away.
            view.BaseLabel = label.text;
            // A man behind a wall is not named through the wall.
            tag.AddComponent<WorldLabelOcclusion>();

            // Renderer.material gives this label its own material instance, so flashing or
            // highlighting one label does not tint the others.
            view.LabelMaterial = label.GetComponent<Renderer>() == null ? null : label.GetComponent<Renderer>().material;
        }

        // A long safety net so a missed network message can never leave an
        // old character behind forever.
        private void PruneStaleViews()
        {
            // Runs in two passes: a Dictionary cannot be modified while it is being enumerated.
            staleViews.Clear();
            float now = Time.time;
            foreach (var pair in views)
                if (now - pair.Value.LastSeen > ViewTimeout) staleViews.Add(pair.Key);
            for (int i = 0; i < staleViews.Count; i++)
            {
                int npcId = staleViews[i];
                View view;
                if (!views.TryGetValue(npcId, out view)) continue;
                // Destroying the root removes the rig, outfit and label with it. Tracers are
                // parented to the manager and stay.
                if (view.Root != null) Destroy(view.Root);
                // Keeps highlightedLeaderId from pointing at a removed view.
                if (highlightedLeaderId == npcId) highlightedLeaderId = 0;
                views.Remove(npcId);
            }
        }
        private void Update()
        {
            // Capping delta at 0.1 s keeps one long frame from ending effects or finishing the
            // death roll at once. For example, a 0.5 s hitch ages a 0.14 s tracer by only 0.1 s.
            float delta = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            // Without a main camera, every view counts as near, and UpdateLabel returns early.
            Camera cam = Camera.main;
            // Pruning first means the loop never poses a view that is about to be destroyed.
            PruneStaleViews();
            foreach (View view in views.Values)
            {
                if (view.Root == null) continue;
                bool nearEnough = cam == null || ChunkRenderer.IsWithinDrawDistance(cam.transform.position, view.Root.transform.position);
                // SetActive is called only on a change in range. Out-of-range views skip all
                // posing and label work.
                if (view.Root.activeSelf != nearEnough) view.Root.SetActive(nearEnough);
                if (!nearEnough) continue;
                if (view.State == 3)
                {
                    // Dead bodies keep their yaw and roll toward 78 degrees about z. The factor 1
                    // - exp(-6*delta) makes the smoothing independent of frame rate; at 60 fps it
                    // is about 0.095 per frame. Dead views do not sample the buffer, so they stay
                    // where they fell.
                    view.Root.transform.rotation = Quaternion.Slerp(view.Root.transform.rotation, Quaternion.Euler(0f, view.Yaw, 78f), 1f - Mathf.Exp(-6f * delta));
                }
                else
                {
                    Vector3 position;
                    float yaw;
                    byte state;
                    // Sampled in the past through the view's own snapshot
                    // buffer, so a hop between two positions reads as
                    // walking rather than teleporting.
                    if (view.Motion.Sample(Time.time - InterpolationDelay, out position, out yaw, out state))
                    {
                        view.Root.transform.position = position;
                        view.Yaw = yaw;
                    }
                    else
                    {
                        // When the buffer cannot produce a sample, the latest received target is
                        // drawn directly.
                        view.Root.transform.position = view.Target;
                        view.Yaw = view.TargetYaw;
                    }
                    view.Root.transform.rotation = Quaternion.Euler(0f, view.Yaw, 0f);
                    if (view.Rig != null)
                    {
                        // FireUntil is set by Shot, SkirmishShot and Melee events.
                        bool firing = Time.time < view.FireUntil;
                        bool pose = view.State == 2 || firing; // chasing or firing both mean weapon up
                        // When the weapon is up without an aim, the rig is pitched 3 degrees.
                        float aimPitch = pose ? 3f : 0f;
                        // Firing with a known aim turns the body toward AimYaw by at most
                        // 900*delta degrees, which is 15 degrees at 60 fps. This overrides the
                        // sampled yaw for the frame.
                        if (firing && view.HasAim)
                        {
                            view.Yaw = Mathf.MoveTowardsAngle(view.Yaw, view.AimYaw, 900f * delta);
                            view.Root.transform.rotation = Quaternion.Euler(0f, view.Yaw, 0f);
                            aimPitch = view.AimPitch;
                        }
                        else if (pose && view.HasAim)
                        {
                            aimPitch = view.AimPitch;
                        }
                        // Pitch is clamped to -20..30 before it reaches the rig.
                        view.Rig.SetAim(0f, Mathf.Clamp(aimPitch, -20f, 30f), pose);
                        // Outside the melee and medic roles, a posed rig gets a second hand point
                        // 0.28 along the right hand's local -y. Otherwise that hand point is
                        // cleared.
                        if (pose && view.Role != FactionNpcRole.Melee && view.Role != FactionNpcRole.Medic && view.Rig.RightHand != null)
                        {
                            Vector3 handPoint = view.Rig.RightHand.TransformPoint(0f, -0.28f, 0f);
                            view.Rig.SetSupportHand(handPoint, view.Rig.RightHand.rotation);
                        }
                        else view.Rig.ClearSupportHand();
                        // Flinch weight falls from 1 to 0 over the 0.2 s after a Hit and is
                        // clamped at 0 afterwards. For example, with 0.1 s left it is 0.5, giving
                        // a -3.5 degree tilt.
                        float support = Mathf.Clamp01((view.FlinchUntil - Time.time) / 0.2f);
                        // Looted-gear raiders always lean 4 degrees on x while alive.
                        float aimRecoil = HasTrophyRedGear(view.Trophy) ? -4f : 0f;
                        float flinch = -7f * support;
                        // The tilts add up. A trophy raider mid-flinch at weight 0.5 gets -4 +
                        // -3.5 = -7.5 degrees. With no tilt the rotation is reset to identity.
                        view.Rig.transform.localRotation = aimRecoil != 0f || flinch != 0f ? Quaternion.Euler(aimRecoil + flinch, 0f, 0f) : Quaternion.identity;
                    }
                }
                // The highlight enlarges the whole root, rig and label included, by 4.5%. The
                // scale is written only when it differs.
                Vector3 scale = view.Highlighted ? Vector3.one * 1.045f : Vector3.one;
                if (view.Root.transform.localScale != scale) view.Root.transform.localScale = scale;
                UpdateLabel(view, cam);
            }
            // Tracers and impacts age once per frame, after all views.
            UpdateTracers(delta);
        }

        /// <summary>
        /// Dead NPCs never show a name. A leader's name shows only when the camera aims within the
        /// wider LeaderAimDot cone, at any distance. Other NPCs show within NameplateRange or when
        /// aimed at within the AimDot cone. For example, a guard 30 units away and 10 degrees off
        /// the camera's forward gives a dot of 0.985, so his name shows; at 20 degrees (0.94) it
        /// does not.
        /// </summary>
        private void UpdateLabel(View view, Camera camera)
        {
            if (view.Label == null || camera == null) return;
            bool visible = view.State != 3;
            if (visible)
            {
                // The aim point is 1.75 above the root, roughly head height.
                Vector3 toNpc = view.Root.transform.position + new Vector3(0f, 1.75f, 0f) - camera.transform.position;
                float distance = toNpc.magnitude;
                float threshold = view.Role == FactionNpcRole.Leader ? LeaderAimDot : AimDot;
                bool aimed = distance > 0.001f && Vector3.Dot(camera.transform.forward, toNpc / distance) >= threshold;
                visible = view.Role == FactionNpcRole.Leader ? aimed : distance <= NameplateRange || aimed;
            }
            // SetActive is called only when visibility changes.
            if (view.Label.gameObject.activeSelf != visible) view.Label.gameObject.SetActive(visible);
            if (!visible) return;

            // A hurt man's health rides with his name; the text only changes
            // when the number does.
            if (view.Hp > 0 && view.Hp < 100 && view.BaseLabel.Length > 0)
            {
                // Health shows only for 1 to 99; 100 counts as full, and 0 or below shows the
                // plain name. The colour tag relies on TextMesh rich text.
                string text = view.BaseLabel + "\n<color=#ff8a5c>" + view.Hp + "/100</color>";
                // Reassigning text only on a change avoids rebuilding the mesh every frame.
                if (view.LastLabelText != text)
                {
                    view.LastLabelText = text;
                    view.Label.text = text;
                }
            }
            else if (view.LastLabelText.Length > 0)
            {
                // Runs once when health returns to 100 or drops to 0, then LastLabelText stays
                // empty.
                view.LastLabelText = string.Empty;
                view.Label.text = view.BaseLabel;
            }

            // Copying the camera rotation keeps the text parallel to the screen.
            view.Label.transform.rotation = camera.transform.rotation;
            if (view.LabelMaterial != null)
            {
                // A Hit event turns the label red for 0.18 s.
                Color color = view.FlashUntil > Time.time ? new Color(1f, .25f, .2f) : view.LabelBaseColor;
                if (view.Highlighted)
                    // A bright lift, not a colour change.
                    color = Color.Lerp(color, Color.white, .45f);
                // This tints only this label's own material instance.
                SetColor(view.LabelMaterial, color);
            }
        }

        // The nearest leader within range, inside the forward cone (unless
        // almost on top of the player) and in line of sight.
        public bool TryFindLeaderAimed(Vector3 position, Vector3 forward, float range, out int npcId, out byte factionId, out string name, float minDot = LeaderAimDot)
        {
            // The outputs are zeroed so a miss returns 0, 0 and an empty name.
            npcId = 0;
            factionId = 0;
            name = string.Empty;
            // bestDistance starts at range and shrinks with each accepted leader, so the nearest
            // one that passes wins. Distance is measured flat on the xz plane.
            float bestDistance = range;
            Vector3 eye = position + new Vector3(0f, 1.55f, 0f);
            foreach (View view in views.Values)
            {
                if (view.Role != FactionNpcRole.Leader || view.Root == null) continue;
                Vector3 flat = view.Root.transform.position - position;
                flat.y = 0f;
                float distance = flat.magnitude;
                if (distance > bestDistance) continue;
                // Within 0.2 units the cone test is skipped. forward is not flattened, so looking
                // steeply up or down lowers the dot and can reject a leader straight ahead.
                if (distance > 0.2f && Vector3.Dot(forward, flat / distance) < minDot) continue;
                // A leader behind a wall is not picked.
                if (!HasLineOfSight(eye, view.Root.transform.position + new Vector3(0f, 1.25f, 0f))) continue;
                bestDistance = distance;
                npcId = view.NpcId;
                factionId = view.FactionId;
                // The name is the label's current text, which can include the health line. If the
                // label is missing, a fixed fallback name is used.
                name = view.Label != null ? view.Label.text : "Лидер";
            }
            // An NPC whose id is 0 can never be reported as found.
            return npcId != 0;
        }

        /// <summary>
        /// Targets within 0.5 units always count as visible. The ray on the core collision grid
        /// stops 0.35 short of the target point, so geometry in that last stretch does not block.
        /// For example, a 10-unit gap casts 9.65.
        /// </summary>
        private static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance <= 0.5f) return true;
            Zendenia.Core.Physics.RaycastHit hit;
            return !Zendenia.Core.World.GameWorld.Collision.Grid.Raycast(
                new Zendenia.Core.Math.Vec3(from.x, from.y, from.z),
                new Zendenia.Core.Math.Vec3(delta.x, delta.y, delta.z),
                distance - 0.35f, out hit);
        }

        public void HighlightLeader(int npcId)
        {
            // Repeating the same id is a no-op. The role is not checked, so any known id can be
            // highlighted.
            if (highlightedLeaderId == npcId) return;
            View previous;
            // With no previous highlight, the id-0 lookup finds nothing.
            if (views.TryGetValue(highlightedLeaderId, out previous)) previous.Highlighted = false;
            highlightedLeaderId = npcId;
            View current;
            // An unknown id is still stored as highlighted even though no view is flagged.
            if (npcId != 0 && views.TryGetValue(npcId, out current)) current.Highlighted = true;
        }

        public void ClearHighlight()
        {
            HighlightLeader(0);
        }

        /// <summary>
        /// Flat xz distance, inclusive of range, with no line-of-sight test. State is not checked,
        /// so a leader in state 3 still counts.
        /// </summary>
        public bool HasLeaderNear(Vector3 position, float range)
        {
            foreach (View view in views.Values)
            {
                if (view.Role != FactionNpcRole.Leader || view.Root == null) continue;
                Vector3 flat = view.Root.transform.position - position;
                flat.y = 0f;
                if (flat.sqrMagnitude <= range * range) return true;
            }
            return false;
        }

        /// <summary>
        /// On failure every output is zero. On success the position is the drawn, delayed position,
        /// not the latest received one.
        /// </summary>
        public bool TryGetView(int npcId, out Vector3 position, out byte factionId, out byte role)
        {
            position = Vector3.zero;
            factionId = 0;
            role = 0;
            View view;
            if (!views.TryGetValue(npcId, out view) || view.Root == null) return false;
            position = view.Root.transform.position;
            factionId = view.FactionId;
            role = view.Role;
            return true;
        }

        /// <summary>
        /// Returns the label's current text, health line included. Unknown ids or a missing label
        /// give "NPC".
        /// </summary>
        public string NameOf(int npcId)
        {
            View view;
            return views.TryGetValue(npcId, out view) && view.Label != null ? view.Label.text : "NPC";
        }

        private void SpawnTracer(NpcEventMessage message)
        {
            // A player's shot starts at the given position; an NPC's shot
            // starts at chest height above his feet.
            Vector3 origin = message.Kind == NpcEventKind.SkirmishShot
                ? message.Position
                : message.Position + new Vector3(0f, 1.45f, 0f);
            // The end point is chosen in order: an explicit target position, then a known target's
            // body 1.2 above its root, then 18 units along world +z from the origin.
            Vector3 end;
            if (message.TargetPosition.sqrMagnitude > 0.01f)
            {
                end = message.TargetPosition;
            }
            else
            {
                View target;
                if (message.TargetId > 0 && views.TryGetValue(message.TargetId, out target) && target.Root != null)
                    end = target.Root.transform.position + new Vector3(0f, 1.2f, 0f);
                else
                    end = origin + new Vector3(0f, 0f, 18f);
            }
            // Every NPC shot uses the same warm colour.
            SpawnTracerBetween(origin, end, new Color(1f, 0.78f, 0.38f));
        }

        /// <summary>
        /// The line lasts 0.14 s, tapering from 0.055 to 0.012 wide. Its material is shared under
        /// the "Tracer" key, so only the per-line start and end colours follow the color argument.
        /// </summary>
        private void SpawnTracerBetween(Vector3 from, Vector3 to, Color color)
        {
            GameObject go = new GameObject("NpcTracer");
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.055f;
            line.endWidth = 0.012f;
            line.numCapVertices = 2;
            line.sharedMaterial = Mat("Tracer", color);
            line.startColor = new Color(color.r, color.g, color.b, 0.95f);
            // The end fades to almost transparent, with green and blue reduced toward orange.
            line.endColor = new Color(color.r, color.g * 0.6f, color.b * 0.2f, 0.05f);
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            tracers.Add(new Tracer { Root = go, Line = line, Life = 0.14f });
        }

        /// <summary>
        /// Positions within 0.01 units of the world origin are ignored, following the file's rule
        /// that a zero position means absent. The sphere is 0.09 across, has its collider removed,
        /// and lasts 0.1 s in the tracers list.
        /// </summary>
        private void SpawnImpact(Vector3 position)
        {
            if (position.sqrMagnitude < 0.0001f) return;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "ImpactFlash";
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            go.transform.localScale = Vector3.one * 0.09f;
            Collider c = go.GetComponent<Collider>();
            if (c != null) Destroy(c);
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null)
            {
                Material material = Mat("ImpactFlash", new Color(1f, 0.62f, 0.2f));
                // The emission goes on the shared "ImpactFlash" material, so every flash glows the
                // same.
                SetEmission(material, new Color(1f, 0.55f, 0.12f) * 2.2f);
                renderer.sharedMaterial = material;
            }
            tracers.Add(new Tracer { Root = go, Line = null, Life = 0.1f });
        }

        private void UpdateTracers(float delta)
        {
            // Iterating backwards keeps RemoveAt from skipping the next element.
            for (int i = tracers.Count - 1; i >= 0; i--)
            {
                Tracer tracer = tracers[i];
                tracer.Life -= delta;
                if (tracer.Life <= 0f)
                {
                    // Destroy is deferred to the end of the frame. The entry is removed from the
                    // list right away.
                    if (tracer.Root != null) Destroy(tracer.Root);
                    tracers.RemoveAt(i);
                    continue;
                }
                // Tracer is a struct and the list indexer returns a copy, so the reduced Life has
                // to be written back.
                tracers[i] = tracer;
            }
        }

        /// <summary>
        /// A byte maps to 256 steps of 1.40625 degrees. For example, 64 gives 90 and 255 gives
        /// 358.59.
        /// </summary>
        private static float YawOf(byte value)
        {
            return value * (360f / 256f);
        }

        /// <summary>
        /// Null-safe wrapper. Transform.Find follows a slash-separated path of child names.
        /// </summary>
        private static Transform Find(Transform root, string path)
        {
            return root == null ? null : root.Find(path);
        }

        /// <summary>
        /// A missing part is silently ignored.
        /// </summary>
        private static void SetPartActive(Transform root, string path, bool active)
        {
            Transform part = Find(root, path);
            if (part != null) part.gameObject.SetActive(active);
        }

        /// <summary>
        /// With no bone, the piece hangs from root, which here is always view.Root, so it is still
        /// removed with the view. The collider is removed, and the material is shared, not copied.
        /// </summary>
        private GameObject Box(Transform root, string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent != null ? parent : root, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = localScale;
            Collider c = go.GetComponent<Collider>();
            if (c != null) Destroy(c);
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Same as Box, with a sphere primitive.
        /// </summary>
        private GameObject Sphere(Transform root, string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            go.transform.SetParent(parent != null ? parent : root, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = localScale;
            Collider c = go.GetComponent<Collider>();
            if (c != null) Destroy(c);
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// A cached entry whose material has been destroyed compares equal to null and is rebuilt.
        /// The shader falls back from URP Lit to Standard to Unlit/Color. The color argument
        /// matters only the first time a key is seen.
        /// </summary>
        private Material Mat(string key, Color color)
        {
            Material cached;
            if (materials.TryGetValue(key, out cached) && cached != null) return cached;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            var material = new Material(shader) { name = key };
            SetColor(material, color);
            // Only shaders that expose _Smoothness, such as URP Lit, get this low value.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.10f);
            materials[key] = material;
            return material;
        }

        /// <summary>
        /// Writes _BaseColor (URP) and _Color (Standard, Unlit) wherever the shader has them.
        /// </summary>
        private static void SetColor(Material material, Color color)
        {
            if (material == null) return;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }

        private static void SetEmission(Material material, Color color)
        {
            // Materials without an emission property are left alone. The _EMISSION keyword must be
            // on before an emission colour shows.
            if (material == null || !material.HasProperty("_EmissionColor")) return;
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color);
        }

        /// <summary>
        /// A class, not a struct, so changes made while enumerating views.Values persist in the
        /// dictionary.
        /// </summary>
        private sealed class View
        {
            public int NpcId;
            public byte FactionId;
            public byte Role;
            // The looted gear he wears (TrophyNone for a raider in his own
            // gear), derived from his id so every client dresses him alike.
            public byte Trophy;
            /// <summary>
            /// Values used here: 0 idle after respawn, 2 weapon-up pose, 3 dead.
            /// </summary>
            public byte State;
            /// <summary>
            /// The latest received position. Yaw and the root hold what is actually drawn.
            /// </summary>
            public Vector3 Target;
            public float TargetYaw;
            public float Yaw;
            public bool HasTarget;
            public GameObject Root;
            public HumanoidRig Rig;
            public TextMesh Label;
            public Material LabelMaterial;
            public Color LabelBaseColor;
            /// <summary>
            /// FlashUntil, FireUntil and FlinchUntil are Time.time deadlines. Zero means expired.
            /// </summary>
            public float FlashUntil;
            public float FireUntil;
            public float FlinchUntil;
            /// <summary>
            /// World yaw and pitch in degrees, written by AimAt.
            /// </summary>
            public float AimYaw;
            public float AimPitch;
            public bool HasAim;
            /// <summary>
            /// Never -1 from updates, since ApplyTarget skips negative values. 100 is treated as
            /// full health by the label.
            /// </summary>
            public short Hp;
            // The highlighted leader is drawn slightly larger with a
            // brighter label.
            public bool Highlighted;
            /// <summary>
            /// Time.time of the last snapshot, delta or respawn for this NPC.
            /// </summary>
            public float LastSeen;
            // The label's plain text and the last text with health written,
            // so the string is rebuilt only when the health changes.
            public string BaseLabel = string.Empty;
            public string LastLabelText = string.Empty;
            // Recent snapshot positions, sampled a fixed delay behind so the
            // renderer lands between two of them instead of on them.
            public readonly MotionBuffer Motion = new MotionBuffer(8);
        }

        /// <summary>
        /// Value type stored in a list, so updates must be written back by index. Line is null for
        /// impact spheres, and Life is the seconds remaining.
        /// </summary>
        private struct Tracer
        {
            public GameObject Root;
            public LineRenderer Line;
            public float Life;
        }

    }
}
