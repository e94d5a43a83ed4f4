// Stand-in for BepInEx.Logging (BepInEx.dll): ManualLogSource writes "[Level  :Source] message" lines to
// standard output, one whole line at a time, flushed. As BepInEx's console default, Debug lines are shown only
// when ConsoleLevels includes Debug.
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
        private static readonly object s_lock = new object();

        /// <summary>The levels written to the console (BepInEx's default: all but Debug).</summary>
        public static LogLevel ConsoleLevels = LogLevel.All & ~LogLevel.Debug;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            if ((level & ConsoleLevels) == 0) return;
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (s_lock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
