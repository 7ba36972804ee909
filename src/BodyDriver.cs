/*
 * Drives one pet body each frame from an Input snapshot, setting procedural bone rotations and the
 * animator's bools, triggers and playback speed. Tick runs its steps in a fixed order: body
 * rotation toward the heading, turn tracking, head look and pitch, lean and tilt, leg twist, the
 * animator parameters, then clip speed. The fields hold state across frames so that sprint starts,
 * jumps, falls and landings are seen as edges, and each impulse trigger fires only once.
 * JumpImpulse only sets flags, and the next Tick turns them into the jump trigger.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // The pet's body, and the animator state it moves through.
    internal class BodyDriver
    {
        /// <summary>
        /// Reference speeds at which a clip plays at 1x. For example, walking at 2.6 with scale 1
        /// gives an animator speed of 2.6 / 2.6 = 1.
        /// </summary>
        const float WalkReference = 2.6f;
        const float SprintReference = 5.5f;

        /// <summary>
        /// A per-frame snapshot passed by value to Tick. The driver keeps no copy of it after the
        /// call.
        /// </summary>
        internal struct Input
        {
            internal Vector3 WorldVelocity;
            internal bool Grounded;
            internal float VerticalVelocity;
            internal Quaternion Heading;
            internal bool Crouching, Crawling, Tumbling, TumbleMove;
            internal Vector3? LookAt;
            internal int SpeedUpgrade;  // +10% per level on the sprint clip's speed
            /// <summary>
            /// Body scale. It is floored at 0.1 before it divides the reference speeds.
            /// </summary>
            internal float Scale;
        }

        BodyClone.Body _b;
        PlayerAvatarVisuals _v;
        Animator _a;

        // The game's animator state, kept across frames.
        bool _animSprinting, _animTumbling;
        bool _animJumping, _animJumpingImpulse;
        float _animJumpTimer, _animJumpedTimer, _animFallingTimer;
        bool _tiltSprinting;
        float _tiltTimer;
        Vector3 _tiltTarget, _leanPrevious;
        float _turnDifference, _turnDifferenceResetTimer, _turnDirection, _turnPrevious;
        float _headSideSteer;
        bool _legTwistActive;
        /// <summary>
        /// Set by the first Tick, which snaps the body to the heading so the spring does not swing
        /// in from an old rotation.
        /// </summary>
        bool _inited;
        /// <summary>
        /// Moving state with hysteresis. It turns on above 0.25 and stays on until the speed drops
        /// to 0.1 or below, so 0.2 keeps whichever state it already had.
        /// </summary>
        bool _movingNow;

        // The last frame this pet's own animator was driven.
        internal int TickFrame = -1;

        /// <summary>
        /// Visuals and Anim are cached here. If either is null, Tick returns at once.
        /// </summary>
        internal BodyDriver(BodyClone.Body b) { _b = b; _v = b.Visuals; _a = b.Anim; }

        /// <summary>
        /// Ignored while tumbling. Otherwise the next Tick fires JumpingImpulse and starts a 0.2 s
        /// guard before falling or landing can register.
        /// </summary>
        internal void JumpImpulse()
        {
            if (!_animTumbling) { _animJumpingImpulse = true; _animJumping = true; }
        }

        /// <summary>
        /// Checks the body's parameter table for the name and requires the stored type to match.
        /// Bool and Trig therefore skip any parameter the controller lacks or declares with another
        /// type.
        /// </summary>
        static bool Has(Animator a, Dictionary<string, AnimatorControllerParameterType> p, string n, AnimatorControllerParameterType t)
        {
            AnimatorControllerParameterType found;
            return p.TryGetValue(n, out found) && found == t;
        }

        void Bool(string n, bool v)
        {
            if (Has(_a, _b.Params, n, AnimatorControllerParameterType.Bool)) { _a.SetBool(n, v); }
        }

        void Trig(string n)
        {
            if (Has(_a, _b.Params, n, AnimatorControllerParameterType.Trigger)) { _a.SetTrigger(n); }
        }

        internal void Tick(Input i, float dt)
        {
            if (_v == null || _a == null) return;
            // All eight transforms are needed. If any is missing, nothing is driven and TickFrame
            // stays unchanged.
            if (_v.headUpTransform == null || _v.headSideTransform == null || _v.bodyTopUpTransform == null ||
                _v.bodyTopSideTransform == null || _v.leanTransform == null || _v.tiltTransform == null ||
                _v.legTwistTransform == null || _v.headLookAtTransform == null) return;
            TickFrame = Time.frameCount;
            var t = _v.transform;
            // Flat speed, with a lower threshold to stop moving than to start.
            Vector3 flat = new Vector3(i.WorldVelocity.x, 0f, i.WorldVelocity.z);
            float speed = flat.magnitude;
            _movingNow = _movingNow ? speed > 0.1f : speed > 0.25f;
            bool moving = _movingNow && !i.Tumbling;
            bool sprinting = speed > 4.5f && !i.Crouching && !i.Crawling && !i.Tumbling;

            if (!_inited)
            {
                _inited = true;
                t.rotation = i.Heading;
                _v.bodySpring.lastRotation = i.Heading;
                _turnPrevious = i.Heading.eulerAngles.y;
            }
            // While tumbling the rotation spring is bypassed, but its lastRotation is kept at the
            // heading so it resumes without a jump. The body then lerps toward the heading at
            // 20·dt, clamped to 1.
            if (!i.Tumbling)
            {
                t.rotation = SemiFunc.SpringQuaternionGet(_v.bodySpring, i.Heading, dt);
            }
            else
            {
                _v.bodySpring.lastRotation = i.Heading;
                t.rotation = Quaternion.Lerp(t.rotation, i.Heading, Mathf.Clamp01(20f * dt));
            }

            // The turn difference is held for 0.2 s after the last heading change, so one still
            // frame does not drop Turning or the head steer.
            if (_turnDifferenceResetTimer > 0f)
            {
                _turnDifferenceResetTimer -= dt;
                if (_turnDifferenceResetTimer <= 0f) { _turnDifference = 0f; }
            }
            float heading = i.Heading.eulerAngles.y;
            float step = Quaternion.Angle(Quaternion.Euler(0f, _turnPrevious, 0f), Quaternion.Euler(0f, heading, 0f));
            if (step != 0f) { _turnDifferenceResetTimer = 0.2f; _turnDifference = step; }
            // The sign comes from the raw yaw difference, and steps of 180° or more are skipped so
            // a wrap keeps the last direction. For example, 350 to 10 gives dyaw 340, which is
            // skipped.
            float dyaw = _turnPrevious - heading;
            if (Mathf.Abs(dyaw) < 180f && dyaw != 0f) { _turnDirection = Mathf.Sign(dyaw); }
            // Tumbling clears the turn difference, so Turning and the head steer stay off.
            if (i.Tumbling) { _turnDifference = 0f; }
            _turnPrevious = heading;

            float delta = dt * 15f;
            float pitch = 0f;

            {
                if (i.LookAt.HasValue)
                {
                    Vector3 d = i.LookAt.Value - _v.headLookAtTransform.position;
                    if (d.sqrMagnitude > 0.0001f)
                    {
                        Vector3 clamped = SemiFunc.ClampDirection(d, t.forward, 40f);
                        _v.headLookAtTransform.rotation = Quaternion.Slerp(
                            _v.headLookAtTransform.rotation, Quaternion.LookRotation(clamped), Mathf.Clamp01(delta));
                        // Half of the target's elevation angle in degrees, negated because a
                        // positive x rotation pitches down. A target 30° above gives -15.
                        pitch = -Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * 57.29577951f * 0.5f;
                    }
                }
                else
                {
                    // Eased back to centre rather than snapped.
                    _v.headLookAtTransform.localRotation = Quaternion.Slerp(
                        _v.headLookAtTransform.localRotation, Quaternion.identity, Mathf.Clamp01(delta));
                }
                if (i.Crawling) { pitch *= 0.4f; }
                else if (i.Crouching) { pitch *= 0.75f; }

                // The local x euler angle comes in as 0–360, so values above 90 are remapped to
                // negative. For example, 350 becomes -10.
                float look = _v.headLookAtTransform.localEulerAngles.x;
                if (look > 90f) { look -= 360f; }
                pitch += look;
                pitch = i.Crouching ? Mathf.Clamp(pitch, -40f, 40f) : Mathf.Clamp(pitch, -75f, 85f);
                float up = SemiFunc.SpringFloatGet(_v.lookUpSpring, pitch, dt);
                // The head takes half of the spring's pitch and the upper body a quarter.
                _v.headUpTransform.localRotation = Quaternion.Euler(up * 0.5f, 0f, 0f);
                _v.bodyTopUpTransform.localRotation = Quaternion.Euler(up * 0.25f, 0f, 0f);

                // The head turning into a corner.
                float steer = 0f;
                // Steers against the turn direction, five degrees per degree of turn. A 4° turn
                // with direction +1 gives -20, and the result is clamped to ±100.
                if (_turnDifference > 1f) { steer = _turnDifference * 5f * (0f - _turnDirection); }
                steer = Mathf.Clamp(steer, -100f, 100f);
                _headSideSteer = Mathf.Lerp(_headSideSteer, steer, 20f * dt);
                var yaw = Quaternion.Euler(0f, _v.headLookAtTransform.localRotation.eulerAngles.y + _headSideSteer, 0f);
                // Slerping halfway from identity halves the yaw, and the upper body takes half of
                // the head's yaw again.
                yaw = Quaternion.Slerp(Quaternion.identity, yaw, 0.5f);
                var headSide = SemiFunc.SpringQuaternionGet(_v.lookSideSpring, yaw, dt);
                _v.headSideTransform.localRotation = headSide;
                _v.bodyTopSideTransform.localRotation = Quaternion.Slerp(Quaternion.identity, headSide, 0.5f);
            }

            // Lean into the local movement axes.
            Vector3 lean = Vector3.zero;
            if (speed > 0.1f)
            {
                Vector3 d = flat.normalized;
                float fwd = Vector3.Dot(d, t.forward), side = Vector3.Dot(d, t.right);
                // Each axis leans ±3° when that component of the movement direction is past 0.5. A
                // 45° diagonal gives about 0.707 on both axes, so it leans on both.
                if (fwd < -0.5f) { lean.x = -3f; }
                if (fwd > 0.5f) { lean.x = 3f; }
                if (side > 0.5f) { lean.z = -3f; }
                if (side < -0.5f) { lean.z = 3f; }
            }
            // Runs only on the frame the sprint state flips, with _tiltSprinting still holding the
            // old state. Starting a sprint tilts to three times the current lean, stopping tilts
            // to twice the last frame's lean, and both return to zero after 0.25 s.
            if (_tiltSprinting != _animSprinting)
            {
                _tiltTimer = 0.25f;
                _tiltTarget = _tiltSprinting ? _leanPrevious * 2f : lean * 3f;
                _tiltSprinting = _animSprinting;
            }
            float sideYaw = _v.headLookAtTransform.localRotation.eulerAngles.y;
            if (sideYaw > 180f) { sideYaw -= 360f; }
            // The head turning drags the lean a little.
            lean = new Vector3(lean.x + pitch * 0.05f, lean.y, lean.z + sideYaw * 0.03f);
            _v.leanTransform.localRotation = SemiFunc.SpringQuaternionGet(_v.leanSpring, Quaternion.Euler(lean), dt);
            _v.tiltTransform.localRotation = SemiFunc.SpringQuaternionGet(_v.tiltSpring, Quaternion.Euler(_tiltTarget), dt);
            if (_tiltTimer > 0f)
            {
                _tiltTimer -= dt;
                if (_tiltTimer <= 0f) { _tiltTarget = Vector3.zero; }
            }
            // Includes the head terms. It is the lean used for the tilt when a sprint stops.
            _leanPrevious = lean;

            // The leg twist towards the movement direction.
            bool twistOn = false;
            float twistSpeed = 15f, twistDamping = 0.5f;
            Vector3 twistDir = Vector3.zero;
            if (moving && !_animJumping && speed > 0.1f)
            {
                twistOn = true;
                twistSpeed = 10f; twistDamping = 0.7f;
                // The flat velocity in body-local space, with y zeroed. When it is zero the twist
                // target is identity, which keeps LookRotation away from a zero vector.
                twistDir = t.InverseTransformDirection(flat.normalized);
                twistDir.y = 0f;
            }
            // When the twist switches on or off the spring gains jump to the new values; otherwise
            // they ease at 5·dt per frame.
            if (_legTwistActive != twistOn)
            {
                _legTwistActive = twistOn;
                _v.legTwistSpring.speed = twistSpeed;
                _v.legTwistSpring.damping = twistDamping;
            }
            else
            {
                _v.legTwistSpring.speed = Mathf.Lerp(_v.legTwistSpring.speed, twistSpeed, dt * 5f);
                _v.legTwistSpring.damping = Mathf.Lerp(_v.legTwistSpring.damping, twistDamping, dt * 5f);
            }
            Quaternion q = twistDir != Vector3.zero ? Quaternion.LookRotation(twistDir, Vector3.up) : Quaternion.identity;
            _v.legTwistTransform.localRotation = SemiFunc.SpringQuaternionGet(_v.legTwistSpring, q, dt);

            // Layers 1 and 2 are forced to zero weight on every tick.
            _a.SetLayerWeight(1, 0f);
            _a.SetLayerWeight(2, 0f);

            // Tumbling / crouch / crawl are driven by the mod, not read off the local player.
            bool tumbleMove = false;
            if (i.Tumbling)
            {
                // TumblingImpulse fires once per tumble. If the last frame was sprinting it waits
                // one frame, because the sprint flag is cleared further down in this same Tick.
                if (!_animSprinting && !_animTumbling) { Trig("TumblingImpulse"); _animTumbling = true; }
                tumbleMove = i.TumbleMove;
                Bool("TumblingMove", tumbleMove);
                Bool("Tumbling", true);
            }
            else
            {
                Bool("Tumbling", false);
                Bool("TumblingMove", false);
                _animTumbling = false;
            }

            Bool("Grabbing", false);
            // Tumbling forces both Crouching and Crawling on.
            Bool("Crouching", i.Crouching || i.Tumbling);
            Bool("Crawling", i.Crawling || i.Tumbling);

            Bool("Moving", moving && !_animJumping);
            // Turning is only shown while standing still with the held turn difference above 0.5°.
            Bool("Turning", !moving && !_animJumping && Mathf.Abs(_turnDifference) > 0.5f);

            if (sprinting && !_animJumping && !_animTumbling)
            {
                // SprintingImpulse fires only on the frame sprinting starts. Jumping or tumbling
                // ends the sprint.
                if (!_animSprinting) { Trig("SprintingImpulse"); _animSprinting = true; }
                Bool("Sprinting", true);
            }
            else
            {
                Bool("Sprinting", false);
                _animSprinting = false;
            }
            Bool("Sliding", false);

            // In the jump sequence, the impulse frame starts a 0.2 s guard. After it, descending
            // faster than 0.5 sets Falling, and being grounded ends the jump and blocks fall
            // detection for 0.5 s.
            if (_animJumping)
            {
                if (_animJumpingImpulse)
                {
                    _animJumpTimer = 0.2f;
                    _animJumpingImpulse = false;
                    Trig("JumpingImpulse");
                    Bool("Jumping", true);
                    Bool("Falling", false);
                }
                else if (i.VerticalVelocity < -0.5f && _animJumpTimer <= 0f)
                {
                    Bool("Falling", true);
                }
                if (i.Grounded && _animJumpTimer <= 0f)
                {
                    _animJumpedTimer = 0.5f;
                    _animJumping = false;
                }
                // Decremented after the checks, so on the impulse frame it is already 0.2 − dt.
                _animJumpTimer -= dt;
            }
            else
            {
                Bool("Jumping", false);
                Bool("Falling", false);
            }
            if (_animJumpedTimer > 0f) { _animJumpedTimer -= dt; }

            // A fall the game never started as a jump still has to play and land its clip.
            if (!i.Grounded) { _animFallingTimer += dt; }
            else { _animFallingTimer = 0f; }
            // After 0.25 s off the ground with no jump, tumble, crawl or recent landing, the fall
            // plays through the jump sequence and ends in the landing branch above.
            if (!i.Crawling && !_animJumping && !_animTumbling && _animFallingTimer > 0.25f && _animJumpedTimer <= 0f)
            {
                _b.Cosmetics.CosmeticSpringLand();
                _animJumpTimer = 0.2f;
                _animJumping = true;
                _animJumpingImpulse = false;
                Trig("FallingImpulse");
                Bool("Jumping", true);
                Bool("Falling", true);
            }

            // The clip plays at the body's speed against the reference speed, scaled with the body.
            float scale = Mathf.Max(0.1f, i.Scale);
            if (tumbleMove)
            {
                // Tumble-moving plays at half the speed, clamped to 0.5–1.25. For example, speed 2
                // gives 1.
                _a.speed = Mathf.Clamp(speed * 0.5f, 0.5f, 1.25f);
                return;
            }
            // Chosen from the animator's current state, not the input. Speed 5.5 at scale 1 with
            // upgrade level 2 gives 1 × 1.2 = 1.2, and the upgrade is applied after the clamp, so
            // the result can exceed 2.4.
            if (_a.GetCurrentAnimatorStateInfo(0).IsName("Sprint"))
            {
                float upgrade = 1f + i.SpeedUpgrade * 0.1f;
                _a.speed = Mathf.Clamp(speed / (SprintReference * scale), 0.6f, 2.4f) * upgrade;
                return;
            }
            if (moving)
            {
                // Crouching or crawling at scale 0.5 gives a reference of 0.65, so speed 1.3 plays
                // at 2.0.
                float reference = (i.Crouching || i.Crawling ? 1.3f : WalkReference) * scale;
                _a.speed = Mathf.Clamp(speed / reference, 0.6f, 2.4f);
                return;
            }
            // Standing still plays at normal speed.
            _a.speed = 1f;
        }
    }
}
