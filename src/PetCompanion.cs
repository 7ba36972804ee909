/*
 * Records the default Windows microphone as 16 kHz 16-bit mono PCM and wraps the clip in a WAV
 * container. It also parses JSON text into nested dictionaries, lists, strings, doubles, booleans
 * and nulls. Finally, it lists pet body models in a folder and instantiates them, building a
 * procedural cat when a model is missing or fails to load. MicRec holds a native recording handle
 * between Start and Stop and needs Pump to be called regularly in between. Models.Init must set
 * the folder before the listing, path and loading helpers can find any files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace PetCompanion
{
    // Windows waveIn microphone recorder (16 kHz mono) → WAV.
    internal sealed class MicRec
    {
        /// <summary>
        /// At 16-bit mono, 16000 samples per second are 32000 bytes per second, so each 3200-byte
        /// buffer holds 100 ms and the four buffers hold 400 ms between polls.
        /// </summary>
        private const int Rate = 16000, Buffers = 4, BufBytes = 3200;
        /// <summary>
        /// Laid out field for field like the winmm WAVEFORMATEX structure; Size is the count of
        /// extra format bytes, which is zero for plain PCM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct WaveFormat { public ushort Tag, Channels; public uint SamplesPerSec, AvgBytesPerSec; public ushort BlockAlign, BitsPerSample, Size; }
        /// <summary>
        /// Mirrors the winmm WAVEHDR structure, so it can be copied to and from native memory that
        /// the driver reads and writes while recording.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct WaveHdr { public IntPtr Data; public uint BufferLength, BytesRecorded; public IntPtr User; public uint Flags, Loops; public IntPtr Next, Reserved; }
        [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr h, int device, ref WaveFormat fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr h);

        /// <summary>
        /// Native recording handle; non-zero means a session is open, and both Running and the
        /// early returns in Pump and Stop test it.
        /// </summary>
        private IntPtr _h;
        private readonly IntPtr[] _hdr = new IntPtr[Buffers];
        private readonly IntPtr[] _buf = new IntPtr[Buffers];
        private readonly MemoryStream _pcm = new MemoryStream();
        internal bool Running => _h != IntPtr.Zero;
        /// <summary>
        /// Bytes captured so far divided by 32000 bytes per second, e.g. 64000 bytes read as 2.0
        /// seconds.
        /// </summary>
        internal float Seconds => _pcm.Length / (float)(Rate * 2);

        /// <summary>
        /// Opens the device, queues every buffer and starts capture; returns null on success or an
        /// English error message.
        /// </summary>
        internal string Start()
        {
            _pcm.SetLength(0);
            WaveFormat fmt = new WaveFormat { Tag = 1, Channels = 1, SamplesPerSec = Rate, AvgBytesPerSec = Rate * 2, BlockAlign = 2, BitsPerSample = 16, Size = 0 };
            // Device -1 selects the system default input, and flags 0 register no callback, so
            // completed buffers are found only by polling in Pump.
            int ret = waveInOpen(out _h, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
            if (ret != 0) { _h = IntPtr.Zero; return "microphone open failed (winmm error " + ret + ")"; }
            int hsz = Marshal.SizeOf(typeof(WaveHdr));
            for (int i = 0; i < Buffers; i++)
            {
                _buf[i] = Marshal.AllocHGlobal(BufBytes);
                _hdr[i] = Marshal.AllocHGlobal(hsz);
                // Each header points at its own unmanaged buffer; the headers and buffers live in
                // unmanaged memory because the driver keeps writing to them after these calls
                // return.
                Marshal.StructureToPtr(new WaveHdr { Data = _buf[i], BufferLength = BufBytes }, _hdr[i], false);
                waveInPrepareHeader(_h, _hdr[i], hsz);
                waveInAddBuffer(_h, _hdr[i], hsz);
            }
            // Capture begins only here, after all four buffers are already queued.
            ret = waveInStart(_h);
            if (ret != 0) return "microphone start failed (winmm error " + ret + ")";
            return null;
        }

        // Drain completed buffers into the PCM stream and, unless told not to, requeue them.
        internal void Pump(bool requeue = true)
        {
            // Before Start or after Stop there are no headers to read.
            if (_h == IntPtr.Zero) return;
            int hsz = Marshal.SizeOf(typeof(WaveHdr));
            for (int i = 0; i < Buffers; i++)
            {
                WaveHdr w = (WaveHdr)Marshal.PtrToStructure(_hdr[i], typeof(WaveHdr));
                // Bit 1 of Flags is the driver's done flag; a done buffer with no recorded bytes
                // is left alone.
                if ((w.Flags & 1) != 0 && w.BytesRecorded > 0)
                {
                    byte[] tmp = new byte[w.BytesRecorded];
                    Marshal.Copy(_buf[i], tmp, 0, tmp.Length);
                    _pcm.Write(tmp, 0, tmp.Length);
                    // Only the done bit is cleared, so the header keeps its prepared state and can
                    // be queued again without being prepared once more.
                    w.Flags &= ~1u; w.BytesRecorded = 0;
                    Marshal.StructureToPtr(w, _hdr[i], false);
                    // Without requeueing, the driver runs out of buffers once all four are filled.
                    if (requeue) waveInAddBuffer(_h, _hdr[i], hsz);
                }
            }
        }

        // Stop recording; returns the clip as WAV bytes (null if too short).
        internal byte[] Stop()
        {
            // Stop without a running session returns null and changes nothing.
            if (_h == IntPtr.Zero) return null;
            // The first Pump keeps buffers that were already complete. waveInReset then returns
            // the partly filled ones as done, and the second Pump collects that tail without queueing
            // them again, so none is left with the driver when they are unprepared and freed.
            Pump();
            int hsz = Marshal.SizeOf(typeof(WaveHdr));
            waveInReset(_h); // flushes the queued buffers as done
            Pump(false);
            for (int i = 0; i < Buffers; i++)
            {
                waveInUnprepareHeader(_h, _hdr[i], hsz);
                Marshal.FreeHGlobal(_hdr[i]);
                Marshal.FreeHGlobal(_buf[i]);
            }
            waveInClose(_h);
            _h = IntPtr.Zero;
            // Rate / 2 is 8000 bytes, i.e. 4000 samples or a quarter second; shorter clips return
            // null, and the stream is emptied in both cases.
            byte[] result = _pcm.Length >= Rate / 2 ? Wav(_pcm.ToArray()) : null;
            _pcm.SetLength(0);
            return result;
        }

        /// <summary>
        /// Builds the standard 44-byte RIFF/WAVE header followed by the raw samples; BinaryWriter
        /// writes integers little-endian as WAV requires.
        /// </summary>
        private static byte[] Wav(byte[] pcm)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // The RIFF size counts everything after this field: 36 header bytes plus the data,
                // so a one-second clip of 32000 bytes gives 32036 and a 32044-byte file.
                bw.Write(new[] { 'R', 'I', 'F', 'F' }); bw.Write(36 + pcm.Length);
                bw.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); bw.Write(16);
                // Format 1 is PCM, then one channel, sample rate, 32000 bytes per second, 2-byte
                // block align and 16 bits per sample.
                bw.Write((short)1); bw.Write((short)1); bw.Write(Rate); bw.Write(Rate * 2); bw.Write((short)2); bw.Write((short)16);
                bw.Write(new[] { 'd', 'a', 't', 'a' }); bw.Write(pcm.Length); bw.Write(pcm);
                return ms.ToArray();
            }
        }
    }

    // Minimal JSON reader without extra dependencies.
    internal sealed class MiniJson
    {
        private readonly string _s;
        /// <summary>
        /// Read position into the text, shared by all the recursive helpers, each of which advances
        /// it past what it consumed.
        /// </summary>
        private int _i;
        private MiniJson(string s) { _s = s; }

        /// <summary>
        /// Returns a Dictionary&lt;string, object&gt;, a List&lt;object&gt;, a string, a double, a
        /// bool or null; any text after the first value is ignored.
        /// </summary>
        internal static object Parse(string s)
        {
            MiniJson p = new MiniJson(s);
            return p.Value();
        }

        private void Ws() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }

        /// <summary>
        /// The first non-blank character picks the parser; anything other than an object, array or
        /// string start is read as a bare literal.
        /// </summary>
        private object Value()
        {
            Ws();
            if (_i >= _s.Length) throw new FormatException("unexpected end of JSON");
            char c = _s[_i];
            if (c == '{') return Obj();
            if (c == '[') return Arr();
            if (c == '"') return Str();
            return Lit();
        }

        /// <summary>
        /// Duplicate keys keep the last value because assignment overwrites.
        /// </summary>
        private Dictionary<string, object> Obj()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            _i++; Ws();
            if (_s[_i] == '}') { _i++; return d; }
            while (true)
            {
                Ws();
                string key = Str();
                // Steps over one character after the key, which is taken to be the colon.
                Ws(); _i++; // ':'
                d[key] = Value();
                Ws();
                // Reads and consumes the separator; any character other than the closing brace,
                // normally a comma, continues to the next key.
                if (_s[_i++] == '}') break;
            }
            return d;
        }

        private List<object> Arr()
        {
            List<object> l = new List<object>();
            _i++; Ws();
            if (_s[_i] == ']') { _i++; return l; }
            while (true)
            {
                l.Add(Value());
                Ws();
                // As in Obj, the consumed character ends the array only when it is a closing
                // bracket.
                if (_s[_i++] == ']') break;
            }
            return l;
        }

        /// <summary>
        /// Called with the read position on the opening quote; returns the unescaped text and
        /// leaves the position just past the closing quote.
        /// </summary>
        private string Str()
        {
            StringBuilder sb = new StringBuilder();
            _i++; // opening quote
            while (_s[_i] != '"')
            {
                char c = _s[_i++];
                if (c == '\\')
                {
                    char e = _s[_i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(_s.Substring(_i, 4), 16)); _i += 4; break;
                        // Covers \", \\ and \/ by keeping the escaped character itself.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            _i++; // closing quote
            return sb.ToString();
        }

        /// <summary>
        /// Takes everything up to a comma, closing bracket or whitespace; numbers always come back
        /// as double and are parsed with the invariant culture, so 1.5 reads the same in any
        /// locale.
        /// </summary>
        private object Lit()
        {
            int start = _i;
            while (_i < _s.Length && ",}] \t\r\n".IndexOf(_s[_i]) < 0) _i++;
            string t = _s.Substring(start, _i - start);
            if (t == "true") return true;
            if (t == "false") return false;
            if (t == "null") return null;
            return double.Parse(t, CultureInfo.InvariantCulture);
        }
    }

    // Pet body models: the procedural chibi (generated from primitives) by default, or
    // AssetBundles found in the models folder.
    internal static class Models
    {
        /// <summary>
        /// Loaded prefabs by requested name; the bundles behind them stay loaded so the prefabs
        /// remain usable.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names that failed once are not tried again while the process runs.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static string _dir;
        private static Transform _holder;
        internal const string DefaultName = "Default";
        internal const string PlayerName = "Player";
        internal const string HumanoidName = "Humanoid";
        internal static string Folder => _dir;

        // Persistent scene object that survives scene loads.
        internal static Transform Holder
        {
            get
            {
                // Unity's null check also holds after the holder object has been destroyed, so a
                // new one is made in that case.
                if (_holder == null)
                {
                    GameObject go = new GameObject("PetCompanion_Holder");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _holder = go.transform;
                }
                return _holder;
            }
        }

        internal static bool IsHumanoid(string name) { return string.Equals(name, HumanoidName, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Counts .vrm, .glb and .pmx files as playable character files; IsPmx singles out the one
        /// format that may also live in subfolders.
        /// </summary>
        internal static bool IsVrm(string name) { return name != null && (name.EndsWith(".vrm", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".pmx", StringComparison.OrdinalIgnoreCase)); }
        internal static bool IsPmx(string name) { return name?.EndsWith(".pmx", StringComparison.OrdinalIgnoreCase) ?? false; }

        // Absolute path of a model file inside the models folder; null for anything else/unsafe.
        internal static string VrmPath(string name)
        {
            // Returns null before Init or for names without a model extension.
            if (_dir == null || !IsVrm(name)) return null;
            try
            {
                // Ending the root with a separator keeps a sibling folder whose name merely starts
                // with the same text from passing the prefix test below.
                string root = Path.GetFullPath(_dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Only .pmx names may carry subfolders: "a/b.pmx" resolves to root\a\b.pmx, while
                // other formats keep just the file name, so any directories in them are dropped.
                string full = IsPmx(name) ? Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar))) : Path.Combine(root, Path.GetFileName(name));
                // A path such as "../x.pmx" resolves outside the root, fails the prefix test and
                // gives null, as does a file that does not exist.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
            }
            catch (Exception) { return null; }
        }
        internal static bool IsPlayerBody(string name) { return string.Equals(name, PlayerName, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Creates the folder if needed, so the later file scans have a directory to read.
        /// </summary>
        internal static void Init(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(_dir);
        }

        // Player and Default first, then every .bundle and .pet file directly in the folder.
        internal static List<string> List()
        {
            List<string> names = new List<string> { PlayerName, DefaultName };
            try
            {
                // A name present as both .bundle and .pet appears once; GetPrefab then loads
                // whichever matching file the directory scan returns first.
                names.AddRange(Directory.GetFiles(_dir).Where(f => f.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".pet", StringComparison.OrdinalIgnoreCase)).Select(f => Path.GetFileNameWithoutExtension(f)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Model scan failed: " + ex.Message); }
            return names;
        }

        // Playable characters: VRM/GLB/PMX files directly in the folder plus .pmx models in
        // subfolders (preview folders excluded).
        internal static List<string> VrmList()
        {
            List<string> names = new List<string>();
            try
            {
                names.AddRange(Directory.GetFiles(_dir).Where(f => IsVrm(f)).Select(f => Path.GetFileName(f)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
                // With root C:\m, the file C:\m\a\b.pmx has a separator after the first character
                // past the root, so it is kept and listed as "a/b.pmx", while C:\m\b.pmx has none
                // and is skipped.
                string root = Path.GetFullPath(_dir);
                // Subfolder .pmx files (those at the top were listed above) are listed relative to
                // the folder with '/' separators, the form VrmPath converts back. Any path through a
                // "previews" folder is skipped.
                names.AddRange(Directory.GetFiles(_dir, "*.pmx", SearchOption.AllDirectories).Select(f => Path.GetFullPath(f)).Where(f => f.Length > root.Length + 1 && f.IndexOf(Path.DirectorySeparatorChar, root.Length + 1) > 0 && f.IndexOf(Path.DirectorySeparatorChar + "previews" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) < 0).Select(f => f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace(Path.DirectorySeparatorChar, '/')).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Character scan failed: " + ex.Message); }
            return names;
        }

        /// <summary>
        /// Display name: null, empty or Default map to the localized default label, model files
        /// take their title from VrmInfo, and other names are shown as given.
        /// </summary>
        internal static string Shown(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase)) return Lang.U("default");
            if (!IsVrm(name)) return name;
            return VrmInfo.Of(name).Title;
        }

        // Instantiates the selected model. Falls back to the procedural default on any failure.
        internal static GameObject Create(string name)
        {
            // Null, empty or Default names go straight to the procedural model without touching
            // the file system.
            if (!string.IsNullOrEmpty(name) && !name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase))
            {
                GameObject prefab = GetPrefab(name);
                if (prefab != null)
                {
                    GameObject inst = UnityEngine.Object.Instantiate(prefab);
                    // Activated in case the prefab was stored inactive; Sanitize then works on the
                    // fresh copy, leaving the cached prefab untouched.
                    inst.SetActive(true);
                    Sanitize(inst);
                    return inst;
                }
            }
            return BuildDefault();
        }

        private static GameObject GetPrefab(string name)
        {
            GameObject p;
            // The cache is checked before the failure list, so a loaded model is reused on every
            // call.
            if (Cache.TryGetValue(name, out p)) return p;
            if (Failed.Contains(name)) return null;
            try
            {
                string file = Directory.GetFiles(_dir)
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase) && (f.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".pet", StringComparison.OrdinalIgnoreCase)))
                    ?? throw new FileNotFoundException(name);
                AssetBundle bundle = AssetBundle.LoadFromFile(file);
                if (bundle == null) throw new InvalidDataException("not a valid AssetBundle for this Unity version");
                GameObject[] assets = bundle.LoadAllAssets<GameObject>();
                // A prefab named "pet" wins; otherwise the first GameObject in the bundle is used.
                GameObject prefab = assets.FirstOrDefault(g => g.name.Equals("pet", StringComparison.OrdinalIgnoreCase)) ?? assets.FirstOrDefault();
                // A bundle with no prefab is unloaded with its assets before failing, since
                // nothing from it is cached.
                if (prefab == null) { bundle.Unload(true); throw new InvalidDataException("bundle contains no prefab"); }
                Cache[name] = prefab;
                Plugin.Log.LogInfo("Loaded pet model " + name + " (" + prefab.name + ")");
                return prefab;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file, marks the name failed, logs it and shows
                // the user a localized notice once.
                Failed.Add(name);
                Plugin.Log.LogWarning("Pet model " + name + ": " + ex.Message);
                Plugin.Notify(Lang.U("loadfail", name));
                return null;
            }
        }

        // Strip colliders, rigidbodies, cameras and audio listeners a mod model may carry.
        private static void Sanitize(GameObject go)
        {
            // Destroy takes effect at the end of the frame, so these components are still attached
            // during the frame that Create returns in.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(r);
            foreach (Camera cam in go.GetComponentsInChildren<Camera>(true)) UnityEngine.Object.Destroy(cam);
            foreach (AudioListener al in go.GetComponentsInChildren<AudioListener>(true)) UnityEngine.Object.Destroy(al);
        }

        /// <summary>
        /// Creates one primitive under parent with local position, scale and a flat color.
        /// </summary>
        private static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Color color)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            // The primitive's own collider is removed so the pet parts never block or collide.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            // Reading material gives this renderer its own material copy, so coloring one part
            // does not recolor the others.
            g.GetComponent<Renderer>().material.color = color;
            return g;
        }

        // Procedural chibi cat built from primitives.
        private static GameObject BuildDefault()
        {
            GameObject root = new GameObject("Pet_Default");
            GameObject body = new GameObject("body");
            body.transform.SetParent(root.transform, false);
            // Every part below is placed inside this 1.8x scaled node, so the body sphere centered
            // at 0.22 ends up about 0.40 above the root.
            body.transform.localScale = Vector3.one * 1.8f;

            Color fur = new Color(1f, 0.78f, 0.45f);
            Part(body.transform, PrimitiveType.Sphere, new Vector3(0f, 0.22f, 0f), new Vector3(0.36f, 0.32f, 0.36f), fur);                  // body
            Part(body.transform, PrimitiveType.Sphere, new Vector3(-0.09f, 0.26f, 0.15f), new Vector3(0.07f, 0.07f, 0.07f), Color.black);   // eyes
            Part(body.transform, PrimitiveType.Sphere, new Vector3(0.09f, 0.26f, 0.15f), new Vector3(0.07f, 0.07f, 0.07f), Color.black);
            Part(body.transform, PrimitiveType.Sphere, new Vector3(-0.12f, 0.42f, 0f), new Vector3(0.10f, 0.14f, 0.06f), fur); // ears
            Part(body.transform, PrimitiveType.Sphere, new Vector3(0.12f, 0.42f, 0f), new Vector3(0.10f, 0.14f, 0.06f), fur);
            Part(body.transform, PrimitiveType.Sphere, new Vector3(0f, 0.20f, -0.19f), new Vector3(0.08f, 0.08f, 0.08f), Color.white);      // tail tip

            // Soft glow so it reads as "magic pet" in the dark rooms.
            GameObject lg = new GameObject("glow");
            // The light hangs from the root, not the scaled body, so its 0.8 height and 3.5 range
            // are unscaled.
            lg.transform.SetParent(root.transform, false);
            lg.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            Light light = lg.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 3.5f;
            light.intensity = 0.8f;
            light.color = new Color(1f, 0.85f, 0.6f);
            light.shadows = LightShadows.None;

            return root;
        }
    }
}
