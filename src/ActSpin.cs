/*
 * Turns an angle at 7 radians per second in a direction rolled once, and keeps the face-at point 3
 * units out along it so the pet turns after it. It ends after 2.5 to 4.5 seconds.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace PetCompanion
{
    // Spin in place by swinging the face-at point around the pet.
    internal sealed class ActSpin : PetAct
    {
        private readonly float _len = Random.Range(2.5f, 4.5f);
        private readonly float _dir = Random.value < 0.5f ? 1f : -1f;
        private float _ang;

        /// <summary>
        /// Starting from the current yaw, with sin for x and cos for z, puts the first face-at
        /// point straight ahead, so the spin begins with no snap.
        /// </summary>
        protected override void OnBegin() { _ang = F.transform.eulerAngles.y * Mathf.Deg2Rad; F.Feel(Mood.Happy, _len); }

        protected override bool OnStep(float dt)
        {
            Speed = 0f;
            Dest = null;
            _ang += _dir * 7f * dt;
            FaceAt = F.transform.position + new Vector3(Mathf.Sin(_ang), 0f, Mathf.Cos(_ang)) * 3f;
            return T < _len;
        }
    }
}
