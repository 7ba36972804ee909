/*
 * Fills the shared line catalog with the pet's speech in English and Chinese by passing flat
 * arrays to Lang.Merge, each key followed by one text whose variants are separated by '|'.
 * Register is the single entry point here: it runs this file's five private methods and then the
 * catalogs of the other partial Lines files. Numbered placeholders such as {0} and {1} appear in
 * matching variants of both languages, so the same arguments fit either text. Three stare_ keys
 * are given by two methods, so the order of the calls decides which copy Lang.Merge receives last.
 */
namespace PetCompanion
{
    /// <summary>Player-facing lines, in English and Chinese.</summary>
    internal static partial class Lines
    {
        /// <summary>
        /// Every step only merges data, so this has to run before any line is looked up; calling it
        /// a second time passes every array to Lang.Merge again, with whatever effect Merge has on
        /// keys it already holds.
        /// </summary>
        internal static void Register()
        {
            // English and Chinese give the lines for the owner going down and being revived,
            // healing, pats, held loot and hit reactions, and the first four-variant pools of
            // stare_pet, stare_player and stare_loot.
            English();
            Chinese();
            // MoreEnglish and MoreChinese add the level, shop, lobby, enemy, loot, item,
            // extraction, health, idle and upgrade lines; none of their twenty keys repeats a key
            // of English or Chinese.
            MoreEnglish();
            MoreChinese();
            // Looking runs after English and Chinese and gives stare_pet, stare_player and
            // stare_loot again, in English with the same first four variants plus two more, along
            // with the new stare_box and stare_enemy; which pool is kept for the repeated keys is
            // decided by Lang.Merge.
            Looking();
            // The other catalogs follow, after this file's own lines, in this order.
            RegisterReactions();
            RegisterFindHoldMood();
            RegisterHurt();
            RegisterEvents();
            RegisterMenu();
            RegisterCartShop();
            RegisterCarryChat();
            RegisterCallWarp();
            RegisterHandover();
            // carry_smash is merged here, after the seven carry_ keys of RegisterHandover, and
            // like carry_offer it holds the <n> token.
            RegisterSmash();
            RegisterOutfit();
            RegisterPit();
            RegisterSettingsMonsters();
            RegisterModels();
            // RegisterPlayers is the last catalog, so its merge follows every other one.
            RegisterPlayers();
        }

        /// <summary>
        /// Five stare_ keys for what the pet looks at: a closed box, an enemy, another pet, a
        /// player and loot. Both languages hold five, four, six, six and six variants, and no text
        /// contains a placeholder.
        /// </summary>
        private static void Looking()
        {
            Lang.Merge("en", new[] {
                "stare_box", "I wonder what's inside...|It's closed. Suspicious. Very suspicious.|Shall we open it? Just a peek.|That one hasn't been opened yet.|Something is in there. I can feel it.",
                "stare_enemy", "Staying very still. It can't see me.|I don't like the look of that one...|Don't make eye contact. Don't make eye contact.|That thing is huge. I'm only looking!",
                "stare_pet", "...I like your style. Nice hat.|Hmm, that pet looks suspiciously cute.|Your owner takes good care of you. Mine's okay too.|Pssst. Want to be friends?|Hello there, fellow sidekick.|You smell like adventure.",
                "stare_player", "That one smells like treasure.|I wonder what they're thinking...|Staring contest! I'm winning.|Hm, they look a bit lost.|They walk funny. I like it.|Friend or loot carrier? Both.",
                "stare_loot", "Shiny... so shiny...|That's mine. Okay, it's yours. But I'm watching it.|I could stare at this forever. Not forever. A bit.|It's looking back at me!|Ooh, that looks expensive.|Is anyone going to pick that up?",
            });
            // The Chinese variants follow the English ones one for one in the same order, so a
            // variant added to one language belongs at the same place in the other.
            Lang.Merge("zh", new[] {
                "stare_box", "不知道里面有什么……|关着的，可疑，非常可疑。|要不要打开？就看一眼。|那个还没人打开过。|里面有东西，我感觉得到。",
                "stare_enemy", "我一动不动，它看不见我。|我不喜欢那家伙的样子……|别对视，别对视。|那东西好大，我只是看看！",
                "stare_pet", "……我喜欢你的风格，帽子不错。|嗯，这只宠物可爱得有点可疑。|你的主人把你照顾得真好，我的也还行。|喂喂，要不要做朋友？|你好呀，同行的小伙伴。|你身上有冒险的味道。",
                "stare_player", "那个人身上有宝物的味道。|不知道他们在想什么……|瞪眼比赛！我赢了。|嗯，他们好像有点迷路。|他走路的样子好好笑，我喜欢。|是朋友，还是搬运工？都是。",
                "stare_loot", "亮晶晶的……好亮啊……|那是我的。好吧，是你的，但我盯着它。|我能盯着它看一辈子。算了，看一小会儿。|它在回看我！|哇，那个看起来很值钱。|没人去捡吗？",
            });
        }

