using UnityEngine;

namespace PetCompanion;

/// <summary>
/// Per-mood levels that decay over time, plus the one mood the face shows. The shown mood only
/// changes under the debounce rules in Tick.
/// </summary>
internal sealed class PetMood
{
    private const int N = 9;

    private readonly float[] _level = new float[N];
    private static readonly float[] Fade = { // per-second decay toward 0, in Mood order
        1f,    // Neutral, never decayed
        0.16f, // Happy
        0.14f, // Excited
        0.09f, // Sad
        0.55f, // Angry
        0.14f, // Scared
        0.12f, // Surprised
        0.18f, // Worried
        0.07f, // Proud
    };

    private Mood _shown;
    private float _shownSince;
    /// <summary>
    /// Starting far in the past makes the first Tick count as a long time since any event.
    /// </summary>
    private float _lastEvent = -99f;

    internal Mood Shown => _shown;

    // A fresh event: brief, strong enough to trip the face on its own.
    internal void Push(Mood m, float seconds)
    {
        if (m == Mood.Neutral) return;
        // Longer events add more. Two seconds adds 0.35 + 0.24 = 0.59, and from about 7.1 s on it
        // adds the 1.20 cap. The stored level never exceeds 1.5.
        var add = Mathf.Clamp(0.35f + seconds * 0.12f, 0.35f, 1.20f);
        _level[(int)m] = Mathf.Min(1.5f, _level[(int)m] + add);
        // Surprised is not in this list, so it is never softened and never softens another mood.
        Soften(m, Mood.Happy, Mood.Excited, Mood.Proud, Mood.Scared, Mood.Sad, Mood.Worried, Mood.Angry);
        _lastEvent = Time.time;
    }

    // New news of the opposite kind settles the old tone before decay
    // gets to it.
    private void Soften(Mood m, params Mood[] all)
    {
        bool good = m == Mood.Happy || m == Mood.Excited || m == Mood.Proud;
        bool bad = m == Mood.Scared || m == Mood.Sad || m == Mood.Worried || m == Mood.Angry;
        foreach (var o in all)
        {
            bool og = o == Mood.Happy || o == Mood.Excited || o == Mood.Proud;
            bool ob = o == Mood.Scared || o == Mood.Sad || o == Mood.Worried || o == Mood.Angry;
            if ((good && ob) || (bad && og)) _level[(int)o] *= 0.55f;
        }
    }

    // Ambient state moods the world keeps asserted while it lasts.
    internal Mood Tick(float dt, float health01, bool danger, bool ownerHurt, bool ownerNear)
    {
        // Starts at 1, so the Neutral level stays 0 and its Fade entry is never read.
        for (int i = 1; i < N; i++)
            _level[i] = Mathf.Max(0f, _level[i] - Fade[i] * dt);

        float since = Time.time - _lastEvent;

        if (danger) Lift(Mood.Worried, 0.45f, dt);
        if (ownerHurt) Lift(Mood.Worried, 0.40f, dt);

        if (health01 < 0.30f)
            Lift(Mood.Sad, 0.35f, dt);
        else if (since > 6f && ownerNear && !danger && health01 > 0.6f)
            // Good company, held quietly.
            Lift(Mood.Happy, 0.30f, dt);

        var best = Mood.Neutral;
        // A mood has to rise above 0.22 to show at all. Otherwise Neutral wins.
        float bestV = 0.22f; // minimum level for any mood to show
        float shownV = _level[(int)_shown];
        for (int i = 1; i < N; i++)
            if (_level[i] > bestV) { bestV = _level[i]; best = (Mood)i; }

        // Keeping the same mood leaves _shownSince alone, so the hold counts from the last real
        // switch.
        if (best == _shown) return _shown;

        // Debounce oscillation between two moods: a switch takes the lead,
        // and a lapse back to Neutral needs the old mood actually gone.
        bool holding = Time.time - _shownSince < 2.5f;
        bool faded = _shown != Mood.Neutral && shownV < 0.12f;
        bool clear = bestV > shownV + 0.30f;       // a new mood passes on lead alone
        bool forced = bestV > shownV + 0.7f;
        // From Neutral, any mood above 0.22 shows at once. A lead over 0.7 ignores the 2.5 s hold.
        if (_shown == Mood.Neutral || faded || forced || (clear && !holding))
        {
            _shown = best;
            _shownSince = Time.time;
        }
        return _shown;
    }

    private void Lift(Mood m, float to, float dt)
    {
        // Raises the level by 0.12 per second of dt on top of what Tick's decay took, and stops at
        // `to`. It never lowers a level that is already higher.
        if (_level[(int)m] < to) _level[(int)m] = Mathf.Min(to, _level[(int)m] + dt * (0.12f + Fade[(int)m]));
    }
}
