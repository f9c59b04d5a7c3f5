// Stand-in for Unity's audio (UnityEngine.AudioClip, AudioSource, AudioRolloffMode, UnityEngine.Audio.AudioMixerGroup; the engine cannot be had here): clips hold samples, sources keep their play state by the clock, nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
    }

    public sealed class AudioClip : Object
    {
        float[] _data = Array.Empty<float>(); // interleaved, samples * channels

        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored: every clip keeps all its samples in memory, and there is no
        /// streaming or reader callback as Unity offers.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels passed to AudioClip.Create must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency passed to AudioClip.Create must be greater than 0");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip
            {
                name = name ?? "",
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        // offsetSamples counts sample frames; data past the end wraps to the start, as in Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }

    public class AudioBehaviour : Behaviour
    {
    }

    public sealed class AudioSource : AudioBehaviour
    {
        // One voice: how far into its clip it was (seconds) at a moment of the unscaled clock.
        struct Voice
        {
            public AudioClip Clip;
            public float Position;
            public float Anchor;
        }

        bool _hasMain;
        Voice _main;
        List<Voice> _shots = new List<Voice>();
        float _pendingTime;
        AudioClip _clip;
        float _volume = 1f;
        float _pitch = 1f;
        float _spatialBlend;
        float _minDistance = 1f;
        float _maxDistance = 500f;
        float _dopplerLevel = 1f;

        public AudioClip clip
        {
            get => _clip;
            set => _clip = value;
        }

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        // A new pitch applies from now on: positions so far are settled at the old one.
        public float pitch
        {
            get => _pitch;
            set
            {
                Settle();
                _pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        public float spatialBlend
        {
            get => _spatialBlend;
            set => _spatialBlend = Mathf.Clamp01(value);
        }

        public float minDistance
        {
            get => _minDistance;
            set => _minDistance = Mathf.Max(0f, value);
        }

        public float maxDistance
        {
            get => _maxDistance;
            set => _maxDistance = Mathf.Max(_minDistance, value);
        }

        public float dopplerLevel
        {
            get => _dopplerLevel;
            set => _dopplerLevel = Mathf.Clamp(value, 0f, 5f);
        }

        static float Now => Time.unscaledTime;

        /// <summary>
        /// The absolute pitch is used, so a negative pitch still moves the position forward, unlike
        /// Unity, where a negative pitch plays the clip backwards.
        /// </summary>
        float PositionOf(Voice v) => v.Position + (Now - v.Anchor) * Mathf.Abs(_pitch);

        Voice Settled(Voice v, float now)
        {
            v.Position = PositionOf(v);
            v.Anchor = now;
            return v;
        }

        void Settle()
        {
            float now = Now;
            if (_hasMain) _main = Settled(_main, now);
            for (int i = 0; i < _shots.Count; i++) _shots[i] = Settled(_shots[i], now);
        }

        bool MainPlaying => _hasMain && _main.Clip != null && (loop || PositionOf(_main) < _main.Clip.length);

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                _shots.RemoveAll(s => s.Clip == null || PositionOf(s) >= s.Clip.length);
                return MainPlaying || _shots.Count > 0;
            }
        }

        // The play position in the clip, in seconds; set before Play it is where Play starts.
        public float time
        {
            get
            {
                if (!MainPlaying) return _hasMain ? 0f : _pendingTime;
                float p = PositionOf(_main), length = _main.Clip.length;
                return loop && length > 0f ? p % length : p;
            }
            set
            {
                float t = Mathf.Max(0f, value);
                if (MainPlaying)
                {
                    _main.Position = t;
                    _main.Anchor = Now;
                }
                else _pendingTime = t;
            }
        }

        /// <summary>
        /// Play does not check isActiveAndEnabled, so a disabled source still starts its voice,
        /// unlike Unity, which warns and does not play a disabled source.
        /// </summary>
        public void Play()
        {
            if (_clip == null) return;
            _main = new Voice { Clip = _clip, Position = _pendingTime, Anchor = Now };
            _hasMain = true;
            _pendingTime = 0f;
        }

        /// <summary>
        /// volumeScale is ignored, and each one-shot is kept only for its timing until it runs past
        /// its clip's length.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            _shots.Add(new Voice { Clip = clip, Position = 0f, Anchor = Now });
        }

        public void Stop()
        {
            _hasMain = false;
            _main = default;
            _shots.Clear();
            _pendingTime = 0f;
        }
    }
}
