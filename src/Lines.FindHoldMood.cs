/*
 * Registers the pet's speech for spotting and reaching valuables and for being grabbed, carried,
 * put down, dropped or thrown. It also registers the short mood names and the pet-label toggle
 * texts. RegisterFindHoldMood runs five private helpers, and each hands one language's key/text
 * pairs to Lang.Merge. The dialogue groups are written in English and Chinese only, while the
 * labels also get Japanese and Korean. The three groups use disjoint keys, so no call here writes
 * a key that another call here also writes, and their order decides no text.
 */
namespace PetCompanion;

// Carry / valuable / mood-HUD lines.
internal static partial class Lines
{
    /// <summary>
    /// Entry point for this group. It keeps no state of its own, so its only effect is whatever
    /// Lang.Merge keeps from the five calls below.
    /// </summary>
    internal static void RegisterFindHoldMood()
    {
        FindZh();
        FindEn();
        HoldZh();
        HoldEn();
        Labels();
    }

    /// <summary>
    /// Merges the same eleven keys into four languages: nine mood_ names plus esp_on and esp_off.
    /// After the language code the arguments alternate key then text, so a dropped or extra string
    /// would shift every later pair. When adding a mood, keep the key lists identical across all
    /// four calls.
    /// </summary>
    private static void Labels()
    {
        Lang.Merge("en",
            "mood_neutral", "calm", "mood_happy", "happy",
            "mood_excited", "excited", "mood_sad", "sad",
            "mood_angry", "angry", "mood_scared", "scared",
            "mood_surprised", "surprised", "mood_worried", "worried",
            "mood_proud", "proud", "esp_on", "Pet labels: on",
            "esp_off", "Pet labels: off");
        Lang.Merge("zh",
            "mood_neutral", "平静", "mood_happy", "开心",
            "mood_excited", "兴奋", "mood_sad", "难过",
            "mood_angry", "生气", "mood_scared", "害怕",
            "mood_surprised", "惊讶", "mood_worried", "担心",
            "mood_proud", "得意", "esp_on", "宠物透视：开",
            "esp_off", "宠物透视：关");
        // Japanese and Korean appear only in this helper; the find and hold lines get no ja or ko
        // text here.
        Lang.Merge("ja",
            "mood_neutral", "穏やか", "mood_happy", "うれしい",
            "mood_excited", "興奮", "mood_sad", "悲しい",
            "mood_angry", "怒り", "mood_scared", "怖い",
            "mood_surprised", "驚き", "mood_worried", "心配",
            "mood_proud", "得意", "esp_on", "ペット透視：オン",
            "esp_off", "ペット透視：オフ");
        Lang.Merge("ko",
            "mood_neutral", "평온", "mood_happy", "기쁨",
            "mood_excited", "신남", "mood_sad", "슬픔",
            "mood_angry", "화남", "mood_scared", "무서움",
            "mood_surprised", "놀람", "mood_worried", "걱정",
            "mood_proud", "뿌듯", "esp_on", "펫 투시: 켬",
            "esp_off", "펫 투시: 끔");
    }

