/*
 * Drives the client-side atmosphere: sky, fog and sun lighting, weather particles, a global
 * post-processing volume, a synthesized curfew signal, searchlight towers, patrol figures, a
 * morale/illness screen overlay and a camera tremor. Two network events feed it: world-state
 * messages write the shared ClientWorldClock, and atmosphere-state messages reconcile the tower
 * and patrol views with the server's lists. Each frame, Update eases weatherBlend toward the
 * clock's weather index and drives every lookup and animation from it. Setup is lazy through
 * EnsureInitialized, so a message arriving before Start still finds the scene objects built. When
 * no local server is running, towers and patrols also register string-keyed box proxies with
 * GameWorld.Collision, and these are removed on despawn and on destroy.
 */
using System.Collections.Generic;
using Mirror;
using Zendenia.Client.Player;
using Zendenia.Client.UI;
using Zendenia.Core.Math;
using Zendenia.Core.Services;
using Zendenia.Core.World;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using ClientPlayer = Zendenia.Client.Player.PlayerController;
using Object = UnityEngine.Object;
using UiFactory = Zendenia.Client.UI.UiFactory;
using ChunkRenderer = Zendenia.Client.World.ChunkRenderer;
using MotionBuffer = Zendenia.Client.World.MotionBuffer;

namespace Zendenia.Client.Atmosphere
{
    /// <summary>
    /// Runs after scripts with a lower execution order in each phase, so the LateUpdate tremor
    /// offset is added after their LateUpdate camera work.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class AtmosphereController : MonoBehaviour
    {
        /// <summary>
        /// A snapshot more than 6 units away from the rendered position teleports the patrol and
        /// clears its motion buffer instead of interpolating across the gap.
        /// </summary>
        private const float PatrolSnapDistance = 6f;
        /// <summary>
        /// Used as the spot light's starting range and as the cap passed to
        /// SearchlightMath.BeamLength.
        /// </summary>
        private const float SearchlightMaxRange = 26.7f;
        /// <summary>
        /// Patrols with this role keep the rig's default hand items, get no carbine and never take
        /// the two-handed support pose.
        /// </summary>
        private const byte SearchlightCrewRole = 4;
        /// <summary>
        /// Set in Awake, so the last controller to wake wins; OnDestroy clears it only if it still
        /// points at this instance.
        /// </summary>
        public static AtmosphereController Instance { get; private set; }
        /// <summary>
        /// Towers carry no stable key here; SyncTowers matches them to server entries by position.
        /// </summary>
        private readonly List<TowerView> towers = new List<TowerView>(8);
        /// <summary>
        /// Keyed by the server's patrol Id, which also forms the collision proxy key.
        /// </summary>
        private readonly Dictionary<int, PatrolView> patrols = new Dictionary<int, PatrolView>(8);
        /// <summary>
        /// Scratch set, refilled on every snapshot with the ids present in it.
        /// </summary>
        private readonly HashSet<int> patrolIds = new HashSet<int>();
        /// <summary>
        /// Scratch list of ids to remove, because the dictionary cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<int> stalePatrols = new List<int>(8);
        private Camera viewCamera;
        private Light sun;
        private Material skybox;
        private ParticleSystem rain;
        private ParticleSystem ash;
        private AudioSource audioSource;
        private AudioClip curfewClip;
        private RawImage vignette;
        private RawImage illnessTint;
        private CanvasGroup effectsGroup;
        /// <summary>
        /// Cached local PlayerNet, looked up lazily once NetworkClient.localPlayer exists.
        /// </summary>
        private PlayerNet local;
        /// <summary>
        /// Fractional index into the four-entry weather tables, eased toward
        /// ClientWorldClock.Weather at 0.35 per second; the fractional part blends adjacent
        /// entries.
        /// </summary>
        private float weatherBlend = 1f;
        /// <summary>
        /// Phase accumulator for the tremor sine waves; it only advances while a tremor is applied.
        /// </summary>
        private float shakeTime;
        /// <summary>
        /// Last seen curfew flag, shared by both message handlers so the signal plays once per
        /// false-to-true transition, whichever message reports it first.
        /// </summary>
        private bool lastCurfew;
        private bool initialized;
        /// <summary>
        /// One entry per weather index 0 to 3, read through Blend at the current weatherBlend and
        /// then darkened toward night by daylight.
        /// </summary>
        private static readonly Color[] SkyColors =
        {
            new Color(0.47f, 0.56f, 0.66f),
            new Color(0.34f, 0.38f, 0.43f),
            new Color(0.19f, 0.22f, 0.27f),
            new Color(0.16f, 0.17f, 0.22f)
        };
        private static readonly Color[] FogColors =
        {
            new Color(0.137f, 0.25f, 0.29f),
            new Color(0.106f, 0.196f, 0.22f),
            new Color(0.082f, 0.165f, 0.188f),
            new Color(0.071f, 0.137f, 0.157f)
        };
        /// <summary>
        /// Sun intensity per weather index, later multiplied by a daylight factor in
        /// ApplySkyAndFog.
        /// </summary>
        private static readonly float[] SunIntensities = { 1.25f, 0.75f, 0.4f, 0.28f };
        /// <summary>
        /// Per-weather value pushed every frame as the global shader float _Wetness.
        /// </summary>
        private static readonly float[] Wetness = { 0f, 0.35f, 0.8f, 0.55f };

        /// <summary>
        /// Builds a child "Atmosphere" object and adds the controller to it, keeping the parent's
        /// local space.
        /// </summary>
        public static AtmosphereController Create(Transform parent)
        {
            var host = new GameObject("Atmosphere");
            host.transform.SetParent(parent, false);
            return host.AddComponent<AtmosphereController>();
        }

        private void Awake()
        {
            // Static event subscriptions keep this component referenced until OnDestroy removes
            // them, so the two must stay paired.
            Instance = this;
            ClientNetEvents.WorldStateReceived += OnWorldState;
            ClientNetEvents.AtmosphereStateReceived += OnAtmosphereState;
        }

        private void OnDestroy()
        {
            ClientNetEvents.WorldStateReceived -= OnWorldState;
            ClientNetEvents.AtmosphereStateReceived -= OnAtmosphereState;
            // Collision proxies are only registered on pure clients, so only
            // they remove them here.
            if (!NetworkServer.active)
            {
                // Removes every patrol proxy, using the same id-based key that SyncPatrolCollision
                // registered.
                foreach (var entry in patrols)
                {
                    GameWorld.Collision.RemoveDynamic(PatrolCollisionKey(entry.Key));
                }
                // Removes each tower proxy, rebuilding the key from the stored position exactly as
                // CreateTower did.
                for (int index = 0; index < towers.Count; index++)
                {
                    GameWorld.Collision.RemoveDynamic(SearchlightKey(towers[index].Position));
                }
            }
            // The runtime-created clip is not part of the object hierarchy, so it is destroyed
            // explicitly along with the particle hosts.
            if (rain != null) Destroy(rain.gameObject);
            if (ash != null) Destroy(ash.gameObject);
            if (curfewClip != null) Destroy(curfewClip);
            if (Instance == this) Instance = null;
        }

        private void Start()
        {
            EnsureInitialized();
            // Seeds lastCurfew from the clock, so a curfew already in force when this starts does
            // not play the signal on the first message.
            lastCurfew = ClientWorldClock.Curfew;
        }

        private void EnsureInitialized()
        {
            // The flag is set before any building, so a re-entrant call cannot build a second set
            // of lights, volumes or overlays.
            if (initialized) return;
            initialized = true;
            // Camera.main can be null at this point; the PlayerCameraRig fallback covers that, and
            // Update retries Camera.main every frame while none is found.
            viewCamera = Camera.main;
            if (viewCamera == null)
            {
                var rig = FindFirstObjectByType<PlayerCameraRig>();
                viewCamera = rig != null ? rig.Camera : null;
            }
            EnsureLighting();
            EnsurePostProcessing();
            EnsureParticles();
            EnsureAudio();
            EnsureOverlay();
            // Snaps the blend to the current weather, so the first frames do not fade in from
            // weather index 0.
            weatherBlend = ClientWorldClock.Weather;
        }

        private void OnWorldState(WorldStateMessage message)
        {
            ClientWorldClock.GameHour = message.GameHour;
            ClientWorldClock.Weather = message.Weather;
            ClientWorldClock.Curfew = message.Curfew;
            // The signal plays only on the false-to-true edge; a repeated true does nothing.
            if (message.Curfew && !lastCurfew) PlayCurfewSignal();
            lastCurfew = message.Curfew;
        }

        private void OnAtmosphereState(AtmosphereStateMessage message)
        {
            // This message can arrive before Start, so initialization is forced here before any
            // towers or patrols are synced.
            EnsureInitialized();
            if (message.Curfew != lastCurfew)
            {
                if (message.Curfew) PlayCurfewSignal();
                lastCurfew = message.Curfew;
            }
            // A null tower or patrol array counts as empty, so every existing view of that kind is
            // removed.
            SyncTowers(message.Towers);
            SyncPatrols(message.Patrols);
        }

        private void Update()
        {
            EnsureInitialized();
            if (viewCamera == null) viewCamera = Camera.main;
            // Unscaled time keeps weather, tower and overlay easing running when Time.timeScale is
            // changed or zero.
            float delta = Time.unscaledDeltaTime;
            // For example, a jump from weather 0 to 2 takes 2 / 0.35, about 5.7 seconds, to blend
            // fully.
            weatherBlend = Mathf.MoveTowards(weatherBlend, ClientWorldClock.Weather, delta * 0.35f);
            ApplySkyAndFog();
            ApplyParticles(delta);
            AnimateTowers(delta);
            AnimatePatrols(delta);
            AnimateOverlay(delta);
        }

        private void LateUpdate()
        {
            // Applied in LateUpdate, so the offset lands on top of any camera movement made during
            // Update.
            ApplySurvivalShake();
        }

        private void EnsureLighting()
        {
            // Reuses the first directional light found; with SortMode.None the search order is
            // unspecified, so any one of several directional lights may be chosen.
            var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int index = 0; index < lights.Length; index++)
            {
                if (lights[index] != null && lights[index].type == LightType.Directional)
                {
                    sun = lights[index];
                    break;
                }
            }
            // Only when the scene has no directional light is one created as a child of this
            // controller.
            if (sun == null)
            {
                var sunObject = new GameObject("AtmosphereSun");
                sunObject.transform.SetParent(transform, false);
                sun = sunObject.AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.shadows = LightShadows.None;
            }
            // Shadows end up Soft whether the light was found or created here.
            sun.shadows = LightShadows.Soft;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            // Shader.Find returns null when the shader is not in the build; skybox then stays null
            // and the camera falls back to a solid background colour each frame.
            var shader = Shader.Find("Skybox/Procedural");
            if (shader != null)
            {
                skybox = new Material(shader) { name = "AtmosphereSky" };
                RenderSettings.skybox = skybox;
            }
        }

