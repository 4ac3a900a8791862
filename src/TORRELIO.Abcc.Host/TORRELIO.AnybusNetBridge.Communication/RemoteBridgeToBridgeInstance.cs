namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// This class controls remote access to instances of the Bridge-to-Bridge object of the Anybus NetBridge.
    /// </summary>
    [Obsolete("This class was used to configure bridge-to-bridge communication. It is no longer supported.", false)]
    public class RemoteBridgeToBridgeInstance : RemoteInstanceBase
    {
        /// <summary>
        /// Instance ID specific to Bridge-to-Bridge instance.
        /// </summary>
        private const byte InstanceIdOne = 0x1;

        /// <summary>
        /// Bridge-to-Bridge instance command attribute: Enable bridge-to-bridge mode attribute.
        /// Corresponds to the Enable Bridge-to-Bridge Mode attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeEnabled = 0x1;

        /// <summary>
        /// Bridge-to-Bridge instance command attribute: Client/server mode attribute.
        /// Corresponds to the Client/Server Mode attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeClientServer = 0x2;

        /// <summary>
        /// Bridge-to-Bridge instance command attribute: Server's remote IP address attribute.
        /// Corresponds to the Server's Remote IP Address attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeRemoteIPAddress = 0x3;

        /// <summary>
        /// Bridge-to-Bridge instance command attribute: Server's remote port number attribute.
        /// Corresponds to the Server's Remote Port Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeRemotePort = 0x4;

        /// <summary>
        /// Gets the unique instance identifier.
        /// </summary>
        public override byte InstanceId => InstanceIdOne;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteBridgeToBridgeInstance"/> class, allowing remote operations involving bridge-to-bridge communication operations.
        /// </summary>
        /// <param name="bridgeToBridgeObject">The remote bridge-to-bridge object.</param>
        /// <exception cref="ArgumentNullException">If the <paramref name="bridgeToBridgeObject">bridge-to-bridge object</paramref> is <see langword="null"/>.</exception>
        public RemoteBridgeToBridgeInstance(RemoteBridgeToBridge bridgeToBridgeObject) : base(bridgeToBridgeObject)
        {
            if (bridgeToBridgeObject == null)
            {
                throw new ArgumentNullException(nameof(bridgeToBridgeObject));
            }
        }

        /// <summary>
        /// Gets whether the Anybus NetBridge is in bridge-to-bridge mode.
        /// Corresponds to the Enable Bridge-to-Bridge Mode attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>Whether the Anybus NetBridge is in bridge-to-bridge mode.</returns>
        /// <seealso cref="SetBridgeToBridgeMode(bool)"/>
        public bool IsInBridgeToBridgeMode()
        {
            return this.GetByteAttribute(InstanceAttributeEnabled) != 0x0;
        }

        /// <summary>
        /// Sets whether Anybus NetBridge CC-Link IE Field if in bridge-to-bridge mode.
        /// Corresponds to the Enable Bridge-to-Bridge Mode attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="enable">Whether the Anybus NetBridge is in bridge-to-bridge mode.</param>
        /// <seealso cref="IsInBridgeToBridgeMode"/>
        public void SetBridgeToBridgeMode(bool enable)
        {
            this.SetByteAttribute(InstanceAttributeEnabled, Convert.ToByte(enable));
        }

        /// <summary>
        /// Gets whether the Anybus NetBridge CC-Link IE Field is the server or client part of the bridge-to-bridge communication channel if in bridge-to-bridge mode.
        /// Corresponds to the Client/Server Mode attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>Whether the Anybus NetBridge is the server part (yes) or client part (no) of the bridge-to-bridge communication channel.</returns>
        /// <seealso cref="SetServer(bool)"/>
        public bool IsServer()
        {
            return this.GetByteAttribute(InstanceAttributeClientServer) == 0x0;
        }

        /// <summary>
        /// Sets whether Anybus NetBridge CC-Link IE Field is the server or client part of the bridge-to-bridge communication channel if in bridge-to-bridge mode.
        /// Corresponds to the Client/Server Mode attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="isServer">Whether the Anybus NetBridge is the server part (yes) or client part (no) of the bridge-to-bridge communication channel.</param>
        /// <seealso cref="IsServer"/>
        public void SetServer(bool isServer)
        {
            this.SetByteAttribute(InstanceAttributeClientServer, Convert.ToByte(!isServer));
        }

        /// <summary>
        /// Gets the remote IP address that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge Client mode.
        /// Corresponds to the Remote IP Address attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The remote IP address that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge client mode.</returns>
        /// <seealso cref="SetRemoteIPAddress(IPAddress)"/>
        public IPAddress GetRemoteIPAddress()
        {
            return new IPAddress(this.GetAttribute(InstanceAttributeRemoteIPAddress).ToArray());
        }

        /// <summary>
        /// Sets the remote IP address that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge Client mode.
        /// Corresponds to the Remote IP Address attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="ipAddress">The remote IP address that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge Client mode.</param>
        /// <seealso cref="GetRemoteIPAddress"/>
        public void SetRemoteIPAddress(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }
            else if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("The IP address must be an IPv4 address.");
            }

            this.SetAttribute(InstanceAttributeRemoteIPAddress, ipAddress.GetAddressBytes());
        }

        /// <summary>
        /// Gets the remote port number that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge Client mode.
        /// Corresponds to the Remote Port Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The remote port number that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge client mode.</returns>
        /// <seealso cref="SetRemotePortNumber(ushort)"/>
        public ushort GetRemotePortNumber()
        {
            return this.GetUInt16Attribute(InstanceAttributeRemotePort);
        }

        /// <summary>
        /// Sets the remote port number that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge Client mode.
        /// Corresponds to the Remote Port Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="portNumber">The remote port number that the Anybus NetBridge to bridge-to-bridge communicates through if in bridge-to-bridge Client mode.</param>
        public void SetRemotePortNumber(ushort portNumber)
        {
            this.SetUInt16Attribute(InstanceAttributeRemotePort, portNumber);
        }
    }
}
