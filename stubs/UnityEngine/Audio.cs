// Stand-in for Unity's engine API (not Unity): audio without a device. Clips keep their samples;
// a source reports isPlaying for as long as its clip would sound, in game time.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        internal int channels { get; private set; }
        internal int frequency { get; private set; }
        internal float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels]
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Linear = 1 }

    public sealed class AudioSource : Behaviour
    {
        private double _clipEnd = double.NegativeInfinity;
        private double _oneShotEnd = double.NegativeInfinity;
        private bool _looping;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Never read in this stub: a source with a clip does not start by itself. In Unity,
        /// playOnAwake starts the clip when the source is enabled.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying => _looping || Time.timeAsDouble < Math.Max(_clipEnd, _oneShotEnd);

        public void Play()
        {
            if (clip == null) return;
            // The loop flag is read only here, so changing loop during playback has no effect in
            // this stub. In Unity, the change applies to a source that is already playing.
            _looping = loop;
            _clipEnd = Time.timeAsDouble + Duration(clip);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            _oneShotEnd = Math.Max(_oneShotEnd, Time.timeAsDouble + Duration(clip));
        }

        public void Stop()
        {
            _looping = false;
            _clipEnd = _oneShotEnd = double.NegativeInfinity;
        }

        private double Duration(AudioClip c) => c.length / Math.Max(0.01f, Math.Abs(pitch));
    }
}