        /// <summary>
        /// Event lines with numbered placeholders: hello_level writes {0} where the level number
        /// goes and {1} where its name goes, valuable and valuable_big take an item name and then
        /// its worth, and shop_suggest takes a third value after item and price for what the group
        /// holds. hello_shop, hello_lobby, extract_active, extract_all and idle_chat contain no
        /// placeholder.
        /// </summary>
        private static void MoreEnglish()
        {
            // With {0} = 2 and {1} = 3, the first extract_done variant reads "Extraction point 2/3
            // done!"; extract_hint mixes variants that use {0} with variants that use none, so a
            // passed count can go unused.
            Lang.Merge("en", new[]
            {
                "hello_level", "Level {0}: {1}. I'll keep my eyes open!|Here we are, {1}. Stay sharp!|{1} again... or for the first time? Either way, let's go.|Level {0}. Please come back with all your limbs this time.|Smells like trouble in {1}. My favorite.",
                "hello_shop", "A shop! Let's see what's worth buying.|Shopping time! I'll watch our budget.|Ooh, shelves! Don't spend everything on snacks.|Window shopping is free. Mostly.",
                "hello_lobby", "Ready to head out? I'll be right behind you.|The truck is warm. Let's pick our next job.|Another day, another heist.|Stretching my legs. Ready when you are.",
                "enemy_near", "Careful! {0} nearby!|I heard something... it's a {0}!|There's a {0} around here, stay alert!|Pssst, {0} ahead. Quiet steps.|My fur is standing up. Must be a {0}.",
                "enemy_close", "{0} is right behind you! Move!|Run! {0} is on us!|It's the {0}! Go go go!|Don't look back, it's the {0}!",
                "valuable", "Ooh, a {0}! About {1}.|Shiny! {0}, worth {1}!|Look, a {0}! {1}!|A {0}! That's {1} just lying around.|Found a {0}. {1}, not bad.|Is that a {0}? {1}, I'd grab it.",
                "valuable_big", "WOW! {0} worth {1}! Grab it!|That's a big one! {0}, {1}!|Jackpot! {0}, {1}!|My tail is wagging! {0} for {1}!",
                "item_weapon", "A {0}! That could hurt a monster.|Nice, a {0}. A weapon!|Look, a {0}. Time to hit back.|A {0}? Finally something with teeth.",
                "item_heal", "A {0}. It will come in handy when you're hurt.|There's a {0}. Keep it for a bad moment.|A {0}! Don't wait until you're at one heart.",
                "item_cart", "A {0}! Carrying the loot gets easier.|Look, a {0}. My paws will thank you.|A {0}! Stop dragging stuff by hand.",
                "item_other", "Hey, there's a {0} over there.|Is that a {0}? Over there.|I spotted a {0}, if you need one.",
                "extract_active", "Extraction is running! Hold on until it finishes.|Extraction point active. Keep the loot coming!|It's counting! Keep everything inside!|Don't let anything escape the circle!",
                "extract_done", "Extraction point {0}/{1} done!|{0} of {1} extraction points cleared.|One more down: {0}/{1}.|{0} out of {1}. We're getting somewhere.",
                "extract_all", "That was the last one! Let's head back to the truck!|All done! Truck time!|Last one cleared. Home sweet truck.",
                "extract_hint", "{0} extraction point(s) left. Let's find the next one.|The next extraction point is still out there.|Still {0} to go. Keep walking.|I think the next one is nearby. Maybe.",
                "low_health", "You're hurt! Find a health pack, or be careful!|Your health is low!|You're looking pale. Paler than usual.|Please don't die. I just got used to you.|Red is not your color. Heal up!",
                "shop_suggest", "I'd buy the {0}: {1}. We have {2}.|How about the {0}? It costs {1}, and we have {2}.|The {0} looks useful for {1}. We hold {2}.|If it were my money, the {0}. {1}. We have {2}.",
                "shop_poor", "We only have {0}. Nothing here is worth it yet, let's save.|Too expensive for now. We have {0}.|With {0} we can only look. So, looking.|Not yet. {0} won't stretch that far.",
                "idle_chat", "...|Hm, it's quiet.|Is this a good spot to rest?|I'm just looking around.|Do you hear that? No? Me neither.|I wonder what's for dinner.|I counted the floor tiles. Twice.|Think the monsters ever get bored too?|Humming a little tune, don't mind me.|Do I look good today? Be honest.",
                "upgrade", "I feel stronger! ({0})|Power up! ({0})|Something just got better! ({0})",
            });
        }

