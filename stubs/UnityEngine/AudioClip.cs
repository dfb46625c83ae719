// Stand-in for the game engine's sound clip (UnityEngine.AudioClip), written from this project's calls.
using System;

namespace UnityEngine
{
    /// <summary>Sample data with a length in seconds; nothing is heard.</summary>
    public sealed class AudioClip : Object
    {
        private readonly float[] data;
        private readonly int lengthSamples;
        private readonly int channels;
        private readonly int frequency;

        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            objectName = name;
            this.lengthSamples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            data = new float[lengthSamples * channels];
        }

        /// <summary>Seconds of sound: samples per channel over the sample rate.</summary>
        internal float length => frequency > 0 ? (float)lengthSamples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip(name, lengthSamples, channels, frequency);
        }

        /// <summary>Copies samples in from offsetSamples; what does not fit is dropped.</summary>
        public bool SetData(float[] samples, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int count = Math.Max(0, Math.Min(samples.Length, data.Length - start));
            Array.Copy(samples, 0, data, start, count);
            return true;
        }
    }
}
