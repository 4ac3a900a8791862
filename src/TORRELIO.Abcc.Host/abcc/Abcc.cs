using TORRELIO.AnybusNetBridge.Communication;
using TORRELIO.Abcc.Host.applicationdata;
using TORRELIO.Abcc.Host.network;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using TORRELIO.Abcc.Host.anybus;
using TORRELIO.Abcc.Host.application;
using TORRELIO.Abcc.Host.canopen;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.ethercat;
using TORRELIO.Abcc.Host.ethernet_ip;
using TORRELIO.Abcc.Host.profibus;
using TORRELIO.Abcc.Host.profinet;

namespace TORRELIO.Abcc.Host.abcc
{
    /// <summary>
    /// Represents an Abcc instance.
    /// </summary>
    public sealed class Abcc: IDisposable
    {
        /// <summary>
        /// Builds Abcc instances.
        /// </summary>
        public class Builder
        {
            private IPAddress local = null;
            private IPAddress remote = null;
            private int messageChannelRemotePort;
            private int dataChannelLocalPort;
            private int dataChannelRemotePort;
            private IODataChannelTransferProtocol transferProtocol;
            private int timeToWaitForResponseInMS;

            /// <summary>
            /// Gets the local IP address.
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
            /// Gets the remote (bridge) IP address.
            /// </summary>
            public IPAddress GetRemoteAddress() => remote;
            /// <summary>
            /// Sets the remote IP address.
            /// </summary>
            public Builder SetRemoteAddress(IPAddress remote)
            {
                this.remote = remote;
                return this;
            }

            /// <summary>
            /// Gets the remote port used for the messaging channel.
            /// </summary>
            public int GetMessageChannelRemotePort() => messageChannelRemotePort;
            /// <summary>
            /// Sets the remote port to use for the messaging channel.
            /// </summary>
            public Builder SetMessageChannelRemotePort(int port)
            {
                messageChannelRemotePort = port;
                return this;
            }

            /// <summary>
            /// Gets the response timeout for sent messages.
            /// </summary>
            /// <returns>Milliseconds or -1 for infinite.</returns>
            public int GetMessageResponseTimeout() => timeToWaitForResponseInMS;
            /// <summary>
            /// Sets the time for a sent message to receive a response.
            /// </summary>
            /// <param name="timeoutMS">Response timeout in milliseconds; zero for no timeout, -1 for infinite timeout.</param>
            /// <returns>The builder instance.</returns>
            public Builder SetMessageResponseTimeout(int timeoutMS)
            {
                if (timeoutMS < 0 && timeoutMS != -1)
                {
                    throw new ArgumentOutOfRangeException(nameof(timeoutMS), "Invalid value for the timeout.");
                }
                timeToWaitForResponseInMS = timeoutMS;
                return this;
            }

            /// <summary>
            /// Gets the local port to use for data I/O exchange.
            /// </summary>
            public int GetDataChannelLocalPort() => dataChannelLocalPort;
            /// <summary>
            /// Sets the local port to use for data I/O exchange.
            /// </summary>
            /// <param name="port">Valid port number (IPv4).</param>
            public Builder SetDataChannelLocalPort(int port)
            {
                dataChannelLocalPort = port;
                return this;
            }

            /// <summary>
            /// Gets the remote port to use for data I/O exchange.
            /// </summary>
            public int GetDataChannelRemotePort() => dataChannelRemotePort;
            /// <summary>
            /// Sets the remote port to use for data I/O exchange.
            /// </summary>
            /// <param name="port">Valid port number (IPv4).</param>
            public Builder SetDataChannelRemotePort(int port)
            {
                dataChannelRemotePort = port;
                return this;
            }

            /// <summary>
            /// Gets the chosen transfer protocol.
            /// </summary>
            public IODataChannelTransferProtocol GetDataTransferProtocol() => transferProtocol;
            /// <summary>
            /// Sets the transfer protocol for data I/O exchange.
            /// </summary>
            /// <param name="transferProtocol">Method of transfer.</param>
            public Builder SetDataTransferProtocol(IODataChannelTransferProtocol transferProtocol)
            {
                this.transferProtocol = transferProtocol;
                return this;
            }

            /// <summary>
            /// Build the actual instance.
            /// </summary>
            public Abcc Build() => new Abcc(this);
        } // public class Builder

        private readonly LocalHandler localHandler;
        private readonly MessageHandler messageHandler;
        private readonly DataHandler dataHandler;
        
        /// <summary>
        /// Retrieves the current state of the module.
        /// </summary>
        public State State 
        {
             get { return state; }
            internal set { 
                if (state != value) {
                    lock(stateChangeLock)
                    {
                        if (state != value)
                        {
                            var previousState = state;
                            state = value;
                            OnStateChanged(new AbccStateChangedEventArgs(state, previousState));
                        }
                    }
                }

             }
        }
        private State state;

