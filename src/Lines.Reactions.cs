/*
 * Registers the pet's running commentary: watching the player carry loot, loot being dropped or
 * broken, attacks and kills on an enemy, being chased, bursts of energy, climbing and calling the
 * player. In Chinese it also covers apologies, excuses, eyeing containers, being petted and idle
 * chatter. RegisterReactions runs ReactionsZh, ReactionsEn and ReactionsZh2. The first two write
 * the same nine keys, while ReactionsZh2 writes six further keys that ReactionsEn does not. Texts
 * are '|'-separated variant lists that use the <n> token and the {0} format slot.
 */
namespace PetCompanion;

// Reaction and bond lines.
internal static partial class Lines
{
    /// <summary>
    /// Both Chinese calls target "zh" with disjoint keys, so running ReactionsZh2 separately, after
    /// the English call, changes no key's text.
    /// </summary>
    internal static void RegisterReactions()
    {
        ReactionsZh();
        ReactionsEn();
        ReactionsZh2();
    }

    /// <summary>
    /// {0} appears only in loot_drop, loot_break, atk_hit, atk_kill and chased. In each of those
    /// only some variants use it, so a value passed for it is not shown in every variant.
    /// </summary>
    private static void ReactionsZh()
    {
        // loot_break has seven Chinese variants against six English ones, so variant positions do
        // not line up between the two languages.
        Lang.Merge("zh",
            "held_look", "<n>，你手里那玩意儿，别抖啊。|"
                + "<n>你看我干嘛，看路啊！|"
                + "我在监督你，不是不信你。|"
                + "搬稳点，这可是我们的退休金。|"
                + "<n>你这姿势，有点像抱着亲儿子。",
            "loot_drop", "哎哎哎！轻拿轻放！|"
                + "<n>你手是借来的吗？|"
                + "没事没事，磕一下更有年代感。|"
                + "它又没得罪你，你摔它干嘛。|"
                + "心疼……掉了 {0}，我先缓缓。|"
                + "没碎吧？没碎吧？没碎就当没发生。",
            "loot_break", "碎了？！{0} 就这么没了？！|"
                + "<n>，你是不是跟它有仇。|"
                + "行，今晚吃土，我陪你。|"
                + "节哀。它走得很安详，除了碎成了渣。|"
                + "我就看了一眼，它就没了，我什么都没看见。|"
                + "没事的，会好的……个屁，{0} 啊！|"
                + "恭喜你，成功把钱变成了垃圾。",
            "atk_hit", "打得好！往死里整！|"
                + "<n>牛！再来一下！|"
                + "{0}你也有今天，等着挨揍吧！|"
                + "对对对就这样，我给你加油！|"
                + "别怂，它比你还怕！|"
                + "{0}你个怂货，有本事别躲！",
            "atk_kill", "死了？！<n>你太强了！|"
                + "{0}：下辈子别惹我们。|"
                + "干得漂亮，晚上加个鸡腿。|"
                + "它倒了！它真的倒了！|"
                + "终于安静了，你可真是个狠人。",
            "chased", "跑跑跑！<n>别回头！|"
                + "<n>后面有{0}，你自己看着办！|"
                + "我宣布，现在开始比谁跑得快。|"
                + "别管东西了，保命要紧！|"
                + "{0}追上来了！<n>你倒是跑啊！|"
                + "救命啊，它的眼神不对劲！",
            "spaz", "啊啊啊啊我要飞了！|"
                + "我不知道，我就想跑！|"
                + "别拦我，我现在是风！|"
                + "嘿嘿嘿，跑起来！|"
                + "能量满了，必须释放！|"
                + "冲鸭！",
            "climbed", "我是这里最高的！|"
                + "看我，我上来了！|"
                + "风景独好，就是有点怕。|"
                + "站在这儿，我就是国王。|"
                + "这里视野真好，能看见你的头顶。",
            "call_name", "<n>！<n>！……没事，就叫叫你。|"
                + "<n>，你理理我嘛。|"
                + "喂，<n>，我饿了。|"
                + "<n>，你在不在？在就行。|"
                + "<n>你过来看，不对，算了。|"
                + "报告<n>，我还活着。");
    }

