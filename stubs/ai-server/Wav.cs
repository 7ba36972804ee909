// Stand-in for the AI service's speech models: text to speech writes a tone-coded 16 kHz mono PCM16
// WAV, and speech to text reads a WAV back into text. Both are computed, never canned:
//
//  * Synth: every UTF-16 character of the text becomes 60 ms of sound, four 15 ms slots, one per
//    4-bit nibble (high nibble first); nibble k is a sine of (8 + 2k) * rate / 240 Hz (533 Hz to
//    2533 Hz at 16 kHz), a whole number of cycles per slot. So the length follows the text:
//    0.06 s per character.
//  * Transcribe, in this order:
//      1. silence: no 20 ms frame reaches RMS 0.02 of full scale (-34 dBFS)  -> ""
//      2. a text the file carries: a "txt " chunk (UTF-8), else LIST/INFO ICMT, else INAM -> that text
//      3. tone-coded speech as written by Synth (16 kHz; may be followed by silence, as when the
//         microphone stand-in plays such a file and then goes quiet)            -> the decoded text
//      4. anything else: "(N voiced segments, S.S s)", N = runs of voiced 20 ms frames (gaps under
//         0.2 s joined, runs under 60 ms dropped), S = their total length in seconds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AiServer;

internal static class Wav
{
    const double PerChar = 0.06;
    const int Slots = 4;
    const double VoiceRms = 0.02;

    internal sealed class Sound
    {
        public float[] Samples;
        public int Rate;
        public string Text;
        public double Seconds => Rate > 0 ? Samples.Length / (double)Rate : 0;
    }

    internal static double Seconds(string text) => (text ?? "").Length * PerChar;

    static int SlotSamples(int rate) => (int)Math.Round(rate * PerChar / Slots);

    internal static byte[] Synth(string text, int rate)
    {
        text ??= "";
        int slot = SlotSamples(rate);
        var pcm = new short[text.Length * Slots * slot];
        int n = 0;
        foreach (char c in text)
        {
            for (int s = 0; s < Slots; s++)
            {
                int nibble = (c >> (12 - 4 * s)) & 15;
                // (8 + 2k) whole cycles in one slot.
                double cycles = 8 + 2 * nibble;
                for (int i = 0; i < slot; i++)
                    pcm[n++] = (short)Math.Round(0.45 * 32767 * Math.Sin(2 * Math.PI * cycles * i / slot));
            }
        }
        return Pcm16(pcm, rate);
    }

    internal static byte[] Pcm16(short[] pcm, int rate)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + pcm.Length * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(rate);
        w.Write(rate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(pcm.Length * 2);
        foreach (var s in pcm) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }

