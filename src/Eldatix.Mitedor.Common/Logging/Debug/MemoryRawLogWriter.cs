/*
 * Buffers log calls in memory instead of writing them, keeping each call's level, text,
 * parameters, time and thread id, and replays them into Log on demand. The Write overloads enqueue
 * into a concurrent queue, so several threads can log at once. PushLogItemsToLog closes the buffer
 * and drains it, while Dispose closes it and discards its contents. After either call, later
 * writes are silently dropped.
 */
using System;
using System.Collections.Concurrent;

namespace Eldatix.Mitedor.Common.Logging.Debug;

internal class MemoryRawLogItem
{
    public LogLevel LogLevel { get; set; }
    public string Text { get; set; }
    public object[] Parameters { get; set; }
    public DateTime Timestamp { get; set; }
    public int CurrentThreadId { get; set; }
}

public class MemoryRawLogWriter : LogWriter, IDisposable
{
    private readonly ConcurrentQueue<MemoryRawLogItem> logBuffer = new();
    /// <summary>
    /// Starts true and is only ever set to false, so a writer buffers only until its first drain or
    /// disposal.
    /// </summary>
    private bool isOpenForAdding = true;

    public MemoryRawLogWriter(LogLevel logLevel, bool isLoggingCallingNamespace = false) : base(logLevel, isLoggingCallingNamespace) { }

    public override void Write(LogLevel logLevel, string text)
    {
        if (isOpenForAdding)
        {
            logBuffer.Enqueue(new MemoryRawLogItem()
            {
                LogLevel = logLevel, Text = text, Timestamp = DateTime.Now, CurrentThreadId = Environment.CurrentManagedThreadId
            });
        }
    }

    public override void Write(LogLevel logLevel, string text, params object[] parameters)
    {
        if (isOpenForAdding)
        {
            logBuffer.Enqueue(new MemoryRawLogItem()
            {
                LogLevel = logLevel, Text = text, Parameters = parameters, Timestamp = DateTime.Now,
                CurrentThreadId = Environment.CurrentManagedThreadId
            });
        }
    }

    protected override void WriteRaw(string text)
    {
        // Raw output is not supported; buffered items leave only through PushLogItemsToLog.
        throw new InvalidOperationException();
    }

    public void PushLogItemsToLog()
    {
        // Closing first means the loop ends once the queue is empty, because writes arriving after
        // this point are dropped rather than enqueued.
        isOpenForAdding = false;
        while (logBuffer.TryDequeue(out var logItem))
        {
            // Items below the level Log currently accepts are discarded here rather than kept.
            if (Log.CheckLogLevel(logItem.LogLevel))
            {
                // The parameterized overload is used only when the item was buffered with
                // parameters.
                if (logItem.Parameters != null)
                {
                    // The prefix gives the thread id right-aligned in two characters and the
                    // capture time to milliseconds, so replayed lines keep their original order
                    // and origin.
                    Log.Write(logItem.LogLevel, $"M({logItem.CurrentThreadId,2}): {logItem.Timestamp:yyyy-MM-dd HH:mm:ss.fff} - " + logItem.Text, logItem.Parameters);
                }
                else
                {
                    Log.Write(logItem.LogLevel, $"M({logItem.CurrentThreadId,2}): {logItem.Timestamp:yyyy-MM-dd HH:mm:ss.fff} - " + logItem.Text);
                }
            }
        }
    }

    #region IDisposable Support

    private bool disposedValue;

    protected virtual void Dispose(bool disposing)
    {
        // A second Dispose does nothing, and a call with disposing false only marks the object as
        // disposed.
        if (!disposedValue)
        {
            if (disposing)
            {
                isOpenForAdding = false;
                logBuffer.Clear();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
