using System;
using UnityEngine;
using UnityEngine.AI;
using R = UnityEngine.Random;

namespace PetCompanion
{
    /// <summary>Fetch something and bring it to the owner or to an idle crew. Drop, throw or smash it when it is not taken.</summary>
    internal sealed class ActCarry : PetAct
    {
        /// <summary>
        /// The single carry in progress, read by StateText. End clears it only while it still
        /// points at this act.
        /// </summary>
        internal static ActCarry Current;

        internal PhysGrabObject Obj;

        private PetCarry.Kind _kind;
        private Vector3 _fetch;
        private Vector3 _stand;
        private Vector3 _drop;
        private int _phase;
        private float _phaseT;
        private float _total;
        private Vector3 _liftFrom;
        private Vector3 _dropFrom;
        private bool _done;
        private bool _told;
        private float _waitT;
        private float _sampleT;
        private float _stall;
        private int _strikes;
        private float _lagT;
        private string _fail;
        private bool _quiet;
        private bool _offerSaid;
        private bool _nudged;
        private float _offerT;
        private float _standT;
        private float _checkT;
        private float _routeLen;
        private float _noRoute;
        private Vector3 _fetchFor;
        private bool _abort;
        /// <summary>
        /// Set when OnBegin refuses a carry because there is no route to the drop-off.
        /// </summary>
        internal static bool Rejected;

        internal PetFollower Pet => F;

        internal string Status
        {
            get
            {
                string name = PetCarry.NameOf(Obj);
                float d = F != null && Obj != null
                    ? Vector3.Distance(Flat(F.transform.position), Flat(_phase == 0 ? _fetch : _stand))
                    : 0f;
                // While walking (phases 0 and 2), a measured route over 0.5 m replaces the
                // straight-line distance.
                if (_routeLen > 0.5f && (_phase == 0 || _phase == 2)) d = _routeLen;
                // Phases: 0 fetch, 1 lift, 2 haul, 4 offer to the owner; everything else,
                // including 3, puts the item down.
                switch (_phase)
                {
                    case 0:
                        return _waitT > 0f
                            ? "waiting for the owner to let go of " + name
                            : "walking to " + name + ", " + Mathf.RoundToInt(d) + " m away"
                              + (_stall >= 2f ? ", having trouble getting through" : "");
                    case 1:
                        return "lifting " + name;
                    case 2:
                        return "carrying " + name + " overhead to the " + _kind.ToString().ToLowerInvariant()
                               + ", " + Mathf.RoundToInt(d) + " m left"
                               + (_stall >= 2f ? ", having trouble getting through" : "");
                    case 4:
                        return "holding " + name + " up for the owner to take it, " + Mathf.RoundToInt(_offerT) + " s so far";
                    default:
                        return "putting down " + name;
                }
            }
        }

        /// <summary>What the carrying pet is doing, for the status display.</summary>
        internal static string StateText =>
            Current != null && Current.F != null ? Current.Status : "not carrying anything";

        private Vector3 Head => F.transform.position + Vector3.up * F.CarryHeight;
        private bool Lost => Obj == null || Obj.rb == null;
        /// <summary>
        /// Phase 0 is left out because Fetch handles a held item itself, by waiting instead of
        /// aborting.
        /// </summary>
        private bool Taken => _phase >= 1 && Obj != null && (Obj.playerGrabbing.Count > 0 || Obj.grabbed);
        /// <summary>
        /// Starts at MaxValue so the first distance sample always counts as progress.
        /// </summary>
        private float _best = float.MaxValue;

