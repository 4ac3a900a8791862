/*
 * Collects the settings for an AbccBridge as mutable properties that start from static defaults.
 * Build validates them and hands the builder itself to the AbccBridge constructor. RemoteAddress
 * has no default and must be set before Build; the other settings can be left as they are or
 * changed first. Build checks the addresses, the four ports and the response timeout, and throws
 * InvalidOperationException at the first invalid value.
 */
using TORRELIO.AnybusNetBridge.Communication;
using System;
using System.Net;

namespace TORRELIO.Abcc.Host.bridge
{
    public class AbccBridgeBuilder
    {
        /// <summary>
        /// IPAddress.Any means the local side is not bound to one particular network interface.
        /// </summary>
        public static IPAddress DefaultLocalAddress { get; } = IPAddress.Any;
        public static int DefaultBridgeCommandChannelRemotePort { get; } = 2000;
        public static int DefaultAbccMessageChannelRemotePort { get; } = 2001;
        public static int DefaultAbccProcessDataChannelLocalPort { get; } = 2002;
        /// <summary>
        /// The local and remote process data ports default to the same number, 2002.
        /// </summary>
        public static int DefaultAbccProcessDataChannelRemotePort { get; } = 2002;
        public static int DefaultBridgeMessageAcknowledgmentTimeout { get; } = 10000;
        public static int DefaultNetworkMessageAcknowledgmentTimeout { get; } = 10000;
        public static int DefaultAliveUpdateTimeout { get; } = 10000;
        public static int DefaultHeartbeatInterval { get; } = 5000;
        public static int DefaultBridgeHeartbeatTimeout { get; } = 20000;
        public static int DefaultAbccSendProcessDataInterval { get; } = 1000;
        public static IODataChannelTransferProtocol DefaultAbccProcessDataTransferProtocol { get; } = RemoteAbccIODataInstance.DefaultTransferProtocol;

        public IPAddress LocalAddress { get; set; } = DefaultLocalAddress;
        /// <summary>
        /// Starts as null, and Build throws until a caller assigns it.
        /// </summary>
        public IPAddress RemoteAddress { get; set; }
        public int BridgeCommandChannelRemotePort { get; set; } = DefaultBridgeCommandChannelRemotePort;
        public int AbccMessageChannelRemotePort { get; set; } = DefaultAbccMessageChannelRemotePort;
        public int AbccProcessDataChannelLocalPort { get; set; } = DefaultAbccProcessDataChannelLocalPort;
        public int AbccProcessDataChannelRemotePort { get; set; } = DefaultAbccProcessDataChannelRemotePort;
        public int BridgeMessageResponseTimeout { get; set; } = DefaultBridgeMessageAcknowledgmentTimeout;
        public int HeartbeatInterval { get; set; } = DefaultHeartbeatInterval;
        public int BridgeHeartbeatTimeout { get; set; } = DefaultBridgeHeartbeatTimeout;
        public int AbccSendProcessDataInterval { get; set; } = DefaultAbccSendProcessDataInterval;
        public IODataChannelTransferProtocol AbccProcessDataTransferProtocol { get; set; }

        public AbccBridgeBuilder()
        {}

        public AbccBridge Build()
        {
            // The checks run in order, so only the first invalid setting is reported, even when
            // several are wrong.
            if (LocalAddress == null)
                throw new InvalidOperationException("The local address must be specified.");

            if (RemoteAddress == null)
                throw new InvalidOperationException("The remote address must be specified.");

            // The range is inclusive: 0 and 65535 pass, while -1 or 65536 throw.
            if (BridgeCommandChannelRemotePort < 0 || BridgeCommandChannelRemotePort > 65535)
                throw new InvalidOperationException("The bridge command remote port has an invalid value.");

            if (AbccMessageChannelRemotePort < 0 || AbccMessageChannelRemotePort > 65535)
                throw new InvalidOperationException("The ABCC message remote port has an invalid value.");

            if (AbccProcessDataChannelLocalPort < 0 || AbccProcessDataChannelLocalPort > 65535)
                throw new InvalidOperationException("The ABCC process data local port has an invalid value.");

            if (AbccProcessDataChannelRemotePort < 0 || AbccProcessDataChannelRemotePort > 65535)
                throw new InvalidOperationException("The ABCC process data remote port has an invalid value.");

            // Zero is accepted; only negative values are rejected.
            if (BridgeMessageResponseTimeout < 0)
                throw new InvalidOperationException("The bridge message response timeout may not be negative.");

            // The builder itself, not a snapshot of its values, is passed to the bridge.
            return new AbccBridge(this);
        }
    }
}
