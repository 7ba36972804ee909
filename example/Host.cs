using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PetCompanion.Example
{
    /// <summary>
    /// The mod loader's and the game's part: lays out the plug-in and config folders, loads the plug-in
    /// like the loader, builds a level with the local player and runs the frame loop in game time.
    /// Commands come one a line; each returns what it printed.
    /// </summary>
    public partial class Host : IDisposable
    {
        public const float FrameTime = 1f / 30f;
        public readonly string Root, PluginDir, ConfigDir;
        public readonly List<string> Log = new List<string>();
        public PlayerAvatar Player;
        public Camera Cam;
        private readonly Dictionary<string, Func<string[], string>> _commands;
        private readonly StringBuilder _out = new StringBuilder();
        private string _guid;
        private Vector3? _walkTo;

        public Host(string root, string playerName = "Player", string join = null)
        {
            Root = Path.GetFullPath(root);
            PluginDir = Path.Combine(Root, "BepInEx", "plugins", "PetCompanion");
            ConfigDir = Path.Combine(Root, "BepInEx", "config");
            Directory.CreateDirectory(Path.Combine(PluginDir, "models"));
            Directory.CreateDirectory(Path.Combine(PluginDir, "lang"));
            Directory.CreateDirectory(ConfigDir);
            _commands = new Dictionary<string, Func<string[], string>>(StringComparer.OrdinalIgnoreCase);
            AddCommands();
            LogHost.Echo = false;
            LogHost.LineLogged += OnLog;
            EngineHost.Reset();
            Paths.ConfigPath = ConfigDir;
            if (join != null)
            {
                string[] hp = join.Split(':');
                if (!PhotonHost.Join(hp[0], int.Parse(hp[1], CultureInfo.InvariantCulture), playerName))
                    throw new InvalidOperationException("could not join the room at " + join);
            }
            else PhotonHost.Offline(playerName);
            Player = GameHost.CreateWorld(playerName);
            EnterRoom();
            var camGo = new GameObject("Main Camera");
            camGo.tag = "MainCamera";
            Cam = camGo.AddComponent<Camera>();
            StartAi();
            LoadPlugin();
            Step(FrameTime);
        }

        // Copies the built plug-in into the plug-in folder and adds its plug-in class to a GameObject, like the loader.
        private void LoadPlugin()
        {
            string built = Path.Combine(AppContext.BaseDirectory, "plugin", "PetCompanion.dll");
            string dll = Path.Combine(PluginDir, "PetCompanion.dll");
            File.Copy(built, dll, true);
            // Each host gets its own load of the plug-in, so its static state starts fresh; the engine,
            // loader and game assemblies are shared with the host.
            var asm = new AssemblyLoadContext("plugin:" + Root).LoadFromAssemblyPath(dll);
            Type type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            _guid = type.GetCustomAttribute<BepInPlugin>().GUID;
            new GameObject("BepInEx_Manager").AddComponent(type);
        }

        private void OnLog(LogLevel level, string source, string message)
        {
            string line = "[" + level + ":" + source + "] " + message;
            lock (Log) Log.Add(line);
        }

        /// <summary>Runs frames for the given game time.</summary>
        public void Step(float seconds)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < n; i++)
            {
                PhotonHost.Pump();
                GameFrame();
                NetFrame();
                EngineHost.Step(FrameTime);
            }
        }

        // The game's per-frame part: the local player walks, the camera sits at the player's eyes.
        private void GameFrame()
        {
            if (Player == null) return;
            if (_walkTo.HasValue)
            {
                Vector3 to = _walkTo.Value, p = Player.transform.position;
                Vector3 d = to - p;
                d.y = 0f;
                float step = 3.5f * FrameTime;
                if (d.magnitude <= step) { Player.transform.position = new Vector3(to.x, p.y, to.z); _walkTo = null; }
                else
                {
                    Player.transform.rotation = Quaternion.LookRotation(d.normalized);
                    Player.transform.position = p + d.normalized * step;
                }
            }
            if (Cam != null)
                Cam.transform.SetPositionAndRotation(Player.transform.position + Vector3.up * 1.5f,
                    _look ?? Player.transform.rotation);
        }

        private Quaternion? _look;

        /// <summary>Runs one command line and returns what it printed.</summary>
        public string Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            int logStart = Log.Count;
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string result;
            if (_commands.TryGetValue(parts[0], out var cmd))
            {
                try { result = cmd(parts.Skip(1).ToArray()); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    result = "bad command: " + line + " (" + e.Message + ")";
                }
            }
            else result = "unknown command: " + parts[0];
            var sb = new StringBuilder();
            lock (Log)
                for (int i = logStart; i < Log.Count; i++) sb.AppendLine(Log[i]);
            if (!string.IsNullOrEmpty(result)) sb.AppendLine(result);
            return sb.ToString();
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static KeyCode Key(string s)
        {
            KeyCode k = GUIHost.ParseKeyName(s);
            return k != KeyCode.None ? k : throw new ArgumentException("unknown key " + s);
        }

        private void AddCommands()
        {
            _commands["wait"] = a => { Wait(F(a[0])); return ""; };
            _commands["key"] = a => { GUIHost.PressKey(Key(a[0])); Step(FrameTime * 2); return ""; };
            _commands["hold"] = a => { GUIHost.HoldKey(Key(a[0])); Step(FrameTime); return ""; };
            _commands["release"] = a => { GUIHost.ReleaseKey(Key(a[0])); Step(FrameTime); return ""; };
            _commands["type"] = a => { GUIHost.TypeText(string.Join(" ", a)); Step(FrameTime * 2); return ""; };
            _commands["click"] = a => { GUIHost.Click(F(a[0]), F(a[1])); Step(FrameTime * 3); return ""; };
            _commands["scroll"] = a => { GUIHost.Scroll(F(a[0])); Step(FrameTime * 2); return ""; };
            _commands["screen"] = a => GUIHost.ScreenText();
            _commands["scene"] = a => a.Length > 0 ? TreeText(a[0]) : SceneText();
            _commands["level"] = a => { GameHost.SetLevel(a[0]); Step(1f); return "level " + a[0]; };
            _commands["walk"] = a =>
            {
                _walkTo = new Vector3(F(a[0]), 0f, F(a[1]));
                for (int i = 0; i < 3000 && _walkTo.HasValue; i++) Step(FrameTime);
                return "at " + Fmt(Player.transform.position);
            };
            _commands["look"] = a =>
            {
                Vector3 d = new Vector3(F(a[0]), F(a[1]), F(a[2])) - (Player.transform.position + Vector3.up * 1.5f);
                _look = d.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(d.normalized) : (Quaternion?)null;
                Step(FrameTime);
                return "";
            };
            AddGameCommands();
            AddWorldCommands();
            AddAiCommands();
            AddNetCommands();
        }

        internal static string Fmt(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        /// <summary>The root objects not hidden from the hierarchy, with their positions.</summary>
        /// <summary>The named object's hierarchy with local rotations (Euler degrees) and skinned meshes' blend-shape weights.</summary>
        public string TreeText(string name)
        {
            GameObject root = GameObject.Find(name);
            if (root == null) return "no object " + name;
            var sb = new StringBuilder();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                int depth = 0;
                for (Transform p = t; p != root.transform; p = p.parent) depth++;
                sb.Append(' ', depth * 2).Append(t.name).Append(' ').Append(Fmt(t.localRotation.eulerAngles));
                var smr = t.GetComponent<SkinnedMeshRenderer>();
                if (smr != null && smr.sharedMesh != null)
                    for (int i = 0; i < smr.sharedMesh.blendShapeCount; i++)
                        sb.Append(' ').Append(smr.sharedMesh.GetBlendShapeName(i)).Append('=').Append(smr.GetBlendShapeWeight(i).ToString("0.0", CultureInfo.InvariantCulture));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public string SceneText()
        {
            var sb = new StringBuilder();
            foreach (GameObject go in EngineHost.AllObjects)
            {
                // Objects hidden from the hierarchy (the ground) are left out, as the editor does.
                if (go == null || go.transform.parent != null || (go.hideFlags & HideFlags.HideInHierarchy) != 0) continue;
                sb.Append(go.name).Append(' ').Append(Fmt(go.transform.position));
                if (!go.activeSelf) sb.Append(" (inactive)");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            LogHost.LineLogged -= OnLog;
            StopNet();
            StopAi();
            // The patches are removed by owner. UnpatchAll removes each by its method, which Harmony finds
            // again by module id and token; every host's copy of the plug-in has the same ones, so it may
            // find another host's copy, remove nothing and leave this host's patch on for the next host.
            if (_guid != null)
            {
                var harmony = new Harmony(_guid);
                foreach (MethodBase m in harmony.GetPatchedMethods().ToList()) harmony.Unpatch(m, HarmonyPatchType.All, _guid);
            }
            EngineHost.Reset();
        }
    }
}
