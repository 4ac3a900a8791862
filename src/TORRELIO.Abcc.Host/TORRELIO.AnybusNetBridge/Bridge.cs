using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TORRELIO.Abcc.Host.application;
using TORRELIO.Abcc.Host.applicationdata;
using TORRELIO.Abcc.Host.bridge;
using TORRELIO.AnybusNetBridge.Communication;
using TORRELIO.Common;
using TORRELIO.Common.Abcc;

namespace TORRELIO.AnybusNetBridge
{
	/// <summary>
	/// Represents the bridge as seen from the .NET application.
	/// </summary>
	internal sealed class Bridge : IBridge
	{
		#region Constants and fields
		//
		// Constants for ADI addresses
		//

		private const UInt16 HandshakeItToPlcAdiOffset = 0;
		private const UInt16 HandshakePlcToItAdiOffset = 1;
		private const UInt16 MessageTypeIdAdiOffset = 2;
		private const UInt16 MessageContentAdiOffset = 16;

		private const UInt16 DirectionAdiOffset = 256;
		private const UInt16 ChannelAdiOffset = 512;
		private const UInt16 FirstChannelAdiOffset = DirectionAdiOffset;

		private const UInt16 IndexOfAliveCounterFromItAdi = 1;
		private const UInt16 IndexOfAliveCounterFromPlcAdi = 2;

		private const Byte AliveCounterMinValue = 1;
		private const Byte AliveCounterMaxValue = 99;

		private readonly Abcc.Host.bridge.AbccBridgeBuilder abccBridgeBuilder;
		private Abcc.Host.bridge.AbccBridge abccBridge;
		private Int32 networkMessageAcknowledgmentTimeoutMS;
		private readonly Byte dataReceiveFilterDivisor;
		private BridgeStatus bridgeStatus;

		private readonly IReadOnlyList<MessageChannel> actualTypeChannels;

		private readonly ApplicationDataInstance<Byte> itToPlcAlive;
		private readonly ApplicationDataInstance<Byte> plcToItAlive;

		private readonly TimedOperation aliveCounterUpdateAcknowledgeTimer;

		private readonly Encoding stringEncoding = Encoding.UTF8;

		private Boolean isDisposed;

		/// <summary>
		/// Gets the port number to use for the Anybus connection.
		/// </summary>
		public int ConnectionPort { get; private set; }
		/// <summary>
		/// <para>Gets the port number to use for the Anybus message channel.</para>
		/// This port number is included for debugging purposes.
		/// </summary>
		public int MessagePort { get; private set; }
		/// <summary>
		/// Gets the port number the bridge must use to send process data.
		/// </summary>
		public int RemoteDataPort { get; private set; }
		/// <summary>
		/// <para>Gets the port number the .NET application must use to send process data.</para>
		/// This port number is included for debugging purposes.
		/// </summary>
		public int LocalDataPort { get; private set; }
		/// <summary>
		/// <para>Gets or sets the timeout of how long the bridge is given to acknowledge that it has sent or received a PLC message.</para>
		/// </summary>
		public Int32 NetworkMessageAcknowledgmentTimeoutInMS
		{
			get => networkMessageAcknowledgmentTimeoutMS;
			set
			{
				networkMessageAcknowledgmentTimeoutMS = value;
				foreach (var channel in actualTypeChannels.Where(item => item != null))
				{
					channel.MessageAcknowledgmentTimeoutMS = value;
				}
			}
		}
		/// <summary>
		/// <para>Gets the current bridge status.</para>
		/// Changing the status raises the <see cref="BridgeStatusChanged"/> event.
		/// </summary>
		public BridgeStatus BridgeStatus
		{
			get => bridgeStatus;
			private set
			{
				if (bridgeStatus != value)
				{
					var e = new BridgeStatusChangedEventArgs(value, bridgeStatus);
					bridgeStatus = value;
					OnBridgeStatusChanged(e);
				}
			}
		}
		/// <summary>
		/// <para>Gets the message channels of the bridge.</para>
		/// <note>An entry is <c>null</c> for a channel without any messages.</note>
		/// </summary>
		public IReadOnlyList<IMessageChannel> Channels => actualTypeChannels;

		private Boolean FieldbusIsLittleEndian { get; set; }

		/// <summary>
		/// <para>Occurs when the bridge status is changed.</para>
		/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
		/// </summary>
		public event EventHandler<BridgeStatusChangedEventArgs> BridgeStatusChanged;
		private void OnBridgeStatusChanged(BridgeStatusChangedEventArgs e)
		{
			BridgeStatusChanged?.Invoke(this, e);

			try
			{
				try
				{
					switch (e.NewStatus)
					{
						case BridgeStatus.Connected:
							abccBridge.StateLedInstance.SetLedColor(LedColor.Green);
							abccBridge.StateLedInstance.SetLedFrequency(LedFrequency.Solid);
							break;
						case BridgeStatus.PreOperational:
							abccBridge.StateLedInstance.SetLedColor(LedColor.Green);
							abccBridge.StateLedInstance.SetLedFrequency(LedFrequency.Flicker);
							break;
						case BridgeStatus.Operational:
							abccBridge.StateLedInstance.SetLedColor(LedColor.Green);
							abccBridge.StateLedInstance.SetLedFrequency(LedFrequency.Off);
							break;
						case BridgeStatus.Error:
							abccBridge.StateLedInstance.SetLedColor(LedColor.Green);
							abccBridge.StateLedInstance.SetLedFrequency(LedFrequency.Solid);
							break;
						case BridgeStatus.Disconnected:
							break;
					}
				}
				catch (SocketException ex)
				{
					throw new BridgeCommunicationException("There was a problem connecting to the bridge.", ex);
				}
				catch (Abcc.Host.message.ErrorResponseException ex)
				{
					throw new FieldbusCommunicationException("There was a problem communicating with the bridge.", ex);
				}
			}
			catch (Exception ex)
			{
				OnCommunicationException(new ExceptionEventArgs<Exception>(ex));
				BridgeStatus = BridgeStatus.Disconnected;
			}
		}
		/// <summary>
		/// <para>Occurs when a heartbeat response is acknowledged.</para>
		/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
		/// </summary>
		public event EventHandler<HeartbeatAcknowledgedEventArgs> HeartbeatAcknowledged;
		private void OnHeartbeatAcknowledged(HeartbeatAcknowledgedEventArgs e)
		{
			HeartbeatAcknowledged?.Invoke(this, e);
		}
		/// <summary>
		/// <para>Occurs when an alive counter acknowledge timeout has occurred.</para>
		/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
		/// </summary>
		public event EventHandler<TimedOperation.OperationTimedOutEventArgs> AliveAcknowledgeTimeout;
		private void OnAliveAcknowledgeTimeout(TimedOperation.OperationTimedOutEventArgs e)
		{
			AliveAcknowledgeTimeout?.Invoke(this, e);
		}
		/// <summary>
		/// <para>Occurs when a communication exception has occurred.</para>
		/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
		/// </summary>
		public event EventHandler<ExceptionEventArgs<Exception>> CommunicationException;
		private void OnCommunicationException(ExceptionEventArgs<Exception> e)
		{
			CommunicationException?.Invoke(this, e);
		}
		/// <summary>
		/// <para>Occurs when a reset command has been received from the network.</para>
		/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
		/// </summary>
		public event EventHandler<ResetEventArgs> NetworkResetReceived;
		private void OnNetworkResetReceived(ResetEventArgs e)
		{
			NetworkResetReceived?.Invoke(this, e);
		}
		/// <summary>
		/// <para>Occurs when a reset request command has been received from the network.</para>
		/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
		/// </summary>
		public event EventHandler<ResetRequestEventArgs> NetworkResetRequestReceived;
		private void OnNetworkResetRequestReceived(ResetRequestEventArgs e)
		{
			NetworkResetRequestReceived?.Invoke(this, e);
		}
		#endregion

		#region OneDirectionAdis class
		/// <summary>
		/// The direction of a message transfer.
		/// </summary>
		private enum Direction
		{
			ItToPlc,
			PlcToIt
		}

