using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Communication.Serial;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// The server's device watchers: the tools on the USB serial dongles of this machine (the window's
    /// BluetoothDeviceWatcherProvider adds the Windows Bluetooth watchers, which need WinRT).
    /// </summary>
    public class SerialDeviceWatcherProvider : DeviceWatcherProviderBase
    {
        public SerialDeviceWatcherProvider() : base(new DeviceWatcher[] { new SerialDeviceWatcher(false) })
        {
        }
    }
}
