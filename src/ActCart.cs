using UnityEngine;
using R = UnityEngine.Random;

namespace PetCompanion
{
    /// <summary>Hop into a map cart, sit a while, then hop out again. A cart being pulled before
    /// the hop is given up on; one pulled during the ride is left after a few seconds.</summary>
    internal sealed class ActCart : PetAct
    {
        private readonly PhysGrabCart _cart;
        private int _phase;          // 0 walk, 1 hop, 2 riding, 3 leaving
        private float _phaseT;
        private float _sitFor;
        private Vector3 _from;
        private Vector3 _localSeat;  // frozen so the ride keeps the seat it hopped into
        private Vector3 _exit;
        private bool _spoke;
        private bool _again;
        private float _lift;         // how far the rider floats above the planted foothold

        /// <summary>
        /// Shared buffer: any hits past 16 on one ray are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        /// <summary>
        /// Follows the cart as it moves and turns, because the seat is stored in the cart's local
        /// frame.
        /// </summary>
        private Vector3 Seat => _cart.inCart.TransformPoint(_localSeat) + _cart.inCart.up * _lift;

        /// <summary>How far the rider floats above the seat's foothold: rays down the cart's up
        /// axis at the seat and around it. The foothold is the highest hit that is not a pet or a
        /// player, capped at 70 % of the hull height, and the rider eases towards it.</summary>
        private void Lift(float dt)
        {
            Transform t = _cart.inCart;
            Vector3 a = t.up;
            Vector3 s = t.TransformPoint(_localSeat);
            // Probe depth follows the hull's height, at least 0.3 m.
            float d = Mathf.Max(0.3f, t.lossyScale.y);
            float foothold = 0f;
            for (int k = 0; k < 5; k++)
            {
                Vector3 off = k == 0 ? Vector3.zero
                    : (k == 1 ? t.right : k == 2 ? -t.right : k == 3 ? t.forward : -t.forward) * 0.15f;
                // Rays start 0.9 of the depth above the seat and reach 0.3 m below it. The four
                // side rays sit 0.15 m out.
                Vector3 org = s + off + a * (d * 0.9f);
                int n = Physics.RaycastNonAlloc(org, -a, Hits, d * 0.9f + 0.3f,
                    PetPhysics.RayMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = Hits[i].collider;
                    if (c == null || c.GetComponentInParent<PetFollower>() != null
                        || c.GetComponentInParent<PlayerAvatar>() != null) continue;
                    // Height of the hit measured along the cart's up axis from the seat.
                    foothold = Mathf.Max(foothold, Vector3.Dot(Hits[i].point - s, a));
                }
            }
            foothold = Mathf.Clamp(foothold, 0f, d * 0.7f);
            // Rises at 3 m/s and sinks at 1.5 m/s, so cargo shifting under the pet does not make
            // it jitter.
            _lift = Mathf.MoveTowards(_lift, foothold, (foothold > _lift ? 3f : 1.5f) * dt);
        }

        internal ActCart(PhysGrabCart cart)
        {
            _cart = cart;
        }

        protected override void OnBegin()
        {
            // Each ride lasts 9–16 s unless something ends it sooner.
            _sitFor = R.Range(9f, 16f);
        }

        protected override bool OnStep(float dt)
        {
            // The cart is gone: the pet is let out through AfterRide instead of just stopping.
            if (_cart == null || _cart.inCart == null) { F.AfterRide(); return false; }
            if (F.Vit.Down) return false;
            _phaseT += dt;
            // The foothold only matters from the hop on.
            if (_phase == 1 || _phase == 2) Lift(dt);
            if (_phase == 0) return Approach();
            if (_phase == 1) return Hop(dt);
            if (_phase == 2) return Riding();
            return Leave();
        }

