/*
 * Registers seven pit-trap keys in English and Chinese that read as a sequence. The pet falls in
 * and calls for help, then grows sad or angry while waiting, and finally gives thanks, rage or
 * sulking once it is out. Each value is a '|'-separated list; in both languages pit_help has four
 * variants and every other key has three.
 */
using BepInEx.Configuration;

namespace PetCompanion;

// Dialogue for the pit trap, in English and Chinese.
internal static partial class Lines
{
    /// <summary>
    /// Writes both languages in one method with no state, so calling it again just passes the same
    /// pairs to Lang.Merge once more.
    /// </summary>
    internal static void RegisterPit()
    {
        // The English pieces often break mid-sentence with a leading space on the next piece, so
        // edits must keep that space. The '|' marks sit sometimes at the end of a piece and
        // sometimes in its middle.
        Lang.Merge("en",
            "pit_fall", "Aaaah! I fell into the pit! <n>, help!|"
                + "Whoa, no floor! <n>, get me out of here!|"
                + "I fell down a hole! <n>, where are you?!",
            "pit_help", "<n>! Down here! Please come get me!|"
                + "Help! I cannot get out, <n>!|"
                + "It is so dark down here... <n>, save me!|"
                + "<n>, please! I am stuck in the pit!",
            "pit_sad", "<n>... are you still there? I am scared"
                + " down here...|Did you forget about me? Please"
                + " come back...|It is so lonely here... <n>, please.",
            "pit_angry", "<n>! How long are you going to leave me"
                + " down here?!|Hey! I fell in a pit and you just"
                + " walk away?!|<n>, you jerk! Come and get me right"
                + " now!",
            "pit_thanks", "You came for me! Thank you so much,"
                + " <n>!|Phew, I was so scared! Thanks for saving me,"
                + " <n>!|Finally out of there! You are the best, <n>!",
            "pit_rage", "What took you so long?! I almost rotted down"
                + " there, <n>!|You left me in that pit forever! I"
                + " am so mad at you!|Next time come faster, you idiot!"
                + " Hmph!",
            "pit_sulk", "...Fine. You came. I am not talking to you"
                + " for a while.|Hmph. You only came now? I was really"
                + " sad down there.|I thought you had abandoned me..."
                + " do not do that again.");
        // Key names and their order match the English call above, pair for pair.
        Lang.Merge("zh",
            "pit_fall", "啊啊啊！我掉进坑里了！<n>，快救我！|"
                + "哇，脚下没地了！<n>，快把我弄出去！|"
                + "我掉进洞里啦！<n>，你在哪？！",
            "pit_help", "<n>！我在下面！快来救我！|"
                + "救命！我爬不出去，<n>！|"
                + "下面好黑啊……<n>，快救救我！|"
                + "<n>，求你了！我被困在坑里了！",
            "pit_sad", "<n>……你还在吗？我一个人在下面好害怕……|"
                + "你是不是把我忘了？快回来吧……|"
                + "这里好孤单……<n>，拜托了。",
            "pit_angry", "<n>！你要把我扔在下面多久啊？！|"
                + "喂！我掉坑里了你还走开？！|"
                + "<n>你这个混蛋！现在立刻来接我！",
            "pit_thanks", "你来接我了！太谢谢你了，<n>！|"
                + "呼，吓死我了！谢谢你救我，<n>！|"
                + "终于出来了！<n>你最棒了！",
            "pit_rage", "你怎么才来啊？！我都快在下面烂掉了，<n>！|"
                + "你把我丢在坑里那么久！我真的生气了！|"
                + "下次快点啦，笨蛋！哼！",
            "pit_sulk", "……行吧，你来了。我先不理你一会儿。|"
                + "哼，现在才来？我在下面真的好难过。|"
                + "我还以为你不要我了……别再这样了。");
    }
}
