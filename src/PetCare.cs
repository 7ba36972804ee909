using HarmonyLib;
using UnityEngine;

namespace PetCompanion
{
    // Keeps the owner alive and on their feet: heals them through the drawn chain when they are
    // low, and kneels by them to revive them when they are down. Only the host may revive.
    internal sealed class PetCare : MonoBehaviour
    {
        internal PetFollower F;
        PetChain _chain;
        float _healCool;
        float _reviveCool;
        float _cprT;
        float _healFor;
        bool _announced;
        bool _healing;
        /// <summary>
        /// Starts below any real key (-1 outside a level), so the first CheckLevel always resets
        /// the revive count.
        /// </summary>
        int _levelKey = -2;
        const float LowFraction = 0.35f;
        const float HealUpTo = 0.6f;
        const float ReviveCooldown = 15f;

        // The kneeling sequence. Sometimes the pet first runs a mock shout around the body
        // before it starts the CPR.
        int _phase;
        float _phaseT;
        float _workT;
        float _cprLen;
        int _used;

        /// <summary>
        /// A disabled owner counts as down too.
        /// </summary>
        internal bool Dead => F.Owner != null && (F.Owner.deadSet || F.Owner.isDisabled);

        // On a singleplayer run this client is the host and may revive directly.
        bool CanRevive => !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient();

        PlayerHealth Hp => F.Owner != null ? F.Owner.playerHealth : null;

        Vector3 BodyPos()
        {
            PlayerDeathHead head = F.Owner.playerDeathHead;
            return head != null ? head.transform.position : F.Owner.transform.position;
        }

        void OnDestroy()
        {
            _chain?.Destroy();
        }

        void Update()
        {
            // While care is off or there is no owner, the chain is hidden and neither cooldown
            // ticks.
            if (F == null || F.Owner == null || !Plugin.Care.Value)
            {
                _chain?.Hide();
                return;
            }
            _healCool -= Time.deltaTime;
            _reviveCool -= Time.deltaTime;
            if (Dead)
            {
                Guard();
                return;
            }
            // Once the owner is up again, any kneeling is abandoned and the down announcement can
            // fire again.
            if (_phase != 0 || _announced)
            {
                Reset();
            }
            Heal();
        }

        void Reset()
        {
            _phase = 0;
            _phaseT = 0f;
            _workT = 0f;
            _cprT = 0f;
            _announced = false;
            F.Kneel(false);
        }

        void CheckLevel()
        {
            // The key changes as each level starts, so the revive cap counts per level.
            int key = SemiFunc.RunIsLevel() ? SemiFunc.RunGetLevelsCompleted() : -1;
            if (key != _levelKey)
            {
                _levelKey = key;
                _used = 0;
            }
        }

