/*
 * Tracks a fixed set of device watchers and exposes one boolean data source that is true while at
 * least one watcher reports Running. The constructor subscribes to every watcher's StateChanged
 * event, turns off continuous running and seeds the data source with the current state. After
 * that, each state change recomputes the flag. RefreshDeviceList starts all the watchers and
 * StopDeviceWatchers stops all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <inheritdoc />
    public abstract class DeviceWatcherProviderBase : IDeviceWatcherProvider
    {
        /// <summary>
        /// Holds the array passed to the constructor, and GetDeviceWatchers hands out this same
        /// instance.
        /// </summary>
        protected readonly IEnumerable<DeviceWatcher> deviceWatchers;
        #region Data sources
        private readonly DataSource<bool> _deviceWatchersRunning = new DataSource<bool>();
        #endregion // Data sources
        

        /// <summary>
        /// Creates a new instance of this provider.
        /// </summary>
        /// <param name="deviceWatchers">The <see cref="DeviceWatcher">DeviceWatchers</see> to manage.</param>
        /// <exception cref="ArgumentNullException">Thrown if no <paramref name="deviceWatchers"/> are specified.</exception>
        protected DeviceWatcherProviderBase(params DeviceWatcher[] deviceWatchers)
        {
            // Throws only when a null array is passed explicitly; calling with no arguments gives
            // an empty array, and the flag stays false.
            this.deviceWatchers = deviceWatchers ?? throw new ArgumentNullException(nameof(deviceWatchers));

            foreach (var deviceWatcher in deviceWatchers)
            {
                deviceWatcher.StateChanged += DeviceWatcher_StateChanged;
                deviceWatcher.IsRunningContinuously = false;
            }

            // Seeds the value so readers see the real state before any event fires; Any over an
            // empty array gives false.
            _deviceWatchersRunning.AddData(deviceWatchers.Any(deviceWatcher => deviceWatcher.State == WatcherState.Running));
        }

        /// <inheritdoc />
        public ISingleDataSource<bool> DeviceWatchersRunning => _deviceWatchersRunning;

        /// <inheritdoc />
        public IEnumerable<DeviceWatcher> GetDeviceWatchers()
        {
            return deviceWatchers;
        }

        /// <inheritdoc />
        public void RefreshDeviceList()
        {
            foreach (var deviceWatcher in deviceWatchers)
            {
                deviceWatcher.Start();
            }
        }

        /// <inheritdoc />
        public void StopDeviceWatchers()
        {
            foreach (var deviceWatcher in deviceWatchers)
            {
                deviceWatcher.Stop();
            }
        }

        private void DeviceWatcher_StateChanged(object? sender, ValueChangedEventArgs<WatcherState> e)
        {
            // Rechecks every watcher rather than reading e or sender. For example, if watcher A
            // stops while B still runs, the flag stays true.
            _deviceWatchersRunning.AddData(deviceWatchers.Any(deviceWatcher
                => deviceWatcher.State == WatcherState.Running));
        }
    }
}
