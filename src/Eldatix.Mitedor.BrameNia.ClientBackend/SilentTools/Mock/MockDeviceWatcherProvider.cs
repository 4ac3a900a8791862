/*
 * Hands the base watcher provider an empty array, so this provider starts with no device watchers.
 */
using Eldatix.Mitedor.Common.Communication;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock
{
    public class MockDeviceWatcherProvider : DeviceWatcherProviderBase
    {
        public MockDeviceWatcherProvider() : base(Array.Empty<DeviceWatcher>())
        {
        }
    }
}
