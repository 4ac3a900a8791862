/*
 * Mock watcher over MockConnectableDevice that passes false to its base and adds nothing.
 */
namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public class MockDeviceWatcher : MockDeviceWatcherBase<MockConnectableDevice>
    {
        public MockDeviceWatcher() : base(false)
        {
        }
    }
}
