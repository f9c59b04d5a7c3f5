// Stand-in for Unity's UnityEngine.Application (the engine cannot be had here): paths the host may set, OpenURL writes the address
// to the console, and the log callback that Debug raises.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event Action quitting;

        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data");

        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityStandIn", "persistent");

        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "UnityStandIn", "cache");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isMobilePlatform => false;

        public static bool isFocused => true;

        public static bool runInBackground { get; set; } = true;

        public static int targetFrameRate { get; set; } = -1;

        public static string version { get; set; } = "1.0";

        public static string unityVersion => "6000.0.0f1";

        public static string productName { get; set; } = "Game";

        public static string companyName { get; set; } = "Company";

        public static string identifier => "com." + companyName + "." + productName;

        // Nothing is opened: the address goes to the console.
        public static void OpenURL(string url) => Console.WriteLine("[Application] OpenURL: " + url);

        // The process is left running; only the quitting event is raised.
        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            Console.WriteLine("[Application] Quit(" + exitCode + ")");
            quitting?.Invoke();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
