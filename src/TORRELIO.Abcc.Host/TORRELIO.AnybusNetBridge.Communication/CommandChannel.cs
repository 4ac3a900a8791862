/*
 * Runs a request/response protocol with a remote bridge over one TCP connection, in both
 * directions. The constructor connects and starts a background reader, which reads length-prefixed
 * frames and routes each one. Requests go to a registered local object, and its reply is written
 * back from a separate task. Responses wake the caller of SendCommandReceiveResponse that is
 * waiting on the matching source ID. All writers share streamWriteLock, and the reader and senders
 * share the awaitingResponseLookup table under receiveMessageLock.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using TORRELIO.Common;

namespace TORRELIO.AnybusNetBridge.Communication
{
	public sealed class CommandChannel : IDisposable
	{
		public readonly int MaximumMessageSize = 1500;

		public event EventHandler<TORRELIO.Common.ExceptionEventArgs> CommunicationError;
		/// <summary>
		/// The handler is copied to a local first, so a concurrent unsubscribe between the null
		/// check and the call cannot cause a null invocation.
		/// </summary>
		void OnCommunicationError(TORRELIO.Common.ExceptionEventArgs e)
		{
			var commErrorEvent = CommunicationError;
			if (commErrorEvent != null)
			{
				commErrorEvent(this, e);
			}
		}

		private readonly TcpClient tcpClientForBridgeStream;
		private readonly CancellationTokenSource readerTaskCanceller;
		private readonly Task readerTask;
		private readonly NetworkStream bridgeStream;
		private readonly object streamWriteLock = new object();

		/// <summary>
		/// Keyed by source ID. Item1 is the event the reader signals. Item2 starts as the sent
		/// command and is replaced by the received response before the signal.
		/// </summary>
		private readonly IDictionary<byte, Tuple<AutoResetEvent, CommandMessage>> awaitingResponseLookup =
			new Dictionary<byte, Tuple<AutoResetEvent, CommandMessage>>();
		private readonly object sendMessageLock = new object();
		private readonly object receiveMessageLock = new object();
		/// <summary>
		/// Byte arithmetic wraps: after ID 255 is handed out, the next command gets 0.
		/// </summary>
		private byte nextSourceId = 0;
		private readonly int timeToWaitForResponseInMS;

		private readonly IList<ILocalObject> localObjects = new List<ILocalObject>();
		private readonly object localObjectsLock = new object();

		private bool isDisposed = false;

		public CommandChannel(System.Net.IPAddress remoteAddress, int remotePort, int responseTimeoutInMS)
		{
			if (remoteAddress == null)
			{
				throw new ArgumentNullException("remoteAddress");
			}

			// Together with the next check, this accepts ports 0 to 65535 inclusive.
			if (remotePort < 0)
			{
				throw new ArgumentException("Invalid port number.");
			}

			if (remotePort > 65535)
			{
				throw new ArgumentException("Invalid port number.");
			}

			if (responseTimeoutInMS < 0)
			{
				throw new ArgumentException("The response timeout may not be negative.");
			}

			timeToWaitForResponseInMS = responseTimeoutInMS;

			try
			{
				this.tcpClientForBridgeStream = new TcpClient();

				try
				{
					// The connect attempt is bounded by the same timeout used for responses. A
					// failed connect surfaces from Wait as an AggregateException, which the catch
					// below unwraps.
					if (!this.tcpClientForBridgeStream.ConnectAsync(remoteAddress, remotePort).Wait(timeToWaitForResponseInMS))
					{
						throw new TimeoutException(string.Format("Failed to connect to {0}:{1} in {2} milliseconds",
						                                         remoteAddress, remotePort, timeToWaitForResponseInMS));
					}
				}
				catch (AggregateException ae)
				{
					throw ae.InnerException;
				}

				this.bridgeStream = this.tcpClientForBridgeStream.GetStream();

				this.readerTaskCanceller = new CancellationTokenSource();
				// The reader starts only after bridgeStream is assigned, because it reads from it
				// immediately.
				this.readerTask = Task.Run(() => { return ReadAndRouteReceivedMessages(this.readerTaskCanceller.Token); },
				                           this.readerTaskCanceller.Token);
			}
			catch (Exception)
			{
				// since the destructor will not be called,
				// we need to manually free all (managed)
				// resources we might have instantiated
				Dispose();

				throw;
			}
		}

		~CommandChannel()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			try
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
			catch (Exception)
			{ }
		}

		void Dispose(bool disposing)
		{
			// Order matters: cancelling fires the registration in ReceiveMessageAsync that closes
			// the stream, which ends any pending read so the Wait below can return; only then are
			// the stream, client and token source disposed.
			if (disposing)
			{
				if (readerTaskCanceller != null)
				{
					readerTaskCanceller.Cancel();	// cancel the message receiver task
				}

				if (readerTask != null)
				{
					try
					{
						readerTask.Wait();				// wait for the message receiver task to complete
					}
					catch (Exception)
					{ }
				}

				if (bridgeStream != null)
				{
					bridgeStream.Dispose();
				}

				if (tcpClientForBridgeStream != null)
				{
					tcpClientForBridgeStream.Close();
				}

				if (this.readerTaskCanceller != null)
				{
					this.readerTaskCanceller.Dispose();
				}
			}

			// This is also reached from the finalizer, where managed members are left untouched.
			this.isDisposed = true;
		}

		public void RegisterLocalObject(ILocalObject localObject)
		{
			if (localObject == null)
			{
				throw new ArgumentNullException("localObject");
			}

			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}

			lock (localObjectsLock)
			{
				localObjects.Add(localObject);
			}
		}

		private async Task ReadAndRouteReceivedMessages(CancellationToken cancellationToken)
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}

			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					CommandMessage message = await ReceiveMessageAsync(cancellationToken);

					if (message == null)
					{
						// the receiver has disconnected, so there's not much point in remaining operational
						break;
					}

					if (message.IsRequest)
					{
						// Each request is handled on its own task, so a slow local object does not
						// stall reading of later frames or responses.
						var task = Task.Run(() =>
						                    {
												ILocalObject localObject;
												lock (this.localObjectsLock)
												{
													localObject = this.localObjects.FirstOrDefault(item => item.ObjectId == message.Object);
												}
												
												CommandMessage response;
							                    // An unknown object ID gets an error response that
							                    // echoes the request's addressing and command code,
							                    // with UnsupportedObject as its data.
							                    if (localObject == null)
								                {
													response = new CommandMessage();
													response.SourceID = message.SourceID;
													response.Object = message.Object;
													response.Instance = message.Instance;
													response.Attribute = message.Attribute;
													response.IsError = true;
													response.IsRequest = false;
													response.CommandCode = message.CommandCode;
													response.MessageData.Add(CommandMessageStandardErrorCode.UnsupportedObject);
												}
							                    else
								                {
								                    response = localObject.OnCommandReceived(message);
								                }

							                    byte[] bytes = response.ToBytes().ToArray();
							                    try
							                    {
								                    // The lock keeps each frame contiguous on the wire,
								                    // even when request replies and outgoing commands
								                    // are written concurrently.
								                    lock (this.streamWriteLock)
								                    {
									                    bridgeStream.Write(bytes, 0, bytes.Length);
								                    }
							                    }
							                    catch (Exception e)
							                    {
								                    // Once cancelled, a write failing on the closed
								                    // stream is reported as cancellation rather than
								                    // raised as a communication error.
								                    cancellationToken.ThrowIfCancellationRequested();
													OnCommunicationError(new TORRELIO.Common.ExceptionEventArgs(e));
								                    throw;
							                    }
						                    });

						task.IgnoreCancellationException();
					}
					else
					{
						lock (receiveMessageLock)
						{
							Tuple<AutoResetEvent, CommandMessage> lookupTuple;
							// A missing entry means the sender already timed out and removed it,
							// so a late response is dropped.
							if (awaitingResponseLookup.TryGetValue(message.SourceID, out lookupTuple))
							{
								// let the writer know of the response
								awaitingResponseLookup[message.SourceID] = new Tuple<AutoResetEvent, CommandMessage>(lookupTuple.Item1, message);

								try
								{
									lookupTuple.Item1.Set();
								}
								catch (ObjectDisposedException)
								{ }
							}
						}
					}
				}
				catch (Exception e)
				{
					// A failure caused by shutdown leaves as cancellation; any other failure is
					// reported and then rethrown, which ends the reader loop.
					cancellationToken.ThrowIfCancellationRequested();
					OnCommunicationError(new TORRELIO.Common.ExceptionEventArgs(e));
					throw;
				}
			}
		}

		private async Task<CommandMessage> ReceiveMessageAsync(CancellationToken cancellationToken)
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}

			// Closing the stream on cancellation unblocks a read that the token alone might not
			// interrupt.
			using (CancellationTokenRegistration ctr = cancellationToken.Register(() => { bridgeStream.Close(); }))
			{
				// read the header, containing the payload size
				byte[] headerBuffer = new byte[CommandMessage.MessageHeaderLength];
				int bytesRead;
				int headerBytesRead = 0;
				while (headerBytesRead < headerBuffer.Length)
				{
					// A disconnect after a partial header also returns null, discarding the bytes
					// already read.
					if ((bytesRead = await bridgeStream.ReadAsync(headerBuffer, headerBytesRead, headerBuffer.Length - headerBytesRead, cancellationToken)) == 0)
					{
						// zero-length data block has arrived;
						// the remote peer has disconnected.
						return null;
					}
					headerBytesRead += bytesRead;
				}

				// read the payload
				byte[] messageDataBuffer = new byte[CommandMessage.GetDataSizeFromHeader(headerBuffer)];
				// A header announcing zero data bytes produces an empty payload without reading
				// further.
				if (messageDataBuffer.Length > 0)
				{
					int payloadBytesRead = 0;
					while (payloadBytesRead < messageDataBuffer.Length &&
					       (bytesRead = await bridgeStream.ReadAsync(messageDataBuffer, payloadBytesRead, messageDataBuffer.Length - payloadBytesRead, cancellationToken)) > 0)
					{
						payloadBytesRead += bytesRead;
					}
					bytesRead = payloadBytesRead;
					// For example, if the header announces 4 bytes and the peer closes after 3,
					// this throws with "Expected 4 ... received 3".
					if (bytesRead != messageDataBuffer.Length)
					{
						throw new System.IO.InvalidDataException(string.Format("" +
							"Expected {0} bytes of message payload data; received {1} bytes.",
							                                  messageDataBuffer.Length, bytesRead));
					}
				}

				return CommandMessage.FromBytes(headerBuffer.Concat(messageDataBuffer));
			}
		}

		internal CommandMessage SendCommandReceiveResponse(CommandMessage command, int? responseTimeoutInMS = null)
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}

			using (AutoResetEvent awaitedResponseReceivedEvent = new AutoResetEvent(false))
			{
				// This lock makes ID allocation and the write one step. The lookup entry is added
				// before writing, so a response arriving immediately still finds it.
				lock (sendMessageLock)
				{
					command.SourceID = this.nextSourceId++;
					lock (receiveMessageLock)
					{
						try
						{
							// A duplicate arises only when the wrapped counter reaches an ID whose
							// command is still waiting.
							awaitingResponseLookup.Add(command.SourceID, new Tuple<AutoResetEvent, CommandMessage>(awaitedResponseReceivedEvent, command));
						}
						catch (ArgumentException ae)
						{
							throw new InvalidOperationException(
								string.Format("There's already a command with source ID {0} waiting for a response.", command.SourceID),
								ae);
						}
					}

					byte[] bytes = command.ToBytes().ToArray();
					lock (this.streamWriteLock)
					{
						bridgeStream.Write(bytes, 0, bytes.Length);
					}
				}

				// wait for response
				int timeout = responseTimeoutInMS ?? timeToWaitForResponseInMS;
				if (awaitedResponseReceivedEvent.WaitOne(timeout))
				{
					// check if response is available in lookup
					lock (receiveMessageLock)
					{
						// This is reached after the reader's Set, by which point Item2 holds the
						// response rather than the command.
						var tuple = awaitingResponseLookup[command.SourceID];

						awaitingResponseLookup.Remove(command.SourceID);

						return tuple.Item2;
					}
				}
				else
				{
					lock (receiveMessageLock)
					{
						awaitingResponseLookup.Remove(command.SourceID);
					}

					throw new TimeoutException($"There was no response to command #{command.SourceID} in {timeout} milliseconds.");
				}
			}
		}
	}
}
