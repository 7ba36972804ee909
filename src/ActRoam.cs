/*
 * Alternates walking and looking: Next chooses a target, OnStep walks to it, stands and looks for
 * a while, then calls Next again until 2 to 4 cycles are done. Next picks an interest spot near
 * the owner 75% of the time, standing a little off from it; otherwise it tries up to six random
 * points 2.5 to 9 units around the owner. Reachable accepts only targets with a complete navmesh
 * path. The act ends if the owner moves beyond Leash or the pet is alerting.
 */
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace PetCompanion
{
    // Wander near the owner: walk to an interesting spot (or a random
    // reachable point), look at it for a bit, then pick the next one.
    internal sealed class ActRoam : PetAct
    {
        private const float Leash = 14f;
        /// <summary>
        /// One path object is reused by every Reachable call.
        /// </summary>
        private readonly NavMeshPath _path = new NavMeshPath();
        private Interests.Spot _spot;
        private Vector3 _target;
        private bool _looking;
        private float _lookT, _lookFor;
        private float _walkT;
        private int _cycles, _maxCycles;
        /// <summary>
        /// Ensures OnStared fires at most once per look.
        /// </summary>
        private bool _reacted;

        private Transform OwnerRoot => F.Owner != null ? F.Owner.transform : null;

        protected override void OnBegin()
        {
            // The int overload of Random.Range excludes the upper bound, so this gives 2, 3 or 4
            // cycles.
            _maxCycles = Random.Range(2, 5);
            Next();
        }

        private bool Reachable(Vector3 want, out Vector3 ok)
        {
            ok = want;
            // Snaps the wish to the navmesh within 2.5 units. It returns false both when no
            // navmesh is near and when the path is partial or invalid, so callers use ok only on
            // true.
            if (!NavMesh.SamplePosition(want, out NavMeshHit hit, 2.5f, NavMesh.AllAreas)) return false;
            ok = hit.position;
            return NavMesh.CalculatePath(F.transform.position, ok, NavMesh.AllAreas, _path) && _path.status == NavMeshPathStatus.PathComplete;
        }

        private void Next()
        {
            _looking = false;
            _reacted = false;
            _walkT = 0f;
            Transform o = F.OwnerTransform();
            if (o == null) return;
            if (Random.value < 0.75f)
            {
                Interests.Spot s = Interests.Pick(o.position, 12f, false, F.transform, OwnerRoot, _spot);
                if (s != null)
                {
                    // Stands 1.6 units from spots of kind 2 or 3 and 2.2 from others, on the pet's
                    // own side of the spot so it approaches without walking over it.
                    float keep = s.Kind == 2 || s.Kind == 3 ? 1.6f : 2.2f;
                    Vector3 away = Flat(F.transform.position - s.Pos);
                    // A pet standing on the spot has no away direction, so it falls back to world
                    // forward.
                    away = away.sqrMagnitude < 0.01f ? Vector3.forward : away.normalized;
                    if (Reachable(s.Pos + away * keep, out Vector3 ok))
                    {
                        _spot = s;
                        _target = ok;
                        return;
                    }
                }
            }
            // With no spot, the walk and look use the slower plain-wander speed and shorter look
            // times.
            _spot = null;
            for (int t = 0; t < 6; t++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                Vector3 want = o.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Random.Range(2.5f, 9f);
                if (Reachable(want, out Vector3 ok)) { _target = ok; return; }
            }
            // If all six tries fail, the target is where the pet already stands, so the next step
            // goes straight into looking.
            _target = F.transform.position;
        }

        protected override bool OnStep(float dt)
        {
            Transform o = F.OwnerTransform();
            if (o == null || F.Alerting || Flat(o.position - F.transform.position).magnitude > Leash) return false;
            // A spot that stops being alive makes Next replan right away, which also cuts short a
            // look in progress and returns to walking.
            if (_spot != null && !_spot.Alive) Next();
            if (!_looking)
            {
                _walkT += dt;
                Dest = _target;
                Speed = _spot != null ? 2.7f : 2.1f;
                FaceAt = null;
                // The 14-second cap turns a walk that never arrives into a look, so the pet cannot
                // get stuck on a target.
                if (Flat(_target - F.transform.position).magnitude < 0.8f || _walkT > 14f)
                {
                    _looking = true;
                    _lookT = 0f;
                    // Looking at a spot lasts 3 to 6.5 seconds; a plain stop lasts 1.2 to 3.
                    _lookFor = _spot != null ? Random.Range(3f, 6.5f) : Random.Range(1.2f, 3f);
                    if (Random.value < 0.15f) F.Jump(0.5f);
                }
                return true;
            }
            _lookT += dt;
            Dest = null;
            Speed = 0f;
            FaceAt = _spot != null ? _spot.Pos : (Vector3?)null;
            // Halfway through a look at a spot, there is a 60% chance of a reaction.
            if (!_reacted && _spot != null && _lookT > _lookFor * 0.5f)
            {
                _reacted = true;
                if (Random.value < 0.6f) F.Brain?.OnStared(_spot.Kind);
            }
            if (_lookT < _lookFor) return true;
            _cycles++;
            if (_cycles >= _maxCycles) return false;
            Next();
            return true;
        }
    }
}
