/*
 * Merges the devices of several DeviceWatcher objects into one dictionary keyed by id. Adding a
 * watcher to DeviceWatchers subscribes to its available-devices collection and copies in the
 * devices it already has. After that, each add or remove in a watcher is mirrored. Removing a
 * watcher only unsubscribes it, so the devices it contributed stay in DevicesAvailable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Eldatix.Mitedor.Common.Collections;

namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// Gathers the devices available from its <see cref="DeviceWatchers"/>, following their changes.
    /// </summary>
    public class ConnectableDeviceHandler
    {
        public ConnectableDeviceHandler()
        {
            // The constructor hooks the collection first, so every watcher added later is
            // subscribed. Watchers added before this line would not exist, since the collection is
            // created with the object.
            DeviceWatchers.CollectionChanged += DeviceWatchers_CollectionChanged;
        }

        public ObservableCollection<DeviceWatcher> DeviceWatchers { get; } = new ObservableCollection<DeviceWatcher>();

        /// <summary>
        /// Records which watchers hold a subscription, so a Reset, which carries no OldItems, can
        /// still be unsubscribed.
        /// </summary>
        private readonly List<DeviceWatcher> _subscribedWatchers = new List<DeviceWatcher>();

        /// <summary>
        /// The devices available from all watchers, by id.
        /// </summary>
        public ObservableConcurrentDictionary<string, ConnectableDevice> DevicesAvailable { get; } = new ObservableConcurrentDictionary<string, ConnectableDevice>();

        public void StopWatchers()
        {
            foreach (var deviceWatcher in DeviceWatchers)
            {
                deviceWatcher.Stop();
            }
        }

        private void DeviceWatchers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // On Reset the removed watchers are those still subscribed but no longer in the
            // collection. For example, after Clear every subscribed watcher is removed. Other
            // actions use OldItems, or nothing for Add.
            var oldWatchers = e.Action == NotifyCollectionChangedAction.Reset
                ? _subscribedWatchers.Except(DeviceWatchers).ToList()
                : e.OldItems?.OfType<DeviceWatcher>() ?? Enumerable.Empty<DeviceWatcher>();
            foreach (var deviceWatcher in oldWatchers)
            {
                deviceWatcher._connectableDevicesAvailable.CollectionChanged -= ConnectableDevicesAvailable_CollectionChanged;
                _subscribedWatchers.Remove(deviceWatcher);
            }

            foreach (var deviceWatcher in e.NewItems?.OfType<DeviceWatcher>() ?? Enumerable.Empty<DeviceWatcher>())
            {
                deviceWatcher._connectableDevicesAvailable.CollectionChanged += ConnectableDevicesAvailable_CollectionChanged;
                _subscribedWatchers.Add(deviceWatcher);
                foreach (var device in deviceWatcher._connectableDevicesAvailable.Values)
                {
                    // TryAdd keeps the first device stored under an id, so a second watcher
                    // reporting the same id does not replace it.
                    DevicesAvailable.TryAdd(device.Id, device);
                }
            }
        }

        private void ConnectableDevicesAvailable_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var pair in e.OldItems?.OfType<KeyValuePair<string, ConnectableDevice>>() ?? Enumerable.Empty<KeyValuePair<string, ConnectableDevice>>())
            {
                // Removal goes by id alone, whichever watcher supplied the stored device, and
                // removals run before additions so that a replaced entry ends up added.
                DevicesAvailable.TryRemove(pair.Key, out _);
            }

            foreach (var pair in e.NewItems?.OfType<KeyValuePair<string, ConnectableDevice>>() ?? Enumerable.Empty<KeyValuePair<string, ConnectableDevice>>())
            {
                DevicesAvailable.TryAdd(pair.Key, pair.Value);
            }
        }
    }
}
