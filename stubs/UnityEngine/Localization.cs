// Stand-in for the engine's localization package (UnityEngine.Localization): locales and the selected locale.
// The game's own localized-asset class lives in the game stand-in.
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public partial struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code ?? "";
        }

        public string Code { get; }

        public override string ToString() => Code;
    }

    public partial class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get; set; } = "";

        public static Locale CreateLocale(string code)
        {
            var l = CreateInstance<Locale>();
            l.Identifier = new LocaleIdentifier(code);
            l.LocaleName = code ?? "";
            l.name = code ?? "";
            return l;
        }

        public override string ToString() => LocaleName + " (" + Identifier.Code + ")";
    }
}

namespace UnityEngine.Localization.Settings
{
    public static partial class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }

        public static List<Locale> AvailableLocales { get; } = new List<Locale>();
    }
}
