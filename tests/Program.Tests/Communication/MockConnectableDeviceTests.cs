/*
 * Tests MockConnectableDevice, whose MockIdentifier sets a connect delay and a timeout: the
 * shorter of the two decides between connecting and timing out, and a cancellation token ends the
 * wait early.
 */
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Communication.Mock;

namespace Program.Tests.Communication;

public class MockConnectableDeviceTests
{
    /// <summary>
    /// The connect delay and the timeout are the last two arguments of MockIdentifier.
    /// </summary>
    private static MockConnectableDevice Device(int connectDelayMilliseconds, int timeoutMilliseconds)
        => new(new MockIdentifier("id", "Mock", 0, TimeSpan.FromMilliseconds(20),
            TimeSpan.FromMilliseconds(connectDelayMilliseconds), TimeSpan.FromMilliseconds(timeoutMilliseconds)));

    [Fact]
    public async Task MockDeviceConnectsAndDisconnectsWhenItsDelayIsShorterThanItsTimeout()
    {
        var device = Device(10, 5000);
        var states = new List<ConnectionState>();
        device.ConnectionStateChanged += (_, e) => states.Add(e.NewValue);

        Assert.Equal(ConnectionState.Connected, await device.ConnectAsync());
        await device.DisconnectAsync();

        // Each transition raises ConnectionStateChanged once, in this order.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnecting, ConnectionState.Disconnected], states);
    }

    [Fact]
    public async Task MockDeviceTimesOutWhenItsTimeoutIsShorterThanItsDelay()
    {
        var device = Device(5000, 10);

        Assert.Equal(ConnectionState.Timeout, await device.ConnectAsync());
        Assert.Equal(ConnectionState.Timeout, device.State);
    }

    [Fact]
    public async Task MockDeviceConnectIsCanceledByItsToken()
    {
        var device = Device(5000, 5000);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(20));

        // The token fires after 20 ms, long before the 5 s delay or the 5 s timeout.
        Assert.Equal(ConnectionState.Canceled, await device.ConnectAsync(cancellation.Token));
    }
}
