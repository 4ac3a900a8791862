/*
 * Wraps an ABCC bridge so a caller can exchange one block of received bytes and one block of
 * transmitted bytes with a fieldbus gateway. The constructor only copies settings into an
 * AbccBridgeBuilder. Start builds the bridge, settles the process data sizes and registers one
 * byte-array ADI per direction. It then fills the identity objects of the PROFINET, PROFIBUS,
 * CANopen, EtherCAT and EtherNet/IP objects, reconfigures the module only when its stored
 * configuration ID no longer matches, and enables data exchange. Incoming frames pass through the
 * receive preview handler, which queues them in a bounded queue read by TryGetReceivedProcessData
 * and raises DataReceived; outgoing frames take the latest image stored by SendProcessData. Stop
 * tears the bridge down and clears both buffers, and module state changes are mapped to
 * BridgeStatus and shown on the state LED.
 */
namespace TORRELIO.AnybusNetBridge
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Security.Cryptography;
    using Abcc.Host.application;
    using Abcc.Host.bridge;
    using Abcc.Host.enums;
    using Abcc.Host.events;
    using Abcc.Host.applicationdata;
    using Abcc.Host.message;

    /// <summary>
    /// A bridge for communicating with a gateway through an industrial fieldbus in a very simple way.
    /// Designed to be easy to configure and use, providing data receiving and sending at a regular interval.
    /// The reception can either be triggered at a given interval or pooled manually if more control is required.
    /// </summary>
    internal sealed class DataStreamer : IDataStreamerBridge, IBridgeBase, IDisposable
    {
        /// <summary>
        /// ADI index of the byte-array instance that holds process data coming from the network;
        /// used only when Start creates that instance.
        /// </summary>
        private const ushort ReceiveAdiIndex = 0x100;
        /// <summary>
        /// ADI index of the byte-array instance that holds process data going to the network.
        /// </summary>
        private const ushort TransmitAdiIndex = 0x200;

        /// <summary>
        /// Holds every connection setting copied in by the constructor; Start builds a new
        /// AbccBridge from it each time, so a stopped streamer can be started again with the same
        /// settings.
        /// </summary>
        private readonly AbccBridgeBuilder abccBridgeBuilder;
        /// <summary>
        /// Null while stopped; Start refuses to run while it is set, and Stop disposes and clears
        /// it.
        /// </summary>
        private AbccBridge abccBridge;

        /// <summary>
        /// Applied by Start as the trigger condition of the IO data instance.
        /// </summary>
        private readonly byte dataReceiveFilterDivisor;

        private BridgeStatus bridgeStatus;
        /// <summary>
        /// Both sizes start at zero and are set by Start from the module and any
        /// ProcessDataSizeRequest handler; SendProcessData checks lengths against the transmit
        /// size.
        /// </summary>
        private int receiveProcessDataSize;
        private int transmitProcessDataSize;

        private ApplicationDataInstance<byte> receiveProcessData;
        private ApplicationDataInstance<byte> transmitProcessData;

        /// <summary>
        /// Bounded buffer of received frames as (data, sequence number, is-new flag). Start and
        /// Stop replace the instance, so every access goes through lockForReceivedProcessDataQueue,
        /// which also keeps an enqueue together with its trimming.
        /// </summary>
        private volatile ConcurrentQueue<Tuple<IList<byte>, int, bool>> receivedProcessDataQueue;
        /// <summary>
        /// Upper limit on queued frames, at least one, as the constructor enforces; the oldest
        /// frames are dropped first.
        /// </summary>
        private int maxReceiveProcessDataQueueCount;
        private object lockForReceivedProcessDataQueue;

        /// <summary>
        /// Full transmit image handed to the module on each transmit preview. It is null until a
        /// full image is sent after Start, and Start and Stop reset it to null; partial updates
        /// write into this same array under lockForLatestprocessDataToTransmit.
        /// </summary>
        private volatile byte[] latestProcessDataToTransmit;
        private object lockForLatestprocessDataToTransmit;

        /// <summary>
        /// When set, each SendProcessData call also posts the stored image out of band.
        /// </summary>
        private bool sendProcessDataImmediately;
        /// <summary>
        /// When set, frames are queued and DataReceived is raised only for frames whose bytes
        /// differ from the previous frame.
        /// </summary>
        private bool raiseDataReceivedOnChangedOnly;

        /// <summary>
        /// Last frame seen in change-only mode; it is resized to the receive size on demand and
        /// then starts as all zeros.
        /// </summary>
        private IList<byte> lastProcessDataReceived = new List<byte>();

        private bool isDisposed;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="DataStreamer"/> class.
        /// </summary>
        /// <param name="bridgeBuilder">An instance of the streamer bridge builder containing additional builder parameters.</param>
        internal DataStreamer(DataStreamerBridgeBuilder bridgeBuilder)
        {
            // These argument checks run before the try block, so a bad builder throws without any
            // disposal.
            if (bridgeBuilder == null)
            {
                throw new ArgumentNullException(nameof(bridgeBuilder));
            }

            if (bridgeBuilder.BridgeMessageAcknowledgmentTimeout < 0)
            {
                throw new ArgumentException("Invalid bridge message acknowledgment timeout.");
            }

            if (bridgeBuilder.MaxReceiveProcessDataQueueCount <= 0)
            {
                throw new ArgumentException("The receive process data queue must be able to contain at least one entry.");
            }

            try
            {
                this.dataReceiveFilterDivisor = bridgeBuilder.DataReceiveFilterDivisor;

                this.bridgeStatus = BridgeStatus.Disconnected;

                this.abccBridgeBuilder = new AbccBridgeBuilder();
                this.abccBridgeBuilder.RemoteAddress = bridgeBuilder.BridgeAddress;
                this.abccBridgeBuilder.BridgeCommandChannelRemotePort = bridgeBuilder.ConnectionPort;
                this.abccBridgeBuilder.AbccMessageChannelRemotePort = bridgeBuilder.MessagePort;
                this.abccBridgeBuilder.AbccProcessDataChannelLocalPort = bridgeBuilder.LocalDataPort;
                this.abccBridgeBuilder.AbccProcessDataChannelRemotePort = bridgeBuilder.RemoteDataPort;
                // The heartbeat timeout allows two heartbeat intervals plus one acknowledgment
                // timeout; for example an interval of 1000 and a timeout of 500 give 2500.
                this.abccBridgeBuilder.BridgeHeartbeatTimeout = (2 * bridgeBuilder.HeartbeatInterval) + bridgeBuilder.BridgeMessageAcknowledgmentTimeout;
                this.abccBridgeBuilder.HeartbeatInterval = bridgeBuilder.HeartbeatInterval;
                this.abccBridgeBuilder.AbccSendProcessDataInterval = bridgeBuilder.DataSendInterval;
                this.abccBridgeBuilder.BridgeMessageResponseTimeout = bridgeBuilder.BridgeMessageAcknowledgmentTimeout;

                // Maps this layer's protocol enum onto the communication layer's enum; any other
                // value aborts construction through the catch below.
                switch (bridgeBuilder.ProcessDataTransferProtocol)
                {
                    case ProcessDataTransferProtocol.Udp:
                        this.abccBridgeBuilder.AbccProcessDataTransferProtocol = Communication.IODataChannelTransferProtocol.Udp;
                        break;
                    case ProcessDataTransferProtocol.Tcp:
                        this.abccBridgeBuilder.AbccProcessDataTransferProtocol = Communication.IODataChannelTransferProtocol.Tcp;
                        break;
                    default:
                        throw new InvalidOperationException($"Unsupported transfer protocol {bridgeBuilder.ProcessDataTransferProtocol}.");
                }

                this.receiveProcessDataSize = 0;
                this.transmitProcessDataSize = 0;

                // The queue stays null until Start creates it, so TryGetReceivedProcessData needs
                // a prior Start.
                this.receivedProcessDataQueue = null;
                this.lockForReceivedProcessDataQueue = new object();
                this.maxReceiveProcessDataQueueCount = bridgeBuilder.MaxReceiveProcessDataQueueCount;

                this.latestProcessDataToTransmit = null;
                this.lockForLatestprocessDataToTransmit = new object();

                this.sendProcessDataImmediately = bridgeBuilder.SendProcessDataImmediately;
                this.raiseDataReceivedOnChangedOnly = bridgeBuilder.RaiseDataReceivedOnChanged;

            }
            catch (Exception)
            {
                // Disposing here runs Stop with no bridge built, which only assigns Disconnected;
                // that already is the status, so no event is raised before the exception is
                // rethrown.
                this.Dispose();
                throw;
            }
        }
        #endregion

        #region Destructor
        //// Use C# destructor syntax for finalization code.
        //// This destructor will run only if the Dispose method
        //// does not get called.
        ~DataStreamer()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            this.Dispose(false);
        }
        #endregion

        #region IDisposable members
        /// <summary>
        /// Stops the bridge and releases its resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) stops the bridge while the object is still marked live, because Stop
            // throws ObjectDisposedException once isDisposed is set.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit path calls Stop; the finalizer path and any repeated Dispose call just
        /// set the flag, so calling Dispose again does nothing more.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && !this.isDisposed)
            {
                this.Stop();
            }

            this.isDisposed = true;
        }
        #endregion

        #region IDataStreamerBridge members

        #region Data Members

        public int ConnectionPort { get; private set; }

        public int MessagePort { get; private set; }

        public int RemoteDataPort { get; private set; }

        public int LocalDataPort { get; private set; }

        public BridgeStatus BridgeStatus
        {
            get
            {
                return this.bridgeStatus;
            }

            private set
            {
                // BridgeStatusChanged is raised only on an actual change, carrying the new and old
                // values; assigning the current status does nothing.
                if (this.bridgeStatus != value)
                {
                    BridgeStatus oldStatus = this.bridgeStatus;
                    this.bridgeStatus = value;
                    this.OnBridgeStatusChanged(new BridgeStatusChangedEventArgs(value, oldStatus));
                }
            }
        }

        /// <summary>
        /// Set by Start by comparing the data format reported by the network instance with the
        /// little-endian constant.
        /// </summary>
        private bool FieldbusIsLittleEndian { get; set; }

        #endregion
        #region Events
        /// <summary>
        /// Raised by Start with the sizes currently configured on the module; handlers may change
        /// the two sizes in the arguments to request a different layout.
        /// </summary>
        public event EventHandler<ProcessDataSizesEventArgs> ProcessDataSizeRequest;
        private void OnProcessDataSizeRequest(ProcessDataSizesEventArgs e)
        {
            this.ProcessDataSizeRequest?.Invoke(this, e);
        }

        public event EventHandler<BridgeStatusChangedEventArgs> BridgeStatusChanged;
        private void OnBridgeStatusChanged(BridgeStatusChangedEventArgs e)
        {
            // Subscribers are notified before the state LED is updated.
            EventHandler<BridgeStatusChangedEventArgs> eventHandler = this.BridgeStatusChanged;
            eventHandler?.Invoke(this, e);

            try
            {
                try
                {
                    // Each status except Disconnected sets a green LED with a status-specific
                    // blink pattern; Disconnected leaves the LED untouched, so this method needs
                    // no bridge for that status.
                    switch (e.NewStatus)
                    {
                        case BridgeStatus.Connected:
                            this.abccBridge.StateLedInstance.SetLedColor(Communication.LedColor.Green);
                            this.abccBridge.StateLedInstance.SetLedFrequency(Communication.LedFrequency.Blinking);
                            break;

                        case BridgeStatus.PreOperational:
                            this.abccBridge.StateLedInstance.SetLedColor(Communication.LedColor.Green);
                            this.abccBridge.StateLedInstance.SetLedFrequency(Communication.LedFrequency.SlowBlinking);
                            break;

                        case BridgeStatus.Operational:
                            this.abccBridge.StateLedInstance.SetLedColor(Communication.LedColor.Green);
                            this.abccBridge.StateLedInstance.SetLedFrequency(Communication.LedFrequency.Solid);
                            break;

                        case BridgeStatus.Error:
                            this.abccBridge.StateLedInstance.SetLedColor(Communication.LedColor.Green);
                            this.abccBridge.StateLedInstance.SetLedFrequency(Communication.LedFrequency.Blinking);
                            break;

                        case BridgeStatus.Disconnected:
                            break;
                    }
                }
                catch (SocketException exception)
                {
                    // Socket and error-response failures are wrapped in this layer's exception
                    // types before the outer catch reports them.
                    throw new BridgeCommunicationException("There was a problem connecting to the bridge.", exception);
                }
                catch (ErrorResponseException exception)
                {
                    throw new FieldbusCommunicationException("There was a problem communicating with the bridge.", exception);
                }
            }
            catch (Exception exception)
            {
                // Any failure, wrapped or not, is reported through CommunicationException instead
                // of being thrown to whoever changed the status. Setting Disconnected then
                // re-enters this method; that case skips the LED, so the recursion stops after one
                // level, and the setter raises nothing if the status already is Disconnected.
                this.OnCommunicationException(new ExceptionEventArgs<Exception>(exception));
                this.BridgeStatus = BridgeStatus.Disconnected;
            }
        }

        public event EventHandler<HeartbeatAcknowledgedEventArgs> HeartbeatAcknowledged;
        private void OnHeartbeatAcknowledged(HeartbeatAcknowledgedEventArgs e)
        {
            EventHandler<HeartbeatAcknowledgedEventArgs> eventHandler = this.HeartbeatAcknowledged;
            eventHandler?.Invoke(this, e);
        }

        public event EventHandler<ExceptionEventArgs<Exception>> CommunicationException;
        private void OnCommunicationException(ExceptionEventArgs<Exception> e)
        {
            EventHandler<ExceptionEventArgs<Exception>> eventHandler = this.CommunicationException;
            eventHandler?.Invoke(this, e);
        }

        public event EventHandler<ResetEventArgs> NetworkResetReceived;
        private void OnNetworkResetReceived(ResetEventArgs e)
        {
            this.NetworkResetReceived?.Invoke(this, e);
        }

        public event EventHandler<ResetRequestEventArgs> NetworkResetRequestReceived;
        private void OnNetworkResetRequestReceived(ResetRequestEventArgs e)
        {
            this.NetworkResetRequestReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Raised from the receive preview with the same tuple that was queued, after the queue
        /// lock has been released.
        /// </summary>
        public event EventHandler<Tuple<IList<byte>, int, bool>> DataReceived;
        #endregion

        #region Methods
        #region IBridgeBase operations
        /// <summary>
        /// Starts the bridge.
        /// </summary>
        public void Start()
        {
            // Start needs a live object and no current bridge; Stop sets the bridge back to null,
            // so the streamer can be restarted.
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
                // A fresh queue and a cleared transmit image keep frames and images from an
                // earlier run out of this one.
                lock (this.lockForReceivedProcessDataQueue)
                {
                    this.receivedProcessDataQueue = new ConcurrentQueue<Tuple<IList<byte>, int, bool>>();
                }

                lock (this.lockForLatestprocessDataToTransmit)
                {
                    this.latestProcessDataToTransmit = null;
                }

                // From here on a failure leaves a bridge to clean up; the catch below calls Stop,
                // which disposes it.
                this.abccBridge = this.abccBridgeBuilder.Build();

                this.abccBridge.HeartbeatAcknowledged += this.AbccBridge_HeartbeatAcknowledged;
                this.abccBridge.CommunicationError += this.AbccBridge_CommunicationError;

                // Applies the builder's receive filter divisor as the IO data trigger condition
                // before any data exchange is enabled.
                this.abccBridge.AbccIODataInstance.SetTriggerCondition(this.dataReceiveFilterDivisor);

                // The mounted module's state and its configured sizes decide whether the stored
                // configuration can be kept.
                TORRELIO.Abcc.Host.enums.State currentState = TORRELIO.Abcc.Host.enums.State.GetById((int)this.abccBridge.BridgeObject.GetMountedModuleState());
                this.receiveProcessDataSize = this.abccBridge.BridgeObject.GetConfiguredReadProcessDataSize();
                this.transmitProcessDataSize = this.abccBridge.BridgeObject.GetConfiguredWriteProcessDataSize();

                // Reconfiguration is skipped only when the module is Idle, WaitProcess or
                // ProcessActive and its stored configuration ID equals the hash of this assembly
                // version and the current sizes; any other state, or a changed size or version,
                // forces it.
                bool reconfigurationRequired = true;
                if (currentState == TORRELIO.Abcc.Host.enums.State.Idle || currentState == TORRELIO.Abcc.Host.enums.State.WaitProcess || currentState == TORRELIO.Abcc.Host.enums.State.ProcessActive)
                {
                    IList<byte> configurationId = this.abccBridge.BridgeObject.GetConfigurationId();
                    // A null ID is compared as an empty sequence, which never equals the 32-byte
                    // hash, so it forces reconfiguration.
                    if ((configurationId ?? new byte[0]).SequenceEqual(this.GenerateConfigurationId(this.receiveProcessDataSize, this.transmitProcessDataSize)))
                    {
                        reconfigurationRequired = false;
                    }
                }

                ProcessDataSizesEventArgs processDataSizesEventArgs = new ProcessDataSizesEventArgs
                {
                    ReceiveProcessDataSize = this.receiveProcessDataSize,
                    TransmitProcessDataSize = this.transmitProcessDataSize,
                };

                // Handlers see the module's current sizes and may replace them; only a size that
                // differs is written back to the module.
                this.OnProcessDataSizeRequest(processDataSizesEventArgs);
                if ((this.receiveProcessDataSize != processDataSizesEventArgs.ReceiveProcessDataSize) ||
                    (this.transmitProcessDataSize != processDataSizesEventArgs.TransmitProcessDataSize))
                {
                    // The requested sizes are converted to a uint16, so sizes outside its range raise an exception.
                    if (this.receiveProcessDataSize != processDataSizesEventArgs.ReceiveProcessDataSize)
                    {
                        this.receiveProcessDataSize = processDataSizesEventArgs.ReceiveProcessDataSize;
                        this.abccBridge.BridgeObject.SetConfiguredReadProcessDataSize(Convert.ToUInt16(this.receiveProcessDataSize));
                    }

                    if (this.transmitProcessDataSize != processDataSizesEventArgs.TransmitProcessDataSize)
                    {
                        this.transmitProcessDataSize = processDataSizesEventArgs.TransmitProcessDataSize;
                        this.abccBridge.BridgeObject.SetConfiguredWriteProcessDataSize(Convert.ToUInt16(this.transmitProcessDataSize));
                    }

                    // Any size change invalidates the stored configuration, even when the ID check
                    // above matched.
                    reconfigurationRequired = true;
                }

                // The IO data instance gets the final sizes, whether they came from the module or
                // from a handler.
                this.abccBridge.AbccIODataInstance.SetReadProcessDataSize((ushort)this.receiveProcessDataSize);
                this.abccBridge.AbccIODataInstance.SetWriteProcessDataSize((ushort)this.transmitProcessDataSize);

                // Passes the reconfiguration decision made above to the connection step.
                this.abccBridge.ConnectToAbcc(reconfigurationRequired);

                // Subscribed only after connecting, when Abcc is in use; Stop guards its
                // unsubscribe for a bridge that never reached this point.
                this.abccBridge.Abcc.StateChanged += this.AbccBridge_Abcc_StateChanged;

                this.FieldbusIsLittleEndian = TORRELIO.Abcc.Host.network.NetworkInstance.LittleEndianDataFormat == this.abccBridge.Abcc.NetworkInstance.GetDataFormat();

                // From here the two preview handlers carry all process data between the module and
                // this class.
                this.abccBridge.Abcc.PreviewReceivedProcessData += this.Abcc_PreviewReceivedProcessData;
                this.abccBridge.Abcc.PreviewTransmitProcessData += this.Abcc_PreviewTransmitProcessData;

                // A size of zero means no receive ADI at all; otherwise one byte-array ADI of that
                // many elements is created. Convert.ToByte throws OverflowException above 255, so
                // a size the module accepted as a uint16 but larger than 255 ends in the catch
                // below.
                if (this.receiveProcessDataSize == 0)
                {
                    this.receiveProcessData = null;
                }
                else
                {
                    this.receiveProcessData = ApplicationDataFactory.NewUnsignedByteInstance(
                        ReceiveAdiIndex,
                        Convert.ToByte(this.receiveProcessDataSize),
                        Properties.Resources.AdiName_DataStreamer_Data_PlcToIt,
                        false);
                    // Both handlers are attached before the ADI is registered with the application
                    // data.
                    this.receiveProcessData.ValueChanged += this.ReceiveProcessData_ValueChanged;
                    this.receiveProcessData.ValueValidationRequested += this.ReceiveProcessData_ValueValidationRequested;
                    this.abccBridge.Abcc.ApplicationData.Register(this.receiveProcessData);

                    // A new configuration maps the ADI into the read area; a kept configuration
                    // only declares the ADI as read-mapped, matching the layout the module already
                    // stores.
                    if (reconfigurationRequired)
                    {
                        this.abccBridge.Abcc.NetworkInstance.MapAdiReadArea(this.receiveProcessData);
                    }
                    else
                    {
                        this.abccBridge.Abcc.TreatAsReadMappedAdi(this.receiveProcessData);
                    }
                }

                // The transmit direction is handled the same way, with the same 255-element limit
                // and the write area instead of the read area.
                if (this.transmitProcessDataSize == 0)
                {
                    this.transmitProcessData = null;
                }
                else
                {
                    this.transmitProcessData = ApplicationDataFactory.NewUnsignedByteInstance(
                        TransmitAdiIndex,
                        Convert.ToByte(this.transmitProcessDataSize),
                        Properties.Resources.AdiName_DataStreamer_Data_ItToPlc,
                        true);
                    this.transmitProcessData.ValueRead += this.TransmitProcessData_ValueRead;
                    this.abccBridge.Abcc.ApplicationData.Register(this.transmitProcessData);

                    if (reconfigurationRequired)
                    {
                        this.abccBridge.Abcc.NetworkInstance.MapAdiWriteArea(this.transmitProcessData);
                    }
                    else
                    {
                        this.abccBridge.Abcc.TreatAsWriteMappedAdi(this.transmitProcessData);
                    }
                }

                // Virtual attributes are gathered first from the application data, then from each
                // network object after its first instance has been filled in, so they carry the
                // identity values set here.
                IEnumerable<Abcc.Host.local.VirtualAttribute> localVirtualAttributes = this.abccBridge.Abcc.ApplicationData.GetVirtualAttributes();
                TORRELIO.AnybusNetBridge.Communication.FirmwareVersion firmwareVersion = this.abccBridge.BridgeObject.GetFirmwareVersion();
                ushort hardwareRevision = this.abccBridge.BridgeObject.GetHardwareRevision();
                // Serial number, hardware revision and firmware version are read from the bridge
                // once and reused for every network's identity data.
                uint serialNumber = this.abccBridge.BridgeObject.GetSerialNumber();

                this.abccBridge.Abcc.Application.FirstInstance.SerialNumber = serialNumber;
                this.abccBridge.Abcc.Application.FirstInstance.HardwareConfigurableAddress = Properties.Settings.Default.ApplicationObjectAddressIsHardwareConfigurable;
                this.abccBridge.Abcc.Application.ResetCommandReceived += this.AbccApplication_ResetCommandReceived;
                this.abccBridge.Abcc.Application.ResetRequestCommandReceived += this.AbccApplication_ResetRequestCommandReceived;
                localVirtualAttributes = localVirtualAttributes.Concat(this.abccBridge.Abcc.Application.GetVirtualAttributes());

                this.abccBridge.Abcc.ProfinetIO.FirstInstance.DeviceId = Properties.Settings.Default.ProfinetObjectDeviceId;
                this.abccBridge.Abcc.ProfinetIO.FirstInstance.StationType = Properties.Settings.Default.ProfinetObjectStationType;
                this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMOrderId = Properties.Settings.Default.ProfinetObjectIMOrderId;
                // Formats the serial as eight uppercase hex digits; for example 0x1A2B becomes
                // 00001A2B.
                this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMSerialNumber = serialNumber.ToString("X8");
                this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMHardwareRevision = hardwareRevision;
                // Software revision combines a configured revision type with the firmware major,
                // minor and build numbers.
                this.abccBridge.Abcc.ProfinetIO.FirstInstance.IMSoftwareRevision = Tuple.Create(Properties.Settings.Default.ProfinetObjectSoftwareRevisionType, firmwareVersion.Major, firmwareVersion.Minor, firmwareVersion.Build);
                this.abccBridge.Abcc.ProfinetIO.FirstInstance.SystemDescription = Properties.Settings.Default.ProfinetObjectSystemDescription;
                localVirtualAttributes = localVirtualAttributes.Concat(this.abccBridge.Abcc.ProfinetIO.GetVirtualAttributes());

                this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.PnoIdentNumber = Properties.Settings.Default.ProfibusObjectPnoIdentNumber;
                this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.OrderId = Properties.Settings.Default.ProfibusObjectOrderId;
                this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.SerialNumber = serialNumber.ToString("X8");
                this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.HardwareRevision = hardwareRevision;
                this.abccBridge.Abcc.ProfibusDPV1.FirstInstance.SoftwareRevision = Tuple.Create(Properties.Settings.Default.ProfibusObjectSoftwareRevisionType, firmwareVersion.Major, firmwareVersion.Minor, firmwareVersion.Build);
                localVirtualAttributes = localVirtualAttributes.Concat(this.abccBridge.Abcc.ProfibusDPV1.GetVirtualAttributes());

                this.abccBridge.Abcc.CanOpen.FirstInstance.ProductCode = Properties.Settings.Default.CanOpenObjectProductCode;
                this.abccBridge.Abcc.CanOpen.FirstInstance.MajorRevision = firmwareVersion.Major;
                this.abccBridge.Abcc.CanOpen.FirstInstance.MinorRevision = firmwareVersion.Minor;
                this.abccBridge.Abcc.CanOpen.FirstInstance.SerialNumber = serialNumber;
                this.abccBridge.Abcc.CanOpen.FirstInstance.ManufacturerDeviceName = Properties.Settings.Default.CanOpenObjectManufacturerDeviceName;
                this.abccBridge.Abcc.CanOpen.FirstInstance.ManufacturerHardwareVersion = hardwareRevision.ToString();
                // The format string from settings receives major, minor and build as arguments 0,
                // 1 and 2.
                this.abccBridge.Abcc.CanOpen.FirstInstance.ManufacturerSoftwareVersion = string.Format(Properties.Settings.Default.CanOpenObjectManufacturerSoftwareVersion_Format, firmwareVersion.Major, firmwareVersion.Minor, firmwareVersion.Build);
                localVirtualAttributes = localVirtualAttributes.Concat(this.abccBridge.Abcc.CanOpen.GetVirtualAttributes());

                this.abccBridge.Abcc.EtherCat.FirstInstance.VendorId = Properties.Settings.Default.EtherCatObjectVendorId;
                this.abccBridge.Abcc.EtherCat.FirstInstance.ProductCode = Properties.Settings.Default.EtherCatObjectProductCode;
                this.abccBridge.Abcc.EtherCat.FirstInstance.RevisionHighWord = firmwareVersion.Major;
                this.abccBridge.Abcc.EtherCat.FirstInstance.RevisionLowWord = firmwareVersion.Minor;
                this.abccBridge.Abcc.EtherCat.FirstInstance.SerialNumber = serialNumber;
                this.abccBridge.Abcc.EtherCat.FirstInstance.ManufacturerDeviceName = Properties.Settings.Default.EtherCatObjectManufacturerDeviceName;
                this.abccBridge.Abcc.EtherCat.FirstInstance.ManufacturerHardwareVersion = hardwareRevision.ToString();
                this.abccBridge.Abcc.EtherCat.FirstInstance.ManufacturerSoftwareVersion = string.Format(Properties.Settings.Default.EtherCatObjectManufacturerSoftwareVersion_Format, firmwareVersion.Major, firmwareVersion.Minor, firmwareVersion.Build);
                localVirtualAttributes = localVirtualAttributes.Concat(this.abccBridge.Abcc.EtherCat.GetVirtualAttributes());

                this.abccBridge.Abcc.EthernetIP.FirstInstance.DeviceType = Properties.Settings.Default.EtherNetIpDeviceType;
                this.abccBridge.Abcc.EthernetIP.FirstInstance.ProductCode = Properties.Settings.Default.EtherNetIpProduceCode;
                // The EtherNet/IP revision takes only the firmware major and minor numbers.
                this.abccBridge.Abcc.EthernetIP.FirstInstance.Revision = Tuple.Create(firmwareVersion.Major, firmwareVersion.Minor);
                this.abccBridge.Abcc.EthernetIP.FirstInstance.SerialNumber = serialNumber;
                this.abccBridge.Abcc.EthernetIP.FirstInstance.ProductName = Properties.Settings.Default.EtherNetIpProductName;
                this.abccBridge.Abcc.EthernetIP.FirstInstance.IgnoreSequenceCountCheck = true;
                localVirtualAttributes = localVirtualAttributes.Concat(this.abccBridge.Abcc.EthernetIP.GetVirtualAttributes());

                // Only a reconfiguration writes the attributes, then the new configuration ID, and
                // last sets setup complete; storing the ID lets a later Start with the same
                // version and sizes skip all of this.
                if (reconfigurationRequired)
                {
                    // Write calculated VAs to AnybusCC. Note: The write is made via AbccMessageChannel since we don't have
                    // the AbccMessageChannel wrapper "SetVirtualAttributes(List<VirtualAttributes>)".
                    byte[] buffer = localVirtualAttributes.SelectMany(item => item.ToBytes()).ToArray();
                    // The buffer joins the ToBytes output of every attribute in the order they
                    // were gathered above.
                    this.abccBridge.AbccMessageInstance.SetVirtualAttributes(buffer);

                    // Write the configuration identifier to AnybusCC.
                    this.abccBridge.BridgeObject.SetConfigurationId(this.GenerateConfigurationId(this.receiveProcessDataSize, this.transmitProcessDataSize));

                    // VA setup completed
                    this.abccBridge.Abcc.AnybusInstance.SetSetupComplete(true);
                }
                else
                {
                    // If no setup is required, we can set the "SendAndReceiveProcessData" flag
                    // immediately.
                    this.abccBridge.SendAndReceiveProcessData = true;
                }

                // Exchange is enabled only after sizes, ADIs and identity data are in place; the
                // preview handlers still cancel frames while SendAndReceiveProcessData is false.
                this.abccBridge.EnableProcessDataExchange();

                // The initial status is derived from the module state at this point; later changes
                // arrive through the StateChanged handler.
                this.BridgeStatus = this.ConvertAbccStateToBridgeStatus(this.abccBridge.Abcc.State);
            }
            catch (Exception exception)
            {
                // Stop disposes any bridge built so far and clears the buffers, so Start can be
                // tried again; socket and error-response failures are then wrapped as elsewhere in
                // this class, and any other exception is rethrown unchanged.
                this.Stop();

                if (exception is SocketException)
                {
                    throw new BridgeCommunicationException("There was a problem connecting to the bridge.", exception);
                }

                if (exception is ErrorResponseException)
                {
                    throw new FieldbusCommunicationException("There was a problem communicating with the bridge.", exception);
                }

                throw;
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

            // Disconnected is assigned first, while the bridge is still set; that status does no
            // LED work and raises nothing when already current, so Stop also works when no bridge
            // exists.
            this.BridgeStatus = BridgeStatus.Disconnected;

            if (this.abccBridge != null)
            {
                // The bridge is disposed before its handlers are removed; removing StateChanged
                // goes through Abcc, which throws InvalidOperationException when the bridge never
                // reached it, so that case is ignored.
                this.abccBridge.Dispose();
                try { this.abccBridge.Abcc.StateChanged -= this.AbccBridge_Abcc_StateChanged; } catch (InvalidOperationException) { /* the bridge never reached its ABCC */ }
                this.abccBridge.CommunicationError -= this.AbccBridge_CommunicationError;
                // Clearing the field lets Start run again; the fresh queue and null image keep
                // this run's data out of the next one and require a full SendProcessData before
                // partial updates.
                this.abccBridge = null;
                lock (this.lockForReceivedProcessDataQueue)
                {
                    this.receivedProcessDataQueue = new ConcurrentQueue<Tuple<IList<byte>, int, bool>>();
                }

                lock (this.lockForLatestprocessDataToTransmit)
                {
                    this.latestProcessDataToTransmit = null;
                }
            }
        }

        /// <summary>
        /// Requests the host to reset the network interface.
        /// </summary>
        public void Reset()
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            // Requires a started bridge; the reset goes to the mounted module, and communication
            // failures are wrapped as in Start.
            if (this.abccBridge == null)
            {
                throw new InvalidOperationException("The bridge must be started.");
            }

            try
            {
                this.abccBridge.BridgeObject.ResetMountedModule();
            }
            catch (SocketException exception)
            {
                throw new BridgeCommunicationException("There was a problem connecting to the bridge.", exception);
            }
            catch (ErrorResponseException exception)
            {
                throw new FieldbusCommunicationException("There was a problem communicating with the bridge.", exception);
            }
        }
        #endregion

        #region Reception
        /// <summary>
        /// Gets a process data received on the network gateway.
        /// </summary>
        /// <param name="processData">The process data received.</param>
        /// <param name="sequenceNumber">The sequence number of the process data.</param>
        /// <param name="isNewData">Indicates whether this is part of a new set of process data.</param>
        /// <returns>Returns a value indicating whether process data was available in the queue.</returns>
        public bool TryGetReceivedProcessData(out IList<byte> processData, out int sequenceNumber, out bool isNewData)
        {
            bool wasDataAvailable;
            Tuple<IList<byte>, int, bool> receivedProcessData;

            // The lock keeps the dequeue from racing with Start or Stop replacing the queue and
            // with the trimming in the receive handler.
            lock (this.lockForReceivedProcessDataQueue)
            {
                wasDataAvailable = this.receivedProcessDataQueue.TryDequeue(out receivedProcessData);
            }

            // Frames come out oldest first; on an empty queue every output gets its default value
            // and false is returned.
            if (wasDataAvailable)
            {
                processData = receivedProcessData.Item1;
                sequenceNumber = receivedProcessData.Item2;
                isNewData = receivedProcessData.Item3;
                return true;
            }

            processData = null;
            sequenceNumber = default(int);
            isNewData = default(bool);
            return false;
        }
        #endregion
        #region Transmission
        /// <summary>
        /// Updates the process data to transmit to the network host as the input image of the network gateway.
        /// </summary>
        /// <param name="processDataToTransmit">The process data to transmit.</param>
        public void SendProcessData(IList<byte> processDataToTransmit)
        {
            if (processDataToTransmit == null)
            {
                throw new ArgumentNullException(nameof(processDataToTransmit));
            }

            // Only an image of exactly the transmit size is accepted; it is stored as a full
            // replacement through the offset overload with offset zero.
            if (processDataToTransmit.Count != this.transmitProcessDataSize)
            {
                throw new ArgumentException($"Expected {this.transmitProcessDataSize} bytes; received {processDataToTransmit.Count} bytes.", nameof(processDataToTransmit));
            }

            this.SendProcessData(processDataToTransmit, 0);
        }

        /// <summary>
        /// Updates the process data to transmit to the network host as the input image of the network gateway.
        /// </summary>
        /// <param name="updatedProcessData">The process data to transmit.</param>
        /// <param name="offset">The offset within the transmit image.</param>
        public void SendProcessData(IList<byte> updatedProcessData, int offset)
        {
            if (updatedProcessData == null)
            {
                throw new ArgumentNullException(nameof(updatedProcessData));
            }

            if (offset < 0)
            {
                throw new ArgumentException("Offset must be non-negative.", nameof(offset));
            }

            // The slice must lie inside the image; for example with an 8-byte image, offset 6 with
            // 2 bytes passes, but offset 6 with 3 bytes throws.
            if (offset + updatedProcessData.Count > this.transmitProcessDataSize)
            {
                throw new ArgumentException(
                    $"The offset {offset} and the process data length {updatedProcessData.Count} " +
                    $"must not exceed {this.transmitProcessDataSize} bytes.");
            }

            // If we have data for the full transmit process data image, just replace it with the new data.
            // Otherwise, ensure that an existing data image is available and replace the data in the underlying array.
            if (offset == 0 && updatedProcessData.Count == this.transmitProcessDataSize)
            {
                // A full image is copied into a new array, so later changes to the caller's list
                // do not change what is sent, and only the array swap happens under the lock.
                var processDataToTransmit = updatedProcessData.ToArray();
                lock (this.lockForLatestprocessDataToTransmit)
                {
                    this.latestProcessDataToTransmit = processDataToTransmit;
                }
            }
            else
            {
                lock (this.lockForLatestprocessDataToTransmit)
                {
                    // A partial update needs an image to patch; after Start or Stop the image is
                    // null, so a full send must come first.
                    if (this.latestProcessDataToTransmit == null)
                    {
                        throw new InvalidOperationException("Cannot update part of the process data to send before first sending a full set of process data at least once.");
                    }

                    // Copies the whole list into the stored array starting at offset; the transmit
                    // preview may already have handed this same array to the module, so the change
                    // applies in place.
                    updatedProcessData.CopyTo(this.latestProcessDataToTransmit, offset);
                }
            }

            // Depending on configuration, it may be needed to trigger the transmission of the new
            // process data out-of-band, since the Anybus will otherwise typically wait until the
            // next interval before sending new data.
            if (this.sendProcessDataImmediately)
            {
                this.abccBridge.PostProcessDataOutOfBand();
            }
        }
        #endregion
        #endregion

        #endregion
        #region Helper methods
        /// <summary>
        /// Re-raises the library heartbeat acknowledgment as this layer's event with the same send
        /// and elapsed times.
        /// </summary>
        private void AbccBridge_HeartbeatAcknowledged(object sender, Abcc.Host.bridge.HeartbeatAcknowledgedEventArgs e)
        {
            this.OnHeartbeatAcknowledged(new HeartbeatAcknowledgedEventArgs(e.SendTime, e.ElapsedTime));
        }

        /// <summary>
        /// Reports the bridge error through CommunicationException and then marks the status
        /// Disconnected; disposing the bridge is left to Stop.
        /// </summary>
        private void AbccBridge_CommunicationError(object sender, Common.ExceptionEventArgs e)
        {
            if (sender == null)
            {
                throw new ArgumentNullException(nameof(sender));
            }

            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            this.OnCommunicationException(new ExceptionEventArgs<Exception>(e.Exception));
            this.BridgeStatus = BridgeStatus.Disconnected;
        }

        /// <summary>
        /// Each module state change is mapped to a BridgeStatus; the setter raises an event and
        /// updates the LED only when the mapped status differs.
        /// </summary>
        private void AbccBridge_Abcc_StateChanged(object sender, Abcc.Host.abcc.AbccStateChangedEventArgs e)
        {
            this.BridgeStatus = this.ConvertAbccStateToBridgeStatus(e.CurrentState);
        }

        /// <summary>
        /// Translates the library reset command into this layer's event, keeping only the reset
        /// type.
        /// </summary>
        private void AbccApplication_ResetCommandReceived(object sender, Abcc.Host.application.ResetEventArgs e)
        {
            ResetType resetType = e.TypeOfReset;
            this.OnNetworkResetReceived(new ResetEventArgs { TypeOfReset = resetType });
        }

        /// <summary>
        /// Translates the library reset request into this layer's event, keeping only the reset
        /// type.
        /// </summary>
        private void AbccApplication_ResetRequestCommandReceived(object sender, Abcc.Host.application.ResetRequestEventArgs e)
        {
            ResetType resetType = e.TypeOfReset;
            this.OnNetworkResetRequestReceived(new ResetRequestEventArgs { TypeOfReset = resetType });
        }

        /// <summary>
        /// Every validation request for the receive ADI is answered with InvalidState, so no value
        /// written to it through the ADI path is accepted.
        /// </summary>
        private void ReceiveProcessData_ValueValidationRequested(object sender, ApplicationDataValidationEventArgs<byte> e)
        {
            e.ErrorCode = ErrorCode.InvalidState;
        }

        private void ReceiveProcessData_ValueChanged(object sender, ApplicationDataChangedEventArgs<byte> e)
        {
            throw new InvalidOperationException("ReceiveProcessData_ValueChanged is not implemented, as it's not expected the ADI values will change this way!");
        }

        private void TransmitProcessData_ValueRead(object sender, ApplicationDataReadEventArgs<byte> e)
        {
            throw new InvalidOperationException("TransmitProcessData_ValueRead  is not implemented, as it's not expected the ADI values will be read this way!");
        }

        /// <summary>
        /// Invoked when new data is received on the Anybus communication module, but has not yet been processed.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void Abcc_PreviewReceivedProcessData(object sender, Abcc.Host.abcc.PreviewReceiveProcessDataEventArgs e)
        {
            // Until SendAndReceiveProcessData is true, every frame is canceled without being
            // queued or reported.
            if (!this.abccBridge.SendAndReceiveProcessData)
            {
                e.Cancel = true;
                return;
            }

            // Without change-only mode every frame is reported; with it, a frame is reported only
            // when at least one byte differs from the previous frame.
            bool raiseDataReceived = !this.raiseDataReceivedOnChangedOnly;
            if (this.raiseDataReceivedOnChangedOnly)
            {
                bool dataHasChanged = false;
                // A stored copy of the wrong length is replaced by zeros, so right after resizing
                // a frame of all zeros counts as unchanged.
                if (this.lastProcessDataReceived.Count != this.receiveProcessDataSize)
                {
                    this.lastProcessDataReceived = new byte[this.receiveProcessDataSize];
                }

                // The stored copy is updated in the same pass; for example with stored 00 00 00 00
                // and a frame 00 05 00 00, byte 1 is copied and the frame is reported.
                for (int byteIndex = 0; byteIndex < this.receiveProcessDataSize; byteIndex++)
                {
                    if (e.ProcessData[byteIndex] != this.lastProcessDataReceived[byteIndex])
                    {
                        this.lastProcessDataReceived[byteIndex] = e.ProcessData[byteIndex];
                        dataHasChanged = true;
                    }
                }

                raiseDataReceived = dataHasChanged;
            }

            if (raiseDataReceived)
            {
                // The tuple keeps the frame's own list, not a copy.
                Tuple<IList<byte>, int, bool> receivedProcessData = Tuple.Create(e.ProcessData, e.SequenceNumber, e.IsNewData);
                lock (this.lockForReceivedProcessDataQueue)
                {
                    // Enqueue and trimming share the lock so readers never see more than the
                    // maximum; with a maximum of 3, a fourth frame drops the oldest one.
                    this.receivedProcessDataQueue.Enqueue(receivedProcessData);
                    Tuple<IList<byte>, int, bool> discardedProcessData;
                    while (this.receivedProcessDataQueue.Count > this.maxReceiveProcessDataQueueCount)
                    {
                        this.receivedProcessDataQueue.TryDequeue(out discardedProcessData);
                    }
                }

                // Handlers run synchronously on the thread raising the preview, outside the queue
                // lock.
                this.DataReceived?.Invoke(
                    this,
                    receivedProcessData);
            }

            // Cancel the event in order for us to keep the process data between the Anybus
            // and the bridge
            e.Cancel = true;
        }

        /// <summary>
        /// Invoked when process data is about to be transmitted from the Anybus communication
        /// module, but has not yet been transmitted.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void Abcc_PreviewTransmitProcessData(object sender, Abcc.Host.abcc.PreviewTransmitProcessDataEventArgs e)
        {
            // Same gate as for reception: nothing is transmitted until process data exchange is
            // switched on.
            if (!this.abccBridge.SendAndReceiveProcessData)
            {
                e.Cancel = true;
                return;
            }

            lock (this.lockForLatestprocessDataToTransmit)
            {
                // Without a full image from SendProcessData, the transmission is canceled.
                if (this.latestProcessDataToTransmit == null)
                {
                    e.Cancel = true;
                    return;
                }

                // Hands over the stored array itself, not a copy.
                e.ProcessData = this.latestProcessDataToTransmit;
            }
        }

        /// <summary>
        /// Builds the configuration ID as the 32-byte SHA-256 hash of a resource template filled
        /// with this assembly's version and both sizes; a new assembly version or a size change
        /// gives a different ID and so forces reconfiguration in Start.
        /// </summary>
        private IList<byte> GenerateConfigurationId(int receiveProcessDataSize, int transmitProcessDataSize)
        {
            Version dataStreamerVersion = Assembly.GetExecutingAssembly().GetName().Version;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The StreamWriter encodes the text as UTF-8; Flush moves it into the memory
                // stream, and the position is reset so the hash reads from the start.
                using (StreamWriter streamWriter = new StreamWriter(memoryStream))
                {
                    streamWriter.Write(string.Format(Properties.Resources.ConfigurationIdTemplateForDataStreamer, dataStreamerVersion, receiveProcessDataSize, transmitProcessDataSize));
                    streamWriter.Flush();
                    memoryStream.Position = 0;

                    return SHA256.Create().ComputeHash(memoryStream);
                }
            }
        }

        /// <summary>
        /// Error and Exception both map to Error and ProcessActive maps to Operational; every other
        /// state, including Idle and WaitProcess, maps to Connected, so PreOperational is never
        /// produced here.
        /// </summary>
        private BridgeStatus ConvertAbccStateToBridgeStatus(State abccState)
        {
            if (abccState == State.Error)
            {
                return BridgeStatus.Error;
            }

            if (abccState == State.Exception)
            {
                return BridgeStatus.Error;
            }

            if (abccState == State.ProcessActive)
            {
                return BridgeStatus.Operational;
            }

            return BridgeStatus.Connected;
        }
        #endregion
    }
}
