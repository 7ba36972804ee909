/*
 * Gives each player in a Photon room a pet companion and keeps every client's view of those pets
 * in step. Awake applies the Harmony patches and binds all settings through LangHost. Update then
 * ticks the UI and input helpers each frame. Every half second it publishes the local model,
 * outfit, mod marker and pet vitals as Photon player custom properties, and then reconciles the
 * avatar-to-pet dictionary against the current player list. Remote pets come only from properties
 * their owners publish, and OnGUI draws labels, menu, chat bar and a short toast.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PetCompanion;

[BepInPlugin(Guid, "Pet Companion 宠物伙伴", Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id in Awake.
    /// </summary>
    public const string Guid = "com.branonix.repo.petcompanion";
    public const string Version = "1.3.4";
    /// <summary>
    /// Custom property carrying the shown model name; an empty value means the owner has the pet
    /// switched off.
    /// </summary>
    private const string PropKey = "pet.model";

    internal static ManualLogSource Log;
    /// <summary>
    /// These static entries are assigned in Awake and stay null before it runs, which is why Notify
    /// checks ShowToast for null.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, UseVrm;
    internal static ConfigEntry<string> Model, VrmModel;
    internal const float PetScale = 1f;
    internal static ConfigEntry<float> StartDistance, StopDistance, WanderRadius;
    internal static ConfigEntry<string> MoveMode;
    internal static ConfigEntry<bool> Wander, ShowOthers, Voice, Care, Esp, ShowToast, Talk;
    internal static ConfigEntry<KeyCode> EspKey, PatKey, CallKey, WarpKey, NextModelKey, ToggleKey, DumpKey, MenuKey;
    internal static string DataDir;
    /// <summary>
    /// Set in Awake; AllPets falls back to an empty list while it is null.
    /// </summary>
    internal static Plugin Inst;
    // 跟随 / 漫游
    internal static bool Roam => MoveMode != null && MoveMode.Value == "Roam";
    // 各玩家的宠物
    internal static IEnumerable<PetFollower> AllPets =>
        Inst != null ? (IEnumerable<PetFollower>)Inst._pets.Values : new List<PetFollower>();
    /// <summary>
    /// Drawn by OnGUI for 2.5 seconds after _toastT.
    /// </summary>
    private static string _toast;
    /// <summary>
    /// Unscaled time of the next Publish and Sync; setting it to 0 forces both on the next frame.
    /// </summary>
    private float _nextSync;
    /// <summary>
    /// Starts at a control character so the first Publish differs from "" and from ordinary model
    /// names, and sends at least once.
    /// </summary>
    private string _published = "\u0001";     // 已发布的模型（含开关）
    private const string OutfitKeyProp = "pet.outfit";
    /// <summary>
    /// Compared with OutfitStore.Version; while they differ, Publish sends the outfit again.
    /// </summary>
    private int _publishedOutfit = -1;
    private const string VitKey = "pet.vit";  // 状态数值伙伴的心情
    private const string VerKey = "pet.ver";  // 装了本模组的标记
    internal const int ProtocolVersion = 1;

    // 本地显示的模型：开了 VRM 且有选择 → VRM；否则内置
    private string MyModel
    {
        // Returns "" when disabled. The VRM name is used only if UseVrm is on and a name is set;
        // otherwise the built-in Model is used. For example, UseVrm on with an empty VrmModel
        // falls back to Model.
        get
        {
            if (!Enabled.Value) return "";
            if (UseVrm.Value && !string.IsNullOrEmpty(VrmModel.Value)) return VrmModel.Value;
            return Model.Value;
        }
    }

    // 房主是否装了本模组（不在房间或自己就是房主时视为装了）
    internal static bool HostHasMod
    {
        get
        {
            // Only the presence of VerKey on the master client counts; the version number stored
            // under it is not checked.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return true;
            var host = PhotonNetwork.MasterClient;
            return host != null && host.CustomProperties != null && host.CustomProperties.ContainsKey(VerKey);
        }
    }

    // 聊天/菜单用的字体：中文字符用微软雅黑，避免扎眼的宋体回退。
    internal static Font UiFont
    {
        get
        {
            // Built once and cached; Unity uses the first font in the list that the OS provides,
            // at size 22.
            if (_font == null)
                _font = Font.CreateDynamicFontFromOSFont(
                    new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Yu Gothic UI", "Malgun Gothic", "Segoe UI", "Arial" }, 22);
            return _font;
        }
    }
    private static Font _font;

    /// <summary>
    /// Order matters here. LangHost.Init must precede every LangHost.B call. MigrateModel needs
    /// Model, UseVrm and VrmModel already bound because it writes all three. LangHost.Finish runs
    /// only after every entry exists.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Inst = this;
        // The plugin's own folder, which holds the models and lang subfolders.
        string self = DataDir = System.IO.Path.GetDirectoryName(Info.Location);
        Models.Init(System.IO.Path.Combine(self, "models"));
        Lang.Load(System.IO.Path.Combine(self, "lang"));
        // 先打全局补丁
        var h = new Harmony(Guid);
        h.PatchAll(typeof(MenuHook));
        h.PatchAll(typeof(ChatHook));
        h.PatchAll(typeof(CarryBreakHook));
        // 配置绑定 + 设置页
        LangHost.Init(Config);
        OutfitStore.Init(System.IO.Path.Combine(Paths.ConfigPath, "PetCompanion"), self);
        Enabled = LangHost.B("enabled", true);
        Model = LangHost.B("model", "Player");
        UseVrm = LangHost.B("useVrm", false);
        VrmModel = LangHost.B("vrmModel", "");
        MigrateModel();
        Talk = LangHost.B("talk", true);
        ShowToast = LangHost.B("toast", true);
        ShowOthers = LangHost.B("others", true);
        PetPrefs.Init(Config);
        StartDistance = LangHost.B("start", 4f, new AcceptableValueRange<float>(2f, 15f));
        StopDistance = LangHost.B("stop", 2f, new AcceptableValueRange<float>(0.8f, 8f));
        Wander = LangHost.B("wander", true);
        WanderRadius = LangHost.B("radius", 4f, new AcceptableValueRange<float>(1.5f, 12f));
        MoveMode = LangHost.B("moveMode", "Follow", new AcceptableValueList<string>("Follow", "Roam"));
        MoveMode.SettingChanged += (a, b) => Log.LogInfo("Pet move mode -> " + MoveMode.Value);
        Log.LogInfo("Pet move mode: " + MoveMode.Value);
        Voice = LangHost.B("voice", true);
        Care = LangHost.B("care", true);
        Esp = LangHost.B("esp", true);
        EspKey = LangHost.B("keyEsp", KeyCode.F8);
        AiConfig.Bind();
        TuneConfig.Bind();
        PatKey = LangHost.B("keyPat", KeyCode.G);
        CallKey = LangHost.B("keyCall", KeyCode.Y);
        WarpKey = LangHost.B("keyWarp", KeyCode.U);
        NextModelKey = LangHost.B("keyNext", KeyCode.F6);
        ToggleKey = LangHost.B("keyToggle", KeyCode.F7);
        DumpKey = LangHost.B("keyDump", KeyCode.F9);
        MenuKey = LangHost.B("keyMenu", KeyCode.F4);
        LangHost.Finish();
        Log.LogInfo("Pet Companion " + Version + " loaded, models: " + string.Join(", ", Models.List()));
    }

    /// <summary>
    /// The whole tick is wrapped so an exception is logged as a warning and the next frame simply
    /// tries again.
    /// </summary>
    private void Update()
    {
        try
        {
            LangHost.Tick();
            Ime.Tick();
            CosmeticsSwap.RecoverIfNeeded();
            HandleKeys();
            if (Time.unscaledTime >= _nextSync)
            {
                // Uses unscaled time so the half-second cadence keeps running when the game's time
                // scale changes.
                _nextSync = Time.unscaledTime + 0.5f;
                Publish();
                Sync();
            }
        }
        catch (System.Exception e)
        {
            Log.LogWarning(e.ToString());
        }
    }

    private void HandleKeys()
    {
        // These three tick before the chat-bar check, so they keep running while the input box is
        // open.
        PetNet.Tick();                      // 联机消息泵
        PetMenu.Tick();
        PetChatBar.Tick();
        // 输入框打开时不处理热键
        if (PetChatBar.Open)
        {
            return;
        }
        // Ignored while Ui.Listening is set.
        if (MenuKey.Value != KeyCode.None && Input.GetKeyDown(MenuKey.Value) && !Ui.Listening)
        {
            // 在菜单输入框里打字时按菜单键不关菜单
            if (!PetMenu.Open || !Ui.Typing) PetMenu.Toggle();
        }
        // With the menu open every other hotkey is ignored; the menu key was handled above so it
        // can still close the menu.
        if (PetMenu.Open) return;
        if (EspKey.Value != KeyCode.None && Input.GetKeyDown(EspKey.Value))
        {
            Esp.Value = !Esp.Value;
            Notify(Lang.U(Esp.Value ? "esp_on" : "esp_off"));
        }
        if (ToggleKey.Value != KeyCode.None && Input.GetKeyDown(ToggleKey.Value))
        {
            Enabled.Value = !Enabled.Value;
            Notify(Lang.U("title") + ": " + Lang.U(Enabled.Value ? "on" : "off"));
        }
        if (DumpKey.Value != KeyCode.None && Input.GetKeyDown(DumpKey.Value)) Dump.Run(DataDir);
        if (NextModelKey.Value != KeyCode.None && Input.GetKeyDown(NextModelKey.Value))
        {
            // Cycles through whichever list matches the current UseVrm setting.
            bool vrm = UseVrm.Value;
            var list = vrm ? Models.VrmList() : Models.List();
            if (list.Count == 0) { Notify(Lang.U("ui_vrm_none")); return; }
            var cur = vrm ? VrmModel : Model;
            // If the current name is missing, FindIndex gives -1 and (−1+1) % Count picks the
            // first entry. With 3 entries and the current one at index 2, (2+1) % 3 wraps to 0.
            int i = list.FindIndex(n => n.Equals(cur.Value, System.StringComparison.OrdinalIgnoreCase));
            cur.Value = list[(i + 1) % list.Count];
            // Choosing a model also turns the pet on, and clearing _nextSync publishes the change
            // on the next frame.
            Enabled.Value = true;
            Notify(Lang.U("model", Models.Shown(cur.Value)));
            _nextSync = 0;
        }
    }

    // 老存档迁移：VRM 名字放在 model 里的挪到 vrmModel
    private static void MigrateModel()
    {
        // A null value is treated as "". Humanoid names are reset to Player, while VRM names are
        // moved to VrmModel with UseVrm switched on.
        string v = Model.Value ?? "";
        if (Models.IsHumanoid(v)) { Model.Value = "Player"; return; }
        if (Models.IsVrm(v))
        {
            VrmModel.Value = v;           // 老版本把 VRM 名字存在 model 里
            UseVrm.Value = true;
            Model.Value = "Player";
        }
    }

    /// <summary>
    /// Returns null for a null avatar and the local OutfitStore.Current for the local player. For
    /// others it unpacks their published int array. A missing property, a wrong type or any
    /// exception gives Outfit.Initial.
    /// </summary>
    internal static Outfit OutfitFor(PlayerAvatar a)
    {
        if (a == null) return null;
        if (a.isLocal) return OutfitStore.Current;
        try
        {
            var owner = a.photonView != null ? a.photonView.Owner : null;
            object raw;
            if (owner != null && owner.CustomProperties != null &&
                owner.CustomProperties.TryGetValue(OutfitKeyProp, out raw) && raw is int[] arr)
                return Outfit.Unpack(arr);
        }
        catch { }
        return Outfit.Initial();
    }

    /// <summary>
    /// Nullable so the very first check is always logged.
    /// </summary>
    private static bool? _hostLogged;

    // 记录"房主装了没有"的判定结果（变化时才记）
    private static void LogHost()
    {
        bool h = HostHasMod;
        if (_hostLogged != h) { _hostLogged = h; Log.LogInfo("Host has Pet Companion: " + h); }
    }

    // 把本地宠物的状态数值发到网络上
    private void PublishVitals()
    {
        // Publishes from the first pet found that has a Brain, in dictionary order.
        if (!PhotonNetwork.InRoom) return;
        PetFollower anyPet = null;                                   // 只有本地宠物有完整状态值（有 Brain）
        foreach (var pet in _pets.Values)
            if (pet != null && pet.Brain != null) { anyPet = pet; break; }
        if (anyPet == null) return;
        var v = anyPet.Vit.Pack();
        // Element 2 may drift by up to 3 before a resend, while any change in other elements
        // resends. For example, [50,60,70] to [50,60,72] is skipped, but [51,60,70] is sent.
        if (_publishedVit != null && _publishedVit.Length == v.Length)
        {
            bool same = true;
            for (int i = 0; i < v.Length; i++)
                if (Mathf.Abs(v[i] - _publishedVit[i]) > (i == 2 ? 3 : 0)) { same = false; break; }
            if (same) return;                                        // 数值没明显变化就不发（省流量）
        }
        try
        {
            var ht = new ExitGames.Client.Photon.Hashtable();
            ht.Add(VitKey, v);
            PhotonNetwork.LocalPlayer.SetCustomProperties(ht);
            // Recorded only after a successful send, so a swallowed failure is retried on the next
            // tick.
            _publishedVit = v;
        }
        catch { }
    }
    private int[] _publishedVit;

    /// <summary>
    /// Leaves the pet's vitals untouched when the owner has published none or the value is not an
    /// int array.
    /// </summary>
    private static void ReadVitals(PlayerAvatar a, PetFollower f)
    {
        try
        {
            var owner = a.photonView != null ? a.photonView.Owner : null;
            object raw;
            if (owner != null && owner.CustomProperties != null &&
                owner.CustomProperties.TryGetValue(VitKey, out raw) && raw is int[] arr)
                f.Vit.Unpack(arr);
        }
        catch { }
    }

    private void Publish()
    {
        // Vitals and host logging run before the room check below. PublishVitals still needs an
        // actual room.
        PublishVitals();
        LogHost();
        string v = MyModel;
        // 不在房间且不是离线模式就不发
        if (!PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) return;
        if (v == _published && _publishedOutfit == OutfitStore.Version) return;   // 模型+换装都没变就不发
        try
        {
            var ht = new ExitGames.Client.Photon.Hashtable();
            // Model, outfit and mod marker go out in one property update.
            ht.Add(PropKey, v);                                      // 空字符串也发——"关闭"要传出去
            ht.Add(OutfitKeyProp, OutfitStore.Current.Pack());
            ht.Add(VerKey, Plugin.ProtocolVersion);                  // 本模组的标记
            PhotonNetwork.LocalPlayer.SetCustomProperties(ht);
            // Both markers change only after SetCustomProperties returns, so a failed send is
            // retried half a second later.
            _published = v;
            _publishedOutfit = OutfitStore.Version;
        }
        catch (System.Exception e) { Log.LogWarning("Publish failed: " + e.Message); }
    }

    // 应该显示哪只宠物（"" = 这个玩家不显示）
    private string ModelFor(PlayerAvatar a)
    {
        // The local player's pet ignores ShowOthers and the per-player hide preference.
        if (a.isLocal) return MyModel;
        if (!ShowOthers.Value || PetPrefs.Has(PetPrefs.KeyOf(a), PetPrefs.Hide)) return "";
        try
        {
            var owner = a.photonView != null ? a.photonView.Owner : null;
            object raw;
            if (owner != null && owner.CustomProperties != null &&
                owner.CustomProperties.TryGetValue(PropKey, out raw))
                return raw as string ?? "";
        }
        catch { }
        return "";   // 对方隐藏/没装/不是本模组——不显示
    }

    // 每个玩家独立判定要不要有宠物，各自一只
    private void Sync()
    {
        // In a menu level nothing is added to seen, so the cleanup below destroys every pet.
        var avatars = SemiFunc.PlayerGetList();
        var alive = avatars != null ? new List<PlayerAvatar>(avatars) : null;
        var seen = new HashSet<PlayerAvatar>();
        if (alive != null && !SemiFunc.MenuLevel())
        {
            // Counts only players that get a pet, and is passed to Spawn as their position in that
            // sequence.
            int idx = 0;
            foreach (var a in alive)
            {
                if (a == null) continue;
                string m = ModelFor(a);
                if (string.IsNullOrEmpty(m)) continue;
                seen.Add(a);
                PetFollower pet;
                if (_pets.TryGetValue(a, out pet) && pet != null)
                {
                    // The Remote flag is refreshed every pass, since an existing avatar can still
                    // switch between local and remote handling here.
                    pet.Vit.Remote = !a.isLocal;
                    pet.AttachLocal();
                    if (pet.Vit.Remote) ReadVitals(a, pet);           // 读取对方的状态数值
                    // Rebuilds only on a real change, comparing names case-insensitively.
                    if (!string.Equals(pet.ModelName, m, System.StringComparison.OrdinalIgnoreCase))
                        pet.SetModel(m);
                }
                else
                {
                    var f = PetFollower.Spawn(a, m, idx);
                    f.Vit.Remote = !a.isLocal;
                    _pets[a] = f;
                }
                idx++;
            }
        }
        // 清理：玩家走了 / 关掉了
        var stale = new List<PlayerAvatar>();
        foreach (var kv in _pets)
            if (kv.Key == null || !seen.Contains(kv.Key)) stale.Add(kv.Key);
        foreach (var a in stale)
        {
            // The pet's GameObject is destroyed before its entry is dropped, so no orphan stays in
            // the scene.
            if (_pets[a] != null) Object.Destroy(_pets[a].gameObject);
            _pets.Remove(a);
        }
    }

    // 每个玩家挂一只宠物
    private readonly Dictionary<PlayerAvatar, PetFollower> _pets = new Dictionary<PlayerAvatar, PetFollower>();

    /// <summary>
    /// Each call replaces the current toast and restarts its 2.5-second timer.
    /// </summary>
    internal static void Notify(string s)
    {
        // ShowToast 还没绑定时按"开"处理；用户明确关了就不弹。
        if (ShowToast == null || ShowToast.Value) { _toast = s; _toastT = Time.unscaledTime; }
    }

    // 气泡里的字：录音 → 思考 → 本地文字 → 远端回复
    internal static string BubbleTextOf(PetFollower f)
    {
        // Priority runs blocked owner, then recording, then thinking, then local text, then remote
        // text. Remote text shows only for pets without a Brain and only until RawUntil.
        if (f.Owner != null && !f.Owner.isLocal && PetPrefs.Has(PetPrefs.KeyOf(f.Owner), PetPrefs.Text))
            return null;                                             // 别人的宠物被屏蔽 → 不冒泡
        bool localRecording = f.Ai != null && f.Ai.Recording;
        if (localRecording || f.NetRecording) return "● REC";       // 录音中
        bool localThink = f.Ai != null && f.Ai.Thinking;
        if (localThink || f.NetThinking)                          // 请求中 → 动态三点
        {
            // Shows 1 to 3 dots, changing every 0.4 seconds. At t = 1.0, (int)2.5 = 2 and 2 % 3 =
            // 2, giving three dots.
            int d = 1 + (int)(Time.unscaledTime * 2.5f) % 3;
            return new string('.', d);
        }
        if (f.Brain != null && f.Brain.Active) return f.Brain.Text;      // 本地文字
        if (f.Brain == null && !string.IsNullOrEmpty(f.RawText)
            && Time.unscaledTime < f.RawUntil) return f.RawText;         // 远端回复
        return null;
    }

    // 标签 / 菜单 / 气泡全部走 IMGUI
    private void OnGUI()
    {
        // Drawing errors are caught here so the toast below is still shown.
        try
        {
            PetLabels.Draw();
            PetMenu.Draw();
            PetChatBar.Draw();
        }
        catch (System.Exception ex) { Log.LogWarning("Bubble/UI: " + ex.Message); }
        if (_toast != null && Time.unscaledTime - _toastT <= 2.5f)
        {
            // 与聊天输入框/配置菜单同款中文字体
            var st = new GUIStyle(GUI.skin.label) { font = UiFont, fontSize = 22, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            var r = new Rect(0, Screen.height * 0.2f, Screen.width, 40);
            // A black copy offset by 2 pixels is drawn first as a shadow under the white text, at
            // 20% of screen height.
            st.normal.textColor = UnityEngine.Color.black; GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), _toast, st);
            st.normal.textColor = UnityEngine.Color.white; GUI.Label(r, _toast, st);
        }
    }

    private void OnDestroy()
    {
        // Pets are destroyed with the plugin so none outlive it in the scene.
        foreach (var f in _pets.Values) if (f != null) Destroy(f.gameObject);
        _pets.Clear();
    }

    /// <summary>
    /// Starts far in the past so no toast counts as recent at startup.
    /// </summary>
    private static float _toastT = -99f;
}
