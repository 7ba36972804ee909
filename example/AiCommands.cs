using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace PetCompanion.Example
{
    /// <summary>
    /// The game's and the machine's part for the AI jobs: the player's game chat, the microphone
    /// (stubs/winmm, loaded from the plug-in folder), each host's own user-data folder (the plug-in's
    /// keys.cfg), and waiting for web requests that run in wall-clock time.
    /// </summary>
    public partial class Host
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MicFileFn([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MicTimeFn(double seconds);

        private MicFileFn _micFile;
        private MicTimeFn _micTime;

        /// <summary>Wall-clock time a `wait` gives web requests in flight, in all.</summary>
        public static TimeSpan WebWait = TimeSpan.FromSeconds(20);

        private void AddAiCommands()
        {
            // The player's game chat; the plug-in's ChatHook patches ChatMessageSend.
            _commands["chat"] = a => { Player.ChatMessageSend(string.Join(" ", a), ""); Step(FrameTime * 2); return ""; };
            _commands["mic"] = a =>
            {
                if (_micFile == null) return "no microphone (winmm.dll.so was not built)";
                string path = a.Length == 0 || a[0] == "off" ? "" : Path.GetFullPath(string.Join(" ", a));
                if (path.Length > 0 && !File.Exists(path)) return "no such file: " + path;
                _micFile(path);
                return "the microphone hears " + (path.Length > 0 ? path : "silence");
            };
            // What is heard now: audio sources playing a clip and the game's voices speaking.
            _commands["sounds"] = a =>
            {
                var sb = new StringBuilder();
                foreach (AudioSource s in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                    if (s.isPlaying && s.clip != null)
                        sb.AppendLine(s.gameObject.name + " plays " + s.clip.name + " ("
                            + s.clip.length.ToString("0.00", CultureInfo.InvariantCulture) + " s)");
                foreach (TTSVoice v in UnityEngine.Object.FindObjectsByType<TTSVoice>(FindObjectsSortMode.None))
                    if (v.isSpeaking) sb.AppendLine(v.gameObject.name + " speaks: " + v.currentText);
                return sb.ToString().TrimEnd();
            };
        }

        // Before the plug-in loads: the machine's user-data folders go under the host root, so hosts
        // don't share the plug-in's keys.cfg; the microphone stand-in is put beside the plug-in and
        // loaded from there, so the plug-in's [DllImport("winmm.dll")] reaches this same copy.
        private void StartAi()
        {
            Application.persistentDataPath = Path.Combine(Root, "AppData");
            Directory.CreateDirectory(Application.persistentDataPath);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Application.persistentDataPath);
            string built = Path.Combine(AppContext.BaseDirectory, "plugin", "winmm.dll.so");
            if (!File.Exists(built)) return;
            string so = Path.Combine(PluginDir, "winmm.dll.so");
            // Copied then renamed: a copy already loaded by this process is never rewritten in place.
            File.Copy(built, so + ".tmp", true);
            File.Move(so + ".tmp", so, true);
            IntPtr lib = NativeLibrary.Load(so);
            _micFile = Marshal.GetDelegateForFunctionPointer<MicFileFn>(NativeLibrary.GetExport(lib, "mic_set_file"));
            _micTime = Marshal.GetDelegateForFunctionPointer<MicTimeFn>(NativeLibrary.GetExport(lib, "mic_set_time"));
            EngineHost.BeforeFrame += MicClock;
        }

        // Each frame before its Updates: the microphone records in game time.
        private void MicClock(float dt) => _micTime?.Invoke(Time.unscaledTimeAsDouble);

        private void StopAi() => EngineHost.BeforeFrame -= MicClock;

        /// <summary>
        /// Runs frames for the given game time. Web requests run in wall-clock time while frames run
        /// faster, so before each frame one in flight is waited for (up to WebWait in all), and frames
        /// go on past the time while one is still in flight: its answer comes in the next frame.
        /// </summary>
        public void Wait(float seconds)
        {
            var wall = Stopwatch.StartNew();
            int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < n || (UnityWebRequest.Pending > 0 && wall.Elapsed < WebWait); i++)
            {
                while (UnityWebRequest.Pending > 0 && wall.Elapsed < WebWait) Thread.Sleep(1);
                Step(FrameTime);
            }
        }
    }
}
