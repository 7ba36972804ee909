// Stand-in for the AI service's chat model (POST .../chat/completions): the reply is computed from
// the request's last user turn, never canned. Also answers the chat-style speech form (a request
// with an "audio" member or "audio" in its modalities) with a base64 WAV in message.audio.data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AiServer;

internal static class Chat
{
    // The act names PetAi's system prompt offers (PetAi.System_), and a few Chinese words for them.
    static readonly string[] Acts =
    {
        "none", "roam", "zoomies", "hops", "spaz", "climb", "spin", "rollrun", "panic", "flee", "cart", "carry",
        "stay", "stop", "follow", "wave", "nod", "shake", "shrug", "cheer", "bow", "think", "cower", "dance", "clap", "stretch",
    };
    static readonly (string Word, string Act)[] ActWordsCjk =
    {
        ("转圈跑", "zoomies"), ("逛逛", "roam"), ("蹦", "hops"), ("发神经", "spaz"), ("跳到高处", "climb"), ("爬", "climb"),
        ("转圈", "spin"), ("翻滚", "rollrun"), ("乱跑", "panic"), ("躲", "flee"), ("推车", "cart"), ("搬", "carry"),
        ("待着", "stay"), ("别动", "stay"), ("等我", "stay"), ("停", "stop"), ("过来", "follow"), ("跟上", "follow"),
        ("跟着", "follow"), ("挥手", "wave"), ("招手", "wave"), ("点头", "nod"), ("摇头", "shake"), ("耸肩", "shrug"),
        ("欢呼", "cheer"), ("鞠躬", "bow"), ("思考", "think"), ("发抖", "cower"), ("跳舞", "dance"), ("鼓掌", "clap"),
        ("伸懒腰", "stretch"),
    };
    // The mood names PetAi parses (enum Mood, case-insensitive), and a few other words for them.
    static readonly (string Word, string Mood)[] MoodWords =
    {
        ("neutral", "neutral"), ("happy", "happy"), ("glad", "happy"), ("excited", "excited"), ("sad", "sad"),
        ("angry", "angry"), ("mad", "angry"), ("scared", "scared"), ("afraid", "scared"), ("surprised", "surprised"),
        ("worried", "worried"), ("proud", "proud"),
        ("开心", "happy"), ("高兴", "happy"), ("兴奋", "excited"), ("激动", "excited"), ("难过", "sad"), ("伤心", "sad"),
        ("生气", "angry"), ("害怕", "scared"), ("惊讶", "surprised"), ("吃惊", "surprised"), ("担心", "worried"),
        ("骄傲", "proud"), ("自豪", "proud"),
    };

    internal static string Clip(string s, int max)
    {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length > max ? s.Substring(0, max) + "…" : s;
    }

