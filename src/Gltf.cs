// A .vrm or .glb avatar, read by the mod itself, because Unity has no loader for these formats. We read the file here (the JSON part, the
// binary part, materials, textures and blend shapes) and build Unity objects from it.
//
// Material modes. Every material declares an alpha mode, and its texture shows whether anything in it is actually see-through. Where the
// declaration says the surface is cut out or blended but the texture is almost entirely solid, the surface is drawn opaque.
//
// Where the picture comes from. The game's own decoder is tried first. PngReader is the fallback for any PNG that decoder refuses.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PetCompanion
{
    internal sealed class Gltf
    {
        /// <summary>
        /// Set from the JSON chunk. If there are several, the last one wins.
        /// </summary>
        internal Dictionary<string, object> Json;

        // Textures larger than this on either side are brought down by averaging each block of source pixels (Shrink).
        private const int MaxTexture = 1024;
        // A lit surface gets a little of its own colour back as emission, so it is not too dark in a dim room. A surface drawn with a sprite
        // shader has no lighting at all, so its colour is dimmed instead (Lift).
        private const float SelfGlow = 0.15f;
        private const float UnlitDim = 0.8f;
        // Material names that are drawn over everything else of the model (Rank).
        private static readonly string[] Overlay = new string[] {
            "lash", "brow", "eyeline", "highlight", "extra", "trans", "glass", "fx", "expression" };
        // Material names of clothes. Clothes go over the body, so they are drawn after it (Rank).
        private static readonly string[] Wear = new string[] {
            "cloth", "tops", "bottoms", "onepiece", "shoes", "wear", "costume" };
        // Built-in shaders tried first for cut-out and blended materials. If none of them is in the game, the standard shader is configured instead.
        private static readonly string[] CutoutShaders = new string[] {
            "Legacy Shaders/Transparent/Cutout/Diffuse", "Legacy Shaders/Transparent/Cutout/VertexLit", "Unlit/Transparent Cutout" };
        private static readonly string[] BlendShaders = new string[] {
            "Legacy Shaders/Transparent/Diffuse", "Unlit/Transparent" };
        // One opened document per model, so a form change does not read the whole file again. A .vrm is tens of megabytes.
        private static readonly Dictionary<string, Gltf> Opened = new Dictionary<string, Gltf>();

        /// <summary>
        /// Shared by every model.
        /// </summary>
        private static Material _baseMat;
        /// <summary>
        /// Per-document caches, keyed by the file's material, mesh and texture index.
        /// </summary>
        private readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();
        private readonly Dictionary<int, List<Prim>> _meshes = new Dictionary<int, List<Prim>>();
        private readonly Dictionary<int, Texture2D> _textures = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Material is the file's material index, or -1 when the primitive names none.
        /// </summary>
        internal sealed class Prim { internal Mesh Mesh; internal int Material; }

        internal static Gltf Open(string path)
        {
            Gltf g;
            // Documents are cached by path for the life of the process. A file that changes on
            // disk is not read again under the same path.
            if (Opened.TryGetValue(path, out g)) return g;
            g = new Gltf();
            g.Read(File.ReadAllBytes(path));
            Opened[path] = g;
            return g;
        }

        // ---- reading -----------------------------------------------------------------------------

        // 12-byte file header, then chunks of 4-byte length + 4-byte type: JSON (the scene and everything pointing into the rest), then the
        // binary part (the actual vertex, index and picture data). The binary part is kept as the file has it, so every accessor below is just
        // an offset into that one array.
        private byte[] _bin;
        private int _binAt;
        private void Read(byte[] d)
        {
            // 20 bytes is the 12-byte header plus one chunk header. Anything shorter cannot hold a
            // chunk.
            if (d.Length < 20 || BitConverter.ToUInt32(d, 0) != 0x46546C67) // "glTF"
                throw new InvalidDataException("not a binary glTF file (.glb or .vrm)");
            int at = 12;
            while (at + 8 <= d.Length)
            {
                int n = BitConverter.ToInt32(d, at);
                // A negative or oversized length would let the chunk run past the file, or make
                // the padded step below go backwards.
                if (n < 0 || n > d.Length - at - 8)
                    throw new InvalidDataException("glTF chunk length " + n + " runs past the end of the file");
                uint type = BitConverter.ToUInt32(d, at + 4);
                // Only the first binary chunk counts. _bin is the whole file and is not copied;
                // _binAt is where the binary data begins inside it. Every byte offset in the JSON
                // is relative to _binAt.
                if (type == 0x004E4942) { if (_bin == null) { _bin = d; _binAt = at + 8; } } // "BIN\0"
                else if (type == 0x4E4F534A) Json = MiniJson.Parse(System.Text.Encoding.UTF8.GetString(d, at + 8, n))
                    as Dictionary<string, object>;
                // Every chunk holds a whole number of 4-byte words, so the next header starts after the padded length, not the length
                // itself.
                at += 8 + ((n + 3) & ~3);
            }
            // Both chunks are required. Everything below reads through Json and _bin without
            // checking them again.
            if (Json == null || _bin == null) throw new InvalidDataException("glTF file has no JSON or no binary part");
        }

        // An accessor is a typed array inside the binary part. Components are read with their declared width; normalized values are mapped
        // into 0..1 (unsigned) or -1..1 (signed).
        internal struct Acc { internal float[] V; internal int Count; internal int Comp; }

        // MAT4 (inverse bind matrices): 16 floats per element.
        internal static int Comps(string t)
        {
            return t == "SCALAR" ? 1 : t == "VEC2" ? 2 : t == "VEC3" ? 3 : t == "VEC4" ? 4 : t == "MAT4" ? 16 :
                throw new InvalidDataException("unsupported accessor type " + t);
        }
        private static int Size(int ct)
        {
            // 5120 and 5121 are 8-bit, 5122 and 5123 are 16-bit, and every other type is 4 bytes.
            return ct == 5120 || ct == 5121 ? 1 : ct == 5122 || ct == 5123 ? 2 : 4;
        }
        private float Item(int at, int ct, bool norm)
        {
            switch (ct)
            {
                case 5126: return BitConverter.ToSingle(_bin, at);
                case 5121: return norm ? _bin[at] / 255f : _bin[at];
                // Signed normalized values are divided by 127, so the one extra negative value is
                // clamped: -128 / 127 would be about -1.008 and becomes -1.
                case 5120: return norm ? Mathf.Max((sbyte)_bin[at] / 127f, -1f) : (sbyte)_bin[at];
                case 5123: return norm ? BitConverter.ToUInt16(_bin, at) / 65535f : BitConverter.ToUInt16(_bin, at);
                case 5122: return norm ? Mathf.Max(BitConverter.ToInt16(_bin, at) / 32767f, -1f) : BitConverter.ToInt16(_bin, at);
                case 5125: return BitConverter.ToUInt32(_bin, at);
                default: throw new InvalidDataException("unsupported component type " + ct);
            }
        }
        internal Acc Accessor(int index)
        {
            Dictionary<string, object> a = Jx.At(Jx.A(Json, "accessors"), index) ?? throw new InvalidDataException("missing accessor " + index);
            int count = Jx.I(a, "count", 0), ct = Jx.I(a, "componentType", 5126), comp = Comps(Jx.S(a, "type"));
            // count * comp is checked as a long, so the array size below cannot overflow an int.
            if (count < 0 || (long)count * comp > int.MaxValue) throw new InvalidDataException("bad accessor count " + count);
            bool norm = Flag(a, "normalized");
            float[] v = new float[count * comp];
            int bv = Jx.I(a, "bufferView", -1), size = Size(ct);
            // Without a buffer view every value stays zero, and only the sparse entries below fill
            // anything in.
            if (bv >= 0)
            {
                Dictionary<string, object> b = View(bv);
                long start = (long)_binAt + Jx.I(b, "byteOffset", 0) + Jx.I(a, "byteOffset", 0);
                int stride = Jx.I(b, "byteStride", 0);
                // A stride of 0 means the data is tightly packed, so a float VEC3 then has its
                // elements 12 bytes apart.
                stride = stride == 0 ? size * comp : stride;
                // Checks the last element: start + (count - 1) * stride + width must not pass the
                // end of _bin. After this check, casting start to int loses nothing.
                Within(start, count, stride, size * comp);
                int at = (int)start;
                for (int i = 0; i < count; i++)
                    for (int k = 0; k < comp; k++) v[i * comp + k] = Item(at + i * stride + k * size, ct, norm);
            }
            Dictionary<string, object> sp = Jx.O(a, "sparse");
            if (sp != null) Sparse(sp, v, comp, ct, norm);
            return new Acc { V = v, Count = count, Comp = comp };
        }
        private void Sparse(Dictionary<string, object> sp, float[] v, int n, int ct, bool norm)
        {
            int count = Jx.I(sp, "count", 0);
            Dictionary<string, object> idx = Jx.O(sp, "indices"), val = Jx.O(sp, "values");
            int ict = Jx.I(idx, "componentType", 5125);
            // Indices and values default to buffer view 0 when none is given.
            long istart = (long)_binAt + Jx.I(View(Jx.I(idx, "bufferView", 0)), "byteOffset", 0) + Jx.I(idx, "byteOffset", 0);
            long vstart = (long)_binAt + Jx.I(View(Jx.I(val, "bufferView", 0)), "byteOffset", 0) + Jx.I(val, "byteOffset", 0);
            int size = Size(ct);
            // Sparse indices are tightly packed at their own width and read unnormalized. Values
            // use the accessor's component type and normalization, with n components per entry.
            Within(istart, count, Size(ict), Size(ict));
            Within(vstart, (long)count * n, size, size);
            int iat = (int)istart, vat = (int)vstart;
            int total = v.Length / n;
            for (int i = 0; i < count; i++)
            {
                int t = (int)Item(iat + i * Size(ict), ict, false);
                // Each index must fall inside the accessor's element count.
                if (t < 0 || t >= total) throw new InvalidDataException("sparse index " + t + " outside the accessor");
                for (int k = 0; k < n; k++) v[t * n + k] = Item(vat + (i * n + k) * size, ct, norm);
            }
        }
        // Throws unless count items of width bytes, stride bytes apart from start, all lie inside the binary part.
        private void Within(long start, long count, long stride, long width)
        {
            // A count of 0 passes whenever start is not before the binary part.
            if (start < _binAt || count < 0 || stride < 0 || width < 0
                || (count > 0 && start + (count - 1) * stride + width > _bin.Length))
                throw new InvalidDataException("data reaches outside the binary part");
        }
        private Dictionary<string, object> View(int i)
        {
            return Jx.At(Jx.A(Json, "bufferViews"), i) ?? throw new InvalidDataException("missing buffer view " + i);
        }
        internal byte[] ViewBytes(int i)
        {
            Dictionary<string, object> b = View(i);
            int length = Jx.I(b, "byteLength", 0);
            long start = (long)_binAt + Jx.I(b, "byteOffset", 0);
            Within(start, length, 1, 1);
            byte[] bytes = new byte[length];
            // Returns a copy of the view's bytes. A length of zero gives an empty array.
            Buffer.BlockCopy(_bin, (int)start, bytes, 0, bytes.Length);
            return bytes;
        }

        // ---- pictures ----------------------------------------------------------------------------

        // The game's own decoder first; PngReader for what it refuses.
        private static Texture2D Decode(byte[] bytes, int index)
        {
            // On success LoadImage resizes the 2 x 2 texture to the picture's size. A texture that
            // failed is destroyed before the next try, so none is left behind.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(tex, bytes)) return tex;
                UnityEngine.Object.DestroyImmediate(tex);
            }
            try
            {
                int w, h;
                Color32[] px = PngReader.Decode(bytes, out w, out h);
                if (px != null)
                {
                    Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    tex.SetPixels32(px);
                    tex.Apply(false);
                    Plugin.Log.LogInfo("VRM: texture " + index + " was read by the mod's own PNG reader");
                    return tex;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("VRM: the mod's own PNG reader failed on texture " + index + ": " + e.Message);
            }
            // Returns null when both decoders fail, and callers treat that as no texture.
            return null;
        }

        internal Texture2D Texture(int index)
        {
            if (index < 0) return null;
            Texture2D t;
            if (_textures.TryGetValue(index, out t)) return t;
            Texture2D tex = null;
            int source = Jx.I(Jx.At(Jx.A(Json, "textures"), index), "source", -1);
            int bv = Jx.I(Jx.At(Jx.A(Json, "images"), source), "bufferView", -1);
            // Only images stored in the binary part are loaded. An image without a buffer view
            // gives no texture.
            if (bv >= 0)
            {
                Texture2D raw = Decode(ViewBytes(bv), index);
                if (raw != null) tex = Shrink(raw);
                else Plugin.Log.LogWarning("VRM: could not decode texture " + index);
            }
            // Only successful decodes are cached, so a texture that failed is decoded again on
            // each request.
            if (tex != null) _textures[index] = tex;
            return tex;
        }

        internal static Texture2D Picture(byte[] bytes)
        {
            Texture2D raw = Decode(bytes, -1);
            return raw != null ? Shrink(raw) : null;
        }
        internal static Texture2D Picture(byte[] rgba, int w, int h)
        {
            Texture2D raw = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // RGBA32 raw data must hold w * h * 4 bytes.
            raw.LoadRawTextureData(rgba);
            raw.Apply(false);
            return Shrink(raw);
        }

        // Brings a picture down to MaxTexture by a whole factor, and gives it mipmaps.
        private static Texture2D Shrink(Texture2D raw)
        {
            int w = raw.width, h = raw.height;
            Color32[] px = raw.GetPixels32();
            // raw is destroyed here, so no caller may use the texture it passed in once this
            // returns.
            UnityEngine.Object.DestroyImmediate(raw);
            int f = 1;
            while (Mathf.Max(w, h) / f > MaxTexture) f++;
            if (f > 1)
            {
                int nw, nh;
                px = Box(px, w, h, f, out nw, out nh);
                w = nw;
                h = nh;
            }
            // The result always has mipmaps and stays readable. Clear relies on that when it reads
            // the pixels back.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.SetPixels32(px);
            tex.Apply(true);
            return tex;
        }
        // Averages each f x f block, weighting colour by alpha so clear pixels do not bleed their colour into the edges.
        private static Color32[] Box(Color32[] s, int w, int h, int f, out int nw, out int nh)
        {
            nw = Mathf.Max(1, w / f);
            nh = Mathf.Max(1, h / f);
            Color32[] d = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    float r = 0f, g = 0f, b = 0f, a = 0f;
                    for (int j = 0; j < f; j++)
                        for (int k = 0; k < f; k++)
                        {
                            // Coordinates are clamped only for a side shorter than f, where the
                            // new size is forced to 1. Otherwise the columns and rows past nw * f
                            // are dropped: a 2050-wide picture gets f = 3 and nw = 683, and its
                            // last column is never read.
                            Color32 c = s[Mathf.Min(h - 1, y * f + j) * w + Mathf.Min(w - 1, x * f + k)];
                            r += c.r * c.a;
                            g += c.g * c.a;
                            b += c.b * c.a;
                            a += c.a;
                        }
                    // Colour is the alpha-weighted mean and alpha the plain mean. One opaque red
                    // pixel among three clear ones in a 2 x 2 block gives pure red at alpha 64
                    // (255 / 4, rounded). A block with no alpha at all becomes fully clear black.
                    d[y * nw + x] = a <= 0f ? new Color32(0, 0, 0, 0)
                        : new Color32((byte)Mathf.RoundToInt(r / a), (byte)Mathf.RoundToInt(g / a), (byte)Mathf.RoundToInt(b / a),
                            (byte)Mathf.RoundToInt(a / (f * f)));
                }
            return d;
        }

        // ---- materials ---------------------------------------------------------------------------

        // Lists the game's shaders that could serve a model, once, so the log shows what was available.
        private static void Census()
        {
            if (_census) return; _census = true;
            var names = new List<string>();
            foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                string n = s.name;
                if (n.Contains("Cutout") || n.Contains("Unlit") || n.Contains("Transparent") || n.Contains("Toon")
                    || n.Contains("Sprite") || n.Contains("Standard"))
                    names.Add(n);
            }
            names.Sort();
            string list = string.Join("; ", names.ToArray());
            // The list is cut at 1200 characters to keep the log line bounded.
            Plugin.Log.LogInfo("VRM shaders in this game (" + names.Count + "): " + (list.Length > 1200 ? list.Substring(0, 1200) : list));
        }
        private static bool _census;

        // A sprite shader has no lighting, so its colour is dimmed; any other surface without emission of its own gets a little of its
        // texture or colour back as emission.
        private static void Lift(Material mat, Texture2D tex, Color col)
        {
            if (mat.shader.name == "Sprites/Default")
            { var k = mat.color; mat.color = new Color(k.r * UnlitDim, k.g * UnlitDim, k.b * UnlitDim, k.a); return; }
            // Emission that is already on comes from the file's own emissive colour, and it is
            // kept.
            if (!mat.HasProperty("_EmissionColor") || mat.IsKeywordEnabled("_EMISSION")) return;
            mat.EnableKeyword("_EMISSION");
            // With a texture, the emission is the texture itself at 0.15. Without one, a colour of
            // (1, 0.5, 0) gives an emission of (0.15, 0.075, 0).
            if (tex != null) { mat.SetTexture("_EmissionMap", tex); mat.SetColor("_EmissionColor", new Color(SelfGlow, SelfGlow, SelfGlow, 1f)); }
            else mat.SetColor("_EmissionColor", new Color(col.r * SelfGlow, col.g * SelfGlow, col.b * SelfGlow, 1f));
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None; // don't bake a glow that does not exist
        }

        // The material of the game's own primitives, made matt: the base for every material that finds no better shader.
        private static Material BaseMat()
        {
            // Unity's == also treats a destroyed material as null, so a lost base material is
            // built again.
            if (_baseMat == null)
            {
                GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _baseMat = new Material(probe.GetComponent<Renderer>().sharedMaterial);
                Dull(_baseMat);
                Census();
                UnityEngine.Object.DestroyImmediate(probe);
            }
            return _baseMat;
        }
        private static void Dull(Material m)
        {
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_SpecularHighlights")) { m.SetFloat("_SpecularHighlights", 0f); m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); }
            if (m.HasProperty("_GlossyReflections")) { m.SetFloat("_GlossyReflections", 0f); m.EnableKeyword("_GLOSSYREFLECTIONS_OFF"); }
        }

        // A fresh material for a mode: a built-in cut-out or transparent shader if the game has one, otherwise the base material set up
        // the way the standard shader expects for that mode.
        internal static Material Template(string mode)
        {
            // OPAQUE has no candidate list, so it always takes the standard-shader path. A
            // built-in shader that is found is returned as it is; the caller sets the cutoff and
            // draw order later.
            foreach (string name in mode == "MASK" ? CutoutShaders : mode == "BLEND" ? BlendShaders : new string[0])
            {
                Shader s = Shader.Find(name);
                if (s != null)
                {
                    Plugin.Log.LogInfo("VRM " + mode + " material uses shader " + name);
                    return new Material(s);
                }
            }
            // This is a copy, so no mode ever changes _baseMat itself.
            Material m = new Material(BaseMat());
            if (mode == "MASK")
            {
                m.SetOverrideTag("RenderType", "TransparentCutout");
                m.SetFloat("_Mode", 1f);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                m.SetInt("_ZWrite", 1);
                m.DisableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.EnableKeyword("_ALPHATEST_ON");
                // 2450 is Unity's AlphaTest queue and 3000 its Transparent queue; -1 falls back to
                // the shader's own queue.
                m.renderQueue = 2450;
                if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
            }
            else if (mode == "BLEND")
            {
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetFloat("_Mode", 2f);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.renderQueue = 3000;
            }
            else
            {
                m.SetOverrideTag("RenderType", "Opaque");
                m.SetFloat("_Mode", 0f);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                m.SetInt("_ZWrite", 1);
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.renderQueue = -1;
            }
            Plugin.Log.LogInfo("VRM " + mode + " material: using the standard shader with " + mode + " settings");
            return m;
        }

        // A material from the file: the template for its effective mode, then colour, texture, cutoff, draw order and emission.
        internal Material Mat(int index)
        {
            Material m;
            if (_materials.TryGetValue(index, out m)) return m;
            Dictionary<string, object> d = Jx.At(Jx.A(Json, "materials"), index);
            Dictionary<string, object> pbr = Jx.O(d, "pbrMetallicRoughness");
            string hint = Jx.S(d, "alphaMode") ?? "OPAQUE";
            var f = Jx.A(pbr, "baseColorFactor");
            Color col = f.Count == 4 ? new Color(Jx.N(f[0], 1), Jx.N(f[1], 1), Jx.N(f[2], 1), Jx.N(f[3], 1)) : Color.white;
            int ti = Jx.I(Jx.O(pbr, "baseColorTexture"), "index", -1);
            Texture2D tex = Texture(ti);
            // The mode is decided from the file's alpha before any colour conversion. Effective
            // needs the loaded texture, so the texture is read first.
            string mode = Effective(hint, ti >= 0, tex, col.a, Jx.F(d, "alphaCutoff", 0.5f));
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) col = col.gamma; // sRGB colours, onto a linear draw
            Material mat = Template(mode);
            if (mat.HasProperty("_Color")) mat.color = col;
            else if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
            if (tex != null) mat.mainTexture = tex;
            if (mode == "MASK" && mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", Jx.F(d, "alphaCutoff", 0.5f));
            // Queue runs after Template so that its rank replaces the template's default of 3000.
            Queue(mat, mode, Jx.S(d, "name"), index);
            // Emission must run before Lift, because Lift leaves a material alone once emission is
            // enabled. The file's own emissive colour therefore wins over the faint glow.
            Emission(mat, d);
            Lift(mat, tex, col);
            Plugin.Log.LogInfo("VRM material " + index + " " + Jx.S(d, "name") + ": " + hint + (mode != hint ? " -> " + mode : "")
                + (Flag(d, "doubleSided") ? ", double-sided" : "") + ", shader " + mat.shader.name + (tex != null ? ", texture" : ", no texture"));
            _materials[index] = mat;
            return mat;
        }

        // A material built outside a file, with the same steps as Mat.
        internal static Material MakeMat(string mode, string name, int index, Color col, Texture2D tex)
        {
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) col = col.gamma;
            Material mat = Template(mode);
            if (mat.HasProperty("_Color")) mat.color = col;
            else if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
            if (tex != null) mat.mainTexture = tex;
            // Unlike Mat, this always uses a cutoff of 0.5 and has no emission from a file.
            if (mode == "MASK" && mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.5f);
            Queue(mat, mode, name, index);
            Lift(mat, tex, col);
            return mat;
        }

        internal static string ModeOf(Texture2D tex, float alpha)
        {
            // A see-through colour always blends. Otherwise the surface starts as cut out, and
            // ends opaque unless at least 10% of the sampled pixels are below half alpha.
            return alpha < 0.99f ? "BLEND" : Effective("MASK", true, tex, alpha, 0.5f);
        }

        // The file's emissive colour, unless it is none at all, or near white with no emissive texture (which would wash the surface out).
        private void Emission(Material mat, Dictionary<string, object> m)
        {
            var e = Jx.A(m, "emissiveFactor");
            if (e.Count != 3 || !mat.HasProperty("_EmissionColor")) return;
            Color col = new Color(Jx.N(e[0], 0f), Jx.N(e[1], 0f), Jx.N(e[2], 0f), 1);
            // Near-black emission counts as none. Near white without a texture is skipped as well,
            // which leaves Lift to add its faint glow instead.
            if (col.maxColorComponent <= 0.001f) return;
            if (Jx.I(Jx.O(m, "emissiveTexture"), "index", -1) < 0 && col.r > 0.9f && col.g > 0.9f && col.b > 0.9f) return;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) col = col.gamma; // the same sRGB-to-linear as the colour above
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", col);
            var et = Texture(Jx.I(Jx.O(m, "emissiveTexture"), "index", -1));
            if (et != null) mat.SetTexture("_EmissionMap", et);
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }

        // The mode a surface is drawn in: the declaration, corrected by what the texture says. A texture with hardly any clear pixels is
        // drawn opaque.
        private static string Effective(string mode, bool declared, Texture2D tex, float alpha, float cutoff)
        {
            // A see-through base colour keeps the declared mode, whatever the texture shows.
            if (mode == "OPAQUE" || alpha < 0.99f) return mode;
            // A texture that was declared but failed to load keeps the declared mode. With no
            // texture declared there is nothing to see through, so the surface is opaque.
            if (tex == null) return declared ? mode : "OPAQUE";
            float least = mode == "MASK" ? 0.1f : 0.02f;
            // A cut-out surface needs 10% of its samples below its cutoff, a blended one only 2%
            // below half alpha. A 1024 x 1024 texture gives 149,797 samples, so cut-out needs at
            // least 14,980 of them clear.
            if (Clear(tex, mode == "MASK" ? cutoff : 0.5f) < least) return "OPAQUE";
            return mode;
        }
        // The share of a texture's pixels (every seventh sampled) whose alpha is below the cutoff.
        private static float Clear(Texture2D t, float cutoff)
        {
            try
            {
                Color32[] px = t.GetPixels32();
                // A cutoff of 0.5 gives 128, so alpha 127 counts as clear and 128 does not.
                byte thr = (byte)Mathf.Clamp(Mathf.RoundToInt(cutoff * 255f), 0, 255);
                int seen = 0, clear = 0;
                for (int i = 0; i < px.Length; i += 7)
                {
                    seen++;
                    if (px[i].a < thr) clear++;
                }
                return seen == 0 ? 0f : (float)clear / seen;
            }
            catch { return 1f; }
        }

        // Draw order among see-through surfaces, by material name: back hair first, then body, eyes, clothes, hair, and overlays last.
        private static int Rank(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            // The order of the checks matters. "hairback" is tested before the overlays, and the
            // overlays before hair and eyes, so "HairHighlight" and "EyeLash" are drawn last. Eyes
            // are tested before clothes.
            if (n.Contains("hairback")) return 0;
            foreach (string o in Overlay) if (n.Contains(o)) return 5;
            if (n.Contains("hair") || n.Contains("tail")) return 4;
            if (n.Contains("iris") || n.Contains("eye")) return 2;
            foreach (string w in Wear) if (n.Contains(w)) return 3;
            return 1;
        }
        private static void Queue(Material mat, string mode, string name, int index)
        {
            if (mode == "OPAQUE") return;
            // A cut-out material keeps its queue unless it ended up on the sprite shader.
            if (mode == "BLEND" || mat.shader.name == "Sprites/Default")
                mat.renderQueue = 3000 + Rank(name) * 20 + index % 20;
        }

        private static bool Flag(Dictionary<string, object> d, string key)
        {
            object v;
            // Only a JSON true counts. A missing key or any other value is false.
            return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        // ---- meshes ------------------------------------------------------------------------------

        internal List<Prim> Primitives(int meshIndex)
        {
            List<Prim> list;
            if (_meshes.TryGetValue(meshIndex, out list)) return list;
            list = new List<Prim>();
            Dictionary<string, object> mesh = Jx.At(Jx.A(Json, "meshes"), meshIndex);
            foreach (object o in Jx.A(mesh, "primitives"))
            {
                var p = o as Dictionary<string, object>;
                // Mode 4 is triangles, and it is also the default when no mode is given.
                if (Jx.I(p, "mode", 4) != 4) throw new InvalidDataException("only triangle meshes are supported");
                Prim prim = new Prim { Mesh = Build(p, Jx.S(mesh, "name") + meshIndex), Material = Jx.I(p, "material", -1) };
                // NeedsBackFaces builds the material, and its textures with it, as a side effect.
                if (NeedsBackFaces(prim.Material)) BothSides(prim.Mesh);
                list.Add(prim);
            }
            _meshes[meshIndex] = list;
            return list;
        }

        // A double-sided material gets its back faces as extra triangles, except on a sprite shader, which draws both sides already.
        internal bool NeedsBackFaces(int material)
        {
            return material >= 0 && Flag(Jx.At(Jx.A(Json, "materials"), material), "doubleSided")
                && Mat(material).shader.name != "Sprites/Default";
        }
        private static void BothSides(Mesh m)
        {
            int[] tris = m.triangles;
            // The back faces reuse the same vertices, so they share the front's normals. The
            // triangle count doubles.
            int[] both = new int[tris.Length * 2];
            Array.Copy(tris, both, tris.Length);
            // Each copy keeps its first corner and swaps the other two, which reverses the
            // winding. This runs on triangles that Triangles has already flipped for the mirrored
            // X.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                both[tris.Length + i] = tris[i];
                both[tris.Length + i + 1] = tris[i + 2];
                both[tris.Length + i + 2] = tris[i + 1];
            }
            m.triangles = both;
        }

        private Mesh Build(Dictionary<string, object> p, string name)
        {
            Dictionary<string, object> at = Jx.O(p, "attributes");
            Acc pos = Accessor(Jx.I(at, "POSITION", -1));
            // The index format must be set before the triangles are assigned. Above 65535
            // vertices, 16-bit indices cannot reach every vertex.
            Mesh m = new Mesh { name = "vrm" + name, indexFormat = pos.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            var v = new Vector3[pos.Count];
            for (int i = 0; i < v.Length; i++) v[i] = V3(pos.V, i, -1);
            // Vertices go first, because Unity checks the lengths of the normals, UVs, bone
            // weights and blend shape frames, and every triangle index, against the vertex count.
            m.vertices = v;
            Attributes(m, at, pos.Count);
            Triangles(m, p, pos.Count);
            Skin(m, at, pos.Count);
            Targets(m, p, pos.Count);
            m.RecalculateBounds();
            return m;
        }
        private void Attributes(Mesh m, Dictionary<string, object> at, int count)
        {
            int ni = Jx.I(at, "NORMAL", -1);
            // Normals are mirrored in X, like the positions.
            if (ni >= 0) { var n = Accessor(ni); var a = new Vector3[count]; for (int i = 0; i < count; i++) a[i] = V3(n.V, i, -1); m.normals = a; }
            int ti = Jx.I(at, "TEXCOORD_0", -1);
            // V is flipped because glTF puts the texture origin at the top and Unity puts it at
            // the bottom.
            if (ti >= 0) { var t = Accessor(ti); var a = new Vector2[count]; for (int i = 0; i < count; i++) a[i] = new Vector2(t.V[i * 2], 1 - t.V[i * 2 + 1]); m.uv = a; }
        }
        // glTF is right-handed and Unity left-handed, so X is negated on the way in (sx = -1).
        private static Vector3 V3(float[] v, int i, float sx)
        {
            return new Vector3(v[i * 3] * sx, v[i * 3 + 1], v[i * 3 + 2]);
        }

        private void Triangles(Mesh m, Dictionary<string, object> p, int count)
        {
            int[] tris;
            if (Jx.I(p, "indices", -1) >= 0)
            {
                var idx = Accessor(Jx.I(p, "indices", -1));
                tris = new int[idx.Count];
                for (int i = 0; i < tris.Length; i++) tris[i] = (int)idx.V[i];
            }
            else { tris = new int[count]; for (int i = 0; i < tris.Length; i++) tris[i] = i; }
            // Mirroring X turns the winding around, so each triangle's last two corners are swapped back.
            for (int i = 0; i + 2 < tris.Length; i += 3) { int s = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = s; }
            m.triangles = tris;
        }

        private void Skin(Mesh m, Dictionary<string, object> at, int count)
        {
            int ji = Jx.I(at, "JOINTS_0", -1), wi = Jx.I(at, "WEIGHTS_0", -1);
            if (ji < 0 || wi < 0) return;
            Acc j = Accessor(ji), w = Accessor(wi);
            BoneWeight[] bw = new BoneWeight[count];
            for (int i = 0; i < count; i++)
            {
                float sum = w.V[i * 4] + w.V[i * 4 + 1] + w.V[i * 4 + 2] + w.V[i * 4 + 3];
                // Weights are scaled to sum to 1, so (0.5, 0.3, 0, 0) becomes (0.625, 0.375, 0,
                // 0). A vertex whose weights sum to almost nothing is bound fully to its first
                // joint.
                float k = sum > 1e-4f ? 1f / sum : 0f;
                bw[i].boneIndex0 = (int)j.V[i * 4];     bw[i].boneIndex1 = (int)j.V[i * 4 + 1];
                bw[i].boneIndex2 = (int)j.V[i * 4 + 2]; bw[i].boneIndex3 = (int)j.V[i * 4 + 3];
                bw[i].weight0 = sum > 1e-4f ? w.V[i * 4] * k : 1; bw[i].weight1 = w.V[i * 4 + 1] * k;
                bw[i].weight2 = w.V[i * 4 + 2] * k;     bw[i].weight3 = w.V[i * 4 + 3] * k;
            }
            m.boneWeights = bw;
        }
        private void Targets(Mesh m, Dictionary<string, object> p, int count)
        {
            int n = 0;
            foreach (object o in Jx.A(p, "targets"))
            {
                var v = new Vector3[count];
                int pos = Jx.I(o as Dictionary<string, object>, "POSITION", -1);
                // Only position deltas are used. A target without them still adds an all-zero
                // frame, so the shape numbers stay in the file's target order.
                if (pos >= 0) { var acc = Accessor(pos); for (int i = 0; i < count; i++) v[i] = V3(acc.V, i, -1); }
                // Frames are named t0, t1 and so on, at a weight of 100.
                m.AddBlendShapeFrame("t" + n++, 100, v, null, null);
            }
        }
    }
}