		/// <summary>
		/// <para>Holds the ADI instances for a given direction between the adaptation card and the fieldbus module.</para>
		/// <list type="table">
		///     <listheader>
		///         <term>Term</term>
		///         <description>Definition</description>
		///     </listheader>
		///     <item>
		///         <term>To PLC direction</term>
		///         <description>
		///         The .NET application transfers messages to the adaptation card over the fieldbus module serial link and subsequently onto the PLC.
		///         </description>
		///     </item>
		///     <item>
		///         <term>To IT direction</term>
		///         <description>
		///         The PLC transfers messages to the fieldbus module, which forwards them to the adaptation card over the serial link, which forwards them on to the .NET application.
		///         </description>
		///     </item>
		/// </list>
		/// </summary>
		private class OneDirectionAdis
		{
			/// <summary>
			/// <para>Gets the handshake control state for the Application Client to PLC application exchange.</para>
			/// </summary>
			public ApplicationDataInstance<Byte> StatusItToPlc { get; }
			/// <summary>
			/// <para>Gets the handshake control state for the PLC to Application Client application exchange.</para>
			/// </summary>
			public ApplicationDataInstance<Byte> StatusPlcToIt { get; }
			/// <summary>
			/// <para>Gets the ADI to read/write the ID of the message content format.</para>
			/// </summary>
			public ApplicationDataInstance<UInt16> MessageTypeId { get; }
			/// <summary>
			/// <para>Gets the ADI to receive the message content.</para>
			/// <note>This may be <c>null</c> if the user did not require messages to have content.</note>
			/// </summary>
			public ApplicationDataInstance<Byte> MessageContent { get; }

			/// <summary>
			/// <para>Initializes a new instance of the <see cref="OneDirectionAdis"/> class.</para>
			/// </summary>
			/// <param name="startAdiIndexForDirection">
			/// The start ADI index to use for this direction.
			/// </param>
			/// <param name="maxMessageLength">
			/// The maximum required message length.
			/// </param>
			/// <param name="channelName">
			/// Name of the channel, or <c>null</c> if there is only one channel.
			/// </param>
			/// <param name="direction">
			/// The direction to create ADIs for.
			/// </param>
			public OneDirectionAdis(UInt16 startAdiIndexForDirection, byte maxMessageLength, String channelName, Direction direction)
			{
				var statusAdiToPlcName = direction == Direction.ItToPlc
					? Properties.Resources.AdiName_Handshake_ItToPlc_ToPlc
					: Properties.Resources.AdiName_Handshake_ItToPlc_ToIt;
				var statusAdiToItName = direction == Direction.ItToPlc
					? Properties.Resources.AdiName_Handshake_PlcToIt_ToPlc
					: Properties.Resources.AdiName_Handshake_PlcToIt_ToIt;
				var messageTypeAdiName = direction == Direction.ItToPlc
					? Properties.Resources.AdiName_MessageTypeId_ToPlc
					: Properties.Resources.AdiName_MessageTypeId_ToIt;
				var messageContentAdiName = direction == Direction.ItToPlc
					? Properties.Resources.AdiName_MessageContent_ToPlc
					: Properties.Resources.AdiName_MessageContent_ToIt;

				if (!String.IsNullOrWhiteSpace(channelName))
				{
					// Append channel name
					statusAdiToPlcName = String.Format(Properties.Resources.AdiName_ChannelName_Format, statusAdiToPlcName, channelName);
					statusAdiToItName = String.Format(Properties.Resources.AdiName_ChannelName_Format, statusAdiToItName, channelName);
					messageTypeAdiName = String.Format(Properties.Resources.AdiName_ChannelName_Format, messageTypeAdiName, channelName);
					messageContentAdiName = String.Format(Properties.Resources.AdiName_ChannelName_Format, messageContentAdiName, channelName);
				}

				StatusItToPlc = ApplicationDataFactory.NewUnsignedByteInstance(startAdiIndexForDirection,
					1, statusAdiToPlcName, direction == Direction.ItToPlc);
				StatusPlcToIt = ApplicationDataFactory.NewUnsignedByteInstance((UInt16)(startAdiIndexForDirection + 1),
					1, statusAdiToItName, direction == Direction.ItToPlc);

				MessageTypeId = ApplicationDataFactory.NewUnsignedShortInstance((UInt16)(startAdiIndexForDirection + 2),
					1, messageTypeAdiName, direction == Direction.ItToPlc);
				MessageContent = maxMessageLength > 0
					? ApplicationDataFactory.NewUnsignedByteInstance((UInt16)(startAdiIndexForDirection + 16),
						maxMessageLength, messageContentAdiName, direction == Direction.ItToPlc)
					: null;
			}
		}
		#endregion

		#region Message channel class
		/// <summary>
		/// <para>Sends and receives messages.</para>
		/// </summary>
		/// <note type="warning">Using one blocking PostMessage method in Received event handler will prevent the bridge from receiving any more messages or send them (due to the acknowledge lock).</note>
		private sealed class MessageChannel : IMessageChannel
		{
			private const byte StatusFlagNoAction = 0;
			private const byte StatusFlagRequest = 1;
			private const byte StatusFlagAcknowledge = 2;

			private readonly Bridge containingBridge;

			private readonly IDictionary<UInt16, IList<TypeAndCount>> sendMessageIdAndTypeCount;
			private readonly IDictionary<UInt16, Tuple<IList<TypeAndCount>, EventHandler<MessageReceivedEventArgs>>> receiveMessageIdTypeCountAndHandler;

			private readonly AutoResetEvent singleMessagePostLock = new AutoResetEvent(true);
			private readonly TimedOperation statusItToPlcAcknowledgeTimer;

			/// <summary>
			/// <para>Gets a value indicating whether the message channel is busy sending a message.</para>
			/// </summary>
			public bool IsBusy => ItToPlc.StatusItToPlc[0] != StatusFlagNoAction;
			/// <summary>
			/// <para>Gets or sets how long to wait for a message acknowledge involving the .NET application only.</para>
			/// </summary>
			public int MessageAcknowledgmentTimeoutMS { get; set; }

			/// <summary>
			/// Gets the ADIs that must be used to transfer a message received to the .NET application from the PLC.
			/// </summary>
			public OneDirectionAdis PlcToIt { get; }
			/// <summary>
			/// Gets the ADIs that must be used to transfer a message from the .NET application to the PLC.
			/// </summary>
			public OneDirectionAdis ItToPlc { get; }

			/// <summary>
			/// <para>Gets the minimum length of the send message memory area.</para>
			/// </summary>
			public int RequiredSendMessageLength { get; private set; }

			/// <summary>
			/// <para>Gets the minimum length of the receive message memory area.</para>
			/// </summary>
			public int RequiredReceiveMessageLength { get; private set; }
			/// <summary>
			/// <para>Gets the name of the message channel.</para>
			/// </summary>
			public string Name { get; set; }

			/// <summary>
			/// <para>Occurs when a message has been received.</para>
			/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
			/// </summary>
			public event EventHandler<MessageReceivedEventArgs> MessageReceived;
			private void OnMessageReceived(MessageReceivedEventArgs e)
			{
				MessageReceived?.Invoke(this, e);
			}
			/// <summary>
			/// <para>Occurs when a message of an unexpected type has been received.</para>
			/// <note type="warning">Event handlers must not call blocking code, as this will prevent internal operation of the network bridge and result in malfunctional behavior.</note>
			/// </summary>
			public event EventHandler<UnexpectedMessageReceivedEventArgs> UnexpectedMessageReceived;
			private void OnUnexpectedMessageReceived(UnexpectedMessageReceivedEventArgs e)
			{
				UnexpectedMessageReceived?.Invoke(this, e);
			}

			/// <summary>
			/// Converts values to bytes.
			/// </summary>
			public event EventHandler<ValuesToBytesEventArgs> ValuesToBytesRequested;
			private void OnValuesToBytesRequested(ValuesToBytesEventArgs e)
			{
				var copy = ValuesToBytesRequested; // Thread safety
				copy?.Invoke(this, e);
			}
			/// <summary>
			/// Converts bytes to values.
			/// </summary>
			public event EventHandler<BytesToValuesEventArgs> BytesToValuesRequested;
			private void OnBytesToValuesRequested(BytesToValuesEventArgs e)
			{
				var copy = BytesToValuesRequested; // Thread safety
				copy?.Invoke(this, e);
			}

