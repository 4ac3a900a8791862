using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TORRELIO.Abcc.Host.network;
using TORRELIO.Common;
using TORRELIO.AnybusNetBridge.Communication;
using TORRELIO.Abcc.Host.message;
using static TORRELIO.Abcc.Host.abcc.DataHandler;
using TORRELIO.Abcc.Host.applicationdata;

namespace TORRELIO.Abcc.Host.abcc
{
    /// <summary>
    /// Handles I/O data exchange with the bridge.
    /// </summary>
    internal sealed class DataHandler : IDisposable
    {
        public class Builder {
            private IPAddress local = null;
            private IPAddress remote = null;
            private int localPort = 0;
            private int remotePort = 0;
            private IODataChannelTransferProtocol transferProtocol;

            /// <summary>
            /// Gets the local IP address for data exchange.
            /// </summary>
            public IPAddress GetLocalAddress() => local;
            /// <summary>
            /// Sets the local IP address.
            /// </summary>
            public Builder SetLocalAddress(IPAddress local)
            {
                this.local = local;
                return this;
            }

            /// <summary>
            /// Gets the remote IP address for data exchange.
            /// </summary>
            public IPAddress GetRemoteAddress() => remote;
            /// <summary>
            /// Sets the remote IP address to use for data exchange.
            /// </summary>
            /// <param name="remote">Valid IP address.</param>
            public Builder SetRemoteAddress(IPAddress remote)
            {
                this.remote = remote;
                return this;
            }

            /// <summary>
            /// Gets the method of transfer.
            /// </summary>
            public IODataChannelTransferProtocol GetTransferProtocol() => transferProtocol;
            /// <summary>
            /// Sets the method of transfer.
            /// </summary>
            /// <param name="transferProtocol">Method to use for transfer.</param>
            public Builder SetTransferProtocol(IODataChannelTransferProtocol transferProtocol)
            {
                this.transferProtocol = transferProtocol;
                return this;
            }

            /// <summary>
            /// Gets the local port.
            /// </summary>
            public int GetLocalPort() => localPort;
            /// <summary>
            /// Sets the local port to use for data exchange.
            /// </summary>
            /// <param name="port">Valid port (IPv4).</param>
            public Builder SetLocalPort(int port)
            {
                localPort = port;
                return this;
            }

            /// <summary>
            /// Gets the remote port.
            /// </summary>
            public int GetRemotePort() => remotePort;
            /// <summary>
            /// Sets the remote port to use for data exchange.
            /// </summary>
            /// <param name="port">Valid port (IPv4).</param>
            public Builder SetRemotePort(int port)
            {
                remotePort = port;
                return this;
            }

            /// <summary>
            /// Build the actual instance.
            /// </summary>
            public DataHandler Build() => new DataHandler(this);
        }

        /// <summary>
        /// Describes the placement of an ADI in the process data image.
        /// </summary>
        private class Entry
        {
            private readonly ushort instanceId;
            private readonly int offset;
            private readonly int length;

            public Entry(ushort instanceId, int offset, int length)
            {
                this.instanceId = instanceId;
                this.offset = offset;
                this.length = length;
            }

            public ushort InstanceId => instanceId;

            public int Offset => offset;

            public int Length => length;
        }

        /// <summary>
        /// Gets or sets the endian byte order of the network.
        /// </summary>
        public bool IsLittleEndianNetwork { 
            get {
                return isLittleEndianNetwork.GetValueOrDefault();
            }
            set {
                isLittleEndianNetwork = value;
            }
        }

        private bool? isLittleEndianNetwork = null;

        /// <summary>
        /// Occurs when an ADI received data.
        /// </summary>
        public event EventHandler<AdiDataReceivedEventArgs>? AdiDataReceived;

