/*
 * Discovers Bluetooth LE devices through a Windows device watcher over association endpoints and
 * keeps `_connectableDevicesAvailable`, keyed by device id, in step with what the watcher reports.
 * `StartImplemented` creates and starts the watcher, and the `WindowsDeviceWatcher` setter moves
 * all event handlers from the old watcher to the new one. The Added, Updated and Removed callbacks
 * create, refresh or drop entries. When enumeration completes, a one-shot watcher stops itself. A
 * continuous one stops, waits up to ten seconds for its Stopped callback through
 * `_waitForStoppedEvent`, and restarts if `IsSearching` is still true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using WinRtDeviceWatcher = Windows.Devices.Enumeration.DeviceWatcher;

namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Le;

public class BluetoothLEDeviceWatcher : DeviceWatcher
{
    private WinRtDeviceWatcher _windowsDeviceWatcher;
    /// <summary>
    /// Set by `DeviceWatcher_Stopped` and reset before each requested stop, so a waiter blocks
    /// until that stop's callback arrives rather than returning on an earlier signal.
    /// </summary>
    private ManualResetEventSlim _waitForStoppedEvent = new();

    public BluetoothLEDeviceWatcher(bool isRunningContinuously = false): base(isRunningContinuously)
    {
    }

    /// <summary>
    /// Indicates if the watcher is searching for devices or not. 
    /// </summary>
    public bool IsSearching { get; private set; }

    #region WindowsDeviceWatcher

    /// <summary>
    /// Serialises the setter, so two threads swapping watchers cannot leave handlers attached to a
    /// watcher that was replaced.
    /// </summary>
    private readonly object _SyncLockDeviceWatcherSet = new object();

    private WinRtDeviceWatcher WindowsDeviceWatcher
    {
        get => _windowsDeviceWatcher;
        set
        {
            lock (_SyncLockDeviceWatcherSet)
            { 
                // Assigning the current watcher again is a no-op, so its handlers are never
                // attached twice.
                if (object.Equals(_windowsDeviceWatcher, value) == false)
                {
                    // Detaching first means late events from a replaced watcher no longer reach
                    // this instance.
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
    }

    /// <summary>
    /// A known device takes the update in place. An unknown id is resolved with `CreateFromIdAsync`
    /// and passed to `DeviceWatcher_Added`, so an update for a device never reported as added still
    /// creates an entry. Lookup failures are only logged at Debug.
    /// </summary>
    private async void DeviceWatcher_Updated(WinRtDeviceWatcher sender, DeviceInformationUpdate args)
    {
        if (GetDeviceFromId(args.Id) is BluetoothLEConnectableDevice device)
        {
            device.Update(args);
            return;
        }

        // May miss discovery callbacks.
        //https://docs.microsoft.com/en-us/uwp/api/Windows.Devices.Enumeration.DeviceWatcher.Updated?view=winrt-19041#Windows_Devices_Enumeration_DeviceWatcher_Updated
        try
        {
            var deviceInformation = await DeviceInformation.CreateFromIdAsync(args.Id);

            if (deviceInformation != null)
                DeviceWatcher_Added(sender, deviceInformation);
        }
        catch (Exception ex)
        {
            Log.Write(LogLevel.Debug, "BLE DeviceWatcher could not get device information for {0}: {1}", args.Id, ex.Message);
        }
    }

    private void DeviceWatcher_Stopped(WinRtDeviceWatcher sender, object args)
    {
        // During a continuous restart `IsSearching` stays true, so the watcher is kept for the
        // following Start. After a real stop the reference is dropped, which also detaches the
        // handlers.
        if (!IsSearching)
            WindowsDeviceWatcher = null;

        _waitForStoppedEvent.Set();
    }

    private void DeviceWatcher_Removed(WinRtDeviceWatcher sender, DeviceInformationUpdate args)
    {
        // Only entries that resolve to a `BluetoothLEConnectableDevice` are removed; any other id
        // is ignored.
        if (GetDeviceFromId(args.Id) is BluetoothLEConnectableDevice device)
            _connectableDevicesAvailable.TryRemove(device.Id, out _);
    }

    private async void DeviceWatcher_EnumerationCompleted(WinRtDeviceWatcher sender, object args)
    {
        if (IsRunningContinuously)
        {
            // Reset before Stop so the wait below cannot be satisfied by an older Set.
            _waitForStoppedEvent.Reset();
            WindowsDeviceWatcher?.Stop();

            // Waits on a pool thread, not on the callback thread. After 10,000 ms the code goes on
            // whether or not Stopped fired.
            await Task.Run(() => _waitForStoppedEvent.Wait(10_000));

            // If Stop() ran during the wait, `IsSearching` is false and the watcher is not
            // restarted.
            if (IsSearching)
                WindowsDeviceWatcher?.Start();
        }
        else
        {
            Log.Write(LogLevel.Debug, "BLE DeviceWatcher enumeration completed - Stopping watcher.");
            
            Stop();
        }
    }

    [SuppressMessage("Minor Code Smell", "S2139:Exceptions should be either logged or rethrown but not both", Justification = "<Pending>")]
    private void DeviceWatcher_Added(WinRtDeviceWatcher sender, DeviceInformation args)
    {
        // An existing device is refreshed rather than replaced, so the same instance stays in the
        // dictionary.
        if (GetDeviceFromId(args.Id) is BluetoothLEConnectableDevice device)
        {
            device.UpdateDeviceInformation(args);
            return;
        }

        var bluetoothDevice = new BluetoothLEConnectableDevice(args);
        // If the same id was added concurrently, TryAdd fails and this new instance is discarded.
        _connectableDevicesAvailable.TryAdd(bluetoothDevice.Id, bluetoothDevice);
    }
    
    #endregion

    private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher,
        BluetoothLEAdvertisementReceivedEventArgs eventArgs)
    {
        if (string.IsNullOrEmpty(eventArgs.Advertisement.LocalName))
            return;

        var name = eventArgs.Advertisement.LocalName;
        var manufacturerData = eventArgs.Advertisement.GetManufacturerDataByCompanyId(Convert.ToUInt16("0x07EF", 16));

        if (manufacturerData == null || manufacturerData.Count == 0)
            return;

        // To compare default BT app values
        var bluetoothAddressBytes = BitConverter.GetBytes(eventArgs.BluetoothAddress).Reverse().ToArray();
        var value = eventArgs.RawSignalStrengthInDBm;
        var time = eventArgs.Timestamp;
        var servicecount = eventArgs.Advertisement.ServiceUuids.Count;
        var manf = eventArgs.Advertisement.ManufacturerData.Count;
        var datasec = eventArgs.Advertisement.DataSections;
        Log.Write(LogLevel.Information, "{0}  BT: {1}", name, bluetoothAddressBytes.ToOutputString());
    }
    
    protected override void StartImplemented()
    {
        // A start while a watcher exists is ignored, so repeated starts never create a second
        // watcher.
        if (WindowsDeviceWatcher != null) 
            return;

        IsSearching = true;

        string[] requestedProperties =
        {
            "System.Devices.Aep.SignalStrength",
            "System.Devices.Aep.Bluetooth.LastSeenTime",
            "System.DeviceInterface.Bluetooth.LastConnectedTime",
            "System.Devices.Aep.IsPresent",
            "System.Devices.Aep.Bluetooth.Le.IsConnectable"
        };

        const string protocolIdFilterQuery = "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\"";
        // Assigning through the property attaches every handler before Start, so no early Added
        // event is missed.
        WindowsDeviceWatcher = DeviceInformation.CreateWatcher(protocolIdFilterQuery, requestedProperties, DeviceInformationKind.AssociationEndpoint);
        
        WindowsDeviceWatcher.Start();
    }

    protected override void StopImplemented()
    {
        Log.Write(LogLevel.Debug, "StopWatcher(BLE)");
        // Cleared first so a concurrent enumeration completion skips its restart and a Stopped
        // callback drops the watcher.
        IsSearching = false;

        if (WindowsDeviceWatcher != null)
        {
            _waitForStoppedEvent.Reset();

            // Statuses below Stopping are Created, Started and EnumerationCompleted, so Stop is
            // not requested again for a watcher that is stopping, stopped or aborted.
            if (WindowsDeviceWatcher.Status < DeviceWatcherStatus.Stopping)
            {
                WindowsDeviceWatcher.Stop();
            }

            // Setting null detaches the handlers, so this watcher's later Stopped callback no
            // longer reaches this instance.
            WindowsDeviceWatcher = null;
        }

        WindowsDeviceWatcher?.Stop();

        Log.Write(LogLevel.Trace, "DeviceWatcher: {0}", WindowsDeviceWatcher);

        WindowsDeviceWatcher = null;
    }
}
