/*
 * Simulates device discovery for a DeviceWatcher. Start arms a one-shot timer, and each tick
 * randomly loses, refreshes or finds a device, then re-arms itself with a random delay. Devices
 * are built by reflection from identifiers in _possibleDevices, and _allConnectableDevices
 * remembers each one created. New finds therefore stop once every identifier has a device, and
 * lost devices are found again afterwards. When the watcher is not continuous, a second timer
 * stops it after SingleRunTime.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public abstract class MockDeviceWatcherBase<T> : DeviceWatcher where T : IMockConnectableDevice
    {
        private Timer _singleRunTimer;
        private Timer _watcherTimer;
        /// <summary>
        /// The identifiers that can be found, keyed by id.
        /// </summary>
        private readonly ConcurrentDictionary<string, MockIdentifier> _possibleDevices = new ConcurrentDictionary<string, MockIdentifier>();
        /// <summary>
        /// Every device created, kept even after it is lost from the available devices, so its
        /// count shows whether identifiers remain unfound.
        /// </summary>
        private readonly ConcurrentDictionary<string, IMockConnectableDevice> _allConnectableDevices = new ConcurrentDictionary<string, IMockConnectableDevice>();

        public TimeSpan SingleRunTime { get; set; } = TimeSpan.FromSeconds(30);

        public TimeSpan MockDelay { get; set; } = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Each re-arm waits MockDelay plus a random 0 to 2999 ms; with the defaults, a draw of
        /// 2500 gives 3.5 s. The first tick comes after MockDelay alone.
        /// </summary>
        public int MockRandomDelayMilliseconds { get; set; } = 3000;

        protected MockDeviceWatcherBase(bool isRunningContinuously = false) : base(isRunningContinuously)
        {
            SetPossibleDevice(new MockIdentifier(Guid.NewGuid().ToString(), "Mock1"),
                new MockIdentifier(Guid.NewGuid().ToString(), "Mock2"));
        }

        private static T CreateMockConnectableDevice(MockIdentifier identifier)
        {
            if (typeof(IMockConnectableDevice).IsAssignableFrom(typeof(T)))
            {
                // Calls a constructor of T that takes a MockIdentifier.
                return (T)Activator.CreateInstance(typeof(T), identifier);
            }

            return default(T);
        }

        public void SetPossibleDevice(params MockIdentifier[] mockIdentifiers)
        {
            // Replaces the whole set, but devices already created stay in both dictionaries.
            _possibleDevices.Clear();
            foreach (var mockIdentifier in mockIdentifiers)
            {
                _possibleDevices.TryAdd(mockIdentifier.Id, mockIdentifier);
            }
        }

        protected override void StartImplemented()
        {
            // A period of -1 ms makes the timer fire once; TimerCallback re-arms it at its end.
            _watcherTimer = new Timer(TimerCallback, null, MockDelay, TimeSpan.FromMilliseconds(-1));
            if (!IsRunningContinuously)
            {
                _singleRunTimer = new Timer(SingleRunTimerCallback, null, SingleRunTime, Timeout.InfiniteTimeSpan);
            }
        }

        protected override void StopImplemented()
        {
            _watcherTimer.Dispose();
            _singleRunTimer?.Dispose();
        }

        private void SingleRunTimerCallback(object state)
        {
            // IsRunningContinuously is checked again because it has a public setter and can change
            // after Start.
            if (!IsRunningContinuously)
            {
                Stop();
            }
        }

        private void TimerCallback(object state)
        {
            var random = new Random();

            var probability = random.NextDouble();
            // A draw above 0.95 (about 5%) may lose a device, a draw above 0.30 (about 65%)
            // refreshes one, and the rest (about 30%) find one.
            if (probability > 0.95)
            {
                //Rarely device lost
                if (_connectableDevicesAvailable.Count > 0)
                {
                    var device = _connectableDevicesAvailable.Values.ToList()[random.Next(_connectableDevicesAvailable.Count)];
                    // Only devices whose state is ordered below Connected can be lost. Radio
                    // devices are lost only when they are out of range, and other devices are lost
                    // directly.
                    if (device.State < ConnectionState.Connected)
                    {
                        if (device is RadioConnectableDevice radioConnectableDevice)
                        {
                            if (!radioConnectableDevice.IsInRange)
                            {
                                _connectableDevicesAvailable.TryRemove(device.Id, out _);
                            }

                        }
                        else
                        {
                            _connectableDevicesAvailable.TryRemove(device.Id, out _);
                        }
                    }
                }
            }
            else if (probability > 0.30)
            {
                //Update reading device
                if (_connectableDevicesAvailable.Count > 0)
                {
                    var device = _connectableDevicesAvailable.Values.ToList()[random.Next(_connectableDevicesAvailable.Count)];

                    // A refresh builds a fresh device from the stored identifier and passes it to
                    // Update, so the listed device object stays the same.
                    if (_possibleDevices.TryGetValue(device.Id, out var possibleDevice))
                    {
                        var newDevice = CreateMockConnectableDevice(possibleDevice) as ConnectableDevice;
                        if (newDevice != null)
                        {
                            device.Update(newDevice);
                        }
                    }
                }
            }
            else
            {
                //Add new found device
                if (_allConnectableDevices.Count < _possibleDevices.Count)
                {
                    // The first identifier that has no created device yet.
                    var addNewDevice = _possibleDevices
                        .First(possibleDevice => !_allConnectableDevices.ContainsKey(possibleDevice.Key));

                    var newDevice = CreateMockConnectableDevice(addNewDevice.Value);
                    // Only a device recorded here for the first time is published to the available
                    // devices.
                    if (_allConnectableDevices.TryAdd(newDevice.Identifier.Id, newDevice))
                    {
                        if (newDevice is ConnectableDevice connectableDevice)
                        {
                            _connectableDevicesAvailable.TryAdd(newDevice.Identifier.Id, connectableDevice);
                        }
                    }
                }
                else
                {
                    // Once every identifier has a device, this finds those created but currently
                    // lost.
                    var disconnectedDevices = _allConnectableDevices.Where(possibleDevice =>
                        !_connectableDevicesAvailable.ContainsKey(possibleDevice.Key)).ToList();
                    if (disconnectedDevices.Count() > 0)
                    {
                        var disconnectedDevice = disconnectedDevices.First();
                        if (_possibleDevices.TryGetValue(disconnectedDevice.Key, out var possibleDevice))
                        {
                            // The lost device comes back as a new instance, while
                            // _allConnectableDevices keeps the first one.
                            var newDevice = CreateMockConnectableDevice(possibleDevice);
                            if (newDevice is ConnectableDevice connectableDevice)
                            {
                                _connectableDevicesAvailable.TryAdd(newDevice.Identifier.Id, connectableDevice);
                            }
                        }
                    }
                }
            }

            //Create a new random range
            _watcherTimer.Change(MockDelay + TimeSpan.FromMilliseconds(new Random().Next(MockRandomDelayMilliseconds)), TimeSpan.FromMilliseconds(-1));
        }

        public void AddDevice(IMockConnectableDevice mockConnectableDevice)
        {
            // Raises StateChanged around the add and leaves the watcher Stopped, whatever its
            // state before.
            State = WatcherState.Running;

            if (mockConnectableDevice is ConnectableDevice connectableDevice)
            {
                _connectableDevicesAvailable.TryAdd(mockConnectableDevice.Identifier.Id, connectableDevice);
            }
            State = WatcherState.Stopped;
        }
    }
}
