/*
 * Each step clears the destination, sets speed to zero and faces the owner when one exists. It
 * ends when the pet is down, held or alerting, or after 120 seconds.
 */
using UnityEngine;

namespace PetCompanion
{
    // Stand still facing the owner until something interrupts.
    internal sealed class ActWait : PetAct
    {
        private Vector3 _at;

        protected override void OnBegin() { _at = F.transform.position; }

        protected override bool OnStep(float dt)
        {
            if (F.Vit.Down || F.Held || F.Alerting || T > 120f) return false;
            Transform o = F.OwnerTransform();
            FaceAt = o != null ? o.position : (Vector3?)null;
            Dest = null;
            Speed = 0f;
            return true;
        }
    }
}