			#region Constructors
			/// <summary>
			/// <para>Initializes a new instance of the <see cref="MessageChannel"/> class.</para>
			/// </summary>
			/// <param name="containingBridge">
			/// Containing bridge.
			/// </param>
			/// <param name="channelName">
			/// The channel name.
			/// </param>
			/// <param name="sendMessages">
			/// The wrapper for messages to send.
			/// </param>
			/// <param name="receiveMessages">
			/// The wrapper for messages to receive.
			/// </param>
			/// <param name="startAdiIndexForChannel">
			/// The start ADI index to use for this channel.
			/// </param>
			/// <exception cref="ArgumentNullException">The containing bridge, the send messages or the receive messages are <see langword="null"/>.</exception>
			/// <exception cref="OverflowException">The length of a sending or receiving message exceeds <see cref="Byte.MaxValue"/> bytes.</exception>
			internal MessageChannel(Bridge containingBridge, string channelName, SendMessageCollection sendMessages, ReceiveMessageCollection receiveMessages, UInt16 startAdiIndexForChannel)
			{
				if (containingBridge == null)
				{
					throw new ArgumentNullException(nameof(containingBridge));
				}

				if (sendMessages == null)
				{
					throw new ArgumentNullException(nameof(sendMessages));
				}

				if (receiveMessages == null)
				{
					throw new ArgumentNullException(nameof(receiveMessages));
				}

				try
				{
					this.containingBridge = containingBridge;

					// Build subscription data (when the bridge starts, it needs to determine the required sizes)
					this.sendMessageIdAndTypeCount = new Dictionary<UInt16, IList<TypeAndCount>>();
					this.receiveMessageIdTypeCountAndHandler = new Dictionary<UInt16, Tuple<IList<TypeAndCount>, EventHandler<MessageReceivedEventArgs>>>();

					// Storing the lengths of sending and receiving messages for creating ADIs
					foreach (var tuple in sendMessages.GetMessages())
					{
						var messageTypeId = tuple.Item1;
						var typeAndCount = tuple.Item2.GetTypesAndCounts().ToArray();
						var messageLength = typeAndCount.Sum(item => item.ParameterType.GetFieldbusSizeOfType() * item.ParameterCount);
						if (messageLength > this.RequiredSendMessageLength)
						{
							this.RequiredSendMessageLength = messageLength;
						}

						this.sendMessageIdAndTypeCount[messageTypeId] = typeAndCount;
					}
					foreach (var tuple in receiveMessages.GetMessages())
					{
						var messageTypeId = tuple.Item1;
						var typeAndCount = tuple.Item2.GetTypesAndCounts().ToArray();
						var messageLength = typeAndCount.Sum(item => item.ParameterType.GetFieldbusSizeOfType() * item.ParameterCount);
						var messageHandler = tuple.Item3;
						if (messageLength > this.RequiredReceiveMessageLength)
						{
							this.RequiredReceiveMessageLength = messageLength;
						}

						this.receiveMessageIdTypeCountAndHandler[messageTypeId] = new Tuple<IList<TypeAndCount>, EventHandler<MessageReceivedEventArgs>>(typeAndCount, messageHandler);
					}

					// Important! Message length fields must not exceed 8 bits (255 bytes)
					if (this.RequiredSendMessageLength > Byte.MaxValue)
					{
						throw new OverflowException($"The required send message length of {this.RequiredSendMessageLength} bytes exceeds the maximum message length of {Byte.MaxValue} bytes.");
					}
					if (this.RequiredReceiveMessageLength > Byte.MaxValue)
					{
						throw new OverflowException($"The required receive message length of {this.RequiredReceiveMessageLength} bytes exceeds the maximum message length of {Byte.MaxValue} bytes.");
					}

					//
					// Create ADIs
					//
					this.ItToPlc = new OneDirectionAdis(startAdiIndexForChannel, (Byte)this.RequiredSendMessageLength, channelName, Direction.ItToPlc);
					this.PlcToIt = new OneDirectionAdis((UInt16)(startAdiIndexForChannel + DirectionAdiOffset), (Byte)this.RequiredReceiveMessageLength, channelName, Direction.PlcToIt);

					//
					// Event subscription for incoming messages
					//
					this.PlcToIt.StatusItToPlc.ValueValidationRequested += this.PlcToIt_StatusItToPlc_ValueValidationRequested;
					this.PlcToIt.StatusItToPlc.ValueChanged += this.PlcToIt_StatusItToPlc_ValueChanged;

					this.PlcToIt.StatusPlcToIt.ValueValidationRequested += this.PlcToIt_StatusPlcToIt_ValueValidationRequested;
					this.PlcToIt.StatusPlcToIt.ValueChanged += this.PlcToIt_StatusPlcToIt_ValueChanged;

					//
					// Event subscription for outgoing messages
					//
					this.ItToPlc.StatusItToPlc.ValueChanged += this.ItToPlc_StatusItToPlc_ValueChanged;
					this.ItToPlc.StatusPlcToIt.ValueChanged += this.ItToPlc_StatusPlcToIt_ValueChanged;

					//
					// Acknowledge timeout for status_it_to_plc
					//
					this.statusItToPlcAcknowledgeTimer = new TimedOperation(0);
				}
				catch (Exception)
				{
					this.Dispose();
					throw;
				}
			}
			/// <summary>
			/// <para>Releases resources before the instance is reclaimed by the garbage collector.</para>
			/// </summary>
			~MessageChannel()
			{
				this.Dispose(false);
			}
			/// <summary>
			/// <para>Releases the resources held by this instance.</para>
			/// </summary>
			public void Dispose()
			{
				this.Dispose(true);
				GC.SuppressFinalize(this);
			}
			private void Dispose(bool disposing)
			{
				if (disposing)
				{
					// Free resources
					this.singleMessagePostLock?.Dispose();
					this.statusItToPlcAcknowledgeTimer?.Dispose();
				}
			}
			#endregion

			#region ADI Events
			// Reading an invalid value received from PLC (not required, used for error handling purpose)
			private void PlcToIt_StatusItToPlc_ValueValidationRequested(object sender, Abcc.Host.events.ApplicationDataValidationEventArgs<Byte> e)
			{
				switch (e.ValueToValidate)
				{
					case StatusFlagNoAction:
					case StatusFlagAcknowledge:
						break;
					default:
						var exception = new InvalidHandshakeValueException(String.Format(Properties.Resources.InvalidHandshakeReceived_ItToPlc, e.ValueToValidate), e.ValueToValidate);
						containingBridge.OnCommunicationException(new ExceptionEventArgs<Exception>(exception));
						e.ErrorCode = Abcc.Host.enums.ErrorCode.InvalidState;
						break;
				}
			}
			// Received StatusItToPlc from PLC
			private void PlcToIt_StatusItToPlc_ValueChanged(object sender, Abcc.Host.events.ApplicationDataChangedEventArgs<Byte> e)
			{
				statusItToPlcAcknowledgeTimer.Stop();
				statusItToPlcAcknowledgeTimer.Reset();

				switch (e.Value)
				{
					case StatusFlagNoAction:
					case StatusFlagAcknowledge:
						ItToPlc.StatusItToPlc[0] = StatusFlagNoAction; // Reset handshakeItToPlc to initial state
						break;
					default:
						var exception = new InvalidHandshakeValueException(String.Format(Properties.Resources.InvalidHandshakeReceived_ItToPlc, e.Value), e.Value);
						containingBridge.OnCommunicationException(new ExceptionEventArgs<Exception>(exception));
						break;
				}
			}

