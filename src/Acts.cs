/*
 * Holds four acts. ActStare closes to 2.3 units of a player and stares for 5 to 9 seconds.
 * ActMonsterPlay approaches an enemy, then switches among circling, following and hopping every 4
 * to 8 seconds. Its End override reacts differently when the enemy started chasing. ActPanic and
 * ActZoomies are short timed runs: random bursts that change direction often, and a tight circle
 * around the owner.
 */
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace PetCompanion
{
    // Walk up to a player and stare at them for a few seconds, saying
    // something once after a short look.
    internal sealed class ActStare : PetAct
    {
        private readonly PlayerAvatar _p;
        private bool _said;
        private float _stareT;
        private readonly float _for = Random.Range(5f, 9f);

        internal ActStare(PlayerAvatar p) { _p = p; }

        protected override bool OnStep(float dt)
        {
            // Stops as soon as the player is missing, dead or disabled.
            if (_p == null || _p.deadSet || _p.isDisabled) return false;
            if (F.Vit.Down || F.Held || F.Alerting || T > 30f) return false;
            Vector3 pp = _p.transform.position;
            FaceAt = pp;
            Vector3 off = F.transform.position - pp;
            off.y = 0f;
            // _stareT grows only while within 2.3 units, so time spent walking up does not count
            // toward the stare length; the 30-second cap on T still bounds the whole act.
            if (off.magnitude > 2.3f) { Dest = pp; Speed = 3f; return true; }
            Dest = null;
            Speed = 0f;
            _stareT += dt;
            if (!_said && _stareT > 1.4f) { _said = true; F.Brain.OnStare(_p); }
            return _stareT < _for;
        }
    }

    // Play near a friendly monster: run up, greet it by name, then circle,
    // follow or hop about beside it. Leaves when it starts chasing (scared)
    // or after a while.
    internal sealed class ActMonsterPlay : PetAct
    {
        private const float Gap = 3.4f;
        private readonly EnemyParent _ep;
        private readonly float _len;
        private int _mode; // 0 circle, 1 follow, 2 jump-about
        private float _modeT, _modeFor;
        private float _ang;
        private float _jumpAt;
        private float _chatAt;
        private bool _scared;
        private bool _arrived;
        /// <summary>
        /// Stays "?" until OnBegin fills in the enemy's name.
        /// </summary>
        private string _name = "?";

        internal ActMonsterPlay(EnemyParent ep){ _ep = ep; _len = Random.Range(16f, 30f); }

        protected override void OnBegin()
        {
            _name = Names.Enemy(_ep);
            F.Feel(Mood.Excited, 5f);
            // The say key carries the enemy's instance ID, so each monster gets its own greeting
            // key.
            F.Brain?.Say("monhi" + _ep.GetInstanceID(), "mon_hi", 2, 0f, _name);
            _chatAt = 6f;
        }

        protected override bool OnStep(float dt)
        {
            Transform o = F.OwnerTransform();
            if (o == null || F.Alerting || PetBrain.IsDead(_ep) || T > _len) return false;
            // _scared is read by End to choose the fleeing reaction.
            if (PetBrain.IsChasing(_ep)) { _scared = true; return false; }
            Vector3 c = _ep.Enemy.CenterTransform != null ? _ep.Enemy.CenterTransform.position : _ep.Enemy.transform.position;
            Vector3 outward = Flat(F.transform.position - c);
            float d = outward.magnitude;
            // Leaves when the pet is more than 22 units from the monster, or, when Plugin.Roam is
            // off, when the monster is more than 24 units from the owner.
            if (d > 22f || (!Plugin.Roam && Flat(o.position - c).magnitude > 24f)) return false;
            // A pet standing on the monster's centre falls back to world forward as its direction.
            Vector3 dir = d > 0.01f ? outward / d : Vector3.forward;
            FaceAt = c;
            if (!_arrived)
            {
                Dest = c + dir * Gap;
                Speed = Gap;
                // Arrival counts within 4.6 units. The angle starts from the pet's current
                // bearing, so circling begins where it stands.
                if (d < Gap + 1.2f) { _arrived = true; _ang = Mathf.Atan2(dir.z, dir.x); PickMode(); }
                return true;
            }
            _modeT += dt;
            if (_modeT > _modeFor) PickMode();
            switch (_mode)
            {
                case 0: // circle
                    // At 1.7 radians per second a full lap takes about 3.7 seconds.
                    _ang += 1.7f * dt;
                    Dest = c + new Vector3(Mathf.Cos(_ang), 0f, Mathf.Sin(_ang)) * Gap;
                    Speed = 4.4f;
                    break;
                case 1: // follow
                    // Follow keeps _ang on the current bearing, so a switch to circling carries on
                    // from where the pet is.
                    _ang = Mathf.Atan2(dir.z, dir.x);
                    Dest = c + dir * Gap;
                    // Example: at d 5 the speed is 2.4 + 1.6 × 1.6 = 4.96; at d 7 it would be 8.16
                    // and clamps to 6.5; within 3.7 units the pet stops.
                    Speed = Mathf.Clamp(2.4f + (d - Gap) * 1.6f, 0f, 6.5f);
                    if (d < Gap + 0.3f) Speed = 0f;
                    break;
                default: // jump about
                    // Repositions only when closer than 2.6 units; otherwise it stands still and
                    // hops.
                    Dest = d < Gap - 0.8f ? c + dir * Gap : (Vector3?)null;
                    Speed = Dest != null ? 3f : 0f;
                    if (T > _jumpAt) { _jumpAt = T + Random.Range(2.5f, 5f); F.Jump(0.55f); }
                    break;
            }
            // Follow mode uses its own line; the other modes share the chat line.
            if (T > _chatAt) { _chatAt = T + Random.Range(5f, 9f); F.Brain?.Say("monchat" + _ep.GetInstanceID(), _mode == 1 ? "mon_follow" : "mon_chat", 1, 0f, _name); }
            return true;
        }

        private void PickMode()
        {
            // The int overload excludes 3, giving modes 0, 1 or 2.
            _mode = Random.Range(0, 3);
            _modeT = 0f;
            _modeFor = Random.Range(4f, 8f);
        }

        internal override void End()
        {
            // A chase-driven exit makes the pet scared and alerted for 4 seconds. A calm exit
            // after arriving says goodbye 70% of the time, and one that never arrived says
            // nothing.
            if (_scared)
            {
                F.Feel(Mood.Scared, 5f);
                F.Brain?.Say("monflee", "mon_flee", 3, 0f, _name);
                F.Alert(4f);
            }
            else if (_arrived && Random.value < 0.7f)
            {
                F.Feel(Mood.Happy, 4f);
                F.Brain?.Say("monbye", "mon_bye", 1, 0f, _name);
            }
        }
    }

    // Run about in random bursts for a few seconds, babbling and hopping
    // now and then.
    internal sealed class ActPanic : PetAct
    {
        private readonly float _len = Random.Range(5f, 8f);
        private Vector3 _goal;
        private float _redirect;
        private float _babble;

        protected override void OnBegin() { F.Feel(Mood.Scared, _len + 2f); }

        protected override bool OnStep(float dt)
        {
            // Every 0.5 to 1.2 seconds a new goal is picked 3 to 7 units off in a random
            // direction.
            if (T >= _redirect)
            {
                _redirect = T + Random.Range(0.5f, 1.2f);
                Vector3 v = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                _goal = F.transform.position + v * Random.Range(3f, 7f);
            }
            Dest = _goal;
            Speed = 8f;
            FaceAt = null;
            if (T >= _babble && F.Brain != null) { F.Brain.Say("babble", "panic_babble", 2, 0f); _babble = T + 2.2f; }
            // The 2% chance is per step, so hop frequency follows how often OnStep runs.
            if (Random.value < 0.02f) F.Jump(0.6f);
            return T < _len;
        }
    }

    // Run fast circles around the owner for a few seconds.
    internal sealed class ActZoomies : PetAct
    {
        private float _ang;
        private Vector3 _center;

        protected override void OnBegin()
        {
            Transform o = F.OwnerTransform();
            _center = o != null ? o.position : F.transform.position;
            Vector3 v = Flat(F.transform.position - _center);
            // Starting from the pet's current bearing lets it join the circle at the nearest
            // point; a pet on the centre starts at angle 0.
            _ang = v.sqrMagnitude > 0.01f ? Mathf.Atan2(v.z, v.x) : 0f;
            F.Feel(Mood.Excited, 5f);
        }

        protected override bool OnStep(float dt)
        {
            Transform o = F.OwnerTransform();
            if (o == null || T > 5f) return false;
            _center = o.position;
            // At 3.2 radians per second on a 2.4-unit radius, a lap takes about 2 seconds and
            // covers about 7.7 units per second.
            _ang += 3.2f * dt;
            const float r = 2.4f;
            Dest = _center + new Vector3(Mathf.Cos(_ang), 0f, Mathf.Sin(_ang)) * r;
            Speed = 7f;
            return true;
        }
    }
}