        private bool Approach()
        {
            Vector3 p = F.transform.position;
            Vector3 seat = Carts.Seat(_cart);
            Vector3 away = Flat(p - seat);
            // Stand just outside the hull on the pet's own side: half the larger horizontal scale
            // plus 0.7 m.
            Vector3 stand = seat + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward)
                * (Mathf.Max(_cart.inCart.localScale.x, _cart.inCart.localScale.z) * 0.5f + 0.7f);
            Dest = stand; FaceAt = seat; Speed = 3.2f;
            // Give up on a pulled cart, or after 14 s of approaching.
            if (_cart.cartBeingPulled || _phaseT > 14f) return false;
            if (Vector3.Distance(Flat(p), Flat(stand)) < 0.5f)
            {
                _phase = 1; _phaseT = 0f; _from = p;
                // Capture the seat in the cart's frame now: the cart may be rolling and the ride
                // stays on whatever foothold the pet hopped to.
                _localSeat = _cart.inCart.InverseTransformPoint(seat);
                Dest = null; Speed = 0f;
                F.Jump(0.4f);
            }
            return true;
        }

        private bool Hop(float dt)
        {
            float k = Mathf.Clamp01(_phaseT / 0.7f);
            Vector3 seat = Seat;
            Vector3 pos = Vector3.Lerp(_from, seat, Mathf.SmoothStep(0f, 1f, k));
            // The hop clears the rim by 0.5 m above the lower of the start and seat heights.
            pos.y += Mathf.Sin(k * Mathf.PI) * (Carts.Rim(_cart) - Mathf.Min(_from.y, seat.y) + 0.5f);
            Place = pos; FaceAt = seat;
            if (k >= 1f)
            {
                _phase = 2; _phaseT = 0f;
                F.Feel(Mood.Happy, 3f);
            }
            return true;
        }

        private bool Riding()
        {
            Place = Seat;
            Sit = true;
            // The pet keeps an eye on its player from the seat.
            Transform o = F.OwnerTransform();
            FaceAt = o != null ? o.position : Seat + _cart.transform.forward;
            // Riding is for being close: a pet left far behind by its owner gets out.
            if (o != null && _phaseT > 1f && Vector3.Distance(Seat, o.position) > 14f)
            { F.AfterRide(); return false; }
            if (!_spoke && _phaseT > 1.2f) { _spoke = true; Report(); }
            // At most one second report, after 60 % of the sit, with a 1 % chance on each step.
            if (_spoke && !_again && _phaseT > _sitFor * 0.6f && R.value < 0.01f) { _again = true; Report(); }
            // Leave when time is up, when the pet is alerting, or when the cart has been pulled
            // for over 5 s into the ride.
            if (_phaseT > _sitFor || F.Alerting || (_cart.cartBeingPulled && _phaseT > 5f))
            {
                _phase = 3; _phaseT = 0f; _from = Seat;
                Transform t = F.OwnerTransform();
                Vector3 side = t != null ? Flat(t.position - _cart.transform.position) : _cart.transform.right;
                side = side.sqrMagnitude > 0.01f ? side.normalized : _cart.transform.right;
                _exit = Carts.Seat(_cart) + side
                    * (Mathf.Max(_cart.inCart.localScale.x, _cart.inCart.localScale.z) * 0.5f + 0.9f);
                // The exit point is never higher than the seat, so hopping out does not aim up
                // into the air.
                _exit.y = Mathf.Min(_exit.y, Carts.Seat(_cart).y);
                F.Brain.OnCartLeave();
            }
            return true;
        }

        private bool Leave()
        {
            float k = Mathf.Clamp01(_phaseT / 0.6f);
            Vector3 pos = Vector3.Lerp(_from, _exit, Mathf.SmoothStep(0f, 1f, k));
            // Hop out on a 0.9 m arc over 0.6 s.
            pos.y += Mathf.Sin(k * Mathf.PI) * 0.9f;
            if (k >= 1f) { Place = null; F.AfterRide(); return false; }
            Place = pos;
            return true;
        }

        private void Report()
        {
            F.Brain.OnCartRide(Carts.Money(_cart), Carts.Count(_cart));
        }

        internal override void End()
        {
            // Clears the pose however the ride ended, including when the pet is down.
            Place = null; Sit = false;
        }
    }
}
