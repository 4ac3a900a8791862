/*
 * Mock radio watcher that registers two possible devices, Mock1 and Mock2, each given a new random
 * Guid as its id, so ids differ on every construction.
 */
using System;

namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public class MockRadioDeviceWatcher : MockDeviceWatcherBase<MockRadioConnectableDevice>
    {
        public MockRadioDeviceWatcher() : base(false)
        {
            SetPossibleDevice(new MockRadioIdentifier(Guid.NewGuid().ToString(), "Mock1"),
                new MockRadioIdentifier(Guid.NewGuid().ToString(), "Mock2"));
        }
    }
}