			// Reading an invalid value received from PLC (not required, used for error handling purpose)
			private void PlcToIt_StatusPlcToIt_ValueValidationRequested(object sender, Abcc.Host.events.ApplicationDataValidationEventArgs<Byte> e)
			{
				switch (e.ValueToValidate)
				{
					case StatusFlagNoAction:
						break;
					case StatusFlagRequest: // Check validity of MessageContentId ADI
						var messageTypeId = PlcToIt.MessageTypeId[0];
						if (!this.receiveMessageIdTypeCountAndHandler.ContainsKey(messageTypeId))
						{
							var exception = new InvalidMessageTypeException(String.Format(Properties.Resources.InvalidMessageTypeIdReceived, messageTypeId), messageTypeId);
							containingBridge.OnCommunicationException(new ExceptionEventArgs<Exception>(exception));
							e.ErrorCode = Abcc.Host.enums.ErrorCode.InvalidState;
						}
						break;
					default:
						var exc = new InvalidHandshakeValueException(String.Format(Properties.Resources.InvalidHandshakeReceived_PlcToIt, e.ValueToValidate), e.ValueToValidate);
						containingBridge.OnCommunicationException(new ExceptionEventArgs<Exception>(exc));
						e.ErrorCode = Abcc.Host.enums.ErrorCode.InvalidState;
						break;
				}
			}
			// Received StatusPlcToIt from PLC
			private void PlcToIt_StatusPlcToIt_ValueChanged(object sender, Abcc.Host.events.ApplicationDataChangedEventArgs<Byte> e)
			{
				switch (e.Value)
				{
					case StatusFlagNoAction:
						ItToPlc.StatusPlcToIt[0] = StatusFlagNoAction;
						break;
					case StatusFlagRequest:
						try
						{
							// Retrieve and check expected message type
							var messageTypeId = PlcToIt.MessageTypeId[0];
							if (!this.receiveMessageIdTypeCountAndHandler.TryGetValue(messageTypeId, out Tuple<IList<TypeAndCount>, EventHandler<MessageReceivedEventArgs>> typeAndCountAndHandler))
							{
								throw new InvalidMessageTypeException(String.Format(Properties.Resources.InvalidMessageTypeIdReceived, messageTypeId), messageTypeId);
							}

							var typeAndCount = typeAndCountAndHandler.Item1;
							var messageHandler = typeAndCountAndHandler.Item2;

							// Convert bytes received to values
							var bytesToValuesEventArgs = new BytesToValuesEventArgs(typeAndCount, Enumerable.Range(0, PlcToIt.MessageContent?.NumberOfElements ?? 0).Select(i => PlcToIt.MessageContent[i]).ToList());
							OnBytesToValuesRequested(bytesToValuesEventArgs);
							if (!bytesToValuesEventArgs.Handled)
							{
								throw new NotImplementedException("No converter available for converting a byte sequence to values.");
							}

							var messageReceivedEventArgs = new MessageReceivedEventArgs(messageTypeId, bytesToValuesEventArgs.Values);

							// Invoke a MessageReceived event and invoke the MessageHandler (if specified)
							OnMessageReceived(messageReceivedEventArgs);
							messageHandler?.Invoke(this, messageReceivedEventArgs);

							// Only send acknowledge if the handlers above returned successfully
							ItToPlc.StatusPlcToIt[0] = StatusFlagAcknowledge;
						}
						catch (InvalidMessageTypeException ex)
						{
							// Invalid message types are reported as communication exceptions
							containingBridge.OnCommunicationException(new ExceptionEventArgs<Exception>(ex));
						}
						break;
					case StatusFlagAcknowledge:
						var exception = new InvalidHandshakeValueException(String.Format(Properties.Resources.InvalidHandshakeReceived_PlcToIt, e.Value), e.Value);
						containingBridge.OnCommunicationException(new ExceptionEventArgs<Exception>(exception));
						break;
					default:
						exception = new InvalidHandshakeValueException(String.Format(Properties.Resources.InvalidHandshakeReceived_PlcToIt, e.Value), e.Value);
						containingBridge.OnCommunicationException(new ExceptionEventArgs<Exception>(exception));
						break;
				}
			}

			// StatusItToPlc changed state to request operation
			private void ItToPlc_StatusItToPlc_ValueChanged(object sender, Abcc.Host.events.ApplicationDataChangedEventArgs<Byte> e)
			{
				this.statusItToPlcAcknowledgeTimer.Start();
			}
			// StatusPlcToIt changed state to acknowledge receive operation
			private void ItToPlc_StatusPlcToIt_ValueChanged(object sender, Abcc.Host.events.ApplicationDataChangedEventArgs<Byte> e)
			{
			}
			#endregion

			#region IMessageChannel methods
			/// <summary>
			/// <para>Sends a message to the PLC.</para>
			/// <note type="caution">This method is blocking for at most twice <see cref="MessageAcknowledgmentTimeoutMS"/> milliseconds.</note>
			/// <note type="warning">Using this method in <see cref="MessageReceived"/> event handler will prevent the bridge from receiving any more messages or send them (due to the acknowledge lock).</note>
			/// <note type="caution">First check if the bridge is busy (<see cref="IsBusy"/> property) before sending a message to avoid exceptions or blocking the code if the method is invoked when the bridge is busy.</note>
			/// </summary>
			/// <param name="messageTypeId">
			/// The type of the message to send.
			/// </param>
			/// <param name="values">
			/// The message data to send.
			/// </param>
			/// <exception cref="FieldbusTimeoutException">
			/// The timeout was exceeded while waiting for the handshake between the PLC and the .NET application.
			/// </exception>
			/// <exception cref="InvalidOperationException">
			/// The bridge is not operational, or the .NET application is already busy sending a message. The method may be reinvoked once the
			/// <see cref="IsBusy"/> flag is cleared.
			/// </exception>
			public void PostMessage(UInt16 messageTypeId, params Object[] values)
			{
				if (this.containingBridge.BridgeStatus != BridgeStatus.Operational)
				{
					throw new InvalidOperationException("Cannot post a message when the bridge isn't in the Operational state.");
				}
				if (!this.singleMessagePostLock.WaitOne(0))
				{
					throw new InvalidOperationException("Cannot post a new message when a message already is being sent.");
				}

				var noActionLock = new ManualResetEvent(false);
				EventHandler<Abcc.Host.events.ApplicationDataChangedEventArgs<Byte>> StatusItToPlcChanged = (Object sender, Abcc.Host.events.ApplicationDataChangedEventArgs<byte> e) =>
				{
					if (e.Value == StatusFlagNoAction
						&& ItToPlc.StatusItToPlc[0] == StatusFlagNoAction) // Our own status reset
					{
						noActionLock.Set();
					}
				};
				EventHandler<Abcc.Host.events.ApplicationDataChangedEventArgs<Byte>> StatusPlcToItChanged = (Object sender, Abcc.Host.events.ApplicationDataChangedEventArgs<Byte> e) =>
				{
					if (e.Value == StatusFlagAcknowledge)
					{
						// Handshake completed
						this.singleMessagePostLock.Set();
					}
				};

				try
				{
					// Make sure both sides agree about no-action
					if (ItToPlc.StatusItToPlc[0] == StatusFlagNoAction && PlcToIt.StatusItToPlc[0] == StatusFlagNoAction)
					{
						noActionLock.Set();
					}
					else
					{
						// Begin acknowledge for previous handshake
						ItToPlc.StatusItToPlc[0] = StatusFlagNoAction;
						// Register event handlers
						PlcToIt.StatusItToPlc.ValueChanged += StatusItToPlcChanged;
						// Check event again (in case both sides changed status to NoAction simultaneously just above)
						if (ItToPlc.StatusItToPlc[0] == StatusFlagNoAction && PlcToIt.StatusItToPlc[0] == StatusFlagNoAction)
						{
							noActionLock.Set();
						}
					}

					// Wait for both sides to reset their status to StatusNoAction acknowledging that
					// we can now send a message safely
					try
					{
						var messageAcknowledgmentTimeoutMsCopy = this.MessageAcknowledgmentTimeoutMS;
						if (!noActionLock.WaitOne(messageAcknowledgmentTimeoutMsCopy))
						{
							throw new FieldbusTimeoutException($"The PLC and .NET did not both set the 'No Action' signal for messages to the PLC in {messageAcknowledgmentTimeoutMsCopy} milliseconds.");
						}
					}
					finally // Clean up event handlers here in any case
					{
						// Unregister event handlers
						PlcToIt.StatusItToPlc.ValueChanged -= StatusItToPlcChanged;
					}

					// Only register the acknowledge handler after both sides have acknowledged no action
					PlcToIt.StatusItToPlc.ValueChanged += StatusPlcToItChanged;

					//
					// Actual sending part
					//

					// Get required bytes for each parameter
					if (!this.sendMessageIdAndTypeCount.TryGetValue(messageTypeId, out IList<TypeAndCount> typeAndCount))
					{
						throw new ArgumentException($"Unknown message content ID '{messageTypeId}'.");
					}

					// Set the message type
					ItToPlc.MessageTypeId[0] = messageTypeId;

					if (typeAndCount.Count != values.Count())
					{
						throw new ArgumentException($"Expected {typeAndCount.Count} parameters but got {values.Count()} values.", nameof(values));
					}
					for (int i = 0; i < typeAndCount.Count; i++)
					{
						if (typeAndCount[i].ParameterType == typeof(string) && values[i] == null)
						{
							values[i] = String.Empty;
						}
					}

					var valuesToBytesEventArgs = new ValuesToBytesEventArgs(typeAndCount, values);
					OnValuesToBytesRequested(valuesToBytesEventArgs);
					if (!valuesToBytesEventArgs.Handled)
					{
						throw new NotImplementedException("No converter available for converting values to a byte sequence.");
					}

					for (int i = 0; i < valuesToBytesEventArgs.Bytes.Count; i++)
					{
						ItToPlc.MessageContent[i] = valuesToBytesEventArgs.Bytes[i];
					}

					// Request the PLC to take the message
					ItToPlc.StatusItToPlc[0] = StatusFlagRequest;

					var messageAcknowledgmentTimeoutMs = this.MessageAcknowledgmentTimeoutMS;
					// Wait for the PLC to acknowledge the message
					if (!this.singleMessagePostLock.WaitOne(messageAcknowledgmentTimeoutMs))
					{
						throw new FieldbusTimeoutException($"The PLC did not acknowledge the message in {messageAcknowledgmentTimeoutMs} milliseconds.");
					}
				}
				finally // Always release lock
				{
					// Unregister event handlers
					PlcToIt.StatusItToPlc.ValueChanged -= StatusPlcToItChanged;
					// Release the post lock
					this.singleMessagePostLock.Set();
				}
			}
			/// <summary>
			/// <para>Interrupts a message being sent from the .NET application.</para>
			/// </summary>
			public void Flush()
			{
				ItToPlc.StatusItToPlc[0] = StatusFlagNoAction;
			}
			#endregion
		}
		#endregion

