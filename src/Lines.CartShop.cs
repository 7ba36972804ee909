/*
 * Registers the pet's lines for the shopping cart and the shop under the "en" and "zh" language
 * codes by passing Lang.Merge one flat string array per language. Each value packs several
 * alternative lines separated by '|', and many contain placeholder tokens such as {0}, {1} and
 * <n>. Both languages register the same keys. For every key, the Chinese variants use the same
 * placeholder indices as the English ones, so one argument list fits either language.
 */
namespace PetCompanion;
internal static partial class Lines { internal static void RegisterCartShop() {
 // Entries are positional: each key string is followed directly by its value, so adding a line
 // without its partner shifts every later key into a value slot. Within a value, '|' separates
 // alternatives. For example, cart_empty carries five. The cart keys form tiers (empty, low, mid,
 // high), and only empty and low have a _soft counterpart. Most shop_* keys use three indices,
 // {0}, {1} and {2}, and shop_two uses four.
 Lang.Merge("en",new[]{
 "cart_empty","Empty. Completely empty. Did you bring me here to admire the floor?|Zero dollars in here. I've seen cleaner wallets than this.|Nothing! Not even a spoon. What have you been doing all this time?|An empty cart. Bold strategy, <n>. Terrible, but bold.|I sat in a cart with no loot. Please, go pick something up.",
 "cart_empty_soft","It's empty for now, but we'll fill it. One thing at a time.|Nothing yet. That's okay, <n>, everybody starts at zero.|Empty cart, but I'm comfy. Take your time.",
 "cart_low","Only {0} in here with {1} things. I've seen bigger tips.|{0}? That's it? My lunch costs more.|{1} items worth {0}. Honestly, I expected more from you.|{0}... we can do better. Or at least try.",
 "cart_low_soft","{0} so far, that's a start. We'll get there.|Only {0}, but every bit counts. Don't give up, <n>.|{0} in the cart. Small, but ours. Keep going.",
 "cart_mid","{0} in {1} things. Not bad at all, <n>!|Nice, {0} so far. Keep it rolling.|The cart holds {0}. We're getting somewhere.|{1} items, {0}. I approve.",
 "cart_high","{0}!! Look at all of this! I'm sitting on a fortune!|Wow, {0} in {1} things! You're amazing, <n>!|The cart is loaded, {0}! I'm never getting out.|{0}! If I could do a backflip in here, I would!",
 "cart_leave","Okay, back to work.|That was a nice rest. Let's go.|Right, enough sitting. Coming!",
 "shop_short","I'd love the {0}, but we're {1} short. We have {2}.|The {0} is out of reach, {1} more and it's ours. We hold {2}.|If only we had {1} more, I'd grab the {0}.",
 "shop_two","With {3} we could take the {0} and the {1} together, {2} in total.|How about the {0} and the {1}? That's {2}, and we'd still have {3}.|We can afford both the {0} and the {1}. Total {2}, left {3}.",
 "shop_most","The {0} costs {1}. That's almost everything we have, {2} left. Are you sure?|The {0} is great but it eats our money, only {2} would be left.|{0} for {1}? We'd be nearly broke afterwards, {2} left.",
 "shop_held_short","You're holding the {0}, but we're {1} short. Put it back, <n>.|The {0}? We can't afford it, {1} missing.|Careful, the {0} is {1} more than we have.",
 "shop_held_broke","The {0} is {1}, and that leaves only {2}. Think twice.|You hold the {0}. Buying it leaves us with {2}. That's scary.|{0} for {1}, then {2} left. We'd be nearly broke.",
 "shop_held_good","The {0} is a good pick, {1}. We'd still have {2}.|Yes! The {0} is worth it. {2} would remain.|Good choice, <n>. The {0} for {1} will help.",
 "shop_held_meh","The {0}, {1}. Do we really need it? {2} would be left.|Hmm, the {0}. It's {1}, not sure it's worth it.|If you want the {0} for {1}, fine. {2} left.",
 "shop_bought","Bought the {0}! We have {1} left.|Nice, the {0} is ours. {1} in the bank.|Done. {0} bought, {1} remaining.",
 "shop_bought_broke","Bought the {0}. And we're completely broke now. Great.|We got the {0}, and zero money. Worth it, I hope.|The {0} is ours, and the wallet is empty.",
 });
 // The indices are what let each language order the values its own way. English cart_mid reads
 // "{0} in {1} things", while the first Chinese variant reads "{1} 件东西，{0}", putting {1} first
 // with no change to the arguments. In the shop_* lines, {0} sits directly against the Chinese
 // text with no spaces, because Chinese is not space-separated.
 Lang.Merge("zh",new[]{
 "cart_empty","空的。一分钱都没有。你带我来看地板吗？|车里零块钱，我见过更干净的钱包。|什么都没有！连个勺子都没有，你这么久都在干嘛？|空推车。很大胆，<n>，很糟糕，但很大胆。|我坐在一辆空车里，快去捡点东西吧。",
 "cart_empty_soft","现在是空的，但我们会装满的，一步一步来。|还没有东西。没事的，<n>，大家都是从零开始。|车是空的，但我坐得挺舒服，你慢慢来。",
 "cart_low","车里才 {0}，{1} 件东西。我见过更大的小费。|{0}？就这？我午饭都比这贵。|{1} 件东西，一共 {0}。说实话，我对你期望更高。|{0}……我们可以做得更好，至少试试。",
 "cart_low_soft","目前 {0}，这是个开始，会好起来的。|才 {0}，但每一点都算数，别放弃，<n>。|车里 {0}，不多，但是我们的，继续加油。",
 "cart_mid","{1} 件东西，{0}，一点都不差，<n>！|不错，目前 {0}，继续保持。|推车里有 {0}，我们在前进。|{1} 件，{0}。我很满意。",
 "cart_high","{0}！！你看看这些！我坐在一座金山上！|哇，{1} 件东西，{0}！你太棒了，<n>！|车装满了，{0}！我再也不想下来了。|{0}！要是能在这儿后空翻我就翻了！",
 "cart_leave","好了，回去干活。|休息得不错，走吧。|好，不坐了，来了！",
 "shop_short","我很想要{0}，但还差 {1}。我们现在有 {2}。|{0}还够不着，再有 {1} 就是我们的了。我们手上有 {2}。|要是再多 {1}，我就把{0}拿下了。",
 "shop_two","还有 {3} 的话，可以把{0}和{1}一起买，共 {2}。|{0}加{1}怎么样？一共 {2}，还能剩 {3}。|{0}和{1}我们都买得起，合计 {2}，剩下 {3}。",
 "shop_most","{0}要 {1}，差不多是我们全部家当，只剩 {2}，确定吗？|{0}不错，但会花光钱，只剩 {2}。|{0}要 {1}？买完我们就快破产了，只剩 {2}。",
 "shop_held_short","你拿着{0}，但我们还差 {1}，放回去吧，<n>。|{0}？买不起，还差 {1}。|小心，{0}比我们的钱多出 {1}。",
 "shop_held_broke","{0}要 {1}，买完只剩 {2}，再想想。|你拿着{0}，买了就只剩 {2}，有点吓人。|{0}要 {1}，之后剩 {2}，快破产了。",
 "shop_held_good","{0}是个好选择，{1}，买完还有 {2}。|对！{0}值得，还剩 {2}。|好眼光，<n>，{1} 买{0}会很有用。",
 "shop_held_meh","{0}，{1}，真的需要吗？买完剩 {2}。|嗯，{0}，{1}，不确定值不值。|你要是想要{0}，{1}，也行，剩 {2}。",
 "shop_bought","买下{0}了！还剩 {1}。|不错，{0}是我们的了，账上 {1}。|搞定，买了{0}，剩 {1}。",
 "shop_bought_broke","买下{0}，我们现在彻底破产了，太棒了。|{0}到手了，钱归零，希望值得。|{0}是我们的了，钱包是空的。",
 });
}}
