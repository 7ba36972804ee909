/*
 * Every 0.4 to 0.9 seconds it sets a new destination 1.5 to 4.5 units from the owner's current
 * position in a random direction, hopping 40% of the time. Speed stays at 6.5. It ends after 6
 * seconds, when the owner is gone, or when the pet is alerting.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace PetCompanion
{
    // Zoomies around the owner: a rolling ring of micro-goals so the pet
    // keeps moving at full speed the whole time.
    internal sealed class ActSpaz : PetAct
    {
        private float _next;
        private Vector3 _center;

        protected override void OnBegin()
        {
            Transform o = F.OwnerTransform();
            _center = o != null ? o.position : F.transform.position;
            F.Feel(Mood.Excited, 6f);
            F.Brain?.OnSpaz();
        }

        protected override bool OnStep(float dt)
        {
            Transform o = F.OwnerTransform();
            if (o == null || F.Alerting || T > 6f) return false;
            // The centre is re-read each step, so new goals follow a moving owner.
            _center = o.position;
            if (T >= _next)
            {
                // _next starts at 0, so the first goal is set on the first step.
                _next = T + Random.Range(0.4f, 0.9f);
                float ang = Random.value * Mathf.PI * 2f;
                Dest = _center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Random.Range(1.5f, 4.5f);
                if (Random.value < 0.4f) F.Jump(Random.Range(0.5f, 1f));
            }
            Speed = 6.5f;
            return true;
        }
    }
}
