/*
 * Builds a model's spring bones from whichever source its file carries. A PMX model goes wholly to
 * PmxSpring. Otherwise the VRM 0.x groups are read and then the VRM 1.0 springs, all into one
 * list. A shared seen set gives each transform at most one spring bone, so a node set up in the
 * 0.x pass is not set up again. Setup runs as each bone is made, and only bones whose Setup
 * succeeds are kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // Spring bones from the model file: PMX rigid bodies, VRM 0.x secondaryAnimation or
    // VRMC_springBone. Vectors from the file are mirrored on X into Unity's frame.
    internal static class SpringSetup
    {
        internal static List<SpringBone> Build(VrmModel m)
        {
            if (m.Pmx != null)
            {
                return PmxSpring.Build(m);
            }
            List<SpringBone> list = new List<SpringBone>();
            HashSet<Transform> seen = new HashSet<Transform>();
            Dictionary<string, object> ext = Jx.O(m.Gltf.Json, "extensions");
            Springs0(m, Jx.O(Jx.O(ext, "VRM"), "secondaryAnimation"), list, seen);
            Springs1(m, Jx.O(ext, "VRMC_springBone"), list, seen);
            return list;
        }

        private static Vector3 V0(object o, Vector3 def)
        {
            if (o == null)
            {
                return def;
            }
            // Only X is negated: an offset of x 0.1, y 0, z 0 becomes (-0.1, 0, 0). A null object
            // returns def as it is, without the flip.
            return new Vector3(-Jx.F(o, "x", def.x), Jx.F(o, "y", def.y), Jx.F(o, "z", def.z));
        }

        private static Vector3 V1(List<object> a, Vector3 def)
        {
            // Anything but exactly three elements gives def unchanged.
            if (a.Count != 3)
            {
                return def;
            }
            return new Vector3(-Jx.N(a[0], def.x), Jx.N(a[1], def.y), Jx.N(a[2], def.z));
        }

        private static SpringBone Like(SpringBone p)
        {
            // Copies the group's settings; Balls is the same list object, so every bone made from
            // one template shares one collider list.
            return new SpringBone
            {
                Stiff = p.Stiff, Pull = p.Pull, Drag = p.Drag, Hit = p.Hit, Gravity = p.Gravity, Balls = p.Balls,
            };
        }

        // Every bone below a VRM 0.x root becomes a spring bone with the group's settings,
        // hanging toward its first child that is not a mesh node.
        private static void Walk(List<SpringBone> l, HashSet<Transform> seen, Transform wrap, Transform t, SpringBone p)
        {
            // A transform without a parent is skipped because Setup reads t.parent when there is
            // no child; seen stops a bone being set up twice from two roots or two groups.
            if (t == null || t.parent == null || !seen.Add(t))
            {
                return;
            }
            List<Transform> kids = new List<Transform>();
            for (int i = 0; i < t.childCount; i++)
            {
                // Children named prim are left out, both as this bone's tip and from the walk.
                if (t.GetChild(i).name != "prim")
                {
                    kids.Add(t.GetChild(i));
                }
            }
            SpringBone sb = Like(p);
            if (sb.Setup(t, kids.Count > 0 ? kids[0] : null, wrap))
            {
                l.Add(sb);
            }
            foreach (Transform kid in kids)
            {
                // Recursion passes the template p, not sb, and goes on even when this bone's Setup
                // failed, so its children can still become spring bones.
                Walk(l, seen, wrap, kid, p);
            }
        }

        private static List<List<SpringBone.Ball>> Colliders0(VrmModel m, Dictionary<string, object> sa)
        {
            List<List<SpringBone.Ball>> groups = new List<List<SpringBone.Ball>>();
            foreach (object g in Jx.A(sa, "colliderGroups"))
            {
                List<SpringBone.Ball> balls = new List<SpringBone.Ball>();
                int node = Jx.I(g, "node", -1);
                if (node >= 0 && node < m.Nodes.Length)
                {
                    foreach (object c in Jx.A(g, "colliders"))
                    {
                        balls.Add(new SpringBone.Ball
                        {
                            Node = m.Nodes[node],
                            Offset = V0(Jx.O(c, "offset"), Vector3.zero),
                            Radius = Jx.F(c, "radius", 0.05f),
                        });
                    }
                }
                // Added even when its node is out of range or it has no colliders, so positions
                // here match the group indices bone groups use.
                groups.Add(balls);
            }
            return groups;
        }

        // VRM 0.x: bone groups with their roots and collider groups.
        private static void Springs0(VrmModel m, Dictionary<string, object> sa, List<SpringBone> l, HashSet<Transform> seen)
        {
            if (sa == null)
            {
                return;
            }
            List<List<SpringBone.Ball>> groups = Colliders0(m, sa);
            foreach (object g in Jx.A(sa, "boneGroups"))
            {
                // Stiffness is looked up as stiffiness, then stiffness, then 1; gravity power
                // defaults to 0.
                SpringBone p = new SpringBone
                {
                    Stiff = Jx.F(g, "stiffiness", Jx.F(g, "stiffness", 1f)),
                    Pull = Jx.F(g, "gravityPower", 0f),
                    Drag = Jx.F(g, "dragForce", 0.4f),
                    Hit = Jx.F(g, "hitRadius", 0.02f),
                    Gravity = V0(Jx.O(g, "gravityDir"), Vector3.down),
                };
                foreach (object c in Jx.A(g, "colliderGroups"))
                {
                    int i = (int)Jx.N(c, -1f);
                    if (i >= 0 && i < groups.Count)
                    {
                        // The template's list gathers the colliders of every referenced group, and
                        // Like hands that same list to each bone of the group.
                        p.Balls.AddRange(groups[i]);
                    }
                }
                foreach (object b in Jx.A(g, "bones"))
                {
                    int i = (int)Jx.N(b, -1f);
                    if (i >= 0 && i < m.Nodes.Length)
                    {
                        Walk(l, seen, m.Wrap, m.Nodes[i], p);
                    }
                }
            }
        }

        // VRM 1.0: springs as joint lists, each joint hanging toward the next; only sphere
        // colliders are used.
        private static void Springs1(VrmModel m, Dictionary<string, object> sb, List<SpringBone> l, HashSet<Transform> seen)
        {
            if (sb == null)
            {
                return;
            }
            List<SpringBone.Ball> colliders = new List<SpringBone.Ball>();
            foreach (object c in Jx.A(sb, "colliders"))
            {
                Dictionary<string, object> sphere = Jx.O(Jx.O(c, "shape"), "sphere");
                int node = Jx.I(c, "node", -1);
                SpringBone.Ball ball = null;
                if (sphere != null && node >= 0 && node < m.Nodes.Length)
                {
                    ball = new SpringBone.Ball
                    {
                        Node = m.Nodes[node],
                        Offset = V1(Jx.A(sphere, "offset"), Vector3.zero),
                        Radius = Jx.F(sphere, "radius", 0.05f),
                    };
                }
                // A null is kept for non-sphere or badly placed colliders so list positions still
                // match collider indices; null entries are skipped when springs pick colliders.
                colliders.Add(ball);
            }
            List<object> groups = Jx.A(sb, "colliderGroups");
            foreach (object spring in Jx.A(sb, "springs"))
            {
                List<SpringBone.Ball> balls = new List<SpringBone.Ball>();
                foreach (object g in Jx.A(spring, "colliderGroups"))
                {
                    int gi = (int)Jx.N(g, -1f);
                    foreach (object c in Jx.A(gi >= 0 && gi < groups.Count ? groups[gi] : null, "colliders"))
                    {
                        int ci = (int)Jx.N(c, -1f);
                        if (ci >= 0 && ci < colliders.Count && colliders[ci] != null)
                        {
                            balls.Add(colliders[ci]);
                        }
                    }
                }
                List<object> joints = Jx.A(spring, "joints");
                // Each joint becomes a spring bone aimed at the next joint, with settings from its
                // own entry, and the last joint only serves as a tip: for joints A, B, C, A hangs
                // toward B and B toward C.
                for (int i = 0; i + 1 < joints.Count; i++)
                {
                    int a = Jx.I(joints[i], "node", -1);
                    int b = Jx.I(joints[i + 1], "node", -1);
                    // seen.Add is tested last, so a node is marked only when both indices are
                    // valid; it stays marked even if Setup then fails.
                    if (a >= 0 && b >= 0 && a < m.Nodes.Length && b < m.Nodes.Length && seen.Add(m.Nodes[a]))
                    {
                        SpringBone bone = new SpringBone
                        {
                            Stiff = Jx.F(joints[i], "stiffness", 1f),
                            Pull = Jx.F(joints[i], "gravityPower", 0f),
                            Drag = Jx.F(joints[i], "dragForce", 0.5f),
                            Hit = Jx.F(joints[i], "hitRadius", 0f),
                            Gravity = V1(Jx.A(joints[i], "gravityDir"), Vector3.down),
                            Balls = balls,
                        };
                        if (bone.Setup(m.Nodes[a], m.Nodes[b], m.Wrap))
                        {
                            l.Add(bone);
                        }
                    }
                }
            }
        }
    }
}
