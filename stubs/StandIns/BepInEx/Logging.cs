// Stand-in for BepInEx's log sources: prints to the console and keeps every printed line.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32,
    }

    public class ManualLogSource
    {
        /// <summary>Every line any source printed, in order, so tests can assert on logs.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
