// Stand-in for ManualLogSource (loader): writes "[Level:Source] text" lines to the console and to LineLogged.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>
        /// Stand-in only: raised with the level and the whole line for every line any source logs,
        /// so hosts and tests can capture the log.
        /// </summary>
        public static event Action<LogLevel, string> LineLogged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            LineLogged?.Invoke(level, line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
