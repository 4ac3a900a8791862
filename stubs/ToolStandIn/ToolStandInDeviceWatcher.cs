// Stand-in for the tool (README, "Stand-ins"): finds the stand-in tool, which is always in reach.
using Eldatix.Mitedor.Common.Communication;

namespace ToolStandIn;

public class ToolStandInDeviceWatcher : DeviceWatcher
{
    private readonly ToolStandInDevice device;

    public ToolStandInDeviceWatcher(ToolStandInDevice device) : base(false)
    {
        this.device = device;
    }

    protected override void StartImplemented()
    {
        _connectableDevicesAvailable.TryAdd(device.Id, device);
    }

    protected override void StopImplemented()
    {
    }
}
