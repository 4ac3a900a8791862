/*
 * Wraps a Windows Runtime device watcher that enumerates association endpoints matching one
 * protocol selector, and keeps the inherited collection of available devices in step with its
 * added, updated and removed events. StartImplemented creates and starts the watcher and sets
 * IsSearching; StopImplemented clears it, stops the watcher and detaches it. After each
 * enumeration pass the watcher is stopped, and the whole search also stops unless it runs
 * continuously. A reset event set by the Stopped handler lets the completion handler wait up to
 * ten seconds and then restart the watcher while IsSearching is still true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Logging;
using WinRtDevices = global::Windows.Devices;

// ReSharper disable CheckNamespace
namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Classic
// ReSharper restore CheckNamespace
{
    public class BluetoothDeviceWatcher : DeviceWatcher
    {
        #region Fields
        /// <summary>
        /// Assigned only through WindowsDeviceWatcher, so the event subscriptions always follow the
        /// current instance.
        /// </summary>
        WinRtDevices.Enumeration.DeviceWatcher _windowsDeviceWatcher;
        /// <summary>
        /// Reset before a stop is requested and set by the Stopped handler, so a waiter learns when
        /// the watcher has actually stopped.
        /// </summary>
        readonly ManualResetEventSlim _waitForStoppedEvent = new ManualResetEventSlim();
        readonly object _SyncLockDeviceWatcherSet = new object();
        #endregion Fields

        #region Constructor
        public BluetoothDeviceWatcher(bool isRunningContinuously = false) : base(isRunningContinuously){}
        #endregion Constructors

        /// <summary>
        /// True from StartImplemented until StopImplemented; the Stopped and EnumerationCompleted
        /// handlers read it to decide whether to discard or restart the watcher.
        /// </summary>
        public bool IsSearching { get; private set; }

        #region WinRT DeviceWatcher Events
        WinRtDevices.Enumeration.DeviceWatcher WindowsDeviceWatcher
        {
            get { return _windowsDeviceWatcher; }
            // Unsubscribes all five handlers from the old watcher before subscribing them to the
            // new one, so a replaced watcher no longer raises events here; assigning the same
            // watcher again returns early and avoids double subscription.
            set
            {
                // ReSharper disable once InconsistentlySynchronizedField
                lock (_SyncLockDeviceWatcherSet)
                {
                    if (object.Equals(_windowsDeviceWatcher, value)) return;
                    if (_windowsDeviceWatcher != null)
                    {
                        _windowsDeviceWatcher.Added -= DeviceWatcher_Added;
                        _windowsDeviceWatcher.EnumerationCompleted -= DeviceWatcher_EnumerationCompleted;
                        _windowsDeviceWatcher.Removed -= DeviceWatcher_Removed;
                        _windowsDeviceWatcher.Stopped -= DeviceWatcher_Stopped;
                        _windowsDeviceWatcher.Updated -= DeviceWatcher_Updated;
                    }
                    _windowsDeviceWatcher = value;
                    if (_windowsDeviceWatcher != null)
                    {
                        _windowsDeviceWatcher.Added += DeviceWatcher_Added;
                        _windowsDeviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
                        _windowsDeviceWatcher.Removed += DeviceWatcher_Removed;
                        _windowsDeviceWatcher.Stopped += DeviceWatcher_Stopped;
                        _windowsDeviceWatcher.Updated += DeviceWatcher_Updated;
                    }
                }
            }
        }

        /// <summary>
        /// A known id updates the existing device in place; an unknown id is resolved to full
        /// DeviceInformation and passed to the Added handler. Because this is async void, a failed
        /// lookup is caught, logged at debug level and the update dropped.
        /// </summary>
        async void DeviceWatcher_Updated(WinRtDevices.Enumeration.DeviceWatcher sender,
                                         WinRtDevices.Enumeration.DeviceInformationUpdate args)
        {
            if (GetDeviceFromId(args.Id) is BluetoothConnectableDevice knownDevice)
            {
                knownDevice.Update(args);
                return;
            }
            WinRtDevices.Enumeration.DeviceInformation deviceInformation;
            try
            {
                deviceInformation = await WinRtDevices.Enumeration.DeviceInformation.CreateFromIdAsync(args.Id);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                    Log.Write(LogLevel.Debug, "BT DeviceWatcher device lookup failed: {0}", ex.Message);
                return;
            }
            DeviceWatcher_Added(sender, deviceInformation);


        }

        /// <summary>
        /// While searching, the watcher is kept so it can be restarted; otherwise it is detached.
        /// Setting the event releases the wait in the enumeration-completed handler.
        /// </summary>
        void DeviceWatcher_Stopped(WinRtDevices.Enumeration.DeviceWatcher sender, object args)
        {
            if (!IsSearching)
            {
                WindowsDeviceWatcher = null;
            }
            _waitForStoppedEvent.Set();
        }

        /// <summary>
        /// Only ids already held as BluetoothConnectableDevice are removed; other ids are ignored.
        /// </summary>
        void DeviceWatcher_Removed(WinRtDevices.Enumeration.DeviceWatcher sender,
                                   WinRtDevices.Enumeration.DeviceInformationUpdate args)
        {
            if (GetDeviceFromId(args.Id) is BluetoothConnectableDevice removedDevice)
            {
                _connectableDevicesAvailable.TryRemove(removedDevice.Id, out _);
            }
        }

        /// <summary>
        /// The event is reset before Stop so that a quickly raised Stopped event is not missed. The
        /// wait runs on a pool thread rather than the event thread. If it times out after 10000 ms,
        /// no restart happens. Example: continuous mode, Stopped arrives, IsSearching is still
        /// true, so Start begins another pass.
        /// </summary>
        async void DeviceWatcher_EnumerationCompleted(WinRtDevices.Enumeration.DeviceWatcher sender, object args)
        {
            _waitForStoppedEvent.Reset();
            WindowsDeviceWatcher?.Stop();
            if (!IsRunningContinuously)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                    Log.Write(LogLevel.Debug, "BT DeviceWatcher enumeration completed - Stopping watcher.");
                Stop();
            }
            bool stopped = await Task.Run(() => _waitForStoppedEvent.Wait(10000));
            if (IsSearching && stopped)
            {
                WindowsDeviceWatcher?.Start();
            }
        }

        /// <summary>
        /// If the id is already present, the existing entry is updated from the new wrapper;
        /// otherwise the wrapper is added.
        /// </summary>
        new void DeviceWatcher_Added(WinRtDevices.Enumeration.DeviceWatcher sender,
                                     WinRtDevices.Enumeration.DeviceInformation args)
        {
            var device = new BluetoothConnectableDevice
            {
                DeviceInformation = args
            };
            if (GetDeviceFromId(device.Id) is BluetoothConnectableDevice knownDevice)
                 knownDevice.Update(device);            
            else _connectableDevicesAvailable.TryAdd(device.Id, device);
        }
        #endregion WinRT DeviceWatcher Events

        #region DeviceWatcher  
        protected override void StartImplemented()
        {
            // A second start while a watcher exists is ignored.
            if (WindowsDeviceWatcher != null) return;           
            IsSearching = true;

            // Extra endpoint properties to be returned with each result.
            string[] requestedProperties = {"System.Devices.Aep.SignalStrength","System.Devices.Aep.Bluetooth.LastSeenTime", "System.DeviceInterface.Bluetooth.LastConnectedTime" };           
            string deviceSelector = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";

            // The setter subscribes the handlers before Start, so early Added events reach this
            // instance.
            WindowsDeviceWatcher = WinRtDevices.Enumeration.DeviceInformation.CreateWatcher(deviceSelector, requestedProperties, WinRtDevices.Enumeration.DeviceInformationKind.AssociationEndpoint);
            WindowsDeviceWatcher.Start();
        }

        protected override void StopImplemented()
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, "StopWatcher(BT)");
            IsSearching = false;
            if (WindowsDeviceWatcher != null)
            {
                _waitForStoppedEvent.Reset();

                // Stop is called only while the status precedes Stopping. The watcher is then
                // detached at once, so its Stopped event no longer reaches this instance.
                if (WindowsDeviceWatcher.Status < WinRtDevices.Enumeration.DeviceWatcherStatus.Stopping)
                {
                    WindowsDeviceWatcher.Stop();
                    WindowsDeviceWatcher = null;
                }
            }
            if (WindowsDeviceWatcher?.Status < WinRtDevices.Enumeration.DeviceWatcherStatus.Stopping)
                WindowsDeviceWatcher.Stop();
            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace, "DeviceWatcher: {0}", WindowsDeviceWatcher);
            // Detaches the watcher on every path, including one that was already stopping.
            WindowsDeviceWatcher = null; 
        }
        #endregion
    }
}
