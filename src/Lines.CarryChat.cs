/*
 * Registers the pet's lines for carrying, for bumps to carried loot, for staring at people and for
 * pet-to-pet chats, in English and Chinese. Each call passes a language code with alternating key
 * and text pairs to Lang.Merge. Every key registered for English is also registered for Chinese,
 * though the calls group them differently. Apart from ui_carry_locked, each value holds three
 * variant lines joined by '|'. Many contain {0} or {1} slots left for names or item names.
 */
using UnityEngine;

namespace PetCompanion
{
    // 搬运、碰撞、凝视和宠物聊天的台词（英文与中文），合并进语言表。
    internal static partial class Lines
    {
        /// <summary>
        /// Makes thirteen Merge calls in a row, and each brace block only scopes one of them. No
        /// key appears twice for the same language, so reordering the blocks leaves the same set of
        /// keys.
        /// </summary>
        internal static void RegisterCarryChat()
        {
            {
                // A single key whose text has no '|' variants, merged on its own. Its Chinese text
                // sits in the zh block below, not in a separate call. Its ui_ prefix matches
                // ui_title, which MenuHook reads through Lang.U.
                Lang.Merge("en", "ui_carry_locked", "The host does not have this mod");
            }
            {
                // Carry progress lines. As the text reads, {0} is the item's name in carry_start,
                // carry_extract, carry_cart and carry_idle, while carry_abort has no slot.
                // carry_idle covers an item left at an extraction point that is not switched on
                // yet.
                Lang.Merge("en",
                    "carry_start", "I got this! Lifting the {0}!|Up it goes, the {0} is mine!|Hold on, I am carrying the {0}.",
                    "carry_abort", "Aw, I lost it.|Fine, someone else grabbed it. Whatever.|Never mind, the carrying is off.",
                    "carry_extract", "The {0} is in the extraction zone, easy!|Delivered the {0}. Where is my medal?|Dropped the {0} right where it counts.",
                    "carry_cart", "The {0} is in the cart, you are welcome.|Cart loaded with the {0}. I am a hero.|One {0} in the cart, safe and sound.",
                    "carry_idle", "The extraction is not on yet, so I left the {0} right here.|I put the {0} in front of the extraction point to wait.|The {0} is waiting at the extraction point. Turn it on!"
                );
            }
            {
                // Chinese for ui_carry_locked plus the five progress keys above. {0} is kept in
                // the same four keys, so the same arguments fit both languages.
                Lang.Merge("zh",
                    "ui_carry_locked", "房主没有安装这个模组",
                    "carry_start", "我来！把{0}举起来！|起！这个{0}归我了！|别动，我在搬{0}。",
                    "carry_abort", "唉，掉了。|行吧，被别人拿走了，算了。|不搬了，不搬了。",
                    "carry_extract", "{0}放进提取点了，轻松！|{0}送到了，我的奖章呢？|{0}稳稳放在该放的地方。",
                    "carry_cart", "{0}在推车里了，不客气。|推车装上{0}了，我是英雄。|一个{0}进车了，安全。",
                    "carry_idle", "提取点还没开，我先把{0}放这儿了。|我把{0}放在提取点前面等着。|{0}在提取点等着呢，快开启吧！"
                );
            }
            {
                // Reasons the pet gives for not carrying: nothing loose nearby, the host lacks the
                // mod, carrying is switched off in settings, or it is not inside a level. None has
                // a slot, so each reads whole without names.
                Lang.Merge("en",
                    "carry_none", "There is nothing loose to carry nearby.|I looked around, no loot lying around here.|Nothing to pick up near me, boss.",
                    "carry_nohost", "I cannot carry anything because the host does not have this mod.|Sorry, the host is missing the pet mod, so my hands are tied.|No carrying for me, the host did not install the mod.",
                    "carry_off", "Carrying is switched off in my settings.|My carry switch is off, so no heavy lifting.|Someone turned off my carrying, I just watch.",
                    "carry_nolevel", "There is nothing to carry here, only inside a level.|I can only carry loot inside a level.|No loot to haul at this place."
                );
            }
            {
                // Chinese counterparts of the four refusal keys, also without slots.
                Lang.Merge("zh",
                    "carry_none", "附近没有散落的东西可以搬。|我四处看了，这附近没有能搬的。|身边没东西可拿，老大。",
                    "carry_nohost", "房主没装这个模组，所以我搬不了东西。|抱歉，房主没有宠物模组，我的手被绑住了。|我不能搬，房主没装模组。",
                    "carry_off", "搬运在我的设置里是关着的。|我的搬运开关关了，不干重活。|有人把我的搬运关掉了，我只能看着。",
                    "carry_nolevel", "这里没有东西可搬，只有关卡里才行。|我只能在关卡里搬东西。|这个地方没有可搬运的战利品。"
                );
            }
            {
                // Refusals about one chosen item: too high, too heavy, no walkable path, still
                // held by a player, or the pet got stuck on the way. None has a slot.
                Lang.Merge("en",
                    "carry_high", "That one is up too high for me. Can you bring it down?|I can't reach that, it's way above my head. Give me a hand?|Too high for my tiny arms. Could you get it down for me?",
                    "carry_heavy", "That thing is way too heavy for me.|I'd squash myself lifting that. Not happening.|Too heavy, boss. I carry the light stuff only.",
                    "carry_unreach", "I can't find a way to get over there.|There's no path to it that I can walk. Sorry.|I looked everywhere, I just can't reach that spot.",
                    "carry_held", "Put it down first and I'll carry it.|You're still holding it. Let go and I'll take it.|Hands off for a sec, then it's mine to carry.",
                    "carry_stuck", "I'm stuck on something. I give up, sorry!|I can't get through here. I'm putting it down.|Blocked again. This route is a no go for me."
                );
            }
            {
                // Chinese for the five refusals above, with the keys in the same order.
                Lang.Merge("zh",
                    "carry_high", "那个放太高了，我够不着，你帮我拿下来吧？|太高了，我这小短手够不到，搭把手呗？|高过我头顶了，你能先把它弄下来吗？",
                    "carry_heavy", "那玩意太重了，我搬不动。|这么重我会被压扁的，不行不行。|太沉了老大，我只搬轻的。",
                    "carry_unreach", "我找不到能走过去的路。|没有我能走的路过去，抱歉。|到处看了，就是够不着那个位置。",
                    "carry_held", "你先放下，我来搬。|你还抓着呢，松手我就拿。|先撒手，然后就归我搬了。",
                    "carry_stuck", "我被卡住了，不搬了，对不起！|这里过不去，我先把它放下。|又被挡住了，这条路我走不通。"
                );
            }
            {
                // Lines for damage to the carried item. The _self keys use {0} for the item. The
                // player and pet keys use {0} for the person's name and {1} for the item, so their
                // arguments go in that order. carry_hit_self has a milder _soft partner, and the
                // player and pet keys each have a _warn partner for a near miss.
                Lang.Merge("en",
                    "carry_hit_self", "Ouch, I bumped the {0} myself. Idiot!|My bad, I broke some of the {0}. Clumsy me!|Oops, I hit the {0} on something. Stupid legs.",
                    "carry_hit_self_soft", "It is okay, little me, the {0} is mostly fine.|I hit the {0}, but I will do better next time.|Shh, the {0} survived. I am still a good carrier.",
                    "carry_hit_player", "{0}, you hit my {1}! Watch where you walk!|Hey {0}, do you have eyes? You smashed the {1}!|{0}, you idiot, the {1} lost value because of you!",
                    "carry_hit_player_warn", "{0}, careful, you are bumping my {1}!|Watch out {0}, the {1} is fragile!|{0}, please keep away from the {1}.",
                    "carry_hit_pet", "Hey, the pet of {0} rammed my {1}! Nice job, garbage!|{0} should teach their pet to walk. It broke my {1}!|The pet of {0} hit my {1}. Rude little thing!",
                    "carry_hit_pet_warn", "Careful, the pet of {0} is near my {1}!|Back off, pet of {0}, the {1} is fragile!|Warning: the pet of {0} is too close to the {1}."
                );
            }
            {
                // Lines for the pet speaking to someone it is looking at: a chat opener, a tease,
                // and comfort for someone hurt. {0} is that person's name in every variant.
                Lang.Merge("en",
                    "stare_chat", "{0}, hi! Do you have a minute to talk?|Hey {0}, I was just looking at you. How is it going?|{0}, tell me something fun.",
                    "stare_tease", "{0}, you look funny today.|Hm, {0}, did you really walk like that?|{0}, I am judging your outfit.",
                    "stare_comfort", "{0}, you look hurt. Hang in there.|Are you okay, {0}? Take care of yourself.|{0}, rest a bit, you have been through a lot."
                );
            }
            {
                // Chinese hit lines keep the English slot numbers key by key, {0} then {1} for the
                // player and pet lines. Passing the arguments the other way would swap name and
                // item in both languages.
                Lang.Merge("zh",
                    "carry_hit_self", "哎哟，我自己把{0}撞到了，笨蛋！|我的错，{0}磕坏了一点，笨手笨脚！|糟了，{0}撞到东西了，这双蠢腿。",
                    "carry_hit_self_soft", "没事的小可怜，{0}还好好的。|我撞到{0}了，下次会做得更好。|嘘，{0}没事，我还是个好搬运工。",
                    "carry_hit_player", "{0}，你撞到我的{1}了！看着点路！|喂{0}，你没长眼睛吗？把{1}撞坏了！|{0}你这个笨蛋，{1}因为你贬值了！",
                    "carry_hit_player_warn", "{0}小心点，你碰到我的{1}了！|当心{0}，{1}很脆的！|{0}，请离{1}远一点。",
                    "carry_hit_pet", "喂，{0}的宠物撞到我的{1}了！干得好，废物！|{0}该教教自己的宠物走路了，把我的{1}撞坏了！|{0}的宠物撞了我的{1}，太没礼貌了！",
                    "carry_hit_pet_warn", "小心，{0}的宠物靠近我的{1}了！|退后，{0}的宠物，{1}很脆的！|警告：{0}的宠物离{1}太近了。"
                );
            }
            {
                // Chinese stare lines, with {0} in every variant as in English.
                Lang.Merge("zh",
                    "stare_chat", "{0}，你好呀！有空聊聊吗？|嘿{0}，我刚才一直在看你，最近怎么样？|{0}，给我讲点有趣的事吧。",
                    "stare_tease", "{0}，你今天看起来好好笑。|嗯，{0}，你刚才真是那样走路的？|{0}，我在评价你的穿搭。",
                    "stare_comfort", "{0}，你看起来受伤了，撑住。|{0}你还好吗？照顾好自己。|{0}，休息一下吧，你经历了太多。"
                );
            }
            {
                // chat_forgot is for the pet catching up after chatting too long. The chat_tN_M
                // keys hold six topics, N from 0 to 5, each a four-step exchange read in order M
                // from 0 to 3. The topics are teasing owners, hauling loot, comfort, fear, games
                // and owners' secrets. Names enter only through {0} and {1}, and several steps use
                // neither. Which name fills which slot is not set here, so an edited variant
                // should keep each slot meaning what its neighbours use it for.
                Lang.Merge("en",
                    "chat_forgot", "Oops, I forgot to follow! Coming!|I got lost in the chat. Wait for me!|Sorry, we talked too long. Where is my human?",
                    "chat_t0_0", "Psst, your human {1} walks like a drunk crab.|My {0} just ran into a wall. Again. How is {1}?|Be honest, is {1} always this clumsy?",
                    "chat_t0_1", "Please, {0} is worse. Last night they hid from a butterfly.|You think that is bad? {0} talks to the doors.|Oh, {1} is a genius compared to {0}, trust me.",
                    "chat_t0_2", "Okay, fair. {0} is a mess, but {1} is not much better.|Fine, we both have bad owners. At least they are cute.|Mine pays for snacks though, so I forgive {0}.",
                    "chat_t0_3", "Deal. We keep them alive anyway.|Agreed. Our humans, our problem.|Hehe, we should start a club.",
                    "chat_t1_0", "Did you see the shiny thing back there? I want it.|Our humans never carry anything heavy. I do all the work.|I found three treasures today. Humans found zero.",
                    "chat_t1_1", "I carried a vase over my head! Almost dropped it.|Show-off. I once moved a whole statue.|Careful, shiny stuff breaks if you sneeze on it.",
                    "chat_t1_2", "Right? Fragile things should come with a warning.|Next time I am taking the big one.|Teamwork, then. You take the left, I take the right.",
                    "chat_t1_3", "Deal, but you carry the heavy one.|Ha, okay. Last one to the truck is a potato.|Just do not tell {0} how much I enjoy it.",
                    "chat_t2_0", "Hey, you look tired today. Everything okay?|I noticed {1} was sad earlier. Is yours okay too?|Rough day, huh? Mine is exhausted.",
                    "chat_t2_1", "A little. {0} has been stressed all day.|Yeah, but they keep going. That is what matters.|Thanks for asking. It has been a long run.",
                    "chat_t2_2", "We will watch over them. That is our job.|Let us cheer them up with a silly dance.|Come here, small friend. We will get through it.",
                    "chat_t2_3", "Thanks. You are a good friend.|Okay. And snacks after, deal?|Aww. Now I feel better.",
                    "chat_t3_0", "Did you hear that growl? I am hiding behind you.|Something is creaking in the dark. Not me, I swear.|If a monster comes, you go first, okay?",
                    "chat_t3_1", "No way, you go first! I am tiny and delicious.|It is probably just {0} sneezing. Probably.|Calm down. We stay close and run together.",
                    "chat_t3_2", "Fine. On three we both scream and run.|Okay but if it eats {1}, I am telling everyone it was not me.|I am brave. My knees disagree.",
                    "chat_t3_3", "One, two... run!|Deal. And never mention this to the humans.|Phew. Let us stay near the light.",
                    "chat_t4_0", "Race you to that corner! Ready?|I bet I can spin faster than you.|Zoomies time! Do you feel it too?",
                    "chat_t4_1", "You are on! Last one is a soggy potato.|Pfft, my spin is world class.|Always! I am already vibrating.",
                    "chat_t4_2", "Whoa, that was fast! I won, right?|I got dizzy. The floor is moving.|That form was terrible, I am judging you.",
                    "chat_t4_3", "Rematch! Best of three.|Ha, you wobble like {1}.|Okay okay, a tie. A tie is friendship.",
                    "chat_t5_0", "Secret time. {0} talks to themselves when alone.|Want to know something? {0} is scared of stairs.|Between us, {0} sings terribly in the shower.",
                    "chat_t5_1", "Ha! {0} does that too, with a spoon as a microphone.|Same! {1} once screamed at a duck.|No way. Mine sleeps with socks on.",
                    "chat_t5_2", "Wow, our humans are weirdos.|Let us never tell them we know.|That is why we love them, honestly.",
                    "chat_t5_3", "Agreed. Cute weirdos.|Pinky promise. Our secret.|Okay, back to work, babysitting duty calls."
                );
            }
            {
                // Chinese chat lines with the same topic and step keys, and {0} and {1} in the
                // matching steps. A step added in one language needs the same key here.
                Lang.Merge("zh",
                    "chat_forgot", "糟了，我忘了跟上！这就来！|聊得太投入，等等我！|对不起，聊太久了。我的主人呢？",
                    "chat_t0_0", "嘿嘿，你的主人{1}走路像喝醉的螃蟹。|我家{0}刚又撞墙了。{1}怎么样？|老实说，{1}总是这么笨手笨脚吗？",
                    "chat_t0_1", "拜托，{0}更糟。昨晚还躲一只蝴蝶。|你觉得这就不错了？{0}会跟门说话。|哦，跟{0}比，{1}简直是天才，相信我。",
                    "chat_t0_2", "好吧，有道理。{0}一团糟，但{1}也没好到哪儿去。|行吧，咱们的主人都不太行，至少挺可爱的。|不过我家出钱买零食，所以我原谅{0}。",
                    "chat_t0_3", "成交，反正我们都要照顾好他们。|同意，我们的人，我们的责任。|嘿嘿，我们可以成立个俱乐部。",
                    "chat_t1_0", "刚才看到后面那个闪闪发光的东西了吗？我想要。|我们的人从来不搬重东西，全是我在干活。|我今天找到三件宝贝，人类一个也没找到。",
                    "chat_t1_1", "我把花瓶举过头顶了！差点掉。|就会炫耀，我一次搬过整座雕像。|小心，闪亮的东西打个喷嚏都会碎。",
                    "chat_t1_2", "对吧？易碎品应该带个警告。|下次我要搬那个大的。|那就合作吧，你搬左边，我搬右边。",
                    "chat_t1_3", "成交，不过重的你来搬。|哈哈，行。最后一个到卡车的是土豆。|只是别告诉{0}我有多享受。",
                    "chat_t2_0", "嘿，你今天看起来很累，没事吧？|我刚才注意到{1}有点难过，你的还好吗？|辛苦的一天吧？我家的都累坏了。",
                    "chat_t2_1", "有一点，{0}整天都压力很大。|是啊，但他们一直坚持，这最重要。|谢谢关心，这一路真不容易。",
                    "chat_t2_2", "我们会守着他们，这是我们的工作。|来跳个傻傻的舞逗他们开心。|过来，小朋友，我们会挺过去的。",
                    "chat_t2_3", "谢谢，你真是个好朋友。|好吧，之后有零食吗？|啊，我现在感觉好多了。",
                    "chat_t3_0", "你听到那声低吼了吗？我躲你后面。|黑暗里有东西在吱嘎响，不是我，发誓。|要是有怪物来，你先上，行吗？",
                    "chat_t3_1", "不行，你先上！我又小又好吃。|可能只是{0}在打喷嚏，大概吧。|冷静，我们靠近点，一起跑。",
                    "chat_t3_2", "好吧，数到三我们一起尖叫着跑。|行，但如果怪物吃了{1}，我就说不是我。|我很勇敢，我的膝盖不同意。",
                    "chat_t3_3", "一、二……跑！|成交，千万别告诉人类。|呼，我们待在光亮附近吧。",
                    "chat_t4_0", "比赛跑到那个角落！准备好了吗？|我敢打赌我转圈比你快。|疯跑时间到！你也感觉到了吗？",
                    "chat_t4_1", "来就来！最后一个是湿土豆。|哼，我的旋转是世界级的。|永远准备好！我都在颤抖了。",
                    "chat_t4_2", "哇，好快！我赢了对吧？|我晕了，地板在动。|那个姿势太差了，我在评判你。",
                    "chat_t4_3", "再来一局！三局两胜。|哈，你摇晃得像{1}。|好好好，平局。平局就是友谊。",
                    "chat_t5_0", "说个秘密。{0}一个人时会自言自语。|想知道一件事吗？{0}怕楼梯。|悄悄说，{0}洗澡时唱歌超难听。",
                    "chat_t5_1", "哈！{0}也这样，还用勺子当麦克风。|一样！{1}曾经对一只鸭子大叫。|不会吧，我家的穿着袜子睡觉。",
                    "chat_t5_2", "哇，我们的人真是怪人。|别让他们知道我们知道。|说实话，这正是我们喜欢他们的原因。",
                    "chat_t5_3", "同意，可爱的怪人。|拉钩，这是我们的秘密。|好了，回去干活，看孩子的活儿还在等。"
                );
            }
        }
    }
}
