/*
 * Watches what happens around the owner five times a second and turns it into calls on the pet's
 * brain, mood and acts. Update runs only while the owner is alive and enabled and a brain exists,
 * then runs the loot, attack and chase checks in that order on each 0.2 s tick. Loot follows one
 * valuable the owner grabbed and reports drops in its value. Attacks compares each spawned enemy's
 * health with the previous tick, and Chased looks for enemies hunting the owner. The attack and
 * chase cooldowns drop by 0.2 per tick, so they only run down while those checks run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// Pet half: things that happen around the owner. Damage to the loot they hold,
    /// enemies they hurt nearby, and enemies chasing them.
    /// </summary>
    internal sealed class PetReact : MonoBehaviour
    {
        internal PetFollower F;

        /// <summary>
        /// Last seen health per enemy instance id; the code only adds and overwrites entries, so an
        /// enemy seen again later is compared against its old value.
        /// </summary>
        private readonly Dictionary<int, int> _hp = new Dictionary<int, int>();

        private ValuableObject _held;
        /// <summary>
        /// _heldValue is the baseline that losses are measured from, and _heldAt is the last time
        /// the item was in hand.
        /// </summary>
        private float _heldValue, _heldAt;
        private float _tickAt, _atkCool, _chaseCool;

        private void Update()
        {
            if (F == null || F.Brain == null || F.Owner == null || F.Owner.deadSet || F.Owner.isDisabled) return;
            if (Time.time < _tickAt) return;
            _tickAt = Time.time + 0.2f;
            Loot();
            Attacks();
            Chased();
        }

        private void Loot()
        {
            var g = F.Owner.physGrabber;
            var cur = g != null && g.grabbed && g.grabbedPhysGrabObject != null
                ? g.grabbedPhysGrabObject.GetComponent<ValuableObject>() : null;
            // A newly grabbed valuable replaces the tracked one and resets the baseline to its
            // current value; 45% of the time the pet also glances over.
            if (cur != null && cur != _held)
            {
                _held = cur;
                _heldValue = cur.dollarValueCurrent;
                _heldAt = Time.time;
                if (Random.value < 0.45f)
                {
                    F.Glance(Random.Range(1.5f, 3f));
                    F.Brain.OnHeldLook();
                }
            }
            // A plain reference test: the engine's == calls a destroyed item null, and that one
            // still has its loss to report below.
            if ((object)_held == null) return;
            // Tracking stops once the item has been out of hand for over 6 s; while it is held,
            // _heldAt keeps refreshing so the clock only starts on release.
            if (cur != _held && Time.time - _heldAt > 6f) { _held = null; return; }
            if (cur == _held) _heldAt = Time.time; // mid-damage or across a dolly
            bool gone = _held.Equals(null) || !_held.gameObject.activeInHierarchy;
            float now = gone ? 0f : _held.dollarValueCurrent;
            float loss = _heldValue - now;
            // A drop above 8% of the baseline is reported, for example baseline 1000 and now 900
            // gives loss 100 > 80, while now 350 ≤ 400 counts as broken. The baseline then moves
            // to the new value, so the next report measures from there.
            if (_heldValue > 0f && loss > _heldValue * 0.08f)
            {
                bool broken = gone || now <= _heldValue * 0.4f;
                F.Brain.OnLootDamage(broken, loss, _heldValue);
                _heldValue = now;
                if (broken) _held = null;
            }
        }

        private void Attacks()
        {
            _atkCool -= 0.2f;

            // an enemy losing health close to the owner counts as the owner attacking it
            if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null) return;

            foreach (var e in EnemyDirector.instance.enemiesSpawned)
            {
                if (e == null || !e.Spawned || e.Enemy == null || e.Enemy.Health == null) continue;
                int id = e.GetInstanceID();
                int hp = e.Enemy.Health.healthCurrent;
                int last;
                bool seen = _hp.TryGetValue(id, out last);
                // Health is stored before the checks below, so every enemy's baseline updates each
                // tick, even during the cooldown.
                _hp[id] = hp;

                var center = e.Enemy.CenterTransform != null ? e.Enemy.CenterTransform : e.Enemy.transform;
                // A first sighting, unchanged or rising health, or an active cooldown all skip;
                // one cooldown covers every enemy, so at most one attack event fires per 7 s.
                if (!seen || hp >= last || _atkCool > 0f) continue;
                if (Vector3.Distance(center.position, F.Owner.transform.position) >= 9f) continue;

                _atkCool = 7f; // keeps gaps between events
                F.Brain.OnOwnerAttack(Names.Enemy(e), e.Enemy.Health.dead || hp <= 0);
                F.Feel(e.Enemy.Health.dead ? Mood.Excited : Mood.Angry, 3f);
            }
        }

        private void Chased()
        {
            _chaseCool -= 0.2f;
            if (_chaseCool > 0f || EnemyDirector.instance == null ||
                EnemyDirector.instance.enemiesSpawned == null) return;
            foreach (var e in EnemyDirector.instance.enemiesSpawned)
            {
                if (e == null || !e.Spawned || e.Enemy == null || e.Enemy.TargetPlayerAvatar != F.Owner) continue;
                var st = e.Enemy.CurrentState;
                var center = e.Enemy.CenterTransform != null ? e.Enemy.CenterTransform : e.Enemy.transform;
                if (st != EnemyState.Chase && st != EnemyState.ChaseBegin) continue;
                if (Vector3.Distance(center.position, F.Owner.transform.position) >= 12f) continue;
                // The first enemy chasing the owner within 12 units sets an 18 s cooldown and ends
                // the scan. It then rolls: 30% flee away from it, else 45% panic (about 31.5%
                // overall), else a scared mood. If the pet is already acting, both acts are
                // skipped and it just gets scared.
                _chaseCool = 18f;
                if (Random.value < 0.3f && !F.Acting)
                {
                    F.Brain.OnAbandon();
                    F.StartAct(new ActFlee(center.position, Random.Range(9f, 16f)));
                    return;
                }
                if (Random.value < 0.45f && !F.Acting)
                {
                    F.Brain.OnChased(Names.Enemy(e));
                    F.StartAct(new ActPanic());
                    return;
                }
                F.Brain.OnChased(Names.Enemy(e));
                F.Feel(Mood.Scared, 4f);
                return;
            }
        }
    }
}
