/*
 * Keeps one client-side view per trader net id, built on a spawn event and torn down on a leave
 * event; any other event for a known id only refreshes its target position and yaw and appends a
 * timed sample to its motion buffer. Each frame, Update hides views beyond draw distance. It moves
 * junk traders by sampling their buffer 0.3 s in the past and turns shop traders smoothly toward
 * their yaw. It also shows the role label only on the highlighted view. TryFindAimed picks the
 * trader under the player's gaze and Highlight marks it; Remove clears that mark and closes an
 * open trade window for the departing trader. All stall parts share one lazily built material.
 */
using System.Collections.Generic;
using Zendenia.Client.Player;
using Zendenia.Net;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Client.World
{
    /// <summary>Торговцы мира: странствующий скупщик хлама (позиция интерполируется по буферу движения) и торговец снаряжением за прилавком под навесом. Подпись роли видна, когда на торговца наведён взгляд.</summary>
    public sealed class TraderViewManager : MonoBehaviour
    {
        /// <summary>
        /// Event kinds are compared with message.Kind; any kind other than these two counts as an
        /// update.
        /// </summary>
        private const byte EventSpawned = 0;
        private const byte EventLeft = 2;
        /// <summary>
        /// Trader kinds are compared with message.TraderKind; only 0 is treated as the junk trader.
        /// </summary>
        private const byte JunkTrader = 0;
        private const byte ShopTrader = 1;
        /// <summary>
        /// Junk traders are drawn this many seconds behind the newest sample, so the buffer usually
        /// holds a sample on each side of the sampled time.
        /// </summary>
        private const float InterpolationDelay = 0.3f;

        /// <summary>
        /// Views keyed by net id, created in Apply and dropped in Remove.
        /// </summary>
        private readonly Dictionary<uint, View> views = new Dictionary<uint, View>(8);
        /// <summary>
        /// Static, so every manager and every stall part shares the one material TentMaterial
        /// creates.
        /// </summary>
        private static Material tentMaterial;
        public static TraderViewManager Instance { get; private set; }
        public int Count { get { return views.Count; } }

        public static TraderViewManager Create(Transform parent)
        {
            GameObject root = new GameObject("TraderViews");
            root.transform.SetParent(parent, false);
            return root.AddComponent<TraderViewManager>();
        }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // Another manager's Awake may already have replaced Instance, so it is cleared only if
            // it still points here.
            if (Instance == this) { Instance = null; }
        }

        public void Apply(TraderEventMessage message)
        {
            // Leave is handled before the lookup; Remove ignores ids it doesn't know.
            if (message.Kind == EventLeft) { Remove(message.NetId); return; }
            View view;
            if (!views.TryGetValue(message.NetId, out view))
            {
                // A non-spawn event for an unknown id is dropped, so a view is never built from a
                // move alone.
                if (message.Kind != EventSpawned) { return; }
                view = Build(message);
                views[message.NetId] = view;
                // Build already stores the first motion sample. A repeated spawn for a known id
                // skips this branch and is treated as a plain update, without a rebuild.
                return;
            }
            view.Target = message.Position;
            view.TargetYaw = message.Yaw;
            // Samples are stamped with Time.time, which is the clock Update subtracts
            // InterpolationDelay from.
            view.Motion.Add(Time.time, message.Position, message.Yaw, 0);
        }

        /// <summary>Фигура и подпись роли; у торговца снаряжением ещё прилавок, навес на четырёх столбах и подзор.</summary>
        private View Build(TraderEventMessage message)
        {
            // Yaw starts equal to the target, so a shop trader doesn't swing round on its first
            // frame.
            View view = new View { NetId = message.NetId, Kind = message.TraderKind, Target = message.Position, TargetYaw = message.Yaw, Yaw = message.Yaw };
            view.Motion.Add(Time.time, message.Position, message.Yaw, 0);
            view.Root = new GameObject("Trader_" + message.NetId);
            view.Root.transform.SetParent(transform, false);
            view.Root.transform.position = message.Position;
            view.Root.transform.rotation = Quaternion.Euler(0f, message.Yaw, 0f);
            // Only kind 0 counts as junk; kind 1 or any other value gets the stall.
            bool junk = message.TraderKind == JunkTrader;
            view.Rig = HumanoidRig.Create(view.Root.transform, junk ? HumanoidRole.Scavenger : HumanoidRole.Supplier, "Visual");
            if (!junk)
            {
                GameObject counter = GameObject.CreatePrimitive(PrimitiveType.Cube);
                counter.name = "Counter";
                counter.transform.SetParent(view.Root.transform, false);
                // Centred at y 0.45 with height 0.9, so the counter runs from the ground to 0.9 m,
                // in front of the figure at z 1.1.
                counter.transform.localPosition = new Vector3(0f, 0.45f, 1.1f);
                counter.transform.localScale = new Vector3(2.2f, 0.9f, 0.7f);
                // Cube primitives come with a Collider, which is removed so the decoration has no
                // Unity physics body.
                StripCollider(counter);
                Paint(counter, TentMaterial());

                GameObject canopy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                canopy.name = "Canopy";
                canopy.transform.SetParent(view.Root.transform, false);
                canopy.transform.localPosition = new Vector3(0f, 2.4f, 0.85f);
                canopy.transform.localScale = new Vector3(2.8f, 0.1f, 1.9f);
                // The canopy spans x −1.4…1.4 and z −0.1…1.8 and is tilted 4° about X.
                canopy.transform.localRotation = Quaternion.Euler(-4f, 0f, 0f);
                StripCollider(canopy);
                Paint(canopy, TentMaterial());

                // Posts stand at x ±1.3 and z 0.02 / 1.68, inside the canopy's corners; each is
                // 2.36 m tall, centred at 1.18, so it reaches the ground.
                Post(view.Root.transform, -1.3f, 0.02f);
                Post(view.Root.transform, 1.3f, 0.02f);
                Post(view.Root.transform, -1.3f, 1.68f);
                Post(view.Root.transform, 1.3f, 1.68f);

                GameObject valance = GameObject.CreatePrimitive(PrimitiveType.Cube);
                valance.name = "Valance";
                valance.transform.SetParent(view.Root.transform, false);
                // At z 1.78 the valance hangs just inside the canopy's front edge at 1.8.
                valance.transform.localPosition = new Vector3(0f, 2.22f, 1.78f);
                valance.transform.localScale = new Vector3(2.8f, 0.28f, 0.05f);
                StripCollider(valance);
                Paint(valance, TentMaterial());
            }

            GameObject label = new GameObject("RoleLabel");
            label.transform.SetParent(view.Root.transform, false);
            // With a LowerCenter anchor, the text grows upward from 2.25 m above the trader's
            // root.
            label.transform.localPosition = new Vector3(0f, 2.25f, 0f);
            TextMesh text = label.AddComponent<TextMesh>();
            text.font = Zendenia.Client.UI.UiFactory.Font;
            text.fontSize = 52;
            text.characterSize = 0.095f;
            text.anchor = TextAnchor.LowerCenter;
            text.alignment = TextAlignment.Center;
            text.color = junk ? new Color(0.94f, 0.78f, 0.48f) : new Color(0.72f, 0.86f, 0.96f);
            text.text = junk ? "СКУПЩИК ХЛАМА" : "ТОРГОВЕЦ СНАРЯЖЕНИЕМ";
            view.Label = label.transform;
            view.LabelText = text;
            // The unhighlighted colour is kept so Update can restore it after brightening.
            view.LabelBaseColor = text.color;
            // Added after the TextMesh exists, because the occlusion component gathers the label's
            // renderers when it wakes.
            label.AddComponent<WorldLabelOcclusion>();
            return view;
        }

        private void Remove(uint netId)
        {
            View view;
            if (!views.TryGetValue(netId, out view)) { return; }
            views.Remove(netId);
            // The highlight id is reset so the next Highlight call doesn't look up a view that no
            // longer exists.
            if (highlightedNetId == netId) { highlightedNetId = 0; }
            if (view.Root != null) { Destroy(view.Root); }
            // A trade window left open on a trader that has gone away is closed here.
            if (Zendenia.Client.UI.TradeWindowUI.IsOpen
                && Zendenia.Client.UI.TradeWindowUI.Instance.CurrentTraderId == netId)
            {
                Zendenia.Client.UI.TradeWindowUI.Instance.Close();
            }
        }

        private void Update()
        {
            // The local player's camera is preferred, with the main camera as a fallback.
            Camera cam = PlayerController.Local != null ? PlayerController.Local.PlayerCamera : Camera.main;
            float dt = Time.deltaTime;
            foreach (View view in views.Values)
            {
                if (view.Root == null) { continue; }
                // With no camera, every view counts as visible.
                bool visible = cam == null || ChunkRenderer.IsWithinDrawDistance(cam.transform.position, view.Root.transform.position);
                if (view.Root.activeSelf != visible) { view.Root.SetActive(visible); }
                if (!visible) { continue; }
                if (view.Kind == JunkTrader)
                {
                    Vector3 p;
                    float y;
                    byte mark;
                    // If the buffer can't give a sample for that time, the view snaps to the
                    // newest target instead.
                    if (view.Motion.Sample(Time.time - InterpolationDelay, out p, out y, out mark))
                    {
                        view.Root.transform.position = p;
                        view.Yaw = y;
                    }
                    else
                    {
                        view.Root.transform.position = view.Target;
                        view.Yaw = view.TargetYaw;
                    }
                    view.Root.transform.rotation = Quaternion.Euler(0f, view.Yaw, 0f);
                }
                else if (Mathf.Abs(view.TargetYaw) > 0.1f)
                {
                    // Exponential smoothing: at dt = 1/60 the factor is 1 − e^(−8/60) ≈ 0.125, so
                    // about an eighth of the remaining angle closes each frame, taking the short
                    // way round. A shop trader whose target yaw is within 0.1° of zero is not
                    // turned.
                    view.Yaw = Mathf.LerpAngle(view.Yaw, view.TargetYaw, 1f - Mathf.Exp(-TurnSpeed * dt));
                    view.Root.transform.rotation = Quaternion.Euler(0f, view.Yaw, 0f);
                }
                // Copying the camera's rotation keeps the label facing the screen.
                if (view.Label != null && cam != null) { view.Label.rotation = cam.transform.rotation; }
                Vector3 scale = view.Highlighted ? Vector3.one * 1.05f : Vector3.one;
                // A highlighted trader is drawn 5% larger; the scale is written only when it
                // changes.
                if (view.Root.transform.localScale != scale) { view.Root.transform.localScale = scale; }
                if (view.LabelText != null)
                {
                    // A highlighted label is lifted halfway toward white.
                    view.LabelText.color = view.Highlighted
                        ? Color.Lerp(view.LabelBaseColor, Color.white, 0.5f)
                        : view.LabelBaseColor;
                }
                // Hiding the label also disables its occlusion component, whose OnDisable turns
                // its renderers back on for the next time the label is shown.
                if (view.Label != null) { view.Label.gameObject.SetActive(view.Highlighted); }
            }
        }

        private static void StripCollider(GameObject go)
        {
            Collider collider = go.GetComponent<Collider>();
            if (collider != null) { Destroy(collider); }
        }

        private static void Post(Transform parent, float x, float z)
        {
            GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cube);
            post.name = "StallPost";
            post.transform.SetParent(parent, false);
            post.transform.localPosition = new Vector3(x, 1.18f, z);
            post.transform.localScale = new Vector3(0.09f, 2.36f, 0.09f);
            StripCollider(post);
            Paint(post, TentMaterial());
        }

        private static void Paint(GameObject go, Material material)
        {
            Renderer renderer = go.GetComponent<Renderer>();
            // Синглтон: sharedMaterial — тот же экземпляр, что у всех деталей тентов.
            if (renderer != null && material != null) { renderer.sharedMaterial = material; }
        }

        private static Material TentMaterial()
        {
            // Built on first use and reused after that.
            if (tentMaterial != null) { return tentMaterial; }
            // The shader falls back from URP Lit to Standard to Unlit/Color, whichever is found
            // first.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) { shader = Shader.Find("Standard"); }
            if (shader == null) { shader = Shader.Find("Unlit/Color"); }
            tentMaterial = new Material(shader);
            tentMaterial.name = "TraderTent";
            Color c = new Color(0.30f, 0.26f, 0.20f);
            // Only colour properties the chosen shader has are set.
            if (tentMaterial.HasProperty("_BaseColor")) { tentMaterial.SetColor("_BaseColor", c); }
            if (tentMaterial.HasProperty("_Color")) { tentMaterial.SetColor("_Color", c); }
            if (tentMaterial.HasProperty("_Smoothness")) { tentMaterial.SetFloat("_Smoothness", 0.15f); }
            return tentMaterial;
        }

        private const float TurnSpeed = 8f;
        /// <summary>
        /// 0 means no trader is highlighted.
        /// </summary>
        private uint highlightedNetId;

        /// <summary>Ближайший торговец в конусе взгляда с линией прямой видимости; 0 — никого.</summary>
        public bool TryFindAimed(Vector3 position, Vector3 forward, float range, out uint netId)
        {
            netId = 0;
            // Starting at range rejects anything farther away. Each accepted trader lowers the
            // bound, so the nearest one that passes wins.
            float best = range;
            // The line-of-sight check starts 1.55 m above the given position.
            Vector3 eye = position + new Vector3(0f, 1.55f, 0f);
            foreach (View view in views.Values)
            {
                if (view.Root == null) { continue; }
                Vector3 delta = view.Root.transform.position - position;
                // Distance and direction are horizontal only.
                delta.y = 0f;
                float dist = delta.magnitude;
                if (dist > best) { continue; }
                // A cosine of at least 0.93 is about a 21.6° half-cone for a unit horizontal
                // forward. Within 0.2 m, the direction test is skipped.
                if (dist > 0.2f && Vector3.Dot(forward, delta / dist) < 0.93f) { continue; }
                // The ray aims 1.25 m above the trader's root.
                if (!HasLineOfSight(eye, view.Root.transform.position + new Vector3(0f, 1.25f, 0f))) { continue; }
                best = dist;
                netId = view.NetId;
            }
            // Because 0 stands for "none", a trader with net id 0 can never be reported.
            return netId != 0;
        }

        /// <summary>Линия прямой видимости через сетку коллизий: торговец в соседнем
        /// дворе выбором по взгляду не выбирается.</summary>
        private static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Points within 0.5 m always count as visible.
            if (distance <= 0.5f) { return true; }
            Zendenia.Core.Physics.RaycastHit hit = default(Zendenia.Core.Physics.RaycastHit);
            // The ray length is cut by 0.35, so hits in the last 0.35 m before the target don't
            // count as a block.
            return !Zendenia.Core.World.GameWorld.Collision.Grid.Raycast(
                new Zendenia.Core.Math.Vec3(from.x, from.y, from.z),
                new Zendenia.Core.Math.Vec3(delta.x, delta.y, delta.z),
                distance - 0.35f, ref hit);
        }

        public void Highlight(uint netId)
        {
            // Repeating the current id does nothing.
            if (highlightedNetId == netId) { return; }
            View old;
            if (views.TryGetValue(highlightedNetId, out old)) { old.Highlighted = false; }
            highlightedNetId = netId;
            View now;
            // Passing 0 clears the highlight without marking a new view.
            if (netId != 0 && views.TryGetValue(netId, out now)) { now.Highlighted = true; }
        }

        public void ClearHighlight() { Highlight(0); }

        public string RoleOf(uint netId)
        {
            View view;
            // Any id that is not a known shop trader, including an unknown one, gets the junk
            // trader's title.
            return views.TryGetValue(netId, out view) && view.Kind == ShopTrader
                ? "Торговец снаряжением" : "Скупщик хлама";
        }

        /// <summary>Есть ли торговец рядом — чтобы кнопка подзывания скупщика не светилась там, где его нет.</summary>
        public bool HasNearby(Vector3 position, float range)
        {
            // Compares squared horizontal distance and returns on the first view within range.
            foreach (View view in views.Values)
            {
                if (view.Root == null) { continue; }
                Vector3 delta = view.Root.transform.position - position;
                delta.y = 0f;
                if (delta.sqrMagnitude <= range * range) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Per-trader state: scene objects, label, highlight flag, and movement targets.
        /// </summary>
        private sealed class View
        {
            public uint NetId;
            public byte Kind;
            public GameObject Root;
            public Zendenia.Client.Player.HumanoidRig Rig;
            /// <summary>
            /// Each view owns its own motion buffer, filled by Build and Apply and read by Update.
            /// </summary>
            public readonly MotionBuffer Motion = new MotionBuffer(8);
            public Transform Label;
            public TextMesh LabelText;
            public Color LabelBaseColor;
            public bool Highlighted;
            public Vector3 Target;
            public float TargetYaw, Yaw;
        }
    }
}
