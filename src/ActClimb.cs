using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace PetCompanion
{
    // Climb onto a nearby ledge that is off the navmesh: walk up to it, leap
    // on, stand there for a few seconds, then drop back down to where the
    // act started.
    internal sealed class ActClimb : PetAct
    {
        private Vector3 _top;    // where they jump onto
        private Vector3 _stand;  // where they stand before jumping
        private Vector3 _start;  // where they started
        /// <summary>
        /// Phase 0 is only the value before OnBegin runs.
        /// </summary>
        private int _phase = 0;  // -1 no ledge, 1 walk over, 2 leap up, 3 up there, 4 down
        private float _phaseT;
        private float _stay;     // how long to stand up there, rolled on arrival

        protected override void OnBegin() { _start = F.transform.position; _phase = FindLedge() ? 1 : -1; }

        private bool FindLedge()
        {
            for (int i = 0; i < 12; i++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                float d = Random.Range(1.6f, 3.2f);
                // Probes from 2.4 above with a 3.6 ray, so hits span from 2.4 above to 1.2 below
                // the start height.
                Vector3 probe = _start + outward * d + Vector3.up * 2.4f;
                if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 3.6f, PetPhysics.RayMask, QueryTriggerInteraction.Ignore)) continue;
                float h = hit.point.y - _start.y;
                // The ledge must be 0.5 to 1.4 above the start and nearly flat (normal y at least
                // 0.85).
                if (h < 0.5f || h > 1.4f || hit.normal.y < 0.85f) continue;
                // Points on the navmesh can be walked to, so only off-mesh tops count as ledges.
                if (NavMesh.SamplePosition(hit.point, out _, 0.4f, NavMesh.AllAreas)) continue;
                _top = hit.point;
                // The take-off point is 1 back toward the start, at start height.
                _stand = _top - outward * 1f;
                _stand.y = _start.y;
                return true;
            }
            return false;
        }

        protected override bool OnStep(float dt)
        {
            _phaseT += dt;
            // T caps the whole climb at 14 seconds; -1 means no ledge was found and the act ends
            // at once.
            if (_phase < 0 || T > 14f || F.Alerting) return false;
            switch (_phase)
            {
                case 1: // go over, facing the ledge
                    Dest = _stand;
                    Speed = 3f;
                    FaceAt = _top;
                    if (Flat(_stand - F.transform.position).magnitude < 0.45f || _phaseT > 5f)
                    { _phase = 2; _phaseT = 0f; F.Feel(Mood.Excited, 3f); F.Jump(Mathf.Clamp(_top.y - _start.y + 0.55f, 0.9f, 1.8f)); }
                    break;
                case 2: // still committed to reaching the top
                    // Aims 0.3 past the top point so the pet carries onto the ledge instead of
                    // stopping at its lip.
                    Dest = _top + (_top - _stand).normalized * 0.3f;
                    Speed = 3.2f;
                    FaceAt = _top;
                    // The 0.25 second grace keeps the grounded state at take-off from counting as
                    // a landing.
                    if (_phaseT > 0.25f && F.Grounded)
                    {
                        if (F.transform.position.y <= _start.y + 0.35f) return false; // missed — bale out rather than stand here wrongly
                        _phase = 3; F.Brain?.OnClimbed(); _phaseT = 0f; _stay = Random.Range(3f, 5f);
                    }
                    else if (_phaseT > 3f) return false;
                    break;
                case 3: // stand on it for a while
                    Dest = null;
                    Speed = 0f;
                    FaceAt = null;
                    if (_phaseT > _stay) { _phase = 4; _phaseT = 0f; }
                    break;
                default: // go back down and walk off
                    Dest = _start;
                    Speed = 2.8f;
                    // Stays while still more than 0.25 above the start, up to 4 seconds in this
                    // phase.
                    if (_phaseT < 4f && F.transform.position.y > _start.y + 0.25f) return true;
                    // Then ends within 0.8 of the start, or when the 4 seconds run out.
                    return _phaseT < 4f && Flat(_start - F.transform.position).magnitude > 0.8f;
            }
            return true;
        }
    }
}
