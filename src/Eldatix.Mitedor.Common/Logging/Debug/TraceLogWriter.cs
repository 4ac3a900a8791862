/*
 * Log writer whose raw text goes to System.Diagnostics.Trace, which passes it to every registered
 * trace listener; the level and namespace flag go straight to LogWriter.
 */
using System.Diagnostics;

namespace Eldatix.Mitedor.Common.Logging.Debug;

public class TraceLogWriter : LogWriter
{
    public TraceLogWriter(LogLevel logLevel, bool isLoggingCallingNamespace = false) : base(logLevel, isLoggingCallingNamespace)
    {
    }

    protected override void WriteRaw(string text) => Trace.WriteLine(text);
}