        internal ActCarry(PetCarry.Cand c, PetCarry.Kind k, Vector3 stand, Vector3 drop)
        {
            Obj = c.Obj;
            _fetch = c.Stand;
            _routeLen = c.Route;
            _fetchFor = c.Obj.transform.position;
            _kind = k;
            _stand = stand;
            _drop = drop;
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        protected override void OnBegin()
        {
            Current = this;
            // End clears this only if it still points at this object, so a newer carry's setting
            // survives.
            PetFollower.CarryIgnore = Obj != null ? Obj.transform : null;
            if (_kind == PetCarry.Kind.Player)
            {
                Transform ot = F.OwnerTransform();
                // A hand-over aims for the spot beside the owner, not the stand it was given.
                if (ot != null) _stand = PetCarry.PlayerStand(ot);
            }
            // Check the way before anyone sees a fetch begin: an unreachable drop-off is
            // refused here instead of walking in and standing there forever.
            if (!FixStand(true))
            {
                Plugin.Log.LogInfo("Pet carry: no walkable route to the drop-off " + _stand.ToString("0.0") + ", not starting");
                // OnCarryStart is never called, and the first OnStep ends the act at once.
                _abort = true;
                _fail = "carry_stuck";
                Rejected = true;
                return;
            }
            F.Brain.OnCarryStart(PetCarry.NameOf(Obj));
        }

        /// <summary>Make sure the drop-off is something the pet can actually go to, measuring the
        /// way, and look for another stand near the drop-off (or near the owner) when there is
        /// none.</summary>
        private bool FixStand(bool lookAround)
        {
            NavMeshHit hit;
            // Snap the stand onto the navmesh within 3 m; a stand with no nearby mesh is kept as
            // is.
            if (NavMesh.SamplePosition(_stand, out hit, 3f, NavMesh.AllAreas)) _stand = hit.position;
            Vector3 f = F.transform.position;
            float len; bool complete;
            if (PetNav.Route(f, _stand, out len, out complete) && complete)
            {
                // When the drop spot is not in the open from the stand, ask for a better stand
                // near the drop spot before accepting this one. A drop at the player's feet is exempt.
                if (!lookAround || _kind == PetCarry.Kind.Player || PetNav.Open(_stand, _drop, 0.5f, 0.2f, 0.6f)) { _routeLen = len; return true; }
                Vector3 better; float betterLen;
                if (PetNav.FindStand(f, _drop, _stand, out better, out betterLen, 0.6f))
                { _stand = better; _routeLen = betterLen; return true; }
                // No better stand was found; the original one is still reachable, so it is
                // accepted.
                _routeLen = len; return true;
            }
            // No way to the stand: look for a reachable one near the drop-off, or near the owner
            // for a hand-over.
            Vector3 target = _drop;
            if (_kind == PetCarry.Kind.Player)
            {
                Transform ot = F.OwnerTransform();
                // A hand-over without an owner has nowhere to look, so it fails.
                if (ot == null) return false;
                target = ot.position;
            }
            Vector3 found; float foundLen;
            if (PetNav.FindStand(f, target, _stand, out found, out foundLen, 0.6f))
            { _stand = found; _routeLen = foundLen; return true; }
            return false;
        }

        protected override bool OnStep(float dt)
        {
            if (_abort) return false;
            _phaseT += dt; _total += dt;
            if (!PetCarry.Allowed) { if (F.Carrying) F.Brain.OnCarryAbort(); return false; }
            // A player carry may hand the item over directly once hauling: the object taken from
            // the pet counts as delivered.
            if (!Lost && _kind == PetCarry.Kind.Player && _phase >= 2 && Taken)
                return Give();
            // 150 s is the hard cap on the whole carry, across all phases.
            if (Lost || Taken || F.Vit.Down || F.Held || _total > 150f)
            {
                if (F.Carrying) F.Brain.OnCarryAbort();
                return false;
            }
            bool ok;
            if (_phase == 0) ok = Fetch(dt);
            else if (_phase == 1) ok = Lift();
            else if (_phase == 2) ok = Haul(dt);
            else if (_phase == 4) ok = Offer(dt);
            else ok = Put();
            // Only failures that set a reason are reported. Normal endings such as Put, Throw or
            // Give return false with _fail unset.
            if (!ok && _fail != null) F.Brain.OnCarryFail(_fail);
            return ok;
        }

        /// <summary>True while the distance to the spot is still shrinking. Three stalled samples
        /// nudge the pet loose; the third nudge gives up.</summary>
        private bool Progress(float distance)
        {
            // Samples once per second using Time.deltaTime. The step dt is not passed in here.
            _sampleT += Time.deltaTime;
            if (_sampleT < 1f) return true;
            _sampleT = 0f;
            // Each sample must beat the best distance by more than 0.3 m. Going from 10.0 to 9.8 m
            // counts as a stall.
            if (distance < _best - 0.3f) { _best = distance; _stall = 0f; return true; }
            // Three stalled samples cause one nudge, and three nudges give up. That is about 9 s
            // without real progress. The status text reports trouble once _stall reaches 2.
            if (++_stall < 3) return true;
            _stall = 0f; _strikes++;
            Plugin.Log.LogInfo("Pet carry: no progress (" + _strikes + "/3) in phase " + _phase + ", " + distance.ToString("0.0") + " m of route to go");
            F.Unstick();
            if (_strikes >= 3) { _fail = "carry_stuck"; return false; }
            return true;
        }

        /// <summary>Enter the next phase with the distance history cleared.</summary>
        private void NextPhase(int p)
        {
            _phase = p;
            _phaseT = 0f;
            _best = float.MaxValue;
            _stall = 0f;
            _sampleT = 0f;
            _strikes = 0;
            // 2 is above both re-check thresholds (0.5 s in Fetch, 1 s in Haul), so the new phase
            // checks its route on its first step.
            _checkT = 2f;
        }

        private bool Fetch(float dt)
        {
            Vector3 objPos = Obj.transform.position;
            // A player holding the item: stand off and ask once, and give up after a while.
            if (Obj.grabbed || Obj.playerGrabbing.Count > 0)
            {
                if (!_told)
                {
                    _told = true;
                    F.Brain.Say("carryheld", "carry_held", 3, 10f);
                }
                _waitT += dt;
                Dest = null; Speed = 0f;
                Transform ot = F.OwnerTransform();
                FaceAt = ot != null ? ot.position : objPos;
                // The owner has 20 s of continuous holding to let go. Releasing resets the wait.
                return _waitT <= 20f;
            }
            _waitT = 0f;
            // Re-measure the approach every half second, and look for a new stand when the way
            // is gone or the item has moved; two seconds without a way gives up.
            _checkT += dt;
            if (_checkT > 0.5f)
            {
                _checkT = 0f;
                Vector3 from = F.transform.position;
                // An item that moved more than 1.2 m since its stand was chosen needs a new stand.
                bool moved = Vector3.Distance(objPos, _fetchFor) > 1.2f;
                float len = 0f; bool complete = false;
                bool ok = PetNav.Route(from, _fetch, out len, out complete) && complete;
                if (!ok || moved)
                {
                    Vector3 found; float foundLen;
                    if (PetNav.FindStand(from, objPos, ok && !moved ? _fetch : objPos, out found, out foundLen, 0.6f))
                    { _fetch = found; _fetchFor = objPos; len = foundLen; ok = true; }
                    else ok = false;
                }
                if (ok) { _noRoute = 0f; _routeLen = len; }
                else
                {
                    // Each failed check adds 0.5, so four checks in a row without a route, about 2
                    // s, give up.
                    _noRoute += 0.5f;
                    if (_noRoute >= 2f)
                    { _fail = "carry_stuck"; Plugin.Log.LogInfo("Pet carry: lost the way to the item, giving up"); return false; }
                }
            }
            Dest = _fetch; FaceAt = objPos; Speed = 3.4f;
            float d = Vector3.Distance(Flat(F.transform.position), Flat(objPos));
            float standD = Vector3.Distance(Flat(F.transform.position), Flat(_fetch));
            // Lift when the item is within 1.05 m with a clear line to it, or when the pet has
            // reached the fetch stand.
            if ((d < 1.05f && PetNav.Open(F.transform.position, objPos, 0.5f, 0.2f, 0.4f)) || standD < 0.6f)
            { NextPhase(1); _liftFrom = objPos; Dest = null; Speed = 0f; F.Carrying = true; return true; }
            // Without a measured route, the stand distance plus 0.5 m caps the straight distance
            // to the item.
            return Progress(_routeLen > 0.5f ? _routeLen : Mathf.Min(d, standD + 0.5f));
        }

        private bool Lift()
        {
            // The lift takes 0.8 s, eased from where the item lay up to head height.
            float k = Mathf.Clamp01(_phaseT / 0.8f);
            Dest = null; Speed = 0f;
            CarryNet.Send(F, Obj, Vector3.Lerp(_liftFrom, Head, Mathf.SmoothStep(0f, 1f, k)), 1);
            if (k < 1f) return true;
            NextPhase(2);
            return true;
        }

        private bool Haul(float dt)
        {
            _checkT += dt;
            // Every second, re-check without looking around for a more open stand, so the haul
            // keeps its spot.
            if (_checkT > 1f)
            {
                _checkT = 0f;
                // Give up when there is no longer a way to the drop-off.
                if (!FixStand(false))
                { _fail = "carry_stuck"; Plugin.Log.LogInfo("Pet carry: no way to the drop-off, giving up"); return false; }
            }
            if (_kind == PetCarry.Kind.Player)
            {
                Transform t = F.OwnerTransform();
                if (t == null) return false;
                // The owner may have walked off: follow the spot beside them every half second.
                _standT += dt;
                if (_standT > 0.5f)
                {
                    _standT = 0f;
                    Vector3 want = PetCarry.PlayerStand(t);
                    // Only a real move of the goal resets the progress bookkeeping.
                    if (Vector3.Distance(want, _stand) > 1.5f) { _best = float.MaxValue; _checkT = 2f; }
                    _stand = want;
                }
            }
            Dest = _stand; FaceAt = _stand; Speed = 2.6f;
            // When the item falls behind or out of sight of the pet's head for a while, it is
            // snapped back.
            bool drifted = Vector3.Distance(Obj.transform.position, Head) > 2.2f
                || !PetNav.Open(Head, Obj.transform.position, 0f, 0f, 0.3f);
            // The item must stay adrift for more than 1.5 s in a row before it is snapped back.
            _lagT = drifted ? _lagT + dt : 0f;
            if (_lagT > 1.5f) { _lagT = 0f; CarryNet.Send(F, Obj, Head, 2); }
            else CarryNet.Send(F, Obj, Head, 1);
            float d = Vector3.Distance(Flat(F.transform.position), Flat(_stand));
            // Within 0.8 m of the stand, a hand-over turns into an offer and any other kind is put
            // down.
            if (d < 0.8f)
            {
                NextPhase(_kind == PetCarry.Kind.Player ? 4 : 3);
                _dropFrom = Head; Dest = null; Speed = 0f;
                return true;
            }
            return Progress(_routeLen > 0.5f ? _routeLen : d);
        }

        private bool Put()
        {
            Dest = null; Speed = 0f;
            float k = Mathf.Clamp01(_phaseT / 0.9f);
            // An idle-crew drop is set down 0.35 m above its drop point.
            Vector3 at = _kind == PetCarry.Kind.Idle ? _drop + Vector3.up * 0.35f : _drop;
            CarryNet.Send(F, Obj, Vector3.Lerp(_dropFrom, at, Mathf.SmoothStep(0f, 1f, k)), 1);
            if (k < 1f) return true;
            Release();
            // _quiet is set when Decide drops the item in place, since that outcome was already
            // announced.
            if (!_quiet) F.Brain.OnCarryDone(_kind, PetCarry.NameOf(Obj));
            // Tells End the item is already released.
            _done = true;
            return false;
        }

        /// <summary>Held out to a waiting owner at eye level: a pet too far off comes closer
        /// first, then stands and waits. After a while without the owner taking it, the pet
        /// decides what to do with it.</summary>
        private bool Offer(float dt)
        {
            Transform t = F.OwnerTransform();
            if (t == null) return false;
            CarryNet.Send(F, Obj, Head, 1);
            FaceAt = t.position;
            // An owner more than 4.5 m off is walked up to again, and the offer timer pauses
            // meanwhile.
            if (Vector3.Distance(Flat(F.transform.position), Flat(t.position)) > 4.5f)
            {
                _stand = PetCarry.PlayerStand(t);
                Dest = _stand; Speed = 3.2f;
                return true;
            }
            Dest = null; Speed = 0f;
            if (!_offerSaid) { _offerSaid = true; F.Brain.OnCarryOffer(); }
            _offerT += dt;
            // A nudge at 5 s, then a decision after 10 s of the owner standing within reach.
            if (!_nudged && _offerT > 5f) { _nudged = true; F.Brain.OnCarryWait(); }
            if (_offerT <= 10f) return true;
            return Decide();
        }

        /// <summary>The owner did not take it within the wait: smash it at the owner, throw it,
        /// carry it home to an idle crew, or drop it in place.</summary>
        private bool Decide()
        {
            // One roll picks the outcome: below 0.2 smash (only if enabled and the owner is
            // alive), below 0.4 throw, below 0.7 carry home, else drop. A smash roll that is not
            // allowed falls through to a throw.
            float dice = R.value;
            PetCarry.Kind home = PetCarry.Pick(Obj.transform.position, out Vector3 nStand, out Vector3 nDrop,
                PetCarry.Kind.None);
            if (dice < 0.2f && TuneConfig.CarrySmash.Value && F.Owner != null && !F.Owner.deadSet)
                return Smash();

            if (dice < 0.4f)
                return Throw();

            if (dice < 0.7f && home != PetCarry.Kind.None)
            {
                PetCarry.Kind keep = _kind;
                Vector3 kStand = _stand, kDrop = _drop;
                _kind = home; _stand = nStand; _drop = nDrop;
                // If the home drop-off has no route, the old target is restored and the roll falls
                // through to a drop.
                if (!FixStand(true)) { _kind = keep; _stand = kStand; _drop = kDrop; home = PetCarry.Kind.None; }
            }
            if (dice < 0.7f && home != PetCarry.Kind.None)
            {
                F.Brain.OnCarryOutcome("carry_self", Mood.Angry);
                // _kind is no longer Player, so reaching the new stand leads to a put-down, not
                // another offer.
                NextPhase(2);
                return true;
            }

            // Set down half a metre in front of the pet, starting 0.3 m up.
            _drop = F.transform.position + F.transform.forward * 0.5f + Vector3.up * 0.3f;
            _dropFrom = Head;
            _quiet = true;
            F.Brain.OnCarryOutcome("carry_ground", Mood.Sad);
            NextPhase(3);
            Dest = null; Speed = 0f;
            return true;
        }

        /// <summary>Throw the item away from the waiting owner.</summary>
        private bool Throw()
        {
            Transform t = F.OwnerTransform();
            Vector3 dir = t != null ? Flat(F.transform.position - t.position) : Vector3.zero;
            // Away from the owner; if the pet stands on the owner, forward is used instead.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : F.transform.forward;
            F.Carrying = false;
            // About 5.5 m/s outwards and 3 m/s upwards.
            CarryNet.Send(F, Obj, dir * 5.5f + Vector3.up * 3f, 3);
            F.Brain.OnCarryOutcome("carry_throw", Mood.Angry);
            _done = true;
            return false;
        }

        /// <summary>Hurl the item at the owner on a ballistic arc, its speed capped at 16 m/s.</summary>
        private bool Smash()
        {
            Transform t = F.OwnerTransform();
            if (t == null) return Throw();
            Vector3 from = Obj.transform.position;
            Vector3 tg = t.position + Vector3.up * 1f;
            Vector3 to = tg - from;
            // Flight time grows with distance at 12 m/s, clamped to 0.25–0.9 s. A 6 m shot takes
            // 0.5 s.
            float tt = Mathf.Clamp(to.magnitude / 12f, 0.25f, 0.9f);
            // Initial velocity that reaches the target after tt under gravity. For 6 m level at
            // 0.5 s: 12 m/s across plus about 2.45 m/s up.
            Vector3 v = to / tt - Physics.gravity * (0.5f * tt);
            // Long shots that hit the 16 m/s cap no longer follow the computed arc and fall short.
            v = Vector3.ClampMagnitude(v, 16f);
            F.Carrying = false;
            CarryNet.Send(F, Obj, v, 3);
            F.Brain.OnCarryOutcome("carry_smash", Mood.Angry);
            _done = true;
            return false;
        }

        private bool Give()
        { Release(); F.Brain.OnCarryOutcome("carry_given", Mood.Proud); _done = true; return false; }

        private void Release()
        {
            // Guarded by Carrying, so releasing twice sends nothing the second time.
            if (!F.Carrying) return;
            F.Carrying = false;
            if (Obj != null) CarryNet.Send(F, Obj, Obj.transform.position, 0);
        }

        internal override void End()
        {
            // Any carry ended early, by abort or failure, lets go of the item here.
            if (!_done) Release();
            if (Current == this) Current = null;
            if (Obj != null && PetFollower.CarryIgnore == Obj.transform) PetFollower.CarryIgnore = null;
        }
    }
}
