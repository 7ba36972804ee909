using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace PetCompanion
{

// One PMX model, turned into a skinned mesh with its materials and face shapes
internal sealed class PmxAsset
{
    // A PMX unit is about eight centimetres
    internal const float Unit = 0.08f;

    internal PmxFile F;
    internal string Dir;
    internal Mesh Mesh;
    internal Material[] Mats;
    internal Vector3[] Rest;
    internal Dictionary<string, int> Human;

    // Whether each material is drawn from both sides
    internal bool[] Back;

    // The blend shape holding each facial expression the pet's programs ask for, by slot
    internal Dictionary<string, int> Shapes = new Dictionary<string, int>();

    // A model is prepared once per path
    static readonly Dictionary<string, PmxAsset> Opened = new Dictionary<string, PmxAsset>();

    // What a material is, told by the name of it, since a PMX file has nothing else to say about it
    static readonly string[] Hints =
    {
        "後ろ髪|hairback", "髪|hair", "眉|brow", "睫|lash", "まつげ|lash", "まつ毛|lash", "ハイライト|highlight",
        "ガラス|glass", "メガネ|glass", "眼鏡|glass", "瞳|iris", "目|eye", "服|cloth", "衣|cloth", "靴|shoes",
    };

    static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".bmp", ".tga" };

    // Every face morph a model could ship, keyed by what a program asks for, in Japanese and the English
    // names such a model usually has to go with them
    static readonly string[] Slots =
    {
        "blink|まばたき|blink",
        "a|あ|a", "i|い|i", "u|う|u", "e|え|e", "o|お|o",
        "joy|にこり|笑い|笑顔|smile|happy|joy",
        "angry|怒り|anger|angry",
        "sorrow|困る|悲しい|sad|troubled|sorrow",
        "relaxed|なごみ|relaxed|calm",
        "surprised|びっくり|驚き|おどろき|surprised|surprise",
    };

    void LogHumanoid()
    {
        var s = new StringBuilder("PMX humanoid bones:");
        foreach (var k in new[] { "hips", "spine", "chest", "neck", "head", "leftShoulder",
                                  "leftUpperArm", "leftLowerArm", "leftHand", "leftUpperLeg",
                                  "leftLowerLeg", "leftFoot", "rightUpperArm", "rightUpperLeg", "leftEye" })
        {
            int b;
            s.Append(' ').Append(k).Append('=').Append(Human.TryGetValue(k, out b) ? F.Bones[b].Name : "-");
        }
        Plugin.Log.LogInfo(s.ToString());
    }

    internal static PmxAsset Open(string path)
    {
        PmxAsset a;
        // Cached by exact path string. A failing file throws before it is stored, so it is read
        // again on the next call.
        if (Opened.TryGetValue(path, out a)) return a;

        var f = PmxFile.Parse(File.ReadAllBytes(path));
        a = new PmxAsset { F = f, Dir = Path.GetDirectoryName(path) };

        a.Rest = new Vector3[f.Bones.Length];
        for (int i = 0; i < a.Rest.Length; i++)
        {
            var b = f.Bones[i];
            // PMX units become metres, so 20 units is 1.6.
            a.Rest[i] = new Vector3(b.X, b.Y, b.Z) * Unit;
        }
        a.Human = PmxNames.Map(f.Bones);

        a.BuildMaterials();
        // BuildMaterials must come before BuildMesh, which reads Mats and Back.
        a._px.Clear(); // The pixels were only needed while reading the faces
        a.BuildMesh();

        Plugin.Log.LogInfo("PMX " + Path.GetFileName(path)
            + ": " + f.VertexCount + " vertices, " + f.Bones.Length + " bones (" + a.Human.Count + " humanoid), "
            + f.Materials.Length + " materials, " + f.Morphs.Length + " morphs, "
            + a.Shapes.Count + " face shapes, " + f.Bodies.Length + " physics bodies");
        a.LogHumanoid();
        Opened[path] = a;
        return a;
    }

    void BuildMaterials()
    {
        var ms = F.Materials;
        // At least one slot, so a model without materials still draws with a default white one.
        Mats = new Material[Mathf.Max(1, ms.Length)];
        Back = new bool[Mats.Length];

        if (ms.Length == 0) { Mats[0] = Gltf.MakeMat("OPAQUE", "default", 0, Color.white, null); return; }

        int first = 0;
        for (int i = 0; i < ms.Length; i++)
        {
            var m = ms[i];
            var tex = Texture(m.Texture);

            // Only an ordinary coat is judged by what is painted on it. A see-through one by the alpha of its colour
            string mode = m.A < 0.99f ? "BLEND"
                : tex == null || HoleShare(tex, first, m.Count) < 0.04f ? "OPAQUE" : "MASK";
            // first advances for every material, blended ones included, so the next run starts
            // after this one.
            first += m.Count;

            // Each channel is held within 0.4 to 0.85, so white 1, 1, 1 becomes 0.85. Alpha passes
            // unchanged.
            float qr = Mathf.Clamp(m.R, 0.4f, 0.85f), qg = Mathf.Clamp(m.G, 0.4f, 0.85f), qb = Mathf.Clamp(m.B, 0.4f, 0.85f);
            Mats[i] = Gltf.MakeMat(mode, Tag(m), i, new Color(qr, qg, qb, m.A), tex);

            // The double-sided flag, except for a sprite shader, which draws both sides by itself
            Back[i] = (m.Flags & 1) != 0 && Mats[i].shader.name != "Sprites/Default";
            Plugin.Log.LogInfo("PMX material " + i + " " + m.NameEn + ": " + mode + (Back[i] ? ", double-sided" : "")
                + ", shader " + Mats[i].shader.name + (tex != null ? ", texture" : m.Texture >= 0 ? ", texture MISSING" : ", no texture"));
        }
    }

    // The name a material is given for the renderer, with what it is recognised by appended in English
    static string Tag(PmxMaterial m)
    {
        string s = m.Name + " " + m.NameEn;
        foreach (var h in Hints)
        {
            var q = h.Split('|');
            // Only the Japanese name is matched, and every hint found is appended: "後ろ髪" gets both
            // hairback and hair.
            if (m.Name != null && m.Name.Contains(q[0])) s += " " + q[1];
        }
        return s;
    }

    // How much of the faces a cut-out coat punches, read by what is painted where they land
    readonly Dictionary<Texture2D, Color32[]> _px = new Dictionary<Texture2D, Color32[]>();

    float HoleShare(Texture2D tex, int first, int count)
    {
        try
        {
            Color32[] px;
            // Pixels are cached per texture, as materials often share one; Open drops the cache
            // once materials are built.
            if (!_px.TryGetValue(tex, out px)) _px[tex] = px = tex.GetPixels32();

            int w = tex.width, h = tex.height;
            // 30,000 indices give a step of 10 and 3,000 samples. Each sample is the UV of one
            // face corner.
            int step = Mathf.Max(1, count / 3000); // a few thousand faces are enough for a fair answer
            int seen = 0, hole = 0;
            for (int n = first; n < first + count && n < F.Tris.Length; n += step)
            {
                int v = F.Tris[n];
                float u = F.Uv[v * 2] - Mathf.Floor(F.Uv[v * 2]);
                float t = 1f - (F.Uv[v * 2 + 1] - Mathf.Floor(F.Uv[v * 2 + 1]));
                t -= Mathf.Floor(t); // A V past 1 repeats the picture upwards
                // Clamped because a coordinate just under 1 can still land on the width or height.
                int x = Mathf.Min(w - 1, (int)(u * w)), y = Mathf.Min(h - 1, (int)(t * h));
                seen++;
                // GetPixels32 lists rows bottom first, so y * w + x is the texel. Alpha under 128
                // counts as a hole.
                if (px[y * w + x].a < 128) hole++;
            }
            return seen == 0 ? 0 : (float)hole / seen;
        }
        catch (Exception) { return 1f; } // A picture that cannot be read is never judged transparent
    }

    readonly Dictionary<int, Texture2D> _tex = new Dictionary<int, Texture2D>();

    Texture2D Texture(int i)
    {
        if (i < 0 || i >= F.Textures.Length) return null;
        Texture2D t;
        // A null is cached too, so a missing file is searched for and warned about only once.
        if (_tex.TryGetValue(i, out t)) return t;

        t = null;
        string path = Find(F.Textures[i]);
        if (path == null)
        {
            // When the named file is not there, the picture at the same place in the sorted list
            // of the folder's pictures is taken instead
            path = FindByIndex(i);
            if (path != null) Plugin.Log.LogInfo("PMX: texture " + i + " matched by index to " + Path.GetFileName(path));
            else Plugin.Log.LogWarning("PMX: texture file not found: " + F.Textures[i]);
        }

        if (path != null)
        {
            try { t = Load(File.ReadAllBytes(path)); }
            catch (Exception e) { Plugin.Log.LogWarning("PMX: could not read texture " + Path.GetFileName(path) + ": " + e.Message); }
        }

        _tex[i] = t;
        return t;
    }

    // Every picture under the folder, sorted by name, so a slot always means the same picture
    string[] _allTexFiles;

    string FindByIndex(int i)
    {
        if (_allTexFiles == null)
        {
            try
            {
                var root = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var got = new List<string>();
                foreach (var f in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                    if (Array.IndexOf(Exts, Path.GetExtension(f).ToLowerInvariant()) >= 0) got.Add(f);
                got.Sort(StringComparer.OrdinalIgnoreCase);
                _allTexFiles = got.ToArray();
            }
            catch (Exception) { _allTexFiles = new string[0]; }
        }
        // Index i picks the i-th picture of the whole tree, subfolders included.
        return i >= 0 && i < _allTexFiles.Length ? _allTexFiles[i] : null;
    }

    // A texture is given as a relative path, and its extension is not always the one of the file. The
    // path has to stay under the model's own folder, so a model cannot name a file anywhere else
    string Find(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return null;
        try
        {
            // Backslashes become slashes, which Path accepts as a separator on every platform.
            var r = rel.Replace('\\', '/').Trim();
            var root = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Exact first
            var exact = Path.GetFullPath(Path.Combine(root, r));
            // root ends in a separator, so a sibling folder like "model2" beside "model" fails
            // this test. ".." segments are already resolved by GetFullPath.
            if (exact.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(exact)) return exact;
                foreach (var e in Exts)
                    if (File.Exists(Path.ChangeExtension(exact, e))) return Path.ChangeExtension(exact, e);
            }

            // Then by name anywhere under the folder, which is what a packed copy of a model needs
            var name = Path.GetFileNameWithoutExtension(r);
            // An empty name would search for ".*", so it is skipped.
            var hits = name.Length == 0 ? Array.Empty<string>() : Directory.GetFiles(root, name + ".*", SearchOption.AllDirectories);
            foreach (var f in hits)
                if (Array.IndexOf(Exts, Path.GetExtension(f).ToLowerInvariant()) >= 0) return f;
        }
        catch (Exception) { }
        return null;
    }

    static Texture2D Load(byte[] b)
    {
        // PNG or JPEG is decoded by Unity itself
        if (b.Length > 8 && ((b[0] == 0x89 && b[1] == 0x50) || (b[0] == 0xFF && b[1] == 0xD8)))
            return Gltf.Picture(b) ?? throw new InvalidDataException("the picture could not be decoded");

        if (b.Length > 4 && b[0] == (byte)'D' && b[1] == (byte)'D' && b[2] == (byte)'S')
            throw new NotSupportedException("DDS pictures are not supported");

        int w, h;
        // "BM" marks a bitmap. Anything else goes to the TGA decoder, since TGA has no signature.
        return Gltf.Picture(b.Length > 1 && b[0] == 0x42 && b[1] == 0x4D ? ImgBmp.Decode(b, out w, out h) : ImgTga.Decode(b, out w, out h), w, h);
    }

    void BuildMesh()
    {
        int n = F.VertexCount;
        int nb = F.Bones.Length;

        var v = new Vector3[n];
        var nr = new Vector3[n];
        var uv = new Vector2[n];
        var bw = new BoneWeight[n];
        for (int i = 0; i < n; i++)
        {
            v[i]  = new Vector3(F.Pos[i * 3], F.Pos[i * 3 + 1], F.Pos[i * 3 + 2]) * Unit;
            nr[i] = new Vector3(F.Nor[i * 3], F.Nor[i * 3 + 1], F.Nor[i * 3 + 2]);
            // V is mirrored as 1 - v, matching the lookup in HoleShare.
            uv[i] = new Vector2(F.Uv[i * 2], 1f - F.Uv[i * 2 + 1]);
            bw[i] = Skin(i, nb);
        }

        var m = new Mesh { name = F.Name ?? "pmx" };
        // 16-bit indices reach only 65,535 vertices.
        if (n > 65000) m.indexFormat = IndexFormat.UInt32;
        m.vertices  = v;
        m.normals   = nr;
        m.uv        = uv;

        // Each material claims a run of the triangles, as many faces as it says, rounded down to a
        // whole triangle rather than trusted
        bool flip = Flipped(v, nr);

        var first = new int[Mats.Length];
        var count = new int[Mats.Length];
        int at = 0;
        for (int i = 0; i < Mats.Length; i++)
        {
            // Runs follow one another in file order. A count past the end is cut to the indices
            // left, then rounded down, so 100 becomes 99. A last run claiming 300 with 150 left
            // gets 150. With no materials, the default material takes every index.
            int c = F.Materials.Length == 0 ? F.Tris.Length : Math.Min(F.Materials[i].Count, F.Tris.Length - at);
            c = Math.Max(0, c - c % 3);
            first[i] = at; count[i] = c; at += c;
        }

        // Materials that draw the same way share a sub-mesh, so a model with many materials that share
        // their pictures is drawn in fewer calls. Two materials are alike only when the result is
        // identical: the same picture, shader, sides, queue and colour
        var key = new Dictionary<string, int>();
        var groups = new List<List<int>>();
        var gmats = new List<Material>();
        for (int i = 0; i < Mats.Length; i++)
        {
            var mat = Mats[i];
            // The texture's instance id stands for the picture, so two texture entries that loaded
            // the same file separately stay apart.
            string sig = (mat.mainTexture != null ? mat.mainTexture.GetInstanceID() : 0) + "|" + mat.shader.name + "|" + Back[i] + "|" + mat.renderQueue + "|" + mat.color;
            int g;
            if (!key.TryGetValue(sig, out g)) { key[sig] = g = groups.Count; groups.Add(new List<int>()); gmats.Add(mat); }
            groups[g].Add(i);
        }

        m.subMeshCount = groups.Count;
        for (int g = 0; g < groups.Count; g++)
        {
            var tris = new List<int>();
            foreach (int i in groups[g])
            {
                var t = new int[count[i]];
                Array.Copy(F.Tris, first[i], t, 0, count[i]);
                tris.AddRange(Back[i] ? Both(t, flip) : Order(t, flip));
            }
            // Bounds are skipped per sub-mesh and computed once at the end.
            m.SetTriangles(tris, g, false);
        }
        Plugin.Log.LogInfo("PMX: " + Mats.Length + " materials drawn as " + groups.Count + " groups");

        // From here Mats holds one material per sub-mesh, while Back and F.Materials stay indexed
        // by the file's materials. BuildMesh relies on the per-material Mats and so runs only
        // once.
        Mats = gmats.ToArray();

        m.boneWeights = bw;
        var binds = new Matrix4x4[nb];
        // Bones rest without rotation, so each bind pose is only the inverse of the rest position.
        // A head at (0, 1.3, 0) binds with a move of (0, -1.3, 0).
        for (int i = 0; i < nb; i++) binds[i] = Matrix4x4.Translate(-Rest[i]);
        m.bindposes = binds;
        m.RecalculateBounds();
        Mesh = m;

        BuildShapes(m, v.Length);
    }

    BoneWeight Skin(int i, int nb)
    {
        var w = new BoneWeight();
        float total = F.Weight[i * 4] + F.Weight[i * 4 + 1] + F.Weight[i * 4 + 2] + F.Weight[i * 4 + 3];
        // With every weight cleared, or no bones, the vertex follows bone 0 alone.
        if (total <= 0 || nb == 0) { w.weight0 = 1f; return w; }

        // Clamped to the last bone, so no index past the list reaches Unity.
        w.boneIndex0 = Math.Min(F.Bone[i * 4],     nb - 1);
        w.boneIndex1 = Math.Min(F.Bone[i * 4 + 1], nb - 1);
        w.boneIndex2 = Math.Min(F.Bone[i * 4 + 2], nb - 1);
        w.boneIndex3 = Math.Min(F.Bone[i * 4 + 3], nb - 1);
        // Dividing by the total makes the four sum to 1, so 0.6 and 0.6 become 0.5 and 0.5.
        w.weight0 = F.Weight[i * 4]     / total;
        w.weight1 = F.Weight[i * 4 + 1] / total;
        w.weight2 = F.Weight[i * 4 + 2] / total;
        w.weight3 = F.Weight[i * 4 + 3] / total;
        return w;
    }

    // Whether most of the faces wind against what their normals say, judged on a sample of them
    bool Flipped(Vector3[] v, Vector3[] nr)
    {
        int plus = 0, minus = 0;
        // About 3,000 triangles are tested: 30,000 triangles test every tenth.
        int step = Math.Max(1, F.Tris.Length / 3 / 3000);
        for (int n = 0; n * 3 + 2 < F.Tris.Length; n += step)
        {
            int a = F.Tris[n * 3], b = F.Tris[n * 3 + 1], c = F.Tris[n * 3 + 2];
            // Positive when the winding agrees with the summed normals. A degenerate face scores
            // zero and counts for neither side.
            float f = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), nr[a] + nr[b] + nr[c]);
            if (f > 0) plus++; else if (f < 0) minus++;
        }
        if (minus > plus) Plugin.Log.LogInfo("PMX: the triangles wind the other way, reversed ("
            + minus + " of " + (plus + minus) + " sampled faces)");
        return minus > plus;
    }

    static int[] Order(int[] t, bool flip)
    {
        // Swapping the second and third index reverses a triangle in place, changing the array
        // passed in.
        if (flip) for (int i = 0; i + 2 < t.Length; i += 3) { int s = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = s; }
        return t;
    }

    // A double-sided coat, given both windings
    static int[] Both(int[] t, bool flip)
    {
        // The second half repeats each triangle reversed: (0, 1, 2) with no flip gives (0, 1, 2,
        // 0, 2, 1).
        var r = Order((int[])t.Clone(), flip);
        var both = new int[r.Length * 2];
        Array.Copy(r, both, r.Length);
        for (int i = 0; i + 2 < r.Length; i += 3)
        {
            both[r.Length + i]     = r[i];
            both[r.Length + i + 1] = r[i + 2];
            both[r.Length + i + 2] = r[i + 1];
        }
        return both;
    }

    void BuildShapes(Mesh m, int n)
    {
        // Each slot takes the first of its names that the model has a morph for and that moves
        // some vertex
        foreach (var s in Slots)
        {
            var p = s.Split('|');
            for (int i = 1; i < p.Length; i++)
            {
                int morph = FindMorph(p[i]);
                var add = morph < 0 ? null : new Vector3[n];
                // A missing morph, or one that moves no vertex, moves on to the next name.
                if (add == null || !Offsets(F.Morphs[morph], 0, 1f, add)) continue;
                // One frame at weight 100 holds the full offset.
                m.AddBlendShapeFrame(p[0], 100f, add, null, null);
                Shapes[p[0]] = m.blendShapeCount - 1;
                break;
            }
        }
    }

    // The morph a slot matches, fullwidth and halfwidth and upper and lower case telling it apart no more
    int FindMorph(string name)
    {
        string want = PmxNames.Norm(name).ToLowerInvariant();
        for (int i = 0; i < F.Morphs.Length; i++)
            if (PmxNames.Norm(F.Morphs[i].Name).ToLowerInvariant() == want ||
                PmxNames.Norm(F.Morphs[i].NameEn).ToLowerInvariant() == want) return i;
        return -1;
    }

    bool Offsets(PmxMorph m, int depth, float rate, Vector3[] d)
    {
        // Kinds other than group and vertex keep no entries, so they add nothing.
        if (m == null || m.Index == null) return false;
        bool any = false;
        for (int j = 0; j < m.Index.Length; j++)
        {
            int v = m.Index[j];
            // Offsets are scaled by the product of the group rates. A group at 0.5 holding (0, 1,
            // 0) moves the vertex 0.04 metres.
            if (m.Kind == 1 && v >= 0 && v < d.Length)
            {
                d[v] += new Vector3(m.Data[j * 3], m.Data[j * 3 + 1], m.Data[j * 3 + 2]) * (Unit * rate);
                any = true;
            }
            else if (m.Kind == 0 && depth < 3 && v >= 0 && v < F.Morphs.Length && F.Morphs[v] != m)
                any |= Offsets(F.Morphs[v], depth + 1, rate * m.Data[j], d);
        }
        return any;
    }
}

}
