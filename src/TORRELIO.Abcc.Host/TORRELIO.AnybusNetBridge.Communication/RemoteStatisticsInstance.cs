namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;

    /// <summary>
    /// This class controls remote access to the statistics object of the Anybus NetBridge.
    /// </summary>
    public class RemoteStatisticsInstance : RemoteInstanceBase
    {
        /// <summary>
        /// Instance ID specific to statistics instance.
        /// </summary>
        private const byte InstanceIdOne = 0x1;

        /// <summary>
        /// Statistics instance command attribute: Total number of received packets attribute.
        /// Corresponds to the Total number of Received Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeRecPackets = 0x1;

        /// <summary>
        /// Statistics instance command attribute: Total number of discarded received packets attribute.
        /// Corresponds to the Total number of Discarded Received Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeRecDiscardedPackets = 0x2;

        /// <summary>
        /// Statistics instance command attribute: Total number of transmitted packets attribute.
        /// Corresponds to the Total number of Transmitted Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeTxPackets = 0x3;

        /// <summary>
        /// Statistics instance command attribute: Total number of lost received packets attribute.
        /// Corresponds to the Total number of Lost Received Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeLostRx = 0x4;

        /// <summary>
        /// Statistics instance command attribute: Total number of Failed Transmit Packets attribute.
        /// Corresponds to the Total number of Failed Transmit Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeFailedTx = 0x5;

        /// <summary>
        /// Statistics instance command attribute: Total number of Transmit Attempts attribute.
        /// Corresponds to the Total number of Transmit Attempts attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeTxAttempts = 0x6;

        /// <summary>
        /// Statistics instance command attribute: UDP Receive Sequence Number attribute.
        /// Corresponds to the UDP Receive Sequence Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeRxSequenceNumber = 0x7;

        /// <summary>
        /// Statistics instance command attribute: UDP Transmit Sequence Number attribute.
        /// Corresponds to the UDP Transmit Sequence Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte InstanceAttributeTxSequenceNumber = 0x8;

        /// <summary>
        /// Gets the unique instance identifier.
        /// </summary>
        public override byte InstanceId => InstanceIdOne;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteStatisticsInstance"/> class, allowing remote operations involving an Anybus NetBridge statistics.
        /// </summary>
        /// <param name="remoteStatisticsObject">The remote statistics object.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <para>If the <paramref name="remoteStatisticsObject">Remote statistics object</paramref> is <see langword="null"/>.</para>
        /// </exception>
        public RemoteStatisticsInstance(RemoteStatistics remoteStatisticsObject) : base(remoteStatisticsObject)
        {
            if (remoteStatisticsObject == null)
            {
                throw new ArgumentNullException(nameof(remoteStatisticsObject));
            }
        }

        /// <summary>
        /// Gets the number of received packets as seen by the service protocol.
        /// The number of received packets is a 32 bits unsigned counter which is increased whenever any packet is received by the service protocol.
        /// Corresponds to the Total number of Received Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The number of received packets as seen by the service protocol.</returns>
        public uint GetTotalRxPackets()
        {
            try
            {
                return this.GetUInt32Attribute(InstanceAttributeRecPackets);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the number of transmitted packets as seen by the service protocol.
        /// The number of transmitted packets is a 32 bits unsigned counter which is increased whenever any packet is sent by the service protocol.
        /// Corresponds to the Total number of Transmitted Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The number of transmitted packets as seen by the service protocol.</returns>
        public uint GetTotalTxPackets()
        {
            try
            {
                return this.GetUInt32Attribute(InstanceAttributeTxPackets);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the number of received discarded packets as seen by the service protocol.
        /// The number of discarded received packets is a 32 bits unsigned counter which is increased whenever a packet is being received and discarded by the service protocol.
        /// Corresponds to the Total number of Discarded Received Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The number of received discarded packets as seen by the service protocol.</returns>
        public uint GetTotalRxPacketsDiscarded()
        {
            try
            {
                return this.GetUInt32Attribute(InstanceAttributeRecDiscardedPackets);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the (meaningful only when using UDP) number of lost received packets as seen by the service protocol.
        /// The total number of lost received packets is a 32 bits unsigned counter which is increased whenever a packet is lost as deducted by the packet sequence numbers.
        /// Corresponds to the Total number of Lost Received Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The (meaningful only when using UDP) number of lost received packets as seen by the service protocol.</returns>
        public uint GetLostRxPackets()
        {
            try
            {
                return this.GetUInt32Attribute(InstanceAttributeLostRx);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the Total number of Failed Transmit Packets.
        /// The total number of failed transmit packets is a 32 bits unsigned counter which is increased whenever a packet has not been successfully sent as deducted by the packet sequence numbers.
        /// Corresponds to the Total number of Failed Transmit Packets attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Total number of Failed Transmit Packets.</returns>
        public uint GetFailedTx()
        {
            try
            {
                return this.GetUInt32Attribute(InstanceAttributeFailedTx);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the total number of transmit attempts.
        /// The total number of transmit attempts is a 32 bits unsigned counter which is increased whenever a transmit is attempted by the service protocol.
        /// Corresponds to the Total number of Transmit Attempts attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The total number of transmit attempts.</returns>
        public uint GetTxAttempts()
        {
            try
            {
                return this.GetUInt32Attribute(InstanceAttributeTxAttempts);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the packet sequence number last received.
        /// The number is an 8 bits counter which can range from 0 to 255 and then wraps to 0 again.
        /// Corresponds to the UDP Receive Sequence Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The packet sequence number last received.</returns>
        public byte GetRxSequenceNumber()
        {
            try
            {
                return this.GetByteAttribute(InstanceAttributeRxSequenceNumber);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the packet sequence number last transmitted.
        /// The number is an 8 bits counter which can range from 0 to 255 and then wraps to 0 again.
        /// Corresponds to the UDP Transmit Sequence Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The packet sequence number last transmitted.</returns>
        public byte GetTxSequenceNumber()
        {
            try
            {
                return this.GetByteAttribute(InstanceAttributeTxSequenceNumber);
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
