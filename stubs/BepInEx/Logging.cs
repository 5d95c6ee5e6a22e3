// Stand-in for BepInEx.Logging: log sources hand each message to the registered listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel also has Fatal, Debug and All, and its log sources have matching methods;
    /// this stub has only these four levels.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16
    }

    public class LogEventArgs : EventArgs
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

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        internal static void Write(ManualLogSource source, LogEventArgs args)
        {
            var listeners = new List<ILogListener>(Listeners);
            foreach (var listener in listeners)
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

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Write(this, args);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
