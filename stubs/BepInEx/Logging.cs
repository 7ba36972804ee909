// Stand-in for the mod loader's logging (BepInEx.Logging): log levels, named log sources that print
// each line to the console, and a host-facing hook that sees every line.
using System;

namespace BepInEx.Logging
{
    /// <summary>Severity of a log line; flags so a host can filter on a set of levels.</summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>
    /// Host-facing hook: every line any log source writes passes through here.
    /// </summary>
    public static class LogHost
    {
        private static readonly object ConsoleLock = new object();

        /// <summary>Raised for every logged line with (level, source name, message).</summary>
        public static event Action<LogLevel, string, string> LineLogged;

        /// <summary>When false, lines are not printed to Console.Out (listeners still get them).</summary>
        public static bool Echo = true;

        /// <summary>Formats a line the way it is printed: "[Level:Source] message".</summary>
        public static string Format(LogLevel level, string source, string message)
        {
            return "[" + level + ":" + source + "] " + message;
        }

        internal static void Write(LogLevel level, string source, string message)
        {
            if (Echo)
            {
                lock (ConsoleLock)
                {
                    Console.Out.WriteLine(Format(level, source, message));
                    Console.Out.Flush();
                }
            }
            var handler = LineLogged;
            if (handler != null)
            {
                handler(level, source, message);
            }
        }
    }

    /// <summary>A named log source, as handed to a plug-in.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string message = data == null ? "null" : data.ToString();
            LogHost.Write(level, SourceName, message);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
