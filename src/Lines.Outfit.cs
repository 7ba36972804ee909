/*
 * Adds the menu texts for the pet's outfit row, in English and Chinese, as key and text pairs
 * passed to Lang.Merge; ui_outfit_row_d holds the longer description for the ui_outfit_row entry.
 */
namespace PetCompanion
{
    /// <summary>
    /// Template catalog only: lines for the pet's own outfit page.
    /// </summary>
    internal static partial class Lines
    {
        internal static void RegisterOutfit()
        {
            Lang.Merge("en", new[] {
                "ui_outfit_row", "Customize appearance",
                "ui_outfit_row_d", "Closes this menu and opens the game's own customize page for your pet. Leave it with the Back key or the Confirm button.",
                "ui_outfit_go", "Open",
                "ui_outfit_wait", "The customize page is not ready yet. Try again in a moment.",
            });
            // Same four keys as the English array, so either language has every text the row
            // needs.
            Lang.Merge("zh", new[] {
                "ui_outfit_row", "自定义外观",
                "ui_outfit_row_d", "关闭此菜单，并打开游戏原版的自定义外观界面来打扮你的宠物。按返回键或确认按钮即可退出。",
                "ui_outfit_go", "打开",
                "ui_outfit_wait", "自定义界面还没准备好，请稍后再试。",
            });
        }
    }
}
