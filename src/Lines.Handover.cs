/*
 * Adds the lines the pet speaks when it hands carried loot to a player, in English and Chinese.
 * Each array passed to Lang.Merge is a flat list in which every key is followed by its text, and a
 * text holds several variants separated by '|'. Both arrays carry the same seven carry_ keys, so
 * neither language lacks a line.
 */
namespace PetCompanion
{
    /// <summary>
    /// Template catalog only: lines for handing carried loot to a player.
    /// </summary>
    internal static partial class Lines
    {
        /// <summary>
        /// Register in Lines.cs calls this after RegisterCallWarp and before RegisterSmash, and the
        /// method does nothing beyond its two Merge calls.
        /// </summary>
        internal static void RegisterHandover()
        {
            // The <n> token in carry_offer is kept as written in the Chinese text too; the third
            // carry_ground variant states ten seconds in its wording in both languages, and
            // nothing here ties that to a timer.
            Lang.Merge("en", new[] {
                "carry_offer", "Here you go, <n>! Take it, my arms are tired.|Special delivery, <n>! Come and grab it.|I brought you a present. Please take it!",
                "carry_wait", "Hello? Take it already!|My arms are getting tired here...|Is anybody going to grab this?",
                "carry_given", "Thanks for taking it! My arms are free again.|Phew! Handle it with care, okay?|Good, it's yours now. You're welcome.",
                "carry_ground", "Fine, I'll just put it down here. Your loss.|Nobody wants it? Down it goes.|Ten seconds are up. Setting it on the floor.",
                "carry_self", "Forget it, I'll take it to the drop-off myself.|Not taking it? I'll do the work myself, as always.|Fine, I'll deliver it myself. You just watch.",
                "carry_throw", "That's it, I'm throwing it! Hmph!|Ungrateful! Take that!|I'm done holding it! Away it goes!",
                "carry_nodest", "I'm not allowed to carry things there, it's switched off.|That drop-off is switched off in my settings.|Someone turned that destination off, so I can't.",
            });
            Lang.Merge("zh", new[] {
                "carry_offer", "给你，<n>！拿着吧，我胳膊都酸了。|<n>，专递到了！快来拿。|我给你带了份礼物，请收下！",
                "carry_wait", "喂？快拿走啊！|我这胳膊要撑不住了……|有人来接一下吗？",
                "carry_given", "谢谢你接过去！我的手终于空了。|呼！小心拿着，好吗？|好，现在归你了，不用谢。",
                "carry_ground", "行吧，我就放这儿了，你吃亏。|没人要？那就放下了。|十秒到了，放地上了。",
                "carry_self", "算了，我自己送去交货点。|你不拿？那我自己干，反正都是我干。|行，我自己送，你就看着吧。",
                "carry_throw", "够了，我丢了！哼！|不识好歹！给我飞！|我不举了！丢掉！",
                "carry_nodest", "我不能搬去那里，开关关着呢。|那个交货点在设置里被关掉了。|有人把那个目的地关了，所以我不能搬。",
            });
        }
    }
}
