using System;

namespace PetCompanion
{
    // What somebody said, read as what they meant.
    //
    // "Carry" and "come here" share words in a lot of languages, so the
    // model's reading of an order is not trusted on its own. The wording is
    // checked against these word lists first; a sentence none of them match
    // keeps whatever the model made of it.
    internal static class Order
    {
        /// <summary>
        /// Matching is a plain substring test on lower-cased text, so English entries must be
        /// lowercase. A word also matches inside a longer word.
        /// </summary>
        static readonly string[] CarryWords = {
            "搬", "扛", "运回", "运到", "拿回", "拿去", "帮我拿", "给我拿", "拿给我", "递给我", "送给我", "搬给我", "拿过来", "搬过来",
            "carry", "haul", "bring", "fetch", "move the", "move that", "grab the", "pick up",
        };
        static readonly string[] CartWords = { "推车", "车里", "车上", "cart", "trolley" };
        static readonly string[] MeWords = { "拿给我", "递给我", "送给我", "搬给我", "送到我", "搬到我", "到我这", "我面前", "我跟前", "拿过来", "搬过来", "bring me", "hand me", "to me", "give me", "over here" };
        static readonly string[] ExtractWords = { "提取点", "提交", "extraction", "extract" };
        static readonly string[] StayWords = { "待着", "待在", "别动", "等我", "等着", "原地", "stay", "wait here", "hold on", "don't move" };
        static readonly string[] StopWords = { "别搬", "不用搬", "停下", "停一下", "算了", "别干了", "stop", "never mind", "cancel" };
        static readonly string[] ComeWords = { "过来", "跟上", "回来", "跟着我", "come here", "follow me", "come back" };
        static readonly string[] QuestionWords = { "吗", "么", "能不能", "会不会", "可不可以", "是不是", "?", "？", "can you", "could you", "are you able" };

        static bool Has(string s, string[] words)
        {
            foreach (string w in words) if (s.Contains(w)) return true;
            return false;
        }

        // Plain asking the pet to come, read without the model. A stop or carry
        // word rules it out, and so does a question unless it also says please.
        internal static bool IsCome(string said)
        {
            if (string.IsNullOrEmpty(said)) return false;
            string s = said.ToLowerInvariant();
            // "Please" rescues a question. "can you come here please" is read as coming, but "can
            // you come here" is not.
            return Has(s, ComeWords) && !Has(s, StopWords) && !Has(s, CarryWords)
                && (!Has(s, QuestionWords) || s.Contains("请") || s.Contains("please"));
        }

        // Returns the order as it should have been read, which is the same
        // one when there is nothing in the wording to go on.
        internal static string Fix(string said, string act)
        {
            if (string.IsNullOrEmpty(said)) return act;
            // Lower-casing leaves Chinese unchanged; it only matters for the English lists.
            string s = said.ToLowerInvariant();

            // A question is a question, not an order, and the words collide.
            if (Has(s, QuestionWords) && !s.Contains("请") && !s.Contains("please")) return act;

            string cur = (act ?? "").Trim().ToLowerInvariant();

            // Stop wins over carry, carry over stay, stay over follow.
            string want = null;
            // "别搬" is read as stop even though it contains the carry word "搬". Inside carry, cart
            // beats extract, which beats me: "bring me the box" gives carry:me, and "carry it to
            // the cart" gives carry:cart.
            if (Has(s, StopWords)) want = "stop";
            else if (Has(s, CarryWords))
                want = Has(s, CartWords) ? "carry:cart"
                     : Has(s, ExtractWords) ? "carry:extract"
                     : Has(s, MeWords) ? "carry:me"
                     : "carry";
            else if (Has(s, StayWords)) want = "stay";
            else if (Has(s, ComeWords)) want = "follow";
            if (want == null) return act;

            // The model's order is kept when it is of the same kind, so any
            // detail it added survives.
            string kind = want.Split(':')[0];
            // The model's act keeps its detail when it is the same kind. With act "carry:me" and
            // want "carry:cart", "carry:me" comes back as it was given, untrimmed. An empty act
            // always yields want.
            return cur.StartsWith(kind) ? act : want;
        }
    }
}
