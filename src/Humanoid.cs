using System;
using UnityEngine;

namespace PetCompanion;

// Skeleton, body math, motion, and the poses.

internal sealed class Humanoid
{
    // Foot height when standing: up the shin, to the pelvis drop, up the thigh.
    internal const float ThighLen = 0.43f,
        ShinLen = 0.43f,
        Ankle = 0.06f, // foot joint above the floor once the toe is flat
        HipDrop = 0.05f,
        StandY = ThighLen + ShinLen + Ankle + HipDrop;

    internal GameObject Root;
    internal Transform Hips, Spine, Chest, Neck, Head;
    internal Transform ShR, ShL, ElR, ElL, ThR, ThL, KnR, KnL, FtR, FtL;
    internal bool Carry;
    internal Gest Gesture;
    internal float GestT,
        GestW;
    internal int Mood;

    // Talking.
    internal float MouthOpen; // 0 .. 1

    float _phase,
        _walk,
        _run,
        _crouch,
        _crawl,
        _air,
        _fall,
        _tuck,
        _carry,
        _yaw,
        _pit,
        _mChest,
        _mHead,
        _mHeadZ;
    float _dt,
        _blink;
    internal bool Held;
    float _hang;
    Vector3 _v,
        _lastV,
        _acc,
        _lastLocalV;
    float _ax,
        _lean,
        _yawRate,
        _prevYaw;
    float _talk,
        _shift,
        _shiftTo,
        _shiftT,
        _glance,
        _glanceTo,
        _glanceT,
        _seed;
    internal MotionIn Mi; // the pose this body was given, for anything that wants to see it
    Vector3 _mvPrev,
        _mvAcc; // acceleration
    float _mvYaw; // and the turn it was given
    internal VrmRig Skin;

    // The gait, for anything that follows the body.
    internal float WalkW => _walk;
    internal float RunW => _run;
    internal float PhaseV => _phase;

    void Arm(Transform sh, Transform el, float ph, float side)
    {
        float fwd = Mathf.Sin(ph),
            sw = Mathf.Sin(Time.time * 11f + ph);
        float ax = Mathf.Lerp(18f, 32f, _run) * _walk * fwd, // swing forward and back
            az = side * (7f + 6f * _crouch + 5f * _run), // held out a little to the side
            elbow = -(10f + 28f * _run * _walk + 16f * _walk * Mathf.Max(0f, -fwd)); // and bent, more as it gets faster
        // In the air the arms come up for balance.
        ax = Mathf.Lerp(ax, -15f + 10f * sw, _air);
        az = Mathf.Lerp(az, side * (55f + 15f * sw), _air);
        elbow = Mathf.Lerp(elbow, -25f, _air);
        // On all fours they seek forward with the legs behind, and tuck in once
        // tumbled.
        ax = Mathf.Lerp(ax, -55f + 18f * fwd, _crawl);
        ax = Mathf.Lerp(ax, -45f, _tuck);
        az = Mathf.Lerp(az, side * 18f, _tuck);
        elbow = Mathf.Lerp(elbow, -95f, _tuck);
        // Carried: the arms come up and raise what is held.
        ax = Mathf.Lerp(ax, -155f, _carry);
        az = Mathf.Lerp(az, side * 12f, _carry);
        elbow = Mathf.Lerp(elbow, -25f, _carry);
        // The blends run air, crawl, tuck, carry, so a later state overrides the earlier ones when
        // both are on.
        sh.localRotation = Q(ax, 0, az);
        el.localRotation = Q(elbow, 0, 0);
    }

    void Face()
    {
        float t = Time.time % 3.7f;
        // The eyes close for the last 0.15 s of every 3.7 s cycle.
        _blink = D(_blink, t > 3.55f ? 0.1f : 1f, 40f);
    }

    static Transform Joint(Transform parent, string name, Vector3 pos)
    {
        var j = new GameObject(name).transform;
        j.SetParent(parent, false);
        j.localPosition = pos;
        return j;
    }

