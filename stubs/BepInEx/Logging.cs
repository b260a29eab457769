// Stand-in for BepInEx.Logging: a ManualLogSource that writes each line to the console and keeps it (per source and in one static list) for tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource : IDisposable
    {
        public static readonly List<string> AllLines = new List<string>();
        public readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (AllLines) { Lines.Add(line); AllLines.Add(line); }
            Console.WriteLine(line);
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level + ":" + ((Source as ManualLogSource)?.SourceName) + "] " + Data;
    }
}
