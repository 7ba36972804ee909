// Stand-in for small engine services: Application, Debug, Random, Resources, LayerMask, QualitySettings
// and scene management (UnityEngine.*, UnityEngine.SceneManagement).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public static partial class Application
    {
        private static string s_PersistentDataPath;

        /// <summary>Folder for saved data; the host may set it (default: a folder under the temp directory).</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "engine-standin", "persistent");
                    try { Directory.CreateDirectory(s_PersistentDataPath); } catch { }
                }
                return s_PersistentDataPath;
            }
            // Unlike Unity, whose persistentDataPath is read-only, the host can set this path;
            // until then it points at a folder under the system temp directory.
            set => s_PersistentDataPath = value;
        }
    }

    public static partial class Debug
    {
        /// <summary>
        /// The context argument is ignored, and nothing is written at all unless
        /// EngineHost.EchoLogToConsole is set; Unity always records the message in its log.
        /// </summary>
        private static void Write(string level, LogType type, object message, Object context)
        {
            string text = message is string s ? s : (message?.ToString() ?? "Null");
            if (EngineHost.EchoLogToConsole)
            {
                string line = "[" + level + "] " + text;
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Console.Error.WriteLine(line);
                else Console.Out.WriteLine(line);
            }
        }

        public static void Log(object message) => Write("Log", LogType.Log, message, null);
        public static void LogWarning(object message) => Write("Warning", LogType.Warning, message, null);
        public static void LogError(object message) => Write("Error", LogType.Error, message, null);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
            => Write("Exception", LogType.Exception, exception?.ToString(), context);
    }

    public static partial class Random
    {
        /// <summary>
        /// Starts from a fixed seed, so every run gives the same sequence; Unity seeds its
        /// generator differently on each start.
        /// </summary>
        private static System.Random s_Rng = new System.Random(12345);
        private static int s_Seed = 12345;

        public static int seed
        {
            get => s_Seed;
            set
            {
                s_Seed = value;
                s_Rng = new System.Random(value);
            }
        }

        public static void InitState(int seed) => Random.seed = seed;

        public static float value => (float)s_Rng.NextDouble();

        /// <summary>Float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (float)s_Rng.NextDouble() * (maxInclusive - minInclusive);

        /// <summary>Int in [minInclusive, maxExclusive); returns min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return s_Rng.Next(minInclusive, maxExclusive);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    float m = v.magnitude;
                    if (m > 1e-4f) return v / m;
                }
            }
        }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true, FindObjectsSortMode.None);
    }

    public partial struct LayerMask
    {
        private static readonly string[] s_Names = BuildNames();

        private static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            // Layers the game defines (indices are this stand-in's own choice).
            n[8] = "Player";
            n[9] = "PlayerVisuals";
            n[10] = "PlayerOnlyCollision";
            n[11] = "Enemy";
            n[12] = "StaticGrabObject";
            n[13] = "Triggers";
            n[14] = "NavmeshOnly";
            n[15] = "RoomVolume";
            n[16] = "PhysGrabObject";
            n[17] = "PhysGrabObjectCart";
            n[18] = "PhysGrabObjectHinge";
            n[19] = "CollisionCheck";
            n[20] = "LightVolume";
            n[21] = "HideTriggers";
            n[22] = "Interactable";
            return n;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? (s_Names[layer] ?? "") : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (s_Names[i] == layerName) return i;
            }
            return -1;
        }
    }

    public static partial class QualitySettings
    {
        /// <summary>
        /// Settable here; Unity's activeColorSpace is read-only.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    /// <summary>Base for data assets that live outside the scene.</summary>
    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only Activator runs, so no Awake or OnEnable is called, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal string m_Name;
        internal int m_BuildIndex;

        /// <summary>
        /// Compares name and build index, so two scenes sharing both count as equal here; Unity
        /// compares scene handles.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) => a.m_Name == b.m_Name && a.m_BuildIndex == b.m_BuildIndex;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object obj) => obj is Scene s && this == s;
        public override int GetHashCode() => (m_Name ?? "").GetHashCode() ^ m_BuildIndex;
    }

    public static partial class SceneManager
    {
        private static Scene s_Active = new Scene { m_Name = "Main", m_BuildIndex = 0 };

        internal static void ResetAll()
        {
            s_Active = new Scene { m_Name = "Main", m_BuildIndex = 0 };
        }
    }
}
