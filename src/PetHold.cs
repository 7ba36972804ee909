using UnityEngine;
using BepInEx.Configuration;

namespace PetCompanion
{
    // Holding a pet with the Interact key: its tumble body is carried at a set distance
    // in front of the camera and follows the view.
    //
    //   Pull / push keys, scroll -> distance along the view (1m .. 2.5m, limited by reach).
    //                              A wall in between pulls the pet in front of it.
    //   Hold middle mouse        -> the mouse rotates the pet around the grab point.
    //   Release                  -> a fast carry motion throws the pet, otherwise it is set down.
    //
    // Vanilla grabbing is suppressed while the pet can be grabbed or is held.
    internal sealed class PetHold : MonoBehaviour
    {
        /// <summary>
        /// The hold distance is kept within 1m and the smaller of MaxDist and Reach, so with a 3m
        /// grab range it stays between 1m and 2.5m.
        /// </summary>
        private const float MinDist = 1f;
        private const float MaxDist = 2.5f;
        internal PetFollower F;

        private bool _holding;
        private float _heldAt;
        private float _chatAt;
        private float _cool;
        private float _dist = 1.6f;

        private Vector3 _localGrab;
        // world point of the initial grip
        private Vector3 _grabPoint;
        private bool _needLocal;

        // target point in front of the camera and its smoothed velocity
        private Vector3 _puller;
        private Vector3 _pullerVel;
        private Vector3 _lastPuller;
        private Vector3 _spin; // last spin axis * rate
        private PetBeam _beam;
        private bool _rotating;

        private Camera Cam { get { return Camera.main; } }
        private float Reach
        {
            get
            {
                var pg = F.Owner.physGrabber;
                return pg != null ? Mathf.Max(pg.grabRange, 3f) : 4f;
            }
        }

        private void OnDestroy() { _beam?.Destroy(); }
        private void Update()
        {
            // Only the local owner drives the hold; on every other client this component does
            // nothing.
            if (F == null || F.Brain == null || F.Owner == null || Cam == null || !F.Owner.isLocal) return;
            _cool -= Time.deltaTime;
            var pressed = SemiFunc.InputDown(InputKey.Interact);
            var held = SemiFunc.InputHold(InputKey.Interact);
            var pg = F.Owner.physGrabber;

            if (!_holding)
            {
                Vector3 p;
                if (_cool <= 0f && CanGrab(out p))
                {
                    // Re-arming the vanilla grab block every frame while the pet is grabbable
                    // makes Interact grab the pet rather than whatever else is under the
                    // crosshair. Max keeps any longer block set elsewhere.
                    if (pg != null) pg.grabDisableTimer = Mathf.Max(pg.grabDisableTimer, 0.12f);
                    if (pressed) Grab(p);
                }
                return;
            }
            if (pg != null) pg.grabDisableTimer = Mathf.Max(pg.grabDisableTimer, 0.2f);
            // The distance limit is twice the reach but at least 10m, e.g. reach 3 gives 10m and
            // reach 6 gives 12m.
            if (!held || F.Owner.deadSet || F.Owner.isDisabled || F.TumbleBody == null
                || Vector3.Distance(Cam.transform.position, F.TumbleBody.Center) > Mathf.Max(Reach * 2f, 10f))
            {
                Release();
                return;
            }
            Steer();
            // occasional chatter while carried
            if (Time.time >= _chatAt && Time.time - _heldAt > 1.2f)
            {
                _chatAt = Time.time + Random.Range(4f, 8f);
                F.Brain.OnCarried();
            }
        }