    static string Text(JsonElement content)
    {
        if (content.ValueKind == JsonValueKind.String) return content.GetString();
        if (content.ValueKind == JsonValueKind.Array)
        {
            var b = new StringBuilder();
            foreach (var part in content.EnumerateArray())
                if (part.ValueKind == JsonValueKind.Object && part.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                    b.Append(t.GetString());
            return b.ToString();
        }
        return "";
    }

    internal static Program.Answer Answer(JsonElement root, string model)
    {
        if (!root.TryGetProperty("messages", out var msgs) || msgs.ValueKind != JsonValueKind.Array || msgs.GetArrayLength() == 0)
            return Program.Error(400, "messages must be a non-empty array", "missing_messages");
        var list = new List<(string Role, string Text)>();
        foreach (var m in msgs.EnumerateArray())
        {
            string role = m.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : "";
            string text = m.TryGetProperty("content", out var c) ? Text(c) : "";
            list.Add((role, text ?? ""));
        }

        bool wantsAudio = root.TryGetProperty("audio", out var audio) && audio.ValueKind == JsonValueKind.Object;
        if (root.TryGetProperty("modalities", out var mods) && mods.ValueKind == JsonValueKind.Array)
            foreach (var x in mods.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && x.GetString() == "audio") wantsAudio = true;
        if (wantsAudio) return SpeakReply(list, model, audio);

        string system = "", user = null;
        foreach (var (role, text) in list)
        {
            if (role == "system" && system.Length == 0) system = text;
            if (role == "user") user = text;
        }
        if (user == null) return Program.Error(400, "messages hold no user turn", "missing_user");

        // Only the language code is read from the system prompt; say, mood and act come from
        // keyword matching on the last user turn, so a changed prompt or act list has no effect
        // here, unlike a real model.
        var (say, mood, act, lang) = Reply(system, user);
        var content = Encoding.UTF8.GetString(Program.Json(w =>
        {
            w.WriteStartObject();
            w.WriteString("say", say);
            w.WriteString("mood", mood);
            w.WriteString("act", act);
            w.WriteEndObject();
        }));
        int promptWords = 0;
        // The usage figures are whitespace-separated word counts of all turns and of the say text,
        // not tokenizer token counts as a real service reports.
        foreach (var (_, text) in list) promptWords += text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
        var body = Completion(model, w => w.WriteString("content", content), w =>
        {
            w.WriteStartObject("usage");
            w.WriteNumber("prompt_tokens", promptWords);
            w.WriteNumber("completion_tokens", say.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length);
            w.WriteEndObject();
        });
        return Program.Ok(body, "model=" + model + " lang=" + lang + " user=\"" + Clip(user, 160) + "\" -> " + content);
    }

    // A chat.completion reply with one assistant message; message writes the message's own members, tail the
    // reply's members after the model.
    static byte[] Completion(string model, Action<Utf8JsonWriter> message, Action<Utf8JsonWriter> tail) => Program.Json(w =>
    {
        w.WriteStartObject();
        w.WriteString("id", "chatcmpl-" + Stamp());
        w.WriteString("object", "chat.completion");
        w.WriteStartArray("choices");
        w.WriteStartObject();
        w.WriteNumber("index", 0);
        w.WriteStartObject("message");
        w.WriteString("role", "assistant");
        message(w);
        w.WriteEndObject();
        w.WriteString("finish_reason", "stop");
        w.WriteEndObject();
        w.WriteEndArray();
        w.WriteString("model", model);
        tail(w);
        w.WriteEndObject();
    });

    static string Stamp() => DateTime.UtcNow.Ticks.ToString("x", CultureInfo.InvariantCulture);

    // Chat-style speech: the text is the last assistant turn when the conversation ends with one
    // (the style instruction is then the user turn), else the last user turn.
    static Program.Answer SpeakReply(List<(string Role, string Text)> list, string model, JsonElement audio)
    {
        var last = list[list.Count - 1];
        string text = last.Role == "assistant" ? last.Text : null;
        if (text == null)
            for (int i = list.Count - 1; i >= 0 && text == null; i--)
                if (list[i].Role == "user") text = list[i].Text;
        if (string.IsNullOrEmpty(text)) return Program.Error(400, "nothing to speak", "missing_input");
        string format = audio.ValueKind == JsonValueKind.Object && audio.TryGetProperty("format", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : "wav";
        // Only wav output is produced; a request for another format such as mp3, flac or opus,
        // which the real service accepts, gets a 400 here.
        if (!string.Equals(format, "wav", StringComparison.OrdinalIgnoreCase))
            return Program.Error(400, "audio.format " + format + " is not offered here (wav)", "unsupported_format");
        string voice = audio.ValueKind == JsonValueKind.Object && audio.TryGetProperty("voice", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        var wav = Wav.Synth(text, 16000);
        var body = Completion(model, w =>
        {
            w.WriteNull("content");
            w.WriteStartObject("audio");
            w.WriteString("id", "audio-" + Stamp());
            w.WriteString("data", Convert.ToBase64String(wav));
            w.WriteString("transcript", text);
            w.WriteEndObject();
        }, w => { });
        return Program.Ok(body, "chat-style speech model=" + model + " voice=" + voice + " "
            + Wav.Seconds(text).ToString("0.00", CultureInfo.InvariantCulture) + " s for \"" + Clip(text, 60) + "\"");
    }

    // What the last user turn says, split the way PetAi builds it:
    //   "(context) [Name says] text [系统结果] result"  or  "(context) [event:tag] hint".
    internal sealed class Turn
    {
        public string Name;
        public string EventTag;
        public string Text = "";
        public string Result;
    }

    internal static Turn Split(string user)
    {
        var t = new Turn();
        string s = (user ?? "").Trim();
        if (s.StartsWith("("))
        {
            int depth = 0, i = 0;
            for (; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && --depth == 0) break;
            }
            s = i < s.Length ? s.Substring(i + 1).TrimStart() : s;
        }
        int res = s.IndexOf("[系统结果]", StringComparison.Ordinal);
        if (res >= 0)
        {
            t.Result = s.Substring(res + "[系统结果]".Length).Trim();
            s = s.Substring(0, res).TrimEnd();
        }
        if (s.StartsWith("["))
        {
            int close = s.IndexOf(']');
            if (close > 0)
            {
                string tag = s.Substring(1, close - 1).Trim();
                s = s.Substring(close + 1).Trim();
                if (tag.StartsWith("event:", StringComparison.Ordinal)) t.EventTag = tag.Substring(6).Trim();
                else
                {
                    int says = tag.IndexOf(" says", StringComparison.Ordinal);
                    t.Name = says > 0 ? tag.Substring(0, says).Trim() : tag;
                }
            }
        }
        t.Text = s;
        return t;
    }

    internal static (string Say, string Mood, string Act, string Lang) Reply(string system, string user)
    {
        var turn = Split(user);
        string lang = LangOf(system, turn.Text);
        string act = FindAct(turn.Text);
        string mood = FindMood(turn.Text);
        if (mood == null)
        {
            if (turn.Result != null && turn.Result.StartsWith("refused", StringComparison.OrdinalIgnoreCase)) mood = "worried";
            else if (turn.Text.IndexOf('!') >= 0 || turn.Text.IndexOf('！') >= 0) mood = "excited";
            else mood = "neutral";
        }
        return (Say(lang, turn, act, mood), mood, act, lang);
    }

    // The language PetAi's system prompt asks for ("语言代码 xx"); without one, the script of the text.
    static string LangOf(string system, string text)
    {
        var m = Regex.Match(system ?? "", @"语言代码\s*([A-Za-z]{2,3}(?:[-_][A-Za-z0-9]+)?)");
        if (m.Success) return m.Groups[1].Value.ToLowerInvariant();
        foreach (var c in text ?? "")
        {
            if (c >= 0x3040 && c <= 0x30FF) return "ja";
            if (c >= 0xAC00 && c <= 0xD7AF) return "ko";
        }
        foreach (var c in text ?? "")
            if (c >= 0x4E00 && c <= 0x9FFF) return "zh";
        return "en";
    }

    static IEnumerable<(int At, int Len, string Word)> LatinWords(string lower)
    {
        int i = 0;
        while (i < lower.Length)
        {
            if (lower[i] >= 'a' && lower[i] <= 'z')
            {
                int start = i;
                while (i < lower.Length && lower[i] >= 'a' && lower[i] <= 'z') i++;
                yield return (start, i - start, lower.Substring(start, i - start));
            }
            else i++;
        }
    }

    // "clap" matches clap, claps, clapped, clapping; "dance" matches dancing; "hops" matches hop.
    static bool SameWord(string token, string word)
    {
        if (token == word) return true;
        string stem = word.EndsWith("s") && word.Length > 3 ? word.Substring(0, word.Length - 1) : word;
        foreach (var b in new[] { word, stem })
        {
            if (token == b + "s" || token == b + "es" || token == b + "ed" || token == b + "ing" || token == b) return true;
            if (b.EndsWith("e") && (token == b.Substring(0, b.Length - 1) + "ing" || token == b + "d")) return true;
            char last = b[b.Length - 1];
            if ("bdgklmnprt".IndexOf(last) >= 0 && (token == b + last + "ing" || token == b + last + "ed")) return true;
        }
        return false;
    }

    static string FindAct(string text)
    {
        string lower = (text ?? "").ToLowerInvariant();
        int bestAt = int.MaxValue, bestLen = 0;
        string best = null;
        var found = new HashSet<string>();
        foreach (var (at, len, token) in LatinWords(lower))
            foreach (var a in Acts)
                if (a != "none" && SameWord(token, a))
                {
                    found.Add(a);
                    if (at < bestAt) { bestAt = at; bestLen = len; best = a; }
                }
        foreach (var (word, a) in ActWordsCjk)
        {
            int at = lower.IndexOf(word, StringComparison.Ordinal);
            if (at < 0) continue;
            found.Add(a);
            if (at < bestAt || (at == bestAt && word.Length > bestLen)) { bestAt = at; bestLen = word.Length; best = a; }
        }
        if (best == null) return "none";
        // A carry that names a place keeps it, the way PetAi's prompt allows (carry:cart/extract/me).
        if (best == "carry" || (best == "cart" && found.Contains("carry")))
        {
            if (found.Contains("cart") || lower.Contains("车里")) return "carry:cart";
            if (lower.Contains("extract") || lower.Contains("提取点")) return "carry:extract";
            foreach (var (_, _, token) in LatinWords(lower)) if (token == "me") return "carry:me";
            if (lower.Contains("给我") || lower.Contains("我面前")) return "carry:me";
            return "carry";
        }
        return best;
    }

    static string FindMood(string text)
    {
        string lower = (text ?? "").ToLowerInvariant();
        int bestAt = int.MaxValue;
        string best = null;
        foreach (var (at, _, token) in LatinWords(lower))
            foreach (var (word, mood) in MoodWords)
                if (word[0] < 128 && token == word && at < bestAt) { bestAt = at; best = mood; }
        foreach (var (word, mood) in MoodWords)
        {
            if (word[0] < 128) continue;
            int at = lower.IndexOf(word, StringComparison.Ordinal);
            if (at >= 0 && at < bestAt) { bestAt = at; best = mood; }
        }
        return best;
    }

    // An echo-style line built from the turn's own words, in the asked language.
    static string Say(string lang, Turn turn, string act, string mood)
    {
        string w = Clip(turn.Text, 80);
        // An event hint gets closing punctuation so what follows reads as a new sentence.
        if (turn.EventTag != null && w.Length > 0 && ".!?。！？…".IndexOf(w[w.Length - 1]) < 0)
            w += lang.StartsWith("zh") || lang.StartsWith("ja") ? "。" : ".";
        string name = turn.Name;
        string baseLang = lang.Split('-', '_')[0];
        bool doing = act != "none";
        var b = new StringBuilder();
        switch (baseLang)
        {
            case "zh":
                if (turn.EventTag != null) b.Append("哎，").Append(turn.EventTag).Append("！").Append(w);
                else if (w.Length > 0) b.Append(name != null ? name + "，" : "").Append("你说“").Append(w).Append("”。");
                if (doing) b.Append("我来").Append(act).Append("！");
                if (mood != "neutral") b.Append("我现在 ").Append(mood).Append("。");
                if (turn.Result != null) b.Append("结果：").Append(Clip(turn.Result, 60)).Append("。");
                break;
            case "ja":
                if (turn.EventTag != null) b.Append("あっ、").Append(turn.EventTag).Append("！").Append(w);
                else if (w.Length > 0) b.Append(name != null ? name + "、" : "").Append("「").Append(w).Append("」ですね。");
                if (doing) b.Append(act).Append("します！");
                if (turn.Result != null) b.Append("結果：").Append(Clip(turn.Result, 60)).Append("。");
                break;
            case "ko":
                if (turn.EventTag != null) b.Append("앗, ").Append(turn.EventTag).Append("! ").Append(w);
                else if (w.Length > 0) b.Append(name != null ? name + ", " : "").Append("\"").Append(w).Append("\" 라고 했죠. ");
                if (doing) b.Append(act).Append(" 할게요!");
                if (turn.Result != null) b.Append(" 결과: ").Append(Clip(turn.Result, 60));
                break;
            case "vi":
                if (turn.EventTag != null) b.Append("Ôi, ").Append(turn.EventTag).Append("! ").Append(w);
                else if (w.Length > 0) b.Append(name != null ? name + ", " : "").Append("bạn nói \"").Append(w).Append("\".");
                if (doing) b.Append(" Mình sẽ ").Append(act).Append("!");
                if (turn.Result != null) b.Append(" Kết quả: ").Append(Clip(turn.Result, 60)).Append('.');
                break;
            default:
                if (turn.EventTag != null) b.Append("Oh, ").Append(turn.EventTag).Append("! ").Append(w);
                else if (w.Length > 0) b.Append("You said \"").Append(w).Append('"').Append(name != null ? ", " + name : "").Append('.');
                if (doing) b.Append(" Doing ").Append(act).Append('!');
                if (mood != "neutral") b.Append(" I feel ").Append(mood).Append('.');
                if (turn.Result != null) b.Append(" Result: ").Append(Clip(turn.Result, 60)).Append('.');
                break;
        }
        return b.ToString().Trim();
    }
}
