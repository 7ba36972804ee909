/*
 * Lets the local owner summon the pet with a call key or teleport it with a warp key, with random
 * rolls deciding whether it refuses, how it comes and what it says. Update filters input and runs
 * Follow every frame. Call and Warp pick an outcome and either start an ActRecall run or warp at
 * once. Follow later watches that run and the timestamp fields to say delayed lines and restart
 * runs. A refusal by either key opens a 25 s window in which neither key can be refused, and a
 * timestamp of -1 means nothing is pending.
 */
using UnityEngine;

namespace PetCompanion
{
    // Comes when it is called, but not always: a pet that is busy, carrying or chatting may refuse.
    // After a refusal the next call is answered for a while.
    internal sealed class PetCall : MonoBehaviour
    {
        internal PetFollower F;
        /// <summary>
        /// Earliest time a key press is read again; the call key and the warp key share it.
        /// </summary>
        float _cool;
        /// <summary>
        /// Until this time the refusal chance for both keys is zero.
        /// </summary>
        float _pityUntil;
        /// <summary>
        /// The recall run started here, kept so Follow can tell when it ends and whether it tripped
        /// or arrived; null when no run is watched.
        /// </summary>
        ActRecall _watch;
        CallStyle _resumeStyle = CallStyle.Normal;
        CallStyle _afterStyle = CallStyle.Normal;

        /// <summary>
        /// Any open text entry or chat blocks both keys, so typing the key's letter does not call
        /// the pet.
        /// </summary>
        static bool Typing =>
            PetChatBar.Open || Ui.Typing || Ui.Listening
            || (ChatManager.instance != null && ChatManager.instance.chatActive);