    // Reads RIFF WAVE: PCM 8/16/24/32-bit, float 32-bit, WAVE_FORMAT_EXTENSIBLE; channels are mixed.
    internal static Sound Read(byte[] b, out string why)
    {
        why = null;
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
        {
            why = "not a RIFF/WAVE file";
            return null;
        }
        int format = -1, channels = 0, rate = 0, bits = 0, dataAt = -1, dataLen = 0, pos = 12;
        string txt = null, icmt = null, inam = null;
        while (pos + 8 <= b.Length)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            long size = BitConverter.ToUInt32(b, pos + 4);
            int body = pos + 8;
            int len = (int)Math.Min(size, b.Length - body);
            if (id == "fmt " && len >= 16)
            {
                format = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
                if (format == 0xFFFE && len >= 26) format = BitConverter.ToUInt16(b, body + 24);
            }
            else if (id == "data")
            {
                dataAt = body;
                dataLen = len;
            }
            else if (id == "txt ")
            {
                txt = CleanText(b, body, len);
            }
            else if (id == "LIST" && len >= 4 && Encoding.ASCII.GetString(b, body, 4) == "INFO")
            {
                int p = body + 4;
                while (p + 8 <= body + len)
                {
                    string sid = Encoding.ASCII.GetString(b, p, 4);
                    int slen = (int)Math.Min(BitConverter.ToUInt32(b, p + 4), body + len - p - 8);
                    if (sid == "ICMT") icmt = CleanText(b, p + 8, slen);
                    else if (sid == "INAM") inam = CleanText(b, p + 8, slen);
                    p += 8 + slen + (slen & 1);
                }
            }
            pos = body + len + (len & 1);
        }
        if (format < 0) { why = "no fmt chunk"; return null; }
        if (dataAt < 0) { why = "no data chunk"; return null; }
        if (channels < 1 || rate <= 0) { why = "bad fmt chunk"; return null; }
        bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
        bool flt = format == 3 && bits == 32;
        if (!pcm && !flt) { why = "unsupported format " + format + " with " + bits + " bits"; return null; }
        int bytes = bits / 8, frames = dataLen / (bytes * channels);
        var samples = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int ch = 0; ch < channels; ch++)
            {
                int at = dataAt + (f * channels + ch) * bytes;
                sum += flt ? BitConverter.ToSingle(b, at)
                    : bits == 8 ? (b[at] - 128) / 128.0
                    : bits == 16 ? BitConverter.ToInt16(b, at) / 32768.0
                    : bits == 24 ? ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16)) / 8388608.0
                    : BitConverter.ToInt32(b, at) / 2147483648.0;
            }
            samples[f] = (float)(sum / channels);
        }
        var text = !string.IsNullOrWhiteSpace(txt) ? txt : !string.IsNullOrWhiteSpace(icmt) ? icmt : !string.IsNullOrWhiteSpace(inam) ? inam : null;
        return new Sound { Samples = samples, Rate = rate, Text = text };
    }

    static string CleanText(byte[] b, int at, int len) => Encoding.UTF8.GetString(b, at, Math.Max(0, len)).TrimEnd('\0').Trim();

    static double Rms(float[] s, int from, int count)
    {
        double e = 0;
        int end = Math.Min(s.Length, from + count);
        for (int i = from; i < end; i++) e += s[i] * s[i];
        return end > from ? Math.Sqrt(e / (end - from)) : 0;
    }

    internal static string Transcribe(Sound sound, out string how)
    {
        var s = sound.Samples;
        int frame = Math.Max(1, sound.Rate / 50);
        var voiced = new List<bool>();
        for (int i = 0; i < s.Length; i += frame) voiced.Add(Rms(s, i, frame) >= VoiceRms);
        if (!voiced.Contains(true))
        {
            how = "silence (rms " + Rms(s, 0, s.Length).ToString("0.0000", CultureInfo.InvariantCulture) + ")";
            return "";
        }
        if (sound.Text != null)
        {
            how = "text chunk";
            return sound.Text;
        }
        var decoded = Decode(sound);
        if (decoded != null)
        {
            how = "tone-coded speech";
            return decoded;
        }
        // Voiced runs, with gaps under 0.2 s joined and runs under 60 ms dropped.
        int gapMax = 10, minRun = 3, segments = 0, voicedFrames = 0;
        int k = 0;
        while (k < voiced.Count)
        {
            if (!voiced[k]) { k++; continue; }
            int start = k, end = k, quiet = 0;
            for (k = k + 1; k < voiced.Count; k++)
            {
                if (voiced[k]) { end = k; quiet = 0; }
                else if (++quiet >= gapMax) break;
            }
            int run = end - start + 1;
            if (run >= minRun) { segments++; voicedFrames += run; }
        }
        double secs = voicedFrames * frame / (double)sound.Rate;
        how = "voiced-segment count";
        return "(" + segments + " voiced segment" + (segments == 1 ? "" : "s") + ", " + secs.ToString("0.0", CultureInfo.InvariantCulture) + " s)";
    }

    // Reads back what Synth wrote: each 15 ms slot must be nearly one pure bin-aligned tone.
    static string Decode(Sound sound)
    {
        var s = sound.Samples;
        int slot = SlotSamples(sound.Rate);
        int start = 0;
        while (start < s.Length && Math.Abs(s[start]) < 0.02f) start++;
        start = Math.Max(0, start - 1);
        var text = new StringBuilder();
        int pos = start;
        while (pos + slot * Slots <= s.Length)
        {
            if (Rms(s, pos, slot * Slots) < VoiceRms / 2) break;
            int c = 0;
            for (int k = 0; k < Slots; k++)
            {
                int nibble = Nibble(s, pos + k * slot, slot);
                if (nibble < 0) return null;
                c = c << 4 | nibble;
            }
            text.Append((char)c);
            pos += slot * Slots;
        }
        if (text.Length == 0) return null;
        // What follows the coded part must be quiet.
        for (int i = pos; i < s.Length; i += slot)
            if (Rms(s, i, slot) >= VoiceRms) return null;
        return text.ToString();
    }

    // Goertzel power at the 16 slot frequencies; the strongest must hold most of the slot's energy.
    static int Nibble(float[] s, int at, int n)
    {
        double energy = 0;
        for (int i = 0; i < n; i++) energy += s[at + i] * s[at + i];
        if (energy <= 0) return -1;
        int best = -1;
        double bestFrac = 0;
        for (int k = 0; k < 16; k++)
        {
            double w = 2 * Math.PI * (8 + 2 * k) / n;
            double coeff = 2 * Math.Cos(w), q1 = 0, q2 = 0;
            for (int i = 0; i < n; i++)
            {
                double q0 = coeff * q1 - q2 + s[at + i];
                q2 = q1;
                q1 = q0;
            }
            double power = q1 * q1 + q2 * q2 - coeff * q1 * q2;
            double frac = power * 2 / (n * energy);
            if (frac > bestFrac) { bestFrac = frac; best = k; }
        }
        return bestFrac >= 0.6 ? best : -1;
    }
}