        void Guard()
        {
            _chain?.Hide();
            _healing = false;
            CheckLevel();
            Vector3 body = BodyPos();
            // Distance is flat, so height differences from a slope or a drop do not stop the pet
            // reaching the body.
            float dist = Vector3.Distance(new Vector3(body.x, 0f, body.z), new Vector3(F.transform.position.x, 0f, F.transform.position.z));
            if (!_announced)
            {
                _announced = true;
                F.Brain?.OnOwnerDown();
            }
            _phaseT += Time.deltaTime;

            if (_phase == 0)
            {
                F.EndAct();
                F.Stay(body, 0.9f);
                if (dist <= 1.6f)
                {
                    bool mock = UnityEngine.Random.value < TuneConfig.ReviveMock.Value;
                    // CPR lasts 4 to 6.5 seconds of phase time.
                    _phase = mock ? 1 : 2;
                    _phaseT = 0f;
                    _workT = 0f;
                    _cprLen = UnityEngine.Random.Range(4f, 6.5f);
                    if (mock)
                    {
                        // A mock shout around the body first.
                        F.StartAct(new ActCircleShout(body, UnityEngine.Random.Range(3.5f, 5f), "revive_mock"));
                    }
                    else
                    {
                        F.Brain?.OnReviveStart();
                    }
                }
            }
            else if (_phase == 1)
            {
                // The mock gesture run, cut short by its own safety timer if it never gets there.
                if (!F.Acting || _phaseT > 8f)
                {
                    F.EndAct();
                    _phase = 2;
                    _phaseT = 0f;
                    F.Brain?.OnReviveStart();
                }
            }
            else
            {
                // 2.4 m leaves room beyond the 1.6 m start distance for drift while kneeling.
                // _announced stays set so OnOwnerDown is not repeated.
                if (dist > 2.4f)
                {
                    // The pet got taken off the body; try again once it is back.
                    Reset();
                    _announced = true;
                    return;
                }
                F.EndAct();
                F.Stay(body, 0.9f);
                F.Feel(Mood.Worried, 1f);
                // Kneels for 0.45 s of every 0.9 s, a pumping motion, until the CPR time is up.
                F.Kneel(_phaseT < _cprLen && Mathf.Repeat(_phaseT, 0.9f) < 0.45f);
                _workT += Time.deltaTime;
                // A work line every 2.4 s, but none in the final 0.8 s before the end.
                if (_workT >= 2.4f && _phaseT < _cprLen - 0.8f)
                {
                    _workT = 0f;
                    F.Brain?.OnReviveWork();
                }
                if (_phaseT >= _cprLen)
                {
                    int cap = TuneConfig.ReviveMax.Value;
                    if (!CanRevive || _reviveCool > 0f || _used >= cap)
                    {
                        // Not allowed here, still cooling down, or out of revives for this level.
                        if (_phaseT < _cprLen + 0.1f)
                        {
                            F.Kneel(false);
                            F.Brain?.OnReviveRefused(!CanRevive ? 0 : (_used < cap ? 1 : 2), _used);
                        }
                        return;
                    }
                    _reviveCool = ReviveCooldown;
                    _used++;
                    F.Kneel(false);
                    F.Owner.Revive(false);
                    F.Brain?.OnRevived();
                    Plugin.Log.LogInfo("Pet revived its owner (" + _used + "/" + cap + " this level)");
                    // Back to approach. If the owner still counts as down, the next attempt meets
                    // the 15 second cooldown.
                    _phase = 0;
                    _phaseT = 0f;
                }
            }
        }

        void Heal()
        {
            PlayerHealth hp = Hp;
            if (hp == null || hp.maxHealth <= 0)
            {
                return;
            }
            // Zero health is excluded. With a maximum of 100, healing starts below 35.
            bool low = hp.health > 0 && hp.health < hp.maxHealth * LowFraction;
            // A heal once begun runs until its stop test, even after health rises above the low
            // mark.
            if (!_healing)
            {
                if (!low || _healCool > 0f)
                {
                    _chain?.Hide();
                    return;
                }
                _healing = true;
                _healFor = 0f;
                F.Brain?.OnHealBegin();
            }
            Transform owner = F.OwnerTransform();
            if (owner == null)
            {
                return;
            }
            _healFor += Time.deltaTime;
            F.EndAct();
            F.Stay(owner.position, 1.5f);
            F.Feel(Mood.Worried, 1f);
            if (Vector3.Distance(owner.position, F.transform.position) < 3.2f)
            {
                _chain = _chain ?? new PetChain();
                _chain.Show(F.transform.position + Vector3.up * 0.7f, owner.position + Vector3.up * 0.8f);
                // True once per half-second boundary crossed. With a maximum of 100 that is 4 per
                // tick, 8 a second, so from 35 to 60 takes about seven ticks.
                if (Mathf.FloorToInt(_healFor * 2f) != Mathf.FloorToInt((_healFor - Time.deltaTime) * 2f))
                {
                    // Twice a second, a twenty-fifth of the maximum health, while the owner is
                    // within reach of the chain.
                    hp.HealOther(Mathf.Max(1, hp.maxHealth / 25), true);
                }
            }
            // Stops at 60%, at death, or 14 s after it began, time spent walking included. The 40
            // s cooldown follows either way. OnHealEnd is told whether 60% was reached.
            bool stop = hp.health >= hp.maxHealth * HealUpTo || _healFor > 14f || hp.health <= 0;
            if (stop)
            {
                _healing = false;
                _healCool = 40f;
                _chain?.Hide();
                F.Feel(Mood.Happy, 4f);
                F.Brain?.OnHealEnd(hp.health >= hp.maxHealth * HealUpTo);
            }
        }
    }
}