        /// <summary>
        /// Occurs when the state has changed.
        /// </summary>
        public event System.EventHandler<AbccStateChangedEventArgs>? StateChanged;

        private void OnStateChanged(AbccStateChangedEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs when an ADI received data.
        /// </summary>
        public event System.EventHandler<AdiDataReceivedEventArgs>? AdiDataReceived;

        private void OnAdiDataReceived(AdiDataReceivedEventArgs e)
        {
            AdiDataReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs when an ADI is looked up to send data.
        /// </summary>
        public event System.EventHandler<AdiDataRequestedEventArgs>? AdiDataRequested;

        private void OnAdiDataRequested(AdiDataRequestedEventArgs e)
        {
            AdiDataRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs before ADI process data is handled.
        /// </summary>
        public event System.EventHandler<PreviewReceiveProcessDataEventArgs>? PreviewReceivedProcessData;

        private void OnPreviewReceivedProcessData(PreviewReceiveProcessDataEventArgs e)
        {
            PreviewReceivedProcessData?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs before ADI process data is populated.
        /// </summary>
        public event System.EventHandler<PreviewTransmitProcessDataEventArgs>? PreviewTransmitProcessData;

        private void OnPreviewTransmitProcessData(PreviewTransmitProcessDataEventArgs e)
        {
            PreviewTransmitProcessData?.Invoke(this, e);
        }

        public anybus.AnybusInstance AnybusInstance { get; private set; }

        public application.Application Application { get; private set; }

        public applicationdata.ApplicationData ApplicationData { get; private set; }

        public network.NetworkInstance NetworkInstance { get; private set; }

        public ProfinetIO ProfinetIO { get; private set; }

        public ProfibusDPV1 ProfibusDPV1 { get; private set; }

        public canopen.CanOpen CanOpen { get; private set; }

        public ethercat.EtherCat EtherCat { get; private set; }

        public EthernetIP EthernetIP { get; private set; }

        private readonly object stateChangeLock = new();
        private bool isDisposed;

        private Abcc(Builder abccBuilder)
        {
            if (abccBuilder == null)
            {
                throw new ArgumentNullException(nameof(abccBuilder));
            }
            if (abccBuilder.GetLocalAddress() == null)
            {
                throw new ArgumentException("The local address must be specified.");
            }
            if (abccBuilder.GetRemoteAddress() == null)
            {
                throw new ArgumentException("The remote address must be specified.");
            }

            try
            {
                localHandler = new LocalHandler();

                messageHandler = new MessageHandler.Builder()
                    .SetRemoteAddress(abccBuilder.GetRemoteAddress())
                    .SetReceivedCommandHandler(localHandler.HandleReceivedCommand)
                    .SetRemotePort(abccBuilder.GetMessageChannelRemotePort())
                    .SetResponseTimeout(abccBuilder.GetMessageResponseTimeout())
                    .Build();

                dataHandler = new DataHandler.Builder()
                    .SetLocalAddress(abccBuilder.GetLocalAddress())
                    .SetRemoteAddress(abccBuilder.GetRemoteAddress())
                    .SetLocalPort(abccBuilder.GetDataChannelLocalPort())
                    .SetRemotePort(abccBuilder.GetDataChannelRemotePort())
                    .SetTransferProtocol(abccBuilder.GetDataTransferProtocol())
                    .Build();
                dataHandler.AdiDataReceived += (sender, eventArgs) => {
                    OnAdiDataReceived(eventArgs);
                };
                dataHandler.AdiDataRequested += (sender, eventArgs) => {
                    OnAdiDataRequested(eventArgs);
                };
                dataHandler.PreviewReceivedProcessData += (sender, eventArgs) => {
                    OnPreviewReceivedProcessData(eventArgs);
                };
                dataHandler.PreviewTransmitProcessData += (sender, eventArgs) => {
                    OnPreviewTransmitProcessData(eventArgs);
                };

                // housekeeping
                AnybusInstance = new anybus.AnybusInstance(anybus.Anybus.NewInstance(this));

                Application = new application.Application();
                Register(Application);

                ApplicationData = new applicationdata.ApplicationData();
                Register(ApplicationData);

                // hook up cross event handling from ADI object to data handler
                AdiDataReceived += (sender, eventArgs) => {
                    if (!eventArgs.Handled)
                    {
                        ApplicationData.HandleReceivedAdiProcessData(eventArgs.ReceivedDataBuffer, eventArgs.InstanceId, eventArgs.IsBigEndian);
                        eventArgs.Handled = true;
                    }
                };

                AdiDataRequested += (sender, eventArgs) => {
                    if (!eventArgs.Handled)
                    {
                        if (ApplicationData.HandleTransmitAdiProcessData(eventArgs.SendDataBuffer, eventArgs.InstanceId, eventArgs.IsBigEndian) == null)
                        {
                            eventArgs.Handled = true;
                        }
                    }
                };

                NetworkInstance = new network.NetworkInstance(network.Network.NewInstance(this));
                NetworkInstance.DataFormatRetrieved += (sender, e) => {
                    dataHandler.IsLittleEndianNetwork = e.IsLittleEndian;
                };
                NetworkInstance.ReadAdiMapped += (sender, e) => {
                    dataHandler.AddMappedReadAdi(e.Adi, e.Offset);
                };
                NetworkInstance.WriteAdiMapped += (sender, e) => {
                    dataHandler.AddMappedWriteAdi(e.Adi, e.Offset);
                };
                
                ProfinetIO = new ProfinetIO();
                Register(ProfinetIO);

                ProfibusDPV1 = new ProfibusDPV1();
                Register(ProfibusDPV1);

                CanOpen = new canopen.CanOpen();
                Register(CanOpen);

                EtherCat = new ethercat.EtherCat();
                Register(EtherCat);

                EthernetIP = new EthernetIP();
                Register(EthernetIP);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        ~Abcc()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                messageHandler?.Dispose();
                dataHandler?.Dispose();
            }
            isDisposed = true;
        }

        /// <summary>
        /// Registers a service object.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void Register(local.ILocal local)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            localHandler.Register(local);
        }

        /// <summary>
        /// Sends a command to the bridge module and waits for the response.
        /// </summary>
        /// <param name="message">message to send.</param>
        /// <returns>The received response.</returns>
        /// <exception cref="TimeoutException">if no response is received before a configured timeout (default 0).</exception>
        public message.Message SendCommandReceiveResponse(message.Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            return messageHandler.SendCommandReceiveResponse(message);
        }

        /// <summary>
        /// Enables the process data exchange with the bridge.
        /// </summary>
        public void EnableProcessDataExchange()
        {
            dataHandler.EnableProcessDataExchange();
        }

        /// <summary>
        /// Configures an ADI to be handled as if it was read mapped in the network.
        /// If no offset is provided, data is appended after the last read mapped ADI (or first data at zero).
        /// </summary>
        /// <param name="adi">ADI to treat as read mapped.</param>
        /// <param name="offset">Offset in the data image to use (optional).</param>
        public void TreatAsReadMappedAdi(applicationdata.IApplicationDataInstance adi, int? offset = null)
        {
            if (adi == null)
            {
                throw new ArgumentNullException(nameof(adi));
            }

            dataHandler.AddMappedReadAdi(adi, offset);
        }

        /// <summary>
        /// Configures an ADI to be handled as if it was write mapped in the network.
        /// If no offset is provided, data is appended after the last write mapped ADI (or first data at zero).
        /// </summary>
        /// <param name="adi">ADI to treat as write mapped.</param>
        /// <param name="offset">Offset in the data image to use (optional).</param>
        public void TreatAsWriteMappedAdi(applicationdata.IApplicationDataInstance adi, int? offset = null)
        {
            if (adi == null)
            {
                throw new ArgumentNullException(nameof(adi));
            }

            dataHandler.AddMappedWriteAdi(adi, offset);
        }

        /// <summary>
        /// Receives messages from the bridge, forwarding them to the registered local objects.
        /// </summary>
        /// <param name="cancellationToken">Controls cancellation.</param>
        public async Task ReceiveMessagesAsync(CancellationToken cancellationToken)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            await messageHandler.ReceiveMessageAsync(cancellationToken);
        }

        /// <summary>
        /// Sends process data to the bridge.
        /// Will not send anything until the communication contract has been configured.
        /// </summary>
        /// <param name="cancellationToken">Controls cancellation.</param>
        public void SendProcessData(CancellationToken cancellationToken)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (State != State.Setup)
            {
                dataHandler.SendProcessData(cancellationToken);
            }
        }

        /// <summary>
        /// Receives process data from the module.
        /// Will not receive anything until the communication contract has been configured.
        /// Blocks until data is received, the socket is closed, or the calling thread is aborted.
        /// </summary>
        /// <param name="cancellationToken">Controls cancellation.</param>
        public async Task ReceiveProcessDataAsync(CancellationToken cancellationToken)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (State != State.Setup)
            {
                await dataHandler.ReceiveProcessDataAsync(cancellationToken);
            }
        }
    } // public sealed class Abcc
} // namespace TORRELIO.Abcc.Host.abcc
