namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public class MockRadioDeviceWatcher : MockDeviceWatcherBase<MockRadioConnectableDevice>
    {
        public MockRadioDeviceWatcher() : base(false)
        {
        }
    }
}
