using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Communication.Bluetooth.Classic;
using Eldatix.Mitedor.Common.Communication.Bluetooth.Le;
using Eldatix.Mitedor.Common.Communication.Serial;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace WpfAppRunner
{
    /// <summary>
    /// Provides a device watcher for some Bluetooth devices.
    /// </summary>
    class BluetoothDeviceWatcherProvider : DeviceWatcherProviderBase
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public BluetoothDeviceWatcherProvider() : base(new DeviceWatcher[] {
            new BluetoothDeviceWatcher(false),
            new BluetoothLEDeviceWatcher(false),
            new SerialDeviceWatcher(false)
        })
        {
        }
    }
}
