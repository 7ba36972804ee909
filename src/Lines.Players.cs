/*
 * Provides English and Chinese texts for the players tab: its header note, and the you, no-mod and
 * no-pet markers. It also covers the hide-pet, mute-voice and hide-text switch names and the two
 * model group titles, ui_grp_vrm and ui_grp_mmd.
 */
using BepInEx.Configuration;

namespace PetCompanion;

// Lines for the players list and the model groups.
internal static partial class Lines
{
    internal static void RegisterPlayers()
    {
        // Several key/text pairs share one source line; how many sit on a line has no meaning,
        // only the strict key-then-text alternation does.
        Lang.Merge("en",
            "ui_grp_vrm", "3D models", "ui_grp_mmd", "Genshin MMD",
            "ui_tp", "Players",
            "ui_pl_none", "No other players in this room.",
            "ui_pl_nomod", "Mod not installed", "ui_pl_nopet", "No pet",
            "ui_pl_hide", "Hide pet", "ui_pl_mute", "Mute voice",
            "ui_pl_text", "Hide speech text",
            "ui_pl_head", "Players in the room and their pets."
                + " The switches only affect what you see and hear.",
            "ui_pl_you", "You");
        Lang.Merge("zh",
            "ui_grp_vrm", "3D模型", "ui_grp_mmd", "原神MMD",
            "ui_tp", "玩家",
            "ui_pl_none", "这个房间里没有其他玩家。",
            "ui_pl_nomod", "未安装模组", "ui_pl_nopet", "没有宠物",
            "ui_pl_hide", "隐藏宠物", "ui_pl_mute", "关闭语音",
            "ui_pl_text", "隐藏说话文字",
            "ui_pl_head", "房间里的玩家和他们的宠物。"
                + "开关只影响你自己看到和听到的内容。",
            "ui_pl_you", "你");
    }
}
