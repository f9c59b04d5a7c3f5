// Stand-in for Unity's UnityEngine.Application (the engine cannot be had here): paths the host may set, OpenURL writes the address
// to the console, and the log callback that Debug raises.
using System;
using System.IO;

namespace UnityEngine
{

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // Nothing is opened: the address goes to the console.
        public static void OpenURL(string url) => Console.WriteLine("[Application] OpenURL: " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
