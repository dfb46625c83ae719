// Stand-in for the game engine's audio player (UnityEngine.AudioSource), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// Playback settings and state; nothing is heard. isPlaying is true from Play (or
    /// PlayOneShot) until the clip's length, over |pitch|, has passed in unscaled time; a looping
    /// clip plays until Stop.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private bool playingLoop;
        private float playingUntil;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public bool ignoreListenerPause { get; set; }

        public bool isPlaying => playing && (playingLoop || Time.unscaledTime < playingUntil);

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            playing = true;
            playingLoop = loop;
            playingUntil = Time.unscaledTime + Duration(clip);
        }

        public void PlayOneShot(AudioClip oneShot)
        {
            PlayOneShot(oneShot, 1f);
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null)
            {
                return;
            }
            float until = Time.unscaledTime + Duration(oneShot);
            if (!isPlaying || until > playingUntil)
            {
                playingUntil = until;
            }
            playing = true;
        }

        public void Stop()
        {
            playing = false;
            playingLoop = false;
        }

        private float Duration(AudioClip played)
        {
            float rate = Mathf.Abs(pitch);
            return rate > 0f ? played.length / rate : float.PositiveInfinity;
        }
    }
}
