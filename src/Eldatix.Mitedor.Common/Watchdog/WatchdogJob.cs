using System;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.Common.Watchdog;

/// <summary>
/// A check that a <see cref="WatchdogJobHandler"/> runs every Interval while it is started. A job that is auto
/// started runs at the handler's first check; otherwise one interval after the handler starts (or the job is added).
/// </summary>
public class WatchdogJob
{
    private Func<CancellationToken, Task> _action = _ => Task.CompletedTask;
    private DateTime _nextRun;

    public WatchdogJob(TimeSpan interval, bool isAutoStart = false)
    {
        Interval = interval;
        IsAutoStart = isAutoStart;
    }

    public WatchdogJob(Action<CancellationToken> action, TimeSpan interval, bool isAutoStart = false) : this(interval, isAutoStart)
    {
        SetAction(action);
    }

    public WatchdogJob(Func<CancellationToken, Task> action, TimeSpan interval, bool isAutoStart = false) : this(interval, isAutoStart)
    {
        _action = action;
    }

    public TimeSpan Interval { get; }

    public bool IsAutoStart { get; }

    protected void SetAction(Action<CancellationToken> action)
    {
        _action = cancellationToken =>
        {
            action(cancellationToken);
            return Task.CompletedTask;
        };
    }

    internal void Schedule(DateTime now)
    {
        _nextRun = IsAutoStart ? now : now + Interval;
    }

    internal Task RunIfDueAsync(DateTime now, CancellationToken cancellationToken)
    {
        if (now < _nextRun)
        {
            return Task.CompletedTask;
        }

        // Keep the cadence of the schedule unless the job fell a whole interval behind.
        _nextRun = now - _nextRun >= Interval ? now + Interval : _nextRun + Interval;
        return _action(cancellationToken);
    }
}
