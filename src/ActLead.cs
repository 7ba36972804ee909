/*
 * Each step first requires the owner, the round director and finished extraction points, and gives
 * up after 300 seconds. The act ends once the owner is within 7 units of the truck. Otherwise one
 * of three modes runs: a pet rolled scared trails behind the owner; a fetching pet runs back until
 * within 3.2 units; a normal pet walks toward the truck, stopping between 10 and 18 units and
 * switching to fetching past 18. _say and _wait time the spoken lines.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PetCompanion
{
    // Head off for the truck with the owner trailing behind. Walks slower the
    // further back they are, stops to wait when they fall well behind, and
    // runs back to fetch them if they get lost. A scared pet instead hangs
    // back behind the owner.
    internal sealed class ActLead : PetAct
    {
        private readonly Vector3 _truck;
        private readonly bool _scared;
        private bool _fetching;
        private float _say;
        private float _wait;

        /// <summary>
        /// The scared roll happens once in the constructor, so about one lead in four stays scared
        /// for the whole act.
        /// </summary>
        internal ActLead(Vector3 truck)
        { _truck = truck; _scared = Random.value < 0.25f; }

        protected override void OnBegin()
        {
            F.Feel(_scared ? Mood.Scared : Mood.Excited, 6f);
            F.Brain?.Say("lead", _scared ? "lead_scared" : "lead_start", 3, 0f);
            // _say holds the T at which the next repeat line may play, so the first repeat comes
            // no sooner than 8 seconds in.
            _say = 8f;
        }

        protected override bool OnStep(float dt)
        {
            RoundDirector rd = RoundDirector.instance;
            Transform o = F.OwnerTransform();
            if (o == null || rd == null || !rd.allExtractionPointsCompleted || T > 300f) return false;
            Vector3 pos = F.transform.position;
            float dist = Flat(o.position - pos).magnitude;
            // Arrival is judged by the owner's distance to the truck, not the pet's, so a pet that
            // runs ahead does not end the act early.
            if (Flat(_truck - o.position).magnitude < 7f)
            {
                F.Feel(Mood.Happy, 4f);
                F.Brain?.Say("lead", "lead_arrive", 2, 0f);
                return false;
            }

            if (_scared)
            {
                // Hang back behind the owner and watch them.
                Vector3 goal = o.position + Flat(o.position - _truck).normalized * 2f;
                // The goal is 2 units behind the owner on the side facing away from the truck. The
                // 7-unit arrival check above means the owner is never on top of the truck here, so
                // that direction is never zero.
                Dest = goal;
                Speed = Flat(goal - pos).magnitude > 0.9f ? 6f : 0f;
                // The pet faces the owner only while stopped, and its heading is left free while
                // it moves.
                FaceAt = Speed > 0f ? (Vector3?)null : o.position;
                if (T >= _say) { _say = T + Random.Range(12f, 20f); F.Brain?.Say("lead", "lead_scared", 2, 0f); }
                return true;
            }

            if (_fetching)
            {
                Dest = o.position;
                Speed = 7.5f;
                FaceAt = null;
                if (dist < 3.2f)
                {
                    _fetching = false;
                    // Pushing _say 6 seconds ahead keeps the walking line from playing right on
                    // top of the line Fetched speaks.
                    _say = T + 6f;
                    Fetched();
                }
                return true;
            }

            // Once fetching starts, it stays on until the owner is within 3.2 units, so a pet that
            // ran back does not turn round again at 17 units.
            if (dist > 18f)
            {
                // Lost them — run back for a bit.
                _fetching = true;
                F.Feel(Mood.Worried, 5f);
                return true;
            }

            Dest = _truck;
            FaceAt = null;
            // Between 10 and 18 units the pet stops and faces the owner, and after each 4 seconds
            // of waiting it urges them on. _wait resets as soon as they close to 10 or less.
            if (dist > 10f) { Speed = 0f; FaceAt = o.position; _wait += dt; if (_wait > 4f) { _wait = 0f; F.Brain?.Say("leadwait", "lead_urge", 2, 0f); } return true; }
            _wait = 0f;
            // Example: at 4 units or less the pace is 5.5; at 7 units the lerp factor is 0.5,
            // giving 3.65; at 10 units it is 1.8.
            Speed = Mathf.Lerp(5.5f, 1.8f, Mathf.Clamp01((dist - 4f) / 6f));
            if (T >= _say) { _say = T + Random.Range(14f, 24f); F.Brain?.Say("lead", "lead_start", 1, 0f); }
            return true;
        }

        void Fetched()
        {
            PlayerAvatar o = F.Owner;
            // Health fraction of the owner; a missing player, missing health or zero max health
            // counts as full health, which also avoids dividing by zero.
            float hp = o != null && o.playerHealth != null && o.playerHealth.maxHealth > 0 ? (float)o.playerHealth.health / o.playerHealth.maxHealth : 1f;
            float r = Random.value;
            string line; Mood m;
            // Example: at 30% health, r 0.4 gives the comfort line and r 0.7 the annoyed one; at
            // full health, r 0.3 gives the urge line.
            if (hp < 0.5f && r < 0.6f) { line = "lead_comfort"; m = Mood.Worried; }
            else if (r < 0.5f) { line = "lead_urge"; m = Mood.Excited; }
            else { line = "lead_annoyed"; m = Mood.Angry; }
            F.Feel(m, 4f);
            F.Brain?.Say("leadwait", line, 3, 0f);
        }
    }
}
