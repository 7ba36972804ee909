/*
 * Registers English and Chinese lines for in-level events. These cover guiding the player back to
 * the truck, other players joining, leaving, dying or reviving, a monster dying, the pet's own
 * revives, idle and panic chatter, token crates by grade, tumbles, and greetings or taunts aimed
 * at other pets, players and enemies. Keys are grouped by theme across several Lang.Merge calls
 * for each language. The groupings differ between languages: "en" merges the lead_* and pworld_*
 * keys in one call, while "zh" splits them into two.
 */
namespace PetCompanion;
internal static partial class Lines { internal static void RegisterEvents() {
 // None of the lead_* lines takes an indexed argument, and only some carry <n>. In contrast, every
 // variant of pworld_join, pworld_left, pworld_died, pworld_revived and monster_died contains {0},
 // so each of those keys needs that argument whichever variant is picked.
 Lang.Merge("en",new[]{
 "lead_start","Follow me, the truck is this way!|Come on, home is over here!|Stay close, I'll show you the way.|Truck! Truck! Hurry up!",
 "lead_urge","Come on, you're so slow!|Keep up, the truck won't wait!|Hurry, I don't like it out here!|Move your legs, <n>!",
 "lead_comfort","Hey, you're hurt. Take your time, I'm right here.|It's okay, we're almost home. I'll wait.|Don't worry <n>, one step at a time.",
 "lead_annoyed","Ugh, finally! Where were you?!|I walked all the way back for you, you know.|Slowpoke. I'm not coming back again.",
 "lead_scared","You go first! I'll be right behind you. Really close.|I-I'll follow you. Don't leave me!|Lead the way, <n>, I'm watching our backs.",
 "lead_arrive","We made it! Home sweet truck!|Safe at last. That was scary.|Truck! I'm never leaving it again.",
 "pworld_join","Oh, <n>! A new friend, {0}! Welcome!|{0} joined! Hi {0}, I'm the pet, don't touch my loot!|Look, {0} is here! Now we can carry more.",
 "pworld_left","Aww, {0} left. Bye {0}!|{0} ran away... scaredy.|Where did {0} go? Come back!",
 "pworld_died","{0} is down! Somebody help {0}!|NOOO, {0}! Tell me that's not real!|Rest in pieces, {0}...|{0} got wrecked. Press F.",
 "pworld_revived","{0} is back! Welcome back to the living!|Yay, {0} got up! I knew you'd make it.|{0} lives! Don't do that again.",
 "monster_died","Haha, the {0} is dead! Take that!|Got it! {0}, down for the count!|The {0} is gone. I wasn't scared. Not even once.",
 });
// This Chinese call holds only the lead_* group. The Chinese pworld_* and monster_died lines are
// registered in the next call.
Lang.Merge("zh",new[]{
 "lead_start","跟我来，卡车在这边！|快走快走，回家了！|跟紧点，我带你回去。|卡车！卡车！快点！",
 "lead_urge","你怎么这么慢！|跟上跟上，卡车不等人！|快点啊，我不喜欢这里！|<n>，迈开腿啊！",
 "lead_comfort","你受伤了，慢慢来，我陪着你。|没事的，快到家了，我等你。|别急<n>，一步一步走。",
 "lead_annoyed","哼，可算来了！你去哪了？|我可是专门跑回来找你的。|慢吞吞的，下次不回来找你了。",
 "lead_scared","你、你先走！我跟在你后面，贴得很近的那种。|我跟着你，别丢下我！|<n>你带路，我给你看着后面。",
 "lead_arrive","到了到了！卡车，我的家！|终于安全了，吓死我了。|卡车！我再也不出去了。",
 });
// The Chinese lines embed {0} with no surrounding spaces, as in "{0}来了". Every variant still
// contains {0}, matching the English group.
Lang.Merge("zh",new[]{
 "pworld_join","哟，<n>，{0}来了！欢迎欢迎！|{0}进房间了！我是宠物，别碰我的宝贝！|{0}来了，这下能多搬点了。",
 "pworld_left","唉，{0}走了。拜拜{0}！|{0}跑路了……胆小鬼。|{0}去哪了？快回来！",
 "pworld_died","{0}倒下了！谁来救救{0}！|不会吧{0}！你告诉我这不是真的！|{0}走好……|{0}被打趴了，请按 F。",
 "pworld_revived","{0}回来了！欢迎回到人间！|耶，{0}站起来了！我就知道你行。|{0}复活了！下次别这样吓我。",
 "monster_died","哈哈，{0}死了！叫你凶！|搞定！{0}被打趴下了！|{0}没了。我一点都没怕，一次都没。",
 });
// revive_limit is the only key in this group with an indexed placeholder. Three of its four
// variants use {0} and the last uses none, so the count shows up only in some picks. The other
// keys vary a lot in size: revive_start has seven variants, revive_work eight, revive_mock seven
// and revived_more six.
Lang.Merge("en",new[]{
 "revive_start","Don't move. Okay, you can't. Starting compressions!|Hang on, <n>, doctor pet is on the case!|One, two, three, breathe! Come on!|Okay okay okay, I saw this in a movie once.|Stay with me, <n>! I'm pumping!|Clear! ...I always wanted to say that.|Don't you dare go into the light!",
 "revive_work","Up, down, up, down...|Come on, wake up!|You owe me for this one.|Still nothing? Pumping harder!|Breathe, <n>, breathe!|I'm getting tired of squatting, you know.|Five more seconds, I swear.|This is a lot of work for a small body.",
 "revive_mock","Hehehe, look at you down there!|Round and round I go, and you stay on the floor!|Nice nap, <n>. Very restful.|I'm just checking if you're really dead. Poke. Yep.|Free loot if I... no wait, I'm not allowed. Ha!|Tell me again how you were fine?|Don't mind me, I'm just enjoying the view.",
 "revive_limit","That's {0} times already! I'm cutting you off. You're on your own now.|I've revived you {0} times this level. I have limits, you know.|No more revives. {0} is my limit, ask nicely next level.|I'm out of heart energy for this level. Sorry, <n>.",
 "revived_more","Ta-da! I'm a genius!|And that's how it's done. You owe me a snack.|Up you get! Don't make me do that again.|You're alive! Say thank you to the pet.|Heart's beating! Good job, me.|Welcome back, <n>. You look terrible.",
 });
// The Chinese revive keys keep the English variant counts: seven, eight, seven, four and six.
// revive_limit likewise uses {0} in its first three variants only.
Lang.Merge("zh",new[]{
 "revive_start","别动。算了你也动不了。开始按压！|撑住，<n>，宠物医生来了！|一二三，呼吸！加油！|行行行，我在电影里看过这个。|<n>，坚持住！我在按了！|闪开！……我一直想说这句。|你敢往光里走试试！",
 "revive_work","一下，两下……|醒醒，快醒醒！|这次你欠我的。|还没反应？我加力了！|呼吸，<n>，呼吸！|我蹲得腿都酸了你知道吗。|再五秒，我保证。|这么小的身体干这么大的活。",
 "revive_mock","嘿嘿嘿，看看你躺在那儿的样子！|我转圈圈，你躺地板！|睡得好吗，<n>？挺安详的。|我检查一下你是不是真死了。戳一下。嗯，是真的。|要是能拿你的东西就好了……不行，我不能。哈哈！|你不是说你没事吗？再说一遍？|别管我，我就是欣赏一下风景。",
 "revive_limit","已经{0}次了！不救了，你自己想办法。|这一关我已经救了你{0}次，我也是有极限的。|不能再救了，{0}次就是上限，下一关再求我。|这一关我的心力用完了，对不起，<n>。",
 "revived_more","当当当当！我是天才！|看到没，这就是技术。你欠我一份零食。|起来吧！别让我再来一次。|你活了！快对宠物说谢谢。|心跳回来了！我真棒。|欢迎回来，<n>。你脸色好差。",
 });
// sorry, bored_spin, roll_run, valuable_shout and panic_babble contain no indexed placeholder.
// Among them, only two variants of sorry carry <n>.
Lang.Merge("en",new[]{
 "sorry","I'm sorry, <n>! My legs gave out, really.|My bad. Next time I'll run slower and take the beating with you.|<n>, are you okay? I went to get help. I didn't find any.|I'm back... please don't hit me.|I was just scared. Scared so fast I left an afterimage.|Why are you still alive? Oh wait, I mean, great!",
 "bored_spin","So bored... I'll spin.|Wheee, spinning!|Round and round I go.|Nothing to do, so I'm a top now.",
 "roll_run","Watch this! Run, roll, run, roll!|Parkour time!|Tumble run, here I come!|Let me show you my moves!",
 "valuable_shout","MINE MINE MINE!|SO MUCH MONEY!!|LOOK LOOK LOOK!|I'M GONNA BE RICH!|AAAAH THE SHINY!|Don't touch it, it's mine!",
 "panic_babble","AAAAH!!|Monster monster monster!|Where's my mom?! Where's the exit?!|I left the stove on!!|Everybody run! Not me, I'm already running!|Blorp! Ee-hee-hee! HELP!|My mouth is saying words but my brain left!",
 });
// The Chinese panic_babble keeps the same seven variants as the English one. The lines here
// contain no placeholders at all.
Lang.Merge("zh",new[]{
 "bored_spin","好无聊……我转圈玩。|嘿嘿，转圈圈！|转啊转啊转。|没事干，我当个陀螺。",
 "roll_run","看好了！跑、滚、跑、滚！|跑酷时间！|翻滚跑酷，我来了！|给你看看我的身手！",
 "valuable_shout","我的我的我的！|好多钱啊啊啊！|快看快看快看！|我要发财了！|啊啊啊闪闪发光！|别碰，那是我的！",
 "panic_babble","啊啊啊啊！！|怪物怪物怪物！|我妈呢？！出口呢？！|我家煤气没关！！|大家快跑！我已经在跑了！|咕噜噜！诶嘿嘿！救命！|嘴在说话，脑子跑路了！",
 });
// Crate keys carry the grade as a trailing digit. crate_t and crate_arrive run from 0 to 3, which
// their wording ranks as common, uncommon, rare and ultra rare. crate_shout runs from 1 to 3, so
// the series starts at 1 rather than 0. The last line packs three key/value pairs, and it still
// alternates key then value.
Lang.Merge("en",new[]{
 "crate_t0","A token crate. Common grade, but a token is a token.|Hm, a plain token crate.",
 "crate_t1","An uncommon token crate! Not bad!|Ooh, a green one! Better than nothing!",
 "crate_t2","A RARE token crate! Hurry, grab it!|Rare grade! My heart is pounding!",
 "crate_t3","ULTRA RARE TOKEN CRATE!!! HOLY MOLY!!!|Legendary!!! Carry it like it's your own child!",
 "crate_arrive0","Common, but free is free.|Another token for the pile.",
 "crate_arrive1","Nice find, this one is worth the trip.|Uncommon grade, I like it.",
 "crate_arrive2","It's real, it's RARE! Do not drop it!|Look at that shine, rare grade!",
 "crate_arrive3","I can't breathe... ultra rare... mine mine mine!|If anyone breaks this I'm biting them!",
 "crate_shout1","A token! A token!|Shiny box, shiny box!","crate_shout2","RARE RARE RARE!|Open it, open it!","crate_shout3","ULTRA ULTRA ULTRA!!|I'M GONNA FAINT!!|BEST DAY OF MY LIFE!!",
 });
// The Chinese grade words follow the same digits: 普通 for 0, 优秀 for 1, 稀有 for 2, and 传说 or 终极稀有 for
// 3.
Lang.Merge("zh",new[]{
 "crate_t0","一个代币箱，普通级的，但代币也是代币。|嗯，普通的代币箱。",
 "crate_t1","优秀级代币箱！还不赖！|哦，绿色的！有总比没有强！",
 "crate_t2","稀有级代币箱！快拿快拿！|稀有级！我心跳加速了！",
 "crate_t3","传说级代币箱！！！天哪天哪！！！|终极稀有！！！把它当亲儿子一样抱着！",
 "crate_arrive0","普通的，但白捡的也是捡。|又一个代币，攒着。",
 "crate_arrive1","不错的收获，没白跑。|优秀级，我喜欢。",
 "crate_arrive2","真的是稀有的！别摔了！|看这光泽，稀有级！",
 "crate_arrive3","我喘不上气了……终极稀有……我的我的我的！|谁敢弄坏它我咬谁！",
 "crate_shout1","代币！代币！|闪闪的箱子，闪闪的箱子！","crate_shout2","稀有稀有稀有！|开箱开箱开箱！","crate_shout3","终极终极终极！！|我要晕过去了！！|这辈子最开心的一天！！",
 });
// In pet_greet and pet_tease, {0} is followed by "'s pet" or addressed as the one feeding the pet,
// so by the wording it names the other pet's owner, not that pet. In player_greet, player_tease
// and enemy_taunt, {0} names the one being addressed. One player_greet variant uses both {0} and
// <n>. Among the otumble_* keys, only laugh and worry carry <n>.
Lang.Merge("en",new[]{
 "otumble_laugh","Hahaha! Did you see yourself?!|Pfft, smooth moves, <n>!|Ha! Gravity wins again!",
 "otumble_worry","<n>! Are you okay?!|Oh no, <n>, get up!|That looked painful, <n>...",
 "otumble_join","Wheee, my turn too!|Tumble party!|I can do that better!",
 "otumble_mock","Nice landing, graceful as a sack of potatoes.|Ten out of ten for style, minus ten for everything else.",
 "pet_greet","Hi {0}'s pet! Nice to see you!|Hey there, friend! Come play with me!|Hello, hello! You look fluffy!",
 "pet_tease","Is that all you've got, {0}'s pet? My owner is cooler.|Hehe, you're slow! Catch me if you can!|{0} feeds you well, huh? Chubby!",
 "pet_play","Tag, you're it!|Chase me!|Round and round we go!",
 "player_greet","Hi {0}! You're one of us, right?|Oh, {0}! Watch your step out here.|Hey {0}, I'm <n>'s pet, nice to meet you!",
 "player_tease","{0}, you look like trouble.|Hey {0}, got any loot for me?|Careful, {0}, I'm watching you.",
 "enemy_taunt","Hey {0}, you ugly thing! Can't catch me!|Ha ha, {0}, you're slow and stupid!|{0}, your mother is a toaster!",
 });
// The Chinese pet_greet keeps {0} only in its first variant, as the English does. pet_play has no
// placeholders in either language.
Lang.Merge("zh",new[]{
 "otumble_laugh","哈哈哈！你刚才那样子笑死我了！|噗，动作真潇洒，<n>！|哈！重力又赢了！",
 "otumble_worry","<n>！你没事吧？！|哎呀，<n>，快起来！|看着好疼啊，<n>……",
 "otumble_join","耶，我也要玩！|翻滚派对！|这个我能做得更好！",
 "otumble_mock","落地真漂亮，像一袋土豆。|姿势十分，其他零分。",
 "pet_greet","嗨，{0}的宠物！见到你真高兴！|你好呀朋友！来跟我玩！|你好你好！你看着毛茸茸的！",
 "pet_tease","就这点本事吗，{0}的宠物？我主人更厉害。|嘿嘿，你好慢！来追我呀！|{0}把你养得真好啊，胖嘟嘟的！",
 "pet_play","抓到你了！|来追我！|转啊转啊转！",
 "player_greet","嗨，{0}！你也是我们这边的吧？|哦，{0}！外面小心点。|嘿{0}，我是<n>的宠物，幸会！",
 "player_tease","{0}，你看着就不像好人。|嘿{0}，有没有好东西分我？|小心点{0}，我盯着你呢。",
 "enemy_taunt","喂{0}，丑八怪！追不上我吧！|哈哈，{0}又慢又笨！|{0}，你妈是个烤面包机！",
 });
}}
