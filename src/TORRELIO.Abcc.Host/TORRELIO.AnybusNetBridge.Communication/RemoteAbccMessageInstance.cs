namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// This class controls remote access to ABCC messages of the TORRELIO.AnybusNetBridge.Service.Fieldbus.Abcc.AbccMessage class.
    /// </summary>
    public class RemoteAbccMessageInstance : RemoteInstanceBase
    {
        /// <summary>
        /// Instance ID specific to ABCC message.
        /// </summary>
        private const byte InstanceIdOne = 0x1;

        /// <summary>
        /// Length.
        /// </summary>
        private const int InstanceAttributeVirtualAttributesMaxLength = 1524;

        /// <summary>
        /// Gets the maximum length (in bytes) of virtual attributes.
        /// </summary>
        public int VirtualAttributesMaxLength { get; } = InstanceAttributeVirtualAttributesMaxLength;

        /// <summary>
        /// Gets the unique instance identifier.
        /// </summary>
        public override byte InstanceId => InstanceIdOne;

        /// <summary>
        /// ABCC message instance command attribute: Port number.
        /// Corresponds to Port Number Receive in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected byte InstanceAttributePortNumberReceive = 0x1;

        /// <summary>
        /// ABCC message instance command attribute: Port status.
        /// Corresponds to Port Status in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected byte InstanceAttributePortStatus = 0x2;

        /// <summary>
        /// ABCC message instance command attribute: Error code.
        /// Corresponds to Error Code in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected byte InstanceAttributeErrorCode = 0x3;

        /// <summary>
        /// ABCC message instance command attribute: Virtual attributes.
        /// Corresponds to Virtual Attributes in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected byte InstanceAttributeVirtualAttributes = 0x4;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteAbccMessageInstance"/> class, allowing remote operations involving ABCC messages.
        /// </summary>
        /// <param name="abccMessageObject">The remote ABCC message.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <para>If the <paramref name="abccMessageObject">ABCC message</paramref> is <see langword="null"/>.</para>
        /// </exception>
        public RemoteAbccMessageInstance(RemoteAbccMessage abccMessageObject) : base(abccMessageObject)
        {
            if (abccMessageObject == null)
            {
                throw new ArgumentNullException(nameof(abccMessageObject));
            }
        }

        /// <summary>
        /// Gets the receptacle port number of the ABCC message.
        /// Backed by a ABCC message instance command.
        /// </summary>
        /// <returns>The receptacle port number of the ABCC message.</returns>
        public ushort GetReceivePortNumber()
        {
            return this.GetUInt16Attribute(this.InstanceAttributePortNumberReceive);
        }

        /// <summary>
        /// Sets the receptacle port number of the ABCC message.
        /// Backed by a ABCC message instance command.
        /// </summary>
        /// <param name="portNumber">The receptacle port number of the ABCC message.</param>
        public void SetReceivePortNumber(ushort portNumber)
        {
            this.SetUInt16Attribute(this.InstanceAttributePortNumberReceive, portNumber);
        }

        /// <summary>
        /// Gets whether the ABCC message is open.
        /// Backed by a ABCC message instance command.
        /// </summary>
        /// <returns>Whether the ABCC message is open.</returns>
        public bool PortIsOpen()
        {
            return this.GetByteAttribute(this.InstanceAttributePortStatus) != 0x0;
        }

        /// <summary>
        /// Gets the error code of the ABCC message.
        /// Backed by a ABCC message instance command.
        /// </summary>
        /// <returns>The error code of the ABCC message.</returns>
        public byte GetErrorCode()
        {
            return this.GetByteAttribute(this.InstanceAttributeErrorCode);
        }

        /// <summary>
        /// Gets the virtual attributes of the ABCC message.
        /// Backed by a ABCC message instance command.
        /// </summary>
        /// <returns>The virtual attributes of the ABCC message.</returns>
        public IList<byte> GetVirtualAttributes()
        {
            var virtualAttributes = this.GetAttribute(this.InstanceAttributeVirtualAttributes);

            int? virtualAttributesCount = virtualAttributes?.Count;
            if (virtualAttributesCount > this.VirtualAttributesMaxLength)
            {
                throw new InvalidDataException($"Expected the virtual attributes to contain at most {this.VirtualAttributesMaxLength} bytes; received {virtualAttributes?.Count} bytes.");
            }

            return virtualAttributes;
        }

        /// <summary>
        /// Sets the virtual attributes of the ABCC message.
        /// Backed by a ABCC message instance command.
        /// </summary>
        /// <param name="virtualAttributes">The virtual attributes of the ABCC message.</param>
        /// <exception cref="System.ArgumentException">
        /// Thrown when argument <paramref name="virtualAttributes">virtual attributes</paramref> is not the correct length.
        /// </exception>
        public void SetVirtualAttributes(IList<byte> virtualAttributes)
        {
            if (virtualAttributes == null)
            {
                throw new ArgumentNullException(nameof(virtualAttributes));
            }
            else if (virtualAttributes.Count > this.VirtualAttributesMaxLength)
            {
                throw new ArgumentException($"Got {virtualAttributes.Count} virtual attributes bytes; expected at most {this.VirtualAttributesMaxLength} bytes; .");
            }

            this.SetAttribute(this.InstanceAttributeVirtualAttributes, virtualAttributes);
        }
    }
}
