/*
 * Runs the pet 9 to 14 units straight away from a given point and holds there until _hide seconds
 * have passed. It then walks back to the owner, makes one excuse once within 3.5 units, and keeps
 * closing in until within 1.8 units or until 14 more seconds pass. _back and _spoke only ever
 * switch on, so they move the act through these stages in order.
 */
using UnityEngine;

namespace PetCompanion
{
    internal sealed class ActFlee : PetAct
    {
        private readonly Vector3 _from;
        private readonly float _hide;
        private Vector3 _spot;
        private bool _back, _spoke;
        internal ActFlee(Vector3 from, float hide) { _from = from; _hide = hide; }

        protected override void OnBegin()
        {
            Vector3 away = Flat(F.transform.position - _from);
            // When the pet stands on the point itself, the flat offset is near zero and has no
            // usable direction, so it runs backward from its facing instead.
            if (away.sqrMagnitude < 0.01f) away = -F.transform.forward;
            _spot = F.transform.position + away.normalized * UnityEngine.Random.Range(9f, 14f);
            F.Feel(Mood.Scared, _hide + 4f);
        }

        protected override bool OnStep(float dt)
        {
            Transform o = F.OwnerTransform();
            if (o == null) return false;
            if (!_back)
            {
                Dest = _spot;
                Vector3 off = Flat(_spot - F.transform.position);
                // Speed drops to zero within 1 unit of the spot, so the pet stops and cowers there
                // instead of hunting for the exact point.
                Speed = off.magnitude > 1f ? 8f : 0f;
                if (T > _hide) { _back = true; F.Feel(Mood.Worried, 5f); }
                return true;
            }
            Dest = o.position;
            Speed = 1.7f;
            FaceAt = null;
            if (!_spoke)
            {
                Vector3 off = Flat(o.position - F.transform.position);
                if (off.magnitude < 3.5f) { _spoke = true; F.Brain?.Excuse(); return true; }
            }
            if (_spoke)
            {
                // Example: with _hide 5 the act ends by T 19 at the latest, even if the owner
                // keeps walking away.
                if (T < _hide + 14f)
                {
                    Vector3 off = Flat(o.position - F.transform.position);
                    return off.magnitude > 1.8f;
                }
                return false;
            }
            return true;
        }
    }
}
