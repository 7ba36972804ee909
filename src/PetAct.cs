using UnityEngine;

namespace PetCompanion
{
    // One behaviour. It says where the pet is going, what it faces, how
    // fast it moves, where it puts things down and whether it sits.
    internal abstract class PetAct
    {
        protected PetFollower F;
        /// <summary>
        /// Time summed from every Step, in the units of dt.
        /// </summary>
        protected float T;

        internal Vector3? Dest;       // where the pet is going
        internal Vector3? FaceAt;     // what it is turned to, when not its way
        internal float Speed;         // 0 means its normal pace
        internal Vector3? Place;      // put down here, instead of at its feet
        internal bool Sit;            // settle once there

        // True when the behaviour is over. Called once a frame.
        protected abstract bool OnStep(float dt);

        internal void Begin(PetFollower f)
        {
            // F is set before OnBegin, so overrides can use it.
            F = f;
            OnBegin();
        }
        protected virtual void OnBegin() { }

        internal bool Step(float dt)
        {
            // T already includes the current frame when OnStep runs.
            T += dt;
            return OnStep(dt);
        }

        internal virtual void End() { }

        /// <summary>
        /// Drops height, so distances and facing are measured on the ground plane.
        /// </summary>
        protected static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
