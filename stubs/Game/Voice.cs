// Stand-in for the game's text-to-speech voice (TTSVoice, TTSPronunciation) and its localized names (LocalizedAsset).
using System.Collections.Generic;
using Strobotnik.Klattersynth;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>Speaks a line with one of its speech voices; isSpeaking stays true for 0.06 s of game time per character.</summary>
public class TTSVoice : MonoBehaviour
{
    public const float SecondsPerCharacter = 0.06f;

    public Speech[] voices;
    public bool isSpeaking;
    public string currentText = "";

    private float _until;
    private Speech _voice;

    public void TTSSpeakNow(string text, bool crouch, string locale = "")
    {
        StopAndClearVoice();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        currentText = text;
        isSpeaking = true;
        _until = Time.time + text.Length * SecondsPerCharacter;
        if (voices != null && voices.Length > 0)
        {
            _voice = voices[Mathf.Clamp(crouch ? 1 : 0, 0, voices.Length - 1)];
            if (_voice != null)
            {
                _voice.speak(text);
            }
        }
    }

    public void StopAndClearVoice()
    {
        isSpeaking = false;
        currentText = "";
        if (_voice != null)
        {
            _voice.stop();
        }
        _voice = null;
    }

    private void Update()
    {
        if (isSpeaking && Time.time >= _until)
        {
            isSpeaking = false;
        }
    }
}

public static class TTSPronunciation
{
    /// <summary>The speech locale for a language code ("en", "de-DE" -> "en-US", "de-DE"); spells "&amp;" and "%" out in English.</summary>
    public static string ResolveLocale(ref string text, string languageCode)
    {
        string code = string.IsNullOrEmpty(languageCode) ? "en" : languageCode.Trim();
        string lower = code.ToLowerInvariant();
        if (lower.StartsWith("en") && text != null)
        {
            text = text.Replace("&", " and ").Replace("%", " percent");
        }
        if (code.Contains("-"))
        {
            return code;
        }
        switch (lower)
        {
            case "en": return "en-US";
            case "zh": return "zh-CN";
            case "ja": return "ja-JP";
            case "ko": return "ko-KR";
            case "pt": return "pt-BR";
            default: return lower + "-" + lower.ToUpperInvariant();
        }
    }
}

/// <summary>A text with one string per locale code.</summary>
public class LocalizedAsset : ScriptableObject
{
    public Dictionary<string, string> strings = new Dictionary<string, string>();

    public bool IsValid()
    {
        return strings.Count > 0;
    }

    public string GetLocalizedString()
    {
        Locale l = LocalizationSettings.SelectedLocale;
        return GetLocalizedString(l) ?? Lookup("en-US") ?? Lookup("en");
    }

    public string GetLocalizedString(Locale locale)
    {
        return locale == null ? null : Lookup(locale.Identifier.Code);
    }

    private string Lookup(string code)
    {
        string s;
        return code != null && strings.TryGetValue(code, out s) ? s : null;
    }
}
