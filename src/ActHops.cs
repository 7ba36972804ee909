using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// Four hops 0.75 seconds apart, ending only once the pet has landed after the last.
    /// </summary>
    internal sealed class ActHops : PetAct
    {
        private int _left = 4;
        private float _next;

        protected override void OnBegin() { F.Feel(Mood.Happy, 4f); }

        protected override bool OnStep(float dt)
        {
            Speed = 0f;
            // _next starts at 0, so the first hop fires at once.
            if (T >= _next) { F.Jump(0.7f); _next = T + 0.75f; _left--; }
            // The 0.25 s grace after the last hop keeps the grounded state at take-off from
            // counting as the landing.
            if (_left > 0 || !F.Grounded || T < _next - 0.5f) return true;
            return false;
        }
    }
}
