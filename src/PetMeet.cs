/*
 * Runs a quarter-second tick on the owner's machine that counts down one cooldown per kind of
 * reaction, then checks in fixed order whether the owner just began tumbling, another owner's pet
 * is within 9m, another living player is within 6m, or a spawned enemy sits 8 to 22m away. Each
 * check reacts through the shared PetFollower with mood, speech, look-at or an act, then resets
 * its own cooldown to a random span. Cooldowns keep draining while the pet is down or held. The
 * tumble check still runs while the pet is acting or busy; the other three do not.
 */
using UnityEngine;

namespace PetCompanion
{
    // Small events the pet visibly reacts to: the owner starting to tumble, other players'
    // pets and other players close by, and enemies at a safe distance.
    internal sealed class PetMeet : MonoBehaviour
    {
        internal PetFollower F;

        /// <summary>
        /// Starting values delay the first social reactions after spawn; with ActChance at 1 the
        /// first pet reaction waits 20s.
        /// </summary>
        private float _petCool = 20f;
        private float _playerCool = 30f;
        private float _tauntCool = 25f;
        private bool _ownerTumbling;
        private float _tumbleCool;
        private float _tickAt;
        private void Update()
        {
            if (F == null || F.Brain == null || F.Owner == null || !F.Owner.isLocal || Time.unscaledTime < _tickAt) return;
            _tickAt = Time.unscaledTime + 0.25f; // no need to check every frame
            // the act chance setting scales how fast the social cooldowns run out
            var k = Mathf.Max(0.05f, TuneConfig.ActChance.Value);
            // The tumble cooldown is not scaled by the setting. With ActChance 0.5 the others
            // drain at half speed, so a 40s pet cooldown lasts 80s; the 0.05 floor keeps them
            // draining at zero or negative settings.
            _tumbleCool -= 0.25f;
            _petCool -= 0.25f * k;
            _playerCool -= 0.25f * k;
            _tauntCool -= 0.25f * k;
            if (F.Vit.Down || F.Held) return; // knocked out or held: no reactions
            OwnerTumble();
            if (F.Acting || F.Busy) return;
            OtherPet();
            OtherPlayer();
            Taunt();
        }

        private void OwnerTumble()
        {
            // react only at the moment the owner starts tumbling
            var now = F.Owner.tumble != null && F.Owner.tumble.isTumbling;
            // The stored flag updates even while the cooldown blocks, so a tumble that began
            // during the cooldown never triggers later.
            var began = now && !_ownerTumbling;
            _ownerTumbling = now;
            if (!began || _tumbleCool > 0f) return;
            _tumbleCool = 6f;
            // Splits as 35% laugh, 20% worry, 25% join and 20% mock.
            var roll = Random.value;
            if (roll < 0.35f) { F.Feel(Mood.Happy, 4f); F.Brain.Say("otumble", "otumble_laugh", 2); }
            else if (roll < 0.55f) { F.Feel(Mood.Worried, 4f); F.Brain.Say("otumble", "otumble_worry", 2); F.GoLook(F.Owner.transform.position, 2.5f, 1.8f); }
            else if (roll < 0.8f) { F.Feel(Mood.Excited, 4f); F.Celebrate(); F.Brain.Say("otumble", "otumble_join", 2); }
            else { F.Feel(Mood.Proud, 4f); F.Brain.Say("otumble", "otumble_mock", 2); }
        }

        private void OtherPet()
        {
            if (_petCool > 0f) return;
            foreach (var other in Plugin.AllPets)
            {
                // Skips every pet of the same owner, not only this one.
                if (other == null || other == F || other.Owner == null || other.Owner == F.Owner) continue;
                if (Vector3.Distance(other.transform.position, F.transform.position) > 9f) continue;
                var who = other.Owner.playerName ?? "?";
                // greet, tease or start playing around the other pet
                _petCool = Random.Range(40f, 70f);
                var roll = Random.value;
                if (roll < 0.4f)
                    F.GoLook(other.transform.position, 3f, 1.4f, () => F.Brain.Say("pmeet", "pet_greet", 2, 0f, who));
                else if (roll < 0.7f)
                    F.GoLook(other.transform.position, 3f, 1.4f, () => F.Brain.Say("pmeet", "pet_tease", 2, 0f, who));
                else
                {
                    // A copy of the position, so the deferred act circles where the other pet
                    // stood when this was decided.
                    var spot = other.transform.position;
                    // Rechecked in the callback because an act may have started during the
                    // look-at.
                    F.GoLook(spot, 1.5f, 1.8f, () => { if (!F.Acting) F.StartAct(new ActCircleShout(spot, 5f, "pet_play")); });
                }
                return;
            }
        }

        // another living player nearby: greet or tease them
        private void OtherPlayer()
        {
            if (_playerCool > 0f) return;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (p == null || p == F.Owner || p.isDisabled || p.deadSet) continue;
                if (Vector3.Distance(p.transform.position, F.transform.position) > 6f) continue;
                var who = p.playerName ?? "?";
                _playerCool = Random.Range(45f, 80f);
                // Decided now and captured, giving 40% tease and 60% greet.
                var tease = Random.value < 0.4f;
                F.GoLook(p.transform.position, 3f, 1.3f, () => F.Brain.Say("pplayer", tease ? "player_tease" : "player_greet", 2, 0f, who));
                return;
            }
        }

        // taunt a spawned enemy that is neither too close nor too far
        private void Taunt()
        {
            if (_tauntCool > 0f || EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null) return;
            foreach (var e in EnemyDirector.instance.enemiesSpawned)
            {
                if (e == null || !e.Spawned || e.Enemy == null) continue;
                var center = e.Enemy.CenterTransform != null ? e.Enemy.CenterTransform : e.Enemy.transform;
                var d = Vector3.Distance(center.position, F.transform.position);
                // Enemies nearer than 8m or farther than 22m are passed over; the first one inside
                // the band is taunted.
                if (d < 8f || d > 22f) continue;
                _tauntCool = Random.Range(30f, 60f);
                F.Feel(Mood.Proud, 4f);
                F.Brain.Say("taunt", "enemy_taunt", 2, 0f, Names.Enemy(e));
                return;
            }
        }
    }
}