        void Update()
        {
            // This belongs to the person it is following. Without this guard, a pet following the
            // host would also answer the host's call and warp keys.
            if (F == null || F.Owner == null || !F.Owner.isLocal)
            {
                return;
            }
            // Follow runs before the cooldown, menu and typing checks, so pending lines and
            // restarts keep advancing while input is blocked.
            Follow();
            if (Time.time < _cool || PetMenu.Open || Typing)
            {
                return;
            }
            if (Plugin.CallKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.CallKey.Value))
            {
                // One 1.2 s cooldown for both keys, so a call press also blocks a warp until it
                // runs out.
                _cool = Time.time + 1.2f;
                Call();
            }
            else if (Plugin.WarpKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.WarpKey.Value))
            {
                _cool = Time.time + 1.2f;
                Warp();
            }
        }

        void Speak(string key, Mood mood, float feelSeconds = 5f)
        {
            // The gate is cleared so this line is not held back. VoiceMood is set only around Say
            // and then reset to null, while Feel keeps the mood for feelSeconds.
            F.Brain.ClearGate();
            F.VoiceMood = mood;
            F.Brain.Say("call_" + key, key, 3);
            F.VoiceMood = null;
            F.Feel(mood, feelSeconds);
        }

        // A stranded pet is fetched instead of called; the larger the value the rescue reports,
        // the likelier it is to sulk or rage about it.
        void Fetch()
        {
            // Drops any pending resume and watched run, so Follow does not restart or comment on
            // an earlier call after the rescue.
            _resumeAt = -1f;
            _watch = null;
            float dropped = F.Rescue();
            float r = UnityEngine.Random.value;
            // Anger chance grows from zero at 15 to its cap at 60; for example, dropped 30 gives w
            // 0.33, so r below 0.23 means anger and r below 0.12 means rage.
            float w = Mathf.Clamp01((dropped - 15f) / 45f);
            if (r < w * 0.7f)
            {
                Speak(r < w * 0.35f ? "pit_rage" : "pit_sulk", Mood.Angry, 8f);
            }
            else if (dropped > 25f && r > 0.75f)
            {
                // Reached only when no anger was rolled; when dropped is above 25 and r is above
                // 0.75, the pet sulks sadly instead of thanking.
                Speak("pit_sulk", Mood.Sad, 8f);
            }
            else
            {
                Speak("pit_thanks", Mood.Happy, 6f);
            }
            F.Glance(2f);
        }

        void Call()
        {
            Transform owner = F.OwnerTransform();
            // Stranded is tested before Held and Down, so a stranded pet is fetched even when it
            // is down.
            if (owner != null && F.Stranded && !F.Held)
            {
                Fetch();
                return;
            }
            if (owner == null || F.Held || F.Vit.Down)
            {
                return;
            }
            // A new call cancels any resume still pending from an earlier one.
            _resumeAt = -1f;
            float dist = Vector3.Distance(owner.position, F.transform.position);
            PetAct act = F.CurrentAct;
            // A recovering pet is never treated as near, so one lying close by still gets the full
            // call.
            if (dist < 2.6f && !F.Recovering)
            {
                // Close: it says so and stays put.
                Speak("call_near", Mood.Neutral, 3f);
                F.Glance(1.5f);
                return;
            }

            // What it is busy with decides how likely it is to drop everything.
            bool carrying = act is ActCarry || act is ActCart;
            bool social = act is ActChat || act is ActStare;
            float refuse;
            // Pity overrides everything else. Otherwise carrying refuses 50%, chatting or staring
            // 40%, any other act 22% and idle 8%.
            if (Time.time < _pityUntil)
            {
                refuse = 0f;
            }
            else if (carrying)
            {
                refuse = 0.5f;
            }
            else if (social)
            {
                refuse = 0.4f;
            }
            else if (act != null)
            {
                refuse = 0.22f;
            }
            else
            {
                refuse = 0.08f;
            }

            if (UnityEngine.Random.value < refuse)
            {
                _pityUntil = Time.time + 25f;
                Speak(carrying ? "call_busy" : "call_refuse", carrying ? Mood.Worried : Mood.Angry);
                return;
            }

            float which = UnityEngine.Random.value;
            // Fast below 0.32, Grumble below 0.64, Normal for the top 0.36.
            CallStyle style = which < 0.32f ? CallStyle.Fast : which < 0.64f ? CallStyle.Grumble : CallStyle.Normal;
            if (act != null) F.EndAct();
            F.ClearInterest();
            // Max keeps a longer roam pause that is already running.
            F.RoamPause = Mathf.Max(F.RoamPause, 30f);
            if (Plugin.Roam) Plugin.Log.LogInfo("Pet roam: paused 30s (called)");
            Speak(style == CallStyle.Fast ? "call_fast" : style == CallStyle.Grumble ? "call_grumble" : "call_ok",
                style == CallStyle.Fast ? Mood.Excited : style == CallStyle.Grumble ? Mood.Angry : Mood.Happy, 6f);
            if (F.Recovering)
            {
                // Mid recovery it has to stand up first.
                _resumeStyle = style;
                // Follow starts the run once recovery is over and no act is running, with canTrip
                // false.
                _resumeAt = Time.time + 0.5f;
                return;
            }
            StartRun(style, true);
        }

        void StartRun(CallStyle style, bool canTrip)
        {
            _watch = new ActRecall(style, canTrip);
            F.StartAct(_watch);
            // If StartAct did not take, nothing is watched, so Follow never reports an arrival for
            // a run that never began.
            if (!F.Acting) _watch = null;
        }

        // The "coming" lines are said from here, because the pet has to have stopped for them
        // not to talk over the trip across the level.
        float _resumeAt = -1f;
        float _afterAt = -1f;
        float _dizzyLineAt = -1f;
        void Follow()
        {
            if (_watch != null && !F.Acting)
            {
                ActRecall done = _watch;
                _watch = null;
                if (done.Tripped)
                {
                    _resumeStyle = CallStyle.Grumble;
                    _resumeAt = Time.time + 1f;
                }
                else if (done.Arrived)
                {
                    _afterStyle = done.Style;
                    _afterAt = Time.time + 0.15f;
                }
            }
            // Also waits out recovery and any current act, so the scheduled time is a minimum, not
            // exact.
            if (_resumeAt >= 0f && Time.time >= _resumeAt && !F.Recovering && !F.Acting)
            {
                _resumeAt = -1f;
                CallStyle st = _resumeStyle;
                Speak(st == CallStyle.Grumble ? "call_grumble" : "call_ok", st == CallStyle.Grumble ? Mood.Angry : Mood.Happy);
                StartRun(st, false);
            }
            if (_afterAt >= 0f && Time.time >= _afterAt && !F.Acting)
            {
                _afterAt = -1f;
                Arrive(_afterStyle);
            }
            // The second dizzy line from Warp waits until the pet is no longer recovering from
            // being knocked over.
            if (_dizzyLineAt >= 0f && Time.time >= _dizzyLineAt && !F.Recovering)
            {
                _dizzyLineAt = -1f;
                Speak("warp_dizzy2", Mood.Angry, 5f);
            }
        }

        // What the pet says once it has reached its owner, by the way it was coming.
        void Arrive(CallStyle style)
        {
            F.Glance(2f);
            if (style == CallStyle.Fast)
            {
                Speak("call_arrive_fast", Mood.Excited);
                F.DoAct("hops", false, false);
            }
            else if (style == CallStyle.Grumble)
            {
                Speak("call_arrive_grumble", Mood.Angry);
            }
            else
            {
                Speak("call_arrive", Mood.Happy);
            }
        }

        void Warp()
        {
            Transform owner = F.OwnerTransform();
            if (owner != null && F.Stranded && !F.Held)
            {
                Fetch();
                return;
            }
            // Unlike Call, a pet that is down but recovering can still be warped.
            if (owner == null || F.Held || (F.Vit.Down && !F.Recovering))
            {
                return;
            }
            PetAct act = F.CurrentAct;
            bool carrying = act is ActCarry;
            float refuse;
            // Only ActCarry counts as carrying here, so carting refuses like any other act; odds
            // are 70%, 25% and 10%.
            if (Time.time < _pityUntil) refuse = 0f;
            else if (carrying) refuse = 0.7f;
            else if (act != null) refuse = 0.25f;
            else refuse = 0.1f;
            if (UnityEngine.Random.value < refuse)
            {
                _pityUntil = Time.time + 25f;
                Speak(carrying ? "warp_busy" : "warp_refuse", carrying ? Mood.Worried : Mood.Angry);
                return;
            }
            _resumeAt = -1f;
            _watch = null;
            // Rolled before the warp: 14% shaken, 28% grumbling, 58% plain.
            float r = UnityEngine.Random.value;
            F.WarpToOwner();
            if (r < 0.14f)
            {
                // It emerges shaken, and shouts about it.
                F.KnockOver(UnityEngine.Random.insideUnitSphere, 1.6f);
                Speak("warp_dizzy", Mood.Scared);
                // Follow says the second line at least 2.5 s later.
                _dizzyLineAt = Time.time + 2.5f;
            }
            else if (r < 0.42f)
            {
                Speak("warp_grumble", Mood.Angry);
                F.Glance(2f);
            }
            else
            {
                Speak("warp_ok", Mood.Surprised, 3f);
                F.Glance(2f);
                _afterStyle = CallStyle.Normal;
                F.Feel(Mood.Excited, 4f);
            }
        }
    }
}
