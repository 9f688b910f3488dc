// Stand-in for the engine's UnityEngine.Debug: every message is a console line.
using System;

namespace UnityEngine
{
    /// <summary>Engine logging: one console line per message ("[Level : Unity] text").</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => LogException(exception, null);

        /// <summary>The exception's type, message and stack trace.</summary>
        public static void LogException(Exception exception, Object context)
        {
            Write("Exception", exception == null ? null : exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
        }

        static void Write(string level, object message)
        {
            Console.WriteLine("[" + level + " : Unity] " + (message ?? "Null"));
        }
    }
}
