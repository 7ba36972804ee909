/*
 * Picks a goal 8 to 14 units off in a random direction and runs at 7.5, celebrating every 1.4
 * seconds. Whenever it gets within 1.2 units of the goal while rolls remain, it picks a fresh
 * goal. _max is rolled once, at 3 to 5 celebrations.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace PetCompanion
{
    // Run off in random directions, celebrating every 1.4 seconds until a
    // few rolls are done.
    internal sealed class ActRollRun : PetAct
    {
        private readonly int _max = Random.Range(3, 6);
        private Vector3 _goal;
        private float _next;
        private int _rolls;

        protected override void OnBegin()
        {
            Vector3 v = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            _goal = F.transform.position + v * Random.Range(8f, 14f);
            F.Feel(Mood.Excited, 8f);
        }

        protected override bool OnStep(float dt)
        {
            Speed = 7.5f;
            Dest = _goal;
            // _next starts at 0, so the first celebration happens on the first step.
            if (T >= _next && _rolls < _max) { F.Celebrate(); _rolls++; _next = T + 1.4f; }
            if (Flat(_goal - F.transform.position).magnitude < 1.2f && _rolls < _max)
            {
                Vector3 v = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                _goal = F.transform.position + v * Random.Range(8f, 14f);
            }
            // After the last roll the act still runs until _next, which gives the final
            // celebration 1.4 seconds before the act ends.
            return _rolls < _max || T < _next;
        }
    }
}
