#nullable disable
using System;
using System.Net;

using TORRELIO.AnybusNetBridge.Communication;
using TORRELIO.Abcc.Host.bridge;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Represents a base class for the bridge builder.
    /// </summary>
    public class BridgeBuilderBase
    {
        #region Private Properties
        private IPAddress bridgeAddress;
        #endregion


        #region Public Properties
        /// <summary>
        /// Gets or sets the process data transfer protocol.
        /// </summary>
        public ProcessDataTransferProtocol ProcessDataTransferProtocol { get; set; }

        /// <summary>
        /// Gets or set the bridge ip address.
        /// </summary>
        public IPAddress BridgeAddress
        {
            get => bridgeAddress;
            set => bridgeAddress = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>
        /// Gets or sets the connection port number.
        /// </summary>
        public int ConnectionPort { get; set; } = AbccBridgeBuilder.DefaultBridgeCommandChannelRemotePort;

        /// <summary>
        /// Gets or sets the message port number.
        /// </summary>
        public int MessagePort { get; set; } = AbccBridgeBuilder.DefaultAbccMessageChannelRemotePort;

        /// <summary>
        /// Gets or sets the data port number.
        /// </summary>
        public int RemoteDataPort { get; set; } = AbccBridgeBuilder.DefaultAbccProcessDataChannelRemotePort;

        /// <summary>
        /// Gets or set the local data port number.
        /// </summary>
        public int LocalDataPort { get; set; } = AbccBridgeBuilder.DefaultAbccProcessDataChannelLocalPort;

        /// <summary>
        /// Gets or sets the heartbeat interval.
        /// </summary>
        public int HeartbeatInterval { get; set; } = AbccBridgeBuilder.DefaultHeartbeatInterval;

        /// <summary>
        /// Gets or sets the data send interval.
        /// </summary>
        public int DataSendInterval { get; set; } = AbccBridgeBuilder.DefaultAbccSendProcessDataInterval;

        /// <summary>
        /// Gets or sets the data receive filter divisor.
        /// </summary>
        public byte DataReceiveFilterDivisor { get; set; } = RemoteAbccIODataInstance.DefaultTriggerCondition;

        /// <summary>
        /// Gets or sets the bridge message acknowledgment timeout.
        /// </summary>
        public int BridgeMessageAcknowledgmentTimeout { get; set; } = AbccBridgeBuilder.DefaultBridgeMessageAcknowledgmentTimeout;
        
        /// <summary>
        /// Gets or sets a value indicating whether diagnostic logging is enabled.
        /// </summary>
        public bool EnableDiagnosticLogging { get; set; } = true;
        #endregion

        #region Public Constructors
        /// <summary>
        /// Instantiates a new instance of the <see cref="BridgeBuilderBase"/> class.
        /// </summary>
        /// <param name="bridgeAddress">The bridge ip address.</param>
        public BridgeBuilderBase(IPAddress bridgeAddress)
        {
            BridgeAddress = bridgeAddress ?? throw new ArgumentNullException(nameof(bridgeAddress));
        }
        #endregion
    }
}
