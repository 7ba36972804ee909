/*
 * Registers the pet's replies to being called over and to being warped to the player, in English
 * and Chinese, by passing each language code with alternating key and text pairs to Lang.Merge.
 * Both calls carry the same sixteen keys, so every key here has text in either language. Each
 * value packs four variant lines joined by '|'.
 */
using UnityEngine;

namespace PetCompanion
{
    // 召唤（call）和传送（warp）的台词（英文与中文），合并进语言表。
    internal static partial class Lines
    {
        /// <summary>
        /// Makes two Merge calls and nothing else; these keys exist in the table only after it has
        /// run. The extra brace blocks only scope each call.
        /// </summary>
        internal static void RegisterCallWarp()
        {
            {
                // Everything after the language code alternates key, then text, so keys must be
                // added or removed together with their text to keep the pairs aligned. The call
                // keys cover a plain reply, a fast one, a grumble, a refusal, being busy, already
                // being near, tripping, and three arrival moods. The warp keys cover ok, grumble,
                // refusal, busy and two dizzy follow-ups. call_ok and call_arrive contain the <n>
                // token as written.
                Lang.Merge("en",
                    "call_ok", "Coming, coming!|On my way, <n>!|Right there!|Heard you, I'm coming.",
                    "call_fast", "Wait for me, I'm running!|Zoom! Here I come!|Look at me go, super speed!|Faster, faster, I'm coming!",
                    "call_grumble", "Fine, fine, I'm coming. Such a hurry...|Ugh, I was busy sightseeing. Coming.|You always call at the worst time. On my way.|Okay okay, no need to shout.",
                    "call_refuse", "Not now, I'm busy!|Can't you see I'm busy? Later!|I'm in the middle of something, give me a minute.|Nope. I'm working on something important.",
                    "call_busy", "I'm carrying stuff here, hold on!|Hands full, I'll come when I'm done!|Busy hauling loot, wait a bit!|Can't come yet, this job isn't finished.",
                    "call_near", "I'm right here, you know.|You're literally next to me.|Why call me? I'm two steps away.|Here! Look down a little.",
                    "call_trip", "Whoa! Who put that there?!|Ow! The floor jumped at me!|I tripped! Don't look, don't look!|My own feet betrayed me!",
                    "call_arrive_fast", "Made it! Was I fast?|Huff, huff, I'm here! Praise me!|Fastest pet in the manor, that's me!|Arrived! Give me a head pat!",
                    "call_arrive", "Here I am. What's up?|Reporting in, <n>.|I'm here. Did you need me?|Present! What now?",
                    "call_arrive_grumble", "Here. Happy now?|There. Next time call a bit nicer.|Arrived. My legs hurt, by the way.|Hmph. I'm here, so what do you want?",
                    "warp_ok", "Whoa! Teleport! Do it again!|Poof! I'm here!|That tickled! Warp complete.|Magic! I'm right in front of you now.",
                    "warp_grumble", "Hey! Warn me before you yank me around!|Ugh, my stomach is spinning. Don't do that.|You could have just asked. I was walking there.|Teleport sickness is real, you know!",
                    "warp_refuse", "No teleport right now, I'm busy!|Nope, I'm staying right here.|Not today. Walk to me yourself!|I don't want to be yanked around. Not now!",
                    "warp_busy", "Careful! I'm holding something!|Don't pull me, I'm carrying loot!|Not while my hands are full!|The loot would fall! Wait until I'm done!",
                    "warp_dizzy", "Woah... everything is spinning...|Oof, I landed wrong!|Too fast, I'm dizzy! Aaah!|My legs forgot how to stand!",
                    "warp_dizzy2", "That was your fault! My head is still spinning!|See what your teleport did? I fell over!|Next time give me a seat belt!|I want a refund for that landing.");
            }
            {
                // Chinese set with the same keys, in the same order as the English call. Any key
                // added above needs a matching entry here so both languages carry it. The <n>
                // token sits in the same two keys, call_ok and call_arrive.
                Lang.Merge("zh",
                    "call_ok", "来啦来啦！|马上到，<n>！|就来！|听到了，我这就过来。",
                    "call_fast", "等等我，我跑着呢！|嗖——我来了！|看我的，超级加速！|快快快，我来了！",
                    "call_grumble", "好啦好啦，来了来了，催什么催……|唉，我正在逛景呢，来了。|你总是挑最不巧的时候叫我，这就来。|行行行，别喊那么大声。",
                    "call_refuse", "现在不行，我在忙！|没看我正忙着吗？等会儿！|我手头有事，给我一分钟。|不去。我在办重要的事。",
                    "call_busy", "我正搬着东西呢，等一下！|手里满了，忙完就来！|在搬战利品，稍等！|现在过不去，这活还没干完。",
                    "call_near", "我就在这儿啊。|你就在我旁边好吧。|叫我干嘛，我才离你两步。|在这儿呢！往下看一点。",
                    "call_trip", "哇！谁把东西放这儿的？！|哎哟！地面扑向我！|我绊倒了！别看别看！|我自己的脚出卖了我！",
                    "call_arrive_fast", "到了！我快不快？|呼哧呼哧，我到了！夸我！|庄园里最快的宠物，就是我！|到啦！给我摸摸头！",
                    "call_arrive", "我来了，什么事？|<n>，向你报到。|我到了，找我有事？|到！然后呢？",
                    "call_arrive_grumble", "给，到了。满意了吧？|到了。下次叫人客气点。|到了，顺便说一句我腿疼。|哼，我来了，你要干嘛？",
                    "warp_ok", "哇！传送！再来一次！|啵！我到啦！|痒痒的！传送完成。|魔法！我现在就在你面前。",
                    "warp_grumble", "喂！拽我之前先打声招呼！|唉，我肚子在转圈，别这样。|你问一声不就好了，我正走过去呢。|传送晕是真的存在的好吗！",
                    "warp_refuse", "现在不传，我在忙！|不要，我就待在这儿。|今天不行。你自己走过来！|我不想被拽来拽去，现在不要！",
                    "warp_busy", "小心！我拿着东西呢！|别拽我，我在搬战利品！|手里满着呢，别传！|东西会掉的！等我忙完！",
                    "warp_dizzy", "哇……天旋地转……|哎哟，我落地姿势不对！|太快了，我晕了！啊——|我的腿忘了怎么站了！",
                    "warp_dizzy2", "都怪你！我头还在转！|看看你的传送干的好事，我摔了！|下次给我系个安全带！|这个落地我要退款。");
            }
        }
    }
}
