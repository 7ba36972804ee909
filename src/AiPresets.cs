/*
 * Holds fixed tables of endpoint presets for chat, speech-to-text and text-to-speech services,
 * plus helpers that compare and inspect URLs. Each entry is built by a small factory, and Norm
 * puts URLs into one form so Same can match a typed address against a preset despite case, spaces
 * or trailing slashes.
 */
using System.Net.Http;
using UnityEngine;

namespace PetCompanion;

// Known API endpoints.
internal static class AiPresets
{
    /// <summary>
    /// Voice defaults to empty and Local to false; only the two localhost chat entries set Local.
    /// </summary>
    private static Preset P(string name, string url, string model, string voice = "", bool local = false)
    {
        return new Preset { Name = name, Url = url, Model = model, Voice = voice, Local = local };
    }

    internal static readonly Preset[] Llm =
    {
        P("DeepSeek", "https://api.deepseek.com", "deepseek-flash"),
        P("SiliconFlow", "https://api.siliconflow.cn/v1", "deepseek-ai/DeepSeek-V4-Flash"),
        P("OpenAI", "https://api.openai.com/v1", "gpt-4o-mini"),
        P("Zhipu GLM", "https://open.bigmodel.cn/api/paas/v4", "glm-4-flash"),
        P("Qwen (Bailian)", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-plus"),
        P("OpenRouter", "https://openrouter.ai/api/v1", "openai/gpt-4o-mini"),
        P("Groq", "https://api.groq.com/openai/v1", "llama-3.3-70b-versatile"),
        P("Ollama", "http://localhost:11434/v1", "qwen2.5:7b", "", local: true),
        P("LM Studio", "http://localhost:1234/v1", "local-model", "", local: true),
    };

    internal static readonly Preset[] Stt =
    {
        P("SiliconFlow", "https://api.siliconflow.cn/v1", "FunAudioLLM/SenseVoiceSmall"),
        P("OpenAI", "https://api.openai.com/v1", "whisper-1"),
        P("Groq", "https://api.groq.com/openai/v1", "whisper-large-v3-turbo"),
    };

    /// <summary>
    /// Voice carries a speech voice identifier, which the chat and transcription tables leave
    /// empty.
    /// </summary>
    internal static readonly Preset[] Tts =
    {
        P("SiliconFlow", "https://api.siliconflow.cn/v1", "FunAudioLLM/CosyVoice2-0.5B", "FunAudioLLM/CosyVoice2-0.5B:diana"),
        P("Xiaomi MiMo", "https://api.xiaomimimo.com/v1", "mimo-v2.5-tts", "Mia"),
        P("OpenAI", "https://api.openai.com/v1", "tts-1", "alloy"),
    };

    internal sealed class Preset
    {
        public string Name;
        public string Url;
        public string Model;
        public string Voice;
        public bool Local;
    }

    internal static string Norm(string url)
    {
        return (url ?? "").Trim().TrimEnd('/').ToLowerInvariant();
    }

    internal static bool Same(string a, string b)
    {
        // An empty or null a never matches, even against an empty b.
        return Norm(a).Length > 0 && Norm(a) == Norm(b);
    }

    internal static string Host(string url)
    {
        try
        {
            // Returns only the lowercased host, e.g. "localhost" for the Ollama URL; text that
            // fails to parse as an absolute URI yields "".
            return new System.Uri((url ?? "").Trim()).Host.ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }
}