        private void EnsurePostProcessing()
        {
            // A global URP volume with a runtime profile; each added override is flagged active,
            // and only the values set below are overridden.
            var volume = gameObject.AddComponent<Volume>();
            volume.isGlobal = true;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.profile = profile;
            var bloom = profile.Add<Bloom>(true);
            bloom.threshold.Override(0.9f);
            bloom.intensity.Override(0.55f);
            bloom.scatter.Override(0.65f);
            var color = profile.Add<ColorAdjustments>(true);
            color.colorFilter.Override(new Color(0.56f, 0.64f, 0.72f));
            color.saturation.Override(-8f);
            color.postExposure.Override(0.1f);
            profile.Add<Tonemapping>(true).mode.Override(TonemappingMode.ACES);
            var grain = profile.Add<FilmGrain>(true);
            grain.intensity.Override(0.15f);
            grain.type.Override(FilmGrainLookup.Medium3);
            grain.response.Override(0.5f);
        }

        private void ApplySkyAndFog()
        {
            float hour = ClientWorldClock.GameHour;
            // Shifted sine over a 24-hour day, scaled and clamped. At hour 12, sin = 1 gives 2.05,
            // clamped to 1. At hours 6 and 18, sin = 0 gives 0.35. At hour 0, sin = -1 gives
            // -1.35, clamped to 0, so full daylight holds across a broad midday plateau.
            float daylight = Mathf.Clamp01(Mathf.Sin((hour - 6f) / 24f * Mathf.PI * 2f) * 1.7f + 0.35f);
            Color sky = Blend(SkyColors);
            Color fog = Blend(FogColors);
            float sunIntensity = Blend(SunIntensities);
            float wetness = Blend(Wetness);
            Color night = new Color(0.025f, 0.035f, 0.065f);
            Color dawn = new Color(0.071f, 0.137f, 0.157f);
            // Weather picks the daytime colours; daylight then lerps from fixed night colours
            // toward them.
            Color resolvedSky = Color.Lerp(night, sky, daylight);
            Color resolvedFog = Color.Lerp(dawn, fog, daylight);
            // The far fog plane is the visible horizon. Match it to the actual
            // chunk draw radius instead of a fixed narrow value to avoid a
            // hard, square-like fade as chunks load and unload.
            float drawRadius = ChunkRenderer.DrawRadius;
            // Dividing by 3 maps the highest weather index to 1, so the fog closes in fully only
            // at index 3.
            float weather = Mathf.Clamp01(weatherBlend / 3f);
            // With DrawRadius 100, clear weather gives fogEnd 94 and fogStart about 39.5; index 3
            // gives fogEnd 60 and fogStart 25.2. The far plane never drops below 24 units.
            float fogEnd = Mathf.Max(24f, drawRadius * Mathf.Lerp(0.94f, 0.6f, weather));
            float fogStart = fogEnd * 0.42f;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = resolvedFog;
            RenderSettings.fogStartDistance = fogStart;
            RenderSettings.fogEndDistance = fogEnd;
            RenderSettings.ambientLight = Color.Lerp(
                new Color(0.055f, 0.07f, 0.12f), resolvedSky * 0.85f, daylight);
            if (skybox != null)
            {
                // Each skybox property is written only if the shader exposes it.
                if (skybox.HasProperty("_SkyTint")) skybox.SetColor("_SkyTint", resolvedSky);
                if (skybox.HasProperty("_GroundColor")) skybox.SetColor("_GroundColor", resolvedFog * 0.8f);
                if (skybox.HasProperty("_AtmosphereThickness")) skybox.SetFloat("_AtmosphereThickness", Mathf.Lerp(2f, 0.75f, daylight));
                if (skybox.HasProperty("_Exposure")) skybox.SetFloat("_Exposure", Mathf.Lerp(0.35f, 1.1f, daylight));
            }
            if (sun != null)
            {
                // Pitch is hour × 15° − 90°: hour 6 sits on the horizon at 0°, hour 12 points
                // straight down at 90°, hour 18 reaches 180°, and midnight points upward at −90°.
                sun.transform.rotation = Quaternion.Euler(hour / 24f * 360f - 90f, 35f, 0f);
                // At full daylight the weather intensity is used as is; at night only 5% of it
                // remains, for example 1.25 × 0.05 ≈ 0.06 in clear weather.
                sun.intensity = sunIntensity * Mathf.Lerp(0.05f, 1f, daylight);
                sun.color = Color.Lerp(new Color(0.478f, 0.576f, 0.722f), new Color(1f, 0.93f, 0.8f), daylight);
            }
            Shader.SetGlobalFloat("_Wetness", wetness);
            if (viewCamera != null)
            {
                // With a skybox the camera clears to it; without one, the resolved sky colour is
                // written as a solid background every frame.
                viewCamera.clearFlags = skybox != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                if (skybox == null) viewCamera.backgroundColor = resolvedSky;
            }
        }

