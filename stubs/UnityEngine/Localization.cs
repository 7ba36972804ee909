// Stand-in for the engine's localization package (UnityEngine.Localization): locales and the selected locale.
// The game's own localized-asset class lives in the game stand-in.
namespace UnityEngine.Localization
{
    public partial struct LocaleIdentifier
    {
        public string Code { get; }

        public override string ToString() => Code;
    }

    public partial class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get; set; } = "";

        public override string ToString() => LocaleName + " (" + Identifier.Code + ")";
    }
}

namespace UnityEngine.Localization.Settings
{
    public static partial class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
