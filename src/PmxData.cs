using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PetCompanion
{
    // A reader for the PMX format's primitive fields: little-endian numbers, sized index
    // fields and length-prefixed text in the encoding the header names.
    internal sealed class PmxReader
    {
        private readonly byte[] _d;
        private int _p;
        internal bool Utf8;
        internal int Left { get { return _d.Length - _p; } }

        internal PmxReader(byte[] data)
        {
            _d = data;
        }

        /// <summary>
        /// Every read goes through this bounds check, so a truncated file throws
        /// InvalidDataException instead of reading past the buffer. A negative count is refused
        /// too, which keeps Skip from moving backwards.
        /// </summary>
        private void Need(int n)
        {
            if (n < 0 || n > _d.Length - _p)
            {
                throw new InvalidDataException("the PMX file ends too early");
            }
        }

        internal int Byte() { Need(1); return _d[_p++]; }

        internal int UShort()
        {
            Need(2);
            ushort v = BitConverter.ToUInt16(_d, _p);
            _p += 2;
            return v;
        }
        internal int Int()
        {
            Need(4);
            int v = BitConverter.ToInt32(_d, _p);
            _p += 4;
            return v;
        }
        internal float Float()
        {
            Need(4);
            float v = BitConverter.ToSingle(_d, _p);
            _p += 4;
            return v;
        }
        internal void Skip(int n) { Need(n); _p += n; }

        /// <summary>
        /// Each value is bounds-checked on its own, so a short file can throw after part of the
        /// target range has already been filled.
        /// </summary>
        internal void Floats(float[] to, int at, int n)
        {
            for (int i = 0; i < n; i++)
            {
                to[at + i] = Float();
            }
        }

        // An index field is an integer whose width comes from the header byte. The top
        // value of a 1- or 2-byte index means “none” (-1) on every index EXCEPT a vertex,
        // where it stays valid.
        internal int Index(int size, bool vertex)
        {
            switch (size)
            {
                case 1: { int v = Byte(); return vertex || v != 0xFF ? v : -1; }
                case 2: { int v = UShort(); return vertex || v != 0xFFFF ? v : -1; }
                // A 4-byte index is read signed, so its -1 comes through unchanged. On a vertex
                // index, 0xFF and 0xFFFF stay 255 and 65535.
                case 4: return Int();
                default: throw new InvalidDataException("bad index size " + size);
            }
        }

        internal string Text()
        {
            // The prefix counts bytes, not characters. A length beyond the remaining data is
            // rejected before decoding.
            int n = Int();
            if (n < 0 || n > Left)
            {
                throw new InvalidDataException("bad text length in the PMX file");
            }
            // Encoding.Unicode is UTF-16 little-endian. Utf8 starts false, so it must be set from
            // the header before the first Text call.
            string s = (Utf8 ? Encoding.UTF8 : Encoding.Unicode).GetString(_d, _p, n);
            _p += n;
            return s;
        }
    }

    // One morph record: its names, its kind and its raw index and value data.
    internal sealed class PmxMorph
    {
        internal string Name;
        internal string NameEn;
        internal int Kind;
        /// <summary>
        /// Empty arrays rather than null, so a morph with no data can still be walked by Length.
        /// </summary>
        internal int[] Index = new int[0];
        internal float[] Data = new float[0];
    }

    // Humanoid roles, read out of the bone names: Japanese bone names first, with the
    // English name as a second channel.
    internal static class PmxNames
    {
        // Single bones, as "Japanese name|English name|role".
        private static readonly string[] Single =
        {
            "センター|center|center",
            "グルーブ|groove|groove",
            "腰|waist|waist",
            "下半身|lower body|lower",
            "上半身|upper body|spine",
            "上半身2|upper body2|chest",
            "首|neck|neck",
            "頭|head|head",
        };

        // Mirrored bones, as "Japanese stem|English stem|role". The Japanese name takes a
        // 左/右 prefix, the English one an _l/_r suffix.
        private static readonly string[] Sided =
        {
            "肩|shoulder|Shoulder", "腕|arm|UpperArm",     "ひじ|elbow|LowerArm",
            "肘|elbow|LowerArm",    "膝|knee|LowerLeg",    "手首|wrist|Hand",
            "足|leg|UpperLeg",      "ひざ|knee|LowerLeg",  "足首|ankle|Foot",
            "足先EX|toe|Toes",      "つま先|toe|Toes",     "目|eye|Eye",
            "親指0|thumb0|ThumbMetacarpal", "親指1|thumb1|ThumbProximal",
            "親指2|thumb2|ThumbDistal",
            "人指1|fore1|IndexProximal",    "人指2|fore2|IndexIntermediate",
            "人指3|fore3|IndexDistal",
            "中指1|middle1|MiddleProximal", "中指2|middle2|MiddleIntermediate",
            "中指3|middle3|MiddleDistal",
            "薬指1|third1|RingProximal",    "薬指2|third2|RingIntermediate",
            "薬指3|third3|RingDistal",
            "小指1|little1|LittleProximal", "小指2|little2|LittleIntermediate",
            "小指3|little3|LittleDistal",
        };

        private static Dictionary<string, string> _jp;
        private static Dictionary<string, string> _en;

        // Fullwidth ASCII characters (U+FF01-U+FF5E) become their halfwidth forms and all
        // spaces, ideographic ones too, come out; matching is exact afterwards.
        internal static string Norm(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s ?? "")
            {
                // For example, '２' (U+FF12) minus 0xFEE0 is '2', so "上半身２" matches the table's
                // "上半身2". A null name gives the empty string.
                char c = ch >= 0xFF01 && ch <= 0xFF5E ? (char)(ch - 0xFEE0) : ch;
                if (c != ' ' && c != '\u3000')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private static void Build()
        {
            _jp = new Dictionary<string, string>();
            _en = new Dictionary<string, string>();
            foreach (string s in Single)
            {
                string[] p = s.Split('|');
                _jp[p[0]] = p[2];
                // English keys of single bones are normalised too, so "upper body2" is stored as
                // "upperbody2" to match an input whose spaces were removed.
                _en[Norm(p[1]).ToLowerInvariant()] = p[2];
            }
            foreach (string s in Sided)
            {
                string[] p = s.Split('|');
                // Roles are joined in camel case: "left" + "UpperLeg" gives "leftUpperLeg", the
                // key Common looks up. Stems listed twice map to the same role, so overwriting
                // changes nothing.
                _jp["左" + p[0]] = "left" + p[2];
                _jp["右" + p[0]] = "right" + p[2];
                _en[p[1] + "_l"] = "left" + p[2];
                _en[p[1] + "_r"] = "right" + p[2];
            }
        }

        // Humanoid name -> bone index. The first bone of each role wins; hips is then the
        // bone found by Common, when there is one.
        internal static Dictionary<string, int> Map(PmxBone[] bones)
        {
            // The tables are built on the first Map call.
            if (_jp == null)
            {
                Build();
            }
            Dictionary<string, int> map = new Dictionary<string, int>();
            for (int i = 0; i < bones.Length; i++)
            {
                string role;
                // The Japanese name is tried first. The English name is only looked up when that
                // misses, and it is matched case-insensitively.
                if (_jp.TryGetValue(Norm(bones[i].Name), out role)
                    || _en.TryGetValue(Norm(bones[i].NameEn).ToLowerInvariant(), out role))
                {
                    // Bones are scanned in file order, so a later bone with the same role is
                    // ignored.
                    if (!map.ContainsKey(role))
                    {
                        map[role] = i;
                    }
                }
            }
            int common = Common(bones, map);
            if (common >= 0)
            {
                // No table entry yields "hips", so this is its only source.
                map["hips"] = common;
            }
            return map;
        }

        // The first bone that the spine and the left leg share as an ancestor; without a
        // spine, a leg or a shared ancestor, the center bone, else -1.
        private static int Common(PmxBone[] bones, Dictionary<string, int> map)
        {
            int spine;
            if (!map.TryGetValue("spine", out spine) || !map.TryGetValue("leftUpperLeg", out int leg))
            {
                int center;
                return map.TryGetValue("center", out center) ? center : -1;
            }
            HashSet<int> onSpine = new HashSet<int>();
            // The step counter allows at most one step per bone, so a parent cycle cannot loop
            // forever. An out-of-range parent ends the chain. The spine bone itself is included.
            for (int b = spine, i = 0; b >= 0 && b < bones.Length && i < bones.Length; b = bones[b].Parent, i++)
            {
                onSpine.Add(b);
            }
            // Walking up from the left upper leg, the first bone also on the spine's chain is the
            // nearest shared ancestor.
            for (int b = leg, i = 0; b >= 0 && b < bones.Length && i < bones.Length; b = bones[b].Parent, i++)
            {
                if (onSpine.Contains(b))
                {
                    return b;
                }
            }
            int cen;
            return map.TryGetValue("center", out cen) ? cen : -1;
        }
    }
}