        /// <summary>
        /// Same twenty keys as MoreEnglish, in the same order, with each placeholder present in the
        /// matching Chinese variants.
        /// </summary>
        private static void MoreChinese()
        {
            // Indexed placeholders let the wording change their order: the second extract_done
            // variant puts {1} before {0}, so with {0} = 2 and {1} = 3 it states three points with
            // two done, while the English keeps the form 2/3.
            Lang.Merge("zh", new[]
            {
                "hello_level", "第 {0} 关：{1}。我会帮你留意四周！|到了，{1}。打起精神！|又是{1}……还是第一次来？反正走吧。|第 {0} 关，这次请带着全部四肢回来。|{1} 有麻烦的味道，我最喜欢了。",
                "hello_shop", "商店！看看有什么值得买的。|购物时间！我会帮你盯着预算。|哇，好多货架！别把钱都花在零食上。|逛逛不要钱，大部分时候。",
                "hello_lobby", "准备出发了吗？我会跟在你身边。|卡车里很暖和，选下一份工作吧。|新的一天，新的行动。|我活动好腿脚了，随时出发。",
                "enemy_near", "小心！附近有{0}！|我听到动静……是{0}！|这附近有{0}，保持警惕！|嘘，前面有{0}，脚步放轻。|我的毛都竖起来了，肯定是{0}。",
                "enemy_close", "{0}就在你身后！快躲开！|快跑！{0}追上来了！|是{0}！快快快！|别回头，是{0}！",
                "valuable", "哇，{0}！大概值 {1}。|闪闪发光！{0}，价值 {1}！|快看，{0}！{1}！|{0}！就这么放在地上，值 {1}。|发现一个{0}，{1}，不错哦。|那是{0}吗？{1}，我就拿了。",
                "valuable_big", "哇！{0}，价值 {1}！快拿！|大家伙！{0}，{1}！|中大奖了！{0}，{1}！|我尾巴都摇起来了！{0}，{1}！",
                "item_weapon", "{0}！拿来对付怪物正好。|不错，有{0}，是武器！|看，{0}。该还手了。|{0}？终于有个带牙的了。",
                "item_heal", "有个{0}，受伤的时候能派上用场。|那儿有{0}，留着应急。|{0}！别等到只剩一滴血再找。",
                "item_cart", "{0}！搬东西轻松多了。|看，{0}。我的爪子会感谢你。|{0}！别再用手拖东西了。",
                "item_other", "嘿，那边有个{0}。|那边是{0}吗？|我看到一个{0}，需要的话告诉我。",
                "extract_active", "提取点启动了！撑到结束！|提取点已激活，继续把货送进去！|在倒数了！东西别漏出去！|别让任何东西跑出圈！",
                "extract_done", "提取点 {0}/{1} 完成！|{1} 个提取点已完成 {0} 个。|又搞定一个：{0}/{1}。|{1} 个里完成 {0} 个，有进展了。",
                "extract_all", "这是最后一个！我们回卡车吧！|全部完成！回卡车！|最后一个也清掉了，回卡车休息。",
                "extract_hint", "还剩 {0} 个提取点。去找下一个吧。|下一个提取点还在外面等着我们。|还差 {0} 个，继续走。|我觉得下一个就在附近，大概。",
                "low_health", "你受伤了！找个医疗包，或者小心点！|血量很低了！|你脸色发白，比平时还白。|别死啊，我才刚习惯你。|红色不适合你，快回血！",
                "shop_suggest", "我建议买{0}，{1}。我们现在有 {2}。|{0}怎么样？价格 {1}，我们有 {2}。|{0}看起来有用，{1}，我们手上有 {2}。|要是我的钱，就买{0}。{1}，我们有 {2}。",
                "shop_poor", "我们只有 {0}，这里的东西暂时不划算，先存着吧。|现在太贵了，我们只有 {0}。|只有 {0} 的话只能看看，那就看看。|还不行，{0} 不够用。",
                "idle_chat", "……|嗯，好安静。|这里是个休息的好地方吗？|我随便看看。|你听到了吗？没有？我也没有。|不知道晚饭吃什么。|我数了地砖，数了两遍。|怪物也会无聊吗？|我在哼歌，别在意。|我今天好看吗？说实话。",
                "upgrade", "我感觉变强了！（{0}）|升级啦！（{0}）|好像哪里变好了！（{0}）",
            });
        }

