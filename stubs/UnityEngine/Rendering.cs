// Stand-in for the engine's rendering data holders (UnityEngine.Mesh, BoneWeight, Material, MaterialPropertyBlock,
// Shader, Texture/Texture2D, ImageConversion, Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, Light,
// LineRenderer, TrailRenderer, ParticleSystem, Gradient, AssetBundle, and the UnityEngine.Rendering enums).
// Nothing is drawn: these objects keep what is put in them, and bounds are computed from the mesh and transform.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63,
        RG16 = 62
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
        Rectangle = 3,
        Disc = 4
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3,
        Static = 4
    }

    public enum LineAlignment
    {
        View = 0,
        Local = 1,
        TransformZ = 1
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    // ---- mesh -------------------------------------------------------------------------------------

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;

        public bool Equals(BoneWeight o) =>
            weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3
            && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;

        public override bool Equals(object obj) => obj is BoneWeight b && Equals(b);
        public override int GetHashCode() => boneIndex0 ^ (boneIndex1 << 8) ^ weight0.GetHashCode();
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    /// <summary>Vertex data, sub-mesh triangle lists, skin data and blend-shape frames, kept as given.</summary>
    public partial class Mesh : Object
    {
        private sealed class ShapeFrame
        {
            internal float Weight;
            internal Vector3[] Vertices;
        }

        private sealed class Shape
        {
            internal string Name;
            internal readonly List<ShapeFrame> Frames = new List<ShapeFrame>();
        }

        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };
        private List<MeshTopology> _topology = new List<MeshTopology> { MeshTopology.Triangles };
        private List<Shape> _shapes = new List<Shape>();
        private Bounds _bounds;

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                // This stub accepts any vertex count whatever indexFormat says, while Unity
                // refuses more than 65535 vertices under IndexFormat.UInt16 and logs an error.
                _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = Checked(value, "normals");
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = Checked(value, "uv");
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = Checked(value, "colors");
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = Checked(value, "bone weights");
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }

        // The engine refuses per-vertex arrays whose length differs from the vertex count.
        private T[] Checked<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != _vertices.Length)
            {
                // This stub throws an ArgumentException after logging, unlike Unity, which only
                // logs this error and leaves the mesh's previous array in place.
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                throw new ArgumentException("Mesh " + what + " size " + value.Length + " differs from vertex count " + _vertices.Length);
            }
            return (T[])value.Clone();
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(new int[0]);
                    _topology.Add(MeshTopology.Triangles);
                }
                while (_subMeshes.Count > value)
                {
                    _subMeshes.RemoveAt(_subMeshes.Count - 1);
                    _topology.RemoveAt(_topology.Count - 1);
                }
            }
        }

        /// <summary>All sub-meshes' triangles, one list.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                _subMeshes = new List<int[]> { CheckIndices(value) };
                _topology = new List<MeshTopology> { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        private int[] CheckIndices(IList<int> value)
        {
            if (value == null) return new int[0];
            var r = new int[value.Count];
            for (int i = 0; i < r.Length; i++)
            {
                int v = value[i];
                if (v < 0 || v >= _vertices.Length)
                {
                    throw new ArgumentException("Mesh triangles refer to out of bounds vertices (" + v + " of " + _vertices.Length + ")");
                }
                r[i] = v;
            }
            return r;
        }


        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            SetTriangles((IList<int>)triangles, submesh, calculateBounds);
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetTriangles((IList<int>)triangles, submesh, calculateBounds);
        }

        private void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            }
            if (triangles != null && triangles.Count % 3 != 0)
            {
                throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            }
            _subMeshes[submesh] = CheckIndices(triangles);
            _topology[submesh] = MeshTopology.Triangles;
            if (calculateBounds) RecalculateBounds();
        }


        public Bounds bounds
        {
            get => _bounds;
            set => _bounds = value;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 mn = _vertices[0], mx = _vertices[0];
            foreach (var v in _vertices)
            {
                mn = Vector3.Min(mn, v);
                mx = Vector3.Max(mx, v);
            }
            var b = new Bounds();
            b.SetMinMax(mn, mx);
            _bounds = b;
        }

        /// <summary>Area-weighted face normals, summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subMeshes)
            {
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = _vertices[s[i]], b = _vertices[s[i + 1]], c = _vertices[s[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[s[i]] += f;
                    n[s[i + 1]] += f;
                    n[s[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored here because this stub keeps no vertex attribute layout,
        /// while Unity with true keeps the layout (attribute formats and streams) after clearing
        /// the data.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _colors = new Color[0];
            _boneWeights = new BoneWeight[0];
            _subMeshes = new List<int[]> { new int[0] };
            _topology = new List<MeshTopology> { MeshTopology.Triangles };
            _shapes.Clear();
            _bounds = new Bounds();
        }

        // ---- blend shapes ----

        public int blendShapeCount => _shapes.Count;

        /// <summary>
        /// deltaTangents is ignored and deltaNormals is only checked for length; just the vertex
        /// deltas are stored, unlike Unity, which keeps each frame's normal and tangent deltas too.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != _vertices.Length)
            {
                throw new ArgumentException("Mesh.AddBlendShapeFrame: the number of delta vertices must match the vertex count");
            }
            if (deltaNormals != null && deltaNormals.Length != _vertices.Length)
            {
                throw new ArgumentException("Mesh.AddBlendShapeFrame: the number of delta normals must match the vertex count");
            }
            Shape s = _shapes.Find(x => x.Name == shapeName);
            if (s == null)
            {
                s = new Shape { Name = shapeName };
                _shapes.Add(s);
            }
            else if (s.Frames.Count > 0 && frameWeight <= s.Frames[s.Frames.Count - 1].Weight)
            {
                throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weights must increase");
            }
            s.Frames.Add(new ShapeFrame
            {
                Weight = frameWeight,
                Vertices = (Vector3[])deltaVertices.Clone()
            });
        }

        public string GetBlendShapeName(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= _shapes.Count) throw new ArgumentOutOfRangeException(nameof(shapeIndex));
            return _shapes[shapeIndex].Name;
        }

        internal override Object EngineClone()
        {
            return Copy();
        }

        internal Mesh Copy()
        {
            var m = new Mesh();
            m.name = name;
            m.indexFormat = indexFormat;
            m._vertices = (Vector3[])_vertices.Clone();
            m._normals = (Vector3[])_normals.Clone();
            m._uv = (Vector2[])_uv.Clone();
            m._colors = (Color[])_colors.Clone();
            m._boneWeights = (BoneWeight[])_boneWeights.Clone();
            m._bindposes = (Matrix4x4[])_bindposes.Clone();
            m._subMeshes = new List<int[]>();
            foreach (var s in _subMeshes) m._subMeshes.Add((int[])s.Clone());
            m._topology = new List<MeshTopology>(_topology);
            m._shapes = new List<Shape>(_shapes);
            m._bounds = _bounds;
            return m;
        }
    }

    // ---- shaders and materials --------------------------------------------------------------------

    /// <summary>
    /// A shader is a name, a draw queue and the property names it declares. Find knows the shaders the game
    /// ships (a fixed list below, plus any the host registers) and returns null for any other name.
    /// </summary>
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> IdNames = new List<string>();
        private static readonly object Lock = new object();

        internal HashSet<string> Properties = new HashSet<string>(StringComparer.Ordinal);
        internal int Queue = 2000;

        private static readonly string[] Lit =
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic",
            "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax",
            "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask",
            "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend",
            "_ZWrite"
        };

        private static void Builtins()
        {
            if (Known.Count > 0) return;
            Add("Standard", 2000, Lit);
            Add("Sprites/Default", 3000, "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha");
            Add("Hidden/Internal-Colored", 2000, "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias");
            Add("Unlit/Color", 2000, "_Color");
            Add("Unlit/Texture", 2000, "_MainTex");
            Add("UI/Default", 3000, "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_ColorMask");
            Add("GUI/Text Shader", 3000, "_MainTex", "_Color");
        }

        private static void Add(string name, int queue, params string[] props)
        {
            var s = new Shader();
            s.name = name;
            s.Queue = queue;
            foreach (var p in props) s.Properties.Add(p);
            Known[name] = s;
        }

        /// <summary>Host-facing: makes another shader known to Find (the game's own shaders).</summary>
        public static Shader Register(string name, int queue, params string[] properties)
        {
            lock (Lock)
            {
                Builtins();
                Add(name, queue, properties ?? new string[0]);
                return Known[name];
            }
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (Lock)
            {
                Builtins();
                return Known.TryGetValue(name, out var s) && s != null ? s : null;
            }
        }

        /// <summary>Host-facing: every known shader (for Resources.FindObjectsOfTypeAll).</summary>
        public static Shader[] All
        {
            get
            {
                lock (Lock)
                {
                    Builtins();
                    return new List<Shader>(Known.Values).ToArray();
                }
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Lock)
            {
                if (name == null) name = "";
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = IdNames.Count + 1;
                    Ids[name] = id;
                    IdNames.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (Lock)
            {
                return id >= 1 && id <= IdNames.Count ? IdNames[id - 1] : "";
            }
        }

        public int renderQueue => Queue;

        /// <summary>
        /// The body is empty, so nothing is recorded, unlike Unity, which turns on a global shader
        /// keyword that Shader.IsKeywordEnabled then reports.
        /// </summary>
        public static void EnableKeyword(string keyword)
        {
        }

        /// <summary>
        /// The body is empty, unlike Unity, which turns the global keyword off.
        /// </summary>
        public static void DisableKeyword(string keyword)
        {
        }

    }

    /// <summary>Shader property values by name, keywords and tags.</summary>
    public partial class Material : Object
    {
        private Shader _shader;
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader");
            _shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
            _vectors = new Dictionary<string, Vector4>(source._vectors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _tags = new Dictionary<string, string>(source._tags);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        internal override Object EngineClone()
        {
            return new Material(this);
        }

        public Shader shader
        {
            get => _shader;
            set
            {
                if (value != null) _shader = value;
            }
        }

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : _shader != null ? _shader.Queue : 2000;
            set => _renderQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => _shader != null && name != null && _shader.Properties.Contains(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));

        public void SetInt(string name, int value) => _floats[name] = value;
        public void SetInt(int nameID, int value) => SetInt(Shader.NameOf(nameID), value);

        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var v) ? v : name == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f);


        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;


        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;

    }

    /// <summary>Per-renderer property overrides.</summary>
    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Vector4> Vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();

        public void Clear()
        {
            Floats.Clear();
            Colors.Clear();
            Vectors.Clear();
            Textures.Clear();
        }

        public void SetFloat(string name, float value) => Floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => Floats.TryGetValue(name, out var v) ? v : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => Floats[name] = value;
        public void SetInt(int nameID, int value) => SetInt(Shader.NameOf(nameID), value);
        public void SetColor(string name, Color value) => Colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetTexture(string name, Texture value) => Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        internal void CopyFrom(MaterialPropertyBlock o)
        {
            Clear();
            if (o == null) return;
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
        }
    }

    // ---- textures ---------------------------------------------------------------------------------

    public partial class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width
        {
            get => m_Width;
            set => m_Width = value;
        }

        public virtual int height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A picture of RGBA pixels, rows bottom first, kept in memory.</summary>
    public partial class Texture2D : Texture
    {
        private Color32[] _pixels;
        private TextureFormat _format;
        private bool _mipChain;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size must not be negative");
            m_Width = width;
            m_Height = height;
            _format = textureFormat;
            _mipChain = mipChain;
            _pixels = new Color32[width * height];
            // A fresh texture's contents are not defined by the engine; the stand-in fills it with a light grey.
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color32(205, 205, 205, 205);
        }

        private static Texture2D Solid(Color32 c, string n)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int i = 0; i < t._pixels.Length; i++) t._pixels[i] = c;
            t.name = n;
            return t;
        }

        public static Texture2D whiteTexture => _white ?? (_white = Solid(new Color32(255, 255, 255, 255), "UnityWhite"));

        public override int width
        {
            get => m_Width;
            set => throw new NotSupportedException("Texture2D width can't be set; use Reinitialize");
        }

        public override int height
        {
            get => m_Height;
            set => throw new NotSupportedException("Texture2D height can't be set; use Reinitialize");
        }

        internal override Object EngineClone()
        {
            var t = (Texture2D)base.EngineClone();
            t._pixels = (Color32[])_pixels.Clone();
            return t;
        }

        public TextureFormat format => _format;

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        /// <summary>
        /// miplevel is ignored: any level returns the full-size level-0 pixels, while Unity returns
        /// that mip level's smaller pixel array.
        /// </summary>
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        /// <summary>
        /// miplevel is ignored: the length is checked against level 0 and level 0 is overwritten,
        /// while Unity writes the given mip level.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available");
            }
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        private int Index(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return -1;
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % m_Width) + m_Width) % m_Width;
                y = ((y % m_Height) + m_Height) % m_Height;
            }
            else
            {
                x = Math.Min(Math.Max(0, x), m_Width - 1);
                y = Math.Min(Math.Max(0, y), m_Height - 1);
            }
            return y * m_Width + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            _pixels[y * m_Width + x] = color;
        }

        /// <summary>
        /// mipLevel is ignored and level 0 is written, unlike Unity, which writes the given mip
        /// level.
        /// </summary>
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// The body is empty, so no mip levels are built and pixels stay readable, unlike Unity,
        /// where Apply uploads the changes, rebuilds mipmaps when updateMipmaps is true and, with
        /// makeNoLongerReadable, drops the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Raw bytes in the texture's format (RGBA32, ARGB32, BGRA32, RGB24, R8/Alpha8 are read).</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int bpp = BytesPerPixel(_format);
            if (data.Length < _pixels.Length * bpp)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int i = 0; i < _pixels.Length; i++)
            {
                int o = i * bpp;
                switch (_format)
                {
                    case TextureFormat.ARGB32: _pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
                    case TextureFormat.BGRA32: _pixels[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]); break;
                    case TextureFormat.RGB24: _pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    case TextureFormat.Alpha8: _pixels[i] = new Color32(255, 255, 255, data[o]); break;
                    case TextureFormat.R8: _pixels[i] = new Color32(data[o], 0, 0, 255); break;
                    // Every format not named above (RGB565, RGBA4444, the half and float formats,
                    // DXT1, DXT5 and the rest) is read as four bytes R, G, B, A per pixel, unlike
                    // Unity, which reads each format in its own layout.
                    default: _pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
                }
            }
        }

        private static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGB24: return 3;
                case TextureFormat.Alpha8:
                case TextureFormat.R8: return 1;
                default: return 4;
            }
        }


        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_Width = width;
            m_Height = height;
            _format = format;
            _mipChain = hasMipMap;
            _pixels = new Color32[width * height];
            return true;
        }


    }

    /// <summary>
    /// The engine's image decoding. LoadImage decodes plain PNGs (8-bit RGB or RGBA, not interlaced) into the texture,
    /// resized to the picture; anything else (JPEG, palette, grey, 16-bit, interlaced) is refused (false, texture left
    /// as it was), so callers use their own decoders. EncodeToPNG writes an uncompressed-deflate PNG.
    /// </summary>
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// markNonReadable is ignored and the texture stays readable, unlike Unity, which drops the
        /// CPU copy of the pixels when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            Color32[] px;
            int w, h;
            try { px = DecodePng(data, out w, out h); }
            catch (Exception) { return false; }
            if (px == null) return false;
            tex.Reinitialize(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            return true;
        }

        private static int BeInt(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

        // Chunks after the signature; IDAT data joined and inflated; each row unfiltered; rows stored bottom first.
        private static Color32[] DecodePng(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 33 || d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71) return null;
            int ch = 0;
            var idat = new System.IO.MemoryStream();
            for (int p = 8; p + 12 <= d.Length;)
            {
                int len = BeInt(d, p);
                string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                if (type == "IHDR")
                {
                    w = BeInt(d, p + 8); h = BeInt(d, p + 12);
                    if (d[p + 16] != 8 || d[p + 20] != 0 || w <= 0 || h <= 0) return null;
                    ch = d[p + 17] == 6 ? 4 : d[p + 17] == 2 ? 3 : 0;
                    if (ch == 0) return null;
                }
                else if (type == "IDAT") idat.Write(d, p + 8, len);
                else if (type == "IEND") break;
                p += 12 + len;
            }
            if (ch == 0) return null;
            idat.Position = 2; // the zlib header; the deflate data follows
            var raw = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.DeflateStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] r = raw.ToArray();
            int stride = w * ch;
            if (r.Length < h * (stride + 1)) return null;
            var px = new Color32[w * h];
            var prev = new byte[stride];
            var cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int f = r[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = r[y * (stride + 1) + 1 + i], a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                    int pred = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2
                        : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                    cur[i] = (byte)(x + pred);
                }
                for (int x = 0; x < w; x++)
                    px[(h - 1 - y) * w + x] = new Color32(cur[x * ch], cur[x * ch + 1], cur[x * ch + 2], ch == 4 ? cur[x * ch + 3] : (byte)255);
                var t = prev; prev = cur; cur = t;
            }
            return px;
        }

    }

    // ---- renderers --------------------------------------------------------------------------------

    /// <summary>A renderer: on/off, materials, shadows, a property block and world bounds.</summary>
    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool[] _instanced = new bool[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                    _instanced = new bool[1];
                }
                _materials[0] = value;
                _instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _instanced = new bool[_materials.Length];
            }
        }

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                Own(0);
                return _materials[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Own(i);
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private void Own(int i)
        {
            if (_instanced[i] || _materials[i] == null) return;
            var copy = new Material(_materials[i]);
            copy.name = _materials[i].name + " (Instance)";
            _materials[i] = copy;
            _instanced[i] = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            // A fresh block each time, so a renderer copied by Instantiate never shares one.
            var b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
            _block = b;
        }

        /// <summary>
        /// materialIndex is ignored: one block applies to every material, unlike Unity, which keeps
        /// a separate block per material slot.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.CopyFrom(_block);
        }

        /// <summary>
        /// materialIndex is ignored: the single renderer-wide block is copied out, unlike Unity,
        /// which returns the block set for that material slot.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        /// <summary>The mesh-space box this renderer draws (overridden per kind).</summary>
        internal virtual bool LocalBox(out Bounds b)
        {
            var f = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            if (f != null && f.sharedMesh != null)
            {
                b = f.sharedMesh.bounds;
                return true;
            }
            b = new Bounds();
            return false;
        }

        internal virtual Transform BoxSpace => transform;

        /// <summary>World axis-aligned box of the mesh bounds' eight corners.</summary>
        public virtual Bounds bounds
        {
            get
            {
                Transform t = BoxSpace;
                if (!LocalBox(out var lb)) return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
                return Rendering.Boxes.World(lb, t);
            }
            // The setter is empty, so the box is always computed, unlike Unity, where setting
            // bounds replaces the computed box.
            set
            {
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _own;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _own = false;
            }
        }

        /// <summary>The filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (_mesh != null && !_own)
                {
                    _mesh = _mesh.Copy();
                    _mesh.name = _mesh.name + " Instance";
                    _own = true;
                }
                return _mesh;
            }
            set => sharedMesh = value;
        }
    }

    /// <summary>A skinned renderer: mesh, bones, root bone and blend-shape weights (kept per index).</summary>
    public partial class SkinnedMeshRenderer : Renderer
    {
        private Dictionary<int, float> _weights = new Dictionary<int, float>();
        private int _weightsOwner;
        private Transform[] _bones = new Transform[0];

        // Instantiate copies fields shallowly; a copy takes its own weight table on first use.
        private Dictionary<int, float> Weights
        {
            get
            {
                if (_weightsOwner != GetInstanceID())
                {
                    _weights = new Dictionary<int, float>(_weights);
                    _weightsOwner = GetInstanceID();
                }
                return _weights;
            }
        }
        private Bounds _localBounds;
        private bool _boundsSet;

        public Mesh sharedMesh { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0];
        }

        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index)
        {
            return Weights.TryGetValue(index, out var w) ? w : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            int count = sharedMesh != null ? sharedMesh.blendShapeCount : 0;
            if (index < 0 || index >= count)
            {
                Debug.LogError("Array index (" + index + ") is out of bounds (size=" + count + ")");
                return;
            }
            Weights[index] = value;
        }

        internal override bool LocalBox(out Bounds b)
        {
            if (_boundsSet)
            {
                b = _localBounds;
                return true;
            }
            if (sharedMesh != null)
            {
                b = sharedMesh.bounds;
                return true;
            }
            b = new Bounds();
            return false;
        }

        internal override Transform BoxSpace => rootBone != null ? rootBone : transform;

    }

    /// <summary>A light: kind, colour, intensity, range, cone and shadows, on or off.</summary>
    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public partial class Gradient
    {
        private GradientColorKey[] _colorKeys =
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        };

        private GradientAlphaKey[] _alphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set => _colorKeys = Sorted(value ?? new GradientColorKey[0]);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => _alphaKeys = Sorted(value ?? new GradientAlphaKey[0]);
        }

        private static GradientColorKey[] Sorted(GradientColorKey[] k)
        {
            var r = (GradientColorKey[])k.Clone();
            Array.Sort(r, (a, b) => a.time.CompareTo(b.time));
            return r;
        }

        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] k)
        {
            var r = (GradientAlphaKey[])k.Clone();
            Array.Sort(r, (a, b) => a.time.CompareTo(b.time));
            return r;
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>
        /// PerceptualBlend is handled like Blend, interpolating colour linearly, unlike Unity,
        /// which blends in a perceptual colour space.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (_colorKeys.Length > 0)
            {
                c = _colorKeys[0].color;
                for (int i = 0; i < _colorKeys.Length; i++)
                {
                    if (time <= _colorKeys[i].time)
                    {
                        if (i == 0)
                        {
                            c = _colorKeys[0].color;
                        }
                        else if (mode == GradientMode.Fixed)
                        {
                            c = _colorKeys[i].color;
                        }
                        else
                        {
                            var a = _colorKeys[i - 1];
                            var b = _colorKeys[i];
                            float t = b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f;
                            c = Color.Lerp(a.color, b.color, t);
                        }
                        break;
                    }
                    c = _colorKeys[i].color;
                }
            }
            float alpha = 1f;
            if (_alphaKeys.Length > 0)
            {
                alpha = _alphaKeys[0].alpha;
                for (int i = 0; i < _alphaKeys.Length; i++)
                {
                    if (time <= _alphaKeys[i].time)
                    {
                        if (i == 0)
                        {
                            alpha = _alphaKeys[0].alpha;
                        }
                        else if (mode == GradientMode.Fixed)
                        {
                            alpha = _alphaKeys[i].alpha;
                        }
                        else
                        {
                            var a = _alphaKeys[i - 1];
                            var b = _alphaKeys[i];
                            float t = b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f;
                            alpha = a.alpha + (b.alpha - a.alpha) * t;
                        }
                        break;
                    }
                    alpha = _alphaKeys[i].alpha;
                }
            }
            c.a = alpha;
            return c;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>A polyline: its points, widths, colours and material.</summary>
    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var p = new Vector3[Math.Max(0, value)];
                Array.Copy(_positions, p, Math.Min(p.Length, _positions.Length));
                _positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            _positions[index] = position;
        }

        public float startWidth
        {
            get => widthCurve.Evaluate(0f) * widthMultiplier;
            set => widthCurve = AnimationCurve.Linear(0f, value / Math.Max(1e-6f, widthMultiplier), 1f, endWidth / Math.Max(1e-6f, widthMultiplier));
        }

        public float endWidth
        {
            get => widthCurve.Evaluate(1f) * widthMultiplier;
            set => widthCurve = AnimationCurve.Linear(0f, startWidth / Math.Max(1e-6f, widthMultiplier), 1f, value / Math.Max(1e-6f, widthMultiplier));
        }

        internal override bool LocalBox(out Bounds b)
        {
            b = new Bounds();
            if (_positions.Length == 0) return false;
            Vector3 mn = _positions[0], mx = _positions[0];
            foreach (var p in _positions)
            {
                mn = Vector3.Min(mn, p);
                mx = Vector3.Max(mx, p);
            }
            b.SetMinMax(mn, mx);
            return true;
        }

        internal override Transform BoxSpace => useWorldSpace ? null : transform;
    }

    /// <summary>A trail (kept as data).</summary>
    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public void Clear()
        {
        }
    }

    /// <summary>A particle system (kept as a component; plays nothing).</summary>
    public partial class ParticleSystem : Component
    {
        private bool _playing;

        public bool isPlaying => _playing;

        public void Play() => _playing = true;
        /// <summary>
        /// withChildren is ignored: only this system starts, unlike Unity, which also plays child
        /// particle systems when it is true.
        /// </summary>
        public void Play(bool withChildren) => _playing = true;
        public void Stop() => _playing = false;
        /// <summary>
        /// withChildren is ignored: only this system stops, unlike Unity, which also stops child
        /// particle systems when it is true.
        /// </summary>
        public void Stop(bool withChildren) => _playing = false;
        public void Pause() => _playing = false;
        public void Clear()
        {
        }

    }

    // ---- asset bundles ----------------------------------------------------------------------------

    /// <summary>
    /// The engine's asset-bundle reader. The engine's bundle format can't be read by the stand-in, so LoadFromFile
    /// returns null (and logs that it failed), as the engine does for a bundle of another engine version.
    /// </summary>
    public partial class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            return LoadFromFile(path, 0u, 0ul);
        }

        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0ul);

        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (path == null || !System.IO.File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            Debug.LogError("Failed to read data for the AssetBundle '" + System.IO.Path.GetFileName(path) + "'.");
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var a in _assets)
            {
                if (a is T t) r.Add(t);
            }
            return r.ToArray();
        }


        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (var a in _assets) Object.Destroy(a);
            }
            _assets.Clear();
        }
    }
}

namespace UnityEngine.Rendering
{
    internal static class Boxes
    {
        /// <summary>The world box around a local box seen through a transform (null: already world).</summary>
        internal static Bounds World(Bounds local, Transform t)
        {
            if (t == null) return local;
            Vector3 c = local.center, e = local.extents;
            Vector3 first = t.TransformPoint(c - e);
            Vector3 mn = first, mx = first;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    c.x + ((i & 1) != 0 ? e.x : -e.x),
                    c.y + ((i & 2) != 0 ? e.y : -e.y),
                    c.z + ((i & 4) != 0 ? e.z : -e.z));
                Vector3 w = t.TransformPoint(corner);
                mn = Vector3.Min(mn, w);
                mx = Vector3.Max(mx, w);
            }
            var b = new Bounds();
            b.SetMinMax(mn, mx);
            return b;
        }
    }
}
