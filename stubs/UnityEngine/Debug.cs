// Part of the engine stand-in: logging, which raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// <summary>
        /// Fixed to false here; Unity reports true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Application.RaiseLog(message?.ToString(), Environment.StackTrace, LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.RaiseLog(message?.ToString(), Environment.StackTrace, LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.RaiseLog(message?.ToString(), Environment.StackTrace, LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) =>
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.ToString(), LogType.Exception);
    }
}
