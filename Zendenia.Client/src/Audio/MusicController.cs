/*
 * Crossfades between two looping, non-spatial music sources, menu and game, whose clips come from
 * Resources. PlayMenu and PlayGame choose the target and volume. Play runs one FadeTo coroutine at
 * a time, restarting it on each call. FadeTo moves both sources from their current volumes toward
 * the target's volume or zero over FadeSeconds of unscaled time, then stops the silent one. An
 * AudioListener is added when the scene has none, and it is enabled only for menu music.
 */
using System.Collections;
using UnityEngine;

namespace Zendenia.Client.Audio
{
    public sealed class MusicController : MonoBehaviour
    {
        /// <summary>
        /// Target volumes per track, and the crossfade length in seconds.
        /// </summary>
        public const float MenuVolume = 0.34f;
        public const float GameVolume = 0.22f;
        public const float FadeSeconds = 2f;

        public static MusicController Instance { get; private set; }

        private AudioSource menuSource;
        private AudioSource gameSource;
        private AudioListener menuListener;
        /// <summary>
        /// The running fade, if any; Play and StopAll stop it before starting anything else.
        /// </summary>
        private Coroutine fade;

        public static MusicController Create(Transform parent)
        {
            if (Instance != null)
                return Instance;
            GameObject holder = new("Music");
            holder.transform.SetParent(parent, false);
            return holder.AddComponent<MusicController>();
        }

        private void Awake()
        {
            Instance = this;
            // The listener is added only if none exists at Awake; otherwise menuListener stays
            // null and PlayMenu and PlayGame leave listeners alone.
            if (Object.FindFirstObjectByType<AudioListener>() == null)
                menuListener = gameObject.AddComponent<AudioListener>();
            menuSource = CreateSource("MenuMusic", Resources.Load<AudioClip>("Music/menu"));
            gameSource = CreateSource("GameMusic", Resources.Load<AudioClip>("Music/game"));
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        private AudioSource CreateSource(string name, AudioClip clip)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.name = name;
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            // Sources start silent and FadeTo raises the volume.
            source.volume = 0f;
            // Music keeps playing while AudioListener.pause is set.
            source.ignoreListenerPause = true;
            return source;
        }

        public void PlayMenu()
        {
            if (menuListener != null)
                menuListener.enabled = true;
            Play(menuSource, MenuVolume);
        }

        public void PlayGame()
        {
            // Turned off during gameplay and turned on again by PlayMenu.
            if (menuListener != null)
                menuListener.enabled = false;
            Play(gameSource, GameVolume);
        }

        public void StopAll()
        {
            if (fade != null)
            {
                StopCoroutine(fade);
                fade = null;
            }
            if (menuSource != null)
                menuSource.Stop();
            if (gameSource != null)
                gameSource.Stop();
        }

        private void Play(AudioSource target, float volume)
        {
            // If the target has no clip, all music stops rather than the old track carrying on.
            if (target == null || target.clip == null)
            {
                StopAll();
                return;
            }
            // Stopping a fade midway leaves volumes where they were, and the new FadeTo starts
            // from those values, so a switch during a fade does not jump.
            if (fade != null)
                StopCoroutine(fade);
            fade = StartCoroutine(FadeTo(target, volume));
        }

        private IEnumerator FadeTo(AudioSource target, float volume)
        {
            // An already playing target keeps its position and fades from its current volume.
            if (!target.isPlaying)
            {
                target.volume = 0f;
                target.Play();
            }

            float menuStart = menuSource != null ? menuSource.volume : 0f;
            float gameStart = gameSource != null ? gameSource.volume : 0f;
            float timer = 0f;
            // Unscaled time keeps the fade running when timeScale is 0. For example, at timer 0.5
            // s, t = 0.25 and a menu source fading out from 0.34 is at 0.255.
            while (timer < FadeSeconds)
            {
                timer += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(timer / FadeSeconds);
                if (menuSource != null)
                    menuSource.volume = Mathf.Lerp(menuStart, target == menuSource ? volume : 0f, t);
                if (gameSource != null)
                    gameSource.volume = Mathf.Lerp(gameStart, target == gameSource ? volume : 0f, t);
                yield return null;
            }
            // After the loop, volumes snap to exact values and the source that faded to zero is
            // stopped.
            if (menuSource != null)
            {
                menuSource.volume = target == menuSource ? volume : 0f;
                if (target != menuSource)
                    menuSource.Stop();
            }
            if (gameSource != null)
            {
                gameSource.volume = target == gameSource ? volume : 0f;
                if (target != gameSource)
                    gameSource.Stop();
            }
            fade = null;
        }
    }
}
