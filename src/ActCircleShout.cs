/*
 * Runs the pet around a fixed center for a given number of seconds, shouting a keyed line at
 * intervals and now and then jumping. OnBegin picks the starting angle and mood, and OnStep moves
 * the target point along the circle each step until T reaches the length.
 */
using System;
using UnityEngine;
using R = UnityEngine.Random;

namespace PetCompanion
{
    /// <summary>Run in a small circle around a center point, shout at intervals.</summary>
    internal sealed class ActCircleShout : PetAct
    {
        private readonly Vector3 _center;
        private readonly float _len;
        private readonly string _key;   // key of the line to shout
        private float _ang;
        private float _shout;

        internal ActCircleShout(Vector3 center, float seconds, string key)
        {
            _center = center;
            _len = seconds;
            _key = key;
        }

        protected override void OnBegin()
        {
            Vector3 d = Flat(F.transform.position - _center);
            // Starts from the pet's own bearing off the center, so the first target is on its
            // side; a pet standing on the center starts at angle 0.
            _ang = d.sqrMagnitude > 0.01f ? Mathf.Atan2(d.z, d.x) : 0f;
            // The mood lasts 2 s past the run.
            F.Feel(Mood.Excited, _len + 2f);
        }

        protected override bool OnStep(float dt)
        {
            // At 3.6 rad/s on a 1.6 m radius the target moves about 5.8 m/s, one lap every 1.75 s.
            _ang += 3.6f * dt;
            Dest = _center + new Vector3(Mathf.Cos(_ang), 0f, Mathf.Sin(_ang)) * 1.6f;
            Speed = 6.5f;
            FaceAt = null;
            // One shout every 2.6 s.
            if (T >= _shout && F.Brain != null) { F.Brain.Say("circle", _key, 2, 0f); _shout = T + 2.6f; }
            // After the first 2 s, each step has a 1 % chance of a jump.
            if (T > 2f && R.value < 0.01f) F.Jump(0.8f);
            return T < _len;
        }
    }
}
