/*
 * Holds translated strings for the pet's speech and the mod's menus, keyed first by a lowercase
 * language code and then by a message key. Load fills the tables in layers: built-in packs via
 * Add, extra words via Merge, Lines.Register, rows from an embedded tab-separated resource, and
 * finally key=value text files from a folder. Each layer can overwrite keys from earlier ones. T
 * resolves the pet language from Cur and U the menu language from UiCur; a setting naming one of
 * the Options maps to a fixed code, and anything else follows the game's locale. Lookups fall back
 * from the exact code to its base code, then English, then the key itself, and messages holding
 * several "|"-separated wordings return one picked at random.
 */
namespace PetCompanion;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// Localized text for the mod.
/// </summary>
internal static class Lang
{
    /// <summary>
    /// Only Idx reads this: it limits the index search to the first five entries of Codes, which
    /// are en, zh, ja, ko and vi.
    /// </summary>
    const int Base = 5;
    /// <summary>
    /// Maps a language code to its message table; keys missing from a language's table are looked
    /// up through the fallbacks in Get.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Packs = new();
    /// <summary>
    /// Game locale code cached by GameCode, already lowercased; it starts as English.
    /// </summary>
    static string _code = "en";
    /// <summary>
    /// Starting far in the past makes the first GameCode call query the game at once instead of
    /// waiting a second.
    /// </summary>
    static float _checkedAt = -99f;

    // Two independent languages: Cur for the pet's lines,
    // UiCur for the mod's own menu text.
    internal static ConfigEntry<string> Cur;
    /// <summary>
    /// Either entry may still be null; Resolve then treats it as "Auto".
    /// </summary>
    internal static ConfigEntry<string> UiCur;

    /// <summary>
    /// Display names for the language setting; entry i (from 1) pairs with Codes[i - 1], so both
    /// arrays must stay in the same order, with "Auto" as the only extra first entry.
    /// </summary>
    public static readonly string[] Options =
    {
        "Auto",
        "English", "中文", "日本語", "한국어", "Tiếng Việt", "繁體中文",
        "Français", "Italiano", "Español", "العربية", "ไทย", "Українська",
        "Suomi", "Türkçe", "Deutsch", "Dansk", "Svenska", "Português", "Polski", "Русский"
    };
    /// <summary>
    /// Codes that Normalize accepts as a base language; any other game locale becomes "en".
    /// </summary>
    static readonly string[] Codes =
    {
        "en", "zh", "ja", "ko", "vi", "zh-tw",
        "fr", "it", "es", "ar", "th", "uk", "fi", "tr", "de", "da", "sv", "pt", "pl", "ru"
    };

    /// <summary>
    /// Position of the menu language among the first Base codes, or 0 for any other language; for
    /// example "ko" gives 3, while "fr" or "zh-tw" give 0, the same as English.
    /// </summary>
    internal static int Idx
    {
        get
        {
            string c = UiCode();
            for (int i = 0; i < Base; ++i)
            {
                if (c == Codes[i]) return i;
            }
            return 0;
        }
    }

    /// <summary>
    /// Builds a fresh table from alternating key and value arguments and replaces any existing pack
    /// for that code, dropping keys added earlier by Merge or by files.
    /// </summary>
    static void Add(string code, params string[] kv)
    {
        var d = new Dictionary<string, string>();
        // A trailing key without a value is ignored, and a repeated key keeps its last value.
        for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
        Packs[code] = d;
    }

