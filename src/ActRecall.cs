/*
 * Each step ends the act when the owner is gone, the pet is down or held, or 25 seconds pass, and
 * sets Arrived when within 2.1 flat units of the owner. Otherwise it runs at a pace chosen by
 * Style and, when tripping is allowed, may fall at random. Arrived and Tripped stay readable once
 * the act has ended.
 */
using UnityEngine;

namespace PetCompanion
{
    // Come back when called: run to the owner at a pace set by the call
    // style. A fast run may end in a trip.
    internal sealed class ActRecall : PetAct
    {
        internal readonly CallStyle Style;
        private readonly bool _canTrip;
        internal bool Arrived;
        internal bool Tripped;

        internal ActRecall(CallStyle style, bool canTrip) { Style = style; _canTrip = canTrip; }

        protected override void OnBegin()
        {
            F.Feel(Style == CallStyle.Fast ? Mood.Excited : (Style == CallStyle.Grumble ? Mood.Angry : Mood.Worried), 6f);
        }

        protected override bool OnStep(float dt)
        {
            Transform o = F.OwnerTransform();
            if (o == null || F.Vit.Down || F.Held || T > 25f) return false;
            Vector3 off = Flat(o.position - F.transform.position);
            if (off.magnitude < 2.1f) { Arrived = true; return false; }
            Dest = o.position;
            FaceAt = o.position;
            // Fast runs at 8.2, Grumble at 2.8 and any other style at 5.4.
            Speed = Style == CallStyle.Fast ? 8.2f : (Style == CallStyle.Grumble ? 2.8f : 5.4f);
            // The chance scales with dt, so it is a rate per second: 0.16 for Fast and 0.07
            // otherwise. At dt 0.02 a Fast run trips with 0.32% odds per step. Grumble never
            // trips, and no trip happens within 6 units or unless the pet is running.
            if (_canTrip && Style != CallStyle.Grumble && off.magnitude > 6f && F.Running
                && Random.value < dt * (Style == CallStyle.Fast ? 0.16f : 0.07f))
            {
                Tripped = true;
                F.KnockOver(F.transform.forward, 1.3f);
                F.Brain.ClearGate();
                F.Brain.Say("calltrip", "call_trip", 3, 0f);
                F.Feel(Mood.Surprised, 3f);
                return false;
            }
            return true;
        }
    }
}