        private Color Blend(Color[] values)
        {
            // The floor of weatherBlend picks the lower entry, and the fraction is the lerp
            // weight. For example, 1.4 blends entries 1 and 2 at 0.4. At 3 or above, both indices
            // clamp to 3, so the last entry is returned. A negative blend clamps to entry 0,
            // because Color.Lerp clamps its weight.
            int a = Mathf.Clamp(Mathf.FloorToInt(weatherBlend), 0, values.Length - 1);
            int b = Mathf.Clamp(a + 1, 0, values.Length - 1);
            return Color.Lerp(values[a], values[b], weatherBlend - a);
        }

        private float Blend(float[] values)
        {
            // Same indexing as the colour overload. Mathf.Lerp also clamps its weight, so
            // out-of-range blends return the end entries.
            int a = Mathf.Clamp(Mathf.FloorToInt(weatherBlend), 0, values.Length - 1);
            int b = Mathf.Clamp(a + 1, 0, values.Length - 1);
            return Mathf.Lerp(values[a], values[b], weatherBlend - a);
        }

        private void EnsureParticles()
        {
            // Both systems start with zero emission; ApplyParticles sets their rates every frame
            // from the weather weights.
            rain = CreateParticleSystem("RainParticles", new Color(0.62f, 0.72f, 0.82f, 0.55f), 0.035f, 26f);
            ash = CreateParticleSystem("AshParticles", new Color(0.55f, 0.52f, 0.5f, 0.75f), 0.07f, 1.6f);
        }

