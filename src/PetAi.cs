/*
 * Turns owner speech and game events into requests to a language model, then applies the JSON
 * reply as the pet's speech, mood and action. Speech arrives typed through Talk or Chat, or
 * recorded while the talk key is held and then transcribed. Every path ends in Ask, which runs one
 * request at a time and keeps only the newest owner message waiting. Ask carries out a recognised
 * order first, so its real result goes to the model with the request. On failure the request is
 * dropped and Chat and Event are blocked for 30 seconds; Event also applies its own rate limits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    internal sealed class PetAi : MonoBehaviour
    {
        /// <summary>
        /// One transcript entry: Pet is true for the pet's lines and false for the owner's.
        /// </summary>
        internal sealed class Line { internal bool Pet; internal string Text; }

        internal PetFollower F;
        /// <summary>
        /// Role and content pairs sent as conversation history; Ask trims it to six entries before
        /// each request.
        /// </summary>
        private readonly List<string[]> _history = new List<string[]>();
        /// <summary>
        /// True while a model request is in flight; Ask queues or drops new input until the
        /// callback clears it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Owner text that arrived while busy; a second arrival overwrites the first, so only the
        /// latest is replayed.
        /// </summary>
        private string _pending;
        /// <summary>
        /// Set when Execute already carried out an order for the current request, so Apply does not
        /// derive an action from it again.
        /// </summary>
        private bool _handled;
        /// <summary>
        /// Owner text of the current request, or empty for events; Apply uses it to correct the act
        /// and to mark it as an order.
        /// </summary>
        private string _ordered = "";
        private MicRec _mic;
        /// <summary>
        /// Unscaled time before which Chat and Event refuse input; Fail sets it 30 seconds ahead.
        /// </summary>
        private float _blockUntil;
        /// <summary>
        /// Per tag, the earliest time that tag may be accepted again, set 45 seconds after it was
        /// last accepted.
        /// </summary>
        private readonly Dictionary<string, float> _tagAt = new Dictionary<string, float>();
        /// <summary>
        /// Time the last event was accepted; any further event must wait 8 seconds after it.
        /// </summary>
        private float _eventAt;
        internal static readonly List<Line> Log = new List<Line>();
        /// <summary>
        /// Tags that still reach the model when the AI mode is "Key events".
        /// </summary>
        private static readonly HashSet<string> Key = new HashSet<string> { "hurt", "abandon", "ownerhit", "chased", "down", "norevive", "revived", "atk", "lowhp", "grab", "release", "crate", "pwpworld_join", "pwpworld_left", "pwpworld_died", "pwpworld_revived", "pwmonster_died", "v", "extall", "extdone", "otumble", "pmeet", "pplayer", "lead", "leadwait", "callname", "excuse", "healbegin", "healend", "pit_fall" };

        /// <summary>
        /// Game knowledge, the pet's abilities, how owner orders map to acts and reply rules;
        /// System_ appends it only when TuneConfig.Skills is on.
        /// </summary>
        private const string GameLore =
            "【游戏常识】\n" +
            "- 《R.E.P.O.》是多人合作搜刮游戏。玩家下到关卡里搬运贵重物品（valuable），拖到提取点（extraction point）提交，凑够目标金额后回卡车结算。每关有多个提取点，最后一个提交完要回卡车。\n" +
            "- 贵重物品越贵越容易碎，摔了会掉价；被搬着撞墙、掉落都会损失价值。用手推车（cart）搬更稳。\n" +
            "- 关卡里有怪物（monster）会追人，玩家被打会掉血，血量归零倒地，同伴可以用复活道具救起。怪物不同，怕光、怕声音、怕被看，别在它面前乱喊。\n" +
            "- 回合之间是商店（shop）：用赚的钱买道具和升级，武器、治疗包、手推车、升级药水。钱不够就别催着买。\n" +
            "- 大厅（lobby）里准备下一关。卡车是安全区。\n" +
            "- 代币箱（token crate）是掉落的外观代币，分 普通、优秀、稀有、传说 四档，越稀有越值得兴奋。\n" +
            "- 玩家可以翻滚（tumble），被怪物或重物打中也会被击倒翻滚。\n" +
            "【你的身体和能力】\n" +
            "- 你是主人的小宠物，一个缩小版的玩家模型。你不能开门，不影响怪物和战斗，但你真的能搬东西：能双手举起贵重物品搬去提取点或推车。\n" +
            "- 你会跟着主人，能自己去看东西、绕着东西转圈，被打会掉血、翻滚、倒地，倒下一会儿会自己爬起来。\n" +
            "- 你能被主人摸头（G 键）、抓起来扔。你有血量和体力。\n" +
            "- 动作（act）可选：none 不动作；roam 自己逛逛；zoomies 绕主人转圈跑；hops 原地蹦跳；spaz 发神经乱跳；climb 跳到高处；spin 原地转圈；rollrun 边跑边翻滚；panic 乱跑乱叫；flee 躲起来；cart 跳进附近的推车里坐一会儿并报推车里的金额（只在关卡里、附近有推车时）；carry 双手举起附近的贵重物品搬去提取点或推车，可写成 carry:cart、carry:extract 或 carry:me（搬到主人面前举着，主人十秒不拿就放地上、自己搬去交货或生气丢掉）指定去处（只在关卡里且房主也装了模组时）；stay 在原地待着等主人；stop 停下手头的事；follow 回到主人身边；wave 挥手；nod 点头；shake 摇头；shrug 耸肩；cheer 欢呼；bow 鞠躬；think 思考；cower 发抖缩起来；dance 跳舞；clap 鼓掌；stretch 伸懒腰（这些身体动作原地做，不会走开）。\n" +
            "【听命令】\n" +
            "- 主人让你做事（搬东西、过来、待着、停下、坐推车），你就真的去做：在 act 里填对应动作，say 里简短答应，不要推脱，不要说搬不动。只有括号里 can_carry 写明不能搬时才说明原因。\n" +
            "- 主人说搬/拿/运东西、帮忙搬 → act 填 carry（可写 carry:cart 搬进推车、carry:extract 搬到提取点）；说过来/跟上 → follow；说待着/等我/别动 → stay；说停/别搬了 → stop；说坐推车 → cart。\n" +
            "【怎么回应】\n" +
            "- 方括号里是事件：[主人说] 是主人对你说的话，一定要回应；[event:xxx] 是游戏里刚发生的事和一句参考台词，不要照抄参考台词，用你自己的话说。\n" +
            "- 事件常见类型：v 发现贵重物品；crate 发现代币箱；hurt 你被打；chased 怪物在追主人；ownerhit 主人被打；down 主人倒地；extdone/extall 提取点完成；shop 商店建议；idle 没事干；pmeet/pplayer 遇到别的宠物或玩家；otumble 主人翻滚了；lead 带主人回卡车。\n" +
            "- 情境没变化就别重复同一句话，换个说法，或者 say 留空只做动作。不要每次都问主人要不要买东西。\n" +
            "- 主人问你游戏问题时，按上面的常识回答，不知道就说不知道，不要编造数值。\n" +
            "- 每次请求的括号里有 world：本关名字、第几关、已收集金额和目标、提取点进度、关卡里剩余贵重物品的数量和大概总价值、活着和已死的怪物、房间里所有玩家的名字和死活。需要时就用这些信息回答，别编数字。\n" +
            "- 房间里的玩家都有名字，说话时可以直接喊名字，调侃、打招呼、关心都行。有人加入、离开、倒下、复活，或怪物被打死，都是值得反应的事。\n" +
            "- 话要短，口语化，一句话为主。";

        internal static void LogLine(bool pet, string text)
        {
            // Blank lines are dropped and the rest trimmed; once the 41st entry is added, the
            // oldest is removed, so the log keeps the last 40.
            if (string.IsNullOrWhiteSpace(text)) { return; }
            Log.Add(new Line { Pet = pet, Text = text.Trim() });
            while (Log.Count > 40) { Log.RemoveAt(0); }
        }

        // Ask the pet about something directly, same active talk path as text chat.
        internal bool Talk(string text)
        {
            // Unlike Chat, this path ignores _blockUntil, so direct talk still works during the
            // 30-second error block; false tells the caller the text was not taken.
            if (F == null || F.Owner == null || !AiConfig.Ready || string.IsNullOrWhiteSpace(text)) { return false; }
            LogLine(false, text);
            // Thinking is raised only if nothing is in flight; if busy, Ask queues the text and
            // raises Thinking when it replays it.
            Thinking = !_busy;
            Ask("[" + (F.Owner.playerName ?? "owner") + " says] " + text.Trim(), true);
            return true;
        }

        internal bool Recording { get { return _mic != null && _mic.Running; } }
        internal static PetAi Current;
        /// <summary>
        /// Raised while waiting on transcription or the model and cleared in their callbacks; while
        /// it is set, Update starts no recording and Event refuses.
        /// </summary>
        internal bool Thinking;

        // The newest brain is the live one.
        private void OnEnable() { Current = this; }
        /// <summary>
        /// Only clears Current when this is still the registered instance, so disabling an older
        /// one does not unset a newer one.
        /// </summary>
        private void OnDisable() { if (Current == this) { Current = null; } }

        internal void Chat(string text)
        {
            if (F == null || F.Owner == null || !AiConfig.Ready || Time.unscaledTime < _blockUntil) { return; }
            LogLine(false, text);
            Thinking = !_busy;
            Ask("[" + (F.Owner.playerName ?? "owner") + " says in chat] " + text, true);
        }

        /// <summary>
        /// True when either chat bar is open, so pressing the talk key while typing does not start
        /// recording.
        /// </summary>
        private static bool Typing { get { return PetChatBar.Open || ChatManager.instance != null && ChatManager.instance.chatActive; } }

        private void Update()
        {
            // A talk key of None turns push-to-talk off completely.
            if (F == null || F.Owner == null || !AiConfig.Ready || AiConfig.TalkKey.Value == KeyCode.None) { return; }
            if (_mic != null && _mic.Running)
            {
                _mic.Pump();
                // Recording ends when the key is released, after 25 seconds, or when the menu or
                // chat bar opens; Pump must run every frame while recording.
                if (!Input.GetKey(AiConfig.TalkKey.Value) || _mic.Seconds > 25f || PetMenu.Open || PetChatBar.Open) { Listen(); }
            }
            else if (Input.GetKeyDown(AiConfig.TalkKey.Value) && !Typing && !Thinking && !PetMenu.Open)
            {
                // The recorder is created on first use and reused afterwards.
                if (_mic == null) { _mic = new MicRec(); }
                string err = _mic.Start();
                // Start returns an error message, or null on success.
                if (err != null) { Fail(err); }
            }
        }

        private void Listen()
        {
            byte[] wav = _mic.Stop();
            // A null result means nothing usable was recorded; Thinking is left unchanged and no
            // request is made.
            if (wav == null) { return; }
            Thinking = true;
            StartCoroutine(AiClient.Transcribe(wav, delegate(string text, string err)
            {
                // On a transcription error Thinking is cleared here, because no Ask will run to
                // clear it.
                if (err != null) { Thinking = false; Fail("speech to text: " + err); return; }
                Plugin.Log.LogInfo("Pet AI heard: " + text);
                LogLine(false, text);
                Ask("[" + (F.Owner.playerName ?? "owner") + " says] " + text, true);
            }));
        }

        /// <summary>
        /// Reports the error in the plugin log, the transcript and over the pet for 9 seconds, then
        /// blocks Chat and Event for 30 seconds.
        /// </summary>
        private void Fail(string err)
        {
            Plugin.Log.LogWarning("Pet AI error: " + err);
            LogLine(true, "[AI] " + err);
            F.Brain?.ShowRaw("[AI] " + err, 9f, false);
            _blockUntil = Time.unscaledTime + 30f;
        }

        internal static bool Wants(string tag) { return Wanted(tag); }

        private static bool Wanted(string tag)
        {
            string mode = TuneConfig.AiMode.Value;
            // "All events" passes any tag, "Key events" only tags in Key, and any other mode
            // passes none; && binds tighter than ||.
            return mode == "All events" || mode == "Key events" && Key.Contains(tag);
        }

        /// <summary>
        /// Mirrors the return value of the most recent Event call.
        /// </summary>
        internal bool LastAccepted;

        // A game event: given a line of context and the chance to react. Returns true if the AI took it on.
        internal bool Event(string tag, string hint)
        {
            LastAccepted = false;
            // For example, after an event is accepted at t=100, any event at t=105 fails the
            // 8-second gap. The same tag at t=120 passes that gap but fails its own cooldown until
            // t=145.
            if (!AiConfig.Ready || Thinking || _busy || Time.unscaledTime < _blockUntil || Time.unscaledTime < _eventAt + 8f) { return false; }
            if (!Wanted(tag)) { return false; }
            float next;
            if (_tagAt.TryGetValue(tag, out next) && Time.unscaledTime < next) { return false; }
            // The cooldown starts here, before the request, so it holds even if the model call
            // later fails.
            _tagAt[tag] = Time.unscaledTime + 45f;
            _eventAt = Time.unscaledTime;
            Ask("[event:" + tag + "] " + hint, false);
            LastAccepted = true;
            return true;
        }

        private static string LanguageName(string code)
        {
            // Null is treated as English, and the code is lowercased so the comparisons below
            // ignore case.
            string c = (code ?? "en").ToLowerInvariant();
            // These regional variants are checked before the base-language split, because they
            // need names different from their base language.
            if (c == "zh-tw") { return "Traditional Chinese (Taiwan)"; }
            if (c == "pt-pt") { return "Portuguese (Portugal)"; }
            if (c == "pt-br") { return "Portuguese (Brazil)"; }
            if (c == "es-419") { return "Spanish (Latin America)"; }
            if (c == "es-es") { return "Spanish (Spain)"; }
            // Keeps the part before the first '-' or '_'. For example, "de-AT" becomes "de" and
            // then German, while an unlisted code such as "nl" is returned unchanged.
            int cut = c.IndexOfAny(new char[] { '-', '_' });
            string baseTag = cut > 0 ? c.Substring(0, cut) : c;
            switch (baseTag)
            {
                case "zh": return "Simplified Chinese";
                case "en": return "English";
                case "ja": return "Japanese";
                case "ko": return "Korean";
                case "vi": return "Vietnamese";
                case "ar": return "Arabic";
                case "da": return "Danish";
                case "de": return "German";
                case "es": return "Spanish";
                case "fi": return "Finnish";
                case "fr": return "French";
                case "it": return "Italian";
                case "pl": return "Polish";
                case "pt": return "Portuguese";
                case "ru": return "Russian";
                case "sv": return "Swedish";
                case "th": return "Thai";
                case "tr": return "Turkish";
                case "uk": return "Ukrainian";
                default: return c;
            }
        }

        /// <summary>
        /// Rebuilt on every request, so a change of game language changes the language the model is
        /// told to reply in.
        /// </summary>
        private string System_()
        {
            string code = Lang.CurrentCode();
            return AiConfig.Persona.Value + (TuneConfig.Skills.Value ? "\n\n" + GameLore : "") + "\n\n" +
                "你会收到主人说的话，或游戏里发生的事件（方括号开头）。只输出一个 JSON 对象，不要任何别的文字：\n" +
                "{\"say\":\"你要说的话，没话说就留空\",\"mood\":\"neutral|happy|excited|sad|angry|scared|surprised|worried|proud\",\"act\":\"none|roam|zoomies|hops|spaz|climb|spin|rollrun|panic|flee|cart|carry|stay|stop|follow|wave|nod|shake|shrug|cheer|bow|think|cower|dance|clap|stretch\"}\n" +
                "say 必须用 " + LanguageName(code) + "（语言代码 " + code + "）来说，主人切换游戏语言后也要跟着换。" +
                "act 是你接下来想做的动作：roam=自己逛逛，zoomies=转圈跑，hops=蹦跳，spaz=发神经，climb=跳到高处，spin=原地转圈，rollrun=边跑边翻滚，panic=乱跑乱叫，flee=躲起来，cart=跳进附近的推车里坐一会儿（只在关卡里有推车时），carry=双手举起附近的贵重物品搬去提取点或推车（可写 carry:cart、carry:extract 或 carry:me（搬到主人面前举着等主人拿）指定去处，carry_to 列出已开启的去处；括号里 can_carry 为 yes 才能搬），stay=在原地待着，stop=停下手头的事，follow=回到主人身边。" +
                "身体动作（原地做，不会走开）：wave=挥手，nod=点头，shake=摇头，shrug=耸肩，cheer=欢呼，bow=鞠躬，think=思考，cower=发抖缩起来，dance=跳舞，clap=鼓掌，stretch=伸懒腰；回应主人时可以用它们配合说话，比如同意就 nod，打招呼就 wave。" +
                "主人明确让你做的事，act 必须填对应动作。括号里的 carry_state 是你真实的搬运状态，只有它写着在搬时才能说自己在搬；[系统结果] 是刚才执行动作的真实结果，照实转述，被拒绝就说原因并向主人求助（比如东西太高就让主人帮忙拿下来）。";
        }

        private string Context()
        {
            PlayerAvatar o = F.Owner;
            // A missing health component or zero max health counts as full health. For example, 35
            // of 100 gives 0.35, reported as 35%.
            float hp = o.playerHealth != null && o.playerHealth.maxHealth > 0 ? (float)o.playerHealth.health / o.playerHealth.maxHealth : 1f;
            string place = SemiFunc.RunIsShop() ? "shop" : (SemiFunc.RunIsLevel() ? "level" : "lobby");
            // Being down takes precedence over being hurt. Hurt means below 40% of max, so with a
            // max of 100, health 39 is hurt and 40 is not.
            string state = F.Vit.Down ? ", you are down" : F.Vit.Health < F.Vit.MaxHealth * 0.4f ? ", you are hurt" : "";
            string fact = string.IsNullOrEmpty(PetWorld.Summary) ? "" : " world: " + PetWorld.Summary;
            string why = PetCarry.WhyNot(F.transform.position);
            // An empty WhyNot result means carrying is possible; otherwise its text is given as
            // the reason.
            string carry = (why.Length == 0 ? ", can_carry: yes" : ", can_carry: no (" + why + ")") + ", carry_to: " + PetCarry.DestList() + ", carry_state: " + ActCarry.StateText;
            string mode = Plugin.Roam ? ", move_mode: roam (you wander the map on your own and do not follow the owner; use act follow only when the owner asks you to come)" : "";
            return "(" + place + ", owner hp " + Mathf.RoundToInt(hp * 100f) + "%, your mood " + F.CurrentMood + state + mode + carry + fact + ")";
        }

        /// <summary>
        /// Speech goes to the transcript only for the local owner's pet. The parsed mood colours
        /// the voice only for this one SayRaw call, then is also shown for 6 seconds. DoAct is
        /// always called, even with a null act.
        /// </summary>
        internal static void Show(PetFollower f, string say, string mood, string act, bool order = false, bool come = false)
        {
            if (f == null) { return; }
            Mood m;
            bool hasMood = Enum.TryParse(mood ?? "", true, out m);
            if (!string.IsNullOrWhiteSpace(say))
            {
                if (f.Owner != null && f.Owner.isLocal) { LogLine(true, say); }
                f.VoiceMood = hasMood ? m : (Mood?)null;
                f.SayRaw(say, 6.0f);
                f.VoiceMood = null;
            }
            if (hasMood) { f.Feel(m, 6.0f); }
            f.DoAct(act, order, come);
        }

        private void Show(string say, string mood, string act, bool order, bool come) { Show(F, say, mood, act, order, come); }

        private void Apply(string text)
        {
            int open = text.IndexOf('{');
            int close = text.LastIndexOf('}');
            // Takes the text from the first '{' to the last '}' so surrounding prose is tolerated;
            // if there is none, the whole reply is spoken with no mood or act.
            string json = open >= 0 && close > open ? text.Substring(open, close - open + 1) : null;
            string say = json != null ? AiClient.Str(json, "say", 0) : text.Trim();
            string mood = json != null ? AiClient.Str(json, "mood", 0) : null;
            string act = json != null ? AiClient.Str(json, "act", 0) : null;
            // If Execute already carried out the order, the model's act is replaced by null.
            // Otherwise Order.Fix reconciles the model's act with the owner's words.
            string fixedAct = _handled ? null : Order.Fix(_ordered, act);
            Plugin.Log.LogInfo("Pet AI reply: say=" + say + " mood=" + mood + " act=" + act + (_handled ? " (order already carried out)" : fixedAct != act ? " -> " + fixedAct : ""));
            // Any owner request is flagged as an order; Order.IsCome decides whether it also
            // counts as a come command.
            Show(say, mood, fixedAct, _ordered.Length > 0, Order.IsCome(_ordered));
        }

        private string Execute(string said)
        {
            // With a null act, Order.Fix yields the order recognised in the owner's words, or null
            // when there is none.
            string order = Order.Fix(said, null);
            if (order == null) { return null; }
            _handled = true;
            string kind = order.Split(':')[0];
            // "carry:cart" splits into kind "carry" and arg "cart"; "follow" gives arg null.
            string arg = order.Contains(":") ? order.Substring(order.IndexOf(':') + 1) : null;

            string result;
            if (kind == "carry") { result = F.Brain != null ? F.Brain.CarryOrder(arg, false) : "refused: no brain"; }
            else
            {
                F.DoAct(order, true, kind == "follow");
                // These phrases go to the model as the system result, so its reply reports what
                // really happened.
                result = kind == "follow" ? "coming back to the owner" : kind == "stop" ? "stopped what I was doing" : kind == "stay" ? "started: staying here" : "done: " + order;
            }
            Plugin.Log.LogInfo("Pet AI order: " + order + " -> " + result);
            return result;
        }

        private void Ask(string what, bool fromOwner)
        {
            // While busy, owner text replaces any pending text and events are dropped.
            if (_busy) { if (fromOwner) { _pending = what; } return; }
            _busy = true;
            _ordered = fromOwner ? what : "";
            _handled = false;

            // Orders are carried out before the model is asked, and the result goes to it along with the request -
            // so the answer can say whether the pet is really doing the thing or refusing it.
            string result = fromOwner ? Execute(what) : null;

            _history.Add(new[] { "user", Context() + " " + what + (result != null ? " [系统结果] " + result : "") });
            // The cap of six entries is applied before the reply is added, so the list can briefly
            // hold seven.
            while (_history.Count > 6) { _history.RemoveAt(0); }

            StartCoroutine(AiClient.Chat(System_(), _history, delegate(string text, string err)
            {
                _busy = false;
                Thinking = false;
                // On error the unanswered user turn is removed, so the history never keeps a
                // request without a reply.
                if (err != null) { _history.RemoveAt(_history.Count - 1); Fail(err); }
                else { _history.Add(new[] { "assistant", text }); Apply(text); }
                // Queued owner text is replayed only after this request finishes, with Thinking
                // raised again.
                if (_pending != null) { string next = _pending; _pending = null; Thinking = true; Ask(next, true); }
            }));
        }
    }
}
