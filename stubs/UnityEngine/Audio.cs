// Stand-in for the engine's audio objects (UnityEngine.AudioClip, AudioSource, AudioListener, AudioLowPassFilter,
// UnityEngine.Audio.AudioMixer/AudioMixerGroup). Clips keep their samples; a source "plays" a clip for its length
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

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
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

        /// <summary>Frames (samples per channel).</summary>
        public int samples => _samples;
        public int channels => _channels;
        public int frequency => _frequency;
        /// <summary>Seconds.</summary>
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool preloadAudioData => true;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        /// <summary>Copies interleaved samples out, starting at the frame offsetSamples.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            if (_data.Length == 0) return false;
            int start = Math.Max(0, offsetSamples) * _channels;
            for (int i = 0; i < data.Length; i++)
            {
                // The clip wraps around, like the engine's looping read.
                data[i] = _data[(start + i) % _data.Length];
            }
            return true;
        }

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
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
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

        /// <summary>Seconds into the main clip.</summary>
        public float time
        {
            get
            {
                if (_main == null || _main.Clip == null) return 0f;
                double p = Position(_main, _paused ? _pausedAt : Now);
                double len = _main.Clip.length;
                if (loop && len > 0) p %= len;
                return (float)Math.Max(0, Math.Min(p, len));
            }
            set
            {
                Own();
                if (_main == null)
                {
                    if (clip == null) return;
                    _main = new Voice { Clip = clip, Mark = Now, Offset = 0 };
                    _paused = true;
                    _pausedAt = Now;
                }
                _main.Offset = Math.Max(0, value);
                _main.Mark = _paused ? _pausedAt : Now;
            }
        }

        public int timeSamples
        {
            get => _main != null && _main.Clip != null ? (int)(time * _main.Clip.frequency) : 0;
            set
            {
                if (clip != null) time = (float)value / clip.frequency;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            _paused = false;
            _main = new Voice { Clip = clip, Mark = Now, Offset = 0 };
        }

        public void Play(ulong delay)
        {
            // delay is in samples at 44.1 kHz, as in the engine's old overload.
            PlayDelayed(delay / 44100f);
        }

        public void PlayDelayed(float delay)
        {
            if (clip == null) return;
            _paused = false;
            // A negative offset means "not started yet"; Alive treats it as silent.
            _main = new Voice { Clip = clip, Mark = Now, Offset = -Math.Max(0f, delay) * _pitch };
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            double now = Now;
            _shots.RemoveAll(v => !Alive(v, now));
            _shots.Add(new Voice { Clip = clip, Scale = volumeScale, Mark = now, Offset = 0, OneShot = true });
        }

        public void Stop()
        {
            _main = null;
            _shots.Clear();
            _paused = false;
        }

        public void Pause()
        {
            if (_paused) return;
            _paused = true;
            _pausedAt = Now;
        }

        public void UnPause()
        {
            if (!_paused) return;
            Own();
            double now = Now;
            double gap = now - _pausedAt;
            if (_main != null) _main.Mark += gap;
            foreach (var v in _shots) v.Mark += gap;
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

        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            // Plain magnitude spectrum (DFT) of the current output, one bin per entry.
            if (samples == null) return;
            int n = samples.Length * 2;
            var buf = new float[n];
            GetOutputData(buf, channel);
            for (int k = 0; k < samples.Length; k++)
            {
                double re = 0, im = 0;
                for (int i = 0; i < n; i++)
                {
                    double a = -2 * Math.PI * k * i / n;
                    re += buf[i] * Math.Cos(a);
                    im += buf[i] * Math.Sin(a);
                }
                samples[k] = (float)(Math.Sqrt(re * re + im * im) / n);
            }
        }
    }

    public enum FFTWindow
    {
        Rectangular = 0,
        Triangle = 1,
        Hamming = 2,
        Hanning = 3,
        Blackman = 4,
        BlackmanHarris = 5
    }

    /// <summary>The listener (only kept as a component and a global volume).</summary>
    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    /// <summary>A low-pass filter component (kept as data).</summary>
    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer asset (named data only).</summary>
    public partial class AudioMixer : UnityEngine.Object
    {
        private readonly System.Collections.Generic.Dictionary<string, float> _floats =
            new System.Collections.Generic.Dictionary<string, float>();

        public AudioMixer()
        {
        }

        public AudioMixer(string name)
        {
            this.name = name;
        }

        public bool SetFloat(string name, float value)
        {
            _floats[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            return _floats.TryGetValue(name, out value);
        }

        public bool ClearFloat(string name)
        {
            return _floats.Remove(name);
        }
    }

    /// <summary>A mixer group that sources route to (named data only).</summary>
    public partial class AudioMixerGroup : UnityEngine.Object
    {
        public AudioMixerGroup()
        {
        }

        /// <summary>Host-facing: a group with a name, optionally in a mixer.</summary>
        public AudioMixerGroup(string name, AudioMixer mixer = null)
        {
            this.name = name;
            audioMixer = mixer;
        }

        public AudioMixer audioMixer { get; set; }
    }
}
