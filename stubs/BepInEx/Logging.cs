// Stand-in for BepInEx's logging (BepInEx.Logging): LogLevel, ManualLogSource and Logger.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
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

    /// <summary>A named log source. Each line is printed as "[Level:Source] text" to
    /// Console.Out and kept in Logger.Lines.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    /// <summary>Makes log sources and keeps every line written through them.</summary>
    public static class Logger
    {
        private static readonly object gate = new object();

        /// <summary>Every line written so far, as printed.</summary>
        public static List<string> Lines { get; } = new List<string>();

        /// <summary>Raised with each line as printed.</summary>
        public static event Action<string> LineWritten;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + (data == null ? "null" : data.ToString());
            lock (gate)
            {
                Lines.Add(line);
                System.Console.Out.WriteLine(line);
            }
            LineWritten?.Invoke(line);
        }
    }
}
