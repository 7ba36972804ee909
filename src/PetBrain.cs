/*
 * Drives a companion pet's running commentary and small reactions during a round. Update polls
 * every half second, works out whether the run is in the tutorial, lobby, shop or a level, then
 * checks upgrades, nearby enemies, owner health, loot, extraction progress, shop stock and
 * idleness. Every line goes through Say, which applies per-tag cooldowns, spacing between lines, a
 * random speak chance for low priorities and an optional AI path before setting Text and sending
 * it to voice and network. The On hooks pick a line key and a mood for events such as hits, pats,
 * revives and carry steps. The Try methods, CarryOrder and LeadHome start acts on the follower F,
 * each behind its own timer.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace PetCompanion;

// chats about what is going on in the round and looks at interesting things.
internal class PetBrain : MonoBehaviour
{
    /// <summary>
    /// The follower this brain speaks for; owner, voice, moods and acts are all reached through it,
    /// and Update does nothing while it is null.
    /// </summary>
    internal PetFollower F;
    /// <summary>
    /// The line last shown; it stays set after it expires, so Active is what decides whether it is
    /// still on screen.
    /// </summary>
    internal string Text;
    /// <summary>
    /// Unscaled time at which the shown line expires; until then Say refuses priority 0 and 1
    /// lines.
    /// </summary>
    float _textUntil;
    /// <summary>
    /// Starts far in the past so the spacing checks in Say let the very first line through;
    /// ClearGate puts it back here.
    /// </summary>
    float _lastSay = -99f;
    /// <summary>
    /// Last value from CurrentContext; empty at start, so the first Context call always counts as a
    /// change and resets the round state.
    /// </summary>
    string _ctx = "";
    /// <summary>
    /// Compared by reference, so a new level object counts as a change even when the context string
    /// stays "level".
    /// </summary>
    object _levelRef;                       // the level we last greeted, see Context
    /// <summary>
    /// When the context last changed; the greeting waits 3 s after this.
    /// </summary>
    float _ctxSince;
    bool _greeted;
    /// <summary>
    /// -1 means not read yet; Extraction then copies the current count, so points finished before
    /// the pet looked are not announced.
    /// </summary>
    int _lastCompleted = -1;
    /// <summary>
    /// False until the first Upgrades call has taken the starting stats as a baseline.
    /// </summary>
    bool _upgradeInit;
    /// <summary>
    /// Latch for the extraction-active line, so it is said once per activation and cleared when no
    /// point is active.
    /// </summary>
    bool _lastActive;
    bool _lastAll;
    /// <summary>
    /// All unscaled times; zero means due at once, and Context resets the shop, hint and idle
    /// timers on each change.
    /// </summary>
    float _nextScan, _nextValuableScan, _nextShop, _nextIdleChat, _nextHint;

    /// <summary>
    /// Maps a tag to the unscaled time when it may speak again; entries are only overwritten, never
    /// removed.
    /// </summary>
    readonly Dictionary<string, float> _cool = new Dictionary<string, float>();
    /// <summary>
    /// Instance IDs of valuables, crates and items already announced; cleared on every context
    /// change, so a new level starts fresh.
    /// </summary>
    readonly HashSet<int> _seen = new HashSet<int>();
    /// <summary>
    /// Scene lookups cached by Valuables every 2.5 s; they start empty rather than null so the
    /// loops here work before the first scan.
    /// </summary>
    ValuableObject[] _valuables = new ValuableObject[0];
    CosmeticWorldObject[] _crates = new CosmeticWorldObject[0];
    ItemAttributes[] _items = new ItemAttributes[0];

    /// <summary>
    /// Shop item the owner was last seen holding, and when; Carrying drops it 4 s after it is let
    /// go, and Bought reads it to name a purchase.
    /// </summary>
    ItemAttributes _carried;
    float _carriedAt;
    int _shopRound;
    /// <summary>
    /// Run currency at the previous Shop tick; -1 until the first tick, so Bought cannot fire on
    /// entering the shop.
    /// </summary>
    int _money = -1;

    /// <summary>
    /// Used by Enemies: a threat closer than this makes the pet alert and scared instead of just
    /// sneaking.
    /// </summary>
    internal const float EnemyClose = 5f;    // below this, in metres
    internal const float EnemyNear = 10f;    // below this

    /// <summary>
    /// True while a non-empty line is within its display time.
    /// </summary>
    internal bool Active => !string.IsNullOrEmpty(Text) && Time.unscaledTime < _textUntil;

    /// <summary>
    /// Central gate for every line; returns true when the line counts as said, which callers use to
    /// mark objects seen or set moods. tag keys the cooldown, key and args go to Lang.T, and prio
    /// sets how hard it pushes: 0 and 1 wait for the current line and a 3.5 s gap, 2 and up need
    /// only 1.5 s since the last line, and 3 and up also skip the random speak chance.
    /// </summary>
    internal bool Say(string tag, string key, int prio, float cooldown = 0f, params object[] args)
    {
        if (!Plugin.Talk.Value)
        {
            return false;
        }
        float now = Time.unscaledTime;
        // A tag still cooling down is refused outright at any priority, and nothing is updated.
        if (_cool.TryGetValue(tag, out float ready) && now < ready)
        {
            return false;
        }
        // A priority 2 or higher line is not stopped here and replaces the one on screen.
        if (now < _textUntil && prio < 2)
        {
            return false;                   // talking now
        }
        // With the last line at t=9.0, a priority 2 line at t=10.0 is refused (10.0 < 10.5) and
        // one at t=10.6 passes.
        if (prio >= 2 && now < _lastSay + 1.5f)
        {
            return false;                   // something else was just said
        }
        // With the last line at t=20, priority 0 and 1 lines are refused until t=23.5.
        if (prio < 2 && now < _lastSay + 3.5f)
        {
            return false;                   // quiet patch between chats, keeps it sounding alive
        }
        // keeps it sounding alive, not every little thing is said
        if (prio < 3 && UnityEngine.Random.value > TuneConfig.SpeakChance.Value)
        {
            // Losing the roll blocks the tag for at least 8 s, so a line with cooldown 0 is not
            // retried on the very next half-second scan.
            _cool[tag] = now + Mathf.Max(cooldown, 8f);
            return false;
        }
        // Formats the localized line, then fills every <n> with the owner's player name, or "?"
        // when there is no owner or the name is empty.
        string s = Lang.T(key, args).Replace("<n>", F.Owner != null && !string.IsNullOrEmpty(F.Owner.playerName) ? F.Owner.playerName : "?");
        // Tags that PetAi.Wants go to the AI as an event along with the plain line; on this path
        // Text is only set by the fallback below.
        if (AiConfig.Ready && F.Ai != null && PetAi.Wants(tag))
        {
            // A priority 0 to 2 event the AI turns down is dropped without touching the cooldown
            // or the last-said time, so it can come up again next scan.
            if (!F.Ai.Event(tag, s) && prio < 3)
            {
                return false;
            }

            // refused and it had to say something, say it plain instead
            if (prio >= 3 && !F.Ai.LastAccepted)
            {
                // For priority 3 and up the line must come out: when the AI did not accept it, the
                // plain line is shown for 5.5 s, spoken and sent on, as on the non-AI path.
                Text = s;
                F.Voice.Speak(Text);
                PetNet.Say(F.Owner, Text, Lang.CurrentCode(), F.Voice.Last);
                _textUntil = now + 5.5f;
            }
            // Either way the line counts as said here: spacing and the tag cooldown start now.
            _lastSay = now;
            _cool[tag] = now + cooldown;
            return true;
        }
        // Non-AI path: show for 5.5 s, speak, and send the text, language code and the voice's
        // last output through PetNet.
        Text = s;
        F.Voice.Speak(Text);
        PetNet.Say(F.Owner, Text, Lang.CurrentCode(), F.Voice.Last);
        _textUntil = now + 5.5f;
        _lastSay = now;
        _cool[tag] = now + cooldown;
        return true;
    }

    /// <summary>
    /// Shows text for the given seconds without any of Say's checks, and stamps _lastSay so low
    /// priority lines hold back afterwards. Voice and network only when speak is true; no tag
    /// cooldown is set.
    /// </summary>
    internal void ShowRaw(string text, float seconds, bool speak = false)
    {
        Text = text;
        _textUntil = Time.unscaledTime + seconds;
        _lastSay = Time.unscaledTime;
        if (speak)
        {
            F.Voice.Speak(text);
            PetNet.Say(F.Owner, text, Lang.CurrentCode(), F.Voice.Last);
        }
    }

    /// <summary>
    /// Runs the brain at most every 0.5 s of unscaled time, and only while the owner is alive and
    /// enabled. Context runs first because the level and shop checks below read the _ctx it sets;
    /// Upgrades, Enemies, Health and Idle run in every context.
    /// </summary>
    void Update()
    {
        try
        {
            if (F == null || F.Owner == null || F.Owner.deadSet || F.Owner.isDisabled)
            {
                return;
            }
            if (Time.unscaledTime < _nextScan)
            {
                return;
            }
            _nextScan = Time.unscaledTime + 0.5f;

            Context();
            Upgrades();
            Enemies();
            Health();
            if (_ctx == "level")
            {
                Valuables();
                Extraction();
            }
            if (_ctx == "shop")
            {
                Shop();
            }
            Idle();
        }
        catch (Exception e)
        {
            // Any exception is logged and pauses the brain for 5 s, rather than repeating the same
            // error every half second.
            Plugin.Log.LogWarning("Brain: " + e);
            _nextScan = Time.unscaledTime + 5f;
        }
    }

    /// <summary>
    /// The order of checks decides which one wins, with the tutorial tested first; a run matching
    /// none of them gives "other", which Context greets silently.
    /// </summary>
    static string CurrentContext()
    {
        if (SemiFunc.RunIsTutorial())
        {
            return "tutorial";      // before the shop, the lobby, everything
        }
        if (SemiFunc.RunIsShop())
        {
            return "shop";
        }
        if (SemiFunc.RunIsLobby())
        {
            return "lobby";
        }
        if (SemiFunc.RunIsLevel())
        {
            return "level";
        }
        return "other";
    }

    static string LevelName()
    {
        // Returns "?" when there is no run manager or no current level.
        Level l = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        if (l == null)
        {
            return "?";
        }
        return Names.Level(l);                       // the friendly name, not the asset name
    }

    static string Loc(LocalizedAsset a)
    {
        // Gives the trimmed localized text, or null when the asset is null or invalid, the text is
        // blank, or the lookup throws.
        try
        {
            string s = a != null && a.IsValid() ? a.GetLocalizedString() : null;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        catch
        {
            return null;
        }
    }

    static string EnemyName(EnemyParent ep) => Names.Enemy(ep);

    internal static string ItemName(ItemAttributes ia) => Names.Item(ia);

    // a nice moment, a little dance. always lets the line through, the caller decides
    bool Fx()
    {
        // Returning true lets it sit last in an && chain, as in Extraction, so the celebration
        // only happens after the Say before it succeeded.
        F.Celebrate();
        return true;
    }

    void Context()
    {
        string c = CurrentContext();

        // RunIsLevel does not change between rounds, so the scene has to be part of
        // the test or nothing ever says hello again. also tracks the level object,
        // which catches a restart into the same scene
        object lvl = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        // Any change resets the per-round state: seen objects, extraction trackers, and timers
        // (shop lines after 6 s, the first extraction hint after 90 s, idle chat after 40 to 80
        // s).
        if (c != _ctx || lvl != _levelRef)
        {
            _ctx = c;
            _levelRef = lvl;
            _ctxSince = Time.unscaledTime;
            _greeted = false;
            _seen.Clear();
            _lastCompleted = -1;
            _lastActive = false;
            _lastAll = false;
            _nextShop = Time.unscaledTime + 6f;
            _nextHint = Time.unscaledTime + 90f;
            _nextIdleChat = Time.unscaledTime + UnityEngine.Random.Range(40f, 80f);
        }
        // The greeting waits 3 s after a change and is retried every scan until Say accepts it;
        // "other" marks itself greeted without a line. Example: with 2 levels completed the level
        // greeting gets 3 and the level name.
        if (!_greeted && Time.unscaledTime - _ctxSince > 3f)
        {
            _greeted = c switch
            {
                "level" => Say("hello", "hello_level", 1, 0f, SemiFunc.RunGetLevelsCompleted() + 1, LevelName()),
                "shop" => Say("hello", "hello_shop", 1, 0f),
                // the lobby and the tutorial each have their own opener
                "lobby" => Say("hello", "hello_lobby", 1, 0f),
                "tutorial" => Say("hello", "hello_tutorial", 1, 0f),
                _ => true,
            };
        }
    }

    void Upgrades()
    {
        // The first Refresh only takes and logs the starting stats; later changes are
        // announced.
        bool changed = F.Stats.Refresh(F.Owner);
        if (!_upgradeInit)
        {
            _upgradeInit = true;
            Plugin.Log.LogInfo("Pet stats: " + F.Stats);
            return;
        }
        if (!changed)
        {
            return;
        }
        Plugin.Log.LogInfo("Pet stats changed: " + F.Stats);
        // The new stats text is the argument; priority 1 means the speak-chance roll can still
        // drop it.
        Say("upgrade", "upgrade", 1, 5f, F.Stats.ToString());
    }

    void Health()
    {
        if (F.Owner.playerHealth == null)
        {
            return;
        }
        int mx = F.Owner.playerHealth.maxHealth, hp = F.Owner.playerHealth.health;
        // Worried below 30% of max health, and hp > 0 leaves out an owner at zero. Example: max
        // 100 with hp 29 triggers, hp 30 does not since 30 < 30 fails. The line repeats at most
        // every 30 s.
        if (mx > 0 && hp > 0 && hp < mx * 0.3f)
        {
            F.Feel(Mood.Worried, 3f);
            Say("lowhp", "low_health", 2, 30f);
        }
    }

    static string Clean(string n)
    {
        // Turns an object name into display text by removing "(Clone)" and the "Valuable " and
        // "Item " prefixes and turning underscores into spaces; null or empty gives "?". Example:
        // "Valuable Vase(Clone)" becomes "Vase".
        if (string.IsNullOrEmpty(n))
        {
            return "?";
        }
        n = n.Replace("(Clone)", "").Replace("Valuable ", "").Replace("Item ", "").Replace('_', ' ').Trim();
        return n;
    }

    /// <summary>
    /// Rounds to whole dollars and formats with the game's dollar string after "$"; Dollars further
    /// down adds a K suffix and is used for shop values.
    /// </summary>
    static string Money(float dollars) => "$" + SemiFunc.DollarGetString(Mathf.RoundToInt(dollars));

    // reaction hooks
    internal void OnPetHit() => F.Feel(Mood.Surprised, 3f);

    internal void OnPetHurt(string cause, float amount, bool down)
    {
        // A down hit always gives hurt_down; otherwise the roll picks the curse line keyed by
        // cause (r below 0.4), hurt_m (0.4 to 0.65) or hurt_whine (the rest), each with its own
        // mood for 4 s. Example: r = 0.5 gives hurt_m and Excited. Priority 3 skips the
        // speak-chance roll.
        float r = UnityEngine.Random.value;
        string key;
        Mood mood;
        if (down)
        {
            // down hits way more, so its own line with a real wind down in it
            key = "hurt_down";
            mood = Mood.Sad;
        }
        else if (r < 0.4f)
        {
            key = "hurt_curse_" + cause;        // says what hurt it
            mood = Mood.Angry;
        }
        else if (r < 0.65f)
        {
            key = "hurt_m";
            mood = Mood.Excited;
        }
        else
        {
            key = "hurt_whine";
            mood = Mood.Sad;
        }
        F.Feel(mood, 4f);
        Say("hurt", key, 3, 0f, cause);         // always, it tells you about what hurt it, not filler
    }

    internal void OnPat(int count)
    {
        // a long throttle, the gate was letting every stroke through
        if (count > 7)
        {
            Say("pat", "pat_enough", 2, 8f);
            return;
        }
        // The first stroke gets pat_first, later ones pat, each with a 2.5 s tag cooldown.
        Say("pat", count == 1 ? "pat_first" : "pat", 1, 2.5f);
    }

    internal bool OnHeld(float value)
    {
        // Values of 3000 and up get held_big; the return tells the caller whether anything was
        // said.
        return Say("held", value >= 3000f ? "held_big" : "held", 1, 10f, Money(value));
    }

    internal void OnAbandon() => Say("abandon", "abandon", 3, 20f);

    internal void OnOwnerHit(string enemy, int kind)
    {
        // kind 0 cheers, 1 scolds, any other value gives the run line.
        string k = kind == 0 ? "hit_cheer" : kind == 1 ? "hit_scold" : "hit_run";
        Say("ownerhit", k, 3, 8f, enemy);
    }

    internal void OnStared(int kind)
    {
        string[] keys = { "stare_pet", "stare_player", "stare_loot", "stare_box", "stare_enemy" };
        // Each kind has its own tag and 45 s cooldown; the key index is clamped to 0..4, so an
        // out-of-range kind reuses the first or last line. Mood follows only a said line: loot
        // excites, an enemy scares, the rest make it happy.
        if (Say("stare" + kind, keys[Mathf.Clamp(kind, 0, 4)], 1, 45f))
        {
            F.Feel(kind == 2 ? Mood.Excited : kind == 4 ? Mood.Scared : Mood.Happy, 3f);
        }
    }

    internal ValuableObject NearbyValuable()
    {
        // Closest valuable within 15 m of the owner from the cached list, announced ones included;
        // null without an owner or when none is that close. The list only refreshes while
        // Valuables runs in a level.
        Transform o = F.OwnerTransform();
        ValuableObject best = null;
        float bestD = 15f;
        foreach (ValuableObject v in _valuables)
        {
            if (v == null || o == null)
            {
                continue;
            }
            float d = Vector3.Distance(v.transform.position, o.position);
            if (d < bestD)
            {
                bestD = d;
                best = v;
            }
        }
        return best;
    }

    internal void OnGrabbed() => Say("grab", "grabbed", 4, 0f);

    internal void OnCarried() => Say("carry", "carried", 2, 0f);

    internal void OnReleased(int kind, float heldFor)
    {
        // kind 0 is put down, 1 dropped, any other value thrown; a throw picks Excited or Sad at
        // even odds, and the mood is only set when the priority 4 line was said.
        string key = kind == 0 ? "put_down" : kind == 1 ? "dropped" : "thrown";
        if (Say("release", key, 4, 0f))
        {
            F.Feel(kind == 0 ? Mood.Happy : kind == 1 ? Mood.Angry : (UnityEngine.Random.value < 0.5f ? Mood.Excited : Mood.Sad), 4f);
        }
    }

    internal void OnSpaz() => Say("spaz", "spaz", 1, 40f);

    internal void OnClimbed() => Say("climb", "climbed", 1, 40f);

    // the owner calls the pet, towards them or away
    internal void CallOwner() => Say("callname", "call_name", 0, 90f);

    // the owner asked whats itand the pet is being held
    internal void OnHeldLook() => Say("heldlook", "held_look", 1, 15f);

    internal void OnLootDamage(bool broke, float lost, float total)
    {
        // Break and drop use separate tags, so one does not silence the other; the lost value is
        // the argument.
        if (Say(broke ? "lootbreak" : "lootdrop", broke ? "loot_break" : "loot_drop", 3, 6f, Money(lost)))
        {
            F.Feel(broke ? Mood.Sad : Mood.Surprised, 4f);
        }
    }

    internal void OnOwnerAttack(string enemy, bool killed)
    {
        Say("atk", killed ? "atk_kill" : "atk_hit", 2, 9f, enemy);
    }

    internal void OnChased(string enemy)
    {
        Say("chased", "chased", 3, 14f, enemy);
    }

    internal void OnOwnerDown()
    {
        Say("down", "owner_down", 3, 20f);
        F.Feel(Mood.Worried, 6f);
    }

    internal void OnReviveRefused(int why, int used)
    {
        // why 0, 1 or any other value picks the host, wait or limit line; used is passed through
        // as the argument.
        string key = why == 0 ? "revive_host" : why == 1 ? "revive_wait" : "revive_limit";
        Say("norevive", key, 3, 30f, used);
    }

    internal void OnReviveStart() => Say("revstart", "revive_start", 3, 0f);

    internal void OnReviveWork() => Say("revwork", "revive_work", 2, 0f);

    internal void OnReviveMock() => Say("revmock", "revive_mock", 3, 0f);

    internal void OnRevived()
    {
        // Mood and celebration follow even when the line itself is held back.
        Say("revived", UnityEngine.Random.value < 0.5f ? "revived" : "revived_more", 3, 0f);
        F.Feel(Mood.Excited, 6f);
        F.Celebrate();
    }

    internal void OnHealBegin() => Say("healbegin", "heal_begin", 3, 12f);

    internal void OnHealEnd(bool ok) => Say("healend", ok ? "heal_ok" : "heal_fail", 2, 10f);

    internal void Excuse()
    {
        Say("excuse", UnityEngine.Random.value < 0.5f ? "excuse" : "sorry", 3, 0f);
    }

    void Crates(Transform owner)
    {
        // Finds the nearest crate within 14 m of the owner that is not in an extraction zone and
        // not yet announced, and speaks a line for its rarity tier.
        CosmeticWorldObject best = null;
        float bestD = 14f;
        foreach (CosmeticWorldObject c in _crates)
        {
            if (c == null || c.inExtraction || _seen.Contains(c.GetInstanceID()))
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, owner.position);
            if (d < bestD)
            {
                bestD = d;
                best = c;
            }
        }
        if (best == null)
        {
            return;
        }
        int tier = Mathf.Clamp((int)best.rarity, 0, 3);         // 0 regular, 1 rare, 2 super rare, 3 dirty rich
        // Cooldowns shorten with rarity, from 50 s at tier 0 to 20 s at tier 3.
        float[] cd = { 50f, 40f, 30f, 20f };
        if (!Say("crate", "crate_t" + tier, 1, cd[tier]))
        {
            return;
        }
        // Marked seen only after the line was said, so a dropped line lets the same crate come up
        // again once the tag cools down.
        _seen.Add(best.GetInstanceID());
        // Mood lasts 3 s plus 2 s per tier; tier 2 gives 7 s.
        F.Feel(tier == 0 ? Mood.Happy : Mood.Excited, 3f + tier * 2f);
        if (tier == 3)
        {
            F.Celebrate();
        }
        Vector3 spot = best.transform.position;
        string arrive = "crate_arrive" + tier;
        // a rare one gets a circle and a cry, a dirty rich one always does
        bool circle = tier >= 1 && UnityEngine.Random.value < 0.4f + tier * 0.2f;
        // For tier 1 and up the circle chance is 0.4 plus 0.2 per tier: 0.6, 0.8, 1.0. Both
        // numbers passed to GoLook grow with tier, and the callback handed to it says the arrival
        // line and starts the circle-and-shout act only if no other act is running.
        F.GoLook(spot, UnityEngine.Random.Range(2.5f, 4f) + tier, 1f + tier * 0.9f, () =>
        {
            Say("carrive", arrive, 1, 5f);
            if (circle && !F.Acting)
            {
                F.StartAct(new ActCircleShout(spot, 4f + tier * 1.5f, "crate_shout" + tier));
            }
        });
    }

    void Valuables()
    {
        Transform owner = F.OwnerTransform();
        if (owner == null)
        {
            return;
        }
        // Every 2.5 s all valuables, items and crates in the scene are fetched, unsorted; between
        // scans the cached arrays may hold destroyed objects, hence the null checks.
        if (Time.unscaledTime >= _nextValuableScan)
        {
            _nextValuableScan = Time.unscaledTime + 2.5f;
            _valuables = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            _items = FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
            _crates = FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None);
        }
        // Crates are checked first on every scan, independent of the valuable and item lines
        // below.
        Crates(owner);

        // something valuable nearby
        ValuableObject best = null;
        float bestD = 12f;
        foreach (ValuableObject v in _valuables)
        {
            // Valuables whose value is not set yet, or already announced, are skipped; the nearest
            // within 12 m of the owner wins.
            if (v == null || !v.dollarValueSet || _seen.Contains(v.GetInstanceID()))
            {
                continue;
            }
            float d = Vector3.Distance(v.transform.position, owner.position);
            if (d < bestD)
            {
                bestD = d;
                best = v;
            }
        }
        if (best != null)
        {
            float val = best.dollarValueCurrent;
            // Example: a value of 3000 gives tier 2, a 30 s cooldown, a chase chance of 1, a reach
            // of 2.6 and Excited for 6 s.
            int tier = val < 800f ? 0 : val < 2500f ? 1 : val < 6000f ? 2 : 3;
            float[] cd = { 60f, 45f, 30f, 20f };            // it says the value, no name needed
            if (Say("v", "valuable_t" + tier, 1, cd[tier], Money(val)))
            {
                // Only a said line marks the valuable seen; a dropped one can be announced on a
                // later scan.
                _seen.Add(best.GetInstanceID());
                F.Feel(tier == 0 ? Mood.Happy : tier == 1 ? Mood.Happy : Mood.Excited, 3f + tier * 1.5f);
                if (tier == 3)
                {
                    F.Celebrate();
                }
                // going to look at it every time, for a thing that is just a little bit worth
                // something made it wander off off topic all round and look at badly everything it passed
                float[] chaseChance = { 0.75f, 0.9f, 1f, 1f };
                float[] reach = { 1f, 1.5f, 2.6f, 3.4f };   // got to really want to find it, not wandered off to
                // Tier 0 walks over 75% of the time and tier 1 90%, so small finds do not pull the
                // pet around.
                if (UnityEngine.Random.value < chaseChance[tier])
                {
                    // anticipation, then walk over and say what it is worth when it gets there
                    Vector3 spot = best.transform.position;
                    string arrive = "valuable_arrive" + tier;
                    bool circle = tier >= 2 && UnityEngine.Random.value < 0.7f;     // only the proper ones, and not every time
                    // val and spot are captured by the callback, so the arrival line quotes the
                    // value from when it was spotted.
                    F.GoLook(spot, UnityEngine.Random.Range(2.5f, 4f) + tier, reach[tier], () =>
                    {
                        Say("varrive", arrive, 1, 5f, Money(val));
                        if (circle && !F.Acting)
                        {
                            F.StartAct(new ActCircleShout(spot, 4f + tier, "valuable_shout"));
                        }
                    });
                }
                // After a valuable line the item search is skipped for this scan; if the Say
                // failed, the code falls through to items.
                return;
            }
        }

        // an item lying around nearby, shop stock does not count
        ItemAttributes bestItem = null;
        bestD = 12f;
        foreach (ItemAttributes ia in _items)
        {
            // Shop stock, items without an item definition and seen ones are skipped; the nearest
            // within 12 m of the owner wins.
            if (ia == null || ia.item == null || ia.shopItem || _seen.Contains(ia.GetInstanceID()))
            {
                continue;
            }
            float d = Vector3.Distance(ia.transform.position, owner.position);
            if (d < bestD)
            {
                bestD = d;
                bestItem = ia;
            }
        }
        if (bestItem == null)
        {
            return;
        }
        {
            // Grenades, melee, guns and mines share the weapon line; medkits, carts and everything
            // else get their own.
            string key = bestItem.item.itemType switch
            {
                SemiFunc.itemType.grenade or SemiFunc.itemType.melee or SemiFunc.itemType.gun or SemiFunc.itemType.mine => "item_weapon",
                SemiFunc.itemType.healthPack => "item_heal",
                SemiFunc.itemType.cart or SemiFunc.itemType.pocket_cart => "item_cart",      // cart and small cart
                _ => "item_other",
            };
            string name = ItemName(bestItem);
            // longer cooldown
            if (Say("i", key, 1, 45f, name))
            {
                _seen.Add(bestItem.GetInstanceID());
                // Only about one announced item in five gets a visit, and only when the pet is not
                // busy.
                if (!F.Busy && UnityEngine.Random.value < 0.2f)
                {
                    F.GoLook(bestItem.transform.position, UnityEngine.Random.Range(2f, 4f), 1.1f);
                }
            }
        }
    }

    // leads the owner back to the truck once the level is cleared out
    void LeadHome()
    {
        // Called on each Extraction scan once every point is done. Needs a free pet (no act, not
        // busy, held or down), a level and a truck spawn point; an owner within 12 m of the truck
        // counts as home, and the 20 s timer is only checked and set after those tests pass.
        if (F.Acting || F.Busy || F.Held || F.Vit.Down || !SemiFunc.RunIsLevel() || TruckSafetySpawnPoint.instance == null)
        {
            return;
        }
        Vector3 truck = TruckSafetySpawnPoint.instance.transform.position;
        Transform o = F.OwnerTransform();
        if (o == null || Vector3.Distance(o.position, truck) < 12f)
        {
            return;                                 // already home
        }
        if (Time.unscaledTime < _nextLead)
        {
            return;
        }
        _nextLead = Time.unscaledTime + 20f;
        F.StartAct(new ActLead(truck));
    }

    /// <summary>
    /// Next unscaled time LeadHome may start another ActLead.
    /// </summary>
    float _nextLead;

    // haul an item back, one at a time
    float _nextCarry;

    internal bool TryCarry()
    {
        // Self-started carry; the next try is booked 45 to 90 s out before the coin flip, so a
        // lost 50% roll also waits.
        if (Time.unscaledTime < _nextCarry || !PetCarry.Allowed || F.Acting || F.Busy || F.Alerting || F.Held || F.Vit.Down)
        {
            return false;
        }
        _nextCarry = Time.unscaledTime + UnityEngine.Random.Range(45f, 90f);
        if (UnityEngine.Random.value >= 0.5f)
        {
            return false;
        }
        // Range 18; with CarryPlayer on, about 30% of these carries go to the owner, the rest let
        // BeginCarry pick the destination.
        return BeginCarry(18f, TuneConfig.CarryPlayer.Value && UnityEngine.Random.value < 0.3f ? PetCarry.Kind.Player : PetCarry.Kind.None, out _);
    }

    // why it cannot take a job, as the line it says about it
    static string RefuseKey(PetCarry.Verdict v) => v switch
    {
        PetCarry.Verdict.High => "carry_high",
        PetCarry.Verdict.Heavy => "carry_heavy",
        PetCarry.Verdict.Held => "carry_held",
        _ => "carry_unreach",
    };

    // why it cannot take a job, in words that explain it
    static string WhyText(PetCarry.Verdict v) => v switch
    {
        PetCarry.Verdict.High => "it sits too high for me to reach, ask the owner to bring it down",
        PetCarry.Verdict.Heavy => "it is too heavy for me",
        PetCarry.Verdict.Held => "someone is holding it",
        _ => "I cannot find a walkable way to it that does not go through a wall, or there is nothing loose around",
    };

    /// <summary>
    /// Line key for why BeginCarry last gave up, which CarryOrder speaks; BeginCarry resets it to
    /// carry_none on every call.
    /// </summary>
    string _lastRefuse = "carry_none";

    // where it takes something to: the closest thing of that kind, with the
    // owners own drop-off when nothing fits
    internal string CarryOrder(string where, bool speak)
    {
        // Handles a carry command and returns text starting with "refused:", "already carrying:"
        // or "started:" for the caller to report. Held or down refuses at once; when carrying is
        // not allowed, the spoken key goes by order: carry_off when the setting is off,
        // carry_nolevel outside a level, otherwise carry_nohost.
        if (F.Held || F.Vit.Down)
        {
            return "refused: I am being held or down";
        }
        if (!PetCarry.Allowed)
        {
            string why = PetCarry.WhyNot(F.transform.position);
            if (speak)
            {
                Say("carryno", !TuneConfig.Carry.Value ? "carry_off" : !SemiFunc.RunIsLevel() ? "carry_nolevel" : "carry_nohost", 3, 8f);
            }
            return "refused: " + why;
        }
        // "me" or "player", "extract" and "cart" name a destination; anything else means no
        // preference.
        PetCarry.Kind pref = where switch
        {
            "me" or "player" => PetCarry.Kind.Player,
            "extract" => PetCarry.Kind.Extract,
            "cart" => PetCarry.Kind.Cart,
            _ => PetCarry.Kind.None,
        };
        // A command without a destination while this pet already carries only reports progress;
        // otherwise any running act is ended and a carry starts over with a range of 40.
        if (ActCarry.Current != null && ActCarry.Current.Pet == F && pref == PetCarry.Kind.None)
        {
            return "already carrying: " + ActCarry.StateText;
        }
        if (F.Acting)
        {
            F.EndAct();
        }
        if (BeginCarry(40f, pref, out string result))
        {
            return result;
        }
        if (speak)
        {
            // The spoken reason is whatever BeginCarry left in _lastRefuse.
            Say("carryno", result.StartsWith("refused:") ? _lastRefuse : "carry_none", 3, 6f);
        }
        return result;
    }

    // picks the closest thing worth taking (or the one asked for) and heads
    // for it. the answer says what happened and why, for the player command
    bool BeginCarry(float range, PetCarry.Kind prefer, out string result)
    {
        // Result and _lastRefuse start as "nothing to carry", which covers the no-owner return.
        result = "refused: nothing to carry";
        _lastRefuse = "carry_none";
        Transform owner = F.OwnerTransform();
        if (owner == null)
        {
            return false;
        }
        // Refuses when no destination is enabled at all, or when the one asked for is switched
        // off.
        if (!PetCarry.AnyDest || (prefer != PetCarry.Kind.None && !PetCarry.DestOn(prefer)))
        {
            _lastRefuse = "carry_nodest";
            result = "refused: that destination is switched off in the settings";
            return false;
        }
        // Choose picks a target within range and gives a verdict when there is none; that verdict
        // becomes both the spoken key and the explanation.
        var c = PetCarry.Choose(F, range, out PetCarry.Verdict why);
        if (c == null)
        {
            _lastRefuse = RefuseKey(why);
            result = "refused: " + WhyText(why);
            Plugin.Log.LogInfo("Pet carry: refused (" + why + ")");
            return false;
        }
        PetCarry.Kind kind;
        Vector3 meet, dest;
        // A player destination uses the stand point near the owner as both meeting and drop spot;
        // otherwise Pick works out kind and points from the target's position, honouring prefer.
        if (prefer == PetCarry.Kind.Player)
        {
            kind = PetCarry.Kind.Player;
            meet = PetCarry.PlayerStand(owner);
            dest = meet;
        }
        else
        {
            kind = PetCarry.Pick(c.Obj.transform.position, out meet, out dest, prefer);
            // nothing could be taken where asked, bring it over instead
            if (kind == PetCarry.Kind.None && TuneConfig.CarryPlayer.Value)
            {
                kind = PetCarry.Kind.Player;
                meet = PetCarry.PlayerStand(owner);
                dest = meet;
            }
        }
        if (kind == PetCarry.Kind.None)
        {
            _lastRefuse = "carry_none";
            result = "refused: there is nowhere to take it (no extraction point or cart)";
            return false;
        }
        // Rejected is a static flag the new ActCarry can raise while starting; it is cleared first
        // so a leftover value cannot refuse this carry, and cleared again once read.
        ActCarry.Rejected = false;
        F.StartAct(new ActCarry(c, kind, meet, dest));
        if (ActCarry.Rejected)
        {
            // everything agreed, then there was no way in at all when it came to it
            ActCarry.Rejected = false;
            F.EndAct();
            _lastRefuse = "carry_stuck";
            result = "refused: there is no walkable route to where this should go (a wall or a closed way is in between)";
            Plugin.Log.LogInfo("Pet carry: refused, no walkable route to the drop-off");
            return false;
        }
        // StartAct may not take the act, and Acting being false catches that.
        if (!F.Acting)
        {
            result = "refused: I could not start right now";
            return false;
        }
        string where = kind switch
        {
            PetCarry.Kind.Cart => "the cart",
            PetCarry.Kind.Extract => "the active extraction point",
            PetCarry.Kind.Player => "the owner, holding it up for them to take",
            _ => "the front of an extraction point that is not active yet",
        };
        // Example: "started: walking to X (7 m away) to carry it to the cart", with the distance
        // rounded to whole units.
        result = "started: walking to " + PetCarry.NameOf(c.Obj) + " (" + Mathf.RoundToInt(c.Dist) + " m away) to carry it to " + where;
        Plugin.Log.LogInfo("Pet carry: " + result);
        return true;
    }

    // got back to the cart with what it has been carrying
    internal void OnCartRide(int money, int items)
    {
        // measured against the haul goal, so early runs do not all land at either end
        RoundDirector rd = RoundDirector.instance;
        // frac is the money against the round's haul goal, or against 40000 without a goal.
        // Example: goal 20000 and money 6000 give 0.3, cart_mid and Happy; money 4000 gives 0.2
        // and a cart_low line.
        float goal = rd != null && rd.haulGoal > 0 ? rd.haulGoal : 0f;
        float frac = goal > 0f ? money / goal : money / 40000f;
        string m = Money(money);
        // An empty haul is checked before the fractions, whatever the goal.
        if (items <= 0 || money <= 0)
        {
            // 35% of empty hauls get the softer line and Worried instead of Sad.
            bool soft = UnityEngine.Random.value < 0.35f;
            Say("cartride", soft ? "cart_empty_soft" : "cart_empty", 3, 0f);
            F.Feel(soft ? Mood.Worried : Mood.Sad, 5f);
        }
        else if (frac < 0.25f)
        {
            bool soft = UnityEngine.Random.value < 0.4f;
            Say("cartride", soft ? "cart_low_soft" : "cart_low", 3, 0f, m, items);
            F.Feel(soft ? Mood.Angry : Mood.Worried, 5f);
        }
        else if (frac < 0.7f)
        {
            Say("cartride", "cart_mid", 3, 0f, m, items);
            F.Feel(Mood.Happy, 5f);
        }
        else
        {
            Say("cartride", "cart_high", 3, 0f, m, items);
            F.Feel(Mood.Excited, 6f);
        }
    }

    internal void OnCartLeave()
    {
        Say("cartleave", "cart_leave", 1, 20f);
    }

    // on order, gets in the nearest cart
    internal void TryCartNow()
    {
        // On command: only in a level and with a free pet, into the nearest cart within 24 m.
        if (SemiFunc.RunIsLevel() && !F.Acting && !F.Held && !F.Vit.Down)
        {
            var c = Carts.Nearest(F.transform.position, 24f);
            if (c != null)
            {
                F.StartAct(new ActCart(c));
            }
        }
    }

    // gets in a nearby cart now and again
    float _nextCart;

    internal bool TryCart()
    {
        // Occasional cart ride; the 70 to 140 s timer is set before looking, so a miss also waits.
        if (Time.unscaledTime < _nextCart || !SemiFunc.RunIsLevel() || F.Acting || F.Busy || F.Alerting || F.Held || F.Vit.Down)
        {
            return false;
        }
        _nextCart = Time.unscaledTime + UnityEngine.Random.Range(70f, 140f);
        var c = Carts.Nearest(F.transform.position, 16f);
        // No cart within 16 m, or a lost coin flip, ends the try.
        if (c == null || UnityEngine.Random.value > 0.5f)
        {
            return false;
        }
        F.StartAct(new ActCart(c));
        // Returns whether the act actually started.
        return F.Acting;
    }

    // whether the enemy is after someone, going by its own state. without this
    // every enemy spawned anywhere nearby counts as a threat
    internal static bool IsChasing(EnemyParent ep)
    {
        // Only the three chase states count; any other state, or a missing enemy, is not chasing.
        if (ep == null || ep.Enemy == null)
        {
            return false;
        }
        EnemyState s = ep.Enemy.CurrentState;
        return s == EnemyState.ChaseBegin || s == EnemyState.Chase || s == EnemyState.ChaseSlow;
    }

    internal static bool IsDead(EnemyParent ep)
    {
        // Counts as dead when missing, not spawned, without an Enemy, or with health marked dead;
        // a missing Health alone does not count as dead.
        return ep == null || !ep.Spawned || ep.Enemy == null || (ep.Enemy.Health != null && ep.Enemy.Health.dead);
    }

    /// <summary>
    /// How the pet treats one enemy for a while: run from it, play with it, or leave it be.
    /// </summary>
    enum Attitude { Afraid, Curious, Ignore }

    /// <summary>
    /// One rolled attitude per enemy, kept until Until; PlayAt is the earliest time a curious pet
    /// starts playing.
    /// </summary>
    sealed class Take
    {
        internal Attitude Attitude;
        internal float Until;       // how long this reaction holds
        internal float PlayAt;      // when a curious one gets a go at playing with it
    }

    /// <summary>
    /// Keyed by enemy instance ID; stale entries stay and are replaced on the next roll after
    /// Until.
    /// </summary>
    readonly Dictionary<int, Take> _take = new Dictionary<int, Take>();

    // what the pet makes of it this time, read off its mood so it is not the same every round
    Take Roll(EnemyParent ep)
    {
        int k = ep.GetInstanceID();
        float now = Time.unscaledTime;
        // A roll still in force is reused, so the attitude stays put for 60 to 120 s.
        if (_take.TryGetValue(k, out Take t) && now < t.Until)
        {
            return t;
        }
        bool nervous = F.CurrentMood == Mood.Scared || F.CurrentMood == Mood.Worried || F.CurrentMood == Mood.Sad;
        bool happy = F.CurrentMood == Mood.Happy || F.CurrentMood == Mood.Excited || F.CurrentMood == Mood.Proud;
        // Nervous moods give afraid 0.6, curious 0.2, ignore 0.2; happy ones 0.12, 0.68, 0.2; the
        // rest 0.25, 0.5, 0.25. Example: a neutral mood with r = 0.6 is curious, since 0.6 is not
        // below 0.25 but is below 0.75.
        float afraid = nervous ? 0.6f : happy ? 0.12f : 0.25f;
        float curious = nervous ? 0.2f : happy ? 0.68f : 0.5f;
        float r = UnityEngine.Random.value;
        t = new Take
        {
            Attitude = r < afraid ? Attitude.Afraid : r < afraid + curious ? Attitude.Curious : Attitude.Ignore,
            Until = now + UnityEngine.Random.Range(60f, 120f),
            PlayAt = now + UnityEngine.Random.Range(1f, 4f),
        };
        _take[k] = t;
        return t;
    }

    /// <summary>
    /// True only when the pet is free of every act, hold, down, stranded, recovering and alert
    /// state.
    /// </summary>
    bool CanPlay() =>
        !F.Acting && !F.Busy && !F.Held && !F.Vit.Down && !F.Stranded && !F.Recovering && !F.Alerting;

    void Enemies()
    {
        // Only in a level and only once the enemy director has a spawned list.
        if (_ctx != "level" || EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
        {
            return;
        }
        Transform owner = F.OwnerTransform();
        if (owner == null)
        {
            return;
        }
        foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
        {
            if (IsDead(ep))
            {
                continue;
            }
            // Uses the enemy's center transform when it has one, else its root.
            Transform t = ep.Enemy.CenterTransform != null ? ep.Enemy.CenterTransform : ep.Enemy.transform;
            float petD = Vector3.Distance(t.position, F.transform.position);
            // The nearer of owner and pet decides, so an enemy close to either counts.
            float d = Mathf.Min(Vector3.Distance(t.position, owner.position), petD);
            if (d >= EnemyNear)
            {
                continue;
            }
            // Tags include the enemy's instance ID, so each enemy cools down separately.
            string key = "enemy" + ep.GetInstanceID();
            var take = Roll(ep);
            // A chasing enemy is treated as a threat whatever attitude was rolled.
            bool chasing = IsChasing(ep);               // chasing always wins
            if (chasing || take.Attitude == Attitude.Afraid)
            {
                if (d < EnemyClose)
                {
                    F.Alert(4f);                                // on its feet and ready instead of sat watching
                    F.Feel(Mood.Scared, 4f);
                    // The close line has its own tag and an 8 s cooldown, against 25 s for the
                    // near line.
                    Say(key + "c", "enemy_close", 2, 8f, EnemyName(ep));
                }
                else
                {
                    Say(key, "enemy_near", 2, 25f, EnemyName(ep));
                    F.Sneak(5f);
                }
            }
            else if (take.Attitude == Attitude.Curious && Time.unscaledTime >= take.PlayAt && petD < EnemyNear && CanPlay())
            {
                // Playing only starts with the pet itself within 10 m; the next go is booked 45 to
                // 90 s later.
                take.PlayAt = Time.unscaledTime + UnityEngine.Random.Range(45f, 90f);
                F.StartAct(new ActMonsterPlay(ep));
            }
            // an ignorer just carries on
        }
    }

    // shop testing, an estimate and a say, the player still has to buy something
    static string Dollars(int v) => "$" + SemiFunc.DollarGetString(v) + "K";

    void Shop()
    {
        // Runs while the run is in the shop.
        if (ShopManager.instance == null || F.Owner == null)
        {
            return;
        }
        // Bought compares against the previous _money, so it must run before _money is updated;
        // Carrying runs every tick so held items are noticed promptly.
        int money = SemiFunc.StatGetRunCurrency();
        Bought(money);
        Carrying(money);
        _money = money;
        if (Time.unscaledTime < _nextShop)
        {
            return;
        }
        // say something about it and hold off, it being in your hand already is covered
        bool said = Wish(money);
        // After a suggestion the shop stays quiet for 35 to 60 s; a dropped one is retried after 4
        // s.
        _nextShop = Time.unscaledTime + (said ? UnityEngine.Random.Range(35f, 60f) : 4f);
    }

    float HpRatio()
    {
        // Returns 1 when there is no health component or max health is not positive.
        PlayerHealth ph = F.Owner.playerHealth;
        return ph != null && ph.maxHealth > 0 ? ph.health / (float)ph.maxHealth : 1f;
    }

    // suggests something in the shop that it likes and what it would cost
    bool Wish(int money)
    {
        // Affordable shop items go into cheap; among those priced above the money, the highest
        // scoring becomes the dream item.
        float hp = HpRatio();
        var cheap = new List<ItemAttributes>();
        ItemAttributes dreamItem = null;
        float dreamScore = float.MinValue;
        foreach (ItemAttributes ia in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (ia == null || ia.item == null || !ia.shopItem)
            {
                continue;
            }
            float s = ItemScore(ia, hp);
            if (ia.value <= money)
            {
                cheap.Add(ia);
            }
            else if (s > dreamScore)
            {
                dreamScore = s;
                dreamItem = ia;
            }
        }
        // Sorted best first by score minus 15 times the share of the money it costs. Example:
        // money 10 with health below 60%: a medkit at 4 scores 100 - 6 = 94, a player upgrade at 8
        // scores 60 - 12 = 48.
        cheap.Sort((a, b) => (ItemScore(b, hp) - 15f * b.value / Mathf.Max(1, money))
            .CompareTo(ItemScore(a, hp) - 15f * a.value / Mathf.Max(1, money)));
        string has = Dollars(money);
        _shopRound++;
        if (cheap.Count == 0)
        {
            // Nothing affordable: 70% of the time it names the dream item and the shortfall,
            // otherwise it just says how much there is.
            if (dreamItem != null && UnityEngine.Random.value < 0.7f)
            {
                return Say("shop", "shop_short", 1, 0f, ItemName(dreamItem), Dollars(dreamItem.value - money), has);
            }
            return Say("shop", "shop_poor", 1, 0f, has);
        }
        ItemAttributes best = cheap[0];
        // a second thing to go for sometimes, still inside what it has got
        for (int i = 1; i < cheap.Count; i++)
        {
            // Each further candidate is only considered while a 35% roll keeps succeeding; the
            // first that fits beside best within the money is offered as a pair.
            if (UnityEngine.Random.value >= 0.35f)
            {
                break;
            }
            if (cheap[i] != best && best.value + cheap[i].value <= money)
            {
                bool saidPair = Say("shop", "shop_two", 1, 0f, ItemName(best), ItemName(cheap[i]), Dollars(best.value + cheap[i].value), Dollars(money - best.value - cheap[i].value));
                if (saidPair)
                {
                    F.GoLook(best.transform.position, 4f, 1.1f);    // walks over to the first one, the pair is in the line
                }
                return saidPair;
            }
        }
        // Over 80% of the money counts as most of it. Example: money 10 and best at 9 gives
        // shop_most with 1 left.
        bool most = best.value > money * 0.8f;
        // shop_most says what would be left, shop_suggest what is held.
        bool said = Say("shop", most ? "shop_most" : "shop_suggest", 1, 0f, ItemName(best), Dollars(best.value), most ? Dollars(money - best.value) : has);
        if (said)
        {
            F.GoLook(best.transform.position, 4f, 1.1f);            // walks over to it, pointing at it with every line
            F.Feel(most ? Mood.Angry : Mood.Excited, 4f);
        }
        return said;
    }

    // who likes what in the shop
    internal static int ItemScore(ItemAttributes ia, float hpRatio)
    {
        // A fixed preference per item type; only the medkit depends on health, 100 below 60% and
        // 20 otherwise.
        switch (ia.item.itemType)
        {
            case SemiFunc.itemType.healthPack:
                return hpRatio < 0.6f ? 100 : 20;               // a medkit, more when it is needed
            case SemiFunc.itemType.player_upgrade:
                return 60;                                      // player upgrades
            case SemiFunc.itemType.item_upgrade:
                return 50;                                      // item upgrades
            case SemiFunc.itemType.grenade:
            case SemiFunc.itemType.melee:
            case SemiFunc.itemType.gun:
                return 40;                                      // weapons
            case SemiFunc.itemType.drone:
            case SemiFunc.itemType.orb:
            case SemiFunc.itemType.tracker:
            case SemiFunc.itemType.mine:
                return 30;                                      // utility
            case SemiFunc.itemType.cart:
            case SemiFunc.itemType.pocket_cart:
                return 25;
            default:
                return 10;                                      // the rest
        }
    }

    void Carrying(int money)
    {
        PhysGrabber grabber = F.Owner.physGrabber;
        // The held object counts when the owner's grabber holds something with ItemAttributes on
        // it or a parent.
        ItemAttributes held = grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject != null
            ? grabber.grabbedPhysGrabObject.GetComponentInParent<ItemAttributes>() : null;
        if (held == null || !held.shopItem || held.item == null)
        {
            // With no shop item held, the last one is kept for 4 s so Bought can still name a
            // purchase.
            if (_carried != null && Time.unscaledTime - _carriedAt > 4f)
            {
                _carried = null;
            }
            return;
        }
        _carriedAt = Time.unscaledTime;
        // Each item is commented on once, while it stays the one held.
        if (held == _carried)
        {
            return;
        }
        _carried = held;
        string name = ItemName(held);
        int cost = held.value;
        int left = money - cost;
        float hp = HpRatio();
        // Example: money 20 and cost 19 leaves 1, below 10% of 20, so the broke line; cost 10 for
        // a player upgrade (score 60) gives the good line.
        if (cost > money)
        {
            Say("shopheld", "shop_held_short", 2, 0f, name, Dollars(cost - money));
            F.Feel(Mood.Worried, 4f);
        }
        else if (left < money * 0.1f)
        {
            Say("shopheld", "shop_held_broke", 2, 0f, name, Dollars(cost), Dollars(left));
            F.Feel(Mood.Surprised, 4f);
        }
        else if (ItemScore(held, hp) >= 50)
        {
            Say("shopheld", "shop_held_good", 2, 0f, name, Dollars(cost), Dollars(left));
            F.Feel(Mood.Happy, 4f);
        }
        else
        {
            Say("shopheld", "shop_held_meh", 2, 0f, name, Dollars(cost), Dollars(left));
        }
    }

    // it has just bought, the run currency went down by whatever it paid
    void Bought(int money)
    {
        // Needs a known earlier amount, a drop in money and an item held within the last 6 s; the
        // item is then forgotten so the purchase is only announced once.
        if (_money < 0 || money >= _money || _carried == null || Time.unscaledTime - _carriedAt > 6f)
        {
            return;
        }
        string name = ItemName(_carried);
        _carried = null;
        // Under one unit left gives the broke line and Sad.
        if (money < 1)
        {
            Say("shopbuy", "shop_bought_broke", 3, 0f, name);
            F.Feel(Mood.Sad, 5f);
        }
        else
        {
            Say("shopbuy", "shop_bought", 3, 0f, name, Dollars(money));
            F.Feel(Mood.Happy, 5f);
        }
    }

    // stops by another player and talks, now and again
    float _nextStare;

    internal bool TryStare()
    {
        // Occasional stop by another player; the 60 to 140 s timer is set before the 45% roll, so
        // a lost roll also waits.
        if (Time.unscaledTime < _nextStare || F.Acting || F.Busy || F.Alerting || F.Held || F.Vit.Down
            || GameDirector.instance == null)
        {
            return false;
        }
        _nextStare = Time.unscaledTime + UnityEngine.Random.Range(60f, 140f);
        if (UnityEngine.Random.value > 0.45f)
        {
            return false;
        }
        PlayerAvatar near = null;
        float best = 14f;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            // Other living, enabled players only; the nearest within 14 m of the pet is picked.
            if (p == null || p == F.Owner || p.deadSet || p.isDisabled)
            {
                continue;
            }
            float d = Vector3.Distance(p.transform.position, F.transform.position);
            if (d < best)
            {
                best = d;
                near = p;
            }
        }
        if (near == null)
        {
            return false;
        }
        F.StartAct(new ActStare(near));
        // Returns whether ActStare actually started.
        return F.Acting;
    }

    internal void OnStare(PlayerAvatar p)
    {
        PlayerHealth ph = p.playerHealth;
        float hp = ph != null && ph.maxHealth > 0 ? ph.health / (float)ph.maxHealth : 1f;
        // 20% of stares stay silent; past that an owner... rather the stared player below 40%
        // health always gets comfort, otherwise roll below 0.6 chats and the rest teases.
        float roll = UnityEngine.Random.value;
        if (roll < 0.2f)
        {
            return;                             // just looks at them
        }
        if (hp < 0.4f)
        {
            Say("stare", "stare_comfort", 3, 0f, p.playerName);
            F.Feel(Mood.Worried, 4f);
        }
        else if (roll < 0.6f)
        {
            Say("stare", "stare_chat", 3, 0f, p.playerName);
            F.Feel(Mood.Happy, 4f);
        }
        else
        {
            Say("stare", "stare_tease", 3, 0f, p.playerName);
            F.Feel(Mood.Happy, 4f);
        }
    }

    // a chat ended with the pet far away from its owner
    internal void OnChatEnd()
    {
        Transform o = F.OwnerTransform();
        // Only speaks when the pet ended up more than 12 m from the owner.
        if (o != null && Vector3.Distance(o.position, F.transform.position) > 12f)
        {
            Say("chatforgot", "chat_forgot", 2, 0f);
            F.Feel(Mood.Surprised, 3f);
        }
    }

    void Extraction()
    {
        // Waits until the round director has fetched its extraction points.
        RoundDirector rd = RoundDirector.instance;
        if (rd == null || !rd.extractionPointsFetched)
        {
            return;
        }
        if (rd.allExtractionPointsCompleted)
        {
            // The all-done line is retried each scan until said, while leading home keeps being
            // tried every scan.
            if (!_lastAll)
            {
                _lastAll = Say("extall", "extract_all", 2, 0f);
            }
            LeadHome();
            return;
        }
        if (_lastCompleted < 0)
        {
            // First look takes the current count as the baseline.
            _lastCompleted = rd.extractionPointsCompleted;
        }
        // A new completion is announced and celebrated; _lastCompleted only moves when the line
        // was said, so a dropped announcement is retried next scan, and the next hint is pushed 60
        // s out.
        if (rd.extractionPointsCompleted > _lastCompleted
            && Say("extdone", "extract_done", 1, 0f, rd.extractionPointsCompleted, rd.extractionPoints) && Fx())
        {
            _lastCompleted = rd.extractionPointsCompleted;
            _nextHint = Time.unscaledTime + 60f;
        }
        // The active line is said once per activation, and the latch resets when no point is
        // active.
        if (rd.extractionPointActive && !_lastActive)
        {
            _lastActive = Say("extact", "extract_active", 1, 0f);
        }
        else if (!rd.extractionPointActive)
        {
            _lastActive = false;
        }
        if (!rd.extractionPointActive && Time.unscaledTime >= _nextHint)
        {
            // While no point is active, a hint with the number of points left comes at most every
            // 120 s; the timer moves even if the priority 0 line is dropped.
            _nextHint = Time.unscaledTime + 120f;
            int left = Mathf.Max(0, rd.extractionPoints - rd.extractionPointsCompleted);
            if (left > 0)
            {
                Say("exthint", "extract_hint", 0, 60f, left);
            }
        }
    }

    void Idle()
    {
        // Idle chat needs the timer due and the owner idle for at least 4 s.
        if (Time.unscaledTime < _nextIdleChat || F.OwnerIdle < 4f)
        {
            return;
        }
        if (Say("idle", "idle_chat", 0, 0f))
        {
            // After a line the next one waits 60 to 120 s.
            _nextIdleChat = Time.unscaledTime + UnityEngine.Random.Range(60f, 120f);
        }
        else
        {
            _nextIdleChat = Time.unscaledTime + 5f;     // try again soon
        }
    }

    // clears the talking throttle so the very next line goes through
    internal void ClearGate() => _lastSay = -99f;

    // asks it to pick things up
    internal void OnCarryStart(string item)
    {
        // Priority 2 with no cooldown, so it passes a line on screen but still needs 1.5 s since
        // the last one.
        Say("carrystart", "carry_start", 2, 0f, item);
        F.Feel(Mood.Excited, 3f);
    }

    internal void OnCarryAbort()
    {
        Say("carryabort", "carry_abort", 2, 15f);
    }

    internal void OnCarryDone(PetCarry.Kind kind, string item)
    {
        // Extraction and cart drops have their own lines; any other kind, the owner included, gets
        // carry_idle.
        string key = kind == PetCarry.Kind.Extract ? "carry_extract"
                   : kind == PetCarry.Kind.Cart ? "carry_cart" : "carry_idle";
        Say("carrydone", key, 2, 0f, item);
        F.Feel(Mood.Proud, 5f);
    }

    // what happened on the way, from the carry act. cause: 0 self, 1 player, 2 pet
    internal void OnCarryBreak(int cause, string who, string item)
    {
        // 45% of mishaps get the softer or warning line; cause 0, 1 or any other value picks the
        // self, player or pet lines, all on one 6 s tag.
        bool warn = UnityEngine.Random.value < 0.45f;
        switch (cause)
        {
            case 0:
                Say("carrybreak", warn ? "carry_hit_self_soft" : "carry_hit_self", 3, 6f, item);
                F.Feel(warn ? Mood.Worried : Mood.Sad, 5f);
                break;
            case 1:
                Say("carrybreak", warn ? "carry_hit_player_warn" : "carry_hit_player", 3, 6f, who, item);
                F.Feel(warn ? Mood.Angry : Mood.Sad, 5f);
                break;
            default:
                Say("carrybreak", warn ? "carry_hit_pet_warn" : "carry_hit_pet", 3, 6f, who, item);
                F.Feel(warn ? Mood.Angry : Mood.Sad, 5f);
                break;
        }
    }

    // the end of a carry, said in the given mood and never held back by the gate
    internal void OnCarryOutcome(string key, Mood mood)
    {
        // Clearing the gate first means only talk being off, the AI path or a tag cooldown can
        // stop this line; VoiceMood is set only around the Say so the mood colours just this line.
        ClearGate();
        F.VoiceMood = mood;
        Say("carryout", key, 3, 0f);
        F.VoiceMood = null;
        F.Feel(mood, 5f);
    }

    internal void OnCarryOffer() => OnCarryOutcome("carry_offer", Mood.Happy);

    internal void OnCarryWait() => OnCarryOutcome("carry_wait", Mood.Worried);

    internal void OnCarryFail(string key)
    {
        // Key comes from the caller; the 5 s tag cooldown stops repeated failures from stacking
        // up.
        Say("carryfail", key, 3, 5f);
        F.Feel(Mood.Sad, 4f);
    }
}