		#region ValuesToBytesEventArgs class
		private class ValuesToBytesEventArgs : EventArgs
		{
			public IList<TypeAndCount> ParameterData { get; private set; }
			public IList<Object> Values { get; private set; }
			public IList<Byte> Bytes { get; set; }
			public Boolean Handled { get; set; }

			public ValuesToBytesEventArgs(IList<TypeAndCount> parameterData, IList<Object> values)
			{
				if (parameterData == null)
				{
					throw new ArgumentNullException(nameof(parameterData));
				}
				if (values == null)
				{
					throw new ArgumentNullException(nameof(values));
				}
				if (parameterData.Count != values.Count)
				{
					throw new ArgumentException("The number of values must match the number of parameters.");
				}
				if (parameterData.Any(item => item == null))
				{
					throw new ArgumentException($"All entries in {nameof(parameterData)} must be non-NULL.", nameof(parameterData));
				}
				if (values.Any(item => item == null))
				{
					throw new ArgumentException($"All entries in {nameof(values)} must be non-NULL.", nameof(parameterData));
				}

				ParameterData = parameterData;
				Values = values;
			}
		}
		#endregion

		#region BytesToValuesEventArgs class
		private class BytesToValuesEventArgs : EventArgs
		{
			public IList<TypeAndCount> ParameterData { get; private set; }
			public IList<Object> Values { get; set; }
			public IList<Byte> Bytes { get; private set; }
			public Boolean Handled { get; set; }

			public BytesToValuesEventArgs(IList<TypeAndCount> parameterData, IList<Byte> bytes)
			{
				ParameterData = parameterData;
				Bytes = bytes;
			}
		}
		#endregion

		#region Constructors, Dispose, and Finalize methods
		/// <summary>
		/// <para>Initializes a new instance of the <see cref="Bridge"/> class.</para>
		/// </summary>
		/// <param name="bridgeBuilder">The parameters for the network bridge to be created.</param>
		/// <exception cref="ArgumentNullException"><paramref name="bridgeBuilder"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentException">
		/// <see cref="BridgeBuilder.BridgeMessageAcknowledgmentTimeout"/> or <see cref="BridgeBuilder.NetworkMessageAcknowledgmentTimeout"/> &lt; 0.
		/// </exception>
		/// <exception cref="InvalidOperationException">The process data transfer protocol is not supported.</exception>
		internal Bridge(BridgeBuilder bridgeBuilder)
		{
			if (bridgeBuilder == null)
			{
				throw new ArgumentNullException(nameof(bridgeBuilder));
			}

			Boolean isSingleChannel;

			// Validation
			if (bridgeBuilder.BridgeMessageAcknowledgmentTimeout < 0)
			{
				throw new ArgumentException("Invalid bridge message acknowledgment timeout.");
			}
			if (bridgeBuilder.NetworkMessageAcknowledgmentTimeout < 0)
			{
				throw new ArgumentException("Invalid network message acknowledgment timeout.");
			}
			try
			{
				this.networkMessageAcknowledgmentTimeoutMS = bridgeBuilder.NetworkMessageAcknowledgmentTimeout;
				this.dataReceiveFilterDivisor = bridgeBuilder.DataReceiveFilterDivisor;
				this.bridgeStatus = BridgeStatus.Disconnected;

				//
				// Create ADIs
				//
				// Alive counter ADIs
				this.itToPlcAlive = ApplicationDataFactory.NewUnsignedByteInstance(IndexOfAliveCounterFromItAdi, 1, Properties.Resources.AdiName_AliveCounter_ItToPlc, true);
				this.plcToItAlive = ApplicationDataFactory.NewUnsignedByteInstance(IndexOfAliveCounterFromPlcAdi, 1, Properties.Resources.AdiName_AliveCounter_PlcToIt, false);

				this.itToPlcAlive[0] = AliveCounterMinValue;
				this.itToPlcAlive.ValueRead += this.itToPlcAlive_ValueRead;
				this.plcToItAlive.ValueChanged += this.plcToItAlive_ValueChanged;

				isSingleChannel = bridgeBuilder.ChannelMessages.Count() == 1;

				//
				// Create send/receive channels
				//
				actualTypeChannels = new System.Collections.ObjectModel.ReadOnlyCollection<MessageChannel>(
					bridgeBuilder.ChannelMessages                                // Take all channels (labels with their messages)...
					.Select((sendReceiveMessageCollectionTuple, indexOfChannel) => // ...and loop over them tracking their indices
					{
						if (
							sendReceiveMessageCollectionTuple.Item2.GetMessages().Any()
							|| sendReceiveMessageCollectionTuple.Item3.GetMessages().Any()
						)
						{
							// We have found a non-empty channel collection, so create a channel instance we can use for sending and receiving messages.
							var messageChannel = new MessageChannel(this, isSingleChannel
									? null // No channel name if there is only one channel
									: sendReceiveMessageCollectionTuple.Item1,
								sendReceiveMessageCollectionTuple.Item2, // Send messages
								sendReceiveMessageCollectionTuple.Item3, // Receive messages
								(UInt16)(ChannelAdiOffset * indexOfChannel + // indexOfChannel counts every channel (an empty channel won't create a channel instance), so we don't use actualTypeChannels.Count
									      FirstChannelAdiOffset)); // Move the first channel

							// Set up event handlers and network bridge settings for this channel.
							messageChannel.ValuesToBytesRequested += this.channel_ValuesToBytesRequested;
							messageChannel.BytesToValuesRequested += this.channel_BytesToValuesRequested;

							messageChannel.MessageAcknowledgmentTimeoutMS = this.networkMessageAcknowledgmentTimeoutMS;

							return messageChannel;
						}
						else
						{
							return null; // We mustn't create a channel if it has neither send nor receive messages.
						}
					})
					.ToList());

				//
				// Create the backend bridge based on the specified parameters
				//
				this.abccBridgeBuilder = new Abcc.Host.bridge.AbccBridgeBuilder();
				this.abccBridgeBuilder.RemoteAddress = bridgeBuilder.BridgeAddress;
				this.abccBridgeBuilder.BridgeCommandChannelRemotePort = bridgeBuilder.ConnectionPort;
				this.abccBridgeBuilder.AbccMessageChannelRemotePort = bridgeBuilder.MessagePort;
				this.abccBridgeBuilder.AbccProcessDataChannelLocalPort = bridgeBuilder.LocalDataPort;
				this.abccBridgeBuilder.AbccProcessDataChannelRemotePort = bridgeBuilder.RemoteDataPort;

				this.abccBridgeBuilder.BridgeHeartbeatTimeout = 2 * bridgeBuilder.HeartbeatInterval + bridgeBuilder.BridgeMessageAcknowledgmentTimeout;
				this.abccBridgeBuilder.HeartbeatInterval = bridgeBuilder.HeartbeatInterval;
				this.abccBridgeBuilder.AbccSendProcessDataInterval = bridgeBuilder.DataSendInterval;
				this.abccBridgeBuilder.BridgeMessageResponseTimeout = bridgeBuilder.BridgeMessageAcknowledgmentTimeout;

				switch (bridgeBuilder.ProcessDataTransferProtocol)
				{
					case ProcessDataTransferProtocol.Udp:
						this.abccBridgeBuilder.AbccProcessDataTransferProtocol = IODataChannelTransferProtocol.Udp;
						break;
					case ProcessDataTransferProtocol.Tcp:
						this.abccBridgeBuilder.AbccProcessDataTransferProtocol = IODataChannelTransferProtocol.Tcp;
						break;
					default:
						throw new InvalidOperationException($"Unsupported transfer protocol {bridgeBuilder.ProcessDataTransferProtocol}.");
				}

				this.aliveCounterUpdateAcknowledgeTimer = new TimedOperation(bridgeBuilder.AliveCounterUpdateTimeout);
			}
			catch (Exception)
			{
				this.Dispose();
				throw;
			}
		}
		/// <summary>
		/// <para>Releases resources before the instance is reclaimed by the garbage collector.</para>
		/// </summary>
		~Bridge()
		{
			this.Dispose(false);
		}
		/// <summary>
		/// <para>Releases the resources held by this instance.</para>
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		private void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				// Free resources
				this.Stop();
				if (this.actualTypeChannels != null)
				{
					foreach (var channel in this.actualTypeChannels.Where(item => item != null))
					{
						channel.Dispose();
					}
					this.aliveCounterUpdateAcknowledgeTimer?.Dispose();
				}
			}

