/*
 * Registers the pet's complaints when it takes damage, split by cause (monster, weapon, falling
 * object) and by temperament, plus lines for being knocked down. RegisterHurt merges English
 * first, then Chinese. Both use the same six keys with four variants each, except hurt_down, which
 * has three.
 */
namespace PetCompanion;

// Hurt lines.
internal static partial class Lines
{
    internal static void RegisterHurt()
    {
        HurtEn();
        HurtZh();
    }

    /// <summary>
    /// Pieces are joined mid-sentence, so leading spaces such as the one before 'wet noodle' belong
    /// to the text, and removing them glues words together. A '|' in the middle of a piece still
    /// ends a variant at that point.
    /// </summary>
    private static void HurtEn()
    {
        Lang.Merge("en",
            "hurt_curse_monster", "Back off, you ugly thing!|You hit like a"
                + " wet noodle, jerk!|Touch me again and I'll bite you!|"
                + "Who raised you, you brute!",
            "hurt_curse_weapon", "Hey! Watch where you swing that thing!|"
                + "Are you blind?! I'm right here!|That was my face, you"
                + " idiot!|Friendly fire, you clown!",
            "hurt_curse_object", "Who threw that?! I'll remember your"
                + " face!|Ow! Do not drop stuff on me!|Seriously?!"
                + " Gravity, you jerk!|My head! My poor head!",
            "hurt_m", "Ooh... again, harder!|Haha, that tickles! More!|"
                + "Yes! Right there!|Ahh, that's the stuff, hit me again!",
            "hurt_whine", "Owww... that really hurt...|Waaah, why me...|"
                + "I'm telling everyone about this...|Ow ow ow,"
                + " my everything hurts...",
            "hurt_down", "I'm... done... tell my family... I wanted"
                + " more loot...|The light... it's so bright... and"
                + " so poor...|Everything's spinning... I'll just"
                + " lie here...");
    }

    private static void HurtZh()
    {
        Lang.Merge("zh",
            "hurt_curse_monster", "滚开，丑东西！|就这？软绵绵的，废物！|"
                + "再碰我一下我咬死你！|你妈没教过你别打人吗！",
            "hurt_curse_weapon", "喂！挥的时候看着点！|瞎啊！我就站这儿！|"
                + "打我脸了，你个笨蛋！|自己人你也打，小丑！",
            "hurt_curse_object", "谁扔的？我记住你了！|哎哟！别往我头上"
                + "砸东西！|有病吧！重力你个王八蛋！|我的头！我可怜的头！",
            "hurt_m", "哦……再来，重一点！|哈哈，挠痒痒呢，继续！|"
                + "对！就是这儿！|啊……爽，再打我一下！",
            "hurt_whine", "呜呜……好疼啊……|哇啊，为什么是我……|"
                + "我要告诉所有人……|哎哟哎哟，浑身都疼……",
            "hurt_down", "我……不行了……告诉我妈……我还想多捡点钱……|"
                + "光……好亮……可我还是好穷……|天旋地转……我先躺会儿……");
    }
}
