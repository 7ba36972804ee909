/*
 * Takes the eye transforms and expression list from a PlayerExpression and animates them directly.
 * Show maps a Mood to an expression index by matching keyword fragments against expression names,
 * and holds that index for a set number of seconds. Each Tick fades every expression's weight
 * toward the held index and blends all eye settings by weight. Each blended value then passes
 * through its own spring before being written as a rotation or pupil scale. Show and Tick index
 * _ex, so they need a non-null result from Capture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion;

/// <summary>
/// The player's eye rig driven in place: eyelids and pupils follow the authored
/// expressions, blended by weight, to show the pet's current mood.
/// </summary>
internal sealed class PetFace
{
    private GameObject _lidL, _lidR;
    private Transform _pupilL, _pupilR;
    private Transform _upXL, _upZL, _loXL, _loZL, _upXR, _upZR, _loXR, _loZR;
    /// <summary>
    /// One spring per channel key, created on first use, so each channel keeps its own motion
    /// between frames.
    /// </summary>
    private readonly Dictionary<string, SpringFloat> _sp = new();
    /// <summary>
    /// The list itself is new, but its entries are the same ExpressionSettings objects pe holds, so
    /// weights written here change them too.
    /// </summary>
    private List<ExpressionSettings> _ex;
    /// <summary>
    /// Index of the expression being faded in; 0 is the resting one.
    /// </summary>
    private int _cur;
    /// <summary>
    /// Time after which Tick falls back to index 0.
    /// </summary>
    private float _until;

    internal static PetFace Capture(PlayerExpression pe)
    {
        if (pe == null || pe.expressions == null || pe.expressions.Count == 0)
        {
            return null;
        }

        var f = new PetFace
        {
            _lidL = pe.eyelidLeft, _lidR = pe.eyelidRight, _pupilL = pe.pupilLeftScale,
            _pupilR = pe.pupilRightScale, _upXL = pe.leftUpperEyelidRotationX, _upZL = pe.leftUpperEyeLidRotationZ,
            _loXL = pe.leftLowerEyelidRotationX, _loZL = pe.leftLowerEyelidRotationZ,
            _upXR = pe.rightUpperEyelidRotationX, _upZR = pe.rightUpperEyelidRotationZ,
            _loXR = pe.rightLowerEyelidRotationX, _loZR = pe.rightLowerEyelidRotationZ,
            _ex = new List<ExpressionSettings>(pe.expressions),
        };
        for (var i = 0; i < f._ex.Count; i++)
        {
            // Start fully on expression 0, with every other weight at zero.
            f._ex[i].weight = i == 0 ? 100f : 0f;
            Plugin.Log.LogInfo("Face expression " + i + ": " + f._ex[i].expressionName);
        }

        return f;
    }

    private float Sprung(string k, float target, float dt) => SemiFunc.SpringFloatGet(Sp(k), target, dt);

    private SpringFloat Sp(string k)
    {
        if (!_sp.TryGetValue(k, out var s))
        {
            _sp[k] = s = new SpringFloat { damping = 0.5f, speed = 20f };
        }

        return s;
    }

    /// <summary>
    /// Indexed by (int)Mood, so the row order must follow Mood's order. Row 0 is empty, so Neutral
    /// never matches a name.
    /// </summary>
    private static readonly string[][] Keys =
    {
        new string[0], new[] { "happy", "smile", "joy", "grin" }, new[] { "excit", "star", "wow", "love" },
        new[] { "sad", "cry", "tear", "sorrow" }, new[] { "angry", "mad", "furious", "annoy" },
        new[] { "scare", "fear", "afraid", "panic" }, new[] { "surpris", "shock", "amaze" },
        new[] { "worr", "nerv", "sweat", "unsure" }, new[] { "proud", "smug", "cool", "wink" },
    };

    private int Slot(Mood m)
    {
        foreach (var k in Keys[(int)m])
        {
            // Starting at 1 keeps expression 0 out of keyword matches. Keywords are tried in
            // order, and for each one the lowest index whose lowercased name contains it wins.
            for (var i = 1; i < _ex.Count; i++)
            {
                var name = _ex[i].expressionName;
                if (!string.IsNullOrEmpty(name) && name.ToLowerInvariant().Contains(k))
                {
                    return i;
                }
            }
        }

        // no authored expression carries this mood: fold it onto the closest one we have
        var fallback = new[] { 0, 1, 2, 3, 4, 5, 6, 3, 1 };
        // Clamped to the last index: a fallback of 6 with only four expressions gives 3.
        return Mathf.Min(fallback[(int)m], _ex.Count - 1);
    }

    internal void Show(Mood m, float seconds)
    {
        // Neutral skips the keyword search and goes straight to the resting expression.
        _cur = m == Mood.Neutral ? 0 : Slot(m);
        _until = Time.time + seconds;
    }

    private EyeSettings Blend(bool left)
    {
        var o = new EyeSettings();
        var total = 0f;
        foreach (var e in _ex)
        {
            var w = e.weight;
            var ev = left ? e.leftEye : e.rightEye;
            total += w;
            o.upperLidAngle += ev.upperLidAngle * w;
            o.upperLidClosedPercent += ev.upperLidClosedPercent * w;
            o.lowerLidAngle += ev.lowerLidAngle * w;
            o.lowerLidClosedPercent += ev.lowerLidClosedPercent * w;
            o.pupilSize += ev.pupilSize * w;
        }

        // Weighted average of the settings. If every weight is zero, the fields stay zero instead
        // of dividing by zero.
        if (total > 0f)
        {
            o.upperLidAngle /= total;
            o.upperLidClosedPercent /= total;
            o.lowerLidAngle /= total;
            o.lowerLidClosedPercent /= total;
            o.pupilSize /= total;
        }

        return o;
    }

    internal void Tick(float dt)
    {
        if (Time.time > _until)
        {
            _cur = 0;
        }

        for (var i = 0; i < _ex.Count; i++)
        {
            // Each frame closes a dt·8 fraction of the gap to 100 for the target and dt·6 toward 0
            // for the others. At dt = 0.016 that is about 13% and 10% of the remaining gap.
            _ex[i].weight = Mathf.Lerp(_ex[i].weight, i == _cur ? 100f : 0f, dt * (i == _cur ? 8f : 6f));
        }

        // Above a weight of 82 on the resting expression, the lid objects are hidden, pupils are
        // set to scale 1, and the blend and springs are skipped. The springs keep their last state
        // for when blending resumes.
        var lidded = _ex[0].weight > 82f;
        if (_lidL != null)
        {
            _lidL.SetActive(!lidded);
        }

        if (_lidR != null)
        {
            _lidR.SetActive(!lidded);
        }

        if (lidded)
        {
            Pupil(_pupilL, 1f);
            Pupil(_pupilR, 1f);
            return;
        }

        var l = Blend(true);
        var r = Blend(false);
        // Closed-percent values drive the X rotations and angle values drive the Z rotations, each
        // through its own spring key.
        Rot(_upXL, Sprung("ul", l.upperLidClosedPercent, dt), 0f, 0f);
        Rot(_loXL, Sprung("ll", l.lowerLidClosedPercent, dt), 0f, 0f);
        Rot(_upXR, Sprung("ur", r.upperLidClosedPercent, dt), 0f, 0f);
        Rot(_loXR, Sprung("lr", r.lowerLidClosedPercent, dt), 0f, 0f);
        Rot(_upZL, 0f, 0f, Sprung("zul", l.upperLidAngle, dt));
        Rot(_upZR, 0f, 0f, Sprung("zur", r.upperLidAngle, dt));
        Rot(_loZL, 0f, 0f, Sprung("zll", l.lowerLidAngle, dt));
        Rot(_loZR, 0f, 0f, Sprung("zlr", r.lowerLidAngle, dt));
        Pupil(_pupilL, Sprung("pl", l.pupilSize, dt));
        Pupil(_pupilR, Sprung("pr", r.pupilSize, dt));
    }

    private static void Rot(Transform t, float x, float y, float z)
    {
        if (t != null)
        {
            t.localRotation = Quaternion.Euler(x, y, z);
        }
    }

    private static void Pupil(Transform t, float s)
    {
        if (t != null)
        {
            t.localScale = Vector3.one * s;
        }
    }
}
