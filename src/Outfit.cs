using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PetCompanion
{
    // A fit in the game's own shape: the equipped cosmetic indices and one
    // colour index per cosmetic type.
    [Serializable]
    internal class Outfit
    {
        public string name = "";
        public List<int> cosmetics = new List<int>();
        public List<int> colors = new List<int>();

        // One colour slot per cosmetic type the game knows.
        internal static int SlotCount
        {
            // Follows the enum's length, so a game update that adds a cosmetic type changes the
            // slot count, and loaded fits are re-shaped to match.
            get { return Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length; }
        }

        // One slot per type, each at the first colour, and nothing
        // equipped. Colors are indices into MetaManager.colors.
        internal static Outfit Initial()
        {
            Outfit o = new Outfit();
            for (int i = 0; i < SlotCount; i++) o.colors.Add(0);
            return o;
        }

        internal Outfit Clone()
        {
            return new Outfit { name = name, cosmetics = new List<int>(cosmetics), colors = new List<int>(colors) };
        }

        // The game assumes one colour slot per type and indexes one by
        // type without checking the length. A loaded fit may be a
        // different length, so re-shape it here.
        internal void Normalize()
        {
            while (colors.Count < SlotCount) colors.Add(0);
            if (colors.Count > SlotCount) colors.RemoveRange(SlotCount, colors.Count - SlotCount);

            // Without MetaManager, only negative colour indices are reset. The upper bound goes
            // unchecked.
            int colorCount = MetaManager.instance != null ? MetaManager.instance.colors.Count : int.MaxValue;
            for (int i = 0; i < colors.Count; i++)
                if (colors[i] < 0 || colors[i] >= colorCount) colors[i] = 0;

            // Drops negatives and duplicates, keeping the first occurrence in order. Indices past
            // the asset list are not checked here.
            cosmetics = cosmetics.Where(c => c >= 0).Distinct().ToList();
        }

        internal bool SameAs(Outfit o)
        {
            // Order-sensitive, and the name is not compared. The same items in another order count
            // as different.
            return o != null && cosmetics.SequenceEqual(o.cosmetics) && colors.SequenceEqual(o.colors);
        }

        // The count of cosmetics, the cosmetics, then the colours.
        internal int[] Pack()
        {
            // cosmetics [4,9] with colors [0,2,1] packs to [2,4,9,0,2,1]. Unpack reads it back the
            // same way.
            List<int> v = new List<int> { cosmetics.Count };
            v.AddRange(cosmetics);
            v.AddRange(colors);
            return v.ToArray();
        }

        internal static Outfit Unpack(int[] p)
        {
            Outfit o = Initial();
            if (p == null || p.Length < 1) return o;
            // The clamp keeps a bad count from running past the end. [5,3] gives n=1, cosmetics
            // [3], and no colours.
            int n = Mathf.Clamp(p[0], 0, p.Length - 1);
            o.cosmetics = p.Skip(1).Take(n).ToList();
            List<int> c = p.Skip(1 + n).ToList();
            // With no colours left, the all-zero slots from Initial stay.
            if (c.Count > 0) o.colors = c;
            o.Normalize();
            return o;
        }

        internal int TypeOf(int assetId)
        {
            MetaManager m = MetaManager.instance;
            if (m == null || assetId < 0 || assetId >= m.cosmeticAssets.Count || m.cosmeticAssets[assetId] == null) return -1;
            return (int)m.cosmeticAssets[assetId].type;
        }

        // Equip or remove one item, the way the wardrobe's own button
        // does it: a single-slot type takes the item with it and puts
        // that type back at its default colour.
        internal void Toggle(int assetId)
        {
            // An item already worn is only taken off. Colours are left as they are.
            if (cosmetics.Remove(assetId)) return;

            MetaManager m = MetaManager.instance;
            if (m == null || assetId < 0 || assetId >= m.cosmeticAssets.Count) return;

            CosmeticAsset a = m.cosmeticAssets[assetId];
            foreach (CosmeticAsset gone in m.GetCosmeticsToUnequip(cosmetics, a))
                cosmetics.Remove(m.cosmeticAssets.IndexOf(gone));
            cosmetics.Add(assetId);

            int t = (int)a.type;
            CosmeticTypeAsset ct = t < m.cosmeticTypeAssets.Count ? m.cosmeticTypeAssets[t] : null;
            // The colour reset applies only to single-slot types, and only when the type has a
            // slot in colors.
            if (ct != null && !ct.canEquipMultiple && a.defaultColor != null && t < colors.Count)
            {
                int ci = m.colors.IndexOf(a.defaultColor);
                if (ci >= 0) colors[t] = ci;
            }
        }
    }

    // What the file holds: the fit being worn and the presets.
    [Serializable]
    internal class OutfitFile
    {
        public Outfit current = new Outfit();
        public List<IntList> cosmeticPresets = new List<IntList>();
        public List<IntList> colorPresets = new List<IntList>();
    }

    internal static class OutfitStore
    {
        /// <summary>
        /// Init pads both preset lists up to this count. Extra entries read from the file are kept.
        /// </summary>
        internal const int PresetSlots = 28;

        internal static string Dir { get; private set; }
        static string _path;
        static OutfitFile _file = new OutfitFile();

        internal static Outfit Current { get { return _file.current; } }
        internal static OutfitFile File_ { get { return _file; } }
        // Bumped on every change, so readers can tell the file changed.
        internal static int Version { get; private set; }

        internal static void Init(string dir, string oldDir)
        {
            Directory.CreateDirectory(dir);
            Dir = dir;
            _path = Path.Combine(dir, "outfits.txt");
            try
            {
                string text = File.Exists(_path) ? File.ReadAllText(_path) : null;
                OutfitFile f = OutfitText.ReadOutfit(text);
                // The unreadable file is copied aside, overwriting any earlier copy. The next Save
                // replaces the main file and copies it over the .bak.
                if (f == null && text != null)
                {
                    string kept = _path + ".unreadable";
                    File.Copy(_path, kept, true);
                    Plugin.Log.LogWarning("Outfit file could not be read, kept a copy as " + kept);
                }
                if (f == null) f = OutfitText.ReadOutfit(ReadIf(_path + ".bak"));
                if (f != null) _file = f;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Outfit file: " + e.Message); _file = new OutfitFile(); }
            // ReadOutfit always gives a current fit, so this catches a file with no usable
            // "colors" line.
            if (_file.current == null || _file.current.colors.Count == 0) _file.current = Outfit.Initial();
            while (_file.cosmeticPresets.Count < PresetSlots) _file.cosmeticPresets.Add(new IntList());
            while (_file.colorPresets.Count < PresetSlots) _file.colorPresets.Add(new IntList());
        }

        /// <summary>
        /// Version is bumped even when the save then fails.
        /// </summary>
        internal static void Changed() { Version++; Save(); }
        static string ReadIf(string path) { return File.Exists(path) ? File.ReadAllText(path) : null; }

        internal static void Save()
        {
            try
            {
                // The full text goes to .tmp first, so a failure while writing it leaves the main
                // file untouched. The old file then becomes .bak before the copy over it.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, OutfitText.Write(_file));
                if (File.Exists(_path)) File.Copy(_path, _path + ".bak", true);
                File.Copy(tmp, _path, true);
                File.Delete(tmp);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Outfit save: " + e.Message); }
        }
    }

    // The one place a value becomes text, so a German comma or a Persian digit
    // cannot sneak in later: the file would then only ever parse on the machine
    // that wrote it. InvariantCulture and ASCII digits on both sides.
    internal static class OutfitText
    {
        internal static string Join(IEnumerable<int> v)
        {
            return string.Join(",", v.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        internal static List<int> Ints(string s)
        {
            List<int> r = new List<int>();
            if (string.IsNullOrWhiteSpace(s)) return r;
            foreach (string p in s.Split(','))
            {
                int n;
                // Pieces that do not parse are dropped, so "1,x,3" gives [1,3] and later values
                // shift left.
                if (int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) r.Add(n);
            }
            return r;
        }

        // key=value per line, and nothing else. A line with no '=' is skipped
        // rather than taken as a value, so a hand-edited file loses the line
        // and keeps going.
        static IEnumerable<KeyValuePair<string, string>> Lines(string text)
        {
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            foreach (string line in lines)
            {
                int i = line.IndexOf('=');
                // The key must be non-empty and is trimmed. The value is kept untrimmed, and Ints
                // trims each piece itself.
                if (i > 0) yield return new KeyValuePair<string, string>(line.Substring(0, i).Trim(), line.Substring(i + 1));
            }
        }

        static void Put(StringBuilder b, string key, IEnumerable<int> v) { b.Append(key).Append('=').Append(Join(v)).Append('\n'); }
        static void PutPresets(StringBuilder b, string key, List<IntList> l)
        { foreach (IntList p in l) Put(b, key, p.v); }

        internal static string Write(OutfitFile f)
        {
            StringBuilder b = new StringBuilder("petoutfit=1\n");
            // Newlines are replaced so the name cannot spill onto a line of its own and be read as
            // another key.
            b.Append("name=").Append((f.current.name ?? "").Replace("\n", " ")).Append('\n');
            Put(b, "cosmetics", f.current.cosmetics);
            Put(b, "colors", f.current.colors);
            PutPresets(b, "cp", f.cosmeticPresets);
            PutPresets(b, "kp", f.colorPresets);
            return b.ToString();
        }

        // null when the text is not ours, so the caller can tell "no file"
        // from a file that did parse.
        internal static OutfitFile ReadOutfit(string text)
        {
            // Only the header's presence is checked. The value after "petoutfit=" is not read.
            if (text == null || !text.TrimStart().StartsWith("petoutfit=")) return null;
            OutfitFile r = new OutfitFile();
            foreach (KeyValuePair<string, string> kv in Lines(text))
                switch (kv.Key)
                {
                    case "name": r.current.name = kv.Value; break;
                    case "cosmetics": r.current.cosmetics = Ints(kv.Value); break;
                    case "colors": r.current.colors = Ints(kv.Value); break;
                    // Presets are added in line order, so a line's position in the file sets its
                    // slot index.
                    case "cp": r.cosmeticPresets.Add(new IntList { v = Ints(kv.Value) }); break;
                    case "kp": r.colorPresets.Add(new IntList { v = Ints(kv.Value) }); break;
                }
            return r;
        }

        internal static string Write(PlayerBackup backup)
        {
            StringBuilder b = new StringBuilder("petbackup=1\n");
            Put(b, "equipped", backup.equipped);
            Put(b, "colors", backup.colors);
            b.Append("folder=").Append((backup.cacheFolder ?? "").Replace("\n", " ")).Append('\n');
            PutPresets(b, "cp", backup.cosmeticPresets);
            PutPresets(b, "kp", backup.colorPresets);
            return b.ToString();
        }

        // null for any text that is not a backup, and for one without a
        // non-empty "colors" line, so the caller never restores from it.
        internal static PlayerBackup ReadBackup(string text)
        {
            if (text == null || !text.TrimStart().StartsWith("petbackup=")) return null;
            PlayerBackup r = new PlayerBackup();
            bool haveColors = false;
            foreach (KeyValuePair<string, string> kv in Lines(text))
                switch (kv.Key)
                {
                    case "equipped": r.equipped = Ints(kv.Value); break;
                    case "colors": r.colors = Ints(kv.Value); haveColors = true; break;
                    case "folder": r.cacheFolder = kv.Value; break;
                    case "cp": r.cosmeticPresets.Add(new IntList { v = Ints(kv.Value) }); break;
                    case "kp": r.colorPresets.Add(new IntList { v = Ints(kv.Value) });
                        break;
                }
            // A "colors=" line with nothing parsable counts the same as no line at all.
            return haveColors && r.colors.Count > 0 ? r : null;
        }
    }
}
