/*
 * Holds a pose clip stored flat: Values has Frames × N floats, with frame k starting at k × N.
 * Sample converts a time to a fractional frame and linearly blends the two neighbouring frames.
 * Looping clips wrap, and others hold the first or last frame.
 */
using System;
using BepInEx;
using UnityEngine;

namespace PetCompanion
{
    // One clip: a sequence of frames, each one a pose of N values.
    internal sealed class Clip
    {
        internal const int N = 46;
        internal string Name;
        internal bool Loop;
        internal float Fps;
        internal float Speed;
        internal float HipsMean  = 1f;
        internal float FootX     = 0.05f;
        internal int Frames;
        internal float[] Values;

        internal float Duration { get { return this.Frames / this.Fps; } }

        // Pose at time t (seconds), blending between the two frames either side.
        internal void Sample(float t, float[] to)
        {
            float x = t * this.Fps;
            int a, b;
            float f;
            if (this.Loop)
            {
                // Wraps into [0, Frames). With Frames 10, x 23.5 becomes 3.5, so a is 3, b is 4
                // and f is 0.5; x −1.5 becomes 8.5. The last frame blends into frame 0.
                x = x - MathF.Floor(x / this.Frames) * this.Frames;
                a = (int)x % this.Frames;
                b = (a + 1) % this.Frames;
                f = x - MathF.Floor(x);
            }
            else
            {
                // Clamped to the last frame index, so any time past (Frames − 1) / Fps holds the
                // last frame.
                x = x < 0f ? 0f : x > this.Frames - 1 ? this.Frames - 1 : x;
                a = (int)x;
                b = a + 1 < this.Frames ? a + 1 : a;
                f = x - a;
            }
            // The caller's array must hold at least N values. It is overwritten in place.
            for (int i = 0; i < N; i++)
            {
                to[i] = this.Values[a * N + i] + (this.Values[b * N + i] - this.Values[a * N + i]) * f;
            }
        }
    }
}