    // What a body is doing with the hands, say Think or Dance. Layered over the locomotion,
    // so it looks the same walking or standing, and skipped while carrying.
    void Gestures()
    {
        float w = GestW,
            t = GestT;
        // A carry keeps the arms busy, so no gesture plays over it.
        if (Gesture == Gest.None || w <= 0.001f || Carry)
            return;
        float s = Mathf.Sin(t * 7f);
        switch (Gesture)
        {
            case Gest.Wave: // raise one arm and swing the hand
                Mix(ShR, Q(-15, 0, 140), w);
                Mix(ElR, Q(-20, 0, 25 * Mathf.Sin(t * 13f)), w);
                break;
            case Gest.Nod:
                Plus(Head, Mathf.Sin(t * 9f) * 16f * w, 0, 0);
                Plus(Chest, Mathf.Sin(t * 9f) * 4f * w, 0, 0);
                break;
            case Gest.Shake:
                Plus(Head, 0, Mathf.Sin(t * 10f) * 30f * w, 0);
                break;
            case Gest.Shrug:
                Arms(-10, 30, -80, w);
                Plus(Chest, -4f * w, 0, 0);
                Plus(Head, 0, 0, 6f * w);
                break;
            case Gest.Cheer: // arms up, the head back
                Arms(-20, 160 + 12 * Mathf.Sin(t * 16f), -10, w);
                Plus(Head, -10f * w, 0, 0);
                break;
            case Gest.Bow:
                Plus(Spine, 25f * w, 0, 0);
                Plus(Chest, 25f * w, 0, 0);
                Plus(Head, 10f * w, 0, 0);
                break;
            case Gest.Think: // a hand up to the chin, the head tilted to one side
                Mix(ShR, Q(-55, 0, -10), w);
                Mix(ElR, Q(-130, 0, 0), w);
                Plus(Head, 6f * w, 0, 8f * w);
                break;
            case Gest.Cower: // curl in, arms over the head, a little shake
                Plus(Spine, 20f * w, 0, 0);
                Plus(Chest, 15f * w, 0, 0);
                Arms(-70, 20, -110, w);
                Plus(Hips, 0, 0, Mathf.Sin(t * 38f) * 2.5f * w);
                break;
            case Gest.Dance: // hips and arms sway to the beat
                Plus(Hips, 0, s * 14f * w, s * 6f * w);
                Plus(Spine, 0, -s * 14f * w, 0);
                Hips.localPosition += Vector3.up * Mathf.Abs(s) * 0.03f * w;
                // Each arm's weight is clamped from 0.5 ± s, so the arms take turns lifting with
                // the beat.
                Mix(ShR, Q(-20, 0, 110 + 50 * s), w * Mathf.Clamp01(0.5f + s));
                Mix(ShL, Q(-20, 0, -(110 - 50 * s)), w * Mathf.Clamp01(0.5f - s));
                break;
            case Gest.Clap:
                Arms(-70, 12 + 10 * Mathf.Sin(t * 14f), -70, w);
                break;
            case Gest.Stretch:
                Arms(-30, 170, -5, w);
                Plus(Spine, -8f * w, 0, 0);
                Plus(Chest, -8f * w, 0, 0);
                Plus(Head, -10f * w, 0, 0);
                break;
        }
    }

    void Motion(BodyDriver.Input inp)
    {
        _v = inp.WorldVelocity;
        // The time floor of 0.005 s avoids dividing by zero. The 40 m/s² clamp keeps a teleport
        // from flinging the hang swing.
        Vector3 a = (_v - _lastV) / Mathf.Max(_dt, 0.005f);
        _lastV = _v;
        _acc = Vector3.Lerp(_acc, Vector3.ClampMagnitude(a, 40f), 1f - Mathf.Exp(-12f * _dt));
        _hang = D(_hang, Held ? 1f : 0f, 8f);
    }

    // Held up by the scruff: the body hangs with its mass offset behind the grip (the far
    // end swings), wobbling as it is moved. The whole-body swing is done in the body's own
    // frame, off the acceleration, so it reads the same from any heading.
    void Hang()
    {
        if (_hang < 0.01f)
            return;
        // This is the apparent gravity: real gravity minus the body's acceleration. Accelerating
        // forward tilts the hanging body back.
        Vector3 ap = Vector3.down * 9.8f - _acc;
        // How the body looks against gravity plus that load, in the body's frame. The
        // load is behind the grip, so the far end is what swings.
        Quaternion rel = Quaternion.FromToRotation(
            Vector3.down,
            Root.transform.InverseTransformDirection(ap.normalized)
        );
        // Swing amplitude runs 0.7..2.1. For example, an acceleration of 6 and a speed of 4 give
        // 0.7 + 0.5 + 0.5 = 1.7.
        float sw = 0.7f + Mathf.Clamp(_acc.magnitude / 12f, 0f, 0.8f) + Mathf.Clamp(_v.magnitude / 8f, 0f, 0.6f);
        float t = Time.time;
        HangLeg(ThR, KnR, FtR, rel, sw, t, 0f);
        HangLeg(ThL, KnL, FtL, rel, sw, t, 2.1f);
        HangArm(ShR, ElR, 1f, rel, sw, t, 1.3f);
        HangArm(ShL, ElL, -1f, rel, sw, t, 3.7f);
        // The torso straightens under the grip, and the neck and head bob loosely.
        Mix(Hips, Quaternion.identity, _hang);
        Mix(Spine, Quaternion.identity, _hang * 0.7f);
        Mix(Chest, Quaternion.identity, _hang * 0.7f);
        Mix(
            Neck,
            Q(Mathf.Sin(t * 4f) * 8f * sw, 0f, Mathf.Sin(t * 3.1f) * 10f * sw),
            _hang * 0.6f
        );
        Mix(
            Head,
            Q(Mathf.Sin(t * 3.4f + 1f) * 8f * sw, 0f, Mathf.Sin(t * 2.7f) * 8f * sw),
            _hang * 0.5f
        );
    }

