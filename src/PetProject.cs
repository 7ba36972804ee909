/*
 * Gives a pet companion a networked chat with another player's nearby pet, runs self-tests of the
 * configured language, speech-to-text and text-to-speech services, tracks the pet's health and
 * stamina, and builds a physics capsule for a knocked-over pet. PetTalk sends Photon events
 * carrying sender, target, topic and step; each side speaks a line, then queues the next step for
 * its partner a few seconds later, and a negative step ends the chat. PetTest and PetTestVoice
 * fill shared Result objects that can be polled: a run marks one running, a coroutine makes the
 * request, and the finishing method records outcome, elapsed seconds and a shortened detail.
 * PetVitals is advanced by Tick with a time step and syncs through a five-int array.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine.InputSystem;

namespace PetCompanion
{
    /// <summary>
    /// Runs one chat with a single remote partner. Chatting stays true for the whole exchange,
    /// _actor is the partner's actor number, _topics counts topics used, and _pending with _sendAt,
    /// _sendTopic and _sendStep hold at most one queued outgoing message that Update sends when
    /// due.
    /// </summary>
    internal sealed class PetTalk : MonoBehaviour
    {
        /// <summary>
        /// Identifies pet chat events; OnEvent ignores every other event code.
        /// </summary>
        private const byte Code = 186;
        /// <summary>
        /// Topics are numbered 0 to 5 and each has steps 0 to 3; a topic ends once step + 1 reaches
        /// Steps.
        /// </summary>
        internal const int Topics = 6, Steps = 4;

        internal PetFollower F;
        internal bool Chatting;
        internal PetFollower Partner;
        private int _actor, _topics;
        /// <summary>
        /// No chat can start before 40 s of unscaled time; after each attempt TryStart pushes this
        /// 60 to 120 s further.
        /// </summary>
        private float _lastAt, _nextAt = 40f;
        private bool _pending;
        private float _sendAt;
        private int _sendTopic, _sendStep;

        /// <summary>
        /// Static, so the event handler is added once for all pets rather than once per component.
        /// </summary>
        private static bool _hooked;

        private static int Me
        {
            // Outside a room this is 0, so incoming events whose target is a real actor number are
            // dropped.
            get { return PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0; }
        }

        private bool Free
        {
            get { return !F.Acting && !F.Busy && !F.Alerting && !F.Held && !F.Vit.Down; }
        }

        internal static void Hook()
        {
            // Without a networking client nothing is hooked and _hooked stays false, so a later
            // call can still succeed.
            if (_hooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _hooked = true;
        }

        private static void OnEvent(EventData e)
        {
            if (e.Code != Code) return;
            object[] a = e.CustomData as object[];
            // Payload must be four ints in the order Send writes them: sender, target, topic,
            // step.
            if (a == null || a.Length < 4) return;
            if (!(a[0] is int) || !(a[1] is int) || !(a[2] is int) || !(a[3] is int)) return;
            int from = (int)a[0], to = (int)a[1], topic = (int)a[2], step = (int)a[3];
            if (to != Me) return;
            // Every pet owned by the local player that has a PetTalk receives the message and
            // decides for itself whether to take part.
            foreach (PetFollower p in Plugin.AllPets)
            {
                if (p == null || p.Owner == null || !p.Owner.isLocal || p.Talk == null) continue;
                p.Talk.OnMessage(from, topic, step);
            }
        }

        private void Send(int topic, int step)
        {
            object data = new object[] { Me, _actor, topic, step };
            // Only the partner's client receives the event, and it is sent reliably so steps
            // arrive in order.
            RaiseEventOptions r = new RaiseEventOptions { TargetActors = new int[] { _actor } };
            PhotonNetwork.RaiseEvent(Code, data, r, SendOptions.SendReliable);
        }

        /// <summary>
        /// Starts a chat with the first remote-owned pet within 11 m, as listed in AllPets, when
        /// the local pet is free and the cooldown has passed.
        /// </summary>
        internal bool TryStart()
        {
            if (Chatting || !PetNet.Others) return false;
            if (Time.unscaledTime < _nextAt || !Free) return false;
            // The cooldown is set before searching, so a failed or declined attempt also waits 60
            // to 120 s.
            _nextAt = Time.unscaledTime + UnityEngine.Random.Range(60f, 120f);
            foreach (PetFollower o in Plugin.AllPets)
            {
                if (o == null || o == F || o.Owner == null || o.Owner.isLocal) continue;
                if (o.Owner.photonView == null) continue;
                if (Vector3.Distance(o.transform.position, F.transform.position) > 11f) continue;
                // Only the first pet in range is considered: with roughly a 40% chance the attempt
                // is dropped without trying any other pet.
                if (UnityEngine.Random.value > 0.6f) return false;
                Chatting = true;
                Partner = o;
                _actor = o.Owner.photonView.OwnerActorNr;
                _topics = 1;
                _lastAt = Time.unscaledTime;
                F.StartAct(new ActChat(this));
                // StartAct may not take effect; if the pet is not acting afterwards the chat is
                // undone before anything is sent.
                if (!F.Acting) { Chatting = false; return false; }
                int t = UnityEngine.Random.Range(0, Topics);
                // The starter speaks step 0 locally and sends step 1, so the two pets alternate
                // lines: starter 0 and 2, partner 1 and 3.
                Speak(t, 0);
                Queue(t, 1);
                return true;
            }
            return false;
        }

        private void Queue(int topic, int step)
        {
            _pending = true;
            _sendTopic = topic;
            _sendStep = step;
            // The 3.4 to 4.6 s delay lets the spoken line play before the partner answers.
            _sendAt = Time.unscaledTime + UnityEngine.Random.Range(3.4f, 4.6f);
        }

        private void Speak(int topic, int step)
        {
            string me = F.Owner.playerName ?? "";
            string other = Partner != null && Partner.Owner != null ? Partner.Owner.playerName ?? "" : "";
            // The key combines topic and step, so topic 3 step 2 asks for "chat_t3_2"; both player
            // names are passed to the line.
            F.Brain.Say("petchat", "chat_t" + topic + "_" + step, 3, 0f, me, other);
            // Topic 2 makes the pet worried, topic 3 scared, all others happy, each for 4 s.
            F.Feel(topic == 2 ? Mood.Worried : (topic == 3 ? Mood.Scared : Mood.Happy), 4f);
            // Topic 4 always jumps; every other topic jumps about 30% of the time.
            if (topic == 4 || UnityEngine.Random.value < 0.3f) F.Jump(0.45f);
        }

        internal void OnMessage(int from, int topic, int step)
        {
            // A negative step means the sender ended the chat; it only ends ours when it comes
            // from the current partner.
            if (step < 0)
            {
                if (Chatting && from == _actor) Chatting = false;
                return;
            }
            if (!Chatting)
            {
                // An idle pet joins when the sender's pet can be found and it is free; otherwise
                // _actor is pointed at the sender so the refusal with step -1 reaches them and
                // ends their chat.
                PetFollower o = CarryNet.PetOf(from);
                if (o == null || !Free)
                {
                    _actor = from;
                    Send(topic, -1);
                    return;
                }
                Chatting = true;
                Partner = o;
                _actor = from;
                _topics = 1;
                F.StartAct(new ActChat(this));
                if (!F.Acting) { Chatting = false; Send(topic, -1); return; }
            }
            else
            {
                // During a chat, messages from any other actor are ignored.
                if (from != _actor) return;
            }
            _lastAt = Time.unscaledTime;
            Speak(topic, step);
            // Answers with the next step until step 3 has been spoken; the pet that spoke step 3
            // then picks what follows.
            if (step + 1 < Steps) { Queue(topic, step + 1); return; }
            // Starting at 1, _topics allows at most 3 topics per chat, each further one with a 35%
            // chance; the new topic starts at step 0 on the partner's side, so the roles swap.
            if (_topics < 3 && UnityEngine.Random.value < 0.35f)
            {
                _topics++;
                Queue(UnityEngine.Random.Range(0, Topics), 0);
                return;
            }
            // Queues the end; Update sends step -1 to the partner and then ends the chat locally.
            Queue(topic, -1);
        }

        private void Update()
        {
            if (!Chatting)
            {
                // Any queued message is dropped once the chat has ended through Stop, a partner's
                // end message or the timeout.
                _pending = false;
                return;
            }
            if (_pending && Time.unscaledTime >= _sendAt)
            {
                _pending = false;
                Send(_sendTopic, _sendStep);
                // Once the end message is out, this side stops chatting too.
                if (_sendStep < 0) { Chatting = false; return; }
                _lastAt = Time.unscaledTime;
                return;
            }
            // With nothing queued and no message sent or received for over 10 s, the chat ends
            // locally without telling the partner.
            if (!_pending && Time.unscaledTime - _lastAt > 10f) Chatting = false;
        }

        internal void Stop()
        {
            if (Chatting)
            {
                Chatting = false;
                // The partner is only told when a chat was running and other players are present;
                // the topic value is not used by the receiver for an end message.
                if (PetNet.Others) Send(0, -1);
            }
            _pending = false;
        }
    }

    /// <summary>
    /// Runs connection tests for the language model and speech-to-text service; results stay in
    /// static Result objects that a caller reads through Running, Done and Ok.
    /// </summary>
    internal static class PetTest
    {
        internal sealed class Result
        {
            public bool Running, Done, Ok;
            public float Seconds;
            public float Started;
            public string Text = "";
            public string Detail = "";
        }

        internal static readonly Result Llm = new Result();
        internal static readonly Result Stt = new Result();
        internal static readonly Result Tts = new Result();

        /// <summary>
        /// Coroutines run on the plugin instance; the run methods do nothing while it is null.
        /// </summary>
        private static MonoBehaviour Host { get { return Plugin.Inst; } }

        private static void Begin(Result r)
        {
            r.Running = true;
            r.Done = false;
            r.Ok = false;
            r.Text = "";
            r.Detail = "";
            // Start time uses unscaled time so Finish measures real seconds even when game time is
            // scaled.
            r.Started = Time.unscaledTime;
        }

        private static void Finish(Result r, bool ok, string text, string detail)
        {
            r.Running = false;
            r.Done = true;
            r.Ok = ok;
            r.Seconds = Time.unscaledTime - r.Started;
            r.Text = text;
            r.Detail = Short(detail);
            Plugin.Log.LogInfo("Pet AI test: " + (ok ? "ok" : "failed") + " (" + r.Seconds.ToString("0.0") + " s) " + text + " " + r.Detail);
        }

        /// <summary>
        /// Flattens line breaks into spaces and trims; a 200-character detail becomes its first 140
        /// characters plus "...", 143 in all.
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 140 ? s.Substring(0, 140) + "..." : s;
        }

        /// <summary>
        /// Maps an error text to a localized hint by checking status prefixes first, then keywords;
        /// "HTTP 500 connection reset" lowercases to a "http 5" match and gets the server hint, not
        /// the network one.
        /// </summary>
        internal static string Hint(string err)
        {
            string e = (err ?? "").ToLowerInvariant();
            if (e.StartsWith("http 401") || e.StartsWith("http 403")) return Lang.T("ui_h_key");
            if (e.StartsWith("http 404")) return Lang.T("ui_h_url");
            if (e.StartsWith("http 400") || e.StartsWith("http 422")) return Lang.T("ui_h_model");
            if (e.StartsWith("http 402") || e.Contains("balance") || e.Contains("insufficient")) return Lang.T("ui_h_pay");
            if (e.StartsWith("http 429")) return Lang.T("ui_h_rate");
            if (e.StartsWith("http 5")) return Lang.T("ui_h_server");
            if (e.Contains("timeout") || e.Contains("timed out")) return Lang.T("ui_h_time");
            if (e.Contains("cannot connect") || e.Contains("resolve") || e.Contains("connection") || e.Contains("unreachable")) return Lang.T("ui_h_net");
            return Lang.T("ui_h_other");
        }

        internal static void RunLlm()
        {
            if (Llm.Running || Host == null) return;
            Begin(Llm);
            // Without a URL or model the test fails at once with no request made.
            if (string.IsNullOrWhiteSpace(AiConfig.Url.Value) || string.IsNullOrWhiteSpace(AiConfig.Model.Value))
            {
                Finish(Llm, false, Lang.T("ui_h_empty"), "");
                return;
            }
            Host.StartCoroutine(DoLlm());
        }

        private static System.Collections.IEnumerator DoLlm()
        {
            string text = null, err = null;
            // A single user turn; the callback fills text or err, and a null text counts as
            // failure.
            yield return AiClient.Chat(
                "You are a tiny friendly pet. Answer only with a JSON object.",
                new List<string[]> { new[] { "user", "Say hello in one short sentence, as JSON like {\"say\":\"...\"}." } },
                (t, e) => { text = t; err = e; });
            if (text != null) Finish(Llm, true, Lang.T("ui_t_ok"), text);
            else Finish(Llm, false, Hint(err), err);
        }

        internal static void RunStt()
        {
            if (Stt.Running || Host == null) return;
            Begin(Stt);
            // Speech-to-text can fall back on the main URL, so the test only fails early when both
            // are empty.
            if (string.IsNullOrWhiteSpace(AiPresets.Norm(AiConfig.SttUrl.Value)) && string.IsNullOrWhiteSpace(AiConfig.Url.Value))
            {
                Finish(Stt, false, Lang.T("ui_h_empty"), "");
                return;
            }
            Host.StartCoroutine(DoStt());
        }

        /// <summary>
        /// Builds a 16-bit mono PCM WAV at 16 kHz with 8000 zero samples, half a second of silence:
        /// a 44-byte header plus 16000 data bytes, byte rate 16000 × 2 and block align 2.
        /// </summary>
        private static byte[] Silence()
        {
            int n = 8000;
            byte[] wav = new byte[44 + n * 2];
            System.Action<int, string> str = (at, s) =>
            {
                for (int i = 0; i < s.Length; i++) wav[at + i] = (byte)s[i];
            };
            System.Action<int, short> u16 = (at, v) => System.BitConverter.GetBytes(v).CopyTo(wav, at);
            System.Action<int, int> u32 = (at, v) => System.BitConverter.GetBytes(v).CopyTo(wav, at);
            str(0, "RIFF");
            // The RIFF size counts everything after its first 8 bytes: 36 header bytes plus the
            // data.
            u32(4, 36 + n * 2);
            str(8, "WAVEfmt ");
            u32(16, 16);
            u16(20, 1);
            u16(22, 1);
            u32(24, 16000);
            u32(28, 32000);
            u16(32, 2);
            u16(34, 16);
            str(36, "data");
            u32(40, n * 2);
            return wav;
        }

        private static System.Collections.IEnumerator DoStt()
        {
            string text = null, err = null;
            yield return AiClient.Transcribe(Silence(), (t, e) => { text = t; err = e; });
            // Silence counts as a pass when the service returns any text or an error starting with
            // "no speech", since both show it was reached and answered.
            if (text != null || (err != null && err.StartsWith("no speech"))) Finish(Stt, true, Lang.T("ui_t_ok"), "");
            else Finish(Stt, false, Hint(err), err);
        }
    }

    /// <summary>
    /// Tests text-to-speech by fetching a spoken sample phrase and playing it; with no speech URL
    /// set it reports the built-in voice as a pass with no request.
    /// </summary>
    internal static class PetTestVoice
    {
        /// <summary>
        /// Created once, kept across scene loads and reused by every later test.
        /// </summary>
        private static AudioSource _src;

        internal static void Run()
        {
            PetTest.Result r = PetTest.Tts;
            if (r.Running || Plugin.Inst == null) return;
            // Unlike Begin, Ok, Text and Detail are not cleared here; End overwrites all of them.
            r.Running = true;
            r.Done = false;
            r.Started = Time.unscaledTime;
            if (string.IsNullOrWhiteSpace(AiConfig.TtsUrl.Value))
            {
                End(r, true, Lang.T("ui_t_builtin"), "");
                return;
            }
            Plugin.Inst.StartCoroutine(Do(r));
        }

        private static void End(PetTest.Result r, bool ok, string text, string detail)
        {
            r.Running = false;
            r.Done = true;
            r.Ok = ok;
            r.Seconds = Time.unscaledTime - r.Started;
            r.Text = text;
            // Same 140-character cut as PetTest.Short, but line breaks are kept.
            r.Detail = detail != null && detail.Length > 140 ? detail.Substring(0, 140) + "..." : (detail ?? "");
            Plugin.Log.LogInfo("Pet AI test voice: " + (ok ? "ok" : "failed") + " (" + r.Seconds.ToString("0.0") + " s) " + text + " " + r.Detail);
        }

        private static System.Collections.IEnumerator Do(PetTest.Result r)
        {
            AudioClip clip = null;
            string err = null;
            yield return AiClient.Speak(Lang.T("ui_t_say"), (c, e) =>
            {
                clip = c;
                err = e;
            });
            if (clip == null)
            {
                // Speech errors start with the bare status code, chat-style ones with "HTTP "; Hint
                // reads the second form.
                End(r, false, PetTest.Hint(err != null && err.Length > 0 && char.IsDigit(err[0]) ? "http " + err : err), err);
                yield break;
            }
            if (_src == null)
            {
                GameObject go = new GameObject("PetTestVoice");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _src = go.AddComponent<AudioSource>();
                // Plays as a flat 2D sound, independent of listener position.
                _src.spatialBlend = 0f;
                if (AudioManager.instance != null && AudioManager.instance.TTSSoundGroup != null)
                    _src.outputAudioMixerGroup = AudioManager.instance.TTSSoundGroup;
            }
            // Stops any earlier test clip so two samples never overlap.
            _src.Stop();
            // Volume is clamped to 0 to 2 and pitch to 0.5 to 1.6, so the speed setting plays by
            // changing pitch.
            _src.volume = Mathf.Clamp(TuneConfig.Volume.Value, 0f, 2f);
            _src.pitch = Mathf.Clamp(TuneConfig.Speed.Value, 0.5f, 1.6f);
            _src.clip = clip;
            _src.Play();
            End(r, true, Lang.T("ui_t_played", clip.length.ToString("0.0")), "");
        }
    }

    /// <summary>
    /// Health and stamina for one pet. Locally owned pets regenerate, tire and take monster hits;
    /// with Remote set only DownT advances and the values come from Unpack.
    /// </summary>
    internal class PetVitals
    {
        internal float Health = 100f;
        internal float MaxHealth = 100f;
        internal float Stamina = 100f;
        internal float MaxStamina = 100f;
        internal float DownT;
        internal bool Down;
        internal bool Remote;
        private bool _exhausted;
        private float _regenWait, _hurtCool, _scanT;

        private const float HurtReach = 1.3f;
        private const float DownTime = 14f;
        private float _sinceHurt;

        /// <summary>
        /// Exhaustion and health below a quarter multiply: an exhausted pet at 20 of 100 health
        /// moves at 0.55 × 0.85 = 0.4675 speed.
        /// </summary>
        internal float SpeedFactor { get { return (_exhausted ? 0.55f : 1f) * (Health < MaxHealth * 0.25f ? 0.85f : 1f); } }
        internal bool CanSprint { get { return !_exhausted && !Down; } }
        internal int HurtSeq;

        internal void Tick(PetFollower f, float dt, bool running)
        {
            if (Remote)
            {
                DownT = Down ? DownT + dt : 0f;
                return;
            }
            StatsManager sm = StatsManager.instance;
            string sid = f.Owner != null ? f.Owner.steamID : null;
            if (sm != null && !string.IsNullOrEmpty(sid))
            {
                // Maximum health follows the owner's extra max health; when it rises, current
                // health rises by the same amount, e.g. 60/100 with a new max of 120 becomes
                // 80/120, and when it falls the clamp below cuts health down.
                float want = 100f + sm.GetPlayerMaxHealth(sid);
                if (!Mathf.Approximately(want, MaxHealth))
                {
                    Health += Mathf.Max(0f, want - MaxHealth);
                    MaxHealth = want;
                }
                // Each point of the pet's Stamina stat adds 10 maximum stamina.
                MaxStamina = 100f + 10f * f.Stats.Stamina;
            }
            Health = Mathf.Min(Health, MaxHealth);
            _hurtCool -= dt;
            _sinceHurt += dt;
            // Health regenerates at 2 per second after 8 s without being hurt, never while down.
            if (!Down && _sinceHurt > 8f && Health < MaxHealth)
                Health = Mathf.Min(MaxHealth, Health + 2f * dt);

            if (Down)
            {
                DownT += dt;
                Stamina = Mathf.Min(MaxStamina, Stamina + 10f * dt);
                // After 14 s down the pet gets up with 30% health; the early return skips stamina
                // drain and monster scans while down.
                if (DownT >= DownTime)
                {
                    Down = false;
                    DownT = 0f;
                    _sinceHurt = 0f;
                    Health = MaxHealth * 0.3f;
                    f.Brain?.Say("pet_up", "pet_up", 3, 5f);
                }
                return;
            }

            if (running)
            {
                // Running drains 8 per second, so 100 stamina lasts 12.5 s, and regeneration waits
                // 1 s after running stops.
                Stamina = Mathf.Max(0f, Stamina - 8f * dt);
                _regenWait = 1f;
                if (Stamina <= 0.01f && !_exhausted) _exhausted = true;
            }
            else
            {
                _regenWait -= dt;
                // Regeneration is 2 per second while moving and 8 per second standing still.
                if (_regenWait <= 0f) Stamina = Mathf.Min(MaxStamina, Stamina + 2f * dt + (f.Moving ? 0f : 6f * dt));
                // Exhaustion lasts until stamina reaches 25 or half the maximum, whichever is
                // lower.
                if (_exhausted && Stamina >= Mathf.Min(25f, MaxStamina * 0.5f)) _exhausted = false;
            }
            _scanT -= dt;
            // Enemies are scanned every 0.2 s rather than on every call.
            if (_scanT <= 0f)
            {
                _scanT = 0.2f;
                Scan(f);
            }
        }

        /// <summary>
        /// The first spawned enemy that is attacking, stunned or despawning within 1.3 m of a point
        /// 0.4 m above the pet's feet deals 12 damage; the hit pushes away from the enemy center
        /// unless that center is 5 m or more above the point.
        /// </summary>
        private void Scan(PetFollower f)
        {
            if (_hurtCool > 0f || EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null) return;
            Vector3 p = f.transform.position + Vector3.up * 0.4f;
            foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
            {
                if (ep == null || !ep.Spawned || ep.Enemy == null) continue;
                EnemyState s = ep.Enemy.CurrentState;
                if (s != EnemyState.Attack && s != EnemyState.Stunned && s != EnemyState.Despawn) continue;
                Transform ct = ep.Enemy.CenterTransform != null ? ep.Enemy.CenterTransform : ep.Enemy.transform;
                if (Vector3.Distance(ct.position, p) > HurtReach) continue;
                Hurt(f, 12f, ct.position.y < p.y + 5f ? p - ct.position : Vector3.zero, "monster");
                return;
            }
        }

        internal void Hurt(PetFollower f, float amount, Vector3 dir, string cause)
        {
            // A 0.7 s cooldown after each accepted hit blocks further damage; HurtSeq counts
            // accepted hits.
            if (Remote || Down || _hurtCool > 0f || amount <= 0f) return;
            _hurtCool = 0.7f;
            _sinceHurt = 0f;
            Health = Mathf.Max(0f, Health - amount);
            HurtSeq++;
            f.Flash(Color.red);
            bool died = Health <= 0.01f;
            if (died)
            {
                Down = true;
                DownT = 0f;
            }
            // Knock-over strength is damage / 12 clamped to 1 to 4: 12 gives 1, 30 gives 2.5, 60
            // is capped at 4.
            f.KnockOver(dir, Mathf.Clamp(amount / 12f, 1f, 4f));
            f.Brain?.OnPetHurt(cause, amount, died);
        }

        internal int[] Pack()
        {
            // Order is health, max health, stamina, max stamina, down as 1 or 0, each rounded;
            // Unpack reads the same order.
            return new[] { Mathf.RoundToInt(Health), Mathf.RoundToInt(MaxHealth), Mathf.RoundToInt(Stamina), Mathf.RoundToInt(MaxStamina), Down ? 1 : 0 };
        }

        internal void Unpack(int[] a)
        {
            if (a == null || a.Length < 5) return;
            Health = a[0];
            // Maximum values are kept at least 1; arrays shorter than five are ignored.
            MaxHealth = Mathf.Max(1, a[1]);
            Stamina = a[2];
            MaxStamina = Mathf.Max(1, a[3]);
            Down = a[4] != 0;
        }
    }

    /// <summary>
    /// A capsule rigidbody on the PhysGrabObject layer for a knocked-over pet. Age counts seconds
    /// since creation, and Still counts seconds the body has been nearly at rest or sleeping, reset
    /// to 0 whenever it moves faster.
    /// </summary>
    internal sealed class PetTumble : MonoBehaviour
    {
        internal Rigidbody Rb;
        internal CapsuleCollider Cap;
        internal float Still;
        internal float Age;

        /// <summary>
        /// Create needs the PhysGrabObject layer; this reports whether it exists.
        /// </summary>
        internal static bool Available { get { return LayerMask.NameToLayer("PhysGrabObject") >= 0; } }
        internal Vector3 Center { get { return transform.TransformPoint(Cap.center); } }

        internal static PetTumble Create(Vector3 feet, Quaternion rot, Vector3 push, float s)
        {
            GameObject go = new GameObject("PetTumble");
            go.layer = LayerMask.NameToLayer("PhysGrabObject");
            go.transform.SetPositionAndRotation(feet, rot);
            PetTumble t = go.AddComponent<PetTumble>();
            t.Cap = go.AddComponent<CapsuleCollider>();
            // Axis 1 is Y; at scale 1 the capsule is 1.8 m tall with radius 0.3 and its bottom
            // sits at the feet, since the center is half the height up.
            t.Cap.direction = 1;
            t.Cap.height = 1.8f * s;
            t.Cap.radius = 0.3f * s;
            t.Cap.center = new Vector3(0f, 0.9f * s, 0f);
            t.Rb = go.AddComponent<Rigidbody>();
            t.Rb.mass = 1f;
            t.Rb.angularDamping = 0.6f;
            t.Rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            t.Rb.interpolation = RigidbodyInterpolation.Interpolate;
            t.Rb.linearVelocity = push;
            // Spinning about an axis across the push tips the capsule over in the push direction;
            // push (3,0,0) gives axis (0,0,-3) and 6 rad/s. A near-vertical or zero push uses a
            // random axis at 2 rad/s.
            Vector3 side = Vector3.Cross(Vector3.up, push);
            if (side.sqrMagnitude < 0.01f) side = UnityEngine.Random.onUnitSphere;
            t.Rb.angularVelocity = Vector3.ClampMagnitude(side * 2f, 9f);
            t.IgnorePlayers();
            t.IgnoreCartsAndDoors();
            return t;
        }

        private void IgnoreCartsAndDoors()
        {
            // Carts and hinged objects get no collisions with the capsule, so a tumbling pet does
            // not shove them.
            foreach (PhysGrabCart c in Carts.All)
            {
                if (c == null) continue;
                foreach (Collider col in c.GetComponentsInChildren<Collider>(true))
                    if (col != null && col != Cap) Physics.IgnoreCollision(Cap, col, true);
            }
            foreach (PhysGrabHinge h in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            {
                // A hinge's grab object root is preferred, so all colliders under that object are
                // included; otherwise the hinge's own transform is used.
                Transform root = h != null && h.physGrabObject != null ? h.physGrabObject.transform : (h != null ? h.transform : null);
                if (root == null) continue;
                foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
                    if (col != null && col != Cap) Physics.IgnoreCollision(Cap, col, true);
            }
        }

        private void FixedUpdate()
        {
            // With mass 1 this adds about 10 m/s² on top of any gravity, making the body settle
            // faster.
            Rb.AddForce(Vector3.down * 10f, ForceMode.Force);
        }

        private void Update()
        {
            Age += Time.deltaTime;
            // Counts as calm below 0.35 m/s and 0.6 rad/s.
            bool calm = Rb.linearVelocity.magnitude < 0.35f && Rb.angularVelocity.magnitude < 0.6f;
            Still = calm || Rb.IsSleeping() ? Still + Time.deltaTime : 0f;
        }

        /// <summary>
        /// Collects colliders of every player avatar's root, their tumble objects and the local
        /// controller into a set, so each is ignored once; only colliders present at creation are
        /// covered.
        /// </summary>
        private void IgnorePlayers()
        {
            HashSet<Collider> playerColliders = new HashSet<Collider>();
            foreach (PlayerAvatar a in SemiFunc.PlayerGetList())
            {
                if (a == null) continue;
                playerColliders.UnionWith(a.transform.root.GetComponentsInChildren<Collider>(true));
                if (a.tumble != null) playerColliders.UnionWith(a.tumble.GetComponentsInChildren<Collider>(true));
            }
            if (PlayerController.instance != null) playerColliders.UnionWith(PlayerController.instance.transform.root.GetComponentsInChildren<Collider>(true));
            foreach (Collider col in playerColliders)
                if (col != null && col != Cap) Physics.IgnoreCollision(Cap, col, true);
        }
    }
}