    /// <summary>
    /// Turns a game locale string into one of the Codes; for example "pt_BR" becomes "pt-br", is
    /// cut to "pt" and kept, while "xx-YY" ends as "en".
    /// </summary>
    static string Normalize(string game)
    {
        string l = (game ?? "en").ToLowerInvariant().Replace('_', '-');
        // Chinese keeps its script: any variant mentioning tw, hk, mo or hant uses the traditional
        // pack "zh-tw", and all others use "zh".
        if (l.StartsWith("zh"))
            return l.Contains("tw") || l.Contains("hk") || l.Contains("mo") || l.Contains("hant") ? "zh-tw" : "zh";
        // The check cut > 0 skips a leading hyphen, so such a string is checked whole.
        int cut = l.IndexOf('-');
        string head = cut > 0 ? l.Substring(0, cut) : l;
        return Array.IndexOf(Codes, head) >= 0 ? head : "en";
    }

    /// <summary>
    /// Reads the game's locale code at most about once per second of unscaled time, so calls made
    /// every frame do not query the game each time; the cached value is returned in between.
    /// </summary>
    static string GameCode()
    {
        if (Time.unscaledTime - _checkedAt > 1f)
        {
            _checkedAt = Time.unscaledTime;
            // A null locale or any exception from the game call falls back to English.
            try { _code = (SemiFunc.LocaleGetCode() ?? "en").ToLowerInvariant(); }
            catch { _code = "en"; }
        }
        return _code;
    }

    /// <summary>Adds words without replacing what is already there, because
    /// Add() replaces a language pack wholesale.</summary>
    internal static void Merge(string code, params string[] kv)
    {
        // A code seen for the first time gets an empty table, so merging works even if Add never
        // ran for it.
        if (!Packs.TryGetValue(code, out var d))
        {
            d = new Dictionary<string, string>();
            Packs[code] = d;
        }
        // Uses the same pair rule as Add: keys in the arguments are overwritten, and all other
        // existing keys are kept.
        for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
    }

