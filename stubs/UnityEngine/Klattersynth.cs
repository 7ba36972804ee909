// Stand-in for the speech synthesizer component (Strobotnik.Klattersynth.Speech). This is not a synthesizer:
// "speaking" builds a plain buzzing tone with one syllable-like swell per letter, at the voice's base frequency,
// whose length follows the text length, and plays it on an AudioSource (its own, or one on a parent).
using System;
using UnityEngine;

namespace Strobotnik.Klattersynth
{
    public partial class Speech : MonoBehaviour
    {
        /// <summary>Sample rate of the generated clips.</summary>
        public const int SampleRate = 22050;

        /// <summary>Seconds of speech per spoken character, and the pause per space or punctuation mark.</summary>
        public const float SecondsPerLetter = 0.065f;
        public const float SecondsPerPause = 0.09f;

        /// <summary>Base pitch of the voice in Hz.</summary>
        public int voiceBaseFrequency = 220;

        /// <summary>Source of the voicing: false a smooth (sine-like) tone, true a buzzier pulse train.</summary>
        public bool voicingSource;

        /// <summary>Speed factor: above 1 speaks faster (shorter clips).</summary>
        public float speed = 1f;

        /// <summary>The source that plays the speech (found on this object or a parent when not set).</summary>
        public AudioSource audioSource;

        private AudioClip _last;
        private AudioSource _playing;

        /// <summary>How long the text takes to say, in seconds.</summary>
        public float DurationOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float t = 0.1f;
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c)) t += SecondsPerLetter;
                else if (char.IsWhiteSpace(c) || char.IsPunctuation(c)) t += SecondsPerPause;
            }
            return t / Mathf.Max(0.1f, speed);
        }

        /// <summary>Makes the clip for a text without playing it.</summary>
        public AudioClip pregenerate(string text)
        {
            text = text ?? "";
            float dur = DurationOf(text);
            int n = Mathf.Max(1, Mathf.RoundToInt(dur * SampleRate));
            var data = new float[n];
            double f0 = Mathf.Max(40, voiceBaseFrequency);
            double phase = 0;
            // Each character owns an equal slice of the clip; letters swell and fade, pauses are silent.
            string units = text.Length > 0 ? text : " ";
            double slice = (double)n / units.Length;
            var rng = new System.Random(text.GetHashCode());
            for (int i = 0; i < n; i++)
            {
                int u = Math.Min(units.Length - 1, (int)(i / slice));
                char c = units[u];
                double local = (i - u * slice) / slice;
                double env = char.IsLetterOrDigit(c) ? Math.Sin(Math.PI * local) : 0.0;
                // A gentle pitch contour, falling towards the end of the line.
                double f = f0 * (1.1 - 0.2 * i / n) * (IsVowel(c) ? 1.0 : 0.97);
                phase += f / SampleRate;
                phase -= Math.Floor(phase);
                double tone = voicingSource ? 2.0 * phase - 1.0 : Math.Sin(2 * Math.PI * phase);
                double noise = IsVowel(c) ? 0.0 : (rng.NextDouble() * 2 - 1) * 0.25;
                data[i] = (float)(0.5 * env * (tone * 0.8 + noise));
            }
            var clip = AudioClip.Create("Speech", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            _last = clip;
            return clip;
        }

        private static bool IsVowel(char c)
        {
            return "aeiouyAEIOUY".IndexOf(c) >= 0 || c > 127;
        }

        private AudioSource Source()
        {
            if (audioSource != null) return audioSource;
            var s = GetComponent<AudioSource>();
            if (s == null) s = GetComponentInParent<AudioSource>();
            return s;
        }

        /// <summary>Speaks a text on this voice's AudioSource.</summary>
        public void speak(string text)
        {
            speak(Source(), text);
        }

        /// <summary>Speaks a text on the given AudioSource.</summary>
        public void speak(AudioSource source, string text)
        {
            AudioClip clip = pregenerate(text);
            if (source == null) return;
            source.Stop();
            source.clip = clip;
            source.Play();
            _playing = source;
        }

        public void stop()
        {
            if (_playing != null && _playing.clip == _last) _playing.Stop();
            _playing = null;
        }
    }
}
