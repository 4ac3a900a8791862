/*
 * Runs mock device watchers inside a ConnectableDeviceHandler and collects the names the handler
 * adds to DevicesAvailable. It then stops the watchers through the handler and checks that the
 * expected two devices were reported.
 */
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Communication.Mock;

namespace Program.Tests.Communication;

public class MockDeviceWatcherTests
{
    [Fact]
    public async Task MockWatcherReportsItsMockDevicesThroughTheDeviceHandlerAndStops()
    {
        // Short delays so the mock devices show up within the polling window.
        var watcher = new MockDeviceWatcher { MockDelay = TimeSpan.FromMilliseconds(5), MockRandomDelayMilliseconds = 5 };
        watcher.SetPossibleDevice(new MockIdentifier("mock-1", "Mock1"), new MockIdentifier("mock-2", "Mock2"));
        var handler = new ConnectableDeviceHandler();
        handler.DeviceWatchers.Add(watcher);
        var reported = new HashSet<string>();
        // Only added items are read. A HashSet drops repeated reports, and the lock guards it in
        // case the event is raised off the test's thread.
        handler.DevicesAvailable.CollectionChanged += (_, e) =>
        {
            foreach (var pair in e.NewItems?.OfType<KeyValuePair<string, ConnectableDevice>>() ?? [])
            {
                lock (reported) reported.Add(pair.Value.Name);
            }
        };

        watcher.Start();
        Assert.Equal(WatcherState.Running, watcher.State);
        // Polls up to 100 × 50 ms = 5 s until both names have arrived.
        for (var i = 0; i < 100 && reported.Count < 2; i++)
        {
            await Task.Delay(50);
        }

        handler.StopWatchers();
        Assert.Equal(WatcherState.Stopped, watcher.State);
        // Order sorts the names, so the check does not depend on which device reported first.
        Assert.Equal(["Mock1", "Mock2"], reported.Order());
    }

    [Fact]
    public async Task RadioMockWatcherReportsItsOwnMockDevices()
    {
        // No SetPossibleDevice call here: the radio watcher yields Mock1 and Mock2 on its own.
        var watcher = new MockRadioDeviceWatcher { MockDelay = TimeSpan.FromMilliseconds(5), MockRandomDelayMilliseconds = 5 };
        var reported = new HashSet<string>();
        var handler = new ConnectableDeviceHandler();
        handler.DeviceWatchers.Add(watcher);
        handler.DevicesAvailable.CollectionChanged += (_, e) =>
        {
            foreach (var pair in e.NewItems?.OfType<KeyValuePair<string, ConnectableDevice>>() ?? [])
            {
                lock (reported) reported.Add(pair.Value.Name);
            }
        };

        watcher.Start();
        for (var i = 0; i < 100 && reported.Count < 2; i++)
        {
            await Task.Delay(50);
        }

        handler.StopWatchers();
        Assert.Equal(["Mock1", "Mock2"], reported.Order());
    }
}
