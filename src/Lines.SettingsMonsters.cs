/*
 * Registers English and Chinese texts for the settings tab (menu and pet language pickers, follow
 * and roam modes, and the AI chat panel) and for the pet's encounters with a monster. Several menu
 * entries pair a short ui_ name with a matching ui_..._d sentence, and roam mode adds a third
 * text, ui_mv_roam_n. The monster lines go hi, chat, follow, bye and flee, and every one of their
 * variants contains {0}.
 */
using BepInEx.Configuration;

namespace PetCompanion;

// Language, move-mode and AI chat menu lines, plus lines for playing with monsters.
internal static partial class Lines
{
    /// <summary>
    /// One method writes both languages with the same keys in the same order. When adding a key,
    /// add it to both calls, since nothing here copies the English text into Chinese.
    /// </summary>
    internal static void RegisterSettingsMonsters()
    {
        // The four ui_aichat_ status texts cover chat being off, unfinished AI setup, no pet in
        // the world and no messages yet. ui_aichat_you is a key separate from ui_pl_you, even
        // though both read 'You' in English.
        Lang.Merge("en",
            "ui_t6", "Settings", "ui_uilang", "Menu language",
            "ui_uilang_d", "Language of this menu and its settings."
                + " Auto follows the game language.",
            "ui_plang", "Pet language",
            "ui_plang_d", "Language the pet speaks and writes in."
                + " Auto follows the game language.",
            "ui_mv_follow", "Follow mode",
            "ui_mv_follow_d", "The pet stays with you and keeps up"
                + " when you move.",
            "ui_mv_roam", "Roam mode",
            "ui_mv_roam_d", "The pet does not follow you. It walks"
                + " and plays around the map on its own.",
            "ui_mv_roam_n", "In roam mode the pet explores the map"
                + " by itself and looks at the loot, doors and other"
                + " things it finds. It stays near you for a while"
                + " after you use the call key, the teleport key, or"
                + " tell it to come.",
            "ui_mv_one", "Only one mode can be on at a time.",
            "ui_aichat_title", "AI chat",
            "ui_aichat_sub", "Talk to your pet or give it orders."
                + " It answers just like it does to your voice and"
                + " the game chat.",
            "ui_aichat_off", "Turn on the AI brain to use this chat.",
            "ui_aichat_setup", "Finish the AI settings below first"
                + " (address, key and model).",
            "ui_aichat_nopet", "Your pet is not in the world yet."
                + " Join a game to chat.",
            "ui_aichat_empty", "No messages yet.",
            "ui_aichat_you", "You", "ui_aichat_pet", "Pet",
            "ui_aichat_think", "Thinking", "ui_aichat_send", "Send",
            "mon_hi", "Hey {0}! Wanna play?|"
                + "Oh, a {0}! I am going to say hi.|"
                + "Hi {0}! Do not mind me!|"
                + "{0}, hello there! You look friendly today.",
            "mon_chat", "Nice day, is it not, {0}?|"
                + "So {0}, do you come here often?|"
                + "You and me, {0}. We could be friends.|"
                + "Tell me a secret, {0}.|"
                + "Hehe, {0} is not so scary up close.",
            "mon_follow", "Wait for me, {0}!|"
                + "Where are you going, {0}? I am coming too!|"
                + "I am right behind you, {0}!|"
                + "Let us go together, {0}!",
            "mon_bye", "See you, {0}! That was fun.|"
                + "Bye {0}, let us play again later!|"
                + "Okay {0}, I have to get back to work.",
            "mon_flee", "Ahh! {0} turned on us! Run!|"
                + "{0} got angry, I am out of here!|"
                + "You said you were friendly, {0}!!");
        // The Chinese descriptions write Auto as 自动 followed by '='. The mon_ lines keep the
        // English variant counts: 4, 5, 4, 3 and 3 for hi, chat, follow, bye and flee.
        Lang.Merge("zh",
            "ui_t6", "设置", "ui_uilang", "菜单语言",
            "ui_uilang_d", "这个菜单和设置项使用的语言。"
                + "自动 = 跟随游戏语言。",
            "ui_plang", "宠物语言",
            "ui_plang_d", "宠物说话和打字使用的语言。"
                + "自动 = 跟随游戏语言。",
            "ui_mv_follow", "跟随模式",
            "ui_mv_follow_d", "宠物跟在你身边，你走它也跟着走。",
            "ui_mv_roam", "游荡模式",
            "ui_mv_roam_d", "宠物不跟随你，自己在地图上到处走、到处玩。",
            "ui_mv_roam_n", "游荡模式下宠物会自己探索地图，看看沿途"
                + "的贵重物品、门和其他东西。你按呼叫键、传送键，"
                + "或叫它过来之后，它会先在你身边待一阵。",
            "ui_mv_one", "同一时间只能开启一个模式。",
            "ui_aichat_title", "AI 聊天",
            "ui_aichat_sub", "在这里和宠物聊天或给它下命令，"
                + "回应方式和语音、游戏聊天一样。",
            "ui_aichat_off", "打开 AI 大脑后才能使用聊天。",
            "ui_aichat_setup", "请先填好下面的 AI 设置"
                + "（地址、密钥和模型）。",
            "ui_aichat_nopet", "宠物还没出现在世界里，进入游戏后才能聊天。",
            "ui_aichat_empty", "还没有消息。",
            "ui_aichat_you", "你", "ui_aichat_pet", "宠物",
            "ui_aichat_think", "思考中", "ui_aichat_send", "发送",
            "mon_hi", "嘿，{0}！要一起玩吗？|"
                + "哦，是{0}！我去打个招呼。|"
                + "你好呀{0}！别在意我！|"
                + "{0}，你好！你今天看起来挺友好的。",
            "mon_chat", "天气不错吧，{0}？|"
                + "{0}，你常来这里吗？|"
                + "你和我，{0}，我们可以做朋友。|"
                + "告诉我个秘密吧，{0}。|"
                + "嘿嘿，{0}凑近了看也没那么可怕。",
            "mon_follow", "等等我，{0}！|"
                + "{0}你要去哪？我也去！|"
                + "我就在你后面，{0}！|"
                + "{0}，我们一起走吧！",
            "mon_bye", "下次见，{0}！刚才真好玩。|"
                + "再见{0}，回头再一起玩！|"
                + "好啦{0}，我得回去干活了。",
            "mon_flee", "啊！{0}翻脸了！快跑！|"
                + "{0}生气了，我先溜了！|"
                + "你不是说你很友好吗，{0}！！");
    }
}
