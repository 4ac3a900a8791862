/*
 * Log writer whose raw text goes to standard output, one WriteLine per call; the level and
 * namespace flag go straight to LogWriter.
 */
using System;

namespace Eldatix.Mitedor.Common.Logging.Console;

public class ConsoleLogWriter : LogWriter
{
    public ConsoleLogWriter(LogLevel logLevel, bool isLoggingCallingNamespace = false) : base(logLevel, isLoggingCallingNamespace)
    { }

    protected override void WriteRaw(string text) => System.Console.WriteLine(text);
}
