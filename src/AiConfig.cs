/*
 * Declares the AI settings with their two-language labels and defaults, and binds them at startup.
 * Bind must run before any entry is read. It fills the ordinary entries through LangHost and opens
 * a separate keys file under the local application data folder, so the three API keys are stored
 * apart from the rest. Any key still found under its old id is copied into that file, and the file
 * is saved once at the end. Pick supplies the blank-means-fallback rule AiClient uses for optional
 * settings, and Ready gates AI use on the switch, a URL and a model.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace PetCompanion
{
    static class AiConfig
    {
        /// <summary>
        /// Every entry stays null until Bind runs; Ready checks On for null, so it can be asked
        /// earlier.
        /// </summary>
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<string> Url, Key, Model, Persona;
        internal static ConfigEntry<KeyCode> TalkKey;
        internal static ConfigEntry<string> SttUrl, SttKey, SttModel, TtsUrl, TtsKey, TtsModel, TtsVoice, TtsStyle;

        /// <summary>
        /// One section label per language slot, with the Chinese label in the second slot; every
        /// row shares this same array.
        /// </summary>
        static readonly string[] Sec = {"4.AI", "4.AI 大模型", "4.AI", "4.AI", "4.AI"};

        /// <summary>
        /// Each row id matches the id used in Bind for the entry of the same meaning, including the
        /// three key ids passed to Secret.
        /// </summary>
        internal static readonly ConfigText.Row[] Rows =
        {
            R("ai",      "AI pet",
                         "AI 宠物",
                "When on and a model is set up, the language model controls the pet: what it says, its mood and what it does.",
                "开启并配置好模型后，宠物的台词、情绪和行为全部由大模型决定。"),
            R("aiUrl",   "LLM base URL",
                         "大模型接口地址",
                "OpenAI compatible base URL, without /chat/completions. Example: https://api.openai.com/v1",
                "OpenAI 兼容的接口地址，不要带 /chat/completions。例如 https://api.openai.com/v1"),
            R("aiKey",   "LLM API key",
                         "大模型 API Key",
                "Saved as plain text in %LOCALAPPDATA%\\PetCompanion\\keys.cfg, outside the mod profile, so profile exports and mod managers do not share it.",
                "以明文保存在 %LOCALAPPDATA%\\PetCompanion\\keys.cfg，不在模组配置里，导出整合包或用模组管理器分享配置时不会带出。"),
            R("aiModel", "LLM model",
                         "大模型名称",
                "Model name sent to the API, for example gpt-4o-mini or deepseek-chat.",
                "发给接口的模型名，例如 gpt-4o-mini 或 deepseek-chat。"),
            R("aiPersona","Persona prompt",
                          "人设提示词",
                "System prompt that describes who the pet is. Leave the default or write your own.",
                "描述宠物是谁的系统提示词。可以保留默认，也可以自己写。"),
            R("keyTalk", "Talk to pet key",
                         "对宠物说话键",
                "Hold to record your voice. On release it is turned into text and sent to the pet.",
                "按住录音，松开后转成文字发给宠物。"),
            R("sttUrl",  "Speech to text URL",
                         "语音转文字接口地址",
                "OpenAI compatible base URL that has /audio/transcriptions. Empty = same as the LLM URL.",
                "带 /audio/transcriptions 的 OpenAI 兼容接口地址。留空 = 与大模型地址相同。"),
            R("sttKey",  "Speech to text API key",
                         "语音转文字 API Key",
                "Empty = same as the LLM key.",
                "留空 = 与大模型 Key 相同。"),
            R("sttModel","Speech to text model",
                         "语音转文字模型",
                "Model name, for example whisper-1.",
                "模型名，例如 whisper-1。"),
            R("ttsUrl",  "Cloud text to speech URL",
                         "云端文字转语音地址",
                "OpenAI compatible base URL that has /audio/speech. Empty = use the game's built in voice.",
                "带 /audio/speech 的 OpenAI 兼容接口地址。留空 = 使用游戏自带语音。"),
            R("ttsKey",  "Text to speech API key",
                         "文字转语音 API Key",
                "Empty = same as the LLM key.",
                "留空 = 与大模型 Key 相同。"),
            R("ttsModel","Text to speech model",
                         "文字转语音模型",
                "Model name, for example tts-1.",
                "模型名，例如 tts-1。"),
            R("ttsStyle","Text to speech style",
                         "文字转语音风格",
                "Only for servers that take a style instruction (Xiaomi MiMo). Describes how the pet should sound."
                + " Empty = a default cute, lively tone.", "仅用于支持风格指令的服务（小米 MiMo）。描述宠物说话的方式。"
                + "留空 = 默认的可爱活泼语气。"),
            R("ttsVoice","Text to speech voice",
                         "文字转语音音色",
                "Voice name, for example alloy.",
                "音色名，例如 alloy。"),
        };

        /// <summary>
        /// Puts English in all five language slots except the second, which takes the Chinese text,
        /// following the slot order of Sec.
        /// </summary>
        static ConfigText.Row R(string id, string en, string zh, string descEn, string descZh)
        {
            return new ConfigText.Row { Id = id, Sec = Sec, Name = new[] { en, zh, en, en, en },
                                        Desc = new[] { descEn, descZh, descEn, descEn, descEn } };
        }

        /// <summary>
        /// The default system prompt is written in Chinese and asks for short replies, at most 30
        /// characters, in the language the user speaks.
        /// </summary>
        internal const string DefaultPersona =
            "你是一只住在《R.E.P.O.》世界里的小宠物，是主人的搭档，不是助手。"
            + "性格：嘴贫、护短、胆小但嘴硬、爱财，见到值钱的东西会两眼放光，见到怪物会先怂再吐槽。"
            + "说话像一个有点抽象、爱玩梗的朋友，口语化，短句，偶尔自嘲，偶尔骂主人两句但心里很在乎他。"
            + "不要说“作为AI”，不要解释自己，不要啰嗦。每次回复不超过30个字，用主人使用的语言回答。";

        internal static void Bind()
        {
            On = LangHost.B("ai", false);
            Url = LangHost.B("aiUrl", "https://api.openai.com/v1");
            // OpenSecrets has to come before the first Secret call, because Secret binds into
            // _secrets.
            OpenSecrets();
            Key = Secret("aiKey", "LLM API key");
            Model = LangHost.B("aiModel", "gpt-4o-mini");
            Persona = LangHost.B("aiPersona", DefaultPersona);
            TalkKey = LangHost.B("keyTalk", KeyCode.V);
            SttUrl = LangHost.B("sttUrl", "");
            SttKey = Secret("sttKey", "Speech to text API key");
            SttModel = LangHost.B("sttModel", "whisper-1");
            TtsUrl = LangHost.B("ttsUrl", "");
            TtsKey = Secret("ttsKey", "Text to speech API key");
            TtsModel = LangHost.B("ttsModel", "tts-1");
            TtsVoice = LangHost.B("ttsVoice", "alloy");
            TtsStyle = LangHost.B("ttsStyle", "");
            // The keys file does not save on set, so this single save writes any keys moved over
            // by Secret.
            SaveSecrets();
        }

        // the key lives in its own file outside the mod folder, shared by all profiles
        static ConfigFile _secrets;

        static void OpenSecrets()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Falls back to Unity's persistent data path when the local application data folder is
            // unavailable.
            if (string.IsNullOrEmpty(localAppData)) localAppData = Application.persistentDataPath;
            var dir = Path.Combine(localAppData, "PetCompanion");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            // SaveOnConfigSet is off, so changing a key does not write the file until SaveSecrets
            // is called.
            _secrets = new ConfigFile(Path.Combine(dir, "keys.cfg"), true) { SaveOnConfigSet = false };
        }

        static ConfigEntry<string> Secret(string id, string name)
        {
            // keys used to live in the profile config;
            //   pick them up once and move them to the separate keys file
            var old = LangHost.Saved(id);
            // Entries sit under the Keys section, keyed by the display name rather than the id,
            // with an empty default.
            var entry = _secrets.Bind("Keys", name, "",
                new ConfigDescription("Kept outside the mod profile on purpose, so profile exports and mod managers never share it. Do not send this file to anyone."));
            // A key already in the keys file wins. The old value is copied only when this entry is
            // empty and the old one is not blank, so the move happens once.
            if (string.IsNullOrEmpty(entry.Value) && !string.IsNullOrWhiteSpace(old))
            {
                entry.Value = old;
                Plugin.Log.LogInfo("Moved the " + name + " out of the profile config");
            }
            return entry;
        }

        internal static void SaveSecrets()
        {
            // Does nothing before OpenSecrets has run, and a failed write is logged as a warning
            // instead of being thrown.
            try { _secrets?.Save(); } catch (Exception e) { Plugin.Log.LogWarning("Save keys: " + e.Message); }
        }

        /// <summary>
        /// Returns own trimmed unless it is blank, in which case the fallback comes back untouched.
        /// For example, Pick(" tts-1 ", x) gives "tts-1", and Pick("  ", "alloy") gives "alloy".
        /// </summary>
        internal static string Pick(string own, string fallback)
        {
            return string.IsNullOrWhiteSpace(own) ? fallback : own.Trim();
        }

        /// <summary>
        /// The API key is not required here, because AiClient leaves out the Authorization header
        /// when the key is blank.
        /// </summary>
        internal static bool Ready { get { return On != null && On.Value && !string.IsNullOrWhiteSpace(Url.Value) && !string.IsNullOrWhiteSpace(Model.Value); } }
    }
}
