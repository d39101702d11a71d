// Stand-in for the BepInEx plugin loader: the log levels and ManualLogSource writing to the console.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        // With several flags set, the most severe one names the line.
        public void Log(LogLevel level, object data)
        {
            LogLevel shown = level & (LogLevel)(-(int)level);
            Console.Out.WriteLine($"[{shown,-7}:{SourceName,10}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
