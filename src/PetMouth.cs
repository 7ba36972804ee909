using UnityEngine;

namespace PetCompanion;

// Crude amplitude lip sync. The jaw opens quickly and closes more slowly,
// so short gaps between syllables do not snap the mouth shut.
internal sealed class PetMouth
{
    /// <summary>
    /// One buffer is reused for every source. GetOutputData fills all 256 samples.
    /// </summary>
    private readonly float[] _buf = new float[256];
    private float _open;

    internal float Open => _open;

    // RMS loudness of the current output, 0..1 ish
    internal static float Level(AudioSource src, float[] buf)
    {
        if (src == null || !src.isPlaying) return 0f;
        src.GetOutputData(buf, 0); // full mix, channel 0
        float sum = 0f;
        for (int i = 0; i < buf.Length; i++) sum += buf[i] * buf[i];
        return Mathf.Sqrt(sum / buf.Length);
    }

    internal void Tick(float dt, BodyClone.Body body, params AudioSource[] sources)
    {
        float raw = 0f;
        foreach (var s in sources ?? System.Array.Empty<AudioSource>())
            raw = Mathf.Max(raw, Level(s, _buf));

        // A gain of 5 means an RMS of 0.2 already opens the mouth fully.
        float target = Mathf.Clamp01(raw * 5f);
        float openRate = target > _open ? 40f : 18f;
        // Frame-rate independent smoothing. At 60 fps, opening covers about 49% of the gap per
        // frame and closing about 26%.
        _open = Mathf.Lerp(_open, target, 1f - Mathf.Exp(-openRate * dt));

        if (body != null && body.Jaw != null)
        {
            // Negative X pitch opens.
            float angle = _open > 0.02f ? -body.JawMax * Mathf.Clamp01(_open * 1.2f) : 0f;
            // Below 0.02 the jaw returns to rest. Full JawMax is reached at an opening of about
            // 0.83.
            var want = body.JawRest * Quaternion.Euler(angle, 0f, 0f);
            body.Jaw.localRotation = Quaternion.Slerp(body.Jaw.localRotation, want,
                1f - Mathf.Exp(-60f * dt));
        }
    }
}
