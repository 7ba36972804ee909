using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace PetCompanion
{
    /// <summary>
    /// Lets the player switch languages without restarting.
    /// ConfigFile only evaluates section/key/description when a setting is first bound,
    /// so after the language changes we rewrite the backing fields and the entry
    /// tables ourselves, then drop the stale menu page so the UI is rebuilt from the
    /// entries (which it reads live when the page opens).
    /// This leans on ConfigFile's internals; if any of it stops working we log a
    /// warning and the setting simply keeps (at least) taking effect after a restart.
    /// </summary>
    internal static class LangHost
    {
        /// <summary>
        /// Null until Init runs; Apply returns at once while it is null.
        /// </summary>
        private static ConfigFile _cfg;
        /// <summary>
        /// Maps a setting id to the entry B bound for it. Apply renames only these entries, and
        /// binding the same id again replaces the tracked entry.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntryBase> Map =
            new Dictionary<string, ConfigEntryBase>();

        /// <summary>
        /// Language index last applied to the entry names. -1 means Init has not run, which keeps
        /// Tick from calling Apply.
        /// </summary>
        private static int _applied = -1;

        /// <summary>Call before any B() so orphaned values are still readable.</summary>
        public static void Init(ConfigFile c)
        {
            _cfg = c;
            // The selectors use a fixed key under section text 0, so their names never depend on
            // the language and Apply never renames them.
            Lang.Cur = c.Bind(ConfigText.LanguageSection[0], "Language", "Auto",
                new ConfigDescription("Auto = follow the game language (English if unsupported) / 自动=跟随游戏语言，不支持则英文 / 自動=ゲームの言語に従う（非対応なら英語） / 자동=게임 언어를 따름(미지원 시 영어) / Tự động = theo ngôn ngữ game (không hỗ trợ thì dùng tiếng Anh)",
                    new AcceptableValueList<string>(Lang.Options)));
            Lang.Cur.SettingChanged += delegate { Plugin.Log.LogInfo("Pet language -> " + Lang.CurrentCode()); };
            // The default copies the pet language's value at bind time, so on a first run the menu
            // starts in the same language as the pet.
            Lang.UiCur = c.Bind(ConfigText.LanguageSection[0], "UI Language", Lang.Cur.Value,
                new ConfigDescription("Language of the menu and settings. Auto = follow the game language (English if unsupported) / 菜单和设置的语言。自动=跟随游戏语言，不支持则英文",
                    new AcceptableValueList<string>(Lang.Options)));
            Lang.UiCur.SettingChanged += delegate { Apply(); };
            // Marks the starting language as applied, so the first Tick does not rename everything
            // again.
            _applied = Lang.Idx;
        }

        /// <summary>TOML section/key names: no separators, no escapes, no line breaks.</summary>
        internal static string Safe(string s)
        {
            // Null or empty text becomes "?", so every section and key has at least one character.
            if (string.IsNullOrEmpty(s)) { return "?"; }
            // Characters are dropped, not escaped: "Range [1-5]" becomes "Range 1-5". Two names
            // that differ only in these characters end up as the same key.
            foreach (var c in new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) { s = s.Replace(c.ToString(), ""); }
            return s;
        }

        /// <summary>Bind a setting with the text of the current language.</summary>
        public static ConfigEntry<T> B<T>(string id, T def, AcceptableValueBase range = null)
        {
            var r = ConfigText.Find(id);
            int lang = Lang.Idx;
            // Looked up before Bind, because binding removes the orphan stored under the exact
            // current name.
            var saved = FindSaved(r);
            var e = _cfg.Bind(Safe(r.Sec[lang]), Safe(r.Name[lang]), def, new ConfigDescription(r.Desc[lang], range));
            Map[id] = e;
            // A stored string that does not parse for T is ignored, and the entry keeps its value.
            if (saved != null) { try { e.SetSerializedValue(saved); } catch { } }
            return e;
        }

        /// <summary>
        /// The value as stored on disk for a setting that is not bound yet.
        /// Returns null when the file holds nothing for the setting.
        /// </summary>
        internal static string Saved(string id)
        {
            var r = ConfigText.Find(id);
            return r == null ? null : FindSaved(r);
        }

        /// <summary>Recover a value saved under an older name, or under another language.</summary>
        private static string FindSaved(ConfigText.Row r)
        {
            try
            {
                var orphans = GetMember(_cfg, "OrphanedEntries") as System.Collections.IDictionary;
                if (orphans == null) { return null; }
                string hit = null;
                foreach (DictionaryEntry kv in orphans)
                {
                    var def = kv.Key as ConfigDefinition;
                    if (def == null) { continue; }
                    // The key alone decides the match, against the legacy name and the name in
                    // every language (stored as Safe made it), so a value survives a change of
                    // section or language.
                    bool match = def.Key == r.Legacy;
                    for (int t = 0; !match && t < r.Name.Length; t++) { match = def.Key == Safe(r.Name[t]); }
                    if (!match) { continue; }
                    hit = kv.Value as string;
                    // An exact section and key match in the current language ends the search;
                    // otherwise the last match in enumeration order is kept.
                    if (def.Section == Safe(r.Sec[Lang.Idx]) && def.Key == Safe(r.Name[Lang.Idx])) { break; }
                }
                return hit;
            }
            catch { return null; }
        }

        /// <summary>Drop any name or value ConfigFile does not recognise again.</summary>
        public static void Finish()
        {
            try
            {
                var orphans = GetMember(_cfg, "OrphanedEntries") as System.Collections.IDictionary;
                // Emptied before Save so names in other languages and legacy names are not written
                // back. After this, FindSaved and Saved find nothing.
                if (orphans != null) { orphans.Clear(); }
                _cfg.Save();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Config cleanup: " + e.Message); }
        }

        private static float _refreshAt = -1f;

        /// <summary>Called every frame: follow the UI language, and rebuild the menu a beat later.</summary>
        public static void Tick()
        {
            // Picks up index changes that do not arrive through UiCur's event.
            if (_applied >= 0 && Lang.Idx != _applied) { Apply(); }
            // ApplyInternal clears _config.Entries and rebinds the same keys. The page
            // that is already open captured its list at creation, so its rows would
            // still show the old language until the player closes and reopens it. A
            // short delay lets ApplyInternal finish and releases on the unscaled clock,
            // which keeps the refresh working while the pause menu holds timeScale at zero.
            if (_refreshAt >= 0f && UnityEngine.Time.unscaledTime >= _refreshAt)
            {
                _refreshAt = -1f;
                RefreshMenu();
            }
        }

        private static void Apply()
        {
            if (_cfg == null) { return; }
            try
            {
                // Recorded first, so Tick does not call Apply again for this index even when a
                // later step throws.
                int idx = _applied = Lang.Idx;
                foreach (var kv in Map)
                {
                    var r = ConfigText.Find(kv.Key);
                    var e = kv.Value;
                    // Definition and Description have no setters, so their auto-property backing
                    // fields are written directly. A missing field throws, and the catch below
                    // logs a warning with some entries already renamed.
                    SetBacking(e, "Definition", new ConfigDefinition(Safe(r.Sec[idx]), Safe(r.Name[idx])));
                    var d = e.Description;
                    SetBacking(e, "Description",
                        new ConfigDescription(r.Desc[idx], d != null ? d.AcceptableValues : null, (d != null ? d.Tags : null) ?? new object[0]));
                }

                // Rebuild the settings table under the new definitions
                // (REPO reads entries from there).
                var table = GetMember(_cfg, "Entries") as System.Collections.IDictionary;
                if (table != null)
                {
                    // The table is keyed by definition, so after renaming the old keys are stale
                    // and every entry is put back under its current one: the renamed ones, the two
                    // selectors, and those bound elsewhere under fixed names ([Players] Choices).
                    var kept = new System.Collections.ArrayList(table.Values);
                    table.Clear();
                    foreach (ConfigEntryBase e in kept) { table[e.Definition] = e; }
                }
                else { Plugin.Log.LogWarning("ConfigFile.Entries not found, config menu texts may not switch"); }

                var orphans = GetMember(_cfg, "OrphanedEntries") as System.Collections.IDictionary;
                if (orphans != null)
                {
                    // Drops values stored under the previous names, so Save writes each setting
                    // once, under its new name.
                    orphans.Clear();
                }
                _cfg.Save();

                // Rebuild the page, but not now: ApplyInternal clears _config.Entries
                // and rebinds the same keys, and sorting the list while it is being
                // rewritten throws ArgumentException. Let it settle first, then drop
                // the stale page; it reads its entries live when the next one opens.
                _refreshAt = UnityEngine.Time.unscaledTime + 0.15f;

                Plugin.Log.LogInfo("UI language -> " + Lang.UiCurrentCode());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Language switch failed: " + e.Message); }
        }

        // ---- reflection helpers ----

        private static object GetMember(object obj, string name)
        {
            // Walks base types because instance lookups do not return private members declared on
            // a base class. Tries the field, then the auto-property backing field, then a property
            // without index parameters.
            for (var t = obj.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?? t.GetField("<" + name + ">k__BackingField",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) { return f.GetValue(obj); }
                var p = t.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.GetIndexParameters().Length == 0) { return p.GetValue(obj); }
            }
            return null;
        }

        private static void SetBacking(object obj, string member, object val)
        {
            for (var t = obj.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField("<" + member + ">k__BackingField",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) { f.SetValue(obj, val); return; }
            }
            throw new MissingFieldException(obj.GetType().Name, member);
        }

        private static void RefreshMenu()
        {
            try
            {
                var api = FindType("MenuLib.MenuAPI");
                var cm = FindType("REPOConfig.ConfigMenu");
                // Both types come from other mods; without either there is no menu to rebuild.
                if (api == null || cm == null) { return; }

                // Only rebuild while the config menu is open; opening it sets this flag.
                var fld = cm.GetField("hasPopupMenuOpened", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // A missing or non-bool flag does not block the rebuild.
                if (fld != null && fld.GetValue(null) is bool && !(bool)fld.GetValue(null)) { return; }

                api.GetMethod("CloseAllPagesAddedOnTop", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
                // Pages are closed before the menu is created again; a missing method is skipped
                // by the null-conditional call.
                cm.GetMethod("CreateModMenu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Menu refresh: " + e.Message); }
        }

        private static Type FindType(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType(name, false);
                if (t != null) { return t; }
            }
            return null;
        }
    }
}