			this.isDisposed = true;
		}
		#endregion

		#region Methods to start and stop the bridge
		/// <summary>
		/// Starts the bridge.
		/// </summary>
		/// <exception cref="BridgeCommunicationException">There was a problem connecting to the bridge.</exception>
		/// <exception cref="FieldbusCommunicationException">There was a problem communicating with the bridge.</exception>
		/// <exception cref="InvalidOperationException">The bridge is already started.</exception>
		public void Start()
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
			if (this.abccBridge != null)
			{
				throw new InvalidOperationException("The bridge is already started.");
			}

			try
			{
				//
				// Initialize the back-end system and subscribe to the events
				//

				this.abccBridge = this.abccBridgeBuilder.Build();

				this.abccBridge.HeartbeatAcknowledged += this.abccBridge_HeartbeatAcknowledged;
				this.abccBridge.CommunicationError += this.abccBridge_CommunicationError;

				this.abccBridge.AbccIODataInstance.SetTriggerCondition(this.dataReceiveFilterDivisor);
				this.abccBridge.ConnectToAbcc(true);
				this.abccBridge.EnableProcessDataExchange();

				this.abccBridge.Abcc.StateChanged += this.abccBridge_Abcc_StateChanged;

				//
				// Check endianness
				//
				this.FieldbusIsLittleEndian =
					Abcc.Host.network.NetworkInstance.LittleEndianDataFormat == this.abccBridge.Abcc.NetworkInstance.GetDataFormat();
				var fieldbusType = this.abccBridge.Abcc.NetworkInstance.GetNetworkType();
				var mapMessageData = NetworkSupportsMappingMessageData(fieldbusType);

				//
				// Register and remap all ADIs that are to be exchanged with the network

				// Always register and map the alive counters
				this.abccBridge.Abcc.ApplicationData.Register(this.itToPlcAlive);
				this.abccBridge.Abcc.NetworkInstance.MapAdiWriteArea(this.itToPlcAlive);

				this.abccBridge.Abcc.ApplicationData.Register(this.plcToItAlive);
				this.abccBridge.Abcc.NetworkInstance.MapAdiReadArea(this.plcToItAlive);

				// Map message objects for each channel
				foreach (var channel in this.actualTypeChannels.Where(item => item != null))
				{
					this.abccBridge.Abcc.ApplicationData.Register(channel.ItToPlc.StatusItToPlc);
					this.abccBridge.Abcc.NetworkInstance.MapAdiWriteArea(channel.ItToPlc.StatusItToPlc);

					this.abccBridge.Abcc.ApplicationData.Register(channel.ItToPlc.StatusPlcToIt);
					this.abccBridge.Abcc.NetworkInstance.MapAdiWriteArea(channel.ItToPlc.StatusPlcToIt);

					this.abccBridge.Abcc.ApplicationData.Register(channel.ItToPlc.MessageTypeId);
					this.abccBridge.Abcc.NetworkInstance.MapAdiWriteArea(channel.ItToPlc.MessageTypeId);

					if (channel.ItToPlc.MessageContent != null)
					{
						this.abccBridge.Abcc.ApplicationData.Register(channel.ItToPlc.MessageContent);
						if (mapMessageData)
						{
							this.abccBridge.Abcc.NetworkInstance.MapAdiWriteArea(channel.ItToPlc.MessageContent);
						}
					}

					this.abccBridge.Abcc.ApplicationData.Register(channel.PlcToIt.StatusItToPlc);
					this.abccBridge.Abcc.NetworkInstance.MapAdiReadArea(channel.PlcToIt.StatusItToPlc);

					this.abccBridge.Abcc.ApplicationData.Register(channel.PlcToIt.StatusPlcToIt);
					this.abccBridge.Abcc.NetworkInstance.MapAdiReadArea(channel.PlcToIt.StatusPlcToIt);

					this.abccBridge.Abcc.ApplicationData.Register(channel.PlcToIt.MessageTypeId);
					this.abccBridge.Abcc.NetworkInstance.MapAdiReadArea(channel.PlcToIt.MessageTypeId);

					if (channel.PlcToIt.MessageContent != null)
					{
						this.abccBridge.Abcc.ApplicationData.Register(channel.PlcToIt.MessageContent);
						if (mapMessageData)
						{
							this.abccBridge.Abcc.NetworkInstance.MapAdiReadArea(channel.PlcToIt.MessageContent);
						}
					}
				}

				//
				// Set process data sizes for both read and write buffers
				//

				var requiredProcessDataSizeWriteValue = this.itToPlcAlive.DataType.Size * this.itToPlcAlive.NumberOfElements
				                                          + this.actualTypeChannels
				                                          .Where(item => item != null)
				                                          .Sum(item => item.ItToPlc.StatusItToPlc.DataType.Size * item.ItToPlc.StatusItToPlc.NumberOfElements
				                                                     + item.ItToPlc.StatusPlcToIt.DataType.Size * item.ItToPlc.StatusPlcToIt.NumberOfElements
				                                                     + item.ItToPlc.MessageTypeId.DataType.Size * item.ItToPlc.MessageTypeId.NumberOfElements
				                                                     + ((mapMessageData && item.ItToPlc.MessageContent != null) ? item.ItToPlc.MessageContent.DataType.Size * item.ItToPlc.MessageContent.NumberOfElements : 0));
				var requiredProcessDataSizeReadValue = this.plcToItAlive.DataType.Size * this.plcToItAlive.NumberOfElements
				                                          + this.actualTypeChannels
				                                          .Where(item => item != null)
				                                          .Sum(item => item.PlcToIt.StatusItToPlc.DataType.Size * item.PlcToIt.StatusItToPlc.NumberOfElements
				                                                     + item.PlcToIt.StatusPlcToIt.DataType.Size * item.PlcToIt.StatusPlcToIt.NumberOfElements
				                                                     + item.PlcToIt.MessageTypeId.DataType.Size * item.PlcToIt.MessageTypeId.NumberOfElements
				                                                     + ((mapMessageData && item.PlcToIt.MessageContent != null) ? item.PlcToIt.MessageContent.DataType.Size * item.PlcToIt.MessageContent.NumberOfElements : 0));
				this.abccBridge.AbccIODataInstance.SetReadProcessDataSize((UInt16)requiredProcessDataSizeReadValue);
				this.abccBridge.AbccIODataInstance.SetWriteProcessDataSize((UInt16)requiredProcessDataSizeWriteValue);


				//
				// Set the module identification values before completing the setup
				//
				var bridgeFirmwareVersion = this.abccBridge.BridgeObject.GetFirmwareVersion();
				var bridgeHardwareRevision = this.abccBridge.BridgeObject.GetHardwareRevision();
				var bridgeSerialNumber = this.abccBridge.BridgeObject.GetSerialNumber();

				this.abccBridge.Abcc.Application.FirstInstance.SerialNumber = bridgeSerialNumber;
				this.abccBridge.Abcc.Application.FirstInstance.HardwareConfigurableAddress =
					Properties.Settings.Default.ApplicationObjectAddressIsHardwareConfigurable;

				// Subscribe to reset requests and commands
				this.abccBridge.Abcc.Application.ResetCommandReceived += this.AbccApplication_ResetCommandReceived;
				this.abccBridge.Abcc.Application.ResetRequestCommandReceived += this.AbccApplication_ResetRequestCommandReceived;

				// PROFINET IO Object
				this.abccBridge.Abcc.ProfinetIO.FirstInstance.DeviceId =
					Properties.Settings.Default.ProfinetObjectDeviceId;
				this.abccBridge.Abcc.ProfinetIO.FirstInstance.StationType =
					Properties.Settings.Default.ProfinetObjectStationType;
				this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMOrderId =
					Properties.Settings.Default.ProfinetObjectIMOrderId;
				this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMSerialNumber =
					bridgeSerialNumber.ToString("X8");
				this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMHardwareRevision =
					bridgeHardwareRevision;
				this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMSoftwareRevision =
					new Tuple<Char, Byte, Byte, Byte>(Properties.Settings.Default.ProfinetObjectSoftwareRevisionType,
					                                  bridgeFirmwareVersion.Major,
					                                  bridgeFirmwareVersion.Minor,
					                                  bridgeFirmwareVersion.Build);
				this.abccBridge.Abcc.ProfinetIO.FirstInstance.SystemDescription =
					Properties.Settings.Default.ProfinetObjectSystemDescription;

				// PROFIBUS Object
				this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.PnoIdentNumber =
					Properties.Settings.Default.ProfibusObjectPnoIdentNumber;
				this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.OrderId =
					Properties.Settings.Default.ProfibusObjectOrderId;
				this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.SerialNumber =
					bridgeSerialNumber.ToString("X8");
				this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.HardwareRevision =
					bridgeHardwareRevision;
				this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.SoftwareRevision =
					new Tuple<Char, Byte, Byte, Byte>(Properties.Settings.Default.ProfibusObjectSoftwareRevisionType,
					                                  bridgeFirmwareVersion.Major,
					                                  bridgeFirmwareVersion.Minor,
					                                  bridgeFirmwareVersion.Build);

				// CANopen Object
				this.abccBridge.Abcc.CanOpen.FirstInstance.ProductCode =
					Properties.Settings.Default.CanOpenObjectProductCode;
				this.abccBridge.Abcc.CanOpen.FirstInstance.MajorRevision =
					bridgeFirmwareVersion.Major;
				this.abccBridge.Abcc.CanOpen.FirstInstance.MinorRevision =
					bridgeFirmwareVersion.Minor;
				this.abccBridge.Abcc.CanOpen.FirstInstance.SerialNumber =
					bridgeSerialNumber;
				this.abccBridge.Abcc.CanOpen.FirstInstance.ManufacturerDeviceName =
					Properties.Settings.Default.CanOpenObjectManufacturerDeviceName;
				this.abccBridge.Abcc.CanOpen.FirstInstance.ManufacturerHardwareVersion =
					bridgeHardwareRevision.ToString();
				this.abccBridge.Abcc.CanOpen.FirstInstance.ManufacturerSoftwareVersion =
					String.Format(Properties.Settings.Default.CanOpenObjectManufacturerSoftwareVersion_Format,
					              bridgeFirmwareVersion.Major,
					              bridgeFirmwareVersion.Minor,
					              bridgeFirmwareVersion.Build);

				// EtherCAT Object
				this.abccBridge.Abcc.EtherCat.FirstInstance.VendorId =
					Properties.Settings.Default.EtherCatObjectVendorId;
				this.abccBridge.Abcc.EtherCat.FirstInstance.ProductCode =
					Properties.Settings.Default.EtherCatObjectProductCode;
				this.abccBridge.Abcc.EtherCat.FirstInstance.RevisionHighWord =
					bridgeFirmwareVersion.Major;
				this.abccBridge.Abcc.EtherCat.FirstInstance.RevisionLowWord =
					bridgeFirmwareVersion.Minor;
				this.abccBridge.Abcc.EtherCat.FirstInstance.SerialNumber =
					bridgeSerialNumber;
				this.abccBridge.Abcc.EtherCat.FirstInstance.ManufacturerDeviceName =
					Properties.Settings.Default.EtherCatObjectManufacturerDeviceName;
				this.abccBridge.Abcc.EtherCat.FirstInstance.ManufacturerHardwareVersion =
					bridgeHardwareRevision.ToString();
				this.abccBridge.Abcc.EtherCat.FirstInstance.ManufacturerSoftwareVersion =
					String.Format(Properties.Settings.Default.EtherCatObjectManufacturerSoftwareVersion_Format,
					              bridgeFirmwareVersion.Major,
					              bridgeFirmwareVersion.Minor,
					              bridgeFirmwareVersion.Build);
				// Ethernet/IP Object
				this.abccBridge.Abcc.EthernetIP.FirstInstance.DeviceType =
					Properties.Settings.Default.EtherNetIpDeviceType;
				this.abccBridge.Abcc.EthernetIP.FirstInstance.ProductCode =
					Properties.Settings.Default.EtherNetIpProduceCode;
				this.abccBridge.Abcc.EthernetIP.FirstInstance.Revision =
					new Tuple<Byte, Byte>(bridgeFirmwareVersion.Major, bridgeFirmwareVersion.Minor);
				this.abccBridge.Abcc.EthernetIP.FirstInstance.SerialNumber =
					bridgeSerialNumber;
				this.abccBridge.Abcc.EthernetIP.FirstInstance.ProductName =
					Properties.Settings.Default.EtherNetIpProductName;

				this.abccBridge.Abcc.EthernetIP.FirstInstance.IgnoreSequenceCountCheck = true;

				this.abccBridge.Abcc.AnybusInstance.SetSetupComplete(true);

				this.BridgeStatus = BridgeStatus.Connected;
			}

			//
			// Report exceptions
			//
			catch (Exception ex)
			{
				this.Stop();

				if (ex is SocketException)
				{
					throw new BridgeCommunicationException("There was a problem connecting to the bridge.", ex);
				}
				else if (ex is Abcc.Host.message.ErrorResponseException)
				{
					throw new FieldbusCommunicationException("There was a problem communicating with the bridge.", ex);
				}
				else
				{
					throw;
				}
			}
		}
		/// <summary>
		/// Stops the bridge.
		/// </summary>
		public void Stop()
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
			this.BridgeStatus = BridgeStatus.Disconnected;

			if (this.abccBridge != null)
			{
				this.abccBridge.Dispose();
				this.abccBridge.Abcc.StateChanged -= this.abccBridge_Abcc_StateChanged;
				this.abccBridge.CommunicationError -= this.abccBridge_CommunicationError;
				this.abccBridge = null;
			}
		}
		/// <summary>
		/// <para>Resets the module mounted on the bridge.</para>
		/// Use this method to reset the fieldbus module and allow the fieldbus module to use any updated identification and configuration values.
		/// </summary>
		/// <exception cref="InvalidOperationException">The bridge must be started.</exception>
		public void Reset()
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
			if (this.abccBridge == null)
			{
				throw new InvalidOperationException("The bridge must be started.");
			}

			try
			{
				this.abccBridge.BridgeObject.ResetMountedModule();
			}
			catch (SocketException ex)
			{
				throw new BridgeCommunicationException("There was a problem connecting to the bridge.", ex);
			}
			catch (Abcc.Host.message.ErrorResponseException ex)
			{
				throw new FieldbusCommunicationException("There was a problem communicating with the bridge.", ex);
			}
		}
		#endregion

		#region Event handling
		private void abccBridge_HeartbeatAcknowledged(Object sender, Abcc.Host.bridge.HeartbeatAcknowledgedEventArgs e)
		{
			this.OnHeartbeatAcknowledged(new HeartbeatAcknowledgedEventArgs(e.SendTime, e.ElapsedTime));
		}
		private void abccBridge_CommunicationError(Object sender, TORRELIO.Common.ExceptionEventArgs e)
		{
			if (sender == null) throw new ArgumentNullException(nameof(sender));
			if (e == null) throw new ArgumentNullException(nameof(e));

			this.OnCommunicationException(new ExceptionEventArgs<Exception>(e.Exception));
			this.BridgeStatus = BridgeStatus.Disconnected;
		}
		private void abccBridge_Abcc_StateChanged(Object sender, Abcc.Host.abcc.AbccStateChangedEventArgs e)
		{
			if (e.CurrentState == Abcc.Host.enums.State.Error)
			{
				this.BridgeStatus = BridgeStatus.Error;
			}
			else if (e.CurrentState == Abcc.Host.enums.State.Exception)
			{
				this.BridgeStatus = BridgeStatus.Error;
			}
			else if (e.CurrentState == Abcc.Host.enums.State.ProcessActive)
			{
				this.BridgeStatus = BridgeStatus.PreOperational;
			}
			else
			{
				this.BridgeStatus = BridgeStatus.Connected;
			}
		}
		private void plcToItAlive_ValueChanged(Object sender, Abcc.Host.events.ApplicationDataChangedEventArgs<Byte> e)
		{
			if (this.plcToItAlive[0] == this.itToPlcAlive[0])
			{
				if (this.BridgeStatus == BridgeStatus.PreOperational)
				{
					this.BridgeStatus = BridgeStatus.Operational;

					// Start timeout checks if PLC is still responsive
					this.aliveCounterUpdateAcknowledgeTimer.OperationTimedOut += this.plcToItAlive_AliveAcknowledgeTimeout;
				}

				// Increment alive counter
				if (this.itToPlcAlive[0] >= AliveCounterMaxValue)
				{
					this.itToPlcAlive[0] = AliveCounterMinValue;
				}
				else
				{
					this.itToPlcAlive[0]++;
				}

				this.aliveCounterUpdateAcknowledgeTimer.Reset();
			}
		}
		private void itToPlcAlive_ValueRead(Object sender, Abcc.Host.events.ApplicationDataReadEventArgs<Byte> e)
		{
			// Begin countdown for acknowledge timeout
			try
			{
				this.aliveCounterUpdateAcknowledgeTimer.Start();
			}
			catch (ObjectDisposedException)
			{
				// Timer was disposed, ignore request (without error)
			}
		}
		private void plcToItAlive_AliveAcknowledgeTimeout(Object sender, TimedOperation.OperationTimedOutEventArgs e)
		{
			// Fall back to pre-operational until the PLC answers the alive counter again
			if (this.BridgeStatus == BridgeStatus.Operational)
			{
				this.BridgeStatus = BridgeStatus.PreOperational;
				this.aliveCounterUpdateAcknowledgeTimer.OperationTimedOut -= this.plcToItAlive_AliveAcknowledgeTimeout;
			}

			this.OnAliveAcknowledgeTimeout(new TimedOperation.OperationTimedOutEventArgs(e.Timeout));
		}

		// Conversion from any .NET data type to a fieldbus byte array
		private void channel_ValuesToBytesRequested(Object sender, ValuesToBytesEventArgs e)
		{
			var bytes = new List<Byte>();

			for (var i = 0; i < e.Values.Count; i++)
			{
				var typeAndCount = e.ParameterData[i];
				var value = e.Values[i];

				if (typeAndCount.ParameterType == typeof(Char) || typeAndCount.ParameterType == typeof(String))
				{
					List<Byte> stringBytes = new List<Byte>(typeAndCount.ParameterCount);

					if (value.GetType() == typeof(String))
					{
						stringBytes.AddRange(this.stringEncoding.GetBytes((String)value));
					}
					else if (value.GetType() == typeof(Char))
					{
						stringBytes.AddRange(this.stringEncoding.GetBytes(new Char[] { (Char)value }));
					}
					else if (value is IEnumerable<Char> charEnumerable)
					{
						stringBytes.AddRange(this.stringEncoding.GetBytes(charEnumerable.ToArray()));
					}
					else
					{
						throw new InvalidDataException(String.Format("Expected a string, char or char enumeration; found type {0}.", value.GetType()));
					}

					if (stringBytes.Count > typeAndCount.ParameterCount)
					{
						throw new InvalidDataException($"The string '{value}' may be at most {typeAndCount.ParameterCount} characters.");
					}

					while (stringBytes.Count < typeAndCount.ParameterCount)
					{
						stringBytes.Add(0);
					}

					bytes.AddRange(stringBytes);
				}
				else
				{
					bytes.AddRange(value.ConvertToBytes(this.FieldbusIsLittleEndian));
				}
			}
			e.Bytes = bytes;

			e.Handled = true;
		}
		// Conversion from a fieldbus byte array to any .NET data type
		private void channel_BytesToValuesRequested(Object sender, BytesToValuesEventArgs e)
		{
			e.Values = new List<Object>(e.ParameterData.Count);

			Int32 offset = 0;
			foreach (var typeDefinition in e.ParameterData)
			{
				var type = typeDefinition.ParameterType;
				var parameterValues = new Object[typeDefinition.ParameterCount];

				// Decode string
				var isString = type == typeof(String) || type == typeof(Char);

				for (var i = 0; i < typeDefinition.ParameterCount; i++)
				{
					var byteList = new ListSegment<Byte>(e.Bytes, offset, type.GetFieldbusSizeOfType());

					parameterValues[i] = byteList.ConvertFromBytes(isString ? typeof(Byte) : type, this.FieldbusIsLittleEndian);

					offset += type.GetFieldbusSizeOfType();
				}

				if (isString)
				{
					// Translate string
					var str = this.stringEncoding.GetString(parameterValues.Cast<Byte>().ToArray());
					if (type == typeof(String))
					{
						e.Values.Add(str.TrimEnd('\0'));
					}
					else if (typeDefinition.ParameterCount == 1)
					{
						// Char if there is only one value
						e.Values.Add(str.First());
					}
					else
					{
						// To ensure compatibility, we must return a char array as a char array if
						// expected, and must ensure that the length is the same as expected.
						var chars = new Char[typeDefinition.ParameterCount];
						for (var i = 0; i < chars.Count(); i++)
						{
							chars[i] = i < str.Count() ? str[i] : '\0';
						}
						e.Values.Add(chars);
					}
				}
				else
				{
					if (typeDefinition.ParameterCount == 1)
					{
						e.Values.Add(parameterValues.First());
					}
					else
					{
						e.Values.Add(parameterValues);
					}
				}
			}
			e.Handled = true;
		}
		// Forwarding of reset commands from the network
		private void AbccApplication_ResetCommandReceived(Object sender, Abcc.Host.application.ResetEventArgs e)
		{
			ResetType reset = e.TypeOfReset;
			this.OnNetworkResetReceived(new ResetEventArgs() { TypeOfReset = reset });
		}
		private void AbccApplication_ResetRequestCommandReceived(Object sender, Abcc.Host.application.ResetRequestEventArgs e)
		{
			ResetType reset = e.TypeOfReset;
			this.OnNetworkResetRequestReceived(new ResetRequestEventArgs() { TypeOfReset = reset });
		}
		#endregion

		#region Helpers
		// The message content area is not mapped to the network for EtherNet/IP.
		private Boolean NetworkSupportsMappingMessageData(Abcc.Host.network.NetworkType networkType)
		{
			switch (networkType)
			{
				case Abcc.Host.network.NetworkType.EtherNetIP:
					return false;
				default:
					return true;
			}
		}
		#endregion
	}
}
