using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // A spring bone: the bone's tip is simulated as a point that keeps the bone's length,
    // pushed out of collider spheres, and the bone is turned toward it.
    internal sealed class SpringBone
    {
        internal sealed class Ball
        {
            internal Transform Node;
            internal Vector3 Offset;     // local, in the node's frame
            internal float Radius;
        }

        private Transform _t;
        private Quaternion _init;
        private Vector3 _axis;           // the setup direction, in the node's frame
        private Vector3 _cur, _prev;     // the tip's world position, this frame and the last
        private float _len;
        private float _scale0;      // the wrapper's scale when the joint was laid out
        internal float Pull;
        internal float Hit;
        internal Vector3 Gravity = Vector3.down;
        internal float Stiff = 1f, Drag = 0.4f;
        internal List<Ball> Balls = new List<Ball>();

        // Without a child, the tail continues the bone's own direction from its parent.
        internal bool Setup(Transform t, Transform child, Transform wrap)
        {
            _t = t;
            // Clamped so the size ratio in Update never divides by zero.
            _scale0 = Mathf.Max(0.0001f, wrap.lossyScale.x);
            Vector3 head = t.position;
            Vector3 tail = child != null ? child.position
                : head + (t.position - t.parent.position).normalized * 0.07f * _scale0;
            _init = t.localRotation;
            _axis = t.InverseTransformPoint(tail).normalized;
            _len = (tail - head).magnitude;
            _cur = _prev = tail;
            // Fails for a zero-length bone, where normalized gives the zero vector.
            return _len > 1e-5f && _axis.sqrMagnitude > 0.5f;
        }

        internal void Update(float dt, Transform wrap)
        {
            // Caps the step at 0.033 s so a slow frame cannot fling the tip.
            dt = Mathf.Min(dt, 0.033f);
            float k = wrap.lossyScale.x;
            // For example, a 0.1 joint laid out at scale 1 is 0.2 long at scale 2.
            float len = _len * k / _scale0;             // the joint keeps its size through growth
            // Resetting first makes axis the rest direction, so last frame's turn does not
            // compound.
            _t.localRotation = _init;                    // rest frame: pose neutral
            Quaternion rot = _t.rotation;
            Vector3 parent = _t.position;
            Vector3 axis = rot * _axis;
            Vector3 prev = _cur - parent;
            // Beyond about 2.45 lengths (the square root of 6), the tip restarts at rest with no
            // velocity.
            if (prev.sqrMagnitude > len * len * 6f)      // first frame, or a jump somewhere
            {
                prev = _cur = _prev = parent + axis * len;
            }
            Vector3 next = _cur + (_cur - _prev) * (1f - Drag)
                + axis * (Stiff * dt * k) + wrap.rotation * Gravity * (Pull * dt * k);
            // Projected back onto the sphere of radius len around the bone, so the bone never
            // stretches.
            next = parent + Along(next - parent, axis) * len;
            foreach (Ball b in Balls)
            {
                Vector3 c = b.Node.TransformPoint(b.Offset);
                float r = (Hit + b.Radius) * k;
                Vector3 d = next - c;
                float dist = d.magnitude;
                // The tip is pushed to the ball's surface and re-projected to length. Balls apply
                // once each, in order, so a later one can push the tip into an earlier one. A tip
                // exactly at a centre is left alone.
                if (dist < r && dist > 1e-5f)
                {
                    next = parent + Along(c + d / dist * r - parent, axis) * len;
                }
            }
            _prev = _cur;
            _cur = next;
            // Turns the rest orientation by the swing from the rest axis to the tip.
            _t.rotation = Quaternion.FromToRotation(axis, next - parent) * rot;
        }

        // The direction of v, or the fallback when v is too short to normalise.
        private static Vector3 Along(Vector3 v, Vector3 fallback)
        {
            return v.sqrMagnitude < 1e-12f ? fallback : v.normalized;
        }
    }
}
