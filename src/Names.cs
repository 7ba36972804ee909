using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

namespace PetCompanion
{
    // Names as the game prints them, in whatever language is on screen.
    //
    // The game's own localized strings are used where it has them, so the
    // pet and the UI read alike. The raw name is only a fallback.
    internal static class Names
    {
        // The plugin's language codes mapped to the game's locale keys, tried
        // in order. zh and zh-tw stay distinct, as they are in game.
        static string[] GameCodes(string pet)
        {
            // Any code not listed here, "en" included, falls to English. Each list is tried in
            // order, so the first code the game has loaded wins.
            switch (pet)
            {
                case "zh": return new[] { "zh-CN", "zh-Hans" };
                case "zh-tw": return new[] { "zh-TW", "zh-Hant" };
                case "ja": return new[] { "ja-JP" };
                case "ko": return new[] { "ko-KR" };
                case "fr": return new[] { "fr-FR" };
                case "it": return new[] { "it-IT" };
                case "es": return new[] { "es-ES", "es-419" };
                case "ar": return new[] { "ar-001", "ar" };
                case "th": return new[] { "th-TH" };
                case "uk": return new[] { "uk-UA" };
                case "fi": return new[] { "fi-FI" };
                case "tr": return new[] { "tr-TR" };
                case "de": return new[] { "de-DE" };
                case "da": return new[] { "da-DK" };
                case "sv": return new[] { "sv-SE" };
                case "pt": return new[] { "pt-BR", "pt-PT" };
                case "pl": return new[] { "pl-PL" };
                case "ru": return new[] { "ru-RU" };
                default: return new[] { "en-US", "en" };
            }
        }

        /// <summary>
        /// Returns null when the manager is not up yet or no code matches a loaded locale. Get then
        /// returns null, and the caller moves on to the next fallback.
        /// </summary>
        static Locale Find(string pet)
        {
            LocalizationManager m = LocalizationManager.instance;
            if (m == null) return null;
            foreach (string c in GameCodes(pet))
                foreach (KeyValuePair<string, LocaleAsset> kv in m.Locales)
                    if (string.Equals(kv.Key, c, StringComparison.OrdinalIgnoreCase)
                        && kv.Value != null && kv.Value.LocaleReference != null)
                        return kv.Value.LocaleReference;
            return null;
        }

        static string Get(LocalizedAsset a, Locale l)
        {
            if (a == null || l == null) return null;
            try
            {
                if (!a.IsValid()) return null;
                string s = a.GetLocalizedString(l);
                // A blank string counts as missing, so the English or raw-name fallback still gets
                // its turn.
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            catch { return null; }
            finally
            {
                // Release the read.
                try { a.GetLocalizedString(null); } catch { }
            }
        }

        // Resolved names, keyed by asset (or raw name) and language.
        static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();

        internal static string Of(LocalizedAsset a, string raw)
        {
            string code = Lang.CurrentCode();
            // The name changes when the language does, so the language is
            // part of the key.
            string key = (a != null ? a.GetInstanceID().ToString() : "raw:" + raw) + "|" + code;

            string done;
            if (Cache.TryGetValue(key, out done)) return done;

            // Fallback order: the chosen language, then English, then the stripped raw name. For
            // example, "de" with no German string gives the English one, and with neither it gives
            // Strip(raw).
            string s = Get(a, Find(code));
            if (s == null && code != "en") s = Get(a, Find("en"));
            if (s == null) s = Strip(raw);

            // A name that fell back to the cleaned raw name while an asset
            // exists may only mean the language is not loaded yet, so it is
            // not kept.
            if (a == null || s != Strip(raw)) Cache[key] = s;
            return s;
        }

        internal static string Enemy(EnemyParent ep)
        {
            return ep == null ? "?" : Of(ep.enemyNameLocalized, ep.enemyName);
        }

        internal static string Item(ItemAttributes ia)
        {
            if (ia == null) return "?";
            // The name on the item itself is preferred as the raw fallback. The localized asset
            // only ever comes from ia.item.
            string raw = !string.IsNullOrEmpty(ia.itemName) ? ia.itemName
                : (ia.item != null ? ia.item.itemName : null);
            return Of(ia.item != null ? ia.item.itemNameLocalized : null, raw);
        }

        internal static string Level(Level lv)
        {
            if (lv == null) return "?";
            return Of(lv.NarrativeNameLocalized,
                !string.IsNullOrEmpty(lv.NarrativeName) ? lv.NarrativeName : lv.name);
        }

        // Whatever is left when the game knows nothing: the raw name with
        // clone markers and asset prefixes removed.
        internal static string Strip(string n)
        {
            if (string.IsNullOrEmpty(n)) return "?";
            // The replacements are ordinal, case-sensitive and match anywhere, not only at the
            // start. "Enemy - Big_Duck(Clone)" becomes "Big Duck".
            n = n.Replace("(Clone)", "")
                .Replace("Level - ", "")
                .Replace("Enemy - ", "")
                .Replace("Valuable ", "")
                .Replace("Item ", "")
                .Replace('_', ' ').Trim();
            // Never returns an empty string. "?" is also what Enemy, Item and Level return for a
            // null object.
            return n.Length > 0 ? n : "?";
        }
    }
}
