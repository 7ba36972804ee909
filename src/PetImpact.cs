using UnityEngine;

namespace PetCompanion
{
    // Damage from physics objects hitting the pet. Scales with speed and mass; only
    // the owner's local collision counts, so each hit is counted once.
    internal sealed class PetImpact : MonoBehaviour
    {
        internal PetFollower F;
        private float _until;

        private void OnCollisionEnter(Collision c)
        {
            if (F == null || F.Owner == null || !F.Owner.isLocal || Time.unscaledTime < _until) return;
            var rb = c.rigidbody;
            // Kinematic bodies never cause impact damage.
            if (rb == null || rb.isKinematic) return;
            var hc = c.collider;
            if (hc == null || hc.GetComponentInParent<PetFollower>() != null) return; // pet-on-pet does not count
            // only grabbable physics objects count
            if (hc.GetComponentInParent<PhysGrabObject>() == null) return;

            var vel = c.relativeVelocity; // speed of the two bodies relative to each other
            var speed = vel.magnitude;
            // Mass is clamped to 0.3..12. For example, 5m/s at 4kg gives energy 10 and damage 22.
            var mass = Mathf.Clamp(rb.mass, 0.3f, 12f);
            var energy = speed * Mathf.Sqrt(mass); // proportional to the square root of kinetic energy
            // A hit needs at least 4m/s and an energy of at least 6.
            if (speed < 4f || energy < 6f) return; // slow or light hits are ignored
            // This blocks every further hit for 0.6s, whatever its source.
            _until = Time.unscaledTime + 0.6f; // one hit per impact
            var dir = c.relativeVelocity * -1f;
            dir.y = 0f;
            F.Vit.Hurt(F, Mathf.Clamp(energy * 2.2f, 8f, 45f), dir, "object");
        }
    }
}
