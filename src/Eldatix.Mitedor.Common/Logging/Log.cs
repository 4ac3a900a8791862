/*
 * Static logging hub that forwards every message to each registered writer and tracks, in
 * CurrentLogLevel, the highest level any writer currently wants. Adding a writer subscribes to its
 * LogLevelChanged event and may raise the maximum. Removing a writer, or a level drop from the
 * writer that held the maximum, triggers a rescan of all writers. Write does not filter by level
 * itself, so callers use CheckLogLevel to skip work no writer wants.
 */
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.Logging
{
    public static class Log
    {
        /// <summary>
        /// Highest level among registered writers; a rescan starts from Disabled, so an empty
        /// writer list yields Disabled.
        /// </summary>
        public static LogLevel CurrentLogLevel { get; private set; }

        public static IReadOnlyList<LogWriter> LogWriters => _LogWriterList;

        private static readonly List<LogWriter> _LogWriterList = new List<LogWriter>();

        public static void Write(LogLevel logLevel, string text)
        {
            foreach (var logWriter in LogWriters)
            {
                logWriter.Write(logLevel, text);
            }
        }

        public static void Write(LogLevel logLevel, string text, params object[] parameters)
        {
            // Formatting happens once before the fan-out, so every writer receives the same
            // string, and a format/argument mismatch throws before any writer is called.
            var logString = string.Format(text, parameters);
            foreach (var logWriter in LogWriters)
            {
                logWriter.Write(logLevel, logString);
            }
        }

        public static bool CheckLogLevel(LogLevel logLevel)
        {
            // Returns false for every level while the maximum is Disabled; otherwise it is true
            // for levels at or below the maximum in enum order.
            return CurrentLogLevel > LogLevel.Disabled && logLevel <= CurrentLogLevel;
        }

        public static void AddLogWriter(LogWriter logWriter)
        {
            // Duplicate adds are ignored, so a writer is subscribed once and receives each message
            // once.
            if (!_LogWriterList.Contains(logWriter))
            {
                _LogWriterList.Add(logWriter);
                logWriter.LogLevelChanged += LogWriter_LogLevelChanged;
                if (logWriter.CurrentLogLevel > CurrentLogLevel)
                {
                    CurrentLogLevel = logWriter.CurrentLogLevel;
                }
            }
        }

        public static void RemoveLogWriter(LogWriter logWriter)
        {
            if (_LogWriterList.Contains(logWriter))
            {
                _LogWriterList.Remove(logWriter);
                logWriter.LogLevelChanged -= LogWriter_LogLevelChanged;
                // Only the writer holding the maximum can lower it on removal; any other removal
                // leaves the maximum unchanged.
                if (logWriter.CurrentLogLevel == CurrentLogLevel)
                {
                    DetermineHighestLogLevel();
                }
            }
        }

        private static void LogWriter_LogLevelChanged(object sender, LogLevelChangedEventArgs e)
        {
            // A raise can update the maximum directly, but a drop matters only when this writer
            // held the maximum, which needs a full rescan.
            if (e.NewLogLevel > CurrentLogLevel)
            {
                CurrentLogLevel = e.NewLogLevel;
            }
            else if (e.OldLogLevel == CurrentLogLevel && e.NewLogLevel < CurrentLogLevel)
            {
                DetermineHighestLogLevel();
            }
        }

        private static void DetermineHighestLogLevel()
        {
            var newLogLevel = LogLevel.Disabled;
            foreach (var logWriter in _LogWriterList)
            {
                if (logWriter.CurrentLogLevel > newLogLevel)
                {
                    newLogLevel = logWriter.CurrentLogLevel;
                }
            }
            CurrentLogLevel = newLogLevel;
        }
    }

    /// <summary>
    /// Carries both levels so the handler can tell whether the changed writer held the current
    /// maximum.
    /// </summary>
    public class LogLevelChangedEventArgs : EventArgs
    {
        public LogLevel OldLogLevel { get; }
        public LogLevel NewLogLevel { get; }

        public LogLevelChangedEventArgs(LogLevel oldLogLevel, LogLevel newLogLevel)
        {
            OldLogLevel = oldLogLevel;
            NewLogLevel = newLogLevel;
        }
    }
}
