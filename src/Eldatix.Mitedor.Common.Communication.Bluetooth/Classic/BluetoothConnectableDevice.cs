/*
 * Wraps a Windows Bluetooth Classic device found by enumeration and exposes pairing, an RFCOMM
 * socket connection as a pair of streams, and device facts refreshed from enumeration properties.
 * Setting DeviceInformation copies id, name and pairing flags, and must happen before pairing,
 * connecting or updating, since those members read it directly. PairAsync tries custom pairing
 * through a list of PINs and falls back to system pairing. Connecting opens the device's first
 * RFCOMM service and wraps the socket streams in ProxyStream objects whose ExceptionThrown events
 * mark the connection lost. Disconnecting unsubscribes those handlers and disposes the streams and
 * socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Classic
{
    public class BluetoothConnectableDevice : RadioConnectableDevice, IPairable, IStreamConnectableDevice, INotifyConnectionStateChanged
    {
        /// <summary>
        /// Static, so it is shared by every instance; with the default 40, a device last seen 30
        /// seconds ago is in range and one last seen 45 seconds ago is not.
        /// </summary>
        public static int OutOfRangeNumberOfSeconds = 40;

        /// <summary>
        /// Used by PairAsync only when the caller passes no PINs of its own.
        /// </summary>
        private string[] _defaultPinCodes;
        private StreamSocket _streamSocket;
        /// <summary>
        /// Kept beside InputStream and OutputStream so their ExceptionThrown handlers can be
        /// removed on disconnect.
        /// </summary>
        private ProxyStream _inputProxyStream;
        private ProxyStream _outputProxyStream;

        public override ConnectableDeviceInterfaceType DeviceInterfaceType
		{
			get { return ConnectableDeviceInterfaceType.Bluetooth; }
		}

		public Stream InputStream { get; private set; }

		public Stream OutputStream { get; private set; }

		private DeviceInformation _DeviceInformation;
		public DeviceInformation DeviceInformation
		{
		    get { return _DeviceInformation; }
		    // The value is dereferenced straight away, so assigning null throws.
		    set
		    {
                _DeviceInformation = value;
                Id = _DeviceInformation.Id;
                Name = _DeviceInformation.Name;
                IsPaired = _DeviceInformation.Pairing.IsPaired;
                CanPair = _DeviceInformation.Pairing.CanPair;
            }
		}

		public bool IsPaired { get; private set; }

		public bool CanPair { get; private set; }

        public void SetDefaultPinCodes(params string[] pinCodes)
        {
            _defaultPinCodes = pinCodes;
        }

		public async Task PairAsync(
            CancellationToken cancellationToken = new CancellationToken(), params string[] pinCodes)
		{
            // PINs are taken from the argument, else from the defaults, else left empty, which
            // limits pairing to confirm-only.
            if (pinCodes == null || pinCodes.Length == 0)
            {
                if (_defaultPinCodes != null && _defaultPinCodes.Length > 0)
                {
                    pinCodes = _defaultPinCodes;
                }
                else
                {
                    pinCodes = Array.Empty<string>();
                }
            }
            
			Log.Write(LogLevel.Information, "Pairing with: {0} ({1})", Name, Id);
			// Shared by the handler and the retry loop: the handler moves it forward each time it
			// hands out a PIN.
			var pinCodeIndex = 0;
            TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> pairingRequestedHandler =
				(sender, args) =>
				{
					switch (args.PairingKind)
					{
						case DevicePairingKinds.ConfirmOnly:
							args.Accept();
							break;
                        case DevicePairingKinds.ProvidePin:
							// The deferral holds the pairing request open until the PIN has been
							// supplied.
							var deferral = args.GetDeferral();
							Log.Write(LogLevel.Debug, "Try pairing with pin number: {0}", pinCodeIndex + 1);
                            args.Accept(pinCodes[pinCodeIndex++]);
							deferral.Complete();
                            break;
                        default:
                            break;
					}
				};
            _DeviceInformation.Pairing.Custom.PairingRequested += pairingRequestedHandler;

			var pairingKind = DevicePairingKinds.ConfirmOnly;
            // Without PINs, ProvidePin is not offered, so the device can only ask for
            // confirmation.
            if (pinCodes.Length > 0)
            {
                pairingKind |= DevicePairingKinds.ProvidePin;
            }
            
            // With PINs {"0000","1234"}: the first attempt hands out "0000" and the index becomes
            // 1. If that attempt fails with an unlisted status, the second attempt uses "1234" and
            // the index becomes 2. If that also fails, the loop ends because 2 equals the list
            // length.
            do
			{
				// Snapshot taken so the code after the attempt can tell whether the handler used a
				// PIN during it.
				var attemptPinCodeIndex = pinCodeIndex;
				var status = await _DeviceInformation.Pairing.Custom.PairAsync(
					pairingKind,
					DevicePairingProtectionLevel.EncryptionAndAuthentication);

				Log.Write(LogLevel.Debug, "Pairing result: {0}", status.Status);
				switch (status.Status)
				{
					case DevicePairingResultStatus.Paired:
                    case DevicePairingResultStatus.AlreadyPaired:
                        IsPaired = true;
						break;
					case DevicePairingResultStatus.OperationAlreadyInProgress:
						// The index is not moved here, so if the loop condition still holds, the
						// next attempt retries the same PIN.
						await _DeviceInformation.Pairing.UnpairAsync();
					    break;
					case DevicePairingResultStatus.AuthenticationFailure:
                    case DevicePairingResultStatus.AccessDenied:
                    case DevicePairingResultStatus.PairingCanceled:
                        // These statuses end pairing at once without the system fallback, so the
                        // handler is removed before returning.
                        _DeviceInformation.Pairing.Custom.PairingRequested -= pairingRequestedHandler;
                        return;
                    default:
                        // An attempt that never asked for a PIN still advances the index, so the
                        // loop cannot repeat forever on one PIN.
                        if (pinCodeIndex == attemptPinCodeIndex)
                        {
                            pinCodeIndex++;
                        }
                        break;
				}
			}
			while (!IsPaired && pinCodeIndex < pinCodes.Length);

			_DeviceInformation.Pairing.Custom.PairingRequested -= pairingRequestedHandler;

			Log.Write(LogLevel.Debug, "IsPaired: {0}", IsPaired);
			if (!IsPaired)
			{
				// Fallback to the platform's default pairing when custom pairing did not succeed.
				var pairingResult =  await _DeviceInformation.Pairing.PairAsync();
				switch (pairingResult.Status)
				{
					case DevicePairingResultStatus.Paired:
					case DevicePairingResultStatus.AlreadyPaired:
						IsPaired = true;
						break;
					default:
					    break;
				}		
			}
        }

		public async Task UnpairAsync()
		{
			var unpairingResult = await _DeviceInformation.Pairing.UnpairAsync();
			// Only Unpaired and AlreadyUnpaired clear IsPaired; every other status leaves it
			// unchanged.
			switch (unpairingResult.Status)
			{
				case DeviceUnpairingResultStatus.Unpaired:
				case DeviceUnpairingResultStatus.AlreadyUnpaired:
					IsPaired = false;
					break;
			}
		}

        protected override async Task<ConnectionState> ConnectImplementationAsync(CancellationToken cancellationToken)
        {
            // Races the real connect against the caller's token. Cancelling the token sets
            // Canceled and cancels completeTask, so the await below throws. The catch then cancels
            // the internal source to abort the connect still running, and the method returns State
            // as it stands.
            var completeTask = new TaskCompletionSource<ConnectionState>();
            cancellationToken.Register(() =>
            {
                State = ConnectionState.Canceled;
                completeTask.TrySetCanceled();
            });

            var cts = new CancellationTokenSource();
            var token = cts.Token;

            
            var connectTask = InternalConnectAsync(token);

            try
            {
                // The outer await yields whichever task finished first, and the inner await
                // surfaces that task's result or exception.
                await await Task.WhenAny(connectTask, completeTask.Task);
            }
            catch (OperationCanceledException)
            {
                Log.Write(LogLevel.Debug, "** CANCEL ** Connect was cancelled.");
                cts.Cancel();
                cts.Dispose();
            }

            return State;
        }

        private async Task<ConnectionState> InternalConnectAsync(CancellationToken cancellationToken)
		{
            // Records which step was reached for the logs: 1 device lookup, 2 service discovery, 3
            // socket connect.
            var stage = 0;
            
            try
            {
                stage = 1;
                var bluetoothDevice = await BluetoothDevice.FromIdAsync(DeviceInformation.Id);
                cancellationToken.ThrowIfCancellationRequested();
                
                stage = 2;
                var rfcommServices = await bluetoothDevice.GetRfcommServicesAsync();
				// An empty service list makes First throw, and the general catch below turns that
				// into Failed.
				var rfcommDeviceService = rfcommServices.Services.First();
                cancellationToken.ThrowIfCancellationRequested();
                
                stage = 3;
                _streamSocket = new StreamSocket();
                await _streamSocket.ConnectAsync(rfcommDeviceService.ConnectionHostName, rfcommDeviceService.ConnectionServiceName).AsTask(cancellationToken);
				
                _inputProxyStream = new ProxyStream(_streamSocket.InputStream.AsStreamForRead());
				_outputProxyStream = new ProxyStream(_streamSocket.OutputStream.AsStreamForWrite());
				
				InputStream = _inputProxyStream;
				OutputStream = _outputProxyStream;

				// From here on, any stream error changes State through
				// ProxyStream_ExceptionThrown.
				_inputProxyStream.ExceptionThrown += ProxyStream_ExceptionThrown;
                _outputProxyStream.ExceptionThrown += ProxyStream_ExceptionThrown;
                State = ConnectionState.Connected;
			}
            catch (OperationCanceledException)
            {
                State = ConnectionState.Canceled;
                Log.Write(LogLevel.Debug, "({0}) InternalConnectAsync was cancelled", stage);
                // Rethrown after setting Canceled so whoever awaits this task sees the
                // cancellation.
                throw;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "({1}) Could not connect to Bluetooth device: {0}", Name, stage);
                Log.Write(LogLevel.Error, "EXCEPTION: {0}", e.Message);
                Log.Write(LogLevel.Error, "STACKTRACE: {0}", e.StackTrace);
                // Other errors are logged and not rethrown; the method returns Failed.
                State = ConnectionState.Failed;
			}

			return State;
		}

        private void ProxyStream_ExceptionThrown(object sender, EventArgs e)
        {
           // Only flags the state; the streams and socket stay open until a disconnect.
           State = ConnectionState.ConnectionLost;
        }

        protected override Task DisconnectImplementationAsync()
        {
            // Each field is null-checked, so this also works when no connection was ever made.
            // Fields are nulled after disposal, so a repeated call does nothing.
            if (_inputProxyStream != null)
            {
                _inputProxyStream.ExceptionThrown -= ProxyStream_ExceptionThrown;
            }

            if (_outputProxyStream != null)
            {
                _outputProxyStream.ExceptionThrown -=ProxyStream_ExceptionThrown;
            }
            
            InputStream?.Dispose();
            InputStream = null;
            
            OutputStream?.Dispose();
            OutputStream = null;

            _streamSocket?.Dispose();
            _streamSocket = null;

            return Task.CompletedTask;
		}

        protected override void UpdateImplementation(ConnectableDevice connectableDevice)
        {
            // Copying from itself is skipped, and only Bluetooth devices supply new information.
            if (!ReferenceEquals(this, connectableDevice) && connectableDevice is BluetoothConnectableDevice bluetoothConnectableDevice)
            {
                DeviceInformation = bluetoothConnectableDevice.DeviceInformation;
                UpdateFromDeviceInformation();
            }
        }

        public void Update(DeviceInformationUpdate deviceInformationUpdate)
        {
            // Applies the incremental change to the existing DeviceInformation in place, then
            // recomputes the derived properties before notifying listeners.
            DeviceInformation.Update(deviceInformationUpdate);
            UpdateFromDeviceInformation();

            OnInformationUpdated();
        }

        private void UpdateFromDeviceInformation()
        {
            // An update with an empty name keeps the previous name.
            Name = !string.IsNullOrEmpty(DeviceInformation.Name) ? DeviceInformation.Name : Name;
            IsPaired = DeviceInformation.Pairing.IsPaired;
            CanPair =  DeviceInformation.Pairing.CanPair;

            if (DeviceInformation.Properties.TryGetValue("System.Devices.Aep.SignalStrength", out var val) && val != null)
            {
                // The property is formatted to text and parsed. Only negative readings are stored;
                // zero, positive or unparsable values leave SignalStrength unchanged.
                if (double.TryParse($"{val}", out var doubleVal))
                {
                    if (doubleVal < 0)
                    {
                        SignalStrength = doubleVal;
                    }
                }
            }

            if (DeviceInformation.Properties.TryGetValue("System.Devices.Aep.Bluetooth.LastSeenTime", out var lastSeenTimeProp) && lastSeenTimeProp is DateTimeOffset lastSeenDateTimeOffset)
            {
                IsInRange = (DateTime.UtcNow - lastSeenDateTimeOffset.UtcDateTime) < TimeSpan.FromSeconds(OutOfRangeNumberOfSeconds);
                LastSeen = lastSeenDateTimeOffset.UtcDateTime;
                // A connected device keeps its signal strength even when enumeration has not seen
                // it recently.
                if (!IsInRange && State != ConnectionState.Connected)
                {
                    SignalStrength = Double.NegativeInfinity;
                }
            }

            if (DeviceInformation.Properties.TryGetValue("System.DeviceInterface.Bluetooth.LastConnectedTime", out var lastConnectedTimeProp) && lastConnectedTimeProp is DateTimeOffset lastConnectedDateTimeOffset)
            {
                LastConnected = lastConnectedDateTimeOffset.UtcDateTime;
            }
        }

        protected override void UpdateIsInRange()
        {
            // Range is recomputed against the current time from the stored last-seen property, so
            // repeated calls can flip a device out of range without any new enumeration data.
            UpdateFromDeviceInformation();
        }
    }
}
