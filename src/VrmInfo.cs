using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PetCompanion
{
    // VrmInfo.cs - reads what a model file says about itself: its name, its author, its licence and its picture.
    //
    // A VRM file starts with a JSON section that describes the model, followed by a BIN section
    // that holds its pictures. A pmx file carries its name at the front.
    //
    // The picture is looked for first in the models folder's previews folder, then inside the file.
    internal sealed class VrmInfo
    {
        private static readonly Dictionary<string, VrmInfo> Cache =
            new Dictionary<string, VrmInfo>(StringComparer.OrdinalIgnoreCase);

        internal string Title;
        internal string Author;
        internal string Licence;

        private Texture2D _pic;
        private bool _picTried;

        // Where things are kept, remembered once we have read the file.
        private Dictionary<string, object> _root;
        /// <summary>
        /// This is the absolute file offset of the BIN data. It stays 0 when there is no BIN
        /// section, which turns off the embedded picture.
        /// </summary>
        private long _bin;

        internal static VrmInfo Of(string file)
        {
            VrmInfo info;
            // Failed reads are cached too, so a broken file is logged only once.
            if (Cache.TryGetValue(file, out info)) return info;
            info = new VrmInfo { Title = Path.GetFileNameWithoutExtension(file) };
            try
            {
                string vrm = Models.VrmPath(file);
                if (vrm != null && Models.IsPmx(file)) info.ReadPmx(vrm);
                else if (vrm != null) info.Read(vrm);
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("VRM: could not read the name of " + file + ": " + e.Message);
            }
            Cache[file] = info;
            return info;
        }

        private void Read(string path)
        {
            using (FileStream f = File.OpenRead(path))
            {
                byte[] head = new byte[20];
                if (f.Read(head, 0, 20) < 20) return;
                // "glTF" magic, version, byte length, then the length of the JSON section
                // and what kind of section it is ("JSON" is 0x4E4F534A)
                if (BitConverter.ToUInt32(head, 0) != 0x46546C67u || BitConverter.ToUInt32(head, 16) != 0x4E4F534Au) return;
                int jsonLen = BitConverter.ToInt32(head, 12);
                // The length is checked before allocating. A bad or oversized length leaves the
                // title as the file name.
                if (jsonLen <= 0 || jsonLen > 64 * 1024 * 1024) return;

                byte[] jsonBytes = new byte[jsonLen];
                int got = 0;
                // Read may return fewer bytes than asked. A file that ends early leaves _root
                // null, so no embedded picture is tried.
                while (got < jsonLen)
                {
                    int n = f.Read(jsonBytes, got, jsonLen - got);
                    if (n <= 0) return;
                    got += n;
                }
                _root = MiniJson.Parse(Encoding.UTF8.GetString(jsonBytes)) as Dictionary<string, object>;
                Meta(_root);

                // After the JSON section comes the BIN section that holds the pictures.
                byte[] next = new byte[8];
                // The BIN data starts after the 12-byte file header, the 8-byte JSON chunk header,
                // the JSON itself and the 8-byte BIN chunk header, so a jsonLen of 1000 puts it at
                // 1028. 0x004E4942 is the chunk type "BIN".
                if (f.Read(next, 0, 8) == 8 && BitConverter.ToUInt32(next, 4) == 0x004E4942u)
                    _bin = 20L + jsonLen + 8L;
            }
        }

        private void Meta(Dictionary<string, object> json)
        {
            Dictionary<string, object> ext = Jx.O(json, "extensions");
            Dictionary<string, object> v1 = Jx.O(Jx.O(ext, "VRMC_vrm"), "meta");
            Dictionary<string, object> v0 = Jx.O(Jx.O(ext, "VRM"), "meta");

            // VRM 1.0 meta wins when both kinds are present.
            if (v1 != null)
            {
                Title = Pick(Jx.S(v1, "name"), Title);
                List<string> names = new List<string>();
                foreach (object a in Jx.A(v1, "authors"))
                {
                    string s = a as string;
                    if (s != null && s.Trim().Length > 0) names.Add(s.Trim());
                }
                // Author becomes null rather than an empty string when no usable name exists.
                Author = names.Count > 0 ? string.Join(", ", names.ToArray()) : null;
                Licence = Pick(Jx.S(v1, "licenseUrl"), null);
            }
            else if (v0 != null)
            {
                Title = Pick(Jx.S(v0, "title"), Title);
                Author = Pick(Jx.S(v0, "author"), null);
                // The licence name is preferred, and the other-licence URL is used only without
                // it.
                Licence = Pick(Jx.S(v0, "licenseName"), Pick(Jx.S(v0, "otherLicenseUrl"), null));
            }
        }

        private static string Pick(string v, string fallback)
        {
            // Whitespace-only values count as missing. Kept values are trimmed.
            return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
        }

        // A pmx carries its name at the front, in its own two languages.
        private void ReadPmx(string path)
        {
            byte[] head = new byte[65536];
            using (FileStream f = File.OpenRead(path))
            {
                int n = f.Read(head, 0, head.Length);
                // The buffer is cut to the bytes actually read, which may be fewer than 64 KiB.
                Array.Resize(ref head, n);
            }
            PmxFile p = PmxFile.ParseInfo(head);
            // Order is name, then English name, then file name.
            Title = Pick(p.Name, Pick(p.NameEn, Title));
        }

        // The little picture that goes with the model, if it has one.
        internal Texture2D Preview(string file)
        {
            // The picture is attempted only once per instance, even when nothing was found.
            // Through Cache, that means once per file.
            if (_picTried) return _pic;
            _picTried = true;

            // 1. The previews folder, named after the file.
            try
            {
                string dir = Models.Folder == null ? null : Path.Combine(Models.Folder, "previews");
                // A pmx is keyed by the folder the model sits in, not by its file name.
                string inFolder = Models.IsPmx(file) ? Path.GetFileName(Path.GetDirectoryName(file) ?? "") : "";
                // A pmx directly at a path root has no folder name and falls back to its file
                // name.
                string key = inFolder.Length > 0 ? inFolder : Path.GetFileNameWithoutExtension(file);
                foreach (string ext in new[] { ".png", ".jpg", ".jpeg" })
                {
                    string p = dir == null ? null : Path.Combine(dir, key + ext);
                    if (p == null || !File.Exists(p)) continue;
                    // 2x2 is only a starting size, because LoadImage resizes the texture. Failed
                    // textures are destroyed so they don't linger.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (t.LoadImage(File.ReadAllBytes(p))) { _pic = t; break; }
                    UnityEngine.Object.Destroy(t);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("VRM: could not load the picture of " + file + ": " + e.Message);
            }
            if (_pic == null && !Models.IsPmx(file))
            {
                // 2. The one inside the file itself, where there is one.
                try
                {
                    byte[] img = Embedded(Models.VrmPath(file));
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (img != null && t.LoadImage(img)) _pic = t;
                    else UnityEngine.Object.Destroy(t);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogInfo("VRM: could not read the picture inside " + file + ": " + e.Message);
                }
            }
            return _pic;
        }

        private byte[] Embedded(string path)
        {
            // This needs Read to have stored the JSON and found the BIN section.
            if (_root == null || _bin <= 0) return null;
            Dictionary<string, object> ext = Jx.O(_root, "extensions");
            // VRM 1.0 names the picture in thumbnailImage; VRM 0.x points to a texture instead.
            int img = Jx.I(Jx.O(Jx.O(ext, "VRMC_vrm"), "meta"), "thumbnailImage", -1);
            if (img < 0)
            {
                int tex = Jx.I(Jx.O(Jx.O(ext, "VRM"), "meta"), "texture", -1);
                img = tex < 0 ? -1 : Jx.I(Jx.At(Jx.A(_root, "textures"), tex), "source", -1);
            }
            Dictionary<string, object> view = img < 0 ? null
                : Jx.At(Jx.A(_root, "bufferViews"), Jx.I(Jx.At(Jx.A(_root, "images"), img), "bufferView", -1));
            int len = Jx.I(view, "byteLength", 0);
            // Embedded pictures are capped at 16 MiB before allocating.
            if (view == null || len <= 0 || len > 16 * 1024 * 1024) return null;

            using (FileStream f = File.OpenRead(path))
            {
                // byteOffset counts from the start of the BIN data, not the file.
                f.Seek(_bin + Jx.I(view, "byteOffset", 0), SeekOrigin.Begin);
                byte[] buf = new byte[len];
                int got = 0;
                while (got < len)
                {
                    int n = f.Read(buf, got, len - got);
                    if (n <= 0) return null;
                    got += n;
                }
                return buf;
            }
        }
    }
}
