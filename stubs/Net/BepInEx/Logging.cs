// Stand-in for BepInEx 5's BepInEx.Logging (ManualLogSource writing to the console); the mod loader cannot be had here.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        // Written as the BepInEx console shows it: "[Level  :Source] message".
        public void Log(LogLevel level, object data)
        {
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
