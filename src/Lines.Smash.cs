namespace PetCompanion
{
    /// <summary>
    /// Template catalog only: one line with a pool of variants for each throw.
    /// </summary>
    internal static partial class Lines
    {
        internal static void RegisterSmash()
        {
            // One key with three variants, one used per throw, with "<n>" as in the other carry
            // lines.
            Lang.Merge("en", new[]
            {
                "carry_smash", "You ignored me! Take this, <n>!|Catch it with your head, then! Hmph!|Special delivery, express style, straight at you!",
            });
            Lang.Merge("zh", new[]
            {
                "carry_smash", "你敢无视我！吃我一记，<n>！|不接是吧？那就用脑袋接！哼！|特快专递，直接送到你脸上！",
            });
        }
    }
}
