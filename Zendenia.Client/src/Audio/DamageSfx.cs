/*
 * Plays a short positional hurt sound from a pool of 3D audio sources. The clip is Resources
 * "Sfx/hurt" if that loads, otherwise one synthesized once in BuildClip. PlayAt is the single play
 * path: it rate-limits, drops hits beyond MaxDistance from the local player, and rotates through
 * the voices. The component also listens to PlayerNet.LocalStateUpdated and voices a drop in the
 * local player's Hp. That sound is skipped while a recent PlayAt within 2.5 units of the local
 * player holds the suppression window, so one hit is not heard twice. Awake keeps one instance and
 * builds the clip and voices before subscribing.
 */
using Mirror;
using Zendenia.Client.Player;
using Zendenia.Net.Adapters;
using UnityEngine;

namespace Zendenia.Client.Audio
{
    /// <summary>
    /// Звук попадания: процедурный «хрип + глухой удар», если нет файла Sfx/hurt.
    /// Урон локального игрока не озвучивается повторно, если рядом только что прозвучал удар.
    /// </summary>
    public sealed class DamageSfx : MonoBehaviour
    {
        /// <summary>
        /// Size of the round-robin pool; after the tenth play the index wraps back to the first
        /// voice.
        /// </summary>
        private const int VoiceCount = 10;
        /// <summary>
        /// Minimum gap in unscaled seconds between any two plays, whatever their positions.
        /// </summary>
        private const float MinInterval = 0.055f;
        /// <summary>
        /// Used both for the distance cull in PlayAt and as each voice's maxDistance, so culling
        /// and rolloff end at the same range.
        /// </summary>
        private const float MaxDistance = 60f;
        /// <summary>
        /// Length of the window after a nearby PlayAt during which the local Hp drop is not voiced
        /// again.
        /// </summary>
        private const float LocalSuppressSeconds = 0.6f;

        private static DamageSfx instance;

        private AudioSource[] voices;
        private AudioClip clip;
        private int nextVoice;
        private float nextPlayAt;
        private float suppressLocalUntil;
        /// <summary>
        /// Negative means no Hp sample yet; OnLocalStateUpdated skips the comparison while the
        /// previous value is below zero.
        /// </summary>
        private float lastLocalHp = -1f;
        private PlayerNet localNet;

        public static DamageSfx Instance => instance;

        /// <summary>
        /// If no instance exists, AddComponent runs Awake at once, and Awake sets the static
        /// instance.
        /// </summary>
        public static DamageSfx Create(Transform parent)
        {
            if (instance != null)
                return instance;
            GameObject holder = new("DamageSfx");
            holder.transform.SetParent(parent, false);
            return holder.AddComponent<DamageSfx>();
        }

        private void Awake()
        {
            // A duplicate destroys itself before subscribing, so only one component reacts to
            // PlayerNet updates.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            BuildClip();
            BuildVoices();
            PlayerNet.LocalStateUpdated += OnLocalStateUpdated;
        }

