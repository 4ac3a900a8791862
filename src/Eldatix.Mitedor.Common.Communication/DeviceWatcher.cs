using System;
using System.Linq;
using System.Threading;
using Eldatix.Mitedor.Common.Collections;

namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// Finds the <see cref="ConnectableDevice">connectable devices</see> of one kind of connection; a running watcher
    /// adds the devices it finds to its available devices and removes the ones it loses.
    /// </summary>
    public abstract class DeviceWatcher
    {
        private static readonly TimeSpan PeriodicCheckInterval = TimeSpan.FromSeconds(1);

        private readonly object syncRoot = new object();
        private Timer periodicCheckTimer;
        private WatcherState state = WatcherState.Created;

        /// <summary>
        /// The devices found and not lost; a <see cref="ConnectableDeviceHandler"/> follows its changes.
        /// </summary>
        protected internal readonly ObservableConcurrentDictionary<string, ConnectableDevice> _connectableDevicesAvailable = new ObservableConcurrentDictionary<string, ConnectableDevice>();

        /// <param name="isRunningContinuously">Whether the watcher keeps running after its scan, or stops by itself.</param>
        protected DeviceWatcher(bool isRunningContinuously)
        {
            IsRunningContinuously = isRunningContinuously;
        }

        /// <summary>
        /// Occurs when <see cref="State"/> is changed.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs<WatcherState>> StateChanged;

        public bool IsRunningContinuously { get; set; }

        /// <summary>
        /// The devices found and not lost, by id.
        /// </summary>
        public IReadOnlyDictionary<string, ConnectableDevice> DevicesAvailable => _connectableDevicesAvailable;

        public WatcherState State
        {
            get => state;
            protected set
            {
                var oldState = state;
                if (oldState == value)
                {
                    return;
                }

                state = value;
                StateChanged?.Invoke(this, new ValueChangedEventArgs<WatcherState>(oldState, value));
            }
        }

        /// <summary>
        /// Starts watching for devices; does nothing if the watcher is running.
        /// </summary>
        public void Start()
        {
            lock (syncRoot)
            {
                if (State is WatcherState.Starting or WatcherState.Running)
                {
                    return;
                }

                State = WatcherState.Starting;
                StartImplemented();
                if (State != WatcherState.Starting)
                {
                    return;
                }

                State = WatcherState.Running;
                periodicCheckTimer = new Timer(_ => PeriodicCheck(), null, PeriodicCheckInterval, PeriodicCheckInterval);
            }
        }

        /// <summary>
        /// Stops watching for devices; the devices found stay available.
        /// </summary>
        public void Stop()
        {
            lock (syncRoot)
            {
                if (State is not (WatcherState.Starting or WatcherState.Running))
                {
                    return;
                }

                State = WatcherState.Stopping;
                periodicCheckTimer?.Dispose();
                periodicCheckTimer = null;
                StopImplemented();
                State = WatcherState.Stopped;
            }
        }

        protected ConnectableDevice GetDeviceFromId(string id)
        {
            return _connectableDevicesAvailable.TryGetValue(id, out var device) ? device : null;
        }

        protected abstract void StartImplemented();

        protected abstract void StopImplemented();

        /// <summary>
        /// Called every second while the watcher runs.
        /// </summary>
        protected virtual void PeriodicCheckImplemented()
        {
        }

        private void PeriodicCheck()
        {
            PeriodicCheckImplemented();

            foreach (var radioConnectableDevice in _connectableDevicesAvailable.Values.OfType<RadioConnectableDevice>())
            {
                radioConnectableDevice.CheckIsInRange();
            }
        }
    }
}
