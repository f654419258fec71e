// Stand-in for BepInEx.Logging: a ManualLogSource writes "[Level  : Source] text" lines to Console.Out.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Prints directly, while BepInEx raises LogEvent for its registered listeners instead.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level,-7}: {SourceName}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
