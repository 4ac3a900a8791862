/*
 * Checks level filtering of StreamLogWriter through the static Log, and that a disabled writer
 * writes nothing, not even its start and stop lines.
 */
using System.Text;
using Eldatix.Mitedor.Common.Logging;

namespace Program.Tests.Common;

public class LogTests
{
    [Fact]
    public void StreamLogWriterKeepsTheLevelsAtOrBelowItsOwn()
    {
        var stream = new MemoryStream();
        var writer = new StreamLogWriter(LogLevel.Warning, stream);
        // Log is static and shared, so the writer is removed in finally to keep it out of other
        // tests even when the assert inside the try throws.
        Log.AddLogWriter(writer);
        try
        {
            Assert.True(Log.CheckLogLevel(LogLevel.Error));
            Log.Write(LogLevel.Error, "an error {0}", 1);
            Log.Write(LogLevel.Warning, "a warning");
            Log.Write(LogLevel.Debug, "a debug line");
        }
        finally
        {
            Log.RemoveLogWriter(writer);
            // Stop writes the closing line that is checked last below.
            writer.Stop();
        }

        var text = Encoding.UTF8.GetString(stream.ToArray());
        Assert.Contains("Log initialized with level:    Warning", text);
        Assert.Contains("an error 1", text);
        Assert.Contains("a warning", text);
        Assert.DoesNotContain("a debug line", text);
        Assert.Contains("Log stopped normally", text);
    }

    [Fact]
    public void NothingIsLoggedWhenEveryWriterIsDisabled()
    {
        var stream = new MemoryStream();
        var writer = new StreamLogWriter(LogLevel.Disabled, stream);
        // Even the Always level is dropped by a writer whose level is Disabled.
        writer.Write(LogLevel.Always, "always");
        writer.Stop();
        Assert.Empty(stream.ToArray());
    }
}