        /// <summary>
        /// held and held_big use {0} for an amount, the third held variant twice; hit_cheer,
        /// hit_scold and hit_run use {0} where the enemy is named, though not in every variant. The
        /// pat keys form three stages by name: pat_first, pat and pat_enough.
        /// </summary>
        private static void English()
        {
            Lang.Merge("en", new[]
            {
                "owner_down", "No no no, stay with me!|Hold on, I'm coming!|Don't you dare give up on me!|I'm right here. Hang in there.",
                "revive_wait", "I need a moment before I can do it again...|Not yet, I'm out of breath. Give me a second.",
                "revive_host", "I want to bring you back, but only the host can do that. Sorry...|My paws aren't allowed to do this here. Ask the host!",
                "revived", "You're back! One heart left, so be gentle!|Got you! Don't do anything silly now.|Welcome back! You scared me half to death.|It worked! It actually worked!",
                "heal_begin", "You look terrible. Hold still, sharing some of mine.|Hang on, linking up with you.|Here, take some of my blood.|Stand still, doctor pet is in.",
                "heal_ok", "There. Better? Try not to get hit again.|All patched up. You owe me.|Done! Please stop bleeding.",
                "heal_fail", "That's all I can give right now...|I did what I could. Find a health pack soon!",
                "pat_first", "Hehe, that tickles!|Oh! Right on the head!|Mm, that's nice.|Again, again!",
                "pat", "Hehe!|More!|Purrr...|You're the best.|Right there, yes.|Don't stop.|Nyaa~|That's the spot.",
                "pat_enough", "Okay, okay, that's enough!|My hair! You're messing up my hair!|Hey! Personal space!|Stop it, I'm getting dizzy.",
                "held", "Ooh, what did you find? Carry it gently!|Nice grab! That's worth {0}.|Careful with that. {0} is {0}!|Don't drop it, please.|It's heavy? Looks like {0} to me.",
                "held_big", "Whoa, {0}?! Don't you dare drop that!|{0}!! Hold it like it's a baby!|That's the big one! {0}! Run for the truck!|My eyes are sparkling. {0}!",
                "abandon", "I'm sorry, I'm scared! I'll be right back!|Nope nope nope, not my job!|Go on without me, I'll... check the other way!|Aaah! I need to think about my life choices!",
                "excuse", "Sorry! I was, um, scouting ahead. Totally on purpose.|I wasn't hiding. I was... testing the corridor for safety.|My foot fell asleep. That's why I ran. Yes.|I'm so sorry! I got lost. For a very long time. Only a little.|Did something happen? I didn't see anything. I wasn't even there.|I went to get help! ...I didn't find any.",
                "hit_cheer", "You can take {0}! Hit it back!|Fight back! I believe in you!|Come on, give that {0} a taste of your fist!|Go go go! You've got this!",
                "hit_scold", "Hey! Leave my friend alone, you big meanie {0}!|Bad {0}! Bad! Go away!|How dare you! Ugly {0}!|You wait, {0}. Just you wait.",
                "hit_run", "Run! Run away from the {0}!|Don't just stand there, move!|That {0} is too strong! Get out of there!|Retreat! Retreat!",
                "stare_pet", "...I like your style. Nice hat.|Hmm, that pet looks suspiciously cute.|Your owner takes good care of you. Mine's okay too.|Pssst. Want to be friends?",
                "stare_player", "That one smells like treasure.|I wonder what they're thinking...|Staring contest! I'm winning.|Hm, they look a bit lost.",
                "stare_loot", "Shiny... so shiny...|That's mine. Okay, it's yours. But I'm watching it.|I could stare at this forever. Not forever. A bit.|It's looking back at me!",
            });
        }

