/*
 * Builds small character files in memory for tests: binary glTF (plain, VRM 0.x or VRM 1.0), PMX
 * and PNG. Everything comes from the one Rig table, so glTF node indices, joint indices and PMX
 * bone numbers all equal its row numbers, and the mesh has one three-vertex triangle per row. Glb
 * and Pmx share World, Corner and Shape, so both formats hold the same triangles and face shapes.
 * Each call builds fresh streams and returns finished bytes, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PetCompanion.Tests
{
    /// <summary>
    /// Writes tiny character files from the formats' public specs: a binary glTF 2.0 (plain, with the VRM 0.x
    /// "VRM" extension, or with VRMC_vrm + VRMC_springBone 1.0) and a PMX 2.0 model, each with the humanoid bones,
    /// one skinned mesh (a small triangle on every bone), one PNG texture, face shapes (joy/surprised, a, blink) and
    /// a hair chain for a spring bone.
    /// </summary>
    public static class ModelFiles
    {
        // Mixamo name (plain glTF), PMX English name, VRM humanoid name, parent, offset from the parent (glTF metres).
        static readonly (string Node, string Pmx, string Vrm, int Parent, float X, float Y, float Z)[] Rig =
        {
            ("Hips", "center", "hips", -1, 0, 1, 0), ("Spine", "upper body", "spine", 0, 0, .1f, 0),
            ("Spine1", "upper body2", "chest", 1, 0, .15f, 0), ("Neck", "neck", "neck", 2, 0, .15f, 0),
            ("Head", "head", "head", 3, 0, .1f, 0),
            ("LeftArm", "arm_l", "leftUpperArm", 2, .15f, .1f, 0), ("LeftForeArm", "elbow_l", "leftLowerArm", 5, .25f, 0, 0),
            ("LeftHand", "wrist_l", "leftHand", 6, .22f, 0, 0),
            ("RightArm", "arm_r", "rightUpperArm", 2, -.15f, .1f, 0), ("RightForeArm", "elbow_r", "rightLowerArm", 8, -.25f, 0, 0),
            ("RightHand", "wrist_r", "rightHand", 9, -.22f, 0, 0),
            ("LeftUpLeg", "leg_l", "leftUpperLeg", 0, .1f, -.05f, 0), ("LeftLeg", "knee_l", "leftLowerLeg", 11, 0, -.45f, 0),
            ("LeftFoot", "ankle_l", "leftFoot", 12, 0, -.45f, .02f),
            ("RightUpLeg", "leg_r", "rightUpperLeg", 0, -.1f, -.05f, 0), ("RightLeg", "knee_r", "rightLowerLeg", 14, 0, -.45f, 0),
            ("RightFoot", "ankle_r", "rightFoot", 15, 0, -.45f, .02f),
            ("Hair", "hair", null, 4, 0, .12f, -.1f), ("HairTip", "hair2", null, 17, 0, -.2f, -.02f),
        };
        /// <summary>
        /// Head and Hair are Rig row numbers. Mesh is the node index of the Body node, which Glb
        /// appends right after the 19 bone nodes, so it equals Rig.Length.
        /// </summary>
        const int Head = 4, Hair = 17, Mesh = 19;

        /// <summary>
        /// Adds up the parent-relative offsets along the Parent chain until the root's -1. No
        /// rotation is involved, so the sum is the model-space position: LeftHand (row 7) goes
        /// through rows 7, 6, 5, 2, 1 and 0 and gives (0.62, 1.35, 0).
        /// </summary>
        static float[] World(int i)
        {
            var w = new float[3];
            for (int b = i; b >= 0; b = Rig[b].Parent) { w[0] += Rig[b].X; w[1] += Rig[b].Y; w[2] += Rig[b].Z; }
            return w;
        }

        // A small triangle on every bone: its corners, UVs and the face shapes (the head triangle moves).
        static float[] Corner(int v) { var w = World(v / 3); if (v % 3 == 1) w[0] += .04f; if (v % 3 == 2) w[1] += .04f; return w; }
        /// <summary>
        /// Only the head bone's triangle (vertices 12 to 14) moves, straight up by 0.01 × (s + 1):
        /// shape 0 lifts it 0.01 and shape 2 lifts it 0.03, and every other vertex gets a zero
        /// offset. Corner puts vertex v on bone v / 3 and shifts the second corner 0.04 along X and
        /// the third 0.04 along Y.
        /// </summary>
        static float[] Shape(int s, int v) => v / 3 == Head ? new[] { 0f, .01f * (s + 1), 0f } : new float[3];

        /// <summary>vrm = 0 (VRM 0.x), 1 (VRM 1.0) or -1 (plain glTF, bones found by their names).</summary>
        public static byte[] Glb(int vrm, string title, string author)
        {
            var bin = new MemoryStream();
            var views = new List<object>();
            var accs = new List<object>();
            int n = Rig.Length * 3;
            // Pads bin to a 4-byte boundary, then writes the values as 32-bit floats when ct is
            // 5126 (glTF FLOAT) and as truncated 16-bit unsigned values otherwise. It then adds a
            // bufferView over just those bytes and an accessor on it. The count is the value count
            // divided by the component count, so 171 VEC3 floats give 57.
            int Acc(string type, int ct, float[] v, bool minmax = false)
            {
                while (bin.Length % 4 != 0) bin.WriteByte(0);
                int at = (int)bin.Length;
                foreach (float f in v)
                    if (ct == 5126) bin.Write(BitConverter.GetBytes(f)); else bin.Write(BitConverter.GetBytes((ushort)f));
                views.Add(new { buffer = 0, byteOffset = at, byteLength = (int)bin.Length - at });
                int comp = type == "VEC3" ? 3 : type == "VEC4" ? 4 : type == "VEC2" ? 2 : type == "MAT4" ? 16 : 1;
                var a = new Dictionary<string, object> { ["bufferView"] = views.Count - 1, ["componentType"] = ct, ["count"] = v.Length / comp, ["type"] = type };
                // glTF requires bounds on POSITION accessors; every third value gives the X, Y and
                // Z extremes, so this only suits VEC3 data.
                if (minmax)
                {
                    a["min"] = Enumerable.Range(0, 3).Select(k => v.Where((x, i) => i % 3 == k).Min()).ToArray();
                    a["max"] = Enumerable.Range(0, 3).Select(k => v.Where((x, i) => i % 3 == k).Max()).ToArray();
                }
                accs.Add(a);
                return accs.Count - 1;
            }
            // Each vertex is skinned wholly to its own bone: JOINTS_0 holds bone v / 3 and
            // WEIGHTS_0 a single weight of 1. The three morph targets follow the order of
            // targetNames and of the VRM expression binds.
            var prim = new Dictionary<string, object>
            {
                ["attributes"] = new Dictionary<string, int>
                {
                    ["POSITION"] = Acc("VEC3", 5126, Enumerable.Range(0, n).SelectMany(Corner).ToArray(), true),
                    ["TEXCOORD_0"] = Acc("VEC2", 5126, Enumerable.Range(0, n).SelectMany(v => new[] { v % 3 == 1 ? 1f : 0, v % 3 == 2 ? 1f : 0 }).ToArray()),
                    ["JOINTS_0"] = Acc("VEC4", 5123, Enumerable.Range(0, n).SelectMany(v => new float[] { v / 3, 0, 0, 0 }).ToArray()),
                    ["WEIGHTS_0"] = Acc("VEC4", 5126, Enumerable.Range(0, n).SelectMany(v => new float[] { 1, 0, 0, 0 }).ToArray()),
                },
                ["indices"] = Acc("SCALAR", 5123, Enumerable.Range(0, n).Select(i => (float)i).ToArray()),
                ["material"] = 0,
                ["targets"] = Enumerable.Range(0, 3).Select(s => new { POSITION = Acc("VEC3", 5126, Enumerable.Range(0, n).SelectMany(v => Shape(s, v)).ToArray(), true) }).ToArray(),
            };
            // Holds one column-major matrix per joint, with the translation in the last column.
            // Since bones carry only translations, inverting each bind pose is a shift by minus
            // the bone's World position.
            int ibm = Acc("MAT4", 5126, Enumerable.Range(0, Rig.Length).SelectMany(i =>
                { var w = World(i); return new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -w[0], -w[1], -w[2], 1 }; }).ToArray());
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            // The PNG is appended last, so views.Count - 1 further down names its bufferView; any
            // accessor added after it would change that index.
            byte[] png = Png(2, 2, new byte[] { 255, 200, 180, 255, 250, 190, 170, 255, 40, 30, 30, 255, 255, 255, 255, 255 });
            views.Add(new { buffer = 0, byteOffset = (int)bin.Length, byteLength = png.Length });
            bin.Write(png);

            // Each node lists as children the rows whose Parent is its own index, so the hierarchy
            // mirrors Rig.
            var nodes = Rig.Select((b, i) => (object)new Dictionary<string, object>
            {
                ["name"] = b.Node, ["translation"] = new[] { b.X, b.Y, b.Z },
                ["children"] = Enumerable.Range(0, Rig.Length).Where(c => Rig[c].Parent == i).ToArray(),
            }).ToList();
            nodes.Add(new { name = "Body", mesh = 0, skin = 0 });
            // Plain glTF names the first target Surprised, while both VRM kinds name it Joy; A and
            // Blink are the same in every case.
            var face = vrm < 0 ? "Surprised" : "Joy";
            var json = new Dictionary<string, object>
            {
                ["asset"] = new { version = "2.0", generator = "PetCompanion tests" },
                ["scene"] = 0, ["scenes"] = new[] { new { nodes = new[] { 0, Mesh } } },
                ["nodes"] = nodes,
                ["meshes"] = new[] { new { name = "Body", primitives = new[] { prim }, extras = new { targetNames = new[] { face, "A", "Blink" } } } },
                ["skins"] = new[] { new { inverseBindMatrices = ibm, skeleton = 0, joints = Enumerable.Range(0, Rig.Length).ToArray() } },
                ["materials"] = new[] { new { name = "Skin", pbrMetallicRoughness = new { baseColorTexture = new { index = 0 } } } },
                ["textures"] = new[] { new { source = 0 } },
                ["images"] = new[] { new { bufferView = views.Count - 1, mimeType = "image/png" } },
                ["accessors"] = accs, ["bufferViews"] = views,
                ["buffers"] = new[] { new { byteLength = (int)bin.Length } },
            };
            var human = Enumerable.Range(0, Rig.Length).Where(i => Rig[i].Vrm != null);
            // The VRM 0.x humanoid maps bone names to nodes, and its groups bind joy, a and blink
            // to targets 0, 1 and 2 at weight 100 on mesh 0. The hair chain becomes a spring group
            // that collides with a sphere on the head; plain glTF (-1) skips both extension
            // branches.
            if (vrm == 0)
            {
                object Group(string preset, int index) => new { name = preset, presetName = preset, binds = new[] { new { mesh = 0, index, weight = 100 } } };
                json["extensionsUsed"] = new[] { "VRM" };
                json["extensions"] = new Dictionary<string, object> { ["VRM"] = new
                {
                    specVersion = "0.0",
                    meta = new { title, author, version = "1", licenseName = "CC0", texture = 0 },
                    humanoid = new { humanBones = human.Select(i => new { bone = Rig[i].Vrm, node = i }).ToArray() },
                    blendShapeMaster = new { blendShapeGroups = new[] { Group("joy", 0), Group("a", 1), Group("blink", 2) } },
                    secondaryAnimation = new
                    {
                        boneGroups = new[] { new { stiffiness = .5f, gravityPower = 1f, gravityDir = new { x = 0, y = -1, z = 0 }, dragForce = .4f, hitRadius = .02f, bones = new[] { Hair }, colliderGroups = new[] { 0 } } },
                        colliderGroups = new[] { new { node = Head, colliders = new[] { new { offset = new { x = 0, y = .05f, z = 0 }, radius = .08f } } } },
                    },
                } };
            }
            else if (vrm == 1)
            {
                // VRM 1.0 binds morph targets by node, so each expression points at the Body node
                // (Mesh) with weight 1.
                object Bind(int index) => new { morphTargetBinds = new[] { new { node = Mesh, index, weight = 1 } } };
                // The spring lists the hair root with its settings and the tip (Hair + 1) as the
                // chain's end, and collides through collider group 0, the head sphere.
                json["extensionsUsed"] = new[] { "VRMC_vrm", "VRMC_springBone" };
                json["extensions"] = new Dictionary<string, object>
                {
                    ["VRMC_vrm"] = new
                    {
                        specVersion = "1.0",
                        meta = new { name = title, version = "1", authors = new[] { author }, licenseUrl = "https://vrm.dev/licenses/1.0/", thumbnailImage = 0, avatarPermission = "everyone" },
                        humanoid = new { humanBones = human.ToDictionary(i => Rig[i].Vrm, i => new { node = i }) },
                        expressions = new { preset = new { happy = Bind(0), aa = Bind(1), blink = Bind(2) } },
                    },
                    ["VRMC_springBone"] = new
                    {
                        specVersion = "1.0",
                        colliders = new[] { new { node = Head, shape = new { sphere = new { offset = new[] { 0, .05f, 0 }, radius = .08f } } } },
                        colliderGroups = new[] { new { colliders = new[] { 0 } } },
                        springs = new[] { new { joints = new object[] { new { node = Hair, stiffness = .5f, gravityPower = 1f, gravityDir = new[] { 0, -1, 0 }, dragForce = .4f, hitRadius = .02f }, new { node = Hair + 1 } }, colliderGroups = new[] { 0 } } },
                    },
                };
            }
            // GLB needs the JSON chunk to be a multiple of 4 bytes, padded with spaces. Resize
            // rounds up with zero bytes (1001 becomes 1004), and the loop turns only those
            // trailing zeros into spaces.
            byte[] js = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(json));
            Array.Resize(ref js, (js.Length + 3) & ~3);
            for (int i = js.Length - 1; i >= 0 && js[i] == 0; i--) js[i] = 0x20;
            byte[] bn = bin.ToArray();
            Array.Resize(ref bn, (bn.Length + 3) & ~3);
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            // Writes the glTF magic, container version 2 and the total length: the 12-byte header
            // plus each chunk's 8-byte header and padded data. The JSON chunk and then the BIN
            // chunk follow, each as length, type and bytes.
            w.Write(0x46546C67u); w.Write(2u); w.Write(12 + 8 + js.Length + 8 + bn.Length);
            w.Write(js.Length); w.Write(0x4E4F534Au); w.Write(js);
            w.Write(bn.Length); w.Write(0x004E4942u); w.Write(bn);
            return o.ToArray();
        }

        /// <summary>A PMX 2.0 model (UTF-8, 4-byte indices) whose one material uses the texture file named tex.</summary>
        public static byte[] Pmx(string name, string tex)
        {
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            void Text(string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
            void Fl(params float[] f) { foreach (float x in f) w.Write(x); }
            // PMX is in units of 8 cm, left-handed, facing -Z.
            float[] P(float[] m) => new[] { m[0] / .08f, m[1] / .08f, -m[2] / .08f };
            int n = Rig.Length * 3;
            // The signature and version 2.0 come first, then 8 globals: encoding 1 (UTF-8), no
            // extra UVs, and 4-byte indices for vertices, textures, materials, bones, morphs and
            // rigid bodies.
            w.Write(Encoding.ASCII.GetBytes("PMX ")); Fl(2f);
            w.Write((byte)8); w.Write(new byte[] { 1, 0, 4, 4, 4, 4, 4, 4 });
            Text(name); Text(name); Text("test model"); Text("test model");
            w.Write(n);
            // P divides by 0.08 and flips Z, so the head's World height of 1.5 becomes 18.75.
            // Weight type 0 ties each vertex to the single bone v / 3.
            for (int v = 0; v < n; v++) { Fl(P(Corner(v))); Fl(0, 0, 1, v % 3 == 1 ? 1 : 0, v % 3 == 2 ? 1 : 0); w.Write((byte)0); w.Write(v / 3); Fl(1); }
            w.Write(n);
            for (int v = 0; v < n; v++) w.Write(v);
            w.Write(1); Text(tex);
            w.Write(1); Text("skin"); Text("skin"); Fl(1, 1, 1, 1, 0, 0, 0, 5, .5f, .5f, .5f);
            // After the flags, edge colour and size, this writes texture 0 (tex) and no sphere
            // texture (-1). Last comes the index count n, so the one material covers every
            // triangle.
            w.Write((byte)0); Fl(0, 0, 0, 1, 1); w.Write(0); w.Write(-1); w.Write((byte)0); w.Write((byte)1); w.Write((byte)0); Text(""); w.Write(n);
            w.Write(Rig.Length);
            for (int i = 0; i < Rig.Length; i++)
            {
                // The parent is the Rig row's Parent, so PMX bone numbers equal Rig rows and the
                // root keeps -1.
                Text(Rig[i].Pmx); Text(Rig[i].Pmx); Fl(P(World(i))); w.Write(Rig[i].Parent); w.Write(0);
                w.Write((ushort)0x1A); Fl(0, 0, 0);   // rotatable, visible, enabled; the tail as an offset
            }
            // Three vertex morphs move the head vertices by the same offsets as the glTF targets,
            // converted by P.
            w.Write(3);
            foreach (var (m, s) in new[] { ("joy", 0), ("a", 1), ("blink", 2) })
            {
                Text(m); Text(m); w.Write((byte)1); w.Write((byte)1); w.Write(3);
                for (int v = Head * 3; v < Head * 3 + 3; v++) { w.Write(v); Fl(P(Shape(s, v))); }
            }
            w.Write(0);
            // Two sphere bodies sit at their bones' positions: the hair in physics mode 1, and the
            // head in mode 0, which follows its bone.
            w.Write(2);
            foreach (var (bone, mode, r) in new[] { (Hair, (byte)1, .5f), (Head, (byte)0, 1.5f) })
            {
                Text("body" + bone); Text(""); w.Write(bone); w.Write((byte)0); w.Write((ushort)0); w.Write((byte)0);
                Fl(r, r, r); Fl(P(World(bone))); Fl(0, 0, 0, 1, .5f, .5f, 0, .5f); w.Write(mode);
            }
            w.Write(0);
            return o.ToArray();
        }

        /// <summary>An 8-bit RGBA PNG (rows top first), compressed with zlib.</summary>
        public static byte[] Png(int width, int height, byte[] rgba)
        {
            // Each row gets filter byte 0 before its width × 4 bytes, so rgba must hold width ×
            // height × 4 bytes; a 2×2 image gives 16 input bytes and 18 raw bytes.
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++) { raw.WriteByte(0); raw.Write(rgba, y * width * 4, width * 4); }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw.ToArray());
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // The CRC-32 covers type plus data. The mask -(c & 1) is all ones only when the low
            // bit is set, so the polynomial is XORed in just then.
            void Chunk(string type, byte[] data)
            {
                byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                uint c = ~0u;
                foreach (byte b in body) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
                o.Write(Be((uint)data.Length)); o.Write(body); o.Write(Be(~c));
            }
            // Bit depth 8 and colour type 6 (RGBA); compression, filter and interlace are all 0.
            Chunk("IHDR", Be((uint)width).Concat(Be((uint)height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            return o.ToArray();
        }

        /// <summary>
        /// PNG lengths and sizes are big-endian.
        /// </summary>
        static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }
}