    /// <summary>
    /// Chinese texts for the five holding events: grabbed, carried, put_down, dropped and thrown.
    /// Each value is one string whose variants are separated by '|', and the concatenation only
    /// spreads it over several source lines. Every piece except the last must therefore end in '|',
    /// or two variants would run together.
    /// </summary>
    private static void HoldZh()
    {
        // The five keys have 7, 8, 6, 6 and 8 variants here, the same counts as in HoldEn, and
        // only some variants contain the <n> token.
        Lang.Merge("zh",
            "grabbed", "哎？？谁拎我？！|"
                + "喂喂喂，放我下来！|"
                + "<n>你干嘛，我可是有尊严的！|"
                + "哇啊，我飞起来了！|"
                + "诶诶诶？我的脚怎么离地了？|"
                + "被拎住了……好像还挺好玩？|"
                + "你抓我后脖颈干嘛，我又不是猫！",
            "carried", "我是不是该说点什么，比如救命？|"
                + "从这个角度看世界，挺新鲜的。|"
                + "<n>，你手劲不小啊。|"
                + "晃晃晃，我要晕了……|"
                + "我觉得我现在像一件贵重物品。|"
                + "别甩我，我刚吃完饭。|"
                + "这是什么新型遛宠方式？|"
                + "嗯，不错，我就这样回家吧。",
            "put_down", "慢点慢点，轻拿轻放，我是易碎品！|"
                + "嗯，这服务还行，给五星。|"
                + "落地了……还以为你要把我卖了。|"
                + "谢谢啊，下次提前说一声。|"
                + "刚才那一下，我好像看见了前世。|"
                + "你要是一直这么温柔就好了。",
            "dropped", "你松手也不说一声！|"
                + "<n>你手滑了吧？是吧是吧？|"
                + "哎哟，我的屁股！|"
                + "能不能有点职业道德，放就放，扔什么扔。|"
                + "行，我记住了，这笔账我先欠着。|"
                + "你是不是想让我提前退休。",
            "thrown", "啊啊啊啊——你敢扔我！！|"
                + "<n>！！你给我等着！！|"
                + "飞起来了！哇哈哈哈再来一次！|"
                + "我要告你虐待宠物！！|"
                + "这是什么新型弹射起步！|"
                + "嗷！我的腰！<n>你个大坏蛋！|"
                + "刚才那一下，我看到了整个宇宙。|"
                + "扔得好！……不对，你凭什么扔我！");
    }

    /// <summary>
    /// English counterpart of HoldZh, with the same five keys in the same order.
    /// </summary>
    private static void HoldEn()
    {
        Lang.Merge("en",
            "grabbed", "Huh?? Who's lifting me?!|"
                + "Hey hey hey, put me down!|"
                + "<n>, what are you doing, I have dignity!|"
                + "Waaah, I'm flying!|"
                + "Wait, why are my feet off the floor?|"
                + "Got picked up... kinda fun, actually?|"
                + "Why the scruff, I'm not a cat!",
            "carried", "Should I say something, like help?|"
                + "The world looks new from up here.|"
                + "<n>, that's a strong grip.|"
                + "Swinging swinging, I'm getting dizzy...|"
                + "I feel like valuable cargo right now.|"
                + "Don't shake me, I just ate.|"
                + "Is this a new way to walk a pet?|"
                + "Hm, fine, I'll just get carried home.",
            "put_down", "Easy, easy, I'm fragile!|"
                + "Okay, decent service, five stars.|"
                + "Landed... I thought you were selling me.|"
                + "Thanks, warn me next time.|"
                + "I think I saw my past life just now.|"
                + "If only you were always this gentle.",
            "dropped", "You let go without warning!|"
                + "<n>, your hand slipped, right? Right?|"
                + "Ow, my butt!|"
                + "Have some manners, put or don't, don't drop.|"
                + "Okay, noted, I'm keeping a tab.|"
                + "Are you trying to retire me early?",
            "thrown", "Aaaaah, you dare throw me!!|"
                + "<n>!! You just wait!!|"
                + "I'm flying! Hahaha, again!|"
                + "I'm reporting you for pet abuse!!|"
                + "What a launch!|"
                + "Ow! My back! <n>, you big meanie!|"
                + "I saw the whole universe just now.|"
                + "Good throw! ...Wait, why did you throw me?!");
    }

