// Part of the engine stand-in: the application and platform values the host sets.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer = 13, Android = 11 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Unity sets this per platform; here the host may, defaulting to a temp folder.
        /// </summary>
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "garrovan-data");
        public static bool isMobilePlatform { get; internal set; }
        /// <summary>
        /// Fixed true here; Unity's is false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform => isMobilePlatform ? RuntimePlatform.Android : RuntimePlatform.LinuxPlayer;
        public static string unityVersion => "6000.0.0f1";
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => EngineHost.RequestQuit();

        // Also written to standard error so that a host run shows the log.
        internal static bool echoToConsole = true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (echoToConsole) Console.Error.WriteLine((type == LogType.Log ? "" : type + ": ") + condition);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        internal static void ResetStatics()
        {
            logMessageReceived = null;
            isMobilePlatform = false;
            targetFrameRate = -1;
        }
    }
}
