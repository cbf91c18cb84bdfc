// Stand-in for BepInEx's logging (BepInEx.Logging: LogLevel, ManualLogSource, Logger).
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's combined All level is absent here.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Sends every log line, as "[Level  :    Source] text", to each listener.</summary>
    public static class Logger
    {
        public static List<TextWriter> Listeners { get; } = new List<TextWriter>();

        internal static void Log(LogLevel level, object data) => Write(level, "BepInEx", data);

        /// <summary>
        /// No level filtering is done here, unlike BepInEx's disk and console listeners, which drop
        /// levels outside their configured set.
        /// </summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, source, data);
            lock (Listeners)
            {
                foreach (TextWriter listener in Listeners)
                {
                    listener.WriteLine(line);
                    listener.Flush();
                }
            }
        }
    }
}
