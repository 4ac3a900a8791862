using System.Collections.Generic;
using System.Diagnostics;

namespace Eldatix.Mitedor.Common.Logging.Debug;

// Debug implementation of LogWriter that supports a black list of namespaces and a threshold log level for the blacklist to be active
public class FilterLogWriter : LogWriter
{
    public LogLevel FilterAbove = LogLevel.Verbose;
    public List<string> BlackList;

    public FilterLogWriter(LogLevel logLevel) : base(logLevel, true)
    {
    }

    protected override bool GetEntryIsHidden(LogLevel logLevel, string callingNamespace) => logLevel > FilterAbove && BlackList != null && BlackList.Contains(callingNamespace);

    protected override void WriteRaw(string text) => System.Diagnostics.Debug.WriteLine(text);
}
