/*
 * Connects to a Bluetooth LE device through the Windows GATT APIs, pairs and unpairs it, and keeps
 * its name, pairing, signal strength and range state current from Windows DeviceInformation.
 * PairAsync, UnpairAsync and PreConnectAsync each look up a short-lived BluetoothLEDevice by Id.
 * ConnectImplementationAsync instead keeps one in the device field, opens each GATT service and
 * takes input and output streams from a service that provides them. Disconnecting, or losing the
 * connection, releases that device, its services and the streams through DisposeBleDeviceAsync;
 * Dispose waits for that task. UpdateDeviceInformation turns DeviceInformation properties into
 * this object's state and is rerun by the update and connect paths.
 */
namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Le;

using Eldatix.Mitedor.Common.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

/// <summary>
/// Represents a connectable Bluetooth LE device.
/// </summary>
public class BluetoothLEConnectableDevice : RadioConnectableDevice, IPairable, IStreamConnectableDevice, INotifyConnectionStateChanged
{
    #region Fields

    /// <summary>
    /// The connected device, set in ConnectImplementationAsync and cleared in
    /// DisconnectImplementationAsync. Pairing and pre-connect checks use their own temporary
    /// instances instead.
    /// </summary>
    private Windows.Devices.Bluetooth.BluetoothLEDevice? device;
    /// <summary>
    /// The last DeviceInformation seen. Update, UpdateIsInRange and UpdateImplementation derive
    /// this object's state again from it.
    /// </summary>
    private DeviceInformation? deviceInformation;
    /// <summary>
    /// The background disposal started by DisconnectImplementationAsync. Dispose waits on it while
    /// it is still set.
    /// </summary>
    private Task? _gattServiceDisposeTask = null;
    /// <summary>
    /// The pin codes PairAsync falls back to when it is called without any.
    /// </summary>
    private string[]? _defaultPinCodes = null;

    #endregion Fields

    #region Properties

    /// <summary>
    /// The current bluetooth device interface type of the connectable device. 
    /// Default value is <see cref="ConnectableDeviceInterfaceType.Bluetooth"/>
    /// </summary>
    public override ConnectableDeviceInterfaceType DeviceInterfaceType => ConnectableDeviceInterfaceType.Bluetooth;

    /// <summary>
    /// Specifies how long the bluetooth adapter can be out of range for the device.
    /// If this time is passed the device will be consider to be out of range.
    /// Default value is "5" seconds.
    /// </summary>
    public static int OutOfRangeNumberOfSeconds { get; set; } = 5;

    /// <summary>
    /// The sharing mode used to open each GATT service in ConnectImplementationAsync. It is static,
    /// so all instances share it.
    /// </summary>
    public static GattSharingMode SharingMode { get; set; } = GattSharingMode.Exclusive;

    // Which option is preferred when Pairing BLE device? IsPaired ot WasSecureConnectionUsedForPairing
    // False is with IsPaired, NOT recommended by Microsoft. 
    public static bool IsSecurePairingRequired { get; set; } = true;

    /// <summary>
    /// The device is paired or not
    /// </summary>
    public bool IsPaired { get; private set; }

    /// <summary>
    /// The device can be paired or not
    /// </summary>
    public bool CanPair { get; private set; }

    /// <summary>
    /// The input (incoming) stream, see <see cref="IStreamConnectableDevice.InputStream"/> for more information.
    /// </summary>
    public Stream? InputStream { get; private set; }

    /// <summary>
    /// The output (outgoing) stream, see <see cref="IStreamConnectableDevice.OutputStream"/> for more information..
    /// </summary>
    public Stream? OutputStream { get; private set; }

    #endregion Properties

    #region Constructors

    /// <summary>
    /// The Id is taken once from the first DeviceInformation and used for every later FromIdAsync
    /// lookup.
    /// </summary>
    public BluetoothLEConnectableDevice(DeviceInformation deviceInformation)
    {
        Id = deviceInformation.Id;
        UpdateDeviceInformation(deviceInformation);
    }

    #endregion Constructors

    #region Methods

    public void SetDefaultPinCodes(params string[] pinCodes) => _defaultPinCodes = pinCodes;

    /// <summary>
    /// Pairs this bluetooth device with the BluetoothAdapter as server
    /// </summary>
    public async Task PairAsync(CancellationToken cancellationToken = default, params string[] pinCodes)
    {
        // Looks up a fresh device by Id. If none is found, pairing ends with only a log entry and
        // IsPaired is left as it was.
        var device = await BluetoothLEDevice.FromIdAsync(Id);
        if (device == null)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Pairing failed, could not get BluetoothLEDevice from id: {0}", Id);
            return;
        }

