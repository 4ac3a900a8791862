/*
 * Log writer that queues lines and writes them to a stream on a background task. The constructor
 * can prune old log files, starts the consumer and logs a start line. Stop disables the writer,
 * closes the queue and waits for the backlog to drain.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.Common.Logging;

public class StreamLogWriter : LogWriter
{
    private readonly BlockingCollection<string> _writeQueue = new();
    private readonly Task _writeTask;

    public StreamLogWriter(LogLevel logLevel, Stream logStream, bool isLoggingCallingNamespace = false, int deleteOlderThan = 0, string pattern="*.log") : base(logLevel, isLoggingCallingNamespace)
    {
        // Pruning runs only for a FileStream and a positive day count, and deletes files matching
        // pattern in that file's directory; failed deletes are ignored.
        if (deleteOlderThan > 0 && logStream is FileStream fs)
        {
            var logFiles = Directory.EnumerateFiles(Path.GetDirectoryName(fs.Name), pattern);
            foreach (var logFile in logFiles)
            {
                var fi = new FileInfo(logFile);
                if (fi.CreationTime < DateTime.Now.AddDays(-deleteOlderThan))
                {
                    try
                    {
                        fi.Delete();
                    }
                    catch
                    {
                        // Ignore.
                    }
                }
            }
        }

        _writeTask = Task.Factory.StartNew(() =>
            {
                // Disposing the StreamWriter when the loop ends also closes logStream.
                using var writer = new StreamWriter(logStream);
                foreach (var message in _writeQueue.GetConsumingEnumerable())
                {
                    writer.WriteLine(message);
                    // Flushing only when fewer than 8 lines are waiting lets bursts go out in
                    // batches, while a quiet queue still reaches the stream straight away.
                    if (_writeQueue.Count < 8)
                    {
                        writer.Flush();
                    }
                }
            },
            TaskCreationOptions.LongRunning
        );
            
        Write(LogLevel.Always, "Log initialized with level: {0,10} - {1} -", CurrentLogLevel, DateTime.Now.ToString("yyyy-MM-dd"));
    }

    protected override void WriteRaw(string text) => _writeQueue.Add(text);

    public void Stop()
    {
        if (CurrentLogLevel != LogLevel.Disabled)
        {
            Write(LogLevel.Always, "Log stopped normally");
            // Disabling before CompleteAdding makes later Write calls return early instead of
            // adding to a completed queue. The level-change note is not written, because the level
            // is already Disabled when the hook runs.
            ChangeLogLevel(LogLevel.Disabled);
            _writeQueue.CompleteAdding();
            _writeTask?.Wait();
        }
    }

    protected override void ChangeLogLevelPost(LogLevel oldLogLevel, LogLevel newLogLevel)
    {
        Write(LogLevel.Always, "Log level changed from {0} to: {1}", oldLogLevel, CurrentLogLevel);
    }
}