        // The pet must be in reach and near the view centre; the closest hit on this pet's
        // colliders is the grab point, and nothing but the pet may block the line to it.
        private bool CanGrab(out Vector3 point)
        {
            point = Vector3.zero;
            var pg = F.Owner.physGrabber;
            // The pet cannot be grabbed while it is already held or while the vanilla grabber is
            // holding or grabbing something.
            if (F.Held || (pg != null && (pg.grabbed || pg.grabState != PhysGrabber.GrabState.None))) return false;
            var cam = Cam.transform;
            // This is a point 0.45m above the pet's root.
            var center = F.transform.position + Vector3.up * (0.9f * 0.5f);
            var to = center - cam.position;
            // The pet must be within Reach + 0.5m and within 18 degrees of the view direction.
            if (to.magnitude > Reach + 0.5f || Vector3.Angle(cam.forward, to) > 18f) return false;

            // This cast uses all layers. The hits come in no set order, so the nearest hit on this
            // pet is chosen by distance below.
            var hits = Physics.SphereCastAll(cam.position, 0.25f, cam.forward, Reach + 0.5f, ~0,
                QueryTriggerInteraction.Ignore);
            var bestDist = float.MaxValue;
            var found = false;
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<PetFollower>() != F) continue; // other pets are skipped
                if (h.distance >= bestDist) continue;
                bestDist = h.distance;
                point = h.point;           // the point on the collider, not the centre
                found = true;
            }
            // When the cast touched none of this pet's colliders, the grab point falls back to the
            // body centre.
            if (!found) point = center;
            // line from the camera to that point must not be blocked by anything but this pet
            RaycastHit block;
            // Linecast returns the first blocker. If that blocker belongs to this pet, the view is
            // treated as clear.
            return !Physics.Linecast(cam.position, point, out block, PetPhysics.RayMask, QueryTriggerInteraction.Ignore)
                || block.collider.GetComponentInParent<PetFollower>() == F;
        }

        private void Grab(Vector3 point)
        {
            _holding = true;
            _heldAt = Time.time;
            _chatAt = Time.time + 1.5f; // no chatter right at the moment of the grab
            // The starting distance is the camera-to-grip distance, clamped; a grip at 0.7m starts
            // at 1m.
            _dist = Mathf.Clamp(Vector3.Distance(Cam.transform.position, point), MinDist,
                Mathf.Min(Reach, MaxDist));
            _puller = Cam.transform.position + Cam.transform.forward * _dist;
            _lastPuller = _puller;
            _pullerVel = Vector3.zero;
            _spin = Vector3.zero;
            F.BeginHold();
            F.Feel(Mood.Surprised, 2f);
            F.Brain.OnGrabbed();
            _grabPoint = point;
            // The grip is converted to the body's local space on the first steered frame, in Hold.
            _needLocal = true;
        }

        // On the first held frame the grab point is stored in the body's local space and the body turns kinematic.
        private void Hold(PetTumble t)
        {
            if (_needLocal)
            {
                _needLocal = false;
                _localGrab = t.transform.InverseTransformPoint(_grabPoint);
                // Velocities are cleared before the body turns kinematic, so it carries no motion
                // into the hold.
                t.Rb.linearVelocity = Vector3.zero;
                t.Rb.angularVelocity = Vector3.zero;
                t.Rb.isKinematic = true;
                t.Rb.interpolation = RigidbodyInterpolation.Interpolate; // no jerking when pulled
            }
        }

        // The kinematic body is moved directly so that the grab point follows the target point,
        // and rotation is applied around the grab point.
        private void Steer()
        {
            var rotate = SemiFunc.InputHold(InputKey.Middle); // middle mouse = rotation mode
            if (!rotate)
            {
                var push = InputManager.instance.KeyPullAndPush();
                // Pull and push keys move the pet at 1.2m/s, and the scroll wheel moves it 0.15m
                // per scroll unit. Both are ignored while rotating.
                _dist += push * 1.2f * Time.deltaTime;
                _dist += Input.mouseScrollDelta.y * 0.15f;
            }
            // The clamp runs every frame, so a change in Reach takes effect at once.
            _dist = Mathf.Clamp(_dist, MinDist, Mathf.Min(Reach, MaxDist));

            // the nearest wall between camera and target (a pet or its tumble body does not count,
            // nor what the camera starts in) pulls the target in front of it
            var cam = Cam.transform;
            var pullDist = _dist;
            foreach (var wall in Physics.SphereCastAll(cam.position, 0.3f, cam.forward, _dist, PetPhysics.RayMask,
                    QueryTriggerInteraction.Ignore))
                if (wall.distance > 0f && wall.collider.GetComponentInParent<PetFollower>() == null
                    && wall.collider.GetComponentInParent<PetTumble>() == null)
                    pullDist = Mathf.Min(pullDist, Mathf.Max(0.5f, wall.distance - 0.05f));

            _puller = cam.position + cam.forward * pullDist;
            // This smoothed velocity of the target point later becomes the release velocity. The
            // floor on deltaTime keeps a zero-length frame from dividing by zero.
            _pullerVel = Vector3.Lerp(_pullerVel, (_puller - _lastPuller) / Mathf.Max(Time.deltaTime, 0.001f), 0.35f);
            _lastPuller = _puller;
            _rotating = rotate;
            var spinRate = 0f;
            var pitchRate = 0f;
            // mouse input scaled by the game's aim sensitivity; the camera is held still meanwhile
            if (rotate)
            {
                // Aim sensitivity 0..100 maps to 0.2..2.5, e.g. 50 gives 1.35. Lerp clamps values
                // outside that range.
                var sensCoef = Mathf.Lerp(0.2f, 2.5f, GameplayManager.instance.aimSensitivity / 100f);
                spinRate = Mathf.Clamp(SemiFunc.InputMouseX() * sensCoef, -5f, 5f); // horizontal motion = turn left/right
                pitchRate = Mathf.Clamp(SemiFunc.InputMouseY() * sensCoef, -5f, 5f); // vertical motion = tip forward/back
                if (CameraAim.Instance != null) CameraAim.Instance.OverrideAimStop();
            }
            if (Aim.instance != null)
                Aim.instance.SetState(rotate ? Aim.State.Rotate : Aim.State.Grab);

            var tumble = F.TumbleBody;
            if (tumble == null) return;
            Hold(tumble);
            var grip = tumble.transform.TransformPoint(_localGrab); // grab point in the world
            if (rotate && (Mathf.Abs(spinRate) > 0.01f || Mathf.Abs(pitchRate) > 0.01f))
            {
                // A rate of 1 gives a vector of length 6. Together with the extra factor of 6
                // below, that turns the pet at 36 degrees per second.
                _spin = (cam.up * -spinRate + cam.right * pitchRate) * 6f;
                tumble.transform.RotateAround(grip, _spin.normalized, _spin.magnitude * Time.deltaTime * 6f);
                grip = tumble.transform.TransformPoint(_localGrab);
            }
            else _spin = Vector3.zero;

            // At 60fps this is 1 - e^(-0.42), about 0.34, so roughly a third of the remaining gap
            // is closed each frame.
            var wish = 1f - Mathf.Exp(-25f * Time.deltaTime); // frame-rate independent approach to the target
            // The body is kinematic during the hold, so moving its transform directly is not
            // undone by physics.
            tumble.transform.position += (_puller - grip) * wish;

            // The beam is created once and reused for every later hold; OnDestroy removes it.
            _beam = _beam ?? new PetBeam(F.Owner);
            _beam.Show(tumble.transform.TransformPoint(_localGrab), _puller);
        }

        // The body turns dynamic again; a fast carry motion becomes a throw with random spin.
        private void Release()
        {
            _holding = false;
            // After a release the pet cannot be grabbed again for 0.6s.
            _cool = 0.6f;
            _beam?.Hide();
            var tumble = F.TumbleBody;
            if (tumble != null) { tumble.Rb.isKinematic = false; tumble.Rb.interpolation = RigidbodyInterpolation.Interpolate; }
            if (F.Owner.physGrabber != null)
                F.Owner.physGrabber.grabDisableTimer = Mathf.Max(F.Owner.physGrabber.grabDisableTimer, 0.3f);
            var speed = _pullerVel.magnitude;
            // Above 4.5m/s the release is a throw. For example, a target speed of 10m/s launches
            // the pet at 11.5m/s, capped at 20m/s.
            if (tumble != null && speed > 4.5f)
            {
                tumble.Rb.linearVelocity = Vector3.ClampMagnitude(_pullerVel * 1.15f, 20f);
                tumble.Rb.angularVelocity = Random.onUnitSphere * Random.Range(5f, 10f);
            }
            else if (tumble != null)
            {
                // A gentle release keeps at most 3m/s and no spin.
                tumble.Rb.linearVelocity = Vector3.ClampMagnitude(_pullerVel, 3f);
                tumble.Rb.angularVelocity = Vector3.zero;
            }
            var dropH = tumble != null ? tumble.transform.position.y - GroundBelow(tumble.transform.position) : 0f;
            // The drop value is 2 for a throw and 0 for a slow release (under 1.8m/s) less than
            // 0.9m above the ground. Everything else is 1. Without a tumble body the height counts
            // as 0.
            var drop = speed > 4.5f ? 2 : speed < 1.8f && dropH < 0.9f ? 0 : 1;

            F.EndHold();
            F.Brain.OnReleased(drop, Time.time - _heldAt);
        }

        private static float GroundBelow(Vector3 p)
        {
            RaycastHit hit;
            // The ray starts 0.3m above the point so that ground just at the point is still found.
            // It reaches 5.7m below the point. With no hit, p.y is returned and the height reads
            // 0.
            return Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out hit, 6f,
                PetPhysics.RayMask, QueryTriggerInteraction.Ignore) ? hit.point.y : p.y;
        }
    }
}
