/*
 * Base log writer that filters entries by level, formats them and hands each finished line to a
 * subclass's WriteRaw. Write checks the level, builds the line through CreateStandardOutputString,
 * which may consult GetCallingNamespace and GetEntryIsHidden, and skips null or empty results.
 * ChangeLogLevel swaps the level, runs the ChangeLogLevelPost hook and then raises
 * LogLevelChanged.
 */
using System;

namespace Eldatix.Mitedor.Common.Logging;

public abstract class LogWriter
{
    public event EventHandler<LogLevelChangedEventArgs> LogLevelChanged;

    protected readonly bool isLoggingCallingNamespace;

    public LogLevel CurrentLogLevel { get; private set; }

    protected LogWriter(LogLevel logLevel, bool isLoggingCallingNamespace = false)
    {
        CurrentLogLevel = logLevel;
        this.isLoggingCallingNamespace = isLoggingCallingNamespace;
    }

    protected virtual string CreateStandardOutputString(LogLevel logLevel, string text)
    {
        if (isLoggingCallingNamespace)
        {
            var callerNamespace = GetCallingNamespace() ?? "unknown";
            if (GetEntryIsHidden(logLevel, callerNamespace))
            {
                // Returning null is how a hidden entry is dropped, because Write skips null or
                // empty lines.
                return null;
            }

            if (callerNamespace.Length > 24)
            {
                callerNamespace = $"..{callerNamespace[^22..]}";
            }

            return $"{DateTime.Now:HH:mm:ss.fff} L{(int) logLevel} ({Environment.CurrentManagedThreadId,2}) | {callerNamespace,-24} | {text}";
        }

        return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {logLevel,-10} ({Environment.CurrentManagedThreadId,2}): {text}";
    }

    /// <summary>
    /// Override in derived class to hide entries for a log level and calling namespace.
    /// </summary>
    protected virtual bool GetEntryIsHidden(LogLevel logLevel, string callingNamespace) => false;

    protected virtual string GetCallingNamespace()
    {
        var stackTrace = new System.Diagnostics.StackTrace();
        // Reads a fixed stack depth: frame 4 when more than three frames exist, otherwise frame 3.
        // Frame 0 is this method, so any added or removed call layer between the logging caller
        // and here changes whose namespace is reported.
        return (stackTrace.FrameCount > 3 ? stackTrace.GetFrame(4) : stackTrace.GetFrame(3)).GetMethod().ReflectedType.Namespace;
    }

    public virtual void Write(LogLevel logLevel, string text)
    {
        // An entry passes only when the writer is not Disabled and the entry's level value is not
        // greater than CurrentLogLevel.
        if (CurrentLogLevel == LogLevel.Disabled || logLevel > CurrentLogLevel)
        {
            return;
        }

        var outputString = CreateStandardOutputString(logLevel, text);
        if (!String.IsNullOrEmpty(outputString))
        {
            WriteRaw(outputString);
        }
    }

    public virtual void Write(LogLevel logLevel, string text, params object[] parameters)
    {
        if (CurrentLogLevel == LogLevel.Disabled || logLevel > CurrentLogLevel)
        {
            return;
        }

        // Formatting runs only after the level check, so filtered entries never pay for
        // string.Format.
        var formattedString = string.Format(text, parameters);
        var outputString = CreateStandardOutputString(logLevel, formattedString);
        if (!String.IsNullOrEmpty(outputString))
        {
            WriteRaw(outputString);
        }
    }

    protected abstract void WriteRaw(string text);

    public void ChangeLogLevel(LogLevel newLogLevel)
    {
        if (CurrentLogLevel != newLogLevel)
        {
            var oldLogLevel = CurrentLogLevel;
            // The new level is set before the hook and the event run, so both see it through
            // CurrentLogLevel. Setting the same level again does nothing.
            CurrentLogLevel = newLogLevel;
            ChangeLogLevelPost(oldLogLevel, newLogLevel);

            LogLevelChanged?.Invoke(this, new LogLevelChangedEventArgs(oldLogLevel, newLogLevel));
        }
    }

    protected virtual void ChangeLogLevelPost(LogLevel oldLogLevel, LogLevel newLogLevel)
    {
        // Optionally override by derived classes
    }
}
