// Stand-in for small engine services: Application, Debug, Random, Resources, LayerMask, QualitySettings,
// PlayerPrefs and scene management (UnityEngine.*, UnityEngine.SceneManagement).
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

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        LinuxPlayer = 13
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
            set => s_PersistentDataPath = value;
        }

        public static string dataPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static bool isBatchMode => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string unityVersion => "2022.3.0f1";
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        public static event Action quitting;
        public static event Action<string, string, LogType> logMessageReceived;
        public static event Action<string, string, LogType> logMessageReceivedThreaded;

        /// <summary>Set when Quit was called; the host decides what to do.</summary>
        public static bool QuitRequested { get; private set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            QuitRequested = true;
            quitting?.Invoke();
        }

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
                logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            }
            catch
            {
            }
        }
    }

    public enum SystemLanguage
    {
        Chinese = 6,
        English = 10,
        French = 14,
        German = 15,
        Japanese = 22,
        Korean = 23,
        Russian = 30,
        Spanish = 34,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42
    }

    public static partial class Debug
    {
        public static bool isDebugBuild => true;

        private static void Write(string level, LogType type, object message, Object context)
        {
            string text = message is string s ? s : (message?.ToString() ?? "Null");
            if (EngineHost.EchoLogToConsole)
            {
                string line = "[" + level + "] " + text;
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Console.Error.WriteLine(line);
                else Console.Out.WriteLine(line);
            }
            EngineHost.RaiseLog(level, text);
            Application.RaiseLog(text, "", type);
        }

        public static void Log(object message) => Write("Log", LogType.Log, message, null);
        public static void Log(object message, Object context) => Write("Log", LogType.Log, message, context);
        public static void LogWarning(object message) => Write("Warning", LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write("Warning", LogType.Warning, message, context);
        public static void LogError(object message) => Write("Error", LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write("Error", LogType.Error, message, context);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
            => Write("Exception", LogType.Exception, exception?.ToString(), context);

        public static void LogFormat(string format, params object[] args) => Log(string.Format(CultureInfo.InvariantCulture, format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(CultureInfo.InvariantCulture, format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(CultureInfo.InvariantCulture, format, args));

        public static void Assert(bool condition)
        {
            if (!condition) Write("Assert", LogType.Assert, "Assertion failed", null);
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write("Assert", LogType.Assert, message, null);
        }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    public static partial class Random
    {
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

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Quaternion rotation
        {
            get
            {
                // Uniform random rotation (Shoemake).
                double u1 = s_Rng.NextDouble(), u2 = s_Rng.NextDouble(), u3 = s_Rng.NextDouble();
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                return new Quaternion(
                    (float)(a * Math.Sin(2 * Math.PI * u2)),
                    (float)(a * Math.Cos(2 * Math.PI * u2)),
                    (float)(b * Math.Sin(2 * Math.PI * u3)),
                    (float)(b * Math.Cos(2 * Math.PI * u3)));
            }
        }

        public static Quaternion rotationUniform => rotation;

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
            => Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax));
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true, FindObjectsSortMode.None);

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true, FindObjectsSortMode.None);

        /// <summary>There are no packed resources here; Load finds nothing.</summary>
        public static T Load<T>(string path) where T : Object => null;

        public static Object Load(string path) => null;

        public static Object Load(string path, Type systemTypeInstance) => null;

        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        public static AsyncOperation UnloadUnusedAssets() => new CompletedOperation();

        public static void UnloadAsset(Object assetToUnload) { }

        private sealed class CompletedOperation : AsyncOperation
        {
            public CompletedOperation() { isDone = true; }
        }
    }

    public partial struct LayerMask
    {
        private int m_Mask;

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

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? (s_Names[layer] ?? "") : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (s_Names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }

        /// <summary>Host-facing: names a layer (empty or null clears it).</summary>
        public static void SetLayerName(int layer, string name)
        {
            if (layer >= 0 && layer < 32) s_Names[layer] = string.IsNullOrEmpty(name) ? null : name;
        }
    }

    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
    }

    public static partial class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => s_Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetString(string key, string value) => s_Values[key] = value;
        public static string GetString(string key, string defaultValue = "") => s_Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteKey(string key) => s_Values.Remove(key);
        public static void DeleteAll() => s_Values.Clear();
        public static void Save() { }
    }

    /// <summary>Base for data assets that live outside the scene.</summary>
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public partial struct Scene
    {
        internal string m_Name;
        internal int m_BuildIndex;

        public string name => m_Name ?? "";
        public string path => "Assets/Scenes/" + name + ".unity";
        public int buildIndex => m_BuildIndex;
        public bool isLoaded => m_Name != null;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => m_Name != null;

        public GameObject[] GetRootGameObjects()
            => EngineHost.RootObjects.Where(g => !g.m_DontDestroyOnLoad).ToArray();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Name == b.m_Name && a.m_BuildIndex == b.m_BuildIndex;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object obj) => obj is Scene s && this == s;
        public override int GetHashCode() => (m_Name ?? "").GetHashCode() ^ m_BuildIndex;
    }

    public static partial class SceneManager
    {
        private static Scene s_Active = new Scene { m_Name = "Main", m_BuildIndex = 0 };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;

        public static Scene GetActiveScene() => s_Active;

        public static bool SetActiveScene(Scene scene)
        {
            Scene old = s_Active;
            s_Active = scene;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        /// <summary>Replaces the scene: destroys every root not kept by DontDestroyOnLoad, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene old = s_Active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in EngineHost.RootObjects.Where(g => !g.m_DontDestroyOnLoad).ToArray())
                {
                    Object.DestroyImmediate(go);
                }
                sceneUnloaded?.Invoke(old);
            }
            var scene = new Scene { m_Name = sceneName, m_BuildIndex = old.m_BuildIndex + 1 };
            s_Active = scene;
            Time.s_LevelLoadTime = Time.s_Time;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene("Scene" + sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            LoadScene(sceneName);
            return Resources.UnloadUnusedAssets();
        }

        internal static void ResetAll()
        {
            s_Active = new Scene { m_Name = "Main", m_BuildIndex = 0 };
        }
    }
}