        private void OnAdiDataReceived(AdiDataReceivedEventArgs e)
        {
            AdiDataReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs when an ADI is looked up to send data.
        /// </summary>
        public event EventHandler<AdiDataRequestedEventArgs>? AdiDataRequested;

        private void OnAdiDataRequested(AdiDataRequestedEventArgs e)
        {
            AdiDataRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs before ADI process data is handled.
        /// </summary>
        public event EventHandler<PreviewReceiveProcessDataEventArgs>? PreviewReceivedProcessData;

        private void OnPreviewReceivedProcessData(PreviewReceiveProcessDataEventArgs e)
        {
            PreviewReceivedProcessData?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs before ADI process data is populated.
        /// </summary>
        public event EventHandler<PreviewTransmitProcessDataEventArgs>? PreviewTransmitProcessData;

        private void OnPreviewTransmitProcessData(PreviewTransmitProcessDataEventArgs e)
        {
            PreviewTransmitProcessData?.Invoke(this, e);
        }

        private readonly IPAddress localAddress;
        private readonly int localPort;
        private readonly IPAddress remoteAddress;
        private readonly int remotePort;
        private readonly UdpClient? udpClient = null;
        private readonly TcpClient? tcpClient = null;
        private readonly Task? connectionTask = null;
        private readonly CancellationTokenSource? connectionCancellationTokenSource = null;
        private readonly ManualResetEventSlim? continueConnectionToBridge = null;
        private readonly Socket dataSocket;

        private readonly IList<Message> commandList = new List<Message>();
        private readonly IList<Entry> inputList = new List<Entry>();
        private readonly IList<Entry> outputList = new List<Entry>();

        private byte? previousPdoReceivedSequenceNumber;
        private byte previousPdoSentSequenceNumber = 0;

        public DataHandler(Builder builder)
        {
            localAddress = builder.GetLocalAddress();
            localPort = builder.GetLocalPort();
            remoteAddress = builder.GetRemoteAddress();
            remotePort = builder.GetRemotePort();

            try
            {
                Action connectProcessDataChannel;

                switch (builder.GetTransferProtocol())
                {
                    case IODataChannelTransferProtocol.Udp:
                        udpClient = new UdpClient(new IPEndPoint(localAddress, localPort));
                        dataSocket = udpClient.Client;
                        connectProcessDataChannel = () => {
                            udpClient.Connect(new IPEndPoint(remoteAddress, remotePort));
                        };
                        break;
                    case IODataChannelTransferProtocol.Tcp:
                        tcpClient = new TcpClient {
                            NoDelay = /* Nagle's algorithm off */ true
                        };
                        dataSocket = tcpClient.Client;
                        connectProcessDataChannel = () => {
                            tcpClient.Connect(remoteAddress, remotePort);
                        };
                        break;
                    default:
                        throw new InvalidOperationException($"Unsupported transfer protocol value {builder.GetTransferProtocol()}.");
                }

                continueConnectionToBridge = new ManualResetEventSlim();
                connectionCancellationTokenSource = new CancellationTokenSource();
                connectionTask = Task.Run(
                    () => {
                        var token = connectionCancellationTokenSource.Token;
                        continueConnectionToBridge.Wait(token);
                        token.ThrowIfCancellationRequested();

                        connectProcessDataChannel();
                    },
                    connectionCancellationTokenSource.Token);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        ~DataHandler()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool isDisposed;

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                connectionCancellationTokenSource?.Cancel();
                try
                {
                    connectionTask?.Wait();
                }
                catch (Exception) { }  // task canceled most likely, but avoid letting that flow further up the logic
                continueConnectionToBridge?.Dispose();
                udpClient?.Close();
                tcpClient?.Close();
            }
            isDisposed = true;
        }

        public void AddMappedReadAdi(applicationdata.IApplicationDataInstance adi, int? offset) {

            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (offset == null)
            {
                offset = inputList.Any() ? inputList.Max(item => { return item.Offset + item.Length; }) : 0;
            }

            inputList.Add(new DataHandler.Entry(adi.Id, offset.Value, adi.DataType.Size * adi.NumberOfElements));
        }

        public void AddMappedWriteAdi(applicationdata.IApplicationDataInstance adi, int? offset) {

            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (offset == null)
            {
                offset = outputList.Any() ? outputList.Max(item => { return item.Offset + item.Length; }) : 0;
            }

            outputList.Add(new DataHandler.Entry(adi.Id, offset.Value, adi.DataType.Size * adi.NumberOfElements));
        }

        public void EnableProcessDataExchange()
        {
            continueConnectionToBridge.Set();
        }

        /// <summary>
        /// Sends process data to the bridge.
        /// Will not send anything until the communication contract has been configured.
        /// </summary>
        /// <param name="cancellationToken">Controls operation.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        public void SendProcessData(CancellationToken cancellationToken)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            connectionTask?.Wait(cancellationToken);

            if (isLittleEndianNetwork == null)
            {
                throw new InvalidOperationException("Cannot send process data until the network endianness is known.");
            }

            EventHandler<PreviewTransmitProcessDataEventArgs>? previewTransmitProcessData;
            PreviewTransmitProcessDataEventArgs eventArgs = new PreviewTransmitProcessDataEventArgs();

            previewTransmitProcessData = PreviewTransmitProcessData;
            previewTransmitProcessData?.Invoke(this, eventArgs);
            if (eventArgs.Cancel) return;

            int transmitLength = eventArgs.ProcessData?.Count ?? (outputList.Any() ? outputList.Max(entry => entry.Offset + entry.Length) : 0);

            if (transmitLength > 0) {
                using var registration = cancellationToken.Register(() => {
                    dataSocket.Close();
                });

                byte[] pdoBuffer = new byte[1 /* needs a sequence number for UDP, so just always send it */ + transmitLength];
                pdoBuffer[0] = ++previousPdoSentSequenceNumber;

                if (eventArgs.ProcessData != null) {
                    eventArgs.ProcessData.CopyTo(pdoBuffer, 1);
                }
                else {
                    foreach (var entry in outputList)
                    {
                        var args = new AdiDataRequestedEventArgs(entry.InstanceId, new ListSegment<byte>(pdoBuffer, 1 /* account for seq number */ + entry.Offset, entry.Length), !(isLittleEndianNetwork.Value));
                        EventHandler<AdiDataRequestedEventArgs>? adiDataRequested;

                        adiDataRequested = AdiDataRequested;
                        adiDataRequested?.Invoke(this, args);
                        if (!args.Handled)
                        {
                            throw new InvalidOperationException($"No listener handled the data request for ADI #{entry.InstanceId}.");
                        }
                    }
                }

                dataSocket.Send(pdoBuffer);
            }
        }

        /// <summary>
        /// Receives process data from the module, informing interested listener in the received data as an event for each ADI.
        /// Blocks until data is received, the socket is closed, or the calling thread is aborted.
        /// Will not receive anything until the communication contract has been configured.
        /// </summary>
        /// <param name="cancellationToken">Controls operation.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="IOException">I/O channel handling problems</exception>
        public async Task ReceiveProcessDataAsync(CancellationToken cancellationToken)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            connectionTask?.Wait(cancellationToken);

            if (isLittleEndianNetwork == null)
            {
                throw new InvalidOperationException("Cannot receive process data until the network endianness is known.");
            }

            int messageLength = 2 /* need the leading additional bytes */ + (inputList.Any() ? inputList.Max(item => { return item.Offset + item.Length; }) : 0);
            byte[] receiveMessageBuffer = new byte[messageLength];
            using var registration = cancellationToken.Register(() => {
                dataSocket.Close();
            });

            try
            {
                int count = await dataSocket.ReceiveTaskAsync(receiveMessageBuffer, 0, messageLength);
                cancellationToken.ThrowIfCancellationRequested();

                if (count != messageLength)
                {
                    throw new InvalidDataException($"Expected a message containing {messageLength} bytes; received {count} bytes.");
                }

                if (receiveMessageBuffer.Length < 2)
                {
                    throw new System.Net.ProtocolViolationException("Received a too short process data frame from the bridge.");
                }

                bool shouldProcess;
                byte pseudoSequenceNumber = receiveMessageBuffer[0];

                if (previousPdoReceivedSequenceNumber == null)
                {
                    previousPdoReceivedSequenceNumber = pseudoSequenceNumber;
                    shouldProcess = true;
                }
                else
                {
                    int previous = previousPdoReceivedSequenceNumber.Value;
                    int current = pseudoSequenceNumber;

                    if (current < previous)
                    {
                        current += 256;
                    }

                    if (current <= (previous + 128))
                    {
                        previousPdoReceivedSequenceNumber = pseudoSequenceNumber;
                        shouldProcess = true;
                    }
                    else
                    {
                        shouldProcess = false;
                    }
                }

                if (TORRELIO.Abcc.Host.enums.State.GetById(receiveMessageBuffer[1]) != TORRELIO.Abcc.Host.enums.State.ProcessActive)
                {
                    return;
                }

                var eventArgs = new PreviewReceiveProcessDataEventArgs(receiveMessageBuffer, 2 /* account for EES and ERS */, receiveMessageBuffer.Length - 2 /* adjust for prepended info */, pseudoSequenceNumber, shouldProcess);
                EventHandler<PreviewReceiveProcessDataEventArgs>? previewReceivedProcessData;

                previewReceivedProcessData = PreviewReceivedProcessData;
                previewReceivedProcessData?.Invoke(this, eventArgs);

                if (eventArgs.Cancel) return;
                if (!shouldProcess) return;

                /* read the entries in reverse order as ADIs must be processed in negative order */
                foreach (var entry in inputList.ToArray().Reverse()) {
                    // process the data into the ADIs
                    var args = new AdiDataReceivedEventArgs(entry.InstanceId, new ReadOnlyListSegment<byte>(receiveMessageBuffer, /* account for EES and ERS */ 2 + entry.Offset, entry.Length), !(isLittleEndianNetwork.Value));
                    EventHandler<AdiDataReceivedEventArgs>? receivedProcessDataEvent;

                    receivedProcessDataEvent = AdiDataReceived;
                    receivedProcessDataEvent?.Invoke(this, args);
                    if (!args.Handled)
                    {
                        throw new InvalidOperationException($"No listener to data received for ADI #{entry.InstanceId}");
                    }
                }
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode != SocketError.TimedOut)
                {
                    throw;
                }
            }
        }
    }
} // namespace TORRELIO.Abcc.Host.abcc
