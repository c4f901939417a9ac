// Stand-in for BepInEx's logging: ManualLogSource writes "[Level: Source] message" lines to the console.
using System;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // This stub writes straight to the console, whereas BepInEx raises LogEvent and leaves
            // writing to its registered listeners.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
