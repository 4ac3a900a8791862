/*
 * Checks that a WatchdogJobHandler runs nothing before Start and keeps running a due job after one
 * of its runs throws.
 */
using Eldatix.Mitedor.Common.Watchdog;

namespace Program.Tests.Common;

public class WatchdogTests
{
    [Fact]
    public async Task StartedHandlerRunsDueJobsAgainAfterOneThrows()
    {
        var runs = 0;
        var secondRun = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var handler = new WatchdogJobHandler(TimeSpan.FromMilliseconds(10));
        // The job throws on its first run and completes secondRun on its second.
        handler.AddJob(new WatchdogJob(async (CancellationToken _) =>
        {
            await Task.Yield();
            if (++runs == 1)
            {
                throw new InvalidOperationException("first check fails");
            }

            secondRun.TrySetResult();
        }, TimeSpan.FromMilliseconds(20), true));

        // Nothing runs during these 50 ms because the handler has not been started.
        await Task.Delay(50);
        Assert.Equal(0, runs);

        handler.Start();
        await secondRun.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(2, runs);
    }
}
