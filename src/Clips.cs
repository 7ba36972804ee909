/*
 * Lazily loads named motion clips from an embedded binary resource into one shared dictionary and
 * returns them by name. Get performs the load on first use, and Read parses the stream clip by
 * clip and derives two per-clip averages from the frame values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PetCompanion
{
    /// <summary>
    /// The body motion clips, read from the embedded MotionClips.bin resource.
    /// Each frame holds 46 values.
    /// </summary>
    internal static class Clips
    {
        private static Dictionary<string, Clip> _all;

        internal static Clip Get(string name)
        {
            if (_all == null)
            {
                // Assigned before reading, so a missing resource leaves an empty dictionary and
                // later lookups return null without trying again.
                _all = new Dictionary<string, Clip>();
                try
                {
                    using (Stream s = typeof(Clips).Assembly.GetManifestResourceStream("MotionClips.bin"))
                        if (s != null) Read(s);
                }
                catch (Exception) { }
            }
            Clip c;
            return _all.TryGetValue(name, out c) ? c : null;
        }

        internal static void Read(Stream s)
        {
            _all = new Dictionary<string, Clip>();
            BinaryReader br = new BinaryReader(s);
            // A mismatched header returns with no clips.
            if (br.ReadInt32() != 0x314C434D) return;
            int n = br.ReadInt32();
            for (int q = 0; q < n; q++)
            {
                Clip c = new Clip();
                c.Name = Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
                c.Loop = br.ReadByte() != 0;
                c.Fps = br.ReadSingle();
                c.Speed = br.ReadSingle();
                c.Frames = br.ReadInt32();
                // Frame-major layout: frame i occupies indices i * Clip.N through (i + 1) * Clip.N
                // - 1.
                c.Values = new float[c.Frames * Clip.N];
                for (int i = 0; i < c.Values.Length; i++) c.Values[i] = br.ReadSingle();
                // derived: the mean hips offset and the mean foot spacing
                float hipsSum = 0, footSum = 0;
                for (int i = 0; i < c.Frames; i++)
                {
                    hipsSum += c.Values[i * Clip.N + 1];
                    footSum += (c.Values[i * Clip.N + 18]
                         - c.Values[i * Clip.N + 21]) * 0.5f;
                }
                // A clip with zero frames gives 0 / 0 here, which is NaN for floats.
                c.HipsMean = hipsSum / c.Frames;
                c.FootX = footSum / c.Frames;
                // A later clip with a duplicate name replaces the earlier one.
                _all[c.Name] = c;
            }
        }
    }
}
