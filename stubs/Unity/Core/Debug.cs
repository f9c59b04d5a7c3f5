// Stand-in for Unity's UnityEngine.Debug (the engine cannot be had here): messages go to the console as "[Level:Unity] message" and to
// Application.logMessageReceived.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Debug, this stub has no Log method, and LogException ignores its context
    /// argument.
    /// </summary>
    public static class Debug
    {

        static void Write(LogType type, string message, string stackTrace = "")
        {
            string level = type switch
            {
                LogType.Log => "Info",
                LogType.Warning => "Warning",
                _ => "Error",
            };
            Console.WriteLine("[" + level + ":Unity] " + message + (type == LogType.Exception && stackTrace.Length > 0 ? "\n" + stackTrace : ""));
            Application.RaiseLog(message, stackTrace, type);
        }

        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");

        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");

        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