        private ParticleSystem CreateParticleSystem(string name, Color color, float size, float speed)
        {
            var host = new GameObject(name);
            host.transform.SetParent(transform, false);
            var particle = host.AddComponent<ParticleSystem>();
            var main = particle.main;
            main.loop = true;
            main.playOnAwake = true;
            // World simulation space keeps emitted particles in place while the emitter follows
            // the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1500;
            // A speed above 10 selects the fast streak style: 1.1-second life, downward gravity
            // and stretched rendering. Slower speeds get a 7-second life, a slight upward drift
            // from the negative gravity modifier, and billboards.
            main.startLifetime = speed > 10f ? 1.1f : 7f;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = color;
            main.gravityModifier = speed > 10f ? 0.15f : -0.01f;
            var emission = particle.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            var shape = particle.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 30 × 30 unit emission box, re-centred on the camera each frame.
            shape.scale = new Vector3(30f, 1f, 30f);
            var renderer = particle.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = speed > 10f ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // Length scale only affects the Stretch render mode used by the fast system.
            renderer.lengthScale = 2.6f;
            renderer.sharedMaterial = CreateParticleMaterial(color);
            particle.Play();
            return particle;
        }

        private Material CreateParticleMaterial(Color color)
        {
            // Tries the URP particle shader first, then fallbacks, ending with the error shader so
            // a material can always be created.
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Hidden/InternalErrorShader");
            var material = new Material(shader) { name = "AtmosphereParticle" };
            // URP shaders read _BaseColor and built-in shaders read _Color, so the colour is set
            // under whichever name exists.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            return material;
        }

        private void ApplyParticles(float delta)
        {
            if (viewCamera == null) return;
            // Both emitters hover 7 units above the camera, so precipitation falls around the
            // viewer wherever it goes.
            var center = viewCamera.transform.position + Vector3.up * 7f;
            float rainWeight = Weight(1);
            float blizzardWeight = Weight(2);
            float ashWeight = Weight(3);
            if (rain != null)
            {
                rain.transform.position = center;
                var emission = rain.emission;
                // The fast system serves weather indices 1, 2 and 3 at different rates. For
                // example, a blend of 1.5 gives 0.5 × 90 + 0.5 × 650 = 370 particles per second; a
                // blend of exactly 2 gives 650.
                emission.rateOverTime = rainWeight * 90f + blizzardWeight * 650f + ashWeight * 180f;
            }
            if (ash != null)
            {
                ash.transform.position = center;
                var emission = ash.emission;
                // At index 3 the slow system emits 100 per second, and at index 2 only 12.
                emission.rateOverTime = ashWeight * 100f + blizzardWeight * 12f;
            }
        }

        private float Weight(int index)
        {
            // Tent weight of width 1 centred on the index. For example, a blend of 1.5 gives 0.5
            // to both index 1 and index 2, and 0 to index 3.
            return Mathf.Clamp01(1f - Mathf.Abs(weatherBlend - index));
        }

        /// <summary>
        /// Towers are matched to server entries by position within 1.5 units, each client tower at
        /// most once. Unmatched server entries create new towers. Client towers left unmatched are
        /// destroyed, walking backward so that RemoveAt does not shift indices still to be visited.
        /// </summary>
        private void SyncTowers(SearchlightNet[] source)
        {
            int count = source != null ? source.Length : 0;
            // Parallel to towers. New towers are appended with used set to true, which keeps it
            // aligned and stops a second server entry from matching a tower created in the same
            // pass.
            var used = new List<bool>(towers.Count);
            for (int index = 0; index < towers.Count; index++) used.Add(false);
            for (int serverIndex = 0; serverIndex < count; serverIndex++)
            {
                var info = source[serverIndex];
                int match = -1;
                for (int clientIndex = 0; clientIndex < towers.Count; clientIndex++)
                {
                    if (clientIndex < used.Count && used[clientIndex]) continue;
                    if (Vector3.Distance(towers[clientIndex].Position, info.Position) <= 1.5f)
                    {
                        match = clientIndex;
                        break;
                    }
                }
                if (match < 0)
                {
                    // A position change beyond 1.5 units therefore shows up as one tower destroyed
                    // and another created, not as a move.
                    towers.Add(CreateTower(info));
                    used.Add(true);
                    continue;
                }
                while (used.Count <= match) used.Add(false);
                used[match] = true;
                var tower = towers[match];
                // Only index, target angles and tracking are refreshed; the stored position stays
                // as created, and AnimateTowers eases toward the new targets.
                tower.Index = info.Index;
                tower.TargetYaw = info.Yaw;
                tower.TargetPitch = info.Pitch;
                tower.Tracking = info.Tracking;
            }
            for (int index = towers.Count - 1; index >= 0; index--)
            {
                if (index >= used.Count || !used[index])
                {
                    DestroyTower(towers[index]);
                    towers.RemoveAt(index);
                }
            }
        }

        private void DestroyTower(TowerView view)
        {
            if (view == null) return;
            if (view.Root != null) Destroy(view.Root.gameObject);
            // The collision key is rebuilt from the stored position, matching what CreateTower
            // registered.
            if (!NetworkServer.active) GameWorld.Collision.RemoveDynamic(SearchlightKey(view.Position));
        }

        private static string SearchlightKey(Vector3 position)
        {
            // Position is quantised to 0.1 units and y is ignored. For example, x 12.34 and z
            // −5.06 give "searchlight:123:-51", and towers stacked at the same x/z share one key.
            int x = Mathf.RoundToInt(position.x * 10f);
            int z = Mathf.RoundToInt(position.z * 10f);
            return "searchlight:" + x + ":" + z;
        }