    void HangLeg(Transform th, Transform kn, Transform ft, Quaternion q, float amp, float t, float ph)
    {
        Quaternion thighRot =
            q
            * Q(
                Mathf.Sin(t * 7f + ph) * 22f * amp,
                0f,
                Mathf.Sin(t * 5.3f + ph) * 14f * amp
            );
        // The knee stays bent past fully straight so it never goes backwards.
        float kneeBend = Mathf.Max(2f, 28f + Mathf.Sin(t * 9f + ph) * 24f * amp);
        Mix(th, thighRot, _hang);
        Mix(kn, Q(kneeBend, 0f, 0f), _hang);
        Mix(ft, Q(Mathf.Sin(t * 8f + ph) * 20f * amp, 0f, 0f), _hang);
    }

    void HangArm(Transform sh, Transform el, float side, Quaternion q, float amp, float t, float ph)
    {
        // The 4° floor keeps the arms from crossing into the body at the bottom of the swing.
        float az = side * Mathf.Max(4f, 22f + 24f * amp * Mathf.Sin(t * 6.5f + ph));
        Mix(sh, q * Q(Mathf.Sin(t * 8f + ph) * 35f * amp, 0f, az), _hang);
        Mix(
            el,
            Q(-(25f + 30f * (0.5f + 0.5f * Mathf.Sin(t * 9.5f + ph)) * amp), 0f, 0f),
            _hang
        );
    }

    // Motion it gets by itself, not by walking: idle sway, a glance about, the
    // gestures of talking, and leaning into a turn. All of it fades under a tuck,
    // a hang, a crawl or a carry. Run after the walk and pose, it adds into them.
    void Lively(BodyDriver.Input inp)
    {
        float dt = _dt;
        if (dt <= 0f)
            return;
        // Zero means no seed has been picked yet. The range starts at 1, so a picked seed is never
        // zero.
        if (_seed == 0f)
            _seed = UnityEngine.Random.Range(1f, 90f);
        Vector3 lv = Root.transform.InverseTransformDirection(inp.WorldVelocity);
        // Forward acceleration in the body's own frame, clamped to ±25.
        _ax = D(_ax, Mathf.Clamp((lv.z - _lastLocalV.z) / dt, -25f, 25f), 7f);
        _lastLocalV = lv;
        float heading = inp.Heading.eulerAngles.y;
        // DeltaAngle wraps across 0/360, so turning through north doesn't read as a 360° spin. The
        // rate is capped at ±400°/s.
        _yawRate = D(_yawRate, Mathf.Clamp(Mathf.DeltaAngle(_prevYaw, heading) / dt, -400f, 400f), 7f);
        _prevYaw = heading;
        // A carry only halves the free motion, while a tuck, a hang or a crawl can remove it
        // entirely.
        float free = 1f - Mathf.Max(Mathf.Max(_tuck, _hang), Mathf.Max(_crawl, _carry * 0.5f)),
            idle = (1f - _walk) * free * (1f - _air);
        Lean(free);
        Idle(idle, inp);
        Talk(idle, free);
        Step(free);
    }

    // Pick up speed and decelerate, and the body pitches with it; turn, and the top
    // of the body sways the other way.
    void Lean(float free)
    {
        // Pitch is capped at 6° back and 9° forward. For example, an _ax of 10 gives 5.5°.
        float p = Mathf.Clamp(_ax * 0.55f, -6f, 9f) * free * _walk;
        // For example, a turn of 100°/s gives 4.5° of roll, up to the 7° cap.
        float roll = Mathf.Clamp(_yawRate * 0.045f, -7f, 7f) * free * _walk;
        _lean = D(_lean, roll, 9f);
        Plus(Hips, 0f, 0f, _lean * 0.25f);
        Plus(Spine, p * 0.5f, 0f, -_lean * 0.5f);
        Plus(Chest, p * 0.5f, 0f, -_lean * 0.4f);
        Plus(Head, -p * 0.5f, 0f, _lean * 0.6f);
    }

