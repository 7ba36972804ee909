/*
 * Supplies English and Chinese texts for the 3D-model menu. These cover the tab title, the
 * empty-list hint naming the .vrm, .glb and .pmx file forms, the open-folder and folder labels,
 * and the one-at-a-time note. They also cover vrm_fail, whose {0} slot stands for the character
 * that could not be loaded.
 */
using BepInEx.Configuration;

namespace PetCompanion;

// Dialogue and menu text for the 3D-model (TV) feature.
internal static partial class Lines
{
    internal static void RegisterModels()
    {
        Lang.Merge("en",
            "ui_tv", "3D Models",
            "ui_vrm_none", "No 3D model files yet. Put .vrm or .glb"
                + " files, or a folder with a .pmx file and its pictures,"
                + " into the models folder and they appear here.",
            "ui_vrm_open", "Open folder",
            "ui_vrm_folder", "Characters folder",
            "ui_vrm_one", "Only one can be used at a time: the original"
                + " models or a 3D model.",
            "vrm_fail", "Could not load character {0}, using the player"
                + " copy");
        Lang.Merge("zh",
            "ui_tv", "3D模型",
            "ui_vrm_none", "还没有 3D 模型文件。把 .vrm 或 .glb 文件，"
                + "或含有 .pmx 文件及其贴图的文件夹，"
                + "放进 models 文件夹，它们就会出现在这里。",
            "ui_vrm_open", "打开文件夹",
            "ui_vrm_folder", "角色文件夹",
            "ui_vrm_one", "同一时间只能使用其中一种：原版模型或 3D 模型。",
            "vrm_fail", "无法加载角色 {0}，改用玩家复制体");
    }
}