    /// <summary>
    /// English texts for the same nine keys as ReactionsZh, in the same order.
    /// </summary>
    private static void ReactionsEn()
    {
        // Apart from loot_break, every key here has as many variants as its Chinese twin, such as
        // six for chased and five for climbed.
        Lang.Merge("en",
            "held_look", "<n>, quit wobbling.|"
                + "Eyes on the road, <n>, not on me!|"
                + "I'm supervising. It's not that I don't trust you.|"
                + "Steady hands. That's our retirement fund.|"
                + "You're holding it like a newborn, <n>.",
            "loot_drop", "Whoa whoa, gently!|"
                + "<n>, are your hands rented?|"
                + "It's fine, a dent adds character.|"
                + "It didn't do anything to you!|"
                + "Ow. Lost {0}. Give me a second.|"
                + "Is it broken? Tell me it's not broken. Okay, nothing happened.",
            "loot_break", "Broken?! {0} just like that?!|"
                + "<n>, do you have a grudge against it?|"
                + "Fine. Dirt for dinner tonight. I'll join you.|"
                + "It went peacefully. In many pieces.|"
                + "I blinked and it was gone. I saw nothing.|"
                + "Congratulations, you turned money into trash.",
            "atk_hit", "Nice hit! Again, again!|"
                + "<n> is a legend! One more!|"
                + "Not so tough now, {0}, huh!|"
                + "That's it, I'm cheering for you!|"
                + "Don't back down, it's more scared than you!|"
                + "{0}, you coward! Stand still!",
            "atk_kill", "It's dead?! <n>, you're terrifying!|"
                + "{0}: should've picked someone else.|"
                + "Lovely work. Chicken for dinner.|"
                + "It fell! It actually fell!|"
                + "Finally quiet. You're scary, you know that?",
            "chased", "Run run run! Don't look back, <n>!|"
                + "<n>, {0} is behind you, you're on your own!|"
                + "The race has begun!|"
                + "Forget the loot, save yourself!|"
                + "{0} is catching up! <n>, move!|"
                + "Help, that look in its eyes is wrong!",
            "spaz", "Aaaah I'm gonna fly!|"
                + "I don't know, I just have to run!|"
                + "Don't stop me, I'm the wind!|"
                + "Hehehe, zoom!|"
                + "Full energy, must release!|"
                + "Charge!",
            "climbed", "I'm the tallest one here!|"
                + "Look, I made it up!|"
                + "Great view, a little scary.|"
                + "I'm the king of this crate.|"
                + "Wow, I can see the top of your head.",
            "call_name", "<n>! <n>! ...Nothing, just calling you.|"
                + "<n>, notice me.|"
                + "Hey <n>, I'm hungry.|"
                + "<n>, are you there? Okay, good.|"
                + "<n>, come look, no wait, never mind.|"
                + "Reporting, <n>: still alive.");
    }

    /// <summary>
    /// Chinese-only lines for six keys: sorry and excuse for running off, stare_box for containers,
    /// pat_first and pat for petting, and idle_chat. Because pat_first is separate from pat, the
    /// first touch and later touches draw from different lists. None of these six keys uses {0}.
    /// </summary>
    private static void ReactionsZh2()
    {
        // idle_chat holds ten variants, and the first is only '……', so that variant produces a
        // line with no words.
        Lang.Merge("zh",
            "sorry", "<n>对不起！我刚才腿软了，真的。|"
                + "我错了，下次我跑慢一点，陪你一起挨揍。|"
                + "<n>你没事吧？我是去给你搬救兵了，虽然没搬到。|"
                + "我回来了……你别打我。|"
                + "我就是怕，怕得跑出残影了。|"
                + "你怎么还活着？啊不是，太好了！",
            "excuse", "我是去探路的！结果探到了天涯海角。|"
                + "我没跑，我是战略性转移。|"
                + "我的腿自己跑的，不关我的事。|"
                + "我去上厕所了，你们打得太快我没赶上。|"
                + "我怕你打不过，先去通风报信了。|"
                + "刚才信号不好，我断线了。",
            "stare_box", "里面有东西，我闻到钱的味道了。|"
                + "<n>，这个柜子在呼唤我。|"
                + "这箱子不简单，里头是不是有好东西？|"
                + "我赌里面有宝，赌一根火腿肠。|"
                + "它关着，但它的心是开着的。",
            "pat_first", "诶诶诶，别摸我头发！……再摸摸。|"
                + "你的手好暖和，是不是偷偷戴了暖手宝。|"
                + "<n>，你在干嘛，我可是很有尊严的。……继续。",
            "pat", "嘿嘿，再来再来。|"
                + "舒服得我想打呼噜。|"
                + "<n>你是不是偷偷爱我。|"
                + "再摸我就要翻肚皮了。|"
                + "够了够了……不够不够。|"
                + "这个手法，专业的。",
            "idle_chat", "……|"
                + "我在想，今晚吃什么。|"
                + "<n>，你有没有觉得这里有点冷清。|"
                + "我刚才好像看见了什么，又好像没有。|"
                + "如果我是怪物，我肯定不会咬你的。|"
                + "我今天是不是又变帅了。|"
                + "别说话，我在发呆。|"
                + "听说隔壁宠物会算账，我只会吃。|"
                + "这地方……适合睡觉。|"
                + "我数了一下，你的口袋比我的肚子还空。");
    }
}
