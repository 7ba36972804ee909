/*
 * Handles the owner's direct dealings with the pet each frame: pat key presses, grabbing
 * valuables, taking damage, and random idle antics. Update runs these four only while the owner is
 * alive and enabled and the brain exists. Pat sets the _armT timer, which LateUpdate counts down
 * while it turns the owner's right arm toward the pet's head. Each reaction keeps its own cooldown
 * in game time.
 */
using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// Pet half: interacting with you. Patting: keycode (press while looking at it),
    /// repeated within ~25s counts up. Also reacts to loot you pick up, to you getting
    /// hurt, and starts idle antics now and then.
    /// </summary>
    internal sealed class PetSocial : MonoBehaviour
    {
        internal PetFollower F;

        /// <summary>
        /// Pat and quirk cooldowns hold absolute times, while hit and held count down by the frame
        /// time; _patWindow holds the time of the last pat.
        /// </summary>
        private float _patCool, _patWindow, _hitCool;
        private float _quirkAt;
        private int _pats;
        private int _lastHp = -1;
        private float _heldCool;
        private int _heldId;

        private void Update()
        {
            if (F == null || F.Owner == null || F.Brain == null || F.Owner.deadSet || F.Owner.isDisabled) return;
            Pat();
            Held();
            OwnerHit();
            Quirk();
        }

        private void Pat()
        {
            if (Plugin.PatKey.Value == KeyCode.None || !Input.GetKeyDown(Plugin.PatKey.Value)) return;
            if (Time.time < _patCool || F.Held || PetMenu.Open || PetChatBar.Open) return;
            var cam = Camera.main;
            if (cam == null) return;
            // The aim point is 0.8 above the pet's origin, and a pat only counts within 3 units
            // and 28 degrees of the camera's forward.
            Vector3 to = F.transform.position + Vector3.up * 0.8f * Mathf.Max(0.5f, 1f) - cam.transform.position;
            if (to.magnitude > 3f || Vector3.Angle(cam.transform.forward, to) > 28f) return;
            // A pat more than 25 s after the previous one restarts the count at 1; pats at 0, 10
            // and 40 s give counts 1, 2 and 1.
            _pats = Time.time - _patWindow > 25f ? 1 : _pats + 1;
            _patWindow = Time.time;
            _patCool = Time.time + 0.6f;
            F.Pat(_pats);
            F.Brain.OnPat(_pats);
            // Starts the 1.4 s arm pose that LateUpdate plays out.
            _armT = 1.4f;
        }

        // your own hand to the top of the pet's head, with a little rubbing motion.
        // fades in and out so the arm doesn't snap.
        private float _armT;
        private void LateUpdate()
        {
            if (_armT <= 0f || F == null || F.Owner == null) return;
            _armT -= Time.deltaTime;

            var arm = F.Owner.playerAvatarVisuals != null
                ? F.Owner.playerAvatarVisuals.playerAvatarRightArm : null;
            var cam = Camera.main;
            if (arm == null || arm.rightArmParentTransform == null || cam == null) return;

            arm.GrabberPoseOverride(0.15f);

            // Weight ramps in over the first 0.25 s and out over the last 0.3 s: at _armT 1.3 it
            // is 0.1/0.25 = 0.4, at 0.15 it is 0.15/0.3 = 0.5, and it is 1 in between.
            float weight = Mathf.Clamp01(Mathf.Min((1.4f - _armT) / 0.25f, _armT / 0.3f));
            Vector3 target = F.transform.position + Vector3.up * 0.8f * Mathf.Max(0.5f, 1f);
            target += cam.transform.right * Mathf.Sin(Time.time * 9f) * 0.08f
                    + Vector3.up * Mathf.Sin(Time.time * 18f) * 0.02f;

            Transform bone = arm.rightArmParentTransform;
            // LookAt overwrites the rotation, so the previous local rotation is kept and blended
            // toward the aim by weight.
            Quaternion rest = bone.localRotation;
            bone.LookAt(target);
            bone.localRotation = Quaternion.Slerp(rest, bone.localRotation, weight);

            // stretch the arm a little when the head is further away
            float gap = Mathf.Clamp01((Vector3.Distance(cam.transform.position, target) - 0.8f) / 2f);
            // A target 1.8 from the camera gives gap 0.5 and reach 0.25, so the bone's z scale is
            // 1.25 at full weight.
            float reach = gap * 0.5f;
            bone.localScale = new Vector3(1f, 1f, 1f + reach * weight);
        }

        private void Held()
        {
            _heldCool -= Time.deltaTime;
            var p = F.Owner.physGrabber;
            if (_heldCool > 0f || p == null || !p.grabbed || p.grabbedPhysGrabObject == null) return;
            var v = p.grabbedPhysGrabObject.GetComponent<ValuableObject>();
            // Only valuables with a set value count, and the same item twice in a row is ignored.
            // The 12 s cooldown starts even if the brain declines; the mood changes only when it
            // accepts, to Excited at 3000 or more.
            if (v == null || !v.dollarValueSet || v.GetInstanceID() == _heldId) return;
            _heldId = v.GetInstanceID();
            _heldCool = 12f;
            if (F.Brain.OnHeld(v.dollarValueCurrent))
                F.Feel(v.dollarValueCurrent >= 3000f ? Mood.Excited : Mood.Happy, 4f);
        }

        private void OwnerHit()
        {
            _hitCool -= Time.deltaTime;
            var ph = F.Owner.playerHealth;
            if (ph == null) return;
            int now = ph.health;
            // The first read only seeds _lastHp, and a drop counts only while health stays above
            // zero. Health is recorded every frame, so damage taken during the 9 s cooldown is
            // never reported later.
            bool hurt = _lastHp >= 0 && now < _lastHp && now > 0;
            _lastHp = now;
            if (!hurt || _hitCool > 0f) return;
            _hitCool = 9f;
            string enemy;
            var at = NearestEnemy(out enemy);
            // With no enemy closer than 14 units the hit gets no reaction, though the cooldown is
            // already spent.
            if (!at.HasValue) return;
            // One roll picks the reaction: below 0.2 the pet flees when free; otherwise below 0.55
            // gives kind 0 with anger, below 0.8 kind 1, and the rest kind 2, both scared.
            float r = Random.value;
            if (r < 0.2f && !F.Acting)
            {
                F.Brain.OnAbandon();
                F.StartAct(new ActFlee(at.Value, Random.Range(8f, 14f)));
                return;
            }
            F.Brain.OnOwnerHit(enemy, r < 0.55f ? 0 : r < 0.8f ? 1 : 2);
            F.Feel(r < 0.55f ? Mood.Angry : Mood.Scared, 5f);
        }

        private Vector3? NearestEnemy(out string name)
        {
            name = null;
            Vector3? best = null;
            // Starting at 14 limits the search to enemies nearer than that; null comes back when
            // there are none.
            float bestDist = 14f;
            if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null) return null;
            foreach (var e in EnemyDirector.instance.enemiesSpawned)
            {
                if (e == null || !e.Spawned || e.Enemy == null) continue;
                var center = e.Enemy.CenterTransform != null ? e.Enemy.CenterTransform : e.Enemy.transform;
                float d = Vector3.Distance(center.position, F.Owner.transform.position);
                if (d < bestDist) { bestDist = d; best = center.position; name = Names.Enemy(e); }
            }
            return best;
        }

        // ActChance divides the delay between moments; below 1 it also rolls
        // whether this moment happens at all.
        private void Quirk()
        {
            if (Time.time < _quirkAt || F.Acting || F.Busy || F.Alerting || F.Vit.Down) return;
            // With ActChance 0.5 the gap is 6–18 s and half the moments go ahead; values under
            // 0.05 are raised to 0.05. The next time is set before the roll, so a skipped moment
            // still waits.
            float rate = Mathf.Max(0.05f, TuneConfig.ActChance.Value);
            _quirkAt = Time.time + Random.Range(3f, 9f) / rate;
            if (rate < 1f && Random.value > rate) return;
            // the model gets first call when it's wired; when it doesn't take the moment, the rule-based moments run.
            if (AiConfig.Ready && F.Ai != null && F.Ai.Event("idle", "nothing is happening, do whatever you feel like"))
            {
                _quirkAt = Time.time + Random.Range(25f, 45f) / rate;
                return;
            }
            // Cart, carry, talk and stare are tried in order, and the first that starts ends the
            // chain. Otherwise the roll picks zoomies 6%, hops 5%, spaz 5%, climb 6%, spin 6%,
            // roll-run 6%, calling the owner 4%, and roaming for the remaining 62%.
            if (F.Brain.TryCart()) return;
            if (F.Brain.TryCarry()) return;
            if (F.Talk != null && F.Talk.TryStart()) return;
            if (F.Brain.TryStare()) return;
            float r = Random.value;
            if (r < 0.06f) F.StartAct(new ActZoomies());
            else if (r < 0.11f) F.StartAct(new ActHops());
            else if (r < 0.16f) F.StartAct(new ActSpaz());
            else if (r < 0.22f) F.StartAct(new ActClimb());
            else if (r < 0.28f) { F.StartAct(new ActSpin()); F.Brain.Say("spin", "bored_spin", 1, 20f); }
            else if (r < 0.34f) { F.StartAct(new ActRollRun()); F.Brain.Say("rollrun", "roll_run", 1, 20f); }
            else if (r < 0.38f) { F.Brain.CallOwner(); F.Glance(2f); }
            else F.StartAct(new ActRoam());
        }
    }
}
