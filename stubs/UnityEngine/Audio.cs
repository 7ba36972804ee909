// Stand-in for the engine's audio objects (UnityEngine.AudioClip, AudioSource, AudioListener, AudioLowPassFilter,
// UnityEngine.Audio.AudioMixerGroup). Clips keep their samples; a source "plays" a clip for its length
// in game time (Time.time), scaled by its pitch, and GetOutputData reads the samples at the play position.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        ACC = 1,
        AIFF = 2,
        IT = 10,
        MOD = 12,
        MPEG = 13,
        OGGVORBIS = 14,
        S3M = 17,
        WAV = 20,
        XM = 21,
        XMA = 22,
        VAG = 23,
        AUDIOQUEUE = 24
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    /// <summary>A clip of PCM samples, interleaved by channel, kept as floats.</summary>
    public partial class AudioClip : Object
    {
        private float[] _data = new float[0];
        private int _samples;
        private int _channels = 1;
        private int _frequency = 44100;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0) throw new ArgumentException("Length of created clip must be at least 0 samples");
            if (channels < 1) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency < 1) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip();
            clip.name = name;
            clip._samples = lengthSamples;
            clip._channels = channels;
            clip._frequency = frequency;
            clip._data = new float[(long)lengthSamples * channels];
            return clip;
        }

        public int frequency => _frequency;
        /// <summary>Seconds.</summary>
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;


        /// <summary>Copies interleaved samples in, starting at the frame offsetSamples.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            if (_data.Length == 0) return false;
            int start = Math.Max(0, offsetSamples) * _channels;
            for (int i = 0; i < data.Length; i++)
            {
                _data[(start + i) % _data.Length] = data[i];
            }
            return true;
        }

        /// <summary>One sample of one channel at a frame; 0 outside the clip.</summary>
        internal float Sample(long frame, int channel)
        {
            if (frame < 0 || frame >= _samples) return 0f;
            int ch = Math.Min(Math.Max(0, channel), _channels - 1);
            return _data[frame * _channels + ch];
        }
    }

    /// <summary>A source that plays a clip over game time.</summary>
    public partial class AudioSource : Behaviour
    {
        /// <summary>The output rate the stand-in's mixer runs at (for GetOutputData).</summary>
        public const int OutputSampleRate = 48000;

        private sealed class Voice
        {
            internal AudioClip Clip;
            internal float Scale = 1f;
            // Seconds into the clip at Mark, and the game time of Mark.
            internal double Offset;
            internal double Mark;
            internal bool OneShot;
        }

        private Voice _main;
        private readonly List<Voice> _shots = new List<Voice>();
        private bool _paused;
        private double _pausedAt;
        private float _pitch = 1f;
        private int _owner;

        // Instantiate copies fields shallowly; a copy takes its own play state before changing it.
        private void Own()
        {
            if (_owner == GetInstanceID()) return;
            _owner = GetInstanceID();
            Voice Dup(Voice v) => v == null ? null : new Voice { Clip = v.Clip, Scale = v.Scale, Offset = v.Offset, Mark = v.Mark, OneShot = v.OneShot };
            _main = Dup(_main);
            var shots = new List<Voice>();
            foreach (var v in _shots) shots.Add(Dup(v));
            _shots.Clear();
            _shots.AddRange(shots);
        }

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        private static double Now => Time.time;

        public float pitch
        {
            get => _pitch;
            set
            {
                Own();
                // Re-anchor every voice so the part already played keeps its old rate.
                Rebase(_main);
                foreach (var v in _shots) Rebase(v);
                _pitch = value;
            }
        }

        private void Rebase(Voice v)
        {
            if (v == null) return;
            double now = _paused ? _pausedAt : Now;
            v.Offset = Position(v, now);
            v.Mark = now;
        }

        private double Position(Voice v, double now)
        {
            return v.Offset + (now - v.Mark) * _pitch;
        }

        private bool Alive(Voice v, double now)
        {
            if (v == null || v.Clip == null) return false;
            if (!v.OneShot && loop) return true;
            double p = Position(v, now);
            return p >= 0 && p < v.Clip.length;
        }

        private bool Running => isActiveAndEnabled;

        // As in the engine: a source with playOnAwake starts its clip when it becomes active, and stops when
        // its object or the component is switched off.
        internal override void EngineOnEnable()
        {
            if (playOnAwake && clip != null && _main == null) Play();
        }

        internal override void EngineOnDisable()
        {
            Stop();
        }

        public bool isPlaying
        {
            get
            {
                if (_paused || !Running) return false;
                double now = Now;
                if (Alive(_main, now)) return true;
                foreach (var v in _shots)
                {
                    if (Alive(v, now)) return true;
                }
                return false;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            _paused = false;
            _main = new Voice { Clip = clip, Mark = Now, Offset = 0 };
        }

        public void Stop()
        {
            _main = null;
            _shots.Clear();
            _paused = false;
        }

        /// <summary>
        /// Fills samples with the most recent output of this source (the last samples.Length samples of the mix up to
        /// the play position, at OutputSampleRate), scaled by the volume.
        /// </summary>
        public void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) return;
            Array.Clear(samples, 0, samples.Length);
            if (_paused || !Running || mute) return;
            double now = Now;
            Mix(_main, now, samples, channel, 1f);
            foreach (var v in _shots) Mix(v, now, samples, channel, v.Scale);
        }

        private void Mix(Voice v, double now, float[] samples, int channel, float scale)
        {
            if (!Alive(v, now)) return;
            AudioClip c = v.Clip;
            double pos = Position(v, now);
            double len = c.length;
            int n = samples.Length;
            double step = _pitch / OutputSampleRate; // seconds of clip per output sample
            for (int i = 0; i < n; i++)
            {
                double t = pos - (n - 1 - i) * step;
                if (!v.OneShot && loop && len > 0)
                {
                    t %= len;
                    if (t < 0) t += len;
                }
                if (t < 0 || t >= len) continue;
                long frame = (long)(t * c.frequency);
                samples[i] += c.Sample(frame, channel) * volume * scale;
            }
        }
    }

    /// <summary>The listener (only kept as a component).</summary>
    public partial class AudioListener : Behaviour
    {
    }

    /// <summary>A low-pass filter component.</summary>
    public partial class AudioLowPassFilter : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer group that sources route to.</summary>
    public partial class AudioMixerGroup : UnityEngine.Object
    {
        public AudioMixerGroup()
        {
        }
    }
}
