using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// Procedural pose on top of the body's animator: idle breathing, walk gait,
    /// raised arms while carrying and an arm held out for the torch. Runs late in
    /// the frame so the writes land on top of the animator's values.
    /// </summary>
    [DefaultExecutionOrder(500)]
    internal sealed class PetPose : MonoBehaviour
    {
        internal PetFollower F;
        private float _arms, _torch, _idle;

        private float _gait;

        /// <summary>
        /// The static guard below makes CarryNet.FixedTick run once per physics step, however many
        /// pets are active.
        /// </summary>
        private void FixedUpdate()
        {
            // the net carry ticks once per physics step, whichever pose gets here first
            if (!Mathf.Approximately(_fixedDone, Time.fixedTime))
            {
                _fixedDone = Time.fixedTime;
                CarryNet.FixedTick();
            }
        }

        /// <summary>
        /// Static, so every PetPose shares it. It starts at -1 so the first step, at fixedTime 0,
        /// still ticks.
        /// </summary>
        private static float _fixedDone = -1f;

        private void LateUpdate()
        {
            if (F == null) return;
            Pose();
        }

        private float _phase = -1f;

        private void Pose()
        {
            // Voice ticks every frame, even when there is no body to pose.
            F.VoiceTick();
            var b = F.BodyRef;
            if (b == null)
            {
                // Gestures still tick without a body; they just get null.
                F.GestureTick(null);
                return;
            }
            // Breathing and gait are layered first. The arm overrides below slerp from that
            // result, so the arms take priority.
            Breathe(b);
            Gait(b);
            F.GestureTick(b);

            float want = F.Carrying ? 1f : 0f;
            // Full raise or drop takes about 0.29s (1 / 3.5).
            _arms = Mathf.MoveTowards(_arms, want, Time.deltaTime * 3.5f);

            // The torch arm never goes up while carrying.
            bool torch = F.Torch != null && F.Torch.ArmUp && !F.Carrying;
            _torch = Mathf.MoveTowards(_torch, torch ? 1f : 0f, Time.deltaTime * 4f);

            if (_torch > 0.001f)
            {
                // hold it out in front at chest height, slightly off to the side like a flashlight
                Vector3 fwd = F.transform.forward + Vector3.up * 0.45f - F.transform.right * 0.1f;
                // As the carry raise grows, the torch weight shrinks, so the left arm isn't pulled
                // two ways.
                Point(b.ArmL, fwd.normalized, _torch * (1f - _arms));
            }

            if (_arms <= 0.001f) return;

            Raise(b.ArmR, b.ArmRRest, 1f);
            Raise(b.ArmL, b.ArmLRest, -1f);
        }

        // drives the same three transforms the player's lean and body lean use,
        // stacking on top of what the animator wrote this frame.
        private void Gait(BodyClone.Body b)
        {
            var v = b.Visuals;
            var anim = b.Anim;
            if (v == null || anim == null) return;
            // The rotations below are multiplied onto the current value. They only apply on a
            // frame the driver ticked, so they don't compound onto an earlier frame's result.
            if (b.Driver == null || b.Driver.TickFrame != Time.frameCount) return;
            if (v.bodyTopUpTransform == null || v.bodyTopSideTransform == null || v.leanTransform == null) return;

            Vector3 vel = F.Velocity;
            var horiz = new Vector2(vel.x, vel.z);
            float speed = horiz.magnitude;

            bool want = F.Moving && F.Grounded && !F.Held && !F.Carrying
                && speed > 0.3f && F.BodyRef != null && !F.IsCrouched;
            // Eases in over 0.25s and out over about 0.14s.
            _gait = Mathf.MoveTowards(_gait, want ? 1f : 0f, Time.deltaTime * (want ? 4f : 7f));
            if (_gait <= 0.001f) return;

            // Example: speed 2 with full gait gives pace 0.5. Speed 4 or more gives 1.
            float pace = Mathf.Clamp01(speed / 4f) * _gait;
            var st = anim.GetCurrentAnimatorStateInfo(0);
            float ph = st.normalizedTime * Mathf.PI * 2f; // one full cycle per clip
            float s1 = Mathf.Sin(ph);
            float s2 = Mathf.Cos(ph * 2f);

            // sprint blend: starts above 3.5 speed, full at 6.5
            float sprint = Mathf.Clamp01((speed - 3.5f) / 3f);

            v.leanTransform.localRotation *= Quaternion.Euler(
                3f * sprint + 1.5f * pace,                   // pitch into the step, forward at sprint
                0f,
                s1 * (3.2f + 2f * sprint) * pace);           // torso roll drives the legs' swing

            v.bodyTopSideTransform.localRotation *= Quaternion.Euler(
                0f, -s1 * (6f + 4f * sprint) * pace, 0f);    // hips to the stance side

            v.bodyTopUpTransform.localRotation *= Quaternion.Euler(
                s2 * 1.6f * pace + 5f * sprint * _gait,      // counter-twist of the step sway
                0f, 0f);                                     // reared up to the stop at sprint

            if (v.headUpTransform != null)
                v.headUpTransform.localRotation *= Quaternion.Euler(
                    -s2 * 1.8f * pace - 3f * sprint * _gait, // gaze settles on the stop
                    0f, 0f);
        }

        // a resting pet sways and looks around a little, layered sines so it never
        // reads as a single constant wobble.
        private void Breathe(BodyClone.Body b)
        {
            var v = b.Visuals;
            if (v == null) return;
            if (b.Driver == null || b.Driver.TickFrame != Time.frameCount) return;
            if (v.bodyTopUpTransform == null || v.bodyTopSideTransform == null || v.leanTransform == null) return;

            // The random offset of up to 20s keeps several pets from swaying in step.
            if (_phase < 0f) _phase = Random.value * 20f; // once ready, so a rebind gets a new one

            // a pet is calm next to you and goes alert the instant it has a job.
            // fast ease out, it reacts the same frame.
            bool want = !F.Moving && F.Grounded && !F.Held && !F.Carrying;
            // Eases in over about 0.83s and out over 0.25s.
            _idle = Mathf.MoveTowards(_idle, want ? 1f : 0f,
                Time.deltaTime * (want ? 1.2f : 4f));
            if (_idle <= 0.001f) return;

            float t = Time.time + _phase;

            float pitch = Mathf.Sin(t * 1.7f) * 1.1f;
            float yaw = Mathf.Sin(t * 0.55f) * 2.2f + Mathf.Sin(t * 0.23f) * 1.5f;
            float roll = Mathf.Sin(t * 0.37f) * 1.6f;
            v.bodyTopUpTransform.localRotation *= Quaternion.Euler(pitch * _idle, 0f, 0f);
            v.bodyTopSideTransform.localRotation *= Quaternion.Euler(0f, yaw * _idle, 0f);
            v.leanTransform.localRotation *= Quaternion.Euler(0f, 0f, roll * _idle);
        }

        // smooth: a direct assign would snap the bone the instant the weight changes.
        internal static void Point(Transform arm, Vector3 want, float weight)
        {
            // Needs a child bone to find the arm's direction. A negligible weight is skipped.
            if (arm == null || arm.childCount == 0 || weight <= 0.001f) return;
            Vector3 cur = arm.GetChild(0).position - arm.position;
            // A zero-length bone normalizes to zero, and FromToRotation has no direction to work
            // from.
            if (cur.normalized.sqrMagnitude < 0.5f) return;
            // Turns the world-space bone direction onto want. Weight 1 aims it fully.
            arm.rotation = Quaternion.Slerp(arm.rotation,
                Quaternion.FromToRotation(cur.normalized, want) * arm.rotation, weight);
        }

        // turns the shoulder so its hand reaches up, bone rest roll kept
        private void Raise(Transform arm, Quaternion rest, float side)
        {
            if (arm == null || arm.childCount == 0) return;
            Vector3 cur = arm.GetChild(0).position - arm.position;
            Vector3 up = cur.normalized;
            if (up.sqrMagnitude < 0.5f) return;
            Vector3 raise = Vector3.up + F.transform.right * side * 0.25f + F.transform.forward * 0.1f;
            // Blends by the eased carry weight, so at 0.5 the arm is halfway up.
            arm.rotation = Quaternion.Slerp(arm.rotation,
                Quaternion.FromToRotation(up, raise.normalized) * arm.rotation, _arms);
        }
    }
}
