/*
 * Connects the application to a bridge device through a data streamer from the TORRELIO library
 * and republishes its traffic. Start builds the streamer with the configured protocol and receive
 * divisor, subscribes to its events and starts it. Stop unsubscribes, disposes the streamer and
 * reports Disconnected. While running, valid incoming process data is timestamped and raised as
 * BridgeDataReceived, and status changes are pushed to StatusObservable. Communication errors go
 * to the optional error handler, and size requests from the bridge are answered with the sizes
 * given to the constructor.
 */
using TORRELIO.AnybusNetBridge;
using TORRELIO.Abcc.Host.application;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.BrameNia.Machine
{
	public class TorrelioDataBridge : IDataBridge, IDisposable
	{
		readonly IErrorHandler _errorHandler;
		/// <summary>
		/// Replays the latest status to each new subscriber; nothing is replayed until Status has
		/// been set once.
		/// </summary>
		readonly ReplaySubject<DataBridgeStatus> _StatusSubject = new ReplaySubject<DataBridgeStatus>(1);
		IDataStreamerBridge _dataStreamerBridge;
		readonly IPAddress _bridgeIpAddress;
		private DataBridgeStatus _Status;

		bool _disposed = false;

		/// <summary>
		/// Both process data sizes are fixed here and imposed on the bridge whenever it asks for
		/// sizes. The error handler may be null, and every use of it is guarded.
		/// </summary>
		public TorrelioDataBridge(IPAddress bridgeIpAddress, int fromBridgeProcessDataSize, int toBridgeProcessDataSize, IErrorHandler errorHandler = null)
		{
			_bridgeIpAddress = bridgeIpAddress ?? throw new ArgumentNullException(nameof(bridgeIpAddress));
			FromBridgeProcessDataSize = fromBridgeProcessDataSize;
			ToBridgeProcessDataSize = toBridgeProcessDataSize;
			_errorHandler = errorHandler;
		}

		void StartDataStreamer()
		{
			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, "TORRELIO Starting data streamer...");
			}

			try
			{
				// TransferProtocol and ReceiveFilterDivisor are read only here, so they must be
				// set before Start to take effect.
				var dataStreamerBridgeBuilder = new DataStreamerBridgeBuilder(_bridgeIpAddress)
				{
					DataReceiveFilterDivisor = ReceiveFilterDivisor, // Higher divisor means lower polling frequency
					EnableDiagnosticLogging = false,
					ProcessDataTransferProtocol = TransferProtocol
				};
				// A bridge on this machine holds the process data port itself: the host takes the next one (the bridge is told which).
				if (IPAddress.IsLoopback(_bridgeIpAddress)) dataStreamerBridgeBuilder.LocalDataPort++;

				_dataStreamerBridge = dataStreamerBridgeBuilder.ToDataStreamer();
				_dataStreamerBridge.BridgeStatusChanged += DataStreamer_BridgeStatusChanged;
				_dataStreamerBridge.CommunicationException += DataStreamer_CommunicationException;
				_dataStreamerBridge.DataReceived += DataStreamer_DataReceived;
				_dataStreamerBridge.NetworkResetReceived += DataStreamer_NetworkResetReceived;
				_dataStreamerBridge.NetworkResetRequestReceived += DataStreamer_NetworkResetRequestReceived;
				_dataStreamerBridge.ProcessDataSizeRequest += DataStreamer_ProcessDataSizeRequest;

				//Start Bridge
				_dataStreamerBridge.Start();
			}
			catch (Exception e)
			{
				if (Log.CheckLogLevel(LogLevel.Debug))
				{
					Log.Write(LogLevel.Debug, "TORRELIO: could not start data streamer - {0}", e.Message);
				}
				_errorHandler?.HandleError(e);
				// Cleans up a streamer that was built before the failure, which also reports
				// Disconnected. If no streamer is held, nothing is stopped and the status is not
				// changed.
				StopDataStreamer();
			}
		}

		void StopDataStreamer()
		{
			// Unsubscribing before Dispose keeps late events from the old streamer away from this
			// object. Disconnected is published only when a streamer was held, so a second Stop
			// publishes nothing.
			if (_dataStreamerBridge != null)
			{
				_dataStreamerBridge.BridgeStatusChanged -= DataStreamer_BridgeStatusChanged;
				_dataStreamerBridge.CommunicationException -= DataStreamer_CommunicationException;
				_dataStreamerBridge.DataReceived -= DataStreamer_DataReceived;
				_dataStreamerBridge.NetworkResetReceived -= DataStreamer_NetworkResetReceived;
				_dataStreamerBridge.NetworkResetRequestReceived -= DataStreamer_NetworkResetRequestReceived;
				_dataStreamerBridge.ProcessDataSizeRequest -= DataStreamer_ProcessDataSizeRequest;
				_dataStreamerBridge.Dispose();
				_dataStreamerBridge = null;

				Status = DataBridgeStatus.Disconnected;
			}
		}

		void RaiseBridgeDataReceived(int sequenceNumber, IList<byte> data, DateTime timestamp)
		{
			BridgeDataReceived?.Invoke(this, new BridgeDataReceivedEventArgs(sequenceNumber, data, timestamp));
		}

		private void DataStreamer_BridgeStatusChanged(object sender, BridgeStatusChangedEventArgs e)
		{
			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, $"TorrelioDataBridge: bridge status changed from {e.OldStatus} to {e.NewStatus}.");
			}

			// The cast maps by underlying numeric value, so DataBridgeStatus must keep the same
			// numbers as the library's status enum.
			Status = (DataBridgeStatus)e.NewStatus;
		}

		private void DataStreamer_CommunicationException(object sender, ExceptionEventArgs<Exception> e)
		{
			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, $"TorrelioDataBridge: communication exception: {e.Exception.Message}");
			}
			_errorHandler?.HandleError(e.Exception);
		}

		private void DataStreamer_DataReceived(object sender, Tuple<IList<byte>, int, bool> e)
		{
			// The time is taken before any logging, so the timestamp is not delayed by it.
			DateTime currentTime = PreciseDateTime.UtcNow;

			if (Log.CheckLogLevel(LogLevel.Verbose))
			{
				Log.Write(LogLevel.Verbose, "TorrelioDataBridge data received {0}", e.Item2);
			}

			// Item1 is the payload, Item2 the sequence number and Item3 a validity flag; invalid
			// frames never reach subscribers.
			var isDataValid = e.Item3;
			if (isDataValid)
			{
				RaiseBridgeDataReceived(e.Item2, e.Item1, currentTime);
			}
		}

		private void DataStreamer_NetworkResetReceived(object sender, ResetEventArgs e)
		{
			if (Log.CheckLogLevel(LogLevel.Verbose))
			{
				Log.Write(LogLevel.Verbose, $"TorrelioDataBridge: network reset received. Type of reset: {e.TypeOfReset}.");
			}
		}

		private void DataStreamer_NetworkResetRequestReceived(object sender, ResetRequestEventArgs e)
		{
			if (Log.CheckLogLevel(LogLevel.Verbose))
			{
				Log.Write(LogLevel.Verbose, $"TorrelioDataBridge: network reset request received. Type of reset: {e.TypeOfReset}.");
			}
		}

		/// <summary>
		/// Answers the bridge's size request by writing this host's sizes into the event args.
		/// Values that already match are left as they are and are not logged.
		/// </summary>
		private void DataStreamer_ProcessDataSizeRequest(object sender, ProcessDataSizesEventArgs e)
		{
			if (Log.CheckLogLevel(LogLevel.Verbose))
			{
				Log.Write(LogLevel.Verbose, $"TorrelioDataBridge: process data size request received.");
			}

			if (Log.CheckLogLevel(LogLevel.Verbose))
			{
				Log.Write(LogLevel.Verbose, $"Configured from bridge process data size: {e.ReceiveProcessDataSize} bytes.");
			}

			if (Log.CheckLogLevel(LogLevel.Verbose))
			{
				Log.Write(LogLevel.Verbose, $"Configured to bridge process data size: {e.TransmitProcessDataSize} bytes.");
			}

			// Apply current process data sizes.
			if (e.ReceiveProcessDataSize != FromBridgeProcessDataSize)
			{
				e.ReceiveProcessDataSize = FromBridgeProcessDataSize;
				if (Log.CheckLogLevel(LogLevel.Verbose))
				{
					Log.Write(LogLevel.Verbose, $"Changed from bridge process data size. New value: {FromBridgeProcessDataSize} bytes.");
				}
			}

			if (e.TransmitProcessDataSize != ToBridgeProcessDataSize)
			{
				e.TransmitProcessDataSize = ToBridgeProcessDataSize;
				if (Log.CheckLogLevel(LogLevel.Verbose))
				{
					Log.Write(LogLevel.Verbose, $"Changed to bridge process data size. New value: {ToBridgeProcessDataSize} bytes.");
				}
			}
		}

		public int FromBridgeProcessDataSize { get; private set; }

		public int ToBridgeProcessDataSize { get; private set; }

		public ProcessDataTransferProtocol TransferProtocol { get; set; }

		public byte ReceiveFilterDivisor { get; set; }

		public void Start()
		{
			StartDataStreamer();
		}

		public void Stop()
		{
			StopDataStreamer();
		}

		public event EventHandler<BridgeDataReceivedEventArgs> BridgeDataReceived;
		public event EventHandler<BridgeDataWrittenEventArgs> BridgeDataWritten;

		/// <summary>
		/// Sends only while a streamer is held, but raises BridgeDataWritten either way, carrying
		/// an array copy of the data.
		/// </summary>
		public void Write(IList<byte> data)
		{
			_dataStreamerBridge?.SendProcessData(data);
			BridgeDataWritten?.Invoke(this, new BridgeDataWrittenEventArgs(data.ToArray()));
		}

		public DataBridgeStatus Status
		{
			get
			{
				return _Status;
			}
			private set
			{
				_Status = value;
				//DataBridgeStatus changed, notify listeners added with StatusObservable
				_StatusSubject.OnNext(value);
			}
		}

		public IObservable<DataBridgeStatus> StatusObservable
		{
			get
			{
				return _StatusSubject;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// The _disposed flag makes repeated Dispose calls do nothing; with disposing false, only
		/// the flag is set.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// dispose managed state (managed objects).
					StopDataStreamer();
				}

				_disposed = true;
			}
		}
	}
}
