/*
 * Defines the configuration entries, each with an id, a Legacy name, a section and display text in
 * five languages, and chooses which text to show. Sections and texts are five-element arrays in
 * one fixed language order, indexed directly by Lang.Idx. NameOf and DescOf return built-in text
 * when the UI language matches the chosen index. Otherwise they look up a translation by prefixed
 * id and fall back to the built-in arrays. Find searches these rows and then the rows of two other
 * config classes.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace PetCompanion
{
    internal static class ConfigText
    {
        /// <summary>
        /// Every section array follows the language order that Pick uses: 0 en, 1 zh, 2 ja, 3 ko, 4
        /// vi.
        /// </summary>
        private static readonly string[] SecLang    = { "0.Language",      "0.语言",      "0.言語",    "0.언어", "0.Ngôn ngữ" };
        /// <summary>
        /// General, Movement and Keys are the only sections used by the rows below. The language
        /// section is reached only through LanguageSection.
        /// </summary>
        private static readonly string[] SecGeneral = { "1.General",       "1.常规",      "1.一般",    "1.일반", "1.Chung" };
        private static readonly string[] SecMove    = { "2.Movement",      "2.移动",      "2.移動",    "2.이동", "2.Di chuyển" };
        private static readonly string[] SecKeys    = { "3.Keys",          "3.按键",      "3.キー",    "3.키",   "3.Phím" };

        /// <summary>
        /// Returns the array itself rather than a copy, so a caller that writes to it changes it
        /// for everyone.
        /// </summary>
        internal static string[] LanguageSection { get { return SecLang; } }

        /// <summary>
        /// Each R call gives the id, the Legacy name, the section array, then five names and five
        /// descriptions in language order. Legacy is null for esp, keyEsp, keyCall, moveMode and
        /// keyWarp. The sections are interleaved, so this array is not grouped by section. Find
        /// searches this array before AiConfig.Rows and TuneConfig.Rows and returns the first id
        /// match, so a duplicate id in those later arrays is never found.
        /// </summary>
        internal static readonly Row[] Rows = new Row[] {
            R("enabled",   "Enabled",                SecGeneral, new[]{ "Enable pet",  "启用宠物", "ペットを有効にする", "펫 사용", "Bật thú cưng" },
                new[]{ "Spawn your pet.", "生成你的宠物。", "ペットを呼び出します。", "펫을 소환합니다.", "Gọi thú cưng của bạn ra." }),
            R("model",     "Model",                  SecGeneral, new[]{ "Model", "模型", "モデル", "모델", "Mô hình" },
                new[]{ "Player = a miniature of the player character, Default = a simple round pet, or the file name (without extension) of an AssetBundle in the models folder.",
                       "Player = 缩小版玩家角色，Default = 简单的圆形宠物，也可以填 models 文件夹里 AssetBundle 的文件名（不含扩展名）。",
                       "Player = プレイヤーキャラの縮小版、Default = シンプルな丸いペット、または models フォルダ内の AssetBundle のファイル名（拡張子なし）。",
                       "Player = 플레이어 캐릭터의 축소판, Default = 단순한 둥근 펫, 또는 models 폴더 안 AssetBundle의 파일 이름(확장자 제외).",
                       "Player = nhân vật người chơi thu nhỏ, Default = thú cưng tròn đơn giản, hoặc tên tệp AssetBundle (không có đuôi) trong thư mục models." }),
            R("useVrm",    "UseVrm",                 SecGeneral, new[]{ "Use a 3D model", "使用 3D 模型", "3Dモデルを使う", "3D 모델 사용", "Dùng mô hình 3D" },
                new[]{ "Wear a character from a .vrm or .glb file instead of the original model. Only one of the two can be used at a time.",
                       "用 .vrm 或 .glb 文件里的角色代替原版模型。两者只能用一个。",
                       ".vrm または .glb のキャラクターを元のモデルの代わりに使います。どちらか一方のみ使えます。",
                       ".vrm 또는 .glb 파일의 캐릭터를 원래 모델 대신 사용합니다. 둘 중 하나만 쓸 수 있습니다.",
                       "Dùng nhân vật từ tệp .vrm hoặc .glb thay cho mô hình gốc. Chỉ dùng được một trong hai." }),
            R("vrmModel",  "VrmModel",               SecGeneral, new[]{ "3D model", "3D 模型", "3Dモデル", "3D 모델", "Mô hình 3D" },
                new[]{ "File name of the character in the models folder, for example Seed-san.vrm.",
                       "models 文件夹里角色的文件名，例如 Seed-san.vrm。",
                       "models フォルダ内のキャラクターのファイル名（例: Seed-san.vrm）。",
                       "models 폴더 안 캐릭터의 파일 이름(예: Seed-san.vrm).",
                       "Tên tệp nhân vật trong thư mục models, ví dụ Seed-san.vrm." }),
            R("talk",      "Talk",                   SecGeneral, new[]{ "Pet talks", "宠物说话", "ペットが話す", "펫 대화", "Thú cưng nói chuyện" },
                new[]{ "Warnings, finds and shop advice shown in a speech bubble.",
                       "用气泡显示警告、发现和商店建议。",
                       "警告・発見・ショップのアドバイスを吹き出しで表示します。",
                       "경고, 발견, 상점 조언을 말풍선으로 표시합니다.",
                       "Hiện cảnh báo, phát hiện và gợi ý mua sắm trong bong bóng thoại." }),
            R("toast",     "ShowToast",              SecGeneral, new[]{ "Show on-screen message", "显示屏幕提示", "画面メッセージを表示", "화면 메시지 표시", "Hiện thông báo trên màn hình" },
                new[]{ "Show a short message when you switch model or turn the pet on or off.",
                       "切换模型或开关宠物时在屏幕上显示一条简短提示。",
                       "モデルの切り替えやオン/オフ時に短いメッセージを表示します。",
                       "모델을 바꾸거나 펫을 켜고 끌 때 짧은 메시지를 표시합니다.",
                       "Hiện thông báo ngắn khi đổi mô hình hoặc bật/tắt thú cưng." }),
            R("others",    "ShowOtherPlayersPets",   SecGeneral, new[]{ "Show pets of other players", "显示其他玩家的宠物", "他のプレイヤーのペットを表示", "다른 플레이어의 펫 표시", "Hiện thú cưng của người khác" },
                new[]{ "Show the pets of other players who also have this mod.",
                       "显示同样安装了本模组的其他玩家的宠物。",
                       "このMODを入れている他のプレイヤーのペットを表示します。",
                       "이 모드를 설치한 다른 플레이어의 펫을 표시합니다.",
                       "Hiện thú cưng của người chơi khác cũng cài mod này." }),
            R("start",     "StartFollowDistance",    SecMove, new[]{ "Follow start distance", "开始跟随距离", "追従開始距離", "따라가기 시작 거리", "Khoảng cách bắt đầu theo" },
                new[]{ "The pet starts walking to you once you are farther than this, in meters.",
                       "你离宠物超过这个距离时宠物才开始走向你（米）。",
                       "これより離れるとペットが追いかけ始めます（メートル）。",
                       "이 거리보다 멀어지면 펫이 따라오기 시작합니다(미터).",
                       "Thú cưng bắt đầu đi theo khi bạn xa hơn khoảng này (mét)." }),
            R("stop",      "StopDistance",           SecMove, new[]{ "Stop distance", "停下距离", "停止距離", "멈추는 거리", "Khoảng cách dừng" },
                new[]{ "The pet stops this far from you, in meters.",
                       "宠物走到离你这个距离就停下（米）。",
                       "ペットはこの距離で止まります（メートル）。",
                       "펫이 이 거리에서 멈춥니다(미터).",
                       "Thú cưng dừng lại ở khoảng cách này (mét)." }),
            R("wander",    "WanderWhenIdle",         SecMove, new[]{ "Wander when idle", "挂机时游走", "待機中にうろつく", "대기 중 돌아다니기", "Đi dạo khi đứng yên" },
                new[]{ "When you stand still the pet strolls around you.",
                       "你站着不动时，宠物会在附近自由游走。",
                       "立ち止まるとペットが周りを歩き回ります。",
                       "가만히 서 있으면 펫이 주변을 돌아다닙니다.",
                       "Khi bạn đứng yên, thú cưng sẽ đi dạo quanh bạn." }),
            R("radius",    "WanderRadius",           SecMove, new[]{ "Wander radius", "游走范围", "うろつく範囲", "돌아다니는 반경", "Bán kính đi dạo" },
                new[]{ "How far from you the pet may wander, in meters.",
                       "宠物游走离你的最大距离（米）。",
                       "ペットがうろつく最大距離（メートル）。",
                       "펫이 돌아다닐 수 있는 최대 거리(미터).",
                       "Khoảng cách tối đa thú cưng đi dạo (mét)." }),
            R("voice",    "PetVoice",        SecGeneral, new[]{ "Pet voice", "宠物发声", "ペットの声", "펫 목소리", "Giọng thú cưng" },
                new[]{ "The pet speaks its lines aloud with the game's text to speech (volume follows the game's Text to Speech Volume setting). Vietnamese is not supported by the game's speech, so it stays silent.",
                       "宠物用游戏自带的文字转语音把台词念出来（音量跟随游戏里的文字转语音音量）。游戏的语音不支持越南语，该语言下宠物不会发声。",
                       "ペットがゲームのテキスト読み上げでセリフを声に出します（音量はゲームの読み上げ音量に従います）。ベトナム語は非対応のため無音です。",
                       "펫이 게임의 음성 합성(TTS)으로 대사를 소리 내어 말합니다(음량은 게임의 TTS 음량을 따릅니다). 베트남어는 지원되지 않아 소리가 나지 않습니다.",
                       "Thú cưng đọc to lời thoại bằng TTS của trò chơi (âm lượng theo cài đặt TTS). Trò chơi không hỗ trợ tiếng Việt nên sẽ im lặng." }),
            R("care",      "CarePet",         SecGeneral, new[]{ "Pet looks after you", "宠物照顾你", "ペットが世話をする", "펫이 돌봐줌", "Thú cưng chăm sóc bạn" },
                new[]{ "When you are badly hurt the pet comes close and shares its blood, and when you die it gives CPR and brings you back with 1 health (once a minute). Reviving only works for the host.",
                       "你残血时宠物会靠近并输血给你；你死亡时宠物会做心肺复苏，让你以 1 滴血复活（每分钟一次）。复活只对房主有效。",
                       "大けがをするとペットが寄ってきて血を分けてくれます。死亡すると心肺蘇生で体力1で復活させます（1分に1回）。復活はホストのみ有効です。",
                       "크게 다치면 펫이 다가와 피를 나눠 주고, 죽으면 심폐소생술로 체력 1로 살려 줍니다(1분에 한 번). 부활은 호스트만 가능합니다.",
                       "Khi bạn bị thương nặng, thú cưng lại gần truyền máu; khi bạn chết nó hồi sức tim phổi và cứu bạn với 1 máu (mỗi phút một lần). Chỉ chủ phòng mới hồi sinh được." }),
            R("esp",       null,                     SecGeneral, new[]{ "Pet see-through labels", "宠物透视", "ペットの透視ラベル", "펫 투시 표시", "Nhãn xuyên tường" },
                new[]{ "Shows every pet through walls with its name, distance, mood and owner.",
                       "隔着墙显示所有宠物的名字、距离、情绪和主人。",
                       "壁越しにすべてのペットの名前・距離・気分・飼い主を表示します。",
                       "벽 너머로 모든 펫의 이름, 거리, 기분, 주인을 표시합니다.",
                       "Hiển thị mọi thú cưng xuyên tường kèm tên, khoảng cách, tâm trạng và chủ." }),
            R("keyEsp",    null, SecKeys, new[]{ "Pet labels key", "透视开关键", "透視切替キー", "투시 전환 키", "Phím bật nhãn" },
                new[]{ "Turns the see-through labels on or off.",
                       "开关宠物透视。",
                       "透視ラベルのオン/オフ。",
                       "투시 표시를 켜거나 끕니다.",
                       "Bật hoặc tắt nhãn xuyên tường." }),
            R("keyPat",    "PatKey",         SecKeys, new[]{ "Pat the pet key", "摸头快捷键", "なでるキー", "쓰다듬기 키", "Phím xoa đầu" },
                new[]{ "Look at your pet from close by and press this key to pat its head.",
                       "靠近宠物并看着它，按这个键摸摸它的头。",
                       "ペットの近くで見つめながら押すと頭をなでます。",
                       "펫 가까이에서 바라보고 누르면 머리를 쓰다듬습니다.",
                       "Nhìn thú cưng từ gần và nhấn phím này để xoa đầu." }),
            R("keyCall",   null,             SecKeys, new[]{ "Call pet key", "召回宠物快捷键", "ペット呼び戻しキー", "펫 부르기 키", "Phím gọi thú cưng" },
                new[]{ "Press this key to call your pet back to you. It may be busy and refuse, or come back grumbling or at top speed.",
                       "按下这个键让宠物回到你身边。它可能因为在忙而拒绝，也可能抱怨着回来，或者全速跑回来。",
                       "このキーでペットを呼び戻します。忙しくて断ったり、文句を言いながら、または全速力で戻ってきます。",
                       "이 키로 펫을 부릅니다. 바빠서 거절하거나, 투덜대며 오거나, 전속력으로 달려옵니다.",
                       "Nhấn phím này để gọi thú cưng về. Nó có thể từ chối vì bận, vừa càu nhàu vừa chạy về, hoặc chạy hết tốc lực." }),
            R("moveMode",  null,             SecMove, new[]{ "Movement mode", "移动模式", "移動モード", "이동 모드", "Chế độ di chuyển" },
                new[]{ "Follow = the pet stays with you. Roam = it does not follow you and wanders around the map on its own. Only one at a time.",
                       "Follow = 宠物跟着你。Roam = 不跟随，自己在地图上到处走、到处玩。同一时间只能选一个。",
                       "Follow = ペットがついてきます。Roam = ついてこず、マップを自由に歩き回ります。同時に選べるのは1つだけです。",
                       "Follow = 펫이 따라다닙니다. Roam = 따라가지 않고 맵을 혼자 돌아다닙니다. 한 번에 하나만 선택할 수 있습니다.",
                       "Follow = thú cưng đi cùng bạn. Roam = không theo bạn, tự đi chơi khắp bản đồ. Chỉ chọn được một chế độ." }),
            R("keyWarp",   null,             SecKeys, new[]{ "Teleport pet key", "传送宠物快捷键", "ペット転送キー", "펫 순간이동 키", "Phím dịch chuyển thú cưng" },
                new[]{ "Press this key to teleport your pet right in front of you. It may refuse, complain, or land dizzy.",
                       "按下这个键把宠物直接传送到你面前。它可能拒绝、抱怨，或者落地时晕倒。",
                       "このキーでペットを目の前に転送します。断ったり、文句を言ったり、目を回して転んだりします。",
                       "이 키로 펫을 바로 앞으로 순간이동시킵니다. 거절하거나 투덜대거나 어지러워 넘어질 수 있습니다.",
                       "Nhấn phím này để dịch chuyển thú cưng ngay trước mặt bạn. Nó có thể từ chối, phàn nàn hoặc hạ cánh choáng váng." }),
            R("keyNext",   "NextModel",      SecKeys, new[]{ "Next model key", "切换模型快捷键", "モデル切替キー", "모델 전환 키", "Phím đổi mô hình" },
                new[]{ "Switch to the next model.",
                       "切换到下一个模型。",
                       "次のモデルに切り替えます。",
                       "다음 모델로 전환합니다.",
                       "Chuyển sang mô hình tiếp theo." }),
            R("keyToggle", "Toggle",         SecKeys, new[]{ "Pet on/off key", "开关宠物快捷键", "ペット オン/オフ キー", "펫 켜기/끄기 키", "Phím bật/tắt thú cưng" },
                new[]{ "Turn your pet on or off.", "开启或关闭你的宠物。", "ペットのオン/オフを切り替えます。", "펫을 켜거나 끕니다.", "Bật hoặc tắt thú cưng." }),
            R("keyDump",   "DumpPlayerInfo", SecKeys, new[]{ "Debug dump key", "调试导出快捷键", "デバッグ出力キー", "디버그 덤프 키", "Phím xuất dữ liệu gỡ lỗi" },
                new[]{ "Debug: write the player model structure to dump.txt.",
                       "调试：把玩家模型结构导出到 dump.txt。",
                       "デバッグ：プレイヤーモデルの構造を dump.txt に書き出します。",
                       "디버그: 플레이어 모델 구조를 dump.txt로 저장합니다.",
                       "Gỡ lỗi: ghi cấu trúc mô hình người chơi vào dump.txt." }),
            R("keyMenu",      "MenuKey",      SecKeys, new[]{ "Settings menu key", "设置菜单快捷键", "設定メニューキー", "설정 메뉴 키", "Phím mở menu cài đặt" },
                new[]{ "Opens the in-game settings menu.",
                       "打开游戏内设置菜单。",
                       "ゲーム内の設定メニューを開きます。",
                       "게임 내 설정 메뉴를 엽니다.",
                       "Mở menu cài đặt trong game." }),
        };

        /// <summary>
        /// Names are looked up under the cfgn_ prefix and descriptions under cfgd_. For example,
        /// the esp row's name key is cfgn_esp and its description key is cfgd_esp.
        /// </summary>
        internal static string NameOf(Row r) { return Pick(r, "cfgn_", r.Name); }
        internal static string DescOf(Row r) { return Pick(r, "cfgd_", r.Desc); }

        /// <summary>
        /// inPicker is true when the UI language code reported by Lang equals the code for
        /// Lang.Idx. Built-in English and Chinese text is then returned directly. For the other
        /// three languages it is returned only if it differs from the English entry; if it matches,
        /// the prefixed translation is tried first. When the codes differ, a translation wins and
        /// English is the last resort.
        /// </summary>
        private static string Pick(Row r, string prefix, string[] own)
        {
            // Read once, so the code comparison and the array index use the same value.
            int lang = Lang.Idx;
            // Maps the index to a code: 0 en, 1 zh, 2 ja, 3 ko, and any other value vi.
            bool inPicker = Lang.UiCurrentCode() == (lang == 3 ? "ko" : lang == 2 ? "ja" : lang == 1 ? "zh" : lang == 0 ? "en" : "vi");
            // Example: with Lang.Idx 2 and UI code ja, a row whose Japanese name differs from its
            // English one returns the Japanese text at once. If both entries were equal, a
            // non-null result from Lang.TryGet for the cfgn_ or cfgd_ key would be used instead,
            // and the own Japanese entry would follow only after that.
            if (inPicker && (lang < 2 || own[lang] != own[0])) return own[lang];
            // Example: with Lang.Idx 3 but UI code en, inPicker is false. The cfgn_ or cfgd_
            // translation is returned if Lang.TryGet gives one, otherwise the English entry
            // own[0].
            return Lang.TryGet(prefix + r.Id)
                ?? (inPicker ? own[lang]
                             : own[0]);
        }

        /// <summary>
        /// Nothing is checked. name and desc must each hold an entry for every language index Pick
        /// can use, five in this table. The section array is stored as given, so rows in the same
        /// section share one array instance.
        /// </summary>
        private static Row R(string id, string legacy, string[] sec, string[] name, string[] desc)
        {
            Row r = new Row();
            r.Id = id;
            r.Legacy = legacy;
            r.Sec = sec;
            r.Name = name;
            r.Desc = desc;
            return r;
        }

        /// <summary>The row with this id, from Rows, AiConfig.Rows or TuneConfig.Rows.
        /// Null when there is none.</summary>
        internal static Row Find(string id)
        {
            // Linear scan in the order Rows, AiConfig.Rows, TuneConfig.Rows. String equality is
            // ordinal and case-sensitive, and Legacy is not searched, so Find("Enabled") does not
            // return the enabled row.
            foreach (Row r in Rows) if (r.Id == id) return r;
            foreach (Row r in AiConfig.Rows) if (r.Id == id) return r;
            foreach (Row r in TuneConfig.Rows) if (r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// Plain holder whose arrays are all indexed by the same language index as Pick.
        /// </summary>
        internal class Row
        {
            /// <summary>
            /// Also forms the lookup keys cfgn_ + Id and cfgd_ + Id.
            /// </summary>
            public string Id;
            public string[] Sec;
            /// <summary>
            /// Five entries each. Pick compares entry [lang] with entry [0] to decide whether the
            /// built-in text counts as translated.
            /// </summary>
            public string[] Name, Desc;
            /// <summary>
            /// May be null, as it is for several rows in this table.
            /// </summary>
            public string Legacy;
        }
    }
}
