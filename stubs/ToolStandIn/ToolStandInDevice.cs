// Stand-in for the tool (README, "Stand-ins"): the device of a Silent Tools Plus tool on a serial dongle. Connecting
// opens an in-process link whose other end the emulated firmware answers; the tool keeps its memory between connections,
// and its reboot drops the link, as a lost connection does.
using Eldatix.Mitedor.Common.Communication;

namespace ToolStandIn;

public class ToolStandInDevice : ConnectableDevice, IStreamConnectableDevice
{
    private readonly SilentToolsPlusFirmware firmware;

    /// <param name="name">The name the tool is found by (the backends claim a device by the start of its name).</param>
    /// <param name="forceFilePath">The text file that holds the force applied to the tool (<see cref="ToolLoad"/>).</param>
    public ToolStandInDevice(string name, string? forceFilePath)
    {
        Id = "ToolStandIn:" + name;
        Name = name;
        firmware = new SilentToolsPlusFirmware(name, new ToolLoad(forceFilePath));
        firmware.Rebooting += Firmware_Rebooting;
    }

    private void Firmware_Rebooting(object? sender, EventArgs e)
    {
        // The link drops as the tool restarts, as a lost connection does.
        firmware.Stop();
        State = ConnectionState.Disconnected;
    }

    public override ConnectableDeviceInterfaceType DeviceInterfaceType => ConnectableDeviceInterfaceType.SerialPort;

    public Stream InputStream { get; private set; }

    public Stream OutputStream { get; private set; }

    protected override async Task<ConnectionState> ConnectImplementationAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var toHost = new ByteQueueStream();
        var fromHost = new ByteQueueStream();
        await firmware.StartAsync(fromHost, toHost);
        InputStream = toHost;
        OutputStream = fromHost;
        LastConnected = DateTime.UtcNow;

        return ConnectionState.Connected;
    }

    protected override Task DisconnectImplementationAsync()
    {
        firmware.Stop();
        InputStream = null;
        OutputStream = null;

        return Task.CompletedTask;
    }

    protected override void UpdateImplementation(ConnectableDevice connectableDevice)
    {
    }
}