        private void OnDestroy()
        {
            // PlayerNet.LocalStateUpdated is a static event, so without this it would keep calling
            // a destroyed component.
            PlayerNet.LocalStateUpdated -= OnLocalStateUpdated;
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// Each voice sits on its own child object so PlayAt can move it to the hit point without
        /// moving the others.
        /// </summary>
        private void BuildVoices()
        {
            voices = new AudioSource[VoiceCount];
            for (int i = 0; i < voices.Length; i++)
            {
                GameObject voiceHolder = new("Voice_" + i);
                voiceHolder.transform.SetParent(transform, false);
                AudioSource source = voiceHolder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 2f;
                source.maxDistance = MaxDistance;
                // No Doppler shift, because voices jump to a new position on each play.
                source.dopplerLevel = 0f;
                source.volume = 1f;
                voices[i] = source;
            }
        }

        /// <summary>Хрип: основной тон в рваных частотных скачках, глухой удар с затуханием, едва слышный шелест.</summary>
        private void BuildClip()
        {
            // Внешний звук имеет приоритет: положите файл в Assets/Resources/Sfx/hurt.wav.
            clip = Resources.Load<AudioClip>("Sfx/hurt");
            // A loaded file skips synthesis entirely.
            if (clip != null)
                return;

            const int rate = 44100;
            const float duration = 0.36f;
            // 44100 × 0.36 gives 15876 samples of mono audio.
            int samples = Mathf.CeilToInt(rate * duration);
            float[] data = new float[samples];
            float noiseSeed = 0.337f;
            float lowPass = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)rate;
                // A multiplicative step wrapped with Mathf.Repeat gives the same pseudo-random
                // noise on every run; the next line maps it to the range -1..1.
                noiseSeed = Mathf.Repeat(noiseSeed * 16807f, 2147483647f);
                float rawNoise = noiseSeed / 2147483647f * 2f - 1f;
                // One-pole low-pass that moves 16% toward the new noise value each sample, giving
                // a dull rustle instead of hiss.
                lowPass += (rawNoise - lowPass) * 0.16f;

                // The thump's frequency term falls from 118 by 150 per second, and its envelope is
                // exp(-26t), about 0.074 at t = 0.1 s.
                float thump = Mathf.Sin(Mathf.PI * 2f * (118f - t * 150f) * t)
                              * Mathf.Exp(-t * 26f);
                // A 6.5 Hz wobble of ±1.8 Hz on the rasp frequency.
                float jitter = Mathf.Sin(t * Mathf.PI * 2f * 6.5f) * 1.8f;
                float raspFreq = 188f - t * 190f + jitter;
                // The rasp is its fundamental plus 0.32 of the second harmonic, at full level for
                // the first 0.05 s and then decaying.
                float rasp = (Mathf.Sin(Mathf.PI * 2f * raspFreq * t) + 0.32f * Mathf.Sin(Mathf.PI * 2f * raspFreq * 2f * t))
                              * Mathf.Exp(-Mathf.Max(0f, t - 0.05f) * 9.5f);
                // A 20 ms linear fade-in keeps the rasp from starting with a click.
                if (t < 0.02f)
                    rasp *= t / 0.02f;
                float shell = lowPass * Mathf.Exp(-t * 32f);
                float click = rawNoise * Mathf.Exp(-t * 220f) * 0.6f;

                float sample = thump * 0.55f + rasp * 0.42f + shell * 0.5f + click * 0.35f;
                // The mix is boosted by 1.15, clipped to ±1 and scaled by 0.88, so no sample
                // exceeds 0.88.
                sample = Mathf.Clamp(sample * 1.15f, -1f, 1f) * 0.88f;
                // The last 35 ms ramp to zero; halfway through that span the factor is 0.5.
                if (t > duration - 0.035f)
                    sample *= (duration - t) / 0.035f;
                data[i] = sample;
            }
            clip = AudioClip.Create("ZendeniaHurt", samples, 1, rate, false);
            clip.SetData(data, 0);
        }

        public void PlayAt(Vector3 position, float strength = 1f, bool killed = false)
        {
            if (clip == null || voices == null || voices.Length == 0)
                return;
            // Calls dropped here do not move nextPlayAt, so the next call after the gap still
            // plays.
            if (Time.unscaledTime < nextPlayAt)
                return;

            PlayerController local = PlayerController.Local;
            // Without a local player there is no distance cull and no suppression window.
            if (local != null)
            {
                float distance = Vector3.Distance(local.transform.position, position);
                if (distance > MaxDistance)
                    return;
                // A hit this close to the local player is taken as the local player's own, so
                // OnLocalStateUpdated won't play it again for LocalSuppressSeconds.
                if (distance < 2.5f)
                    suppressLocalUntil = Time.unscaledTime + LocalSuppressSeconds;
            }

            nextPlayAt = Time.unscaledTime + MinInterval;
            AudioSource source = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Length;
            source.transform.position = position;
            // A killing blow lowers the pitch to 0.78 before the random 0.9–1.12 spread.
            source.pitch = (killed ? 0.78f : 1f) * Random.Range(0.9f, 1.12f);
            // Strength 0 gives 0.55 and strength 1 gives 1.0, with higher values clamped. For
            // example, 0.5 gives 0.775, then a random 85–100% is applied.
            source.volume = Mathf.Clamp01(0.55f + 0.45f * strength) * Random.Range(0.85f, 1f);
            source.PlayOneShot(clip);
        }

        private void OnLocalStateUpdated(PlayerNet net)
        {
            if (net == null || !net.isLocalPlayer)
                return;
            // The first update from a new local PlayerNet only records a baseline Hp, so joining
            // or a new player object never sounds as damage.
            if (net != localNet)
            {
                localNet = net;
                lastLocalHp = net.Hp;
                return;
            }
            float previous = lastLocalHp;
            lastLocalHp = net.Hp;

            // Only a drop of more than 0.75 counts: 100 → 99.5 is ignored, while 100 → 99 plays.
            if (previous < 0f || net.Hp >= previous - 0.75f)
                return;
            if (Time.unscaledTime < suppressLocalUntil)
                return;

            // Sound is placed 1.2 units above the player's origin; a kill is passed when Hp
            // reaches zero or below.
            Vector3 position = net.transform.position + Vector3.up * 1.2f;
            PlayAt(position, 1f, net.Hp <= 0f);
        }
    }
}