        /// <summary>
        /// Same twenty keys as English, in the same order; its stare_ texts use "..." where
        /// Looking's Chinese texts use "……", so the two copies of each repeated stare key differ in
        /// more than their length.
        /// </summary>
        private static void Chinese()
        {
            // The {0} of the held and hit_ keys sits inside the Chinese sentence where the grammar
            // needs it, so the same argument fits both languages.
            Lang.Merge("zh", new[]
            {
                "owner_down", "不要不要，你别睡啊！|撑住，我马上来！|你敢放弃试试！|我在这儿，坚持住。",
                "revive_wait", "让我喘口气再来...|还不行，我没力气了，等一下。",
                "revive_host", "我想救你，可是这里只有房主才能复活人。对不起...|这里不让我动手，找房主帮忙吧！",
                "revived", "你回来啦！只剩一滴血，千万小心！|救回来了！别再乱来了。|欢迎回来，吓死我了！|成功了！居然真的成功了！",
                "heal_begin", "你脸色好差，别动，分你一点血。|撑住，我连上你了。|来，拿去，我的血分你。|站好别动，宠物医生上线。",
                "heal_ok", "好了，好点没？别再被打了。|包扎完毕，你欠我一个人情。|搞定！求你别再流血了。",
                "heal_fail", "我现在只能给这么多了...|我尽力了，赶紧找个血包吧！",
                "pat_first", "嘿嘿，好痒！|哇，摸到头顶了！|嗯，好舒服。|再来再来！",
                "pat", "嘿嘿！|还要！|呼噜噜...|你最好了。|就是那里，对。|别停。|喵~|对对，就这儿。",
                "pat_enough", "好啦好啦，够了！|我的头发！都被你弄乱了！|喂！保持点距离！|别摸了，我头晕。",
                "held", "哇，你找到什么了？轻一点拿！|拿得好！这个值 {0}。|小心点，{0} 可不是小数目！|千万别掉了。|很重吗？我看有 {0} 呢。",
                "held_big", "哇，{0}？！千万别掉！|{0}！！像抱宝宝一样抱着它！|大家伙！{0}！快冲向卡车！|我眼睛都亮了，{0}！",
                "abandon", "对不起，我怕！我马上回来！|不不不，这不是我的活儿！|你们先走，我去...看看另一边！|啊啊啊！我得想想人生了！",
                "excuse", "抱歉！我刚才是...去前面探路了，完全是故意的。|我不是躲起来了，我是在...检查通道安不安全。|我脚麻了，所以才跑的，对，就是这样。|对不起！我迷路了，迷了好久，其实也就一小会儿。|发生什么了吗？我什么都没看见，我根本不在场。|我去找救兵了！...没找到。",
                "hit_cheer", "你能打赢这只{0}！打回去！|还手啊！我相信你！|来，给这只{0}尝尝你的拳头！|冲冲冲，你可以的！",
                "hit_scold", "喂！不许欺负我朋友，大坏蛋{0}！|坏{0}！坏！走开！|你怎么敢！丑{0}！|你给我等着，{0}。",
                "hit_run", "快跑！离{0}远点！|别愣着，快动起来！|这只{0}太强了，快撤！|撤退，撤退！",
                "stare_pet", "...我喜欢你的风格，帽子不错。|嗯，这只宠物可爱得有点可疑。|你的主人把你照顾得真好，我的也还行。|喂喂，要不要做朋友？",
                "stare_player", "那个人身上有宝物的味道。|不知道他们在想什么...|瞪眼比赛！我赢了。|嗯，他们好像有点迷路。",
                "stare_loot", "亮晶晶的...好亮啊...|那是我的。好吧，是你的，但我盯着它。|我能盯着它看一辈子。算了，看一小会儿。|它在回看我！",
            });
        }
    }
}