    /// <summary>
    /// Rebuilds the built-in packs and then layers the embedded rows and the folder's files on top;
    /// a later layer wins for any key it repeats.
    /// </summary>
    internal static void Load(string dir)
    {
        Add("en",
            "title", "Pet", "name", "Pet",
            "model", "Model: {0}", "default", "Default pet", "on", "Pet on", "off", "Pet off",
            "nomodels", "No model files found, using the default pet",
            "loadfail", "Could not load model {0}, using the default pet",
            "hello_level", "Level {0}: {1}. I'll keep my eyes open!|Here we are, {1}. Stay sharp!",
            "hello_shop", "A shop! Let's see what's worth buying.|Shopping time! I'll watch our budget.",
            "hello_lobby", "Ready to head out? I'll be right behind you.|The truck is warm. Let's pick our next job.",
            "hello_tutorial", "Training time!",
            "enemy_near", "Careful! {0} nearby!|I heard something... it's a {0}!|There's a {0} around here, stay alert!",
            "enemy_close", "{0} is right behind you! Move!|Run! {0} is on us!",
            "valuable", "Ooh, a {0}! About {1}.|Shiny! {0}, worth {1}!|Look, a {0}! {1}!",
            "valuable_big", "WOW! {0} worth {1}! Grab it!|That's a big one! {0}, {1}!",
            "item_weapon", "A {0}! That could hurt a monster.|Nice, a {0}. A weapon!",
            "item_heal", "A {0}. It will come in handy when you're hurt.",
            "item_cart", "A {0}! Carrying the loot gets easier.",
            "item_other", "Hey, there's a {0} over there.",
            "extract_active", "Extraction is running! Hold on until it finishes.|Extraction point active. Keep the loot coming!",
            "extract_done", "Extraction point {0}/{1} done!|{0} of {1} extraction points cleared.",
            "extract_all", "That was the last one! Let's head back to the truck!",
            "extract_hint", "{0} extraction point(s) left. Let's find the next one.|The next extraction point is still out there.",
            "low_health", "You're hurt! Find a health pack, or be careful!|Your health is low!",
            "shop_suggest", "I'd buy the {0}: {1}. We have {2}.|How about the {0}? It costs {1}, and we have {2}.",
            "shop_poor", "We only have {0}. Nothing here is worth it yet, let's save.|Too expensive for now. We have {0}.",
            "idle_chat", "...|Hm, it's quiet.|Is this a good spot to rest?|I'm just looking around.",
            "upgrade", "I feel stronger! ({0})");

        Add("zh",
            "title", "宠物", "name", "宠物",
            "model", "模型：{0}", "default", "默认宠物", "on", "宠物已开启", "off", "宠物已关闭",
            "nomodels", "没有找到模型文件，使用默认宠物",
            "loadfail", "无法加载模型 {0}，改用默认宠物",
            "hello_level", "第 {0} 关：{1}。我会帮你留意四周！|到了，{1}。打起精神！",
            "hello_shop", "商店！看看有什么值得买的。|购物时间！我会帮你盯着预算。",
            "hello_lobby", "准备出发了吗？我会跟在你身边。|卡车里很暖和，选下一份工作吧。",
            "hello_tutorial", "训练时间！",
            "enemy_near", "小心！附近有{0}！|我听到动静……是{0}！|这附近有{0}，保持警惕！",
            "enemy_close", "{0}就在你身后！快躲开！|快跑！{0}追上来了！",
            "valuable", "哇，{0}！大概值 {1}。|闪闪发光！{0}，价值 {1}！|快看，{0}！{1}！",
            "valuable_big", "哇！{0}，价值 {1}！快拿！|大家伙！{0}，{1}！",
            "item_weapon", "{0}！拿来对付怪物正好。|不错，有{0}，是武器！",
            "item_heal", "有个{0}，受伤的时候能派上用场。",
            "item_cart", "{0}！搬东西轻松多了。",
            "item_other", "嘿，那边有个{0}。",
            "extract_active", "提取点启动了！撑到结束！|提取点已激活，继续把货送进去！",
            "extract_done", "提取点 {0}/{1} 完成！|{1} 个提取点已完成 {0} 个。",
            "extract_all", "这是最后一个！我们回卡车吧！",
            "extract_hint", "还剩 {0} 个提取点。去找下一个吧。|下一个提取点还在外面等着我们。",
            "low_health", "你受伤了！找个医疗包，或者小心点！|血量很低了！",
            "shop_suggest", "我建议买{0}，{1}。我们现在有 {2}。|{0}怎么样？价格 {1}，我们有 {2}。",
            "shop_poor", "我们只有 {0}，这里的东西暂时不划算，先存着吧。|现在太贵了，我们只有 {0}。",
            "idle_chat", "……|嗯，好安静。|这里是个休息的好地方吗？|我随便看看。",
            "upgrade", "我感觉变强了！（{0}）");

        Add("ja",
            "title", "ペット", "name", "ペット",
            "model", "モデル：{0}", "default", "デフォルトのペット", "on", "ペット オン", "off", "ペット オフ",
            "nomodels", "モデルファイルが見つからないため、デフォルトを使用します",
            "loadfail", "モデル {0} を読み込めないため、デフォルトを使用します",
            "hello_level", "レベル {0}：{1}。周りは任せて！|着いたよ、{1}。気を引き締めて！",
            "hello_shop", "ショップだ！買う価値のあるものを探そう。|買い物タイム！予算は私が見ておくね。",
            "hello_lobby", "出発の準備はいい？すぐ後ろにいるよ。|トラックは暖かいね。次の仕事を選ぼう。",
            "hello_tutorial", "訓練の時間だよ！",
            "enemy_near", "気をつけて！近くに{0}がいる！|物音がする…{0}だ！|この辺りに{0}がいるよ、警戒して！",
            "enemy_close", "{0}がすぐ後ろ！逃げて！|走って！{0}が来てる！",
            "valuable", "わあ、{0}！だいたい {1}。|キラキラ！{0}、{1} だよ！|見て、{0}！{1}！",
            "valuable_big", "すごい！{0}、{1}！早く取って！|大物だ！{0}、{1}！",
            "item_weapon", "{0}だ！モンスターに使えそう。|いいね、{0}。武器だよ！",
            "item_heal", "{0}があるよ。ケガしたときに役立つね。",
            "item_cart", "{0}！荷物運びが楽になるよ。",
            "item_other", "ねえ、あそこに{0}があるよ。",
            "extract_active", "抽出中！終わるまで耐えて！|抽出ポイント作動中。どんどん運ぼう！",
            "extract_done", "抽出ポイント {0}/{1} 完了！|{1} 個中 {0} 個の抽出ポイントを完了！",
            "extract_all", "これで最後！トラックに戻ろう！",
            "extract_hint", "抽出ポイントはあと {0} 個。次を探そう。|次の抽出ポイントはまだ外にあるよ。",
            "low_health", "ケガしてるよ！回復パックを探すか、気をつけて！|体力が少ないよ！",
            "shop_suggest", "{0}を買うのがいいと思う。{1}。今は {2} あるよ。|{0}はどう？{1}で、今は {2} あるよ。",
            "shop_poor", "今は {0} しかないから、ここには手が出ないね。貯めておこう。|今は高すぎる。{0} しかないよ。",
            "idle_chat", "…|うーん、静かだね。|ここで休むのにいい場所かな？|ちょっと見て回ってるだけ。",
            "upgrade", "強くなった気がする！（{0}）");

        Add("ko",
            "title", "펫", "name", "펫",
            "model", "모델: {0}", "default", "기본 펫", "on", "펫 켜짐", "off", "펫 꺼짐",
            "nomodels", "모델 파일이 없어 기본 펫을 사용합니다",
            "loadfail", "모델 {0}을(를) 불러올 수 없어 기본 펫을 사용합니다",
            "hello_level", "레벨 {0}: {1}. 주변은 내가 살필게!|도착했어, {1}. 정신 바짝 차려!",
            "hello_shop", "상점이다! 살 만한 게 있나 보자.|쇼핑 시간! 예산은 내가 지켜볼게.",
            "hello_lobby", "출발할 준비됐어? 바로 뒤에 있을게.|트럭 안은 따뜻하네. 다음 일을 고르자.",
            "hello_tutorial", "훈련 시간이야!",
            "enemy_near", "조심해! 근처에 {0}이(가) 있어!|소리가 들려... {0}이야!|이 근처에 {0}이(가) 있어, 경계해!",
            "enemy_close", "{0}이(가) 바로 뒤에 있어! 피해!|도망쳐! {0}이(가) 쫓아와!",
            "valuable", "우와, {0}! 대략 {1}.|반짝반짝! {0}, {1}!|봐, {0}! {1}!",
            "valuable_big", "대박! {0}, {1}! 어서 챙겨!|엄청난 물건이야! {0}, {1}!",
            "item_weapon", "{0}이(가) 있어! 몬스터한테 쓸 만하겠다.|좋아, {0}. 무기야!",
            "item_heal", "{0}이(가) 있어. 다쳤을 때 쓸모 있겠다.",
            "item_cart", "{0}! 짐 나르기가 훨씬 편해지겠어.",
            "item_other", "저기 {0}이(가) 있어.",
            "extract_active", "추출이 진행 중이야! 끝날 때까지 버텨!|추출 지점 작동 중. 계속 가져와!",
            "extract_done", "추출 지점 {0}/{1} 완료!|추출 지점 {1}곳 중 {0}곳 완료!",
            "extract_all", "마지막이었어! 트럭으로 돌아가자!",
            "extract_hint", "추출 지점이 {0}곳 남았어. 다음을 찾으러 가자.|다음 추출 지점은 아직 밖에 있어.",
            "low_health", "다쳤어! 회복 팩을 찾거나 조심해!|체력이 낮아!",
            "shop_suggest", "{0}을(를) 사는 게 좋겠어. {1}. 지금 {2} 있어.|{0}은(는) 어때? {1}이고, 지금 {2} 있어.",
            "shop_poor", "지금은 {0}밖에 없어서 여기 물건은 아직 아까워. 모아 두자.|지금은 너무 비싸. {0}밖에 없어.",
            "idle_chat", "...|음, 조용하네.|여기서 쉬어도 될까?|그냥 둘러보는 중이야.",
            "upgrade", "더 강해진 느낌이야! ({0})");

        Add("vi",
            "title", "Thú cưng", "name", "Thú cưng",
            "model", "Mô hình: {0}", "default", "Thú cưng mặc định", "on", "Bật thú cưng", "off", "Tắt thú cưng",
            "nomodels", "Không tìm thấy mô hình, dùng thú cưng mặc định",
            "loadfail", "Không tải được mô hình {0}, dùng thú cưng mặc định",
            "hello_level", "Màn {0}: {1}. Tớ sẽ để mắt xung quanh!|Tới nơi rồi, {1}. Tỉnh táo nhé!",
            "hello_shop", "Cửa hàng kìa! Xem có gì đáng mua không.|Giờ mua sắm! Tớ sẽ canh ngân sách.",
            "hello_lobby", "Sẵn sàng xuất phát chưa? Tớ ở ngay sau cậu.|Xe tải ấm thật. Chọn việc tiếp theo thôi.",
            "hello_tutorial", "Giờ luyện tập!",
            "enemy_near", "Cẩn thận! Có {0} gần đây!|Tớ nghe thấy tiếng... là {0}!|Quanh đây có {0}, cảnh giác nhé!",
            "enemy_close", "{0} ngay sau lưng cậu! Tránh đi!|Chạy đi! {0} đang tới!",
            "valuable", "Ồ, {0}! Khoảng {1}.|Lấp lánh! {0}, trị giá {1}!|Nhìn kìa, {0}! {1}!",
            "valuable_big", "Wow! {0} trị giá {1}! Lấy đi!|Món lớn đây! {0}, {1}!",
            "item_weapon", "{0}! Dùng đánh quái được đấy.|Tốt, có {0}. Là vũ khí!",
            "item_heal", "Có {0}. Sẽ có ích khi cậu bị thương.",
            "item_cart", "{0}! Chở đồ sẽ dễ hơn.",
            "item_other", "Này, bên kia có {0}.",
            "extract_active", "Đang trích xuất! Cố giữ đến khi xong!|Điểm trích xuất đang chạy. Mang đồ vào tiếp đi!",
            "extract_done", "Điểm trích xuất {0}/{1} xong!|Đã xong {0} trên {1} điểm trích xuất.",
            "extract_all", "Đó là điểm cuối! Về xe tải thôi!",
            "extract_hint", "Còn {0} điểm trích xuất. Đi tìm điểm tiếp theo nào.|Điểm trích xuất tiếp theo vẫn ở ngoài kia.",
            "low_health", "Cậu bị thương rồi! Tìm gói máu hoặc cẩn thận nhé!|Máu thấp rồi!",
            "shop_suggest", "Tớ nghĩ nên mua {0}: {1}. Mình có {2}.|{0} thì sao? Giá {1}, mình có {2}.",
            "shop_poor", "Mình chỉ có {0}, ở đây chưa món nào đáng mua. Để dành đã.|Giờ đắt quá. Mình chỉ có {0}.",
            "idle_chat", "...|Ừm, yên tĩnh quá.|Chỗ này nghỉ được không nhỉ?|Tớ chỉ đi xem xung quanh thôi.",
            "upgrade", "Tớ thấy mạnh hơn rồi! ({0})");

        // Menu and pet reaction words, added on top of the packs above.
        Merge("en", "valuable_generic", "valuable",
            "ui_title", "Pet outfit", "ui_cos", "Outfit", "ui_col", "Colors", "ui_presets", "Presets",
            "ui_save", "Save", "ui_load", "Load", "ui_delete", "Delete", "ui_reset", "Reset to default",
            "ui_none", "None", "ui_all", "All parts", "ui_name", "Preset name", "ui_close", "Close",
            "ui_hint", "Click an item to wear it, click again to take it off.",
            "ui_saved", "Preset saved: {0}", "ui_loaded", "Preset loaded: {0}", "ui_deleted", "Preset deleted: {0}",
            "ui_nopet", "Your pet is not ready yet", "ui_locked", "Locked",
            "pet_hurt", "Ouch!|That hurt!|Hey, watch it!",
            "pet_down", "I... can't get up...|Ow... I'm down...",
            "pet_up", "Okay, I'm back on my feet.|Phew, that was close.");
        Merge("zh", "valuable_generic", "宝物",
            "ui_title", "宠物装扮", "ui_cos", "扮装", "ui_col", "颜色", "ui_presets", "预设",
            "ui_save", "保存", "ui_load", "载入", "ui_delete", "删除", "ui_reset", "恢复默认",
            "ui_none", "无", "ui_all", "所有部位", "ui_name", "预设名称", "ui_close", "关闭",
            "ui_hint", "点击物品即可穿上，再点一次脱下。",
            "ui_saved", "已保存预设：{0}", "ui_loaded", "已载入预设：{0}", "ui_deleted", "已删除预设：{0}",
            "ui_nopet", "宠物还没准备好", "ui_locked", "未解锁",
            "pet_hurt", "好痛！|哎哟！|别打我！",
            "pet_down", "我...起不来了...|呜...倒下了...",
            "pet_up", "好了，我站起来了。|呼，刚才好险。");
        Merge("ja", "valuable_generic", "お宝",
            "ui_title", "ペットの着せ替え", "ui_cos", "コスメ", "ui_col", "カラー", "ui_presets", "プリセット",
            "ui_save", "保存", "ui_load", "読み込み", "ui_delete", "削除", "ui_reset", "初期状態に戻す",
            "ui_none", "なし", "ui_all", "すべての部位", "ui_name", "プリセット名", "ui_close", "閉じる",
            "ui_hint", "アイテムをクリックで装着、もう一度クリックで外します。",
            "ui_saved", "プリセットを保存：{0}", "ui_loaded", "プリセットを読み込み：{0}", "ui_deleted", "プリセットを削除：{0}",
            "ui_nopet", "ペットの準備ができていません", "ui_locked", "未解放",
            "pet_hurt", "痛っ！|いたた！|ちょっと！",
            "pet_down", "うう…起き上がれない…|倒れちゃった…",
            "pet_up", "もう大丈夫、立てるよ。|ふう、危なかった。");
        Merge("ko", "valuable_generic", "보물",
            "ui_title", "펫 꾸미기", "ui_cos", "코스메틱", "ui_col", "색상", "ui_presets", "프리셋",
            "ui_save", "저장", "ui_load", "불러오기", "ui_delete", "삭제", "ui_reset", "기본값으로",
            "ui_none", "없음", "ui_all", "모든 부위", "ui_name", "프리셋 이름", "ui_close", "닫기",
            "ui_hint", "아이템을 클릭하면 착용하고, 다시 클릭하면 벗습니다.",
            "ui_saved", "프리셋 저장: {0}", "ui_loaded", "프리셋 불러옴: {0}", "ui_deleted", "프리셋 삭제: {0}",
            "ui_nopet", "펫이 아직 준비되지 않았습니다", "ui_locked", "잠김",
            "pet_hurt", "아야!|아파!|잠깐!",
            "pet_down", "으… 못 일어나겠어…|쓰러졌어…",
            "pet_up", "이제 괜찮아, 일어났어.|휴, 아슬아슬했네.");
        Merge("vi", "valuable_generic", "báu vật",
            "ui_title", "Trang phục thú cưng", "ui_cos", "Trang phục", "ui_col", "Màu sắc", "ui_presets", "Bộ cài sẵn",
            "ui_save", "Lưu", "ui_load", "Tải", "ui_delete", "Xóa", "ui_reset", "Về mặc định",
            "ui_none", "Không", "ui_all", "Mọi bộ phận", "ui_name", "Tên bộ cài sẵn", "ui_close", "Đóng",
            "ui_hint", "Bấm vào món đồ để mặc, bấm lần nữa để cởi.",
            "ui_saved", "Đã lưu: {0}", "ui_loaded", "Đã tải: {0}", "ui_deleted", "Đã xóa: {0}",
            "ui_nopet", "Thú cưng chưa sẵn sàng", "ui_locked", "Chưa mở khóa",
            "pet_hurt", "Đau quá!|Ái!|Này, cẩn thận!",
            "pet_down", "Mình... không đứng dậy được...|Ui... ngã rồi...",
            "pet_up", "Ổn rồi, mình đứng dậy được rồi.|Phù, suýt nữa.");
        // Further language lines; files on disk below can still override any row.
        Lines.Register();

        // Embedded rows are merged after the built-in packs, so they overwrite matching keys
        // there, while the folder below can still overwrite them.
        LoadEmbedded();

        // One failing file ends the loop for all later files, but rows already read stay in place
        // and only a warning is logged.
        try
        {
            // Without the folder, only the built-in and embedded text is used.
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir, "*.txt"))
            {
                // The file name is the language code, so "de.txt" fills or extends the "de" pack;
                // a name that is not a known code still gets its own pack.
                string code = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                if (!Packs.TryGetValue(code, out var d)) { d = new Dictionary<string, string>(); Packs[code] = d; }
                foreach (string line in File.ReadAllLines(f))
                {
                    string l = line.Trim();
                    int cut = l.IndexOf('=');
                    // Blank lines, lines starting with '#', lines without '=' and lines starting
                    // with '=' are skipped; only the first '=' splits, so a value may contain more
                    // '=' signs.
                    if (l.Length == 0 || l[0] == '#' || cut <= 0) continue;
                    // A written backslash-n in the value becomes a real line break.
                    d[l.Substring(0, cut).Trim()] = l.Substring(cut + 1).Trim().Replace("\\n", "\n");
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Language pack load failed: {e.Message}"); }
    }

    /// <summary>
    /// Translations compiled into the DLL (i18n/all.tsv). Files in the
    /// language folder still override them line by line.
    /// </summary>
    static void LoadEmbedded()
    {
        // Any read error is logged as a warning and leaves in place whatever rows were merged
        // before it.
        try
        {
            using Stream s = typeof(Lang).Assembly.GetManifestResourceStream("PetCompanion.i18n.all.tsv");
            // A missing resource ends the method silently, without a log line.
            if (s == null) return;
            int n = 0;
            using var r = new StreamReader(s, Encoding.UTF8);
            string l;
            while ((l = r.ReadLine()) != null)
            {
                string[] t = l.Split('\t');
                // Columns are language code, key and text; further columns are ignored, and rows
                // with fewer than three columns or with an empty or '#'-started first column are
                // skipped.
                if (t.Length < 3 || t[0].Length == 0 || t[0][0] == '#') continue;
                // Merge keeps that language's other keys, and n counts only rows that were merged.
                Merge(t[0].ToLowerInvariant(), t[1], t[2]);
                n++;
            }
            Plugin.Log.LogInfo($"Built-in translations loaded: {n} lines");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Built-in translations: {e.Message}"); }
    }

    /// <summary>
    /// Pet-speech language code, as T uses it.
    /// </summary>
    internal static string CurrentCode() => Code();

    static string Code() => Resolve(Cur);

    /// <summary>UI words: UiCur when set, otherwise the game language.</summary>
    static string UiCode() => Resolve(UiCur);

    /// <summary>
    /// Menu language code, as U uses it.
    /// </summary>
    internal static string UiCurrentCode() => UiCode();

    /// <summary>
    /// Maps a setting to a language code: "Deutsch" is Options[15] and returns Codes[14], "de";
    /// "Auto", an unknown value or a null entry falls through to the normalized game locale.
    /// </summary>
    static string Resolve(ConfigEntry<string> e)
    {
        string v = e != null ? e.Value : "Auto";
        // Starts at 1 to skip "Auto".
        for (int i = 1; i < Options.Length; ++i)
        {
            if (v == Options[i]) return Codes[i - 1];
        }
        return Normalize(GameCode());
    }

    /// <summary>Current UI-language value of a word, or null if unknown.</summary>
    internal static string TryGet(string key)
    {
        // Unlike Get, this returns null instead of falling back to English or to the key, so
        // callers can tell a missing word from a translated one.
        string c = UiCode();
        if (Packs.TryGetValue(c, out var d) && d.TryGetValue(key, out string v))
            return v;
        // Tries the base language next, so "zh-tw" looks in "zh" when the traditional pack lacks
        // the key.
        int cut = c.IndexOfAny(new[] { '-', '_' });
        if (cut > 0 && Packs.TryGetValue(c.Substring(0, cut), out d) && d.TryGetValue(key, out v))
            return v;
        return null;
    }

    /// <summary>
    /// Pet speech uses the Cur language and menu text (U) uses the UiCur language; both share Get's
    /// fallbacks and wording picker.
    /// </summary>
    internal static string T(string key, params object[] args) => Get(Code(), key, args);
    internal static string U(string key, params object[] args) => Get(UiCode(), key, args);

    static string Get(string code, string key, object[] args)
    {
        string v = null;
        // Fallback order is the exact code, then the part before '-' or '_', then English, and
        // finally the key text itself, so a missing word shows its key instead of failing.
        if (!Packs.TryGetValue(code, out var d) || !d.TryGetValue(key, out v))
        {
            // Strip regional suffix (pt-BR -> pt), then fall back to English.
            int cut = code.IndexOfAny(new[] { '-', '_' });
            string head = cut > 0 ? code.Substring(0, cut) : code;
            // Packs["en"] is read with the indexer, so Load must have added English first.
            if (!Packs.TryGetValue(head, out d) || !d.TryGetValue(key, out v))
                if (!Packs["en"].TryGetValue(key, out v)) v = key;
        }
        // The split happens after the fallback, so the choice is made on whichever language
        // supplied the text.
        if (v.IndexOf('|') >= 0)
        {
            // One message can carry several wordings, written as "first|second|...".
            // A random one is picked each time, avoiding the same wording back to back.
            string[] opts = v.Split('|');
            // Range with int bounds excludes the upper bound, so pick runs from 0 to opts.Length -
            // 1.
            int pick = UnityEngine.Random.Range(0, opts.Length);
            // On a repeat, the pick moves forward by 1 to Length - 1 places and never lands on the
            // previous one: with three wordings and prev 1, an offset of 1 gives 2 and an offset
            // of 2 gives 0. A single wording skips this step.
            if (opts.Length > 1 && _last.TryGetValue(key, out int prev) && prev == pick)
                pick = (pick + 1 + UnityEngine.Random.Range(0, opts.Length - 1)) % opts.Length;
            // The last pick is stored per key only, so T and U calls for the same key share it,
            // even across languages.
            _last[key] = pick;
            v = opts[pick];
        }
        // Without arguments the text is returned unformatted, so braces in it stay literal.
        if (args.Length == 0) return v;
        // Text whose placeholders don't match the arguments is returned raw rather than throwing.
        try { return string.Format(v, args); }
        catch (FormatException) { return v; }
    }

    /// <summary>
    /// Last wording index per message key, which Get uses to avoid picking the same wording twice
    /// in a row.
    /// </summary>
    static readonly Dictionary<string, int> _last = new Dictionary<string, int>();
}
