using System;
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // A 3D character built from a glTF (VRM) asset or from a PMX model.
    //
    // glTF is right-handed; Unity is left-handed. Every translation and
    // quaternion out of the file is mirrored the same way - position.x negated,
    // quaternion.y and .z negated - and bind matrices are conjugated by the
    // mirror matrix on both sides. Meshes are never touched on the way in:
    // the mirror always travels through the skeleton.
    //
    // On top of the skeleton a VRM mesh answers to an expression vocabulary:
    // named blend shapes for blink, the five vowels and the facial moods.
    internal sealed class VrmModel
    {
        private static readonly Matrix4x4 Mir = Matrix4x4.Scale(new Vector3(-1, 1, 1));

        internal Transform Wrap;
        internal Transform[] Nodes;

        // VRM 0.x speaks a different blend-shape vocabulary from VRM 1.0: "joy",
        // "sorrow" and "fun" instead of "happy", "sad" and "relaxed". Both tables
        // map onto the same five face slots.
        private static readonly string[] Face0 = { "joy", "angry", "sorrow", "fun", "surprised" };
        private static readonly string[] Face1 = { "happy", "angry", "sad", "relaxed", "surprised" };
        /// <summary>
        /// Indexed by mood. -1 means no face; otherwise the value is a slot in Face0/Face1 order.
        /// MoodW holds the full weight for the same mood, so both tables must stay nine long.
        /// Example: mood 3 shows slot 2 at 0.8.
        /// </summary>
        private static readonly int[] MoodSlot = { -1, 0, 0, 2, 1, 4, 4, 2, 3 };
        private static readonly float[] MoodW = { 0.0f, 0.7f, 1.0f, 0.8f, 0.8f, 0.7f, 1.0f, 0.5f, 0.6f };
        private static readonly string[] VowelNames = { "a", "i", "u", "e", "o" };
        private static readonly string[][] VowelPresets =
        {
            new[] { "aa", "a" }, new[] { "ih", "i" }, new[] { "ou", "u" },
            new[] { "ee", "e" }, new[] { "oh", "o" },
        };
        private static readonly string[] OpenNames =
            { "mouthopen", "mouseopen", "jawopen", "mouth_open", "mouse_open", "jaw_open" };

        private readonly List<Bind> _blink = new List<Bind>();
        /// <summary>
        /// Only skinned renderers are recorded, so a mesh drawn through a plain MeshRenderer takes
        /// no expression. ByMesh is keyed by glTF mesh index (VRM 0.x binds), ByNode by node index
        /// (VRM 1.0 binds). A key holds one renderer per primitive.
        /// </summary>
        internal readonly Dictionary<int, List<SkinnedMeshRenderer>> ByMesh = new Dictionary<int, List<SkinnedMeshRenderer>>();
        internal readonly Dictionary<int, List<SkinnedMeshRenderer>> ByNode = new Dictionary<int, List<SkinnedMeshRenderer>>();
        private readonly List<Bind>[] _face = { new List<Bind>(), new List<Bind>(), new List<Bind>(), new List<Bind>(), new List<Bind>() };
        private readonly float[] _faceW = new float[5];
        private readonly List<Bind>[] _vowel = { new List<Bind>(), new List<Bind>(), new List<Bind>(), new List<Bind>(), new List<Bind>() };
        private readonly List<Bind> _open = new List<Bind>();
        private readonly float[] _vowelW = new float[5];
        private Dictionary<string, int> _humanBones;
        private float _clock;
        private int _cur;
        private float _openW;

        internal Gltf Gltf;
        internal PmxAsset Pmx;

        // Each primitive of a node's mesh gets its own child object: a plain
        // mesh renderer when unskinned, a skinned one bound to the node's skin.
        private void Attach(int ni, Dictionary<string, object> n)
        {
            int m = Jx.I(n, "mesh", -1);
            if (m < 0) return;
            int sk = Jx.I(n, "skin", -1);
            Transform[] bones = null;
            Matrix4x4[] bind = null;
            Transform root = null;
            if (sk >= 0) Skin(sk, out bones, out bind, out root);
            foreach (var p in Gltf.Primitives(m))
            {
                var go = new GameObject("prim");
                go.transform.SetParent(Nodes[ni], false);
                var mat = Gltf.Mat(p.Material);
                // A node without a skin, a skin with no joints, or a primitive without bone
                // weights gets a plain mesh renderer.
                if (bones == null || bones.Length == 0 || p.Mesh.boneWeights.Length == 0)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                }
                else
                {
                    // There is one bindpose per bone, since both arrays are sized from the same
                    // joints list.
                    p.Mesh.bindposes = bind;
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = p.Mesh;
                    smr.sharedMaterial = mat;
                    smr.bones = bones;
                    smr.rootBone = root;
                    // The bounds follow the skeleton even while offscreen.
                    smr.updateWhenOffscreen = true;
                    Tune(smr, p.Mesh.vertexCount, TwoBones(p.Mesh));
                    Add(ByMesh, m, smr);
                    Add(ByNode, ni, smr);
                }
            }
        }

        private static void Add(Dictionary<int, List<SkinnedMeshRenderer>> d, int key, SkinnedMeshRenderer r)
        {
            List<SkinnedMeshRenderer> l;
            if (!d.TryGetValue(key, out l)) l = d[key] = new List<SkinnedMeshRenderer>();
            l.Add(r);
        }

        private void Skin(int si, out Transform[] bones, out Matrix4x4[] bind, out Transform root)
        {
            var skin = Jx.At(Jx.A(Gltf.Json, "skins"), si);
            var joints = Jx.A(skin, "joints");
            bones = new Transform[joints.Count];
            bind = new Matrix4x4[joints.Count];
            for (int j = 0; j < joints.Count; j++)
            {
                bones[j] = Nodes[(int)Jx.N(joints[j])];
                // Identity stays the bind when the skin has no inverseBindMatrices.
                bind[j] = Matrix4x4.identity;
            }
            int ibm = Jx.I(skin, "inverseBindMatrices", -1);
            if (ibm >= 0)
            {
                var acc = Gltf.Accessor(ibm);
                for (int j = 0; j < joints.Count; j++)
                {
                    var m = new Matrix4x4();
                    // Unity's Matrix4x4 indexer runs down columns, the same column-major order the
                    // accessor stores, so a straight copy keeps rows and columns in place. Joint j
                    // reads floats 16j through 16j+15.
                    for (int i = 0; i < 16; i++) m[i] = acc.V[j * 16 + i];
                    // The inverse bind matrix is conjugated by the mirror on both sides, so it
                    // undoes joint transforms that Trs mirrored the same way. Mir is its own
                    // inverse, so no separate inverse is needed.
                    bind[j] = Mir * m * Mir;
                }
            }
            int sk = Jx.I(skin, "skeleton", -1);
            root = sk >= 0 && sk < Nodes.Length ? Nodes[sk]
                   : (bones.Length > 0 ? bones[0] : null);
        }

        // Every blend shape the file offers, addressed by expression name,
        // gathered from both places a VRM file writes them: the 0.x master
        // list (which binds by mesh) and the 1.0 expression presets (which
        // bind by node).
        private void Expressions()
        {
            var ext = Jx.O(Gltf.Json, "extensions");
            var g0 = Jx.O(Jx.O(ext, "VRM"), "blendShapeMaster");
            foreach (var gr in Jx.A(g0, "blendShapeGroups"))
            {
                string key = (Jx.S(gr, "presetName") ?? "").ToLowerInvariant();
                var to = key == "blink" ? _blink : null;
                for (int i = 0; i < 5; i++)
                    if (key == Face0[i]) to = _face[i];
                for (int v = 0; v < 5; v++)
                    if (key == VowelNames[v]) to = _vowel[v];
                if (to == null) continue;
                foreach (var b in Jx.A(gr, "binds"))
                    Bind1(to, ByMesh, Jx.I(b, "mesh", -1), Jx.I(b, "index", -1), Jx.F(b, "weight", 100));
            }

            // These binds are added after any 0.x binds, so a file carrying both records drives
            // both.
            var v1 = Jx.O(Jx.O(Jx.O(ext, "VRMC_vrm"), "expressions"), "preset");
            Preset1(v1, "blink", _blink);
            for (int i = 0; i < 5; i++) Preset1(v1, Face1[i], _face[i]);
            // This runs after both surprised sources are read, so a name match only fills a slot
            // still empty.
            FaceByName();
            // Only the first name of each VowelPresets pair is read here.
            for (int v = 0; v < 5; v++) Preset1(v1, VowelPresets[v][0], _vowel[v]);
            if (!HasVowels) MouthByName();   // or a hand-made model that named its own
        }

        private void Preset1(Dictionary<string, object> pre, string name, List<Bind> to)
        {
            foreach (var b in Jx.A(Jx.O(pre, name), "morphTargetBinds"))
                Bind1(to, ByNode, Jx.I(b, "node", -1), Jx.I(b, "index", -1), Jx.F(b, "weight", 1) * 100f);
        }

        private static void Bind1(List<Bind> to, Dictionary<int, List<SkinnedMeshRenderer>> from, int key, int index, float w)
        {
            List<SkinnedMeshRenderer> rs;
            if (!from.TryGetValue(key, out rs)) return;
            foreach (var r in rs) to.Add(new Bind { R = r, Index = index, W = w });
        }

        // The face, driven each frame: the blink, the mood and the mouth.
        internal void Express(float blink, float mouth, int mood, float dt)
        {
            Set(_blink, blink);
            Feel(mood, dt);
            Speak(mouth, dt);
        }

        private static void Set(List<Bind> l, float v)
        {
            foreach (var b in l)
            {
                if (b.R == null) continue;                        // a mesh that is gone
                if (b.Index < 0 || b.Index >= b.R.sharedMesh.blendShapeCount) continue;
                b.R.SetBlendShapeWeight(b.Index, b.W * v);        // the file's own 0..100 scale
            }
        }

        // --- The human skeleton ------------------------------------------------
        //
        // VRM 0.x lists it as an array of bone/node records; 1.0 as an object
        // keyed by bone name. Both are read. A model naming no bone at all is
        // still accepted and walked by what its nodes are called.
        internal Dictionary<string, int> HumanBones()
        {
            if (Pmx != null) return _humanBones;       // filled in FillPmx
            var d = new Dictionary<string, int>();
            var ext = Jx.O(Gltf.Json, "extensions");
            foreach (var b in Jx.A(Jx.O(Jx.O(ext, "VRM"), "humanoid"), "humanBones"))
            {
                var bone = Jx.S(b, "bone"); int node = Jx.I(b, "node", -1);
                if (bone != null && node >= 0) d[bone] = node;
            }
            var hb = Jx.O(Jx.O(Jx.O(ext, "VRMC_vrm"), "humanoid"), "humanBones");
            // A 1.0 entry overwrites a 0.x entry of the same name.
            if (hb != null) foreach (var kv in hb) { int node = Jx.I(kv.Value, "node", -1); if (node >= 0) d[kv.Key] = node; }
            // Alias matching runs only when neither record named a bone. Fill, Core and Chain then
            // add only missing keys, so a bone the file names always beats a guess.
            if (d.Count == 0) ByName(d);
            Fill(d);
            Core(d);
            // Bone reads this cache, so for a glTF model it returns null until HumanBones has run.
            _humanBones = d;
            return d;
        }

        internal Transform Bone(string name)
        {
            int n;
            return _humanBones != null && _humanBones.TryGetValue(name, out n) && n >= 0 && n < Nodes.Length ? Nodes[n] : null;
        }

        internal static VrmModel Spawn(Gltf g, string name)
        {
            var m = new VrmModel { Gltf = g };
            m.Wrap = new GameObject("Vrm_" + name).transform;
            // On failure the wrapper is destroyed along with every node and mesh holder already
            // under it, and the exception is rethrown.
            try { m.Fill(); return m; }
            catch { UnityEngine.Object.Destroy(m.Wrap.gameObject); throw; }
        }

        private void Fill()
        {
            var nodes = Jx.A(Gltf.Json, "nodes");
            Nodes = new Transform[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i] as Dictionary<string, object>;
                Nodes[i] = new GameObject(Jx.S(n, "name") ?? "node" + i).transform;
                Nodes[i].SetParent(Wrap, false);
                // TRS is set while the node still hangs off the wrapper. The later SetParent calls
                // pass false, so these values become local to the glTF parent unchanged.
                Trs(Nodes[i], n);
            }
            // Parenting waits for a second pass so a child index may point at a node created later
            // in the array. An index outside the array is ignored, and a node listed under two
            // parents ends under the last one.
            for (int i = 0; i < nodes.Count; i++)
                foreach (var c in Jx.A(nodes[i], "children"))
                {
                    int ci = (int)Jx.N(c, -1);
                    if (ci >= 0 && ci < nodes.Count) Nodes[ci].SetParent(Nodes[i], false);
                }
            // Roots (or broken references) hang off the wrapper.
            foreach (var t in Nodes)
                if (t.parent == null) t.SetParent(Wrap, false);
            // Meshes attach only after the whole hierarchy exists, because a skin's joints and
            // skeleton may name any node.
            for (int i = 0; i < nodes.Count; i++)
                Attach(i, nodes[i] as Dictionary<string, object>);
            // This must follow every Attach. The binds look up renderers in ByMesh and ByNode,
            // which Attach fills, and a key with no renderer is dropped silently.
            Expressions();
        }

        private static void Trs(Transform t, Dictionary<string, object> n)
        {
            var p = new Vector3();
            var q = Quaternion.identity;
            var s = Vector3.one;
            var m = Jx.A(n, "matrix");
            if (m.Count == 16)
            {
                var mm = new Matrix4x4();
                for (int i = 0; i < 16; i++) mm[i] = Jx.N(m[i]);   // column-major, as glTF writes it
                p = mm.GetColumn(3);
                q = mm.rotation;
                s = mm.lossyScale;
            }
            else
            {
                var tr = Jx.A(n, "translation");
                var ro = Jx.A(n, "rotation");
                var sc = Jx.A(n, "scale");
                p = tr.Count == 3 ? new Vector3(Jx.N(tr[0]), Jx.N(tr[1]), Jx.N(tr[2])) : p;
                // A missing w reads as 1, and each missing scale component as 1.
                q = ro.Count == 4 ? new Quaternion(Jx.N(ro[0]), Jx.N(ro[1]), Jx.N(ro[2]), Jx.N(ro[3], 1)) : q;
                s = sc.Count == 3 ? new Vector3(Jx.N(sc[0], 1), Jx.N(sc[1], 1), Jx.N(sc[2], 1)) : s;
            }
            t.localPosition = new Vector3(-p.x, p.y, p.z);
            t.localRotation = new Quaternion(q.x, -q.y, -q.z, q.w);
            t.localScale = s;      // x stays positive: conjugation, not a world reflection
        }

        // --- Fallbacks, for files that do not say ---------------------------------

        // A model that binds no surprised face may still carry a morph target
        // named for it; such targets are found by name, the same way as
        // MouthByName below.
        private void FaceByName()
        {
            if (_face[4].Count > 0) return;
            foreach (var kv in ByMesh)
            {
                // Entry j of TargetNames is taken as blend shape j of the mesh; Set skips it if it
                // is out of range.
                var nm = TargetNames(kv.Key);
                for (int j = 0; j < nm.Count; j++)
                {
                    // For example, "Surprised_01" normalises to "surprised01" and matches.
                    if (!Norm(nm[j] as string).Contains("surprise")) continue;
                    Bind1(_face[4], ByMesh, kv.Key, j, 100);
                }
            }
        }

        // The face as the mood wants it, eased rather than switched. A mood
        // that asks for a surprised face the model lacks falls back to another
        // slot or to none.
        private void Feel(int mood, float dt)
        {
            int slot = mood >= 0 && mood < MoodSlot.Length ? MoodSlot[mood] : -1;
            float w = slot >= 0 ? MoodW[mood] : 0f;
            if (slot == 4 && _face[4].Count == 0)
            {
                // Without a surprised face, mood 5 shows the sorrow slot at 0.6 and mood 6 shows
                // nothing.
                slot = mood == 5 ? 2 : -1;
                w = slot < 0 ? 0f : 0.6f;
            }
            // Two frames compound to 1 - exp(-6(dt1 + dt2)), the same as one frame of their sum.
            // At 60 fps k is about 0.095, and the face gets about 95% of the way in half a second.
            float k = 1f - Mathf.Exp(-6f * dt);          // ease-out, framerate independent
            for (int i = 0; i < 5; i++)
            {
                // Every slot other than the target eases toward zero, so a mood change
                // cross-fades.
                _faceW[i] = Mathf.Lerp(_faceW[i], i == slot ? w : 0f, k);
                Set(_face[i], _faceW[i]);
            }
        }

        // For a model without vowel presets: anything whose name reads as a
        // mouth lands on the slot it speaks from - a vowel's own slot, or the
        // open one. Only unclaimed slots are filled.
        private void MouthByName()
        {
            foreach (var kv in ByMesh)
            {
                var nm = TargetNames(kv.Key);
                for (int j = 0; j < nm.Count; j++)
                {
                    string s = Norm(nm[j] as string);
                    int v = VowelNames.Length;
                    for (int i = 0; i < VowelNames.Length; i++)
                        if (s == VowelNames[i] || s == "lip" + VowelNames[i] || s == "mth" + VowelNames[i] || s == "fclmth" + VowelNames[i]) v = i;
                    List<Bind> to = v < 5 ? _vowel[v]
                        : Array.IndexOf(OpenNames, s) >= 0 ? _open : null;
                    // A slot takes only its first match across all meshes, bound to every renderer
                    // of that mesh.
                    if (to != null && to.Count == 0) Bind1(to, ByMesh, kv.Key, j, 100f);
                }
            }
        }

        private List<object> TargetNames(int mesh)
        {
            var m = Jx.At(Jx.A(Gltf.Json, "meshes"), mesh);
            var names = Jx.A(Jx.O(m, "extras"), "targetNames");
            // Falls back to the first primitive's extras when the mesh lists no target names.
            if (names.Count == 0) names = Jx.A(Jx.O(Jx.At(Jx.A(m, "primitives"), 0), "extras"), "targetNames");
            return names;
        }

        private static string Norm(string s)
        {
            return (s ?? "").ToLowerInvariant().Replace("_", "").Replace(" ", "").Replace(".", "");
        }

        // Fallback for models without a humanoid record: common Unity/Mixamo
        // bone naming, so a model that simply did not fill in its humanoid block
        // still moves instead of freezing in its rest pose.
        private static readonly Dictionary<string, string> Alias = new Dictionary<string, string>
        {
            { "hips", "hips" }, { "spine", "spine" }, { "spine1", "chest" }, { "spine2", "upperChest" },
            { "neck", "neck" }, { "head", "head" },
            { "leftarm", "leftUpperArm" }, { "leftforearm", "leftLowerArm" }, { "lefthand", "leftHand" },
            { "leftupleg", "leftUpperLeg" }, { "leftleg", "leftLowerLeg" }, { "leftfoot", "leftFoot" },
            { "rightarm", "rightUpperArm" }, { "rightforearm", "rightLowerArm" }, { "righthand", "rightHand" },
            { "rightupleg", "rightUpperLeg" }, { "rightleg", "rightLowerLeg" }, { "rightfoot", "rightFoot" },
        };

        private void ByName(Dictionary<string, int> d)
        {
            for (int i = 0; i < Nodes.Length; i++)
            {
                string raw = Nodes[i].name.ToLowerInvariant();
                int cut = raw.LastIndexOf(':');
                // For example, "mixamorig:LeftUpLeg" becomes "leftupleg", hence leftUpperLeg.
                raw = (cut >= 0 ? raw.Substring(cut + 1) : raw)
                    .Replace("mixamorig", "").Replace("_", "").Replace(" ", "").Replace(".", "");
                string bone;
                // The first node that matches a bone keeps it.
                if (Alias.TryGetValue(raw, out bone) && !d.ContainsKey(bone)) d[bone] = i;
            }
        }

        // The five digits: thumb, index, middle, ring, little (or pinky), with
        // their joint and a side letter.
        private static readonly System.Text.RegularExpressions.Regex Finger = new System.Text.RegularExpressions.Regex(
            "^(thumb|index|middle|ring|little|pinky)(metacarpal|proximal|intermediate|distal)\\.?([lr])$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // Human bones and the spellings real models use for them. An entry
        // whose name starts upper-case is sided and takes "left"/"right" in
        // front of it; a lower-case one is a centre bone.
        private static readonly string[] Parts =
        {
            "hips|hips,hip,pelvis", "spine|spine,spine0,spine01", "chest|chest,spine1,spine02",
            "upperChest|upperchest,spine2,spine03", "neck|neck,neck1", "head|head",
            "UpperArm|upperarm,uparm,arm,armupper", "LowerArm|lowerarm,forearm,armlower,elbow",
            "Hand|hand,wrist", "UpperLeg|upperleg,upleg,thigh,legupper",
            "LowerLeg|lowerleg,calf,shin,leglower,knee,leg", "Foot|foot,ankle",
            "Shoulder|shoulder,clavicle", "Toes|toes,toe,toebase",
        };

        // A bone's side, wherever the name wears it: as a prefix (left_arm,
        // J_Bip_L_Foot) or as a separate token (arm_l, Hand.L). Asked whole:
        // single letters are also parts of ordinary words.
        private static readonly System.Text.RegularExpressions.Regex SideToken = new System.Text.RegularExpressions.Regex(
            "(^|[^a-z])(l|r|left|right)(?=[^a-z]|$)", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex Prefix = new System.Text.RegularExpressions.Regex(
            "^(mixamorig|jbipc?|bip001|ccbase)", System.Text.RegularExpressions.RegexOptions.Compiled);

        private static string Side(string raw)
        {
            // The prefix check is needed because SideToken cannot see a side glued to the next
            // word, as in "leftarm".
            string side = raw.StartsWith("j_bip_l") || raw.StartsWith("left") ? "left"
                        : raw.StartsWith("j_bip_r") || raw.StartsWith("right") ? "right" : null;
            var m = SideToken.Match(raw);
            if (side == null)
            {
                if (!m.Success) return null;
                // Both "l" and "left" start with 'l'.
                side = m.Groups[2].Value[0] == 'l' ? "left" : "right";
            }
            return side;
        }

        // Bones still missing are taken from the node names: the side is read
        // off, the rest stripped of separators and known rig prefixes, and
        // matched against the Parts table. Each taken bone is logged.
        private void Core(Dictionary<string, int> found)
        {
            for (int i = 0; i < Nodes.Length; i++)
            {
                string raw = Nodes[i].name.ToLowerInvariant();
                int cut = raw.LastIndexOf(':');            // ignore a namespace
                if (cut >= 0) raw = raw.Substring(cut + 1);

                string side = Side(raw);
                // Example: "j_bip_l_upperarm" loses its "_l" token and separators to become
                // "jbipupperarm", then the prefix to become "upperarm", giving leftUpperArm.
                // "J_Bip_C_Hips" becomes "hips" with no side.
                string part = System.Text.RegularExpressions.Regex.Replace(SideToken.Replace(raw, "$1"), "[^a-z0-9]", "")
                    .Replace("left", "").Replace("right", "");
                part = Prefix.Replace(part, "");

                string bone = Key(part, side);
                // A bone already present, from the file or an earlier node, is kept.
                if (bone == null || found.ContainsKey(bone)) continue;
                found[bone] = i;
                Plugin.Log.LogInfo("VRM: bone " + bone + " taken from the node name " + Nodes[i].name);
            }

            Chain(found);
        }

        // Limb bones still unnamed after that are taken as the first child of
        // the bone above them.
        private void Chain(Dictionary<string, int> d)
        {
            var at = new Dictionary<Transform, int>();
            for (int i = 0; i < Nodes.Length; i++) at[Nodes[i]] = i;
            foreach (string s in new[] { "left", "right" })
            {
                // Upper-to-lower runs before lower-to-hand, so a hand can be found through a lower
                // arm chained one line earlier. The neck itself is never inferred.
                Below(d, at, s + "UpperArm", s + "LowerArm");
                Below(d, at, s + "LowerArm", s + "Hand");
                Below(d, at, s + "UpperLeg", s + "LowerLeg");
                Below(d, at, s + "LowerLeg", s + "Foot");
            }
            Below(d, at, "neck", "head");
        }

        private void Below(Dictionary<string, int> d, Dictionary<Transform, int> at, string up, string down)
        {
            int p;
            if (d.ContainsKey(down) || !d.TryGetValue(up, out p) || p < 0 || p >= Nodes.Length) return;
            for (int c = 0; c < Nodes[p].childCount; c++)
            {
                var t = Nodes[p].GetChild(c);
                if (t.name == "prim") continue;              // VrmModel's own mesh-node holder
                int k;
                if (!at.TryGetValue(t, out k)) continue;
                d[down] = k;
                Plugin.Log.LogInfo("VRM: bone " + down + " taken as the first child of " + up + " (" + t.name + ")");
                return;
            }
        }

        private static string Cap(string s) { return char.ToUpperInvariant(s[0]) + s.Substring(1); }

        // The human bone a name part stands for: a centre bone only without a
        // side, a sided bone only with one, or nothing.
        private static string Key(string part, string side)
        {
            foreach (var seg in Parts)
            {
                var p = seg.Split('|');
                if (Array.IndexOf(p[1].Split(','), part) < 0) continue;
                // Entries are tried in order and the first one listing the part wins. A centre
                // bone found with a side, such as "spine_l", yields nothing.
                if (!char.IsUpper(p[0][0])) return side == null ? p[0] : null;
                return side == null ? null : side + p[0];
            }
            return null;
        }

        private void Fill(Dictionary<string, int> d)
        {
            for (int i = 0; i < Nodes.Length; i++)
            {
                string raw = Nodes[i].name.ToLowerInvariant().Replace(" ", "").Replace("_", "");
                var m = Finger.Match(raw);
                string key = null;
                if (m.Success)
                {
                    // For example, "Pinky_Distal.R" becomes "pinkydistal.r" and then
                    // rightLittleDistal. The whole name must match the pattern.
                    string f = m.Groups[1].Value == "pinky" ? "little" : m.Groups[1].Value;
                    key = (m.Groups[3].Value == "l" ? "left" : "right") + Cap(f) + Cap(m.Groups[2].Value);
                }
                else switch (raw) { case "eye.l": case "lefteye": case "eyel": key = "leftEye"; break;
                                    case "eye.r": case "righteye": case "eyer": key = "rightEye"; break; }
                if (key != null && !d.ContainsKey(key)) d[key] = i;
            }
        }

        // --- The same thing, out of a PMX --------------------------------------

        // The rest pose is stated per bone in model space (a node's position is
        // made relative to its parent here), and the face shapes come from a
        // table of their own.
        internal static VrmModel SpawnPmx(PmxAsset a, string name)
        {
            var m = new VrmModel { Pmx = a };
            m.Wrap = new GameObject("Vrm_" + name).transform;
            try { m.FillPmx(); return m; }
            catch { UnityEngine.Object.Destroy(m.Wrap.gameObject); throw; }
        }

        private void FillPmx()
        {
            var bs = Pmx.F.Bones;
            if (bs.Length == 0) throw new InvalidOperationException("the model has no bones");
            Nodes = new Transform[bs.Length];
            for (int i = 0; i < bs.Length; i++)
            {
                Nodes[i] = new GameObject(bs[i].Name ?? ("bone" + i)).transform;
                Nodes[i].SetParent(Wrap, false);
            }
            for (int i = 0; i < bs.Length; i++)
            {
                int p = bs[i].Parent;
                // Loops is also true when the ancestors run into a ring that does not contain i.
                // Every such bone stays directly under the wrapper.
                bool parented = p >= 0 && p < bs.Length && !Loops(bs, i);
                // Bones never get a rest rotation or scale, so local offsets summed up the chain
                // give back the model-space rest position. Example: Rest[p] = (0, 1, 0) and
                // Rest[i] = (0, 1.4, 0) give a local position of (0, 0.4, 0).
                if (parented) Nodes[i].SetParent(Nodes[p], false);
                // Parent references must not hang bones together in a ring. A
                // bone in no loop takes the stated offset from its parent, or
                // the origin.
                Nodes[i].localPosition = Pmx.Rest[i] - (parented ? Pmx.Rest[p] : Vector3.zero);
            }
            // _humanBones must be set before the renderer and the passes below, because Bone, Appends
            // and Iks all read it. Its values are bone indices, which equal indices into Nodes.
            _humanBones = new Dictionary<string, int>(Pmx.Human);

            var r = new GameObject("prim").AddComponent<SkinnedMeshRenderer>();
            r.transform.SetParent(Wrap, false);
            r.sharedMesh = Pmx.Mesh;
            r.sharedMaterials = Pmx.Mats;
            r.bones = Nodes;                                   // VertexIndex IS the bone index
            // Nodes[0] always exists here, since a model with no bones was rejected above.
            r.rootBone = Bone("hips") ?? Nodes[0];
            r.updateWhenOffscreen = true;
            Tune(r, Pmx.Mesh.vertexCount, TwoBones(Pmx.Mesh));

            Faces(r);
            Appends();
            Iks();
        }

        private static bool Loops(PmxBone[] bs, int i)
        {
            int p = bs[i].Parent;
            for (int n = 0; n < bs.Length; n++)
            {
                if (p < 0 || p >= bs.Length) break;
                if (p == i) return true;
                p = bs[p].Parent;
            }
            // Reaching here with p still in range means bs.Length steps never ended the chain, so
            // it circles somewhere above i.
            return p >= 0 && p < bs.Length;
        }

        // Renderer fitment for large models: no shadows past a vertex budget,
        // and two-bone skinning where the weights allow it.
        internal static void Tune(SkinnedMeshRenderer r, int vertices, bool twoBones)
        {
            // Above 40000 vertices shadow casting is turned off; at or below that the existing
            // setting is kept.
            if (vertices > 40000) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.quality = twoBones ? SkinQuality.Bone2 : SkinQuality.Bone4;
        }

        internal static bool TwoBones(Mesh mesh)
        {
            foreach (var bw in mesh.boneWeights)
                if ((bw.weight0 > 0.001f ? 1 : 0) + (bw.weight1 > 0.001f ? 1 : 0) + (bw.weight2 > 0.001f ? 1 : 0) + (bw.weight3 > 0.001f ? 1 : 0) > 2)
                    return false;
            return true;
        }

        // The five faces, blink and the vowels, by the slot names the PMX
        // loader gave its shapes.
        private void Faces(SkinnedMeshRenderer r)
        {
            // The PMX loader's slot names, in _face order.
            string[] faces = { "joy", "angry", "sorrow", "relaxed", "surprised" };
            for (int i = 0; i < 5; i++) Shape(_face[i], r, faces[i]);
            Shape(_blink, r, "blink");
            for (int v = 0; v < 5; v++) Shape(_vowel[v], r, VowelNames[v]);
        }

        private void Shape(List<Bind> to, SkinnedMeshRenderer r, string slot)
        {
            int i;
            if (Pmx.Shapes.TryGetValue(slot, out i)) to.Add(new Bind { R = r, Index = i, W = 100 });
        }

        // Appended bones copy a fraction of another bone's rotation; they are
        // ordered by layer first, then by index. Human bones are never appended.
        private void Appends()
        {
            var bs = Pmx.F.Bones;
            var claimed = new HashSet<int>(_humanBones.Values);
            var order = new List<int>();
            for (int i = 0; i < bs.Length; i++)
                if (bs[i].From >= 0 && bs[i].From < bs.Length && bs[i].From != i && !claimed.Contains(i)) order.Add(i);
            // Within a layer, lower index comes first. Followers apply in this order, so one whose
            // source is itself a follower reads the rotation set earlier in the same pass.
            order.Sort((a, b) => bs[a].Layer == bs[b].Layer ? a.CompareTo(b) : bs[a].Layer.CompareTo(bs[b].Layer));
            foreach (int i in order) _follow.Add(new Follow { To = Nodes[i], From = Nodes[bs[i].From], Rate = bs[i].Rate });
        }

        internal void AppendPass()
        {
            // IK runs first so that a follower copying an IK link sees this frame's solved
            // rotation.
            SolveIk();
            foreach (var f in _follow)
                f.To.localRotation = Quaternion.SlerpUnclamped(Quaternion.identity, f.From.localRotation, f.Rate);
        }

        // Helper IK: CCD chains whose links are not human bones, hanging under
        // a driven bone other than the hips, with the angle limit PMX wrote
        // down (radians, at least one degree). The IK bone itself never moves.
        private void Iks()
        {
            var bs = Pmx.F.Bones;
            var claimed = new HashSet<int>(_humanBones.Values);
            for (int i = 0; i < bs.Length; i++)
            {
                var bone = bs[i];
                // A chain needs links, an in-range target and at least one loop.
                if (bone.IkLinks == null || bone.IkLinks.Length == 0 || bone.IkTarget < 0 || bone.IkTarget >= bs.Length || bone.IkLoop <= 0) continue;
                if (!FollowsBody(bs, i, claimed)) continue;        // nothing of the skeleton moves it
                var ls = new List<Transform>();
                bool dead = false;
                foreach (int l in bone.IkLinks)
                {
                    // Out-of-range links are stored as null only until this check drops the whole
                    // chain, so Links never holds null.
                    dead |= l < 0 || l >= bs.Length || claimed.Contains(l);   // an IK must not yank the body
                    ls.Add(l >= 0 && l < bs.Length ? Nodes[l] : null);
                }
                if (dead) continue;
                _chains.Add(new IkChain {
                    Ik = Nodes[i], Target = Nodes[bone.IkTarget], Links = ls.ToArray(),
                    Loop = Mathf.Min(bone.IkLoop, 16), Limit = Mathf.Max(1f, bone.IkLimit * Mathf.Rad2Deg)
                });
            }
            if (_chains.Count > 0) Plugin.Log.LogInfo("PMX: " + _chains.Count + " helper IK chains will follow the limbs");
        }

        private bool FollowsBody(PmxBone[] bs, int i, HashSet<int> driven)
        {
            int hips;
            int body = _humanBones.TryGetValue("hips", out hips) ? hips : -1;
            int p = bs[i].Parent;
            for (int n = 0; n < bs.Length; n++)
            {
                if (p < 0 || p >= bs.Length) break;
                // The hips do not count, so a chain hanging only under the hips or under no human
                // bone is not solved. The walk stops after bs.Length steps, so a parent ring
                // cannot trap it.
                if (driven.Contains(p) && p != body) return true;
                p = bs[p].Parent;
            }
            return false;
        }

        private void SolveIk()
        {
            float angle;
            Vector3 axis;
            foreach (var c in _chains)
            {
                // The IK bone never moves, so its position is the goal for the whole solve.
                var goal = c.Ik.position;
                for (int loop = 0; loop < c.Loop; loop++)
                {
                    // Stops once the target is within 0.0001 units of the goal.
                    if ((c.Target.position - goal).sqrMagnitude < 1e-8f) break;
                    foreach (var l in c.Links)
                    {
                        var toTarget = c.Target.position - l.position;
                        var toGoal = goal - l.position;
                        if (toTarget.sqrMagnitude < 1e-10f || toGoal.sqrMagnitude < 1e-10f) continue;
                        // Each link turns in world space by the rotation carrying its target
                        // direction onto the goal direction, clamped to Limit degrees. Near-zero
                        // vectors are skipped above because their direction is undefined.
                        var q = Quaternion.FromToRotation(toTarget, toGoal);
                        q.ToAngleAxis(out angle, out axis);
                        if (angle > c.Limit) q = Quaternion.AngleAxis(c.Limit, axis);
                        l.rotation = q * l.rotation;
                    }
                }
            }
        }

        private readonly List<Follow> _follow = new List<Follow>();
        private readonly List<IkChain> _chains = new List<IkChain>();

        private sealed class Follow { internal Transform To, From; internal float Rate; }
        private sealed class IkChain { internal Transform Ik, Target; internal Transform[] Links; internal int Loop; internal float Limit; }

        internal struct Bind
        {
            internal SkinnedMeshRenderer R;
            /// <summary>
            /// Index is a blend shape of R, and W is the full weight on the 0..100 scale.
            /// </summary>
            internal int Index;
            internal float W;
        }

        internal bool HasVowels
        {
            get { foreach (var c in _vowel) if (c.Count > 0) return true; return false; }
        }

        // ----------------------------------------------------------------------
        // Speaking. While the level is above a threshold, one vowel at a time
        // holds for a beat and the next is drawn a step or more further on.
        // A model with vowels of its own gets those; others fall back to its
        // single open-mouth shape, following the level.
        // ----------------------------------------------------------------------
        internal void Speak(float level, float dt)
        {
            bool talk = level > 0.03f;
            // Seven beats a second while talking, about 0.14 s per vowel. Silence freezes the
            // clock without resetting it. Only one beat is taken per frame, so a frame longer than
            // a beat catches up on the next.
            _clock += talk ? dt * 7.0f : 0f;
            if (_clock >= 1f)
            {
                _clock -= 1f;
                // The next vowel is one to three places ahead, never the current one. Example:
                // with _cur 4 at Time.time 2.0, 26 % 3 = 2, so (4 + 1 + 2) % 5 = 2.
                _cur = (_cur + 1 + (int)(Time.time * 13f) % 3) % 5;
            }
            // At 60 fps k is about 0.31 per frame, a time constant near 45 ms.
            float k = 1f - Mathf.Exp(-22f * dt);           // snap, without a digital stair
            for (int i = 0; i < 5; i++)
            {
                float w = talk && i == _cur ? level : 0f;
                _vowelW[i] = Mathf.Lerp(_vowelW[i], w, k);
                Set(_vowel[i], _vowelW[i]);
            }
            _openW = Mathf.Lerp(_openW, level, k);
            // _openW tracks the level either way, but the open shape is driven only when no vowel
            // slot has any bind.
            Set(_open, HasVowels ? 0f : _openW);
        }
    }
}