    void Idle(float w, BodyDriver.Input inp)
    {
        if (w <= 0.001f)
            return;
        float t = Time.time;
        _shiftT -= _dt;
        if (_shiftT <= 0f)
        {
            _shiftT = UnityEngine.Random.Range(3f, 7f);
            // There is a 35% chance to stand square. Otherwise it picks either leg with equal
            // odds.
            _shiftTo = UnityEngine.Random.value < 0.35f ? 0f : (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        }
        _shift = D(_shift, _shiftTo, 1.5f);
        _glanceT -= _dt;
        if (_glanceT <= 0f)
        {
            // The glance alternates. A look away lasts 1.2–2.6 s, 12–32° to a random side. The
            // look back to centre holds 3–8 s.
            bool toAway = _glanceTo == 0f;
            _glanceT = toAway ? UnityEngine.Random.Range(1.2f, 2.6f) : UnityEngine.Random.Range(3f, 8f);
            _glanceTo = toAway ? UnityEngine.Random.Range(12f, 32f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f) : 0f;
        }
        // A look target overrides idle glancing.
        _glance = D(_glance, inp.LookAt.HasValue ? 0f : _glanceTo, 3f);
        float breath = Mathf.PerlinNoise(t * 0.35f, _seed) - 0.5f,
            settle = Mathf.PerlinNoise(t * 0.28f, _seed + 7f) - 0.5f,
            wander = Mathf.PerlinNoise(t * 0.4f, _seed + 15f) - 0.5f;
        // Standing more square on one leg: the hips and shoulders carry it over
        // the
        // planted leg, the free one bending at the knee.
        Hips.localPosition += new Vector3(_shift * 0.018f * w, 0f, 0f);
        Plus(Hips, 0f, 0f, -_shift * 3.2f * w);
        Plus(Spine, 0f, 0f, _shift * 2.2f * w);
        // Only the leg on the side away from the shift bends: thigh forward, knee bent. The other
        // leg stays straight.
        Plus(ThL, _shift > 0f ? -2f * _shift * w : 0f, 0f, 0f);
        Plus(KnL, _shift > 0f ? 4f * _shift * w : 0f, 0f, 0f);
        Plus(ThR, _shift < 0f ? 2f * _shift * w : 0f, 0f, 0f);
        Plus(KnR, _shift < 0f ? -4f * _shift * w : 0f, 0f, 0f);
        Plus(Neck, settle * 4f * w, _glance * 0.4f, breath * 4f * w);
        Plus(Head, breath * 5f * w, _glance * 0.6f, wander * 7f * w);
        // Arms moving slightly and naturally: the weight carries over one as the
        // body
        // settles, and they drift opposite.
        float arm = Mathf.Sin(t * 1.8f) * w;
        Plus(Chest, settle * 2.5f * w, breath * 3f * w, 0f);
        Plus(ShR, breath * 5f * w, 0f, arm * 1.2f + wander * 3f * w);
        Plus(ShL, -breath * 5f * w, 0f, -arm * 1.2f - wander * 3f * w);
        Plus(ElR, -3f * w * (0.5f + settle), 0f, 0f);
        Plus(ElL, -3f * w * (0.5f - settle), 0f, 0f);
    }

    void Talk(float idle, float free)
    {
        // A mouth open below 0.12 counts as silence.
        _talk = D(_talk, MouthOpen > 0.12f ? 1f : 0f, 6f);
        float talk = _talk * free;
        if (talk <= 0.002f)
            return;
        float time = Time.time;
        Plus(
            Head,
            -talk * 2.6f * Mathf.Sin(time * 5.3f), // down on the beats
            talk * 3.2f * Mathf.Sin(time * 3.1f), // turn mostly side to side,
            talk * 1.6f * Mathf.Sin(time * 2.3f) // tilt a little with the voice
        );
        Plus(Chest, talk * 1.4f * Mathf.Sin(time * 5.3f + 0.6f), talk * 2f * Mathf.Sin(time * 3.1f), 0f);
        // Gestures are what make it read as speaking, and they only turn up when
        // there is
        // a voice to go with.
        float h1 = 0.5f + 0.5f * Mathf.Sin(time * 1.7f),
            h2 = 0.5f + 0.5f * Mathf.Sin(time * 1.3f + 2f);
        // Hand gestures while talking need an idle body. Head and chest motion only need it to be
        // free.
        float g = idle * talk;
        Plus(ShR, -g * 14f * h1, 0f, g * 7f * h1);
        Plus(ElR, -g * 34f * h1, 0f, 0f);
        Plus(ShL, -g * 8f * h2, 0f, -g * 5f * h2);
        Plus(ElL, -g * 20f * h2, 0f, 0f);
    }

    void Step(float free)
    {
        float s = _walk * free;
        if (s <= 0.01f)
            return;
        float c = Mathf.Sin(_phase),
            str = Mathf.Lerp(1f, 1.7f, _run);
        // The chest counters the hips, and the head counters the chest.
        Plus(
            Chest,
            Mathf.Sin(_phase * 2f + 0.5f) * 1.8f * s * str,
            c * 3f * s * str,
            0f
        );
        Plus(
            Head,
            -Mathf.Sin(_phase * 2f + 0.5f) * 1.4f * s * str,
            -c * 2f * s,
            0f
        );
        // Each elbow bends a little more on its forward swing (the two arms are half
        // a phase apart), and the shoulders turn with the stride.
        Plus(ElR, -9f * s * str * Mathf.Max(0f, Mathf.Sin(_phase - 0.9f)), 0f, 0f);
        Plus(ElL, -9f * s * str * Mathf.Max(0f, Mathf.Sin(_phase + Mathf.PI - 0.9f)), 0f, 0f);
        Plus(ShR, 0f, c * 6f * s * str, 0f);
        Plus(ShL, 0f, c * 6f * s * str, 0f);
    }

    /// <summary>
    /// Frame-rate independent easing: it covers 1 - e^(-rate*dt) of the gap each frame. At rate 8
    /// and 60 fps that is about 12.5% per frame, and about 63% after 1/8 s.
    /// </summary>
    float D(float cur, float target, float rate) =>
        Mathf.Lerp(cur, target, 1f - Mathf.Exp(-rate * _dt));

    static Quaternion Q(float x, float y, float z) => Quaternion.Euler(x, y, z);

    static void Mix(Transform t, Quaternion q, float w) =>
        t.localRotation = Quaternion.Slerp(t.localRotation, q, w);

    static void Plus(Transform t, float x, float y, float z) =>
        t.localRotation *= Quaternion.Euler(x, y, z);

    void Arms(float xs, float zs, float xe, float w)
    {
        Mix(ShR, Q(xs, 0f, zs), w);
        Mix(ShL, Q(xs, 0f, -zs), w);
        Mix(ElR, Q(xe, 0f, 0f), w);
        Mix(ElL, Q(xe, 0f, 0f), w);
    }

    // The body's motion as state for the character model: speed, acceleration and
    // turn in the body's frame, what it is doing, and where it is looking.
    void BuildMotion(BodyDriver.Input inp)
    {
        Vector3 v = inp.WorldVelocity;
        // A scale floor of 0.1 keeps Speed finite.
        float sc = Mathf.Max(0.1f, inp.Scale);
        Vector2 flat = new Vector2(v.x, v.z);
        float planar = flat.magnitude;
        // The same time floor and 40 clamp as Motion, kept separately so this works without the
        // skeleton pass.
        Vector3 acc = Vector3.ClampMagnitude((v - _mvPrev) / Mathf.Max(_dt, 0.005f), 40f);
        _mvPrev = v;
        _mvAcc = Vector3.Lerp(_mvAcc, acc, 1f - Mathf.Exp(-12f * _dt));
        Vector3 loc = Root.transform.InverseTransformDirection(_mvAcc);
        float heading = inp.Heading.eulerAngles.y;
        // Unlike Lively, this turn rate is not smoothed or capped.
        float yawRate = Mathf.DeltaAngle(_mvYaw, heading) / Mathf.Max(_dt, 0.005f);
        _mvYaw = heading;
        var mi = new MotionIn
        {
            Dt = _dt,
            Time = Time.time,
            Planar = planar,
            GestLen = GestLen,
            Speed = planar / sc,
            Run = planar > 3.4f,
            VerticalVel = inp.VerticalVelocity,
            Grounded = inp.Grounded && !inp.Tumbling,
            Tumbling = inp.Tumbling,
            Crouching = inp.Crouching,
            Crawling = inp.Crawling,
            Carry = Carry,
            Held = Held,
            Gesture = (int)Gesture,
            GestT = GestT,
            GestW = GestW,
            Mood = Mood,
            Mouth = MouthOpen,
            YawRate = yawRate,
            Acc = new V3(loc.x, loc.y, loc.z),
        };
        if (inp.LookAt.HasValue && !inp.Tumbling)
        {
            // The head position comes from the character model when there is one, so the look is
            // aimed from its actual head.
            Vector3 head = Skin != null ? Skin.HeadWorld : Head.position;
            Vector3 ld = Root.transform.InverseTransformDirection(inp.LookAt.Value - head);
            mi.HasLook = true;
            // 0° is straight ahead of the body, positive to its right. The pitch is negated, so a
            // target above gives a negative, head-up angle.
            mi.LookYaw = Mathf.Atan2(ld.x, ld.z) * Mathf.Rad2Deg;
            flat = new Vector2(ld.x, ld.z);
            mi.LookPitch = -Mathf.Atan2(ld.y, flat.magnitude) * Mathf.Rad2Deg;
        }
        Mi = mi;
    }

    // Builds the bare skeleton, standing at its full height.
    internal static Humanoid Build()
    {
        var h = new Humanoid() { Root = new GameObject("Pet_Rig") };
        h.Hips = Joint(h.Root.transform, "Hips", new Vector3(0f, StandY, 0f));
        h.Spine = Joint(h.Hips, "Spine", new Vector3(0f, 0.08f, 0f));
        h.Chest = Joint(h.Spine, "Chest", new Vector3(0f, 0.20f, 0f));
        h.Neck = Joint(h.Chest, "Neck", new Vector3(0f, 0.24f, 0f));
        h.Head = Joint(h.Neck, "Head", new Vector3(0f, 0.10f, 0f));
        h.BuildArm(true);
        h.BuildArm(false);
        h.BuildLeg(true);
        h.BuildLeg(false);
        return h;
    }

    void BuildArm(bool right)
    {
        float s = right ? 1f : -1f;
        var sh = Joint(Chest, "Shoulder", new Vector3(s * 0.16f, 0.17f, 0f));
        var el = Joint(sh, "Elbow", new Vector3(0f, -0.30f, 0f));
        Joint(el, "Hand", new Vector3(0f, -0.30f, 0f));
        if (right)
            { ShR = sh; ElR = el; }
        else
            { ShL = sh; ElL = el; }
    }

    void BuildLeg(bool right)
    {
        float s = right ? 1f : -1f;
        // The drop is HipDrop, which StandY counts on.
        var th = Joint(Hips, "Thigh", new Vector3(s * 0.09f, -HipDrop, 0f));
        var kn = Joint(th, "Knee", new Vector3(0f, -ThighLen, 0f));
        var ft = Joint(kn, "Ankle", new Vector3(0f, -ShinLen, 0f));
        if (right)
            { ThR = th; KnR = kn; FtR = ft; }
        else
            { ThL = th; KnL = kn; FtL = ft; }
    }

    internal void AttachSkin(string path, string name)
    {
        var model = Models.IsPmx(name) ? VrmModel.SpawnPmx(PmxAsset.Open(path), name) : VrmModel.Spawn(Gltf.Open(path), name);
        // If parenting or rig creation throws, the spawned model is destroyed and the exception
        // still propagates. Skin is left as it was.
        bool ok = false;
        try
        {
            model.Wrap.SetParent(Root.transform, false);
            Skin = VrmRig.Create(model, this);
            _skinModel = model;
            ok = true;
            Plugin.Log.LogInfo("Humanoid: wearing the character " + name);
        }
        finally
        {
            if (!ok)
                UnityEngine.Object.Destroy(model.Wrap.gameObject);
        }
    }

    // The character model gets the blink, the mouth and the mood each frame.
    void SkinTick()
    {
        // The model is given how closed the eyes are (0..0.9). The mouth is also forced open, to
        // 80%, while hanging.
        if (Skin != null && !Skin.Dead)
            Skin.Apply(1f - Mathf.Clamp01(_blink), Mathf.Clamp01(Mathf.Max(MouthOpen, _hang * 0.8f)),
                       Mood, _dt);
    }

    VrmModel _skinModel;

    internal void Tick(BodyDriver.Input inp, float dt)
    {
        // Clamping the step to 0.1 s keeps a long hitch from snapping every smoothed weight to its
        // target, and from turning a velocity change into a huge acceleration.
        _dt = Mathf.Min(dt, 0.1f);
        Root.transform.rotation = inp.Heading;
        // When the character is on, IT is the body, and the skeleton steps aside entirely.
        if (Skin != null && !Skin.Dead)
        {
            BuildMotion(inp);
            Motion(inp);    // eases _hang, which SkinTick reads
            Face();
            SkinTick();
            return;
        }
        Vector3 v = inp.WorldVelocity;
        Vector2 vf = new Vector2(v.x, v.z);
        float planar = vf.magnitude;
        Weights(inp, planar);
        Motion(inp);
        // Stride cycles per second. The speed is divided by scale, with 0.05 as the floor for a
        // zero scale, then clamped to 0.6..1.9. For example, 3 m/s at scale 1 gives 2, clamped to
        // 1.9.
        float spd = Mathf.Clamp(planar / Mathf.Max(0.05f, inp.Scale) / 1.5f, 0.6f, 1.9f);
        // The pose order matters. Weights and Motion feed everything after them. Legs and Upper
        // assign rotations outright. Lively and Gestures multiply onto those. Hang slerps last, so
        // it wins. Moving an additive step before Upper would have its work overwritten.
        _phase += spd * 6.2832f * _dt * Mathf.Clamp01(_walk * 4f);
        // The phase only advances while the walk weight is up. It reaches full rate once _walk is
        // 0.25, and freezes when standing so the stride resumes where it left off.
        Legs();
        Upper(inp);
        Lively(inp);
        Gestures();
        Hang();
        Face();
        SkinTick();
    }

    void Weights(BodyDriver.Input inp, float planar)
    {
        bool air = !inp.Grounded && !inp.Tumbling;
        // Below 0.3 m/s on the ground counts as standing, so drift doesn't start a walk.
        bool ground = inp.Grounded && !inp.Tumbling && planar > 0.3f;
        // Cowering borrows the crouch at up to 55% of the gesture weight.
        float cower = Gesture == Gest.Cower ? GestW * 0.55f : 0f;
        _walk = D(_walk, ground ? 1f : 0f, 9f);
        _run = D(_run, ground && planar > 2.6f ? 1f : 0f, 5f);
        _crouch = D(_crouch, inp.Crouching ? 1f : cower, 8f);
        _crawl = D(_crawl, inp.Crawling ? 1f : 0f, 8f);
        _air = D(_air, air ? 1f : 0f, 10f);
        _fall = D(_fall, air && inp.VerticalVelocity < -1f ? 1f : 0f, 8f);
        // A held body hangs instead of tucking, even if it is tumbling.
        _tuck = D(_tuck, inp.Tumbling && !Held ? 1f : 0f, 10f);
        _carry = D(_carry, Carry ? 1f : 0f, 5f);
    }

    // Hip, knee, plus the ankle keeping its foot level; the legs blend to a run as
    // speed comes up, to a crouch, to a crawl, to what they do in the air and
    // coming down with a fall, and to being tucked up. The leg's reach comes back
    // as the height the hips should settle at, so the feet meet the floor.
    float Leg(Transform th, Transform kn, Transform ft, float ph)
    {
        float f = Mathf.Sin(ph),
            lift = Mathf.Cos(ph),
            wig = Mathf.Sin(Time.time * 10f + ph);
        float hipX = -Mathf.Lerp(22f, 38f, _run) * _walk * f,
            knX = 4f + Mathf.Lerp(34f, 62f, _run) * _walk * Mathf.Max(0f, lift);
        // Crouching: thighs forward and down, shins swung back under, a low stance that
        // the
        // hips settle down and back with.
        hipX = Mathf.Lerp(hipX, -60f, _crouch);
        knX = Mathf.Lerp(knX, 100f, _crouch);
        // On all fours: the thighs come forward and the knees bend deep.
        hipX = Mathf.Lerp(hipX, -78f - 12f * f * _walk, _crawl);
        knX = Mathf.Lerp(knX, 115f, _crawl);
        // In the air the legs come forward, and after a fall they straighten to
        // brace for
        // landing, with a small twitch on the way down.
        hipX = Mathf.Lerp(hipX, Mathf.Lerp(-28f, -8f - 14f * wig, _fall), _air);
        knX = Mathf.Lerp(knX, Mathf.Lerp(50f, 12f, _fall), _air);
        // Tucked up into a ball when something has knocked it over.
        hipX = Mathf.Lerp(hipX, -105f, _tuck);
        knX = Mathf.Lerp(knX, 130f, _tuck);
        // The ankle cancels the hip and knee so the foot stays level with the floor. The extra 12°
        // in the air tips the toes down.
        float ankX = -(hipX + knX) + 12f * _air;
        th.localRotation = Q(hipX, 0f, 0f);
        kn.localRotation = Q(knX, 0f, 0f);
        ft.localRotation = Q(ankX, 0f, 0f);
        // Vertical reach of the hip-to-ankle chain. For example, hip 0° and knee 4° give 0.43 +
        // 0.43*cos 4° ≈ 0.859.
        return ThighLen * Mathf.Cos(hipX * Mathf.Deg2Rad) + ShinLen * Mathf.Cos((hipX + knX) * Mathf.Deg2Rad);
    }

    // The leg that is planted this frame has to lift the whole body over itself,
    // or the
    // walking level goes on and off it like a cam. So the hips settle at the height
    // of the longer leg, instead of staying put.
    void Legs()
    {
        // The left leg runs half a cycle behind the right.
        float lr = Leg(ThR, KnR, FtR, _phase),
            ll = Leg(ThL, KnL, FtL, _phase + Mathf.PI);
        // With Ankle and HipDrop added, a fully straight leg gives exactly StandY. In the air,
        // tucked or hanging, the hips stop following the legs and go back to StandY.
        float target = Mathf.Lerp(Ankle + HipDrop + Mathf.Max(lr, ll), StandY, Mathf.Max(Mathf.Max(_air, _tuck), _hang));
        float bob = Mathf.Sin(_phase), idle = 1f - _walk;
        // A little weight shift on one hip from time to time, when standing still.
        float shift = Mathf.Sin(Time.time * 0.9f);
        Hips.localPosition = new Vector3(shift * 0.008f * idle + bob * 0.02f * _walk, target, 0f);
        Hips.localRotation = Q(0f, -bob * Mathf.Lerp(6f, 9f, _run) * _walk, bob * 2.5f * _walk + shift * 1.2f * idle);
    }

    // A notable emotion: leaning back a little with the chin lifted, leaning
    // forward or
    // down, tilting the head, and running the whole thing smoothly. The level
    // head lets
    // the body carry it; a tumble wins over it.
    void Upper(BodyDriver.Input inp)
    {
        float bob = Mathf.Sin(_phase);
        // Each state adds its own forward bend. A crawl or a tuck bends the body far over.
        float tilt = 2f * _walk + 8f * _run + 16f * _crouch + 55f * _crawl + 60f * _tuck + 8f * _fall;
        float look = Mathf.Sin(Time.time * 1.8f) * 1.2f;
        float settle = Mathf.Sin(Time.time * 0.5f) * 1.5f * (1f - _walk);
        MoodPose();
        Spine.localRotation = Q(tilt * 0.45f, bob * 4f * _walk, settle);
        Chest.localRotation = Q(tilt * 0.55f + look + _mChest, bob * 5f * _walk, -settle * 0.5f);
        Look(inp, tilt);
        Arm(ShR, ElR, _phase, 1f);
        Arm(ShL, ElL, _phase + Mathf.PI, -1f);
    }

    // The head turns to what it is looking at, shared between the neck and the head,
    // and comes back up against the body's lean.
    void Look(BodyDriver.Input inp, float lean)
    {
        float yaw = 0f,
            pitch = 0f;
        if (inp.LookAt.HasValue && _tuck < 0.5f)
        {
            Vector3 ld = Root.transform.InverseTransformDirection(inp.LookAt.Value - Head.position);
            // The head turns at most 65° either way. It looks at most 35° up and 30° down.
            yaw = Mathf.Clamp(Mathf.Atan2(ld.x, ld.z) * Mathf.Rad2Deg, -65f, 65f);
            Vector2 flat = new Vector2(ld.x, ld.z);
            pitch = Mathf.Clamp(-Mathf.Atan2(ld.y, flat.magnitude) * Mathf.Rad2Deg, -35f, 30f);
        }
        _yaw = D(_yaw, yaw, 8f);
        _pit = D(_pit, pitch, 8f);
        // Three quarters of the body's lean is undone so the gaze stays level. A tumble drops the
        // head 15° instead.
        float level = -lean * 0.75f * (1f - _tuck) + 15f * _tuck,
            nod = Mathf.Cos(_phase * 2f) * 1.5f * _walk;
        Neck.localRotation = Q((_pit + level) * 0.4f, _yaw * 0.4f, 0f);
        Head.localRotation = Q((_pit + level) * 0.6f + nod + _mHead, _yaw * 0.6f, _mHeadZ);
    }

    // Each mood leans the chest and head a little, eased in.
    void MoodPose()
    {
        float chest = 0f,
            head = 0f,
            headZ = 0f;
        // Mood 0 and unknown values ease back to neutral.
        switch (Mood)
        {
            case 1:
                chest = -2f;
                head = -3f;
                headZ = 3f;
                break;
            case 2:
                chest = -3f;
                head = -4f;
                break;
            case 3:
                chest = 8f;
                head = 14f;
                break;
            case 4:
                chest = 4f;
                head = 6f;
                headZ = -4f;
                break;
            case 5:
                chest = 6f;
                head = 4f;
                break;
            case 6:
                chest = -4f;
                head = -8f;
                break;
            case 7:
                chest = 4f;
                head = 8f;
                headZ = 5f;
                break;
            case 8:
                chest = -6f;
                head = -6f;
                break;
        }
        _mChest = D(_mChest, chest, 3f);
        _mHead = D(_mHead, head, 3f);
        _mHeadZ = D(_mHeadZ, headZ, 3f);
    }

    /// <summary>
    /// A gesture length in seconds, passed through to the character model unchanged.
    /// </summary>
    internal float GestLen = 2f;
}