    /// <summary>
    /// Chinese lines for spotting a valuable (valuable_t0 to valuable_t3) and for reaching it
    /// (valuable_arrive0 to valuable_arrive3). Within a tier the two keys differ only in stem and
    /// share the trailing digit, so the sighting and arrival sets form four matching pairs, 0 to 3.
    /// </summary>
    private static void FindZh()
    {
        // Sighting variants mix ones that contain {0}, a .NET composite-format slot, with ones
        // that have none. For example, the first valuable_t0 variant has no {0}, so a value passed
        // for it shows in some variants and not in others.
        Lang.Merge("zh",
            "valuable_t0", "诶，地上有个小东西。|"
                + "捡到就是赚到，{0}也是钱。|"
                + "蚊子腿也是肉，{0}。|"
                + "这个……值{0}？行吧。|"
                + "有零钱！|"
                + "不嫌少，攒攒就多了。|"
                + "{0}，买包薯片刚好。",
            "valuable_t1", "哦哦，{0}！还行嘛。|"
                + "这个有点东西，{0}。|"
                + "<n>快看，{0}！|"
                + "发现好东西，我先去闻闻。|"
                + "值点钱的，别踩坏了。|"
                + "不错不错，{0}，今晚加餐。",
            "valuable_t2", "哇！{0}！！|"
                + "<n>！有大货！{0}！|"
                + "我的天，这么值钱的东西也能让我碰上！|"
                + "等等等等，{0}？！我没看错吧？|"
                + "冲冲冲，这个必须拿下！|"
                + "我闻到钱味了，{0}，在那边！",
            "valuable_t3", "我靠！！{0}！！！|"
                + "<n>你快过来，我们发财了！{0}！|"
                + "救命，这得值多少，{0}？我腿软了。|"
                + "别动别动，让我先看看是不是真的……{0}！！|"
                + "今天是什么好日子，{0} 都能遇上，我要哭了。|"
                + "我宣布，这个是我们的传家宝，{0}！",
            "valuable_arrive0", "嗯，近看也就那样。|"
                + "能装进口袋，不亏。|"
                + "没事，我就看看。",
            "valuable_arrive1", "近看更不错，别让它磕着。|"
                + "我帮你盯着，没人敢动。|"
                + "这个成色，可以。",
            "valuable_arrive2", "我现在不敢呼吸，怕吹坏了。|"
                + "<n>快来快来，我守着呢！|"
                + "这玩意儿比我还贵吧。",
            "valuable_arrive3", "它在发光！真的在发光！|"
                + "我不敢碰，你来你来！|"
                + "我这辈子没见过这么贵的东西，请让我陪它一会儿。|"
                + "<n>，你来搬，我负责在旁边激动。");
    }

    /// <summary>
    /// English version of FindZh with the same eight keys. Each key has as many '|'-separated
    /// variants as its Chinese twin, for example seven for valuable_t0 and four for
    /// valuable_arrive3.
    /// </summary>
    private static void FindEn()
    {
        // No arrive variant holds a {0} slot, in either language. The <n> token appears only in
        // arrive2 and arrive3.
        Lang.Merge("en",
            "valuable_t0", "Oh, a little something on the floor.|"
                + "Found it, so it's free. {0} still counts.|"
                + "Small, but it's {0}.|"
                + "That's only {0}? Fine.|"
                + "Pocket change!|"
                + "Every bit adds up.|"
                + "{0}. A bag of chips, roughly.",
            "valuable_t1", "Ooh, {0}! Not bad.|"
                + "That one's got something, {0}.|"
                + "<n>, look, {0}!|"
                + "Good find, let me sniff it first.|"
                + "It's worth a bit, don't step on it.|"
                + "Nice, {0}, dinner's on us tonight.",
            "valuable_t2", "Wow! {0}!!|"
                + "<n>! Big one! {0}!|"
                + "Oh my, I can't believe I found this!|"
                + "Wait wait wait, {0}? Am I seeing this right?|"
                + "Go go go, we are taking this!|"
                + "I smell money, {0}, over there!",
            "valuable_t3", "Holy! {0}!!!|"
                + "<n>, get over here, we're rich! {0}!|"
                + "Help, how much is that, {0}? My legs gave out.|"
                + "Don't move, let me check if it's real... {0}!!|"
                + "What a day, {0}, I could cry.|"
                + "I declare this our family heirloom, {0}!",
            "valuable_arrive0", "Up close, it's just okay.|"
                + "Fits in a pocket, no loss.|"
                + "Fine, I was only looking.",
            "valuable_arrive1", "Better up close, don't let it get scratched.|"
                + "I'm guarding it, nobody touches it.|"
                + "Decent condition.",
            "valuable_arrive2", "I'm afraid to breathe near it.|"
                + "<n>, hurry up, I'm guarding!|"
                + "This probably costs more than me.",
            "valuable_arrive3", "It's glowing! It really is glowing!|"
                + "I won't touch it, you do it!|"
                + "I've never seen anything this expensive, let me stay with it a while.|"
                + "<n>, you carry it, I'll stand here and be excited.");
    }
}
