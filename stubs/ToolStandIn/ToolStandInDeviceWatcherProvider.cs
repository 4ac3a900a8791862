// Stand-in for the tool (README, "Stand-ins"): the server's device watchers with the stand-in tool added: the tools on
// the serial dongles of this machine, as SerialDeviceWatcherProvider finds them, and the stand-in tool.
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.Common.Communication.Serial;

namespace ToolStandIn;

public class ToolStandInDeviceWatcherProvider : DeviceWatcherProviderBase
{
    /// <param name="name">The stand-in tool's device name (the setting ToolStandIn).</param>
    /// <param name="forceFilePath">The file the applied force is read from (the setting ToolStandInForceFile).</param>
    public ToolStandInDeviceWatcherProvider(string name, string? forceFilePath)
        : base(new SerialDeviceWatcher(false), new ToolStandInDeviceWatcher(new ToolStandInDevice(name, forceFilePath)))
    {
    }
}
