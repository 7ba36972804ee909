/*
 * Builds a full-body pose every frame from a MotionIn snapshot and writes joint rotations (in
 * degrees), foot positions and limb directions into the shared Pose P. Update runs a fixed
 * pipeline: Weights turns state flags into smoothed 0..1 blend weights, Gait advances the stride
 * phase, Base and Locomotion lay down the body (procedural, then clip-driven), Idle, Special,
 * Arms, Talk and Gesture add layers on top, FinishArms turns arm angles into directions, and Mood,
 * Held and Reach make the last adjustments. The arm angle arrays pass from Arms through Talk and
 * Gesture to FinishArms, and _aw/_cu/_cl pass clip arm directions from ApplyBody to FinishArms, so
 * the call order matters. The seeded Random and _seed give each instance its own idle fidgets.
 */
using System;
using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// Every field persists between Update calls; the damped weights and phases assume Update is
    /// called once per frame with the frame's Dt.
    /// </summary>
    internal sealed class MotionGen
    {
        /// <summary>
        /// Depth of the crouch, damped toward 1 only while crawling; Base uses it to drop the hips
        /// further and lean the body more.
        /// </summary>
        private float _deep;
        /// <summary>
        /// Look angles damped toward the clamped gaze target; ApplyBody adds them back because a
        /// clip blend replaces the neck and head values.
        /// </summary>
        private float _lookYaw;
        private float _lookPitch;
        /// <summary>
        /// Idle weight shift: _shift eases toward _shiftTo (-1, 0 or 1), and _shiftT counts down
        /// the seconds until the next pick.
        /// </summary>
        private float _shift;
        private float _shiftTo;
        private float _shiftT;
        /// <summary>
        /// Idle glance: _glanceTo alternates between 0 and a random yaw offset, with _glanceT
        /// counting down the seconds before it switches.
        /// </summary>
        private float _glance;
        private float _glanceTo;
        private float _glanceT;
        private float _swayAcc;
        internal readonly Dims D;
        private readonly System.Random _r;
        /// <summary>
        /// Frame time, clamped in Update to [0.001, 0.1] so that Dmp and the phase steps stay
        /// bounded after a long frame.
        /// </summary>
        private float _dt;
        /// <summary>
        /// Absolute time taken from MotionIn; every sine oscillator reads it, so their shapes do
        /// not depend on the frame rate.
        /// </summary>
        private float _clock;
        /// <summary>
        /// Random offset in [1, 91) fed to Noise, so instances built with different seeds do not
        /// fidget in sync.
        /// </summary>
        private float _seed;
        /// <summary>
        /// Blend weights in 0..1 set by Weights; the later layers multiply or Lerp by them.
        /// </summary>
        private float _walk;
        private float _run;
        private float _crouch;
        private float _crawl;
        private float _air;
        private float _fall;
        private float _tuck;
        private float _carry;
        private float _held;
        private float _talk;
        /// <summary>
        /// Gait cycle position in [0, 1); foot 1 runs half a cycle behind foot 0.
        /// </summary>
        private float _phase;
        private float _v;
        /// <summary>
        /// Stride length and cycles per second, both derived in Gait from the damped speed _v.
        /// </summary>
        private float _stride;
        private float _cadence;
        /// <summary>
        /// Forward acceleration, damped and clamped to ±25; Base turns it into extra forward lean.
        /// </summary>
        private float _ax;
        private float _lean;
        private float _prevYawRate;
        /// <summary>
        /// Multiplying by Rad turns degrees into radians; dividing by it turns radians back into
        /// degrees.
        /// </summary>
        internal const float Rad = Mathf.Deg2Rad;
        private float _mChest;
        private float _mHead;
        private float _mHeadZ;
        /// <summary>
        /// Clips looked up by name in LoadClips; any of them can be null, and the code that uses
        /// each one checks for that.
        /// </summary>
        private Clip _cWalk;
        private Clip _cWalkA;
        private Clip _cRun;
        private Clip _cRunA;
        private Clip _cWave;
        private Clip _cBow;
        private Clip _cNod;
        private Clip _cDance;
        /// <summary>
        /// Normalized playback position of the locomotion clips in [0, 1), shared by the walk and
        /// run clips so their samples stay aligned.
        /// </summary>
        private float _cphase;
        private float _cmix;
        /// <summary>
        /// Clip arm weight, reset to 0 at the start of Update and increased by each ApplyBody; when
        /// it is above zero, FinishArms pulls the arms toward _cu/_cl.
        /// </summary>
        private float _aw;
        private float _gStart;
        /// <summary>
        /// Gesture seen on the previous frame; GestureClip compares against it to detect a new
        /// gesture and choose a fresh start offset.
        /// </summary>
        private int _lastGest;
        /// <summary>
        /// Share of the gait cycle a foot spends on the ground: 0.62 when walking down to 0.4 when
        /// running, for example 0.51 at _run 0.5.
        /// </summary>
        private float Beta { get { return Lerp(0.62f, 0.4f, _run); } }
        internal float Phase { get { return _phase; } }
        internal float Walk { get { return _walk; } }

        /// <summary>
        /// Weight for idle-only motion: it falls to zero when walking, airborne, tumbling, held or
        /// crawling, and a full crouch leaves 40%. Example: _walk 0.5, full crouch, all else 0
        /// gives 0.5·0.4 = 0.2.
        /// </summary>
        private float RestW
        { get { return ((1f - _walk) * (1f - _air) * (1f - Mathf.Max(Mathf.Max(_tuck, _held), _crawl)) *
                        (1f - 0.6f * _crouch)); } }

        /// <summary>
        /// Sets shoulder-forward, shoulder-out and elbow-flex angles for each arm through a chain
        /// of Lerps: rest pose, then walk swing by _walk, then airborne, crawl, tuck and carry
        /// overrides in that order, so a later layer wins at full weight. It also resets the
        /// forearm override, shrug and palm defaults that Talk and Gesture may then change.
        /// </summary>
        private void Arms(MotionIn m)
        {
            float t = _clock;
            float ph = (float)System.Math.PI * 2f * _phase;
            float swing = Lerp(22f, 46f, _run);
            float rest = RestW;
            float balance = Noise(t * 0.5f, _seed + 3f);
            float breath = Noise(t * 0.45f, _seed + 9f);
            float breath1 = (float)System.Math.Sin(t * 1.8f);
            for (int i = 0; i < 2; i++)
            {
                int side = i == 0 ? 1 : -1;
                // The arms swing in mirror image: at phase 0 arm 0 sits at -swing and arm 1 at
                // +swing.
                float swingFwd = -side * swing * (float)System.Math.Cos(ph);
                // Swing signal lagging by 0.45 rad; only its positive half adds elbow bend,
                // reaching 75–97° of flex at a full run.
                float swingOut = -side * (float)System.Math.Cos(ph - 0.45f);
                float fwdA = Lerp(2f + side * balance * 4f * rest, swingFwd, _walk);
                float outA = Lerp(8f + breath1 * 1.2f + breath * 3f, 6f + 5f * _run, _walk) + 6f * _crouch;
                float flexA = Lerp(14f - 3f * balance * rest,
                    Lerp(10f + 16f * Mathf.Max(0f, swingOut), 75f + 22f * Mathf.Max(0f, swingOut),
                        _run), _walk);
                // Fast per-arm oscillation, offset by 2 rad between the arms, that drives the
                // flailing while airborne.
                float wave = (float)System.Math.Sin(_clock * 11.0 + i * 2);
                fwdA = Lerp(fwdA, -15f + 10f * wave, _air);
                outA = Lerp(outA, 55f + 15f * wave, _air);
                flexA = Lerp(flexA, 25f, _air);
                // Crawling arms reach about 70° forward and alternate half a cycle apart (PI·i),
                // moving only while _walk is above zero.
                fwdA = Lerp(fwdA, 70f + 14f * (float)System.Math.Sin(ph + System.Math.PI * i) * _walk,
                    _crawl);
                outA = Lerp(outA, 8f, _crawl);
                flexA = Lerp(flexA, 15f, _crawl);
                fwdA = Lerp(fwdA, 25f + 25f * (float)System.Math.Sin(t * 6.0 + i * 1.7), _tuck);
                outA = Lerp(outA, 55f + 30f * (float)System.Math.Sin(t * 5.5 + i * 2.4), _tuck);
                flexA = Lerp(flexA, 35f + 25f * (float)System.Math.Sin(t * 7.0 + i * 0.9), _tuck);
                // Crouching raises and bends the arms more, and the extra fades out as tuck rises.
                fwdA += 20f * _crouch * (1f - _tuck);
                flexA += 30f * _crouch * (1f - _tuck);
                fwdA = Lerp(fwdA, 150f, _carry);
                outA = Lerp(outA, 14f, _carry);
                flexA = Lerp(flexA, 20f, _carry);
                _fw[i] = fwdA; _ou[i] = outA; _fx[i] = flexA;
                _lw[i] = 0f; _shrug[i] = 0f;
                _pdir[i] = new V3(-side, -0.15f, 0.3f).Norm();
                _pwt[i] = 0.7f;
                // Hand pitch follows the arm swing while walking and drifts with the breathing
                // noise at rest.
                float fold = -side * (float)System.Math.Cos(ph) * Lerp(14f, 22f, _run) * _walk;
                P.HandPitch[i] = fold + breath * 4f * rest;
                P.HandRoll[i] = 0f;
            }
        }

        /// <summary>
        /// Runs only while the talk weight, reduced by tuck or held, is above 0.002. It adds sine
        /// wobble to head and chest, then gestures with the arms, arm 0 more than arm 1. The arm
        /// part is scaled by RestW and by (1 − _carry), so it fades out while walking or carrying.
        /// </summary>
        private void Talk(MotionIn m)
        {
            float a = _talk * (1f - Mathf.Max(_tuck, _held));
            if (a <= 0.002f) return;
            float t = _clock;
            P.Head += new V3(-a * 2.6f * (float)System.Math.Sin(t * 5.3),
                             a * 3.2f * (float)System.Math.Sin(t * 3.1),
                             a * 1.6f * (float)System.Math.Sin(t * 2.3));
            P.Chest += new V3(a * 1.4f * (float)System.Math.Sin(t * 5.3 + 0.6),
                              a * 2f * (float)System.Math.Sin(t * 3.1), 0f);
            float w = RestW * a * (1f - _carry);
            float o1 = 0.5f + 0.5f * (float)System.Math.Sin(t * 1.7);
            float o2 = 0.5f + 0.5f * (float)System.Math.Sin(t * 1.3 + 2.0);
            _fw[0] -= 14f * o1 * w; _ou[0] += 7f * o1 * w; _fx[0] += 34f * o1 * w;
            _fw[1] -= 8f * o2 * w; _ou[1] += 5f * o2 * w; _fx[1] += 20f * o2 * w;
        }

        /// <summary>
        /// Turns the palm direction toward dir by w, renormalizes it, and raises the palm weight
        /// toward 1.
        /// </summary>
        private void Palm(int i, V3 dir, float w)
        {
            _pdir[i] = V3.Lerp(_pdir[i], dir.Norm(), w).Norm();
            _pwt[i] = Lerp(_pwt[i], 1f, w);
        }

        /// <summary>
        /// Blends the three arm angles toward the targets by w; a later call on the same arm
        /// overrides an earlier one.
        /// </summary>
        private void MixArm(int i, float fw, float ou, float fx, float w)
        {
            _fw[i] = Lerp(_fw[i], fw, w);
            _ou[i] = Lerp(_ou[i], ou, w);
            _fx[i] = Lerp(_fx[i], fx, w);
        }

        /// <summary>
        /// Turns the arm angles into an upper-arm direction (Dir) and a forearm direction (Bend by
        /// flex), then applies the forearm override and the clip arm blend, and writes directions,
        /// palm data and shoulder lift into P.
        /// </summary>
        private void FinishArms()
        {
            for (int i = 0; i < 2; i++)
            {
                V3 up = Dir(_fw[i], _ou[i], i);
                V3 low = Bend(up, _fx[i]);
                if (_lw[i] > 0.001f)
                {
                    low = V3.Lerp(low, Dir(_lf[i], _lo[i], i), _lw[i]).Norm();
                }
                if (_aw > 0.001f)
                {
                    up = V3.Lerp(up, _cu[i], _aw).Norm();
                    low = V3.Lerp(low, _cl[i], _aw).Norm();
                }
                P.UpperDir[i] = up; P.LowerDir[i] = low;
                P.PalmDir[i] = _pdir[i]; P.PalmW[i] = _pwt[i];
                // Angle of the upper arm from straight down: 0° when hanging, 180° when raised
                // straight up. The lift is 14% of it, capped at 14 (90° gives 12.6, 180° gives
                // 14), plus any shrug.
                float asc = (float)System.Math.Acos(Cl(-up.Y, -1f, 1f)) / Rad;
                P.ShoulderLift[i] = Cl(asc * 0.14f, 0f, 14f) + _shrug[i];
            }
        }

        /// <summary>
        /// Returns early when there is no gesture, its weight is tiny, or the figure is carrying
        /// something; it still records _lastGest so the next clip gesture restarts. Gestures with a
        /// clip are handled by GestureClip, and the switch below runs only when GestClip returns
        /// null, so the Wave, Nod, Bow and Dance cases apply only if their clip is missing.
        /// </summary>
        private void Gesture(MotionIn m)
        {
            float w = m.GestW;
            float t = m.GestT;
            int g = m.Gesture;
            if (g == GestureKind.None || w <= 0.001f || m.Carry)
            {
                _lastGest = g; return;
            }
            if (GestureClip(m)) return;

            float sine = (float)System.Math.Sin(t * 7.0);
            switch (g)
            {
                case GestureKind.Wave:
                    MixArm(0, -15f, 140f, 20f, w);
                    // Sets the forearm override so FinishArms pulls the forearm toward an outward
                    // angle of 150±28°, oscillating at 13 rad/s.
                    _lw[0] = w; _lf[0] = -5f;
                    _lo[0] = 150f + 28f * (float)System.Math.Sin(t * 13.0);
                    P.Head += new V3(0f, 0f, 4f * w);
                    break;
                case GestureKind.Nod:
                    P.Head += new V3((float)System.Math.Sin(t * 9.0) * 16f * w, 0f, 0f);
                    P.Chest += new V3((float)System.Math.Sin(t * 9.0) * 4f * w, 0f, 0f);
                    break;
                case GestureKind.Shake:
                    P.Head += new V3(0f, (float)System.Math.Sin(t * 10.0) * 30f * w, 0f);
                    break;
                case GestureKind.Shrug:
                    MixArm(0, 4f, 30f, 80f, w);
                    MixArm(1, 4f, 30f, 80f, w);
                    _shrug[0] = _shrug[1] = 12f * w;
                    P.Chest += new V3(-4f * w, 0f, 0f);
                    P.Head += new V3(0f, 0f, 6f * w);
                    break;
                case GestureKind.Cheer:
                    MixArm(0, -20f, 160f + 12f * (float)System.Math.Sin(t * 16.0), 10f, w);
                    MixArm(1, -20f, 160f - 12f * (float)System.Math.Sin(t * 16.0), 10f, w);
                    P.Head += new V3(-10f * w, 0f, 0f);
                    Hop((float)System.Math.Abs(System.Math.Sin(t * 8.0)) * w, 0.04f);
                    break;
                case GestureKind.Bow:
                    P.Spine += new V3(25f * w, 0f, 0f);
                    P.Chest += new V3(25f * w, 0f, 0f);
                    P.Head += new V3(10f * w, 0f, 0f);
                    // Pushes the hips back by 4% of leg length at full weight.
                    P.HipsPos += new V3(0f, 0f, -0.04f * D.Leg * w);
                    MixArm(0, 18f, 6f, 20f, w);
                    MixArm(1, 18f, 6f, 20f, w);
                    break;
                case GestureKind.Think:
                    Palm(0, new V3(-0.5f, 0.5f, 0.6f), w);
                    MixArm(0, 55f, -10f, 130f, w);
                    MixArm(1, 30f, -8f, 100f, w);
                    P.Head += new V3(6f * w, 0f, 8f * w);
                    break;
                case GestureKind.Cower:
                    P.Spine += new V3(20f * w, 0f, 0f);
                    P.Chest += new V3(15f * w, 0f, 0f);
                    MixArm(0, 70f, 20f, 110f, w);
                    MixArm(1, 70f, 20f, 110f, w);
                    P.HipsRot += new V3(0f, 0f, (float)System.Math.Sin(t * 38.0) * 2.5f * w);
                    break;
                case GestureKind.Dance:
                    P.HipsRot += new V3(0f, sine * 14f * w, sine * 6f * w);
                    P.Spine += new V3(0f, -sine * 14f * w, 0f);
                    // Each arm's weight is C01(0.5 ± sine), so each arm rises only during its own
                    // half of the dance cycle.
                    MixArm(0, -20f, 110f + 50f * sine, 15f, w * C01(0.5f + sine));
                    MixArm(1, -20f, 110f - 50f * sine, 15f, w * C01(0.5f - sine));
                    Hop((float)System.Math.Abs(sine) * w, 0.03f);
                    break;
                case GestureKind.Clap:
                    Palm(0, new V3(-1f, 0f, 0.1f), w);
                    Palm(1, new V3(1f, 0f, 0.1f), w);
                    MixArm(0, 70f, 12f + 10f * (float)System.Math.Sin(t * 14.0), 70f, w);
                    MixArm(1, 70f, 12f + 10f * (float)System.Math.Sin(t * 14.0), 70f, w);
                    break;
                case GestureKind.Stretch:
                    MixArm(0, 0f, 170f, 5f, w);
                    MixArm(1, 0f, 170f, 5f, w);
                    P.Spine += new V3(-8f * w, 0f, 0f);
                    P.Chest += new V3(-8f * w, 0f, 0f);
                    P.Head += new V3(-10f * w, 0f, 0f);
                    break;
            }
        }

        /// <summary>
        /// Raises the hips by height·Leg·amount and both feet by 90% of that. Example: height 0.04,
        /// Leg 0.8, amount 1 gives 0.032 for the hips and 0.0288 for the feet; Reach may later
        /// clamp the feet.
        /// </summary>
        private void Hop(float amount, float height)
        {
            float dy = height * D.Leg * amount;
            P.HipsPos += new V3(0f, dy, 0f);
            for (int i = 0; i < 2; i++) P.FootPos[i] = P.FootPos[i] + new V3(0f, dy * 0.9f, 0f);
        }

        /// <summary>
        /// Damps each weight toward a 0 or 1 target with Dmp; a higher rate reaches the target
        /// faster. Locomotion needs the figure grounded, not tumbling, and moving faster than 0.25.
        /// </summary>
        private void Weights(MotionIn m)
        {
            bool air = !m.Grounded && !m.Tumbling;
            bool loco = m.Grounded && !m.Tumbling && m.Speed > 0.25f;
            // Cower curls down into a partial crouch.
            float cower = m.Gesture == GestureKind.Cower ? m.GestW * 0.55f : 0f;
            _walk = Dmp(_walk, loco ? 1f : 0f, 9f);
            // Running comes from the Run flag or from speed: C01((v/Leg − 2.2)/2.2) is 0 at 2.2
            // leg lengths per second and 1 at 4.4. For example, 3.3 gives 0.5.
            _run = Dmp(_run, loco ? Mathf.Max(m.Run ? 1f : 0f, C01((_v / D.Leg - 2.2f) / 2.2f)) : 0f, 5f);
            _crouch = Dmp(_crouch, m.Crouching || m.Crawling ? 1f : cower, 8f);
            _deep = Dmp(_deep, m.Crawling ? 1f : 0f, 6f);
            _crawl = Dmp(_crawl, m.Crawling ? 1f : 0f, 8f);
            _air = Dmp(_air, air ? 1f : 0f, 10f);
            // Falling counts only when airborne and descending faster than 1 unit per second.
            _fall = Dmp(_fall, air && m.VerticalVel < -1f ? 1f : 0f, 8f);
            _tuck = Dmp(_tuck, m.Tumbling && !m.Held ? 1f : 0f, 10f);
            _carry = Dmp(_carry, m.Carry ? 1f : 0f, 5f);
            _held = Dmp(_held, m.Held ? 1f : 0f, 8f);
            _talk = Dmp(_talk, m.Mouth > 0.12f ? 1f : 0f, 6f);
            _v = Dmp(_v, m.Speed, 6f);
            _ax = Dmp(_ax, Cl(m.Acc.Z, -25f, 25f), 7f);
            _lean = Dmp(_lean, Cl(m.YawRate * 0.045f, -7f, 7f), 9f);
        }

        /// <summary>
        /// Cadence f = 0.55 + 0.38·(v/Leg), clamped to [0.7, fmax]. Stride = v/f, clamped so that
        /// stride·beta stays under 0.8 Leg. Example: Leg 1, v 1.5, walking: f 1.12, stride 1.339
        /// capped at 1.15, cadence 1.5/1.15 ≈ 1.30.
        /// </summary>
        private void Gait(MotionIn m)
        {
            float r = _v / D.Leg;
            float fmax = Lerp(2.2f, 3.0f, _run);
            float f = Cl(0.55f + 0.38f * r, 0.7f, fmax);
            float beta = Beta;
            float smax = Mathf.Min(D.Leg * Lerp(1.15f, 2.4f, _run), 0.8f * D.Leg / beta) *
                         Lerp(1f, 0.7f, _crouch);
            _stride = Cl(_v / f, 0.05f, smax);
            _cadence = Mathf.Min(_v / Mathf.Max(_stride, 0.05f), fmax * 1.15f);
            // The phase advances only as walking ramps in (full rate once _walk ≥ 1/3), so it
            // holds still when the figure stops.
            _phase += _cadence * _dt * C01(_walk * 3f);
            _phase -= (float)Math.Floor(_phase);
        }

        /// <summary>
        /// Foot i reads the phase shifted by half a cycle. During stance (u &lt; beta) the foot
        /// slides back linearly from +sA/2 to −sA/2, with the heel rising over the last 35%. During
        /// swing it returns forward along a smoothstep path under an arc. The result is blended
        /// with the standing pose by _walk.
        /// </summary>
        private void Foot(int i)
        {
            float side = i == 0 ? 1f : -1f;
            float x = side * (D.HipHalf + 0.012f);
            float beta = Beta;
            float u = _phase + 0.5f * i;
            u -= (float)Math.Floor(u);
            float sA = _stride * beta;
            float y = D.AnkleY, sway = 0f;
            float z, pitch, toes;
            if (u < beta)
            {
                float tt = u / beta;
                // Zero until 65% of stance, then a smoothstep up to 1 at the end of stance.
                float lift = Sm((tt - 0.65f) / 0.35f);
                z = sA * (0.5f - tt);
                y += 0.03f * D.Leg * lift;
                pitch = Lerp(-10f, 0f, C01(tt / 0.25f)) + 28f * lift;
                toes = -30f * lift;
            }
            else
            {
                float tt = (u - beta) / (1f - beta);
                // Peak swing height: 10% of the leg when walking, 22% when running.
                float arc = Lerp(0.10f, 0.22f, _run) * D.Leg;
                z = sA * (-0.5f + Sm(tt));
                // Height starts at the 3% heel lift, which fades out, plus the sine arc that peaks
                // at mid-swing.
                y += 0.03f * D.Leg * (1f - Sm(tt)) + arc * (float)Math.Sin(Math.PI * tt);
                pitch = Lerp(28f, -10f, Sm(tt));
                toes = Lerp(-30f, 8f, Sm(tt * 2f));
                sway = -side * 0.012f * (float)Math.Sin(Math.PI * tt);
            }
            // At _walk 0 the foot stands at (x, AnkleY, 0) under its hip, since z is measured from
            // the hips.
            P.FootPos[i] = V3.Lerp(new V3(x, D.AnkleY, 0f), new V3(x + sway, y, z), _walk);
            P.FootPitch[i] = pitch * _walk;
            P.FootYaw[i] = side * Lerp(3f, -2f, _walk);
            P.ToesPitch[i] = toes * _walk;
            P.KneeDir[i] = new V3(side * 0.12f, 0f, 1f).Norm();
        }

        /// <summary>
        /// Assigns the hips, spine, chest, neck and head values outright, so each frame starts from
        /// this pose; every later layer adds to it or blends it. Look must come after these
        /// assignments or they would erase it.
        /// </summary>
        private void Base(MotionIn m)
        {
            Foot(0); Foot(1);
            float beta = Beta;
            float ph = (float)System.Math.PI * 2f * _phase;
            // Drops the hips by 1.5% of the leg when standing, 4.5% when walking and 7.5% when
            // running.
            float baseSc = Lerp(0.985f, 0.955f, _walk) - 0.03f * _run;
            float hips = D.HipsY - D.Leg * (1f - baseSc);
            // Runs at twice the gait frequency (one bob per step), shifted by beta; the walking
            // and running bob terms dip at opposite points of the step.
            float cosA = (float)System.Math.Cos(2.0 * ph - System.Math.PI * 2f * beta);
            float bob = Lerp(0.012f * D.Leg * (1f - cosA) * 0.5f,
                             0.035f * D.Leg * (1f + cosA) * 0.5f, _run) * _walk;
            // Crouching moves the hips toward 60% of a leg below HipsY, or 46% as _deep rises.
            hips = Lerp(hips - bob, D.HipsY - D.Leg * (1f - Lerp(0.6f, 0.46f, _deep)), _crouch);

            float sway = 0.012f * D.Leg * (1f - 0.5f * _run) *
                         (float)System.Math.Cos(ph - System.Math.PI * beta) * _walk;
            float yawAmp = Lerp(5.5f, 9f, _run) * _walk;
            float yaw = -yawAmp * (float)System.Math.Cos(ph);
            float twist = -2.5f * _walk *
                          (float)System.Math.Cos(ph - System.Math.PI * (1f + beta));
            // Forward lean is 2° walking to 13° running, plus half of _ax clamped to [−6, 9], plus
            // 18–32° of crouch.
            float fwd = (Lerp(2f, 13f, _run) + Cl(_ax * 0.5f, -6f, 9f)) * _walk +
                        (18f + 14f * _deep) * _crouch;
            // The spine and chest yaw against the hips at 90% of the hip swing.
            float counter = yawAmp * 0.9f * (float)System.Math.Cos(ph);
            float chestT = (float)System.Math.Sin(2.0 * ph + 0.5) * 0.8f * _walk;

            P.HipsPos = new V3(sway, hips, 0f);
            P.HipsRot = new V3(0f, yaw, twist + _lean * 0.25f * _walk);
            P.Spine = new V3(fwd * 0.45f + chestT * 0.5f, counter, -twist * 0.5f - _lean * 0.5f * _walk);
            P.Chest = new V3(fwd * 0.55f + chestT * 0.5f, counter, -twist * 0.3f - _lean * 0.4f * _walk);
            // The neck and head pitch back by 70% of the lean, split 40/60.
            float neckPit = -fwd * 0.7f;
            // Example: yaw + 2·counter = 0.8·yawAmp·cos(ph), so the neck and head each turn by
            // −0.28·yawAmp·cos(ph).
            P.Neck = new V3(neckPit * 0.4f, -(yaw + counter * 2f) * 0.35f, 0f);
            P.Head = new V3(neckPit * 0.6f - chestT * 0.8f, -(yaw + counter * 2f) * 0.35f, -_lean * 0.5f * _walk);

            Look(m);
        }

        /// <summary>
        /// The gaze target is clamped to ±65° yaw and −30..35° pitch, and is zero without a look,
        /// so the head drifts back to center; it is split 40% neck and 60% head.
        /// </summary>
        private void Look(MotionIn m)
        {
            float gy = m.HasLook ? Cl(m.LookYaw, -65f, 65f) : 0f;
            float gp = m.HasLook ? Cl(m.LookPitch, -30f, 35f) : 0f;
            _lookYaw = Dmp(_lookYaw, gy, 8f);
            _lookPitch = Dmp(_lookPitch, gp, 8f);
            P.Neck += new V3(_lookPitch * 0.4f, _lookYaw * 0.4f, 0f);
            P.Head += new V3(_lookPitch * 0.6f, _lookYaw * 0.6f, 0f);
        }

        /// <summary>
        /// Per-arm work arrays (index 0 or 1): forward, outward and elbow-flex angles, then forearm
        /// override weight and angles. Arms rewrites them every frame.
        /// </summary>
        private readonly float[] _fw = new float[2], _ou = new float[2], _fx = new float[2];
        private readonly float[] _lw = new float[2], _lf = new float[2], _lo = new float[2];
        private readonly float[] _shrug = new float[2];
        private readonly V3[] _pdir = new V3[2];
        private readonly float[] _pwt = new float[2];
        /// <summary>
        /// Output pose, updated in place by each Update call.
        /// </summary>
        internal readonly Pose P = new Pose();

        // Clip サンプリングの作業用位置箱(割り当て類なし)。
        private readonly float[] _sa = new float[46];

        /// <summary>
        /// Second clip sample and the mixed result; GestureClip also samples straight into _sc,
        /// which ApplyBody reads.
        /// </summary>
        private readonly float[] _sb = new float[46];
        private readonly float[] _sc = new float[46];
        /// <summary>
        /// Arm directions taken from clips, blended into the arms by FinishArms with weight _aw.
        /// </summary>
        private readonly V3[] _cu = new V3[2];
        private readonly V3[] _cl = new V3[2];

        /// <summary>
        /// Seeds both the Random and the noise offset from seed, loads the clips, and sets hanging
        /// arms and forward knees so P holds a usable pose before the first Update.
        /// </summary>
        internal MotionGen(Dims d, int seed)
        {
            D = d;
            _r = new System.Random(seed);
            _seed = 1f + (float)_r.NextDouble() * 90f;
            LoadClips();
            for (int i = 0; i < 2; i++)
            {
                P.UpperDir[i] = new V3(i == 0 ? 0.1f : -0.1f, -1f, 0f).Norm();
                P.LowerDir[i] = P.UpperDir[i];
                P.KneeDir[i] = new V3(0f, 0f, 1f);
            }
        }

        internal static float Cl(float v, float a, float b)
        {
            if (v < a) return a;
            if (v > b) return b;
            return v;
        }

        internal static float C01(float v)
        {
            return Cl(v, 0f, 1f);
        }

        internal static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³ on t clamped to [0, 1]; for example 0.25 gives 0.15625.
        /// </summary>
        internal static float Sm(float t)
        {
            t = C01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Frame-rate-independent approach toward the target: each step covers 1 − exp(−rate·dt) of
        /// the gap. At rate 8 and dt 1/60 that is about 12.5%, and two 1/120 steps land in the same
        /// place.
        /// </summary>
        private float Dmp(float cur, float tgt, float rate)
        {
            return cur + (tgt - cur) * (1f - Mathf.Exp(-rate * _dt));
        }

        /// <summary>
        /// Sum of three sines at unrelated frequencies, divided by 2.2 (the sum of their
        /// amplitudes), so the result stays within [−1, 1].
        /// </summary>
        internal static float Noise(float x, float s)
        {
            return (Mathf.Sin(x + s) + 0.5f * Mathf.Sin(x * 2.31f + s * 1.7f) +
                    0.7f * Mathf.Sin(x * 0.37f + s * 2.9f)) / 2.2f;
        }

        /// <summary>
        /// Unit vector from a forward angle (toward +Z) and an outward angle, with X mirrored for
        /// side 1. (0, 0) gives (0, −1, 0); a forward angle of 90 gives (0, 0, 1); an outward angle
        /// of 90 on side 0 gives (1, 0, 0).
        /// </summary>
        internal static V3 Dir(float fwd, float outDeg, int side)
        {
            float f = fwd * Rad;
            float o = outDeg * Rad * (side == 0 ? 1f : -1f);
            return new V3(Mathf.Cos(f) * Mathf.Sin(o), -Mathf.Cos(f) * Mathf.Cos(o), Mathf.Sin(f));
        }

        /// <summary>
        /// Rotates up by flex degrees toward the part of +Z perpendicular to it, falling back to +Y
        /// when up lies close to Z. Flex 0 returns up; flex 90 returns the perpendicular.
        /// </summary>
        internal static V3 Bend(V3 up, float flex)
        {
            V3 fwd = new V3(0f, 0f, 1f);
            V3 perp = fwd - up * V3.Dot(fwd, up);
            if (perp.Len < 0.2f)
            {
                perp = new V3(0f, 1f, 0f) - up * up.Y;
            }
            perp = perp.Norm();
            float ang = flex * Rad;
            return (up * Mathf.Cos(ang) + perp * Mathf.Sin(ang)).Norm();
        }

        /// <summary>
        /// Forward kinematics: the thigh points along (a, o) and the shin along (a − k, 0.4·o), so
        /// knee bend k swings the shin back; the ankle is h + L1·thigh + L2·shin.
        /// </summary>
        internal V3 Leg(V3 h, float a, float k, float o, int side)
        {
            V3 thigh = Dir(a, o, side);
            V3 shin = Dir(a - k, o * 0.4f, side);
            return h + thigh * D.L1 + shin * D.L2;
        }

        /// <summary>
        /// The order is fixed: weights and phase first, then the body and legs, then the arm
        /// layers, then the overrides. _aw is reset before Locomotion and GestureClip add to it.
        /// </summary>
        internal void Update(MotionIn m)
        {
            _dt = Cl(m.Dt, 0.001f, 0.1f);
            _clock = m.Time;
            _aw = 0f;
            Weights(m);
            Gait(m);
            Base(m);
            Locomotion(m);
            Idle(m);
            Special(m);
            Arms(m);
            Talk(m);
            Gesture(m);
            FinishArms();
            Mood(m);
            Held(m);
            Reach();
        }

        /// <summary>
        /// Keeps each foot within 98.5% of a leg from its hip joint. A foot near the ground keeps
        /// its height and is pulled in horizontally; any other foot moves along the hip–foot line.
        /// Example: max 0.985, dy 0.9 gives a horizontal limit of √0.160 ≈ 0.40.
        /// </summary>
        private void Reach()
        {
            float max = 0.985f * D.Leg;
            for (int i = 0; i < 2; i++)
            {
                V3 hip = HipJoint(i);
                V3 d = P.FootPos[i] - hip;
                float len = d.Len;
                if (len <= max) continue;
                if (P.FootPos[i].Y < D.AnkleY + 0.08f)
                {
                    float dy = hip.Y - P.FootPos[i].Y;
                    float maxH = Mathf.Sqrt(Mathf.Max(0.0004f, max * max - dy * dy));
                    float h = Mathf.Sqrt(d.X * d.X + d.Z * d.Z);
                    if (h > maxH && h > 0.0001f)
                    {
                        float k = maxH / h;
                        P.FootPos[i] = new V3(hip.X + d.X * k, P.FootPos[i].Y, hip.Z + d.Z * k);
                    }
                }
                else
                {
                    P.FootPos[i] = hip + d * (max / len);
                }
            }
        }

        /// <summary>
        /// Runs only while RestW is above zero, and its timers pause otherwise. Every 3–7 s a new
        /// weight-shift target is picked. Glances alternate: away by 12–32° for 1.2–2.6 s, then
        /// forward for 3–8 s. A look target forces the glance back to 0.
        /// </summary>
        private void Idle(MotionIn m)
        {
            float w = RestW;
            if (w <= 0.001f) return;
            float t = _clock;
            _shiftT -= _dt;
            if (_shiftT <= 0f)
            {
                _shiftT = 3f + 4f * (float)_r.NextDouble();
                // 35% chance of centering; otherwise each side has 32.5%.
                _shiftTo = _r.NextDouble() < 0.35 ? 0f : _r.NextDouble() < 0.5 ? -1f : 1f;
            }
            _shift = Dmp(_shift, _shiftTo, 1.4f);
            _glanceT -= _dt;
            if (_glanceT <= 0f)
            {
                bool away = _glanceTo == 0f;
                _glanceT = away ? 1.2f + 1.4f * (float)_r.NextDouble() : 3f + 5f * (float)_r.NextDouble();
                _glanceTo = away ? (12f + 20f * (float)_r.NextDouble()) * (_r.NextDouble() < 0.5 ? -1f : 1f) : 0f;
            }
            _glance = Dmp(_glance, m.HasLook ? 0f : _glanceTo, 3f);
            float n1 = Noise(t * 0.5f, _seed);
            float n2 = Noise(t * 0.4f, _seed + 7f);
            float n3 = Noise(t * 0.55f, _seed + 15f);
            float breath = Mathf.Sin(t * 1.8f);
            P.HipsPos += new V3(_shift * 0.02f * D.Leg * w, 0f, 0f);
            P.HipsRot += new V3(0f, 0f, _shift * 3.2f * w);
            P.Spine += new V3(0f, 0f, -_shift * 2.2f * w);
            P.Chest += new V3(breath * 1.1f * w + n2 * 2f * w, n1 * 3f * w, 0f);
            P.Neck += new V3(n2 * 3f * w, _glance * 0.4f, n1 * 3f * w);
            P.Head += new V3(n1 * 4f * w, _glance * 0.6f, n3 * 6f * w);
        }

        /// <summary>
        /// Mood codes 1–8 set targets for chest pitch, head pitch, head tilt and bounce; any other
        /// code targets zero. The values ease in at rate 3 and are suppressed by tuck, held or
        /// crawl.
        /// </summary>
        private void Mood(MotionIn m)
        {
            float chest = 0f, head = 0f, tilt = 0f, bounce = 0f;
            switch (m.Mood)
            {
                case 1: chest = -2f; head = -3f; tilt = 3f; bounce = 0.4f; break;
                case 2: chest = -3f; head = -4f; bounce = 1f; break;
                case 3: chest = 8f; head = 14f; break;
                case 4: chest = 4f; head = 6f; tilt = -4f; break;
                case 5: chest = 6f; head = 4f; break;
                case 6: chest = -4f; head = -8f; break;
                case 7: chest = 4f; head = 8f; tilt = 5f; break;
                case 8: chest = -6f; head = -6f; break;
            }
            _mChest = Dmp(_mChest, chest, 3f);
            _mHead = Dmp(_mHead, head, 3f);
            _mHeadZ = Dmp(_mHeadZ, tilt, 3f);
            float w = 1f - Mathf.Max(Mathf.Max(_tuck, _held), _crawl);
            P.Chest += new V3(_mChest * w, 0f, 0f);
            P.Head += new V3(_mHead * w, 0f, _mHeadZ * w);
            P.HipsPos += new V3(0f, bounce * Mathf.Abs(Mathf.Sin(_clock * 5f)) * 0.012f * D.Leg * RestW, 0f);
        }

        /// <summary>
        /// Looks each clip up once by name; Locomotion and GestureClip check for null before use.
        /// </summary>
        private void LoadClips()
        {
            _cWalk = Clips.Get("walk");
            _cWalkA = Clips.Get("walk_active");
            _cRun = Clips.Get("run");
            _cRunA = Clips.Get("run_active");
            _cWave = Clips.Get("wave_r");
            _cBow = Clips.Get("bow");
            _cNod = Clips.Get("respond");
            _cDance = Clips.Get("dance_short");
        }

        /// <summary>
        /// Reads the sample layout in _sc: 0–2 hips position in leg units, 3–17 hips, spine, chest,
        /// neck and head rotations, 18–23 foot positions, 24–29 knee directions, 30–31 foot pitch,
        /// 34–45 upper-arm and forearm directions. It blends these into P by w. Arm directions go
        /// to _cu/_cl, not to P.
        /// </summary>
        private void ApplyBody(Clip c, float w, bool feet, bool hipsPos, float stride)
        {
            if (hipsPos)
            {
                // Maps the clip's hip height, relative to its mean, onto the range from AnkleY to
                // HipsY minus 3% of the leg; a relative height of 1 lands at the top of that
                // range.
                float rel = _sc[1] / c.HipsMean;
                float y = D.AnkleY + rel * (D.HipsY - 0.03f * D.Leg - D.AnkleY);
                P.HipsPos = V3.Lerp(P.HipsPos, new V3(_sc[0] * D.Leg, y, _sc[2] * D.Leg), w);
            }
            P.HipsRot = V3.Lerp(P.HipsRot, new V3(_sc[3], _sc[4], _sc[5]), w);
            P.Spine = V3.Lerp(P.Spine, new V3(_sc[6], _sc[7], _sc[8]), w);
            P.Chest = V3.Lerp(P.Chest, new V3(_sc[9], _sc[10], _sc[11]), w);
            P.Neck = V3.Lerp(P.Neck, new V3(_sc[12] + _lookPitch * 0.4f, _sc[13] + _lookYaw * 0.4f, _sc[14]), w);
            P.Head = V3.Lerp(P.Head, new V3(_sc[15] + _lookPitch * 0.6f, _sc[16] + _lookYaw * 0.6f, _sc[17]), w);
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? 1f : -1f;
                if (feet)
                {
                    // Adds the clip foot's offset from its own mean X (c.FootX, mirrored per side)
                    // to this figure's hip width.
                    float x = side * (D.HipHalf + 0.012f) + (_sc[18 + 3 * i] - side * c.FootX) * D.Leg;
                    V3 foot = new V3(x, D.AnkleY + _sc[19 + 3 * i] * D.Leg, _sc[20 + 3 * i] * D.Leg * stride);
                    P.FootPos[i] = V3.Lerp(P.FootPos[i], foot, w);
                    P.KneeDir[i] = V3.Lerp(P.KneeDir[i], new V3(_sc[24 + 3 * i], _sc[25 + 3 * i], _sc[26 + 3 * i]), w).Norm();
                    P.FootPitch[i] = Lerp(P.FootPitch[i], _sc[30 + i], w);
                    P.FootYaw[i] = Lerp(P.FootYaw[i], 0f, w);
                }
                V3 up = new V3(_sc[34 + 3 * i], _sc[35 + 3 * i], _sc[36 + 3 * i]);
                V3 low = new V3(_sc[40 + 3 * i], _sc[41 + 3 * i], _sc[42 + 3 * i]);
                // The first clip this frame (_aw still 0) sets the arm direction directly; a later
                // clip blends into it.
                _cu[i] = _aw < 0.001f ? up : V3.Lerp(_cu[i], up, w).Norm();
                _cl[i] = _aw < 0.001f ? low : V3.Lerp(_cl[i], low, w).Norm();
            }
            // Combines weights as 1 − Π(1 − w): applying w 0.6 and then 0.5 gives 0.6 and then
            // 0.8.
            _aw += (1f - _aw) * w;
        }

        /// <summary>
        /// Weight falls with crouch, air, tuck or held, and drops 60% when carrying. _cmix eases
        /// from walk to run as planar speed goes from 1.2 to 2.4, so 1.8 targets 0.5. Both clips
        /// are sampled at the same normalized phase and mixed channel by channel. Playback speed is
        /// m.Speed over the clip's reference speed, clamped to 0.7–2.2. Body scaling uses the walk
        /// clip's HipsMean and FootX.
        /// </summary>
        private void Locomotion(MotionIn m)
        {
            if (_cWalk == null || _cRun == null) return;
            float w = _walk * (1f - _crouch) * (1f - _air) * (1f - Mathf.Max(_tuck, _held)) * (1f - _carry * 0.6f);
            if (w <= 0.01f) return;
            _cmix = Dmp(_cmix, C01((m.Planar - 1.2f) / 1.2f), 4f);
            bool active = m.Mood == 1 || m.Mood == 2;
            Clip walk = active && _cWalkA != null ? _cWalkA : _cWalk;
            Clip run = active && _cRunA != null ? _cRunA : _cRun;
            float dur = Lerp(walk.Duration, run.Duration, _cmix);
            float refSpeed = Mathf.Max(0.05f, Lerp(walk.Speed, run.Speed, _cmix) * D.Leg);
            float rate = Cl(m.Speed / refSpeed, 0.7f, 2.2f);
            _cphase += rate * _dt / dur * C01(_walk * 3f);
            _cphase -= (float)Math.Floor(_cphase);
            walk.Sample(_cphase * walk.Duration, _sa);
            run.Sample(_cphase * run.Duration, _sb);
            for (int i = 0; i < 46; i++) _sc[i] = Lerp(_sa[i], _sb[i], _cmix);
            ApplyBody(walk, w, true, true, 1f);
        }

        private Clip GestClip(int g)
        {
            switch (g)
            {
                case GestureKind.Dance: return _cDance;
                case GestureKind.Bow: return _cBow;
                case GestureKind.Nod: return _cNod;
                case GestureKind.Wave: return _cWave;
                default: return null;
            }
        }

        /// <summary>
        /// Returns false when the gesture has no clip, so Gesture falls back to the procedural
        /// switch. When the gesture changes, a dance starts at a random point in its first Duration
        /// − 8 s (at least 0.1), and other gestures start at 0. Non-dance clips play at Duration /
        /// max(0.6, GestLen), clamped to 1–1.8; for example 3 / 2 = 1.5. Only dance drives the feet
        /// and hip position.
        /// </summary>
        private bool GestureClip(MotionIn m)
        {
            Clip c = GestClip(m.Gesture);
            if (c == null)
            {
                _lastGest = m.Gesture;
                return false;
            }
            bool dance = m.Gesture == GestureKind.Dance;
            if (m.Gesture != _lastGest)
            {
                _gStart = dance ? (float)_r.NextDouble() * Mathf.Max(0.1f, c.Duration - 8f) : 0f;
            }
            _lastGest = m.Gesture;
            float speed = dance ? 1f : Cl(c.Duration / Mathf.Max(0.6f, m.GestLen), 1f, 1.8f);
            c.Sample(_gStart + m.GestT * speed, _sc);
            ApplyBody(c, m.GestW, dance, dance, 1f);
            if (m.Gesture == GestureKind.Wave)
            {
                Palm(0, new V3(0.7f, 0.2f, 0.7f), m.GestW);
            }
            return true;
        }

        /// <summary>
        /// Hip socket: HipHalf to the side and HipsY − ThighY below the hips position.
        /// </summary>
        private V3 HipJoint(int i)
        {
            float side = i == 0 ? 1f : -1f;
            return P.HipsPos + new V3(side * D.HipHalf, -(D.HipsY - D.ThighY), 0f);
        }

        /// <summary>
        /// Blends the foot toward the FK ankle and its pitch by w, and flattens the toes.
        /// </summary>
        private void FootFk(int i, float a, float k, float o, float w, float pitch)
        {
            if (w <= 0.001f) return;
            P.FootPos[i] = V3.Lerp(P.FootPos[i], Leg(HipJoint(i), a, k, o, i), w);
            P.FootPitch[i] = Lerp(P.FootPitch[i], pitch, w);
            P.ToesPitch[i] = Lerp(P.ToesPitch[i], 0f, w);
        }

        /// <summary>
        /// Applies crawl, then airborne, then tuck poses, each blending the hips and legs by its
        /// weight; when several are active, the later one wins where they overlap.
        /// </summary>
        private void Special(MotionIn m)
        {
            float t = _clock;
            float crawl = _crawl;
            float air = _air;
            float tuck = _tuck;
            if (crawl > 0.001f)
            {
                // Crawling lowers the hips by 48% of the leg, moves them back by 10%, and pitches
                // them 60°, while the neck and head tilt back.
                P.HipsPos = V3.Lerp(P.HipsPos, new V3(0f, D.HipsY - D.Leg * 0.48f, -0.1f * D.Leg), crawl);
                P.HipsRot += new V3(60f * crawl, 0f, 0f);
                P.Spine += new V3(14f * crawl, 0f, 0f);
                P.Chest += new V3(10f * crawl, 0f, 0f);
                P.Neck += new V3(-22f * crawl, 0f, 0f);
                P.Head += new V3(-28f * crawl, 0f, 0f);
                for (int i = 0; i < 2; i++)
                {
                    float s = Mathf.Sin(Mathf.PI * 2f * (_phase + 0.5f * i));
                    // Legs alternate half a cycle apart, with the knees held near 100°.
                    FootFk(i, -8f + 12f * s * _walk, 100f + 10f * s * _walk, 8f, crawl, 70f);
                }
            }
            if (air > 0.001f)
            {
                float kick = Mathf.Sin(t * 10f);
                P.HipsPos = V3.Lerp(P.HipsPos, new V3(0f, D.HipsY, 0f), air);
                for (int i = 0; i < 2; i++)
                {
                    float side = i == 0 ? 1f : -1f;
                    // The jump pose uses fixed, different angles for each leg; as _fall rises they
                    // blend into the kicking fall pose.
                    float jumpA = i == 0 ? -28f : 10f;
                    float fallA = -12f + side * 14f * Mathf.Sin(t * 10f + i * 2f);
                    FootFk(i, Lerp(jumpA, fallA, _fall), Lerp(i == 0 ? 50f : 25f, 14f + 10f * kick * side, _fall),
                        6f, air, Lerp(10f, 18f, _fall));
                }
            }
            if (tuck > 0.001f)
            {
                P.HipsPos = V3.Lerp(P.HipsPos, new V3(0f, D.HipsY - D.Leg * 0.12f, 0f), tuck);
                P.HipsRot += new V3(20f * tuck, 0f, 6f * tuck * Mathf.Sin(t * 3.1f));
                P.Spine += new V3(10f * tuck, 0f, 5f * tuck * Mathf.Sin(t * 4.3f + 1f));
                P.Chest += new V3(6f * tuck, 0f, 0f);
                P.Neck += new V3(8f * tuck, 0f, 10f * tuck * Mathf.Sin(t * 5.1f));
                P.Head += new V3(6f * tuck * Mathf.Sin(t * 4.1f), 0f, 12f * tuck * Mathf.Sin(t * 3.7f + 0.8f));
                for (int i = 0; i < 2; i++)
                {
                    float off = i * 2.3f;
                    FootFk(i, -35f + 25f * Mathf.Sin(t * 7f + off), 55f + 35f * Mathf.Sin(t * 6f + off * 0.5f), 14f, tuck, 15f);
                }
            }
        }

        /// <summary>
        /// Treats (0, −9.8, 0) − Acc as the felt down direction and lets the limbs hang along it
        /// through swingFwd and swingSide; with zero Acc both are 0. The result is written after
        /// FinishArms, so at weight w it overrides the arm pose.
        /// </summary>
        private void Held(MotionIn m)
        {
            float w = _held;
            if (w < 0.01f) return;
            V3 down = (new V3(0f, -9.8f, 0f) - m.Acc).Norm();
            float swingFwd = Mathf.Atan2(down.Z, -down.Y) / Rad;
            float swingSide = Mathf.Atan2(down.X, -down.Y) / Rad;
            // Flail energy ranges from 0.7 to 2.1: the acceleration term caps at Acc length 9.6
            // and the speed term caps at speed 4.8.
            float energy = 0.7f + Cl(m.Acc.Len / 12f, 0f, 0.8f) + Cl(m.Speed / 8f, 0f, 0.6f);
            float t = _clock;
            P.HipsPos = V3.Lerp(P.HipsPos, new V3(0f, D.HipsY, 0f), w);
            P.HipsRot = V3.Lerp(P.HipsRot, new V3(0f, 0f, 0f), w);
            P.Spine = V3.Lerp(P.Spine, new V3(0f, 0f, 0f), w * 0.7f);
            P.Chest = V3.Lerp(P.Chest, new V3(0f, 0f, 0f), w * 0.7f);
            P.Neck = V3.Lerp(P.Neck, new V3(Mathf.Sin(t * 4f) * 8f * energy, 0f, Mathf.Sin(t * 3.1f) * 10f * energy), w * 0.6f);
            P.Head = V3.Lerp(P.Head, new V3(Mathf.Sin(t * 3.4f + 1f) * 8f * energy, 0f, Mathf.Sin(t * 2.7f) * 8f * energy), w * 0.5f);
            for (int i = 0; i < 2; i++)
            {
                float legOff = i == 0 ? 0f : 2.1f;
                float side = i == 0 ? 1f : -1f;
                V3 hip = P.HipsPos + new V3(side * D.HipHalf, -(D.HipsY - D.ThighY), 0f);
                V3 foot = Leg(hip, swingFwd + Mathf.Sin(t * 7f + legOff) * 22f * energy,
                    Mathf.Max(2f, 28f + Mathf.Sin(t * 9f + legOff) * 24f * energy),
                    swingSide * side + 4f + Mathf.Sin(t * 5.3f + legOff) * 14f * energy, i);
                P.FootPos[i] = V3.Lerp(P.FootPos[i], foot, w);
                P.FootPitch[i] = Lerp(P.FootPitch[i], Mathf.Sin(t * 8f + legOff) * 20f * energy, w);
                float armOff = i == 0 ? 1.3f : 3.7f;
                float outA = Mathf.Max(4f, 22f + 24f * energy * Mathf.Sin(t * 6.5f + armOff));
                V3 up = Dir(swingFwd + Mathf.Sin(t * 8f + armOff) * 35f * energy, outA, i);
                V3 low = Bend(up, 25f + 30f * (0.5f + 0.5f * Mathf.Sin(t * 9.5f + armOff)) * energy);
                P.UpperDir[i] = V3.Lerp(P.UpperDir[i], up, w).Norm();
                P.LowerDir[i] = V3.Lerp(P.LowerDir[i], low, w).Norm();
            }
        }
    }
}
