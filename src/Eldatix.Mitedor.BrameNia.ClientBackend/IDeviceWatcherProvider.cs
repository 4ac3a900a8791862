namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using Licensing;
using MachineIntegration;
using NuGet.Versioning;
using Notifications;
using SilentTools;

public interface IDeviceWatcherProvider
{
    /// <summary>
    /// Create new DeviceWatchers.
    /// </summary>
    /// <returns>An Enumerable of newly created DeviceWatchers</returns>
    IEnumerable<Common.Communication.DeviceWatcher> GetDeviceWatchers();

    /// <summary>
    /// Stop and cleanup old DeviceWatchers.
    /// </summary>
    void StopDeviceWatchers();

    void RefreshDeviceList();

    Common.Processing.ISingleDataSource<bool> DeviceWatchersRunning { get;}
}