        UpdateDeviceInformation(device.DeviceInformation);

        if (Log.CheckLogLevel(LogLevel.Information))
            Log.Write(LogLevel.Information, "Pairing with: {0} ({1}). Got {2} pinCodes as parm", Name, Id, pinCodes?.Length ?? 0);

        int pinCodeIndex = 0;

        // Pin codes are chosen in this order: the explicit ones, then the defaults, otherwise an
        // empty array. With an empty array the loop below still makes one confirm-only attempt.
        if (pinCodes == null || pinCodes.Length == 0)
        {
            if (_defaultPinCodes is not null && _defaultPinCodes.Length > 0)
            {
                pinCodes = _defaultPinCodes;
            }
            else
            {
                pinCodes = Array.Empty<string>();
                if (Log.CheckLogLevel(LogLevel.Debug))
                    Log.Write(LogLevel.Debug, "Pairing, no pin codes!");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The handler must be attached before PairAsync so that Windows can ask it to confirm or
        // to provide a pin. It is detached after the loop.
        device.DeviceInformation.Pairing.Custom.PairingRequested += PairingHandler;

        DevicePairingKinds kinds = DevicePairingKinds.ConfirmOnly;
        // ProvidePin is offered only when there is a code to give.
        if (pinCodes.Length > 0)
            kinds |= DevicePairingKinds.ProvidePin;

        // Runs once, then once more per remaining pin code until pairing succeeds. With three
        // codes there are up to three attempts, at indices 0, 1 and 2. With none there is a single
        // confirm-only attempt.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // PairingHandler reads pinCodeIndex through its closure, so each attempt supplies the
            // code at the current index.
            var pairResult = await device.DeviceInformation.Pairing.Custom.PairAsync(kinds, DevicePairingProtectionLevel.EncryptionAndAuthentication);
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Pairing result: {0} - _pinCodeIndex:{1}", pairResult.Status, pinCodeIndex);

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Was secure connection used for pairing: {0}", device.WasSecureConnectionUsedForPairing);

            // It seems to help to set "good" pairing with the ProtectionLevel = Encryption or EncryptionAndAuthentication. 
            //false is with IsPaired, NOT Recommended by Microsoft. Setting to "true" should be MORE "Secure"
            if ((pairResult.Status == DevicePairingResultStatus.Paired || pairResult.Status == DevicePairingResultStatus.AlreadyPaired)
                && (!IsSecurePairingRequired || device.WasSecureConnectionUsedForPairing))
            {
                // Reached only when Windows reports Paired or AlreadyPaired and, if
                // IsSecurePairingRequired is set, a secure connection was used.
                IsPaired = true;
            }
            else
            {
                // Any other outcome is undone so the next pin code starts from an unpaired device.
                // UnpairAsync looks up its own device by Id.
                await UnpairAsync();
            }
        } while (!IsPaired && ++pinCodeIndex < pinCodes.Length);

        device.DeviceInformation.Pairing.Custom.PairingRequested -= PairingHandler;

        if (Log.CheckLogLevel(LogLevel.Information))
            Log.Write(LogLevel.Information, "IsPaired: {0}", IsPaired);

        cancellationToken.ThrowIfCancellationRequested();
        // Releases the temporary device through the same teardown a connected device goes through.
        await DisposeBleDeviceAsync(device);

        // Answers the pairing request from Windows. A confirm-only request is accepted as it is; a
        // pin request is accepted with the code at the current pinCodeIndex. The deferral is taken
        // before accepting and completed after. Other pairing kinds are left unanswered.
        void PairingHandler(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    if (Log.CheckLogLevel(LogLevel.Information))
                        Log.Write(LogLevel.Information, "Pairing without pin, Confirm Only");
                    Windows.Foundation.Deferral? deferral = args.GetDeferral();
                    args.Accept();
                    deferral.Complete();
                    break;

                case DevicePairingKinds.ProvidePin:
                    Windows.Foundation.Deferral? deferral2 = args.GetDeferral();
                    if (Log.CheckLogLevel(LogLevel.Information))
                        Log.Write(LogLevel.Information, "Try pairing with pin code #{0}", pinCodeIndex);
                    args.Accept(pinCodes[pinCodeIndex]);
                    deferral2.Complete();
                    break;
            }
        }
    }


    /// <summary>
    /// Unpairs this Bluetooth device
    /// </summary>
    public async Task UnpairAsync()
    {
        if (Log.CheckLogLevel(LogLevel.Information))
            Log.Write(LogLevel.Information, "Unpairing Bluetooth LE device with id: {0}", Id);

        // An ArgumentException from the lookup or the unpairing is logged and not rethrown, so
        // pairing retries can continue.
        try
        {
            var device = await BluetoothLEDevice.FromIdAsync(Id);
            if (device == null)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                    Log.Write(LogLevel.Information, "Unpairing failed, could not get BluetoothLEDevice from id: {0}", Id);
                return;
            }

            var unpairResult = await device.DeviceInformation.Pairing.UnpairAsync();

            // Only Unpaired and AlreadyUnpaired clear IsPaired. Any other status leaves it
            // unchanged and is only logged.
            switch (unpairResult.Status)
            {
                case DeviceUnpairingResultStatus.Unpaired:
                case DeviceUnpairingResultStatus.AlreadyUnpaired:
                    IsPaired = false;
                    break;
            }

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Unpairing result: {0}, IsPaired: {1}", unpairResult.Status, IsPaired);
        }
        catch (ArgumentException ex)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, "Unpairing failed for device with id: {0}, exception: {1}", Id, ex.Message);
        }
    }


    /// <summary>
    /// Checks access and pairing state on a temporary device before connecting. If no device is
    /// found by Id, it does nothing.
    /// </summary>
    protected override async Task PreConnectAsync(CancellationToken cancellationToken)
    {
        var device = await BluetoothLEDevice.FromIdAsync(Id);

        if (device != null)
        {
            var requestAccessResult = await device.RequestAccessAsync();

            // If access is denied, the device is released and the method returns without throwing,
            // and IsPaired keeps its earlier value.
            if (requestAccessResult != DeviceAccessStatus.Allowed)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, "Access to Bluetooth LE device {0} ({1}) not allowed: {2}", Name, Id, requestAccessResult);
                await DisposeBleDeviceAsync(device);
                return;
            }
            UpdateDeviceInformation(device.DeviceInformation);

            // Runs after UpdateDeviceInformation, which set IsPaired from plain pairing. When
            // IsSecurePairingRequired is set, the secure-pairing flag replaces that value.
            if (IsSecurePairingRequired)
            {
                // false is with IsPaired, NOT Recommended by Microsoft. Setting to "true" should be MORE "Secure"
                // Set Paired to Secure Pairing, should be more "Secure" than just Paired. 
                IsPaired = device.WasSecureConnectionUsedForPairing;
            }
            else
            {
                IsPaired = device.DeviceInformation.Pairing.IsPaired;
            }

            await DisposeBleDeviceAsync(device);
        }
    }

    /// <summary>
    /// Connects to this machine.
    /// GATT Server  "Claims ownership" over a peripheral device.
    /// ANd the the GATTClient Talks to the Gatt Server 
    /// </summary>
    /// <returns>A <see cref="ConnectionState"/> that represents the state of the connection.</returns>
    protected override async Task<ConnectionState> ConnectImplementationAsync(CancellationToken cancellationToken)
    {
        if (State == ConnectionState.Connected)
        {
            return State;
        }


        // When the token is cancelled, this callback disconnects and sets State to Canceled.
        cancellationToken.Register(async () =>
        {
            await DisconnectAsync();
            State = ConnectionState.Canceled;
        });


        // Kept in the field for the whole connection. The handlers attached below let a dropped
        // connection or a rename update this object.
        device = await BluetoothLEDevice.FromIdAsync(Id);

        if (device == null)
        {
            return ConnectionState.NotConnectable;
        }

        UpdateDeviceInformation(device.DeviceInformation);

        device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
        device.NameChanged += Device_NameChanged;

        var gattServicesResult = await device.GetGattServicesAsync();

        // If the services cannot be listed, no streams are created and the device's connection
        // status alone decides the result.
        if (gattServicesResult.Status == GattCommunicationStatus.Success)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var service in gattServicesResult.Services)
            {
                // A service that fails to open is only logged; stream creation is still tried on
                // it.
                var openResult = await service.OpenAsync(SharingMode);

                if (openResult != GattOpenStatus.Success && Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "Could not open service: {0}, Result: {1}", service.Uuid, openResult);

                cancellationToken.ThrowIfCancellationRequested();
                var characteristicsResult = await service.GetCharacteristicsAsync();

                cancellationToken.ThrowIfCancellationRequested();
                if (characteristicsResult.Status == GattCommunicationStatus.Success)
                {
                    // This loop only checks for cancellation between characteristics.
                    foreach (var characteristic in characteristicsResult.Characteristics)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }

                // Every service is offered to TryCreateStreamsAsync, and each success replaces the
                // streams taken from an earlier service.
                var streamsResult = await StreamCreation.TryCreateStreamsAsync(service, cancellationToken);

                if (streamsResult.Success)
                {
                    InputStream = streamsResult.InputStream;
                    OutputStream = streamsResult.OutputStream;
                    if (Log.CheckLogLevel(LogLevel.Information))
                        Log.Write(LogLevel.Information, "Created stream from service: {0}", service.Uuid);
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // A device that is not connected by now is torn down. That also clears the field, so the
        // return below then gives Disconnected.
        if (device?.ConnectionStatus != BluetoothConnectionStatus.Connected)
        {
            await DisconnectImplementationAsync();
        }

        return device?.ConnectionStatus == BluetoothConnectionStatus.Connected ? ConnectionState.Connected : ConnectionState.Disconnected;
    }

    private void Device_NameChanged(BluetoothLEDevice sender, object args)
    {
        Name = sender.Name;
        OnInformationUpdated();
    }

    /// <summary>
    /// An async void event handler. On a disconnect it cleans up first and sets State to
    /// ConnectionLost only after the cleanup has finished.
    /// </summary>
    private async void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (Log.CheckLogLevel(LogLevel.Information))
            Log.Write(LogLevel.Information, "Connect status changed: {0}", sender.ConnectionStatus);

        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            await DisconnectImplementationAsync();
            State = ConnectionState.ConnectionLost;
        }
    }

    protected override async Task DisconnectImplementationAsync()
    {
        // There is nothing to release when the state is already Disconnected.
        if (State == ConnectionState.Disconnected)
        {
            return;
        }

        if (device is not null)
        {
            // Copied to a local variable so the background task disposes this instance after the
            // field is cleared below.
            var bleDevice = device;
            _gattServiceDisposeTask = Task.Run(async () => await DisposeBleDeviceAsync(bleDevice));
        }
        device = null;

        InputStream?.Dispose();
        InputStream = null;

        OutputStream?.Dispose();
        OutputStream = null;

        // Awaited so the method returns only after the GATT teardown has finished. The field also
        // lets Dispose wait on the task if it runs in the meantime.
        if (_gattServiceDisposeTask != null)
        {
            await _gattServiceDisposeTask;
        }

        _gattServiceDisposeTask = null;
    }

    private async Task DisposeBleDeviceAsync(BluetoothLEDevice bluetoothLeDevice)
    {
        // The handlers are removed first, so status changes during the teardown no longer reach
        // Device_ConnectionStatusChanged.
        bluetoothLeDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
        bluetoothLeDevice.NameChanged -= Device_NameChanged;

        try
        {
            var gattServices = bluetoothLeDevice.GattServices;
            foreach (var service in gattServices)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, "Start disposing GATT service: {0}", service.Uuid);

                var characteristics = service.GetAllCharacteristics();
                foreach (var characteristic in characteristics)
                {
                    try
                    {
                        // Writing None to the client configuration descriptor turns off
                        // notifications and indications for the characteristic before its service
                        // is disposed.
                        var writeResult = await characteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                        if (Log.CheckLogLevel(LogLevel.Trace))
                            Log.Write(LogLevel.Trace, "Unsubscribed characteristic ({0}) result: {1}", characteristic.Uuid, writeResult.Status);
                    }
                    catch (OperationCanceledException ex)
                    {
                        if (Log.CheckLogLevel(LogLevel.Warning))
                            Log.Write(LogLevel.Warning, "Could not unsubscribe characteristic ({0}): {1}", characteristic.Uuid, ex.Message);
                    }
                    catch (COMException ex)
                    {
                        if (Log.CheckLogLevel(LogLevel.Warning))
                            Log.Write(LogLevel.Warning, "Could not unsubscribe characteristic ({0}): {1}", characteristic.Uuid, ex.Message);
                    }
                    catch (ObjectDisposedException ex)
                    {
                        if (Log.CheckLogLevel(LogLevel.Warning))
                            Log.Write(LogLevel.Warning, "Could not unsubscribe characteristic ({0}): {1}", characteristic.Uuid, ex.Message);
                    }
                }

                service.Dispose();

                if (Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, "Disposed GATT service: {0}", service.Uuid);
            }
        }
        catch (FileNotFoundException ex)
        {
            // A FileNotFoundException while going through the services stops that loop, but the
            // device is still disposed below.
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, "Could not dispose GATT services: {0}", ex.Message);
        }

        if (Log.CheckLogLevel(LogLevel.Trace))
            Log.Write(LogLevel.Trace, "Unsubscribing from ConnectionStatusChanged event...");

        if (Log.CheckLogLevel(LogLevel.Trace))
            Log.Write(LogLevel.Trace, "Disposing Bluetooth LE device...");

        bluetoothLeDevice.Dispose();

        if (Log.CheckLogLevel(LogLevel.Information))
            Log.Write(LogLevel.Information, "Disposed Bluetooth LE device {0} ({1})", Name, Id);
    }

    protected override void UpdateImplementation(ConnectableDevice connectableDevice)
    {
        if (ReferenceEquals(this, connectableDevice))
        {
            return;
        }

        // Only another BLE device that has DeviceInformation passes its information on. Any other
        // device leaves this one unchanged.
        if (connectableDevice is BluetoothLEConnectableDevice bleConnectableDevice && (bleConnectableDevice.deviceInformation is not null))
        {
            UpdateDeviceInformation(bleConnectableDevice.deviceInformation);
        }
    }

    /// <summary>
    /// Updates the _connectableDevice based on the parameters in the <see cref="DeviceInformationUpdate"/>
    /// </summary>
    public void Update(DeviceInformationUpdate deviceInformationUpdate)
    {
        // Without a DeviceInformation there is nothing to apply the update to.
        if (deviceInformation is null)
        {
            return;
        }

        // The update changes the stored DeviceInformation in place. Its properties are then read
        // again and listeners are notified.
        deviceInformation.Update(deviceInformationUpdate);
        UpdateDeviceInformation(deviceInformation);
        OnInformationUpdated();
    }

    internal void UpdateDeviceInformation(DeviceInformation deviceInformation)
    {
        this.deviceInformation = deviceInformation;
        // A missing or empty name keeps the current Name.
        Name = !string.IsNullOrEmpty(deviceInformation.Name) ? deviceInformation.Name : Name;
        // Plain pairing state. Every refresh overwrites a value that PreConnectAsync set from
        // secure pairing.
        IsPaired = deviceInformation.Pairing.IsPaired;
        CanPair = deviceInformation.Pairing.CanPair;

        if (deviceInformation.Properties.TryGetValue("System.Devices.Aep.SignalStrength", out var signalStrength))
        {
            double signalStrengthValue;
            // The value is parsed from its text, so any numeric type works. A value that cannot be
            // parsed leaves SignalStrength unchanged.
            if (signalStrength != null && double.TryParse(signalStrength.ToString(), out signalStrengthValue))
            {
                SignalStrength = signalStrengthValue;
            }
        }

        if (deviceInformation.Properties.TryGetValue("System.Devices.Aep.Bluetooth.LastSeenTime", out object? lastSeenTime)
            && lastSeenTime is DateTimeOffset lastSeen)
        {
            // In range when last seen less than OutOfRangeNumberOfSeconds ago. With the default of
            // 5, a device seen 3 s ago is in range and one seen 7 s ago is not.
            IsInRange = DateTime.UtcNow - lastSeen.UtcDateTime < TimeSpan.FromSeconds(OutOfRangeNumberOfSeconds);
            LastSeen = lastSeen.UtcDateTime;
        }

        if (deviceInformation.Properties.TryGetValue("System.DeviceInterface.Bluetooth.LastConnectedTime", out object? lastConnectedTime)
            && lastConnectedTime is DateTimeOffset lastConnected)
        {
            LastConnected = lastConnected.UtcDateTime;
        }

        if (deviceInformation.Properties.TryGetValue("System.Devices.Aep.IsPresent", out object? isPresent)
            && isPresent is bool isDeviceAvailable)
        {
            // When IsPresent is reported it is applied last, so it overrides the result based on
            // the last-seen time.
            IsInRange = isDeviceAvailable;
        }
    }

    /// <summary>
    /// Recomputes range from the stored information against the current time. A device that is not
    /// seen again therefore drops out of range once the seconds pass, unless IsPresent says
    /// otherwise.
    /// </summary>
    protected override void UpdateIsInRange()
    {
        if (deviceInformation is not null)
        {
            UpdateDeviceInformation(deviceInformation);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            // After the base disposal, blocks until any pending GATT teardown started by
            // DisconnectImplementationAsync has finished.
            _gattServiceDisposeTask?.Wait();
        }
    }

    #endregion Methods
}