        /// <summary>
        /// The lamp head is a child of the root, and the beam cone and spot light are children of
        /// the head, so rotating the head aims both. The spot starts at zero intensity until
        /// curfew. On pure clients a 2.4 × 6.4 × 2.4 box proxy is registered, with its bottom at
        /// world y 0 regardless of the tower's height.
        /// </summary>
        private TowerView CreateTower(SearchlightNet info)
        {
            var root = new GameObject("Searchlight_" + info.Index);
            root.transform.SetParent(transform, false);
            root.transform.position = info.Position;
            // Each tower gets its own material instances.
            var metal = CreateSimpleMaterial(new Color(0.22f, 0.23f, 0.25f));
            AddBox(root.transform, "Base", new Vector3(0f, 0.25f, 0f), new Vector3(2.4f, 0.5f, 2.4f), metal);
            AddBox(root.transform, "Mast", new Vector3(0f, 3.2f, 0f), new Vector3(0.24f, 6.4f, 0.24f), metal);
            AddBox(root.transform, "Cage", new Vector3(0f, 6.5f, 0f), new Vector3(0.9f, 0.55f, 0.9f), metal);
            var head = new GameObject("Head");
            head.transform.SetParent(root.transform, false);
            head.transform.localPosition = new Vector3(0f, 6.5f, 0.35f);
            // The root is unrotated, so the head's world rotation equals the server's initial
            // pitch and yaw.
            head.transform.rotation = Quaternion.Euler(info.Pitch, info.Yaw, 0f);
            AddBox(head.transform, "Lamp", Vector3.zero, new Vector3(0.55f, 0.45f, 0.65f),
                CreateSimpleMaterial(new Color(0.85f, 0.86f, 0.8f)));
            var beam = new GameObject("Beam");
            beam.transform.SetParent(head.transform, false);
            beam.transform.localRotation = Quaternion.identity;
            beam.AddComponent<MeshFilter>().sharedMesh = BeamMesh();
            var mesh = beam.AddComponent<MeshRenderer>();
            mesh.sharedMaterial = CreateBeamMaterial();
            mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mesh.receiveShadows = false;
            var spotObject = new GameObject("Spot");
            spotObject.transform.SetParent(head.transform, false);
            spotObject.transform.localRotation = Quaternion.identity;
            var spot = spotObject.AddComponent<Light>();
            spot.type = LightType.Spot;
            spot.range = SearchlightMaxRange;
            spot.spotAngle = 24f;
            spot.intensity = 0f;
            spot.color = new Color(0.95f, 0.92f, 0.78f);
            spot.shadows = LightShadows.None;
            // On pure clients the tower is registered as a solid collision proxy.
            if (!NetworkServer.active)
            {
                var position = info.Position;
                var bounds = new Aabb(
                    new Vec3(position.x - 1.2f, 0f, position.z - 1.2f),
                    new Vec3(position.x + 1.2f, 6.4f, position.z + 1.2f));
                GameWorld.Collision.SetDynamic(SearchlightKey(position),
                    new List<Aabb> { bounds });
            }
            // Beam holds the rotating head transform and BeamMesh holds the cone object. Current
            // angles start at their targets, so a new tower does not swing on its first frame.
            return new TowerView
            {
                Root = root.transform,
                Beam = head.transform,
                BeamMesh = beam.transform,
                Spot = spot,
                Index = info.Index,
                Position = info.Position,
                Yaw = info.Yaw,
                Pitch = info.Pitch,
                TargetYaw = info.Yaw,
                TargetPitch = info.Pitch,
                Tracking = info.Tracking
            };
        }

        private void AnimateTowers(float delta)
        {
            bool curfew = ClientWorldClock.Curfew;
            for (int index = 0; index < towers.Count; index++)
            {
                var tower = towers[index];
                // Towers whose head has been destroyed are skipped entirely.
                if (tower.Beam == null) continue;
                if (tower.Root != null)
                {
                    // With no camera every tower counts as visible; otherwise the chunk draw
                    // distance decides, and the root object is toggled only when its state
                    // changes.
                    bool visible = viewCamera == null ||
                        ChunkRenderer.IsWithinDrawDistance(viewCamera.transform.position,
                            tower.Position);
                    if (tower.Root.gameObject.activeSelf != visible) tower.Root.gameObject.SetActive(visible);
                    // Hidden towers are not animated; their targets still
                    // follow the server.
                    if (!visible) continue;
                }
                // Yaw takes the shortest way round. A 90° turn takes about 0.78 seconds while
                // tracking and about 2.4 seconds otherwise; pitch moves linearly at 55° per
                // second.
                float speed = tower.Tracking ? 115f : 38f;
                tower.Yaw = Mathf.MoveTowardsAngle(tower.Yaw, tower.TargetYaw, speed * delta);
                tower.Pitch = Mathf.MoveTowards(tower.Pitch, tower.TargetPitch, 55f * delta);
                tower.Beam.rotation = Quaternion.Euler(tower.Pitch, tower.Yaw, 0f);
                // The cone mesh is one unit long, so a uniform scale sets both its length and its
                // width to match the beam length.
                float length = SearchlightMath.BeamLength(tower.Pitch, SearchlightMaxRange);
                if (tower.BeamMesh != null)
                {
                    tower.BeamMesh.localScale = Vector3.one * length;
                    // The beam is drawn and the spot lit only during curfew; at other times the
                    // head still turns.
                    tower.BeamMesh.gameObject.SetActive(curfew);
                }
                if (tower.Spot != null)
                {
                    // The light reaches 2 units past the drawn beam.
                    tower.Spot.range = length + 2f;
                    tower.Spot.intensity = curfew ? 7.5f : 0f;
                }
            }
        }

