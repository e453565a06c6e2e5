// Stand-in for Unity's Debug (UnityEngine): log lines go to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// A null message leaves only the prefix here; Unity writes it as Null.
        /// </summary>
        public static void Log(object message) => System.Console.Error.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("[Unity error] " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("[Unity exception] " + exception);
    }
}
