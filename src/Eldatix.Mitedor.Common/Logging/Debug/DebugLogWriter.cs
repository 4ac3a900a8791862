/*
 * Log writer that sends each formatted entry to the debugger output through Debug.WriteLine, using
 * a shorter header than the base class.
 */
using System;
using System.Diagnostics;

namespace Eldatix.Mitedor.Common.Logging.Debug;

public class DebugLogWriter : LogWriter
{
    public DebugLogWriter(LogLevel logLevel, bool isLoggingCallingNamespace = false) : base(logLevel, isLoggingCallingNamespace)
    { }

    protected override void WriteRaw(string text) => System.Diagnostics.Debug.WriteLine(text);

    protected override string CreateStandardOutputString(LogLevel logLevel, string text)
    {
        if (isLoggingCallingNamespace)
        {
            var callerNamespace = GetCallingNamespace() ?? "unknown";
            if (GetEntryIsHidden(logLevel, callerNamespace))
            {
                return null;
            }

            // Longer namespaces keep their last 22 characters behind "..", which keeps the padded
            // column exactly 24 characters wide.
            if (callerNamespace.Length > 24)
            {
                callerNamespace = $"..{callerNamespace[^22..]}";
            }

            return $"{DateTime.Now:HH:mm:ss.fff} L{(int) logLevel} ({Environment.CurrentManagedThreadId,2}) | {callerNamespace,-24} | {text}";
        }

        // Without namespace logging, the header holds the time, level name and thread id and is
        // padded to 30 characters so message text lines up.
        var outputHeader = $"{DateTime.Now:HH:mm:ss.fff} {(logLevel == LogLevel.Error ? "Error" : logLevel.ToString())}: {Environment.CurrentManagedThreadId} : ";
        return $"{outputHeader,-30} {text}";
    }
}
