// Stand-in for BepInEx.Logging: a ManualLogSource that writes each line to the console and keeps it (per source and in one static list) for tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class ManualLogSource : IDisposable
    {
        public static readonly List<string> AllLines = new List<string>();
        public readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (AllLines) { Lines.Add(line); AllLines.Add(line); }
            Console.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }
}
