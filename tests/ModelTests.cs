using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PetCompanion.Example;
using UnityEngine;
using Xunit;

namespace PetCompanion.Tests
{
    // Character files in the plug-in's models folder, chosen in the config before the game starts (useVrm + vrmModel),
    // with F6 and in the F4 3D Models page, worn by the pet and moved by its rig.
    public class ModelTests : IDisposable
    {
        Host H;
        readonly string Root = Path.Combine(Path.GetTempPath(), "petcompanion-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>Writes the model files into models/ and the choice into the config, then starts the game.</summary>
        string Boot(string model, string moreCfg = "")
        {
            string dir = Path.Combine(Root, "BepInEx", "plugins", "PetCompanion", "models"), cfg = Path.Combine(Root, "BepInEx", "config");
            Directory.CreateDirectory(Path.Combine(dir, "mini", "tex"));
            Directory.CreateDirectory(Path.Combine(dir, "previews"));
            Directory.CreateDirectory(cfg);
            File.WriteAllBytes(Path.Combine(dir, "zero.vrm"), ModelFiles.Glb(0, "Zero Chan", "Ann Author"));
            File.WriteAllBytes(Path.Combine(dir, "one.vrm"), ModelFiles.Glb(1, "One Chan", "Bo Maker"));
            File.WriteAllBytes(Path.Combine(dir, "plain.glb"), ModelFiles.Glb(-1, null, null));
            File.WriteAllBytes(Path.Combine(dir, "broken.vrm"), ModelFiles.Glb(0, "Broken", "x").Take(400).ToArray());
            File.WriteAllBytes(Path.Combine(dir, "mini", "mini.pmx"), ModelFiles.Pmx("Mini Pmx", "tex\\skin.png"));
            File.WriteAllBytes(Path.Combine(dir, "top.pmx"), ModelFiles.Pmx("Top Pmx", "skin.png"));
            File.WriteAllBytes(Path.Combine(dir, "mini", "tex", "skin.png"), ModelFiles.Png(1, 1, new byte[] { 250, 220, 200, 255 }));
            File.WriteAllBytes(Path.Combine(dir, "previews", "zero.png"), ModelFiles.Png(1, 2, new byte[] { 9, 9, 9, 255, 200, 9, 9, 255 }));
            File.WriteAllText(Path.Combine(cfg, "com.branonix.repo.petcompanion.cfg"), "[1.General]\n3D model = " + model + "\nUse a 3D model = true\n" + moreCfg);
            H = new Host(Root);
            H.Step(0.5f);
            return Log;
        }

        string Log => string.Join("\n", H.Log.ToArray());

        public void Dispose()
        {
            H?.Dispose();
            Children.Stop(_ai);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        [Fact]
        public void Vrm0CharacterIsWornAndShownInTheMenu()
        {
            string log = Boot("zero.vrm");
            Assert.Contains("VRM material 0 Skin: OPAQUE, shader", log);
            Assert.Contains("Motion: legs 0.", log);
            Assert.Contains("VRM bones: 0 finger bones bent, 0 eyes, 2 spring bones", log);
            Assert.Contains("Humanoid: wearing the character zero.vrm", log);
            Assert.NotNull(GameObject.Find("Vrm_zero.vrm").GetComponentInChildren<SkinnedMeshRenderer>());
            H.Run("key F4");
            H.Run("click " + Center("3D Models"));
            // The chosen character's title, file, author and licence, and its preview picture (1 x 2) beside them.
            Assert.Contains("'zero.vrm  |  Ann Author  |  CC0'", H.Run("screen"));
            Assert.Contains(GUIHost.Drawn, d => d.Kind == "Texture" && Math.Abs(d.Rect.height - 134) < 1 && Math.Abs(d.Rect.width - 67) < 1);
            H.Run("click " + Center("Zero Chan"));
            H.Run("scroll 30");
            string cards = H.Run("screen");
            foreach (string title in new[] { "'Zero Chan'", "'One Chan'", "'plain'", "'Mini Pmx'", "'broken'" }) Assert.Contains(title, cards);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(cards, "'Top Pmx'"));   // a .pmx at the top is listed once
            // Clicking a card wears that character.
            H.Run("click " + Center("One Chan"));
            H.Run("key F4");
            H.Step(1f);
            Assert.Contains("Humanoid: wearing the character one.vrm", Log);
        }

        [Fact]
        public void Vrm1CharacterIsWorn()
        {
            string log = Boot("one.vrm");
            Assert.Contains("VRM material 0 Skin: OPAQUE, shader", log);
            Assert.Contains("VRM bones: 0 finger bones bent, 0 eyes, 1 spring bones", log);
            Assert.Contains("Humanoid: wearing the character one.vrm", log);
        }

        [Fact]
        public void PlainGlbIsWornByItsBoneNames()
        {
            string log = Boot("plain.glb", "Pet talks = false\n");
            Assert.Contains("VRM bones: 0 finger bones bent, 0 eyes, 0 spring bones", log);
            Assert.Contains("Humanoid: wearing the character plain.glb", log);
            // Held, the silent pet's mouth hangs open at 80 %.
            Vector3 p = GameObject.Find("Pet_Player").transform.position;
            H.Run(FormattableString.Invariant($"look {p.x} 0.5 {p.z}"));
            H.Run("hold E");
            var face = GameObject.Find("Vrm_plain.glb").GetComponentInChildren<SkinnedMeshRenderer>();
            float most = 0f;
            for (int i = 0; i < 60; i++) { H.Step(Host.FrameTime); most = Math.Max(most, face.GetBlendShapeWeight(1)); }
            Assert.Equal(80f, most, 5f);
        }

        [Fact]
        public void PmxCharacterIsWornAndABrokenFileFallsBack()
        {
            string log = Boot("mini/mini.pmx");
            Assert.Contains("PMX mini.pmx: 57 vertices, 19 bones (18 humanoid), 1 materials, 3 morphs, 3 face shapes, 2 physics bodies", log);
            Assert.Contains("PMX humanoid bones: hips=center spine=upper body chest=upper body2 neck=neck head=head", log);
            Assert.Contains("VRM bones: 0 finger bones bent, 0 eyes, 1 spring bones", log);
            Assert.Contains("Humanoid: wearing the character mini/mini.pmx", log);
            // F6 steps to the next file, which is cut short: the pet falls back to the player's body.
            string f6 = H.Run("key F6") + H.Run("wait 1");
            Assert.Contains("Humanoid: could not load broken.vrm", f6);
            Assert.Contains("Could not load character broken", H.Run("screen"));
            Assert.Contains("Player body:", f6);
        }

        [Fact]
        public void RigMovesWhileWalkingIdlingTalkingAndGesturing()
        {
            Boot("zero.vrm", "[4.AI]\nAI pet = true\nLLM base URL = " + Children.AiServer(out _ai) + "\n");
            Transform wrap = GameObject.Find("Vrm_zero.vrm").transform;
            Transform Bone(string n) => wrap.GetComponentsInChildren<Transform>().First(t => t.name == n);
            Transform leg = Bone("LeftUpLeg"), arm = Bone("RightForeArm"), hair = Bone("Hair");
            var face = wrap.GetComponentInChildren<SkinnedMeshRenderer>();
            // Walking after the player: the thigh swings and moves in every frame, and the hair springs along.
            H.Run("walk 16 0");
            Assert.True(Track(leg, 15, out bool each) > 15f && each);
            Assert.True(Track(hair, 15, out each) > 1f && each);
            // Standing: the body still moves a little in every frame.
            H.Run("wait 6");
            Assert.True(Track(Bone("Spine1"), 15, out each) > 0f && each);
            // Asked to wave while happy: the arm comes up, the face smiles and the mouth speaks the reply.
            H.Run("chat please wave, I am happy");
            // The host's wait holds each frame until the HTTP reply is in, so the frames that follow are the same every run.
            H.Run("wait 0.1");
            Assert.Contains("Pet gesture: start Wave", Log);
            var mouth = new List<float>();
            for (int i = 0; i < 20; i++) { H.Step(Host.FrameTime); mouth.Add(face.GetBlendShapeWeight(1)); }
            Assert.True(Track(arm, 15, out each) > 20f && each);
            Assert.Equal(70f, face.GetBlendShapeWeight(0), 1f);             // joy at the happy mood's 0.7
            Assert.True(mouth.Max() > 10f && mouth.Min() < mouth.Max());
            // Under a low ceiling the pet crawls: the hips pitch well forward.
            Quaternion hips = Bone("Hips").localRotation;
            var ceiling = new GameObject("Low ceiling");
            ceiling.transform.position = GameObject.Find("Pet_Player").transform.position + Vector3.up * 0.5f;
            ceiling.AddComponent<BoxCollider>().size = new Vector3(6f, 0.1f, 6f);
            H.Step(2f);
            Assert.True(Quaternion.Angle(hips, Bone("Hips").localRotation) > 40f);
        }

        // How far the bone turned from its first pose over the frames, and whether it turned in every frame.
        float Track(Transform t, int frames, out bool each)
        {
            Quaternion first = t.localRotation, last = first;
            float most = 0f;
            each = true;
            for (int i = 0; i < frames; i++)
            {
                H.Step(Host.FrameTime);
                Quaternion q = t.localRotation;
                each &= Math.Abs(q.x - last.x) + Math.Abs(q.y - last.y) + Math.Abs(q.z - last.z) + Math.Abs(q.w - last.w) > 1e-6f;
                last = q;
                most = Math.Max(most, Quaternion.Angle(first, last));
            }
            return most;
        }

        Process _ai;

        static string Center(string text)
        {
            var r = GUIHost.Find(text).First(d => d.Text == text).Rect;
            return FormattableString.Invariant($"{r.center.x} {r.center.y}");
        }
    }
}