        private static Mesh BeamMesh()
        {
            // Rim radius is tan(12°) × 0.85, about 0.18 at unit length, slightly narrower than the
            // 24° spot cone.
            float halfAngle = 0.5f * (24f * Mathf.Deg2Rad); // 50% of the full angular width
            float radius = 1f * Mathf.Tan(halfAngle) * 0.85f;
            const int segments = 18;
            // The apex sits at index 0, followed by 19 rim vertices. The last rim vertex repeats
            // the first at angle 2π, so the 18 fan triangles close without wrapping indices; the
            // cone has no cap.
            var vertices = new Vector3[segments + 2];
            var triangles = new int[segments * 3];
            vertices[0] = Vector3.zero;
            for (int index = 0; index <= segments; index++)
            {
                float angle = index / (float)segments * Mathf.PI * 2f;
                vertices[index + 1] = new Vector3(Mathf.Sin(angle) * radius,
                    Mathf.Cos(angle) * radius, 1f);
            }
            for (int index = 0; index < segments; index++)
            {
                triangles[index * 3] = 0;
                triangles[index * 3 + 1] = index + 1;
                triangles[index * 3 + 2] = index + 2;
            }
            var mesh = new Mesh { name = "SearchlightBeam" };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material CreateBeamMaterial()
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Hidden/InternalErrorShader");
            var material = new Material(shader) { name = "SearchlightBeam" };
            var color = new Color(0.95f, 0.9f, 0.72f, 0.055f);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);
            // SrcAlpha with One gives additive blending, so the faint 0.055 alpha only brightens
            // what lies behind the beam.
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            // With depth writes off, the beam does not hide geometry drawn after it.
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // 3000 is Unity's Transparent queue, so the beam draws after opaque geometry.
            material.renderQueue = 3000;
            return material;
        }

        // Turns the patrol nearest to a seek event toward its target for a
        // short moment.
        public void ApplyNpcEvent(NpcEventMessage message)
        {
            // Only event kind 7 is handled. The nearest patrol strictly within 25 units of the
            // event position takes the aim; any other patrol is left alone.
            if (message.Kind != 7) return;
            PatrolView seeker = null;
            float best = 25f;
            foreach (var entry in patrols)
            {
                var view = entry.Value;
                if (view.Root == null) continue;
                float distance = Vector3.Distance(view.Position, message.Position);
                if (distance >= best) continue;
                best = distance;
                seeker = view;
            }
            if (seeker == null) return;
            // The edge datagram may arrive before the authoritative snapshot;
            // hold the sighted aim until the normal target/motion path catches up.
            seeker.FireUntil = Time.time + 0.35f;
            var toTarget = message.TargetPosition - message.Position;
            float horizontal = new Vector2(toTarget.x, toTarget.z).magnitude;
            // Yaw uses Atan2(x, z), so 0° faces +Z. If the target is almost directly above or
            // below, the previous FireYaw is kept.
            if (horizontal > 0.01f)
                seeker.FireYaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            // Pitch is negated because a positive X rotation tilts down in Unity. For example, a
            // target 10 units ahead and 2 up gives about −11.3°, later clamped to the range −20°
            // to 30°.
            seeker.FirePitch = -Mathf.Atan2(toTarget.y, Mathf.Max(0.01f, horizontal)) *
                Mathf.Rad2Deg;
        }

        private void SyncPatrols(PatrolNet[] source)
        {
            int count = source != null ? source.Length : 0;
            patrolIds.Clear();
            // For each id, the view is created if missing, its targets are updated, it snaps if
            // too far off, and the snapshot is appended to its motion buffer stamped with
            // Time.time.
            for (int sourceIndex = 0; sourceIndex < count; sourceIndex++)
            {
                var info = source[sourceIndex];
                patrolIds.Add(info.Id);
                if (!patrols.TryGetValue(info.Id, out var view))
                {
                    view = CreatePatrol(info);
                    view.Yaw = info.Yaw;
                    view.TargetYaw = info.Yaw;
                    patrols[info.Id] = view;
                }
                view.Target = info.Position;
                view.TargetYaw = info.Yaw;
                view.State = info.State;
                view.Role = info.Role;
                // For example, a view at the origin and a snapshot at x = 10 are 10 units apart,
                // beyond the 6-unit limit. The view jumps there, and the buffer restarts from the
                // single sample added next.
                if (Vector3.Distance(view.Position, info.Position) > PatrolSnapDistance)
                {
                    view.Position = info.Position;
                    view.Yaw = info.Yaw;
                    view.Motion.Clear();
                }
                view.Motion.Add(Time.time, info.Position, info.Yaw, info.State);
            }
            // Ids missing from this snapshot are collected first and removed afterwards, since the
            // dictionary cannot change during the foreach.
            stalePatrols.Clear();
            foreach (var entry in patrols)
            {
                if (!patrolIds.Contains(entry.Key)) stalePatrols.Add(entry.Key);
            }
            for (int index = 0; index < stalePatrols.Count; index++)
            {
                int id = stalePatrols[index];
                if (patrols.TryGetValue(id, out var view))
                {
                    if (view.Root != null) Destroy(view.Root.gameObject);
                    if (!NetworkServer.active) GameWorld.Collision.RemoveDynamic(PatrolCollisionKey(id));
                    patrols.Remove(id);
                }
            }
            // Proxies are refreshed only when a snapshot arrives, so between messages they stay at
            // the last rendered positions.
            SyncPatrolCollision();
        }

        private static string PatrolCollisionKey(int id)
        {
            return "patrol:" + id;
        }

        private void SyncPatrolCollision()
        {
            // Registers a 0.9 × 1.8 × 0.9 box per patrol, from world y 0, only when no local
            // server is running; SetDynamic is called again under the same key on each refresh.
            if (NetworkServer.active) return;
            foreach (var entry in patrols)
            {
                // The rendered root position is preferred, so the proxy follows the interpolated
                // pose rather than the newest snapshot.
                var position = entry.Value.Root != null ? entry.Value.Root.position : entry.Value.Position;
                var bounds = new Aabb(
                    new Vec3(position.x - 0.45f, 0f, position.z - 0.45f),
                    new Vec3(position.x + 0.45f, 1.8f, position.z + 0.45f));
                GameWorld.Collision.SetDynamic(PatrolCollisionKey(entry.Key),
                    new List<Aabb> { bounds });
            }
        }

        private PatrolView CreatePatrol(PatrolNet info)
        {
            var root = new GameObject("Patrol_" + info.Id);
            root.transform.SetParent(transform, false);
            root.transform.position = info.Position;
            // Every patrol uses the Warden rig. Non-crew roles hide any Baton or BatonGrip found
            // under the right hand and receive a carbine model in its place.
            var rig = HumanoidRig.Create(root.transform, HumanoidRole.Warden, "Visual");
            if (info.Role != SearchlightCrewRole && rig.RightHand != null)
            {
                var baton = rig.RightHand.Find("Baton");
                if (baton != null) baton.gameObject.SetActive(false);
                var grip = rig.RightHand.Find("BatonGrip");
                if (grip != null) grip.gameObject.SetActive(false);
                var carbine = WeaponModelFactory.Build("carbine", rig.RightHand, "PatrolCarbine");
                if (carbine != null)
                {
                    carbine.transform.localPosition = new Vector3(0f, -0.02f, 0.08f);
                    carbine.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    carbine.transform.localScale = Vector3.one * 0.85f;
                }
            }
            return new PatrolView { Root = root.transform, Rig = rig, Position = info.Position, Target = info.Position, Role = info.Role };
        }

        private void AnimatePatrols(float delta)
        {
            foreach (var entry in patrols)
            {
                var view = entry.Value;
                if (view.Root == null) continue;
                // Visibility uses the root's rendered position; hidden patrols are not posed,
                // though their buffers still fill from snapshots.
                bool visible = viewCamera == null ||
                    ChunkRenderer.IsWithinDrawDistance(viewCamera.transform.position, view.Root.position);
                if (view.Root.gameObject.activeSelf != visible) view.Root.gameObject.SetActive(visible);
                if (!visible) continue;
                // Render the pose from the buffered snapshots with a short delay.
                // If no sample is available, hold the latest target rather
                // than pulsing a lagging Lerp back and forth.
                if (view.Motion.Sample(Time.time - 0.22f, out var sampledPosition,
                    out float sampledYaw, out _))
                {
                    view.Position = sampledPosition;
                    view.Yaw = sampledYaw;
                }
                else
                {
                    view.Position = view.Target;
                    view.Yaw = view.TargetYaw;
                }
                view.Root.position = view.Position;
                // During an aim override, the body turns to FireYaw instead of the interpolated
                // heading.
                bool firing = view.FireUntil > Time.time;
                float bodyYaw = firing ? view.FireYaw : view.Yaw;
                view.Root.rotation = Quaternion.Euler(0f, bodyYaw, 0f);
                if (view.Rig != null)
                {
                    // State 1 or an active override counts as armed. Armed and not firing, the
                    // item tilts 3°; unarmed, it stays level.
                    bool armed = firing || view.State == 1;
                    float itemPitch = firing ? Mathf.Clamp(view.FirePitch, -20f, 30f) : armed ? 3f : 0f;
                    // The body carries the heading; the rig only adds pitch
                    // within shoulder limits.
                    view.Rig.SetAim(0f, itemPitch, armed);
                    // The support hand is placed 0.28 units below the right hand in the hand's own
                    // space, giving a two-handed grip on the carbine.
                    if (armed && view.Role != SearchlightCrewRole && view.Rig.RightHand != null)
                    {
                        var support = view.Rig.RightHand.TransformPoint(new Vector3(0f, -0.28f, 0f));
                        view.Rig.SetSupportHand(support, view.Rig.RightHand.rotation);
                    }
                    else view.Rig.ClearSupportHand();
                }
            }
        }

        private void EnsureOverlay()
        {
            // Both images start fully transparent, and AnimateOverlay sets their alpha every
            // frame.
            var canvas = UiFactory.CreateCanvas("AtmosphereOverlay", 45);
            canvas.transform.SetParent(transform, false);
            var vignetteImage = CreateFullscreenImage(canvas.transform, "Vignette",
                new Color(0f, 0f, 0f, 0f));
            vignetteImage.texture = RadialTexture(128, 0.45f);
            vignette = vignetteImage;
            illnessTint = CreateFullscreenImage(canvas.transform, "IllnessTint",
                new Color(0.35f, 0.42f, 0.3f, 0f));
            effectsGroup = canvas.gameObject.AddComponent<CanvasGroup>();
            // Neither the group nor the images take raycasts, so the overlay never intercepts UI
            // input.
            effectsGroup.blocksRaycasts = false;
        }

        private static RawImage CreateFullscreenImage(Transform parent, string name, Color color)
        {
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            var image = host.AddComponent<RawImage>();
            image.color = color;
            image.raycastTarget = false;
            var rect = image.rectTransform;
            // Anchors stretched to the parent with zero offsets make the image cover the whole
            // canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return image;
        }

        private static Texture2D RadialTexture(int size, float innerRadius)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "Vignette", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[size * size];
            var centre = new Vector2(size * 0.5f, size * 0.5f);
            float radius = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), centre) / radius;
                    // Alpha is 0 inside innerRadius as a fraction of the half-size, then rises
                    // along a smoothstep to 1 at the edge and stays 1 in the corners. For example,
                    // with size 128 a pixel 48 from the centre is at 0.75, giving InverseLerp
                    // 0.545 and alpha about 0.57.
                    float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(innerRadius, 1f, distance));
                    pixels[y * size + x] = new Color(0f, 0f, 0f, alpha);
                }
            }
            texture.SetPixels(pixels);
            // Uploads the pixels and marks the texture no longer readable, dropping the CPU-side
            // copy.
            texture.Apply(false, true);
            return texture;
        }

        private void AnimateOverlay(float delta)
        {
            // The lookup runs only while the field holds no reference at all. The == check below
            // also treats a destroyed component as absent and clears both overlays.
            if (local is null)
                local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            if (local == null)
            {
                if (vignette != null) vignette.color = new Color(0f, 0f, 0f, 0f);
                if (illnessTint != null) illnessTint.color = new Color(0.35f, 0.42f, 0.3f, 0f);
                return;
            }
            if (vignette != null)
            {
                // The vignette starts below morale 45. Morale 22.5 gives alpha 0.3, and morale 0
                // gives the maximum of 0.6.
                float low = Mathf.Clamp01((45f - local.Morale) / 45f);
                vignette.color = new Color(0f, 0f, 0f, low * 0.6f);
            }
            if (illnessTint != null)
            {
                // The tint starts above illness 35. Illness 67.5 gives alpha 0.08, and illness 100
                // gives 0.16.
                float sick = Mathf.Clamp01((local.Illness - 35f) / 65f);
                illnessTint.color = new Color(0.32f, 0.4f, 0.3f, sick * 0.16f);
            }
        }
        private void ApplySurvivalShake()
        {
            if (viewCamera == null) return;
            if (local == null)
                local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
            if (local == null) return;
            // Scaled by the user's camera-shake setting; near-zero settings skip the tremor
            // entirely.
            float strength = GameSettings.CameraShake;
            if (strength <= 0.01f) return;
            // No tremor while the player is moving.
            var controller = ClientPlayer.Local;
            // Any planar speed above 0.2 suppresses the tremor, while a missing PlayerController
            // allows it.
            if (controller != null && controller.PlanarSpeed > 0.2f) return;
            float cold = Mathf.Clamp01((35f - local.Warmth) / 35f);
            float fatigue = Mathf.Clamp01((local.Fatigue - 55f) / 45f);
            float illness = Mathf.Clamp01((local.Illness - 50f) / 50f);
            // At warmth 0, fatigue 100 and illness 100 with strength 1, the offset peaks at (0.010
            // + 0.005 + 0.004) × 0.35 ≈ 0.0067 units.
            float intensity = (cold * 0.010f + fatigue * 0.005f + illness * 0.004f) * strength * 0.35f;
            if (intensity <= 0.0001f) return;
            shakeTime += Time.unscaledDeltaTime * 3.5f;
            float jitterX = Mathf.Sin(shakeTime * 2.2f) * Mathf.Sin(shakeTime * 0.6f);
            float jitterY = Mathf.Sin(shakeTime * 0.23f);
            // The offset is added to the camera's position along its right and up axes, with
            // vertical motion at 30% of the horizontal amplitude.
            viewCamera.transform.position += viewCamera.transform.right * (jitterX * intensity)
                + viewCamera.transform.up * (jitterY * intensity * 0.3f);
        }

        private void EnsureAudio()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // A spatial blend of 0 plays the signal as 2D, at the same volume wherever the
            // listener is.
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.55f;
            const int sampleRate = 44100;
            // Two seconds of mono audio at 44.1 kHz: a 520 Hz tone from 0 to 0.55 seconds,
            // silence, a 390 Hz tone from 0.75 to 1.45 seconds, then silence. Each tone has a 50
            // ms attack and a 120 or 150 ms release.
            const int sampleCount = sampleRate * 2;
            var samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float time = i / (float)sampleRate;
                if (time < 0.55f)
                {
                    float envelope = Mathf.Clamp01(time / 0.05f) * Mathf.Clamp01((0.55f - time) / 0.12f);
                    samples[i] = Mathf.Sin(Mathf.PI * 2f * 520f * time) * 0.28f * envelope;
                }
                else if (time > 0.75f && time < 1.45f)
                {
                    float localTime = time - 0.75f;
                    float envelope = Mathf.Clamp01(localTime / 0.05f) * Mathf.Clamp01((0.7f - localTime) / 0.15f);
                    samples[i] = Mathf.Sin(Mathf.PI * 2f * 390f * localTime) * 0.3f * envelope;
                }
            }
            curfewClip = AudioClip.Create("CurfewSignal", sampleCount, 1, sampleRate, false);
            curfewClip.SetData(samples, 0);
        }

        private void PlayCurfewSignal()
        {
            if (audioSource == null || curfewClip == null) return;
            // PlayOneShot lets a new signal overlap one that is still playing.
            audioSource.PlayOneShot(curfewClip);
        }

        private static Material CreateSimpleMaterial(Color color)
        {
            // Falls back from the URP Lit shader to Standard, then to the error shader, so the
            // tower props always get a material.
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")
                ?? Shader.Find("Hidden/InternalErrorShader");
            var material = new Material(shader) { name = "AtmosphereProp" };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            material.SetFloat("_Smoothness", 0.15f);
            return material;
        }

        private static Transform AddBox(Transform parent, string name, Vector3 localPosition,
            Vector3 scale, Material material)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = localPosition;
            box.transform.localScale = scale;
            var collider = box.GetComponent<Collider>();
            // The cube's built-in collider is destroyed; solidity on clients comes only from the
            // GameWorld.Collision proxy.
            if (collider != null) Destroy(collider);
            var renderer = box.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return box.transform;
        }

        /// <summary>
        /// Beam is the head transform that rotates, and BeamMesh is its scaled cone child. Yaw and
        /// Pitch are the drawn angles easing toward the server's targets.
        /// </summary>
        private sealed class TowerView
        {
            public Transform Root;
            public Transform Beam;
            public Transform BeamMesh;
            public Light Spot;
            public int Index;
            public Vector3 Position;
            public float Yaw;
            public float Pitch;
            public float TargetYaw;
            public float TargetPitch;
            public bool Tracking;
        }

        /// <summary>
        /// Position and Yaw are the drawn pose. Target and TargetYaw hold the newest snapshot, used
        /// when the buffer cannot be sampled. The Fire fields hold a short aim override set by
        /// ApplyNpcEvent.
        /// </summary>
        private sealed class PatrolView
        {
            public Transform Root;
            public HumanoidRig Rig;
            public Vector3 Position;
            public Vector3 Target;
            public float Yaw;
            public float TargetYaw;
            public byte State;
            public byte Role;
            public float FireUntil;
            public float FireYaw;
            public float FirePitch;
            /// <summary>
            /// Timestamped snapshots appended by SyncPatrols and sampled with a delay in
            /// AnimatePatrols.
            /// </summary>
            public readonly MotionBuffer Motion = new MotionBuffer(12);
        }
    }
}
