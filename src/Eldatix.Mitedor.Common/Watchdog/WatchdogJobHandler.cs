/*
 * Runs a loop on a periodic timer and, on each tick, awaits every due job in turn. Start schedules
 * all jobs and begins the loop with a fresh cancellation token, and Stop cancels that token. One
 * lock on the job list guards both the list and the token source. A job added while the handler is
 * stopped gets its first time only when Start runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common.Watchdog;

/// <summary>
/// Runs its jobs while it is started: every check interval, each job that is due runs, one after the other.
/// A job that throws is logged and runs again at its next interval.
/// </summary>
public class WatchdogJobHandler : IDisposable
{
    private readonly List<WatchdogJob> _jobs = [];
    private readonly TimeSpan _checkInterval;
    private CancellationTokenSource? _cancellationTokenSource;

    public WatchdogJobHandler(TimeSpan checkInterval, bool isAutoStart = false)
    {
        _checkInterval = checkInterval;
        if (isAutoStart)
        {
            Start();
        }
    }

    public bool IsRunning => _cancellationTokenSource != null;

    public void AddJob(WatchdogJob job)
    {
        lock (_jobs)
        {
            if (IsRunning)
            {
                // Scheduling at once means a job added while running first runs now if auto
                // started, or one interval later.
                job.Schedule(PreciseDateTime.UtcNow);
            }

            _jobs.Add(job);
        }
    }

    public void Start()
    {
        lock (_jobs)
        {
            if (IsRunning)
            {
                return;
            }

            var now = PreciseDateTime.UtcNow;
            foreach (var job in _jobs)
            {
                job.Schedule(now);
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // The loop is not awaited; it ends only through the token it receives.
            _ = RunAsync(_cancellationTokenSource.Token);
        }
    }

    public void Stop()
    {
        lock (_jobs)
        {
            _cancellationTokenSource?.Cancel();
            // Clearing the source makes IsRunning false right away, so a later Start can begin a
            // new loop while the old one is still unwinding.
            _cancellationTokenSource = null;
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_checkInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                WatchdogJob[] jobs;
                lock (_jobs)
                {
                    // The copy lets AddJob change the list while jobs are awaited outside the
                    // lock.
                    jobs = _jobs.ToArray();
                }

                foreach (var job in jobs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Cancellation caused by Stop passes the filter below, reaches the outer
                        // catch and ends the loop; any other exception is logged and the loop goes
                        // on.
                        await job.RunIfDueAsync(PreciseDateTime.UtcNow, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Watchdog job {0} failed: {1}", job.GetType().Name, e);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
