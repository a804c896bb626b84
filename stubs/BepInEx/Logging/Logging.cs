// Stand-in for the mod loader's logging (not the real loader code): named log sources and a static list of listeners.
using System;
using System.Collections.Generic;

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
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString()
        {
            return "[" + Level + ":" + Source.SourceName + "] " + Data;
        }
    }

    /// <summary>
    /// Receives every line logged through any source.
    /// </summary>
    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>
    /// The log sink: hosts add listeners here to read what plug-ins log.
    /// </summary>
    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();

        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, source);
            foreach (ILogListener listener in Listeners.ToArray())
            {
                listener.LogEvent(source, args);
            }
        }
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
            Logger.Write(this, level, data);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}
