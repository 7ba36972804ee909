using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // Spring bones from PMX rigid bodies: each physics-driven body on a bone outside the
    // humanoid chains becomes a spring bone, and bone-following bodies on those chains
    // become its collider spheres.
    internal static class PmxSpring
    {
        internal static List<SpringBone> Build(VrmModel m)
        {
            PmxAsset pmx = m.Pmx;
            PmxBone[] bones = pmx.F.Bones;
            HashSet<int> body = new HashSet<int>();
            // body holds every humanoid bone plus all of its ancestors, bounded against parent
            // cycles. Spring bones are only taken from outside this set.
            foreach (int k in m.HumanBones().Values)
            {
                for (int b = k, i = 0; b >= 0 && b < bones.Length && i < bones.Length; b = bones[b].Parent, i++)
                {
                    body.Add(b);
                }
            }
            List<SpringBone.Ball> balls = Balls(pmx, m, body);
            // Shallower bones first, so a chain is set up from its root outwards.
            SortedDictionary<int, List<int>> order = new SortedDictionary<int, List<int>>();
            HashSet<int> seen = new HashSet<int>();
            foreach (PmxBody r in pmx.F.Bodies)
            {
                // Mode 0 bodies follow their bone and make no spring. seen keeps only the first
                // body on a bone. Once the loop ends, seen is the full set of spring bones, which
                // Child prefers as targets.
                if (r.Mode == 0 || r.Bone < 0 || r.Bone >= bones.Length
                    || body.Contains(r.Bone) || !seen.Add(r.Bone))
                {
                    continue;
                }
                int depth = Depth(bones, r.Bone);
                if (!order.ContainsKey(depth))
                {
                    order[depth] = new List<int>();
                }
                order[depth].Add(r.Bone);
            }
            List<SpringBone> result = new List<SpringBone>();
            foreach (List<int> list in order.Values)
            {
                foreach (int bone in list)
                {
                    // Every spring bone shares the one balls list.
                    SpringBone sb = new SpringBone
                    {
                        Stiff = 1f, Pull = 0.3f, Drag = 0.4f, Hit = 0.02f, Balls = balls,
                    };
                    // Caps the total at 110. The break only leaves the inner list, but every later
                    // list breaks on its first bone too.
                    if (result.Count >= 110)
                    {
                        break;
                    }
                    if (sb.Setup(m.Nodes[bone], PmxSpring.Child(m, bone, seen), m.Wrap))
                    {
                        result.Add(sb);
                    }
                }
            }
            return result;
        }

        private static int Depth(PmxBone[] bs, int i)
        {
            int d = 0;
            // Counts ancestors, so a root bone has depth 0. The bound on d stops a parent cycle.
            for (int p = bs[i].Parent; p >= 0 && p < bs.Length && d < bs.Length; d++, p = bs[p].Parent)
            {
            }
            return d;
        }

        // The child a spring bone hangs toward: the first child that is itself a spring
        // bone, else the first child.
        private static Transform Child(VrmModel m, int bone, HashSet<int> have)
        {
            PmxBone[] bs = m.Pmx.F.Bones;
            Transform first = null;
            for (int i = 0; i < bs.Length; i++)
            {
                // A bone listed as its own parent is not its own child. With no child at all, null
                // is returned and Setup extends the bone along its parent's direction.
                if (bs[i].Parent == bone && i != bone)
                {
                    if (have.Contains(i))
                    {
                        return m.Nodes[i];
                    }
                    if (first == null)
                    {
                        first = m.Nodes[i];
                    }
                }
            }
            return first;
        }

        // Sphere and capsule bodies that follow their bone (mode 0) on the humanoid chains,
        // as collider spheres in their bone's frame; at most 16.
        private static List<SpringBone.Ball> Balls(PmxAsset a, VrmModel m, HashSet<int> body)
        {
            List<SpringBone.Ball> list = new List<SpringBone.Ball>();
            foreach (PmxBody r in a.F.Bodies)
            {
                // A capsule is taken as a sphere of its Size radius.
                bool round = r.Shape == 0 || r.Shape == 2;
                if (r.Mode == 0 && round && r.Size > 0f && r.Bone >= 0 && r.Bone < m.Nodes.Length
                    && body.Contains(r.Bone) && list.Count < 16)
                {
                    // Positions are scaled by 0.08 from file units and made relative to the bone's
                    // rest position. For example, a body at Y 10 on a bone resting at (0, 0.7, 0)
                    // gives offset (0, 0.1, 0), and Size 1 gives radius 0.08.
                    list.Add(new SpringBone.Ball
                    {
                        Node = m.Nodes[r.Bone],
                        Offset = new Vector3(r.X, r.Y, r.Z) * PmxAsset.Unit - a.Rest[r.Bone],
                        Radius = r.Size * PmxAsset.Unit,
                    });
                }
            }
            return list;
        }
    }
}
