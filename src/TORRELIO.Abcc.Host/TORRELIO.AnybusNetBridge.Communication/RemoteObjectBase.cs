namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// This class controls remote access to a object of the Anybus NetBridge.
    /// </summary>
    public abstract class RemoteObjectBase
    {
        /// <summary>
        /// Instance number addressing the object itself.
        /// </summary>
        protected const byte StaticInstanceNumber = 0x0;

        /// <summary>
        /// Attributes common to all CC-Link IE Field Anybus NetBridge objects: Revision attribute.
        /// Corresponds to the Revision attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte ObjectAttributeRevision = 0x1;

        /// <summary>
        /// Attributes common to all CC-Link IE Field Anybus NetBridge objects: Number of instances attribute.
        /// Corresponds to the Number of Instances attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        protected const byte ObjectAttributeNumberOfInstances = 0x2;

        /// <summary>
        /// Gets the command channel.
        /// </summary>
        public CommandChannel CommandChannel { get; private set; }

        /// <summary>
        /// Gets the unique object identifier.
        /// </summary>
        public abstract byte ObjectId { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteObjectBase"/> class.
        /// </summary>
        /// <param name="channel">The Anybus NetBridge command channel.</param>
        /// <exception cref="System.ArgumentNullException">If argument <paramref name="channel"/> is <see langword="null"/>.</exception>
        protected RemoteObjectBase(CommandChannel channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            this.CommandChannel = channel;
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// </summary>
        /// <param name="instanceNumber">The instance number to get the value from.</param>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a 1-byte array.</returns>
        protected internal IList<byte> GetAttribute(byte instanceNumber, byte attributeNumber)
        {
            if (this.CommandChannel == null)
            {
                throw new InvalidOperationException($"{nameof(this.CommandChannel)}");
            }

            var responseMessage = this.CommandChannel.SendCommandReceiveResponse(new CommandMessage { Object = this.ObjectId, Instance = instanceNumber, Attribute = attributeNumber, IsRequest = true, CommandCode = CommandMessageStandardCommand.GetAttribute });
            if (responseMessage.IsError)
            {
                throw new ErrorResponseException(responseMessage);
            }
            else
            {
                return responseMessage.MessageData;
            }
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// </summary>
        /// <param name="instanceNumber">The instance number to set the value to.</param>
        /// <param name="attributeNumber">The attribute number to set the value to.</param>
        /// <param name="valueByteSequence">The 1-byte array to be set as value of the attribute.</param>
        protected internal void SetAttribute(byte instanceNumber, byte attributeNumber, IEnumerable<byte> valueByteSequence)
        {
            if (valueByteSequence == null)
            {
                throw new ArgumentNullException(nameof(valueByteSequence));
            }
            else if (this.CommandChannel == null)
            {
                throw new InvalidOperationException($"{nameof(this.CommandChannel)}");
            }

            var commandMessage = new CommandMessage { Object = this.ObjectId, Instance = instanceNumber, Attribute = attributeNumber, IsRequest = true, CommandCode = CommandMessageStandardCommand.SetAttribute };
            foreach (var valueByte in valueByteSequence)
            {
                commandMessage.MessageData.Add(valueByte);
            }

            var responseMessage = this.CommandChannel.SendCommandReceiveResponse(commandMessage);
            if (responseMessage.IsError)
            {
                throw new ErrorResponseException(responseMessage);
            }
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// Casts the attribute value to a byte value.
        /// </summary>
        /// <param name="instanceNumber">The instance number to get the value from.</param>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a byte value.</returns>
        protected internal byte GetByteAttribute(byte instanceNumber, byte attributeNumber)
        {
            var attribute = this.GetAttribute(instanceNumber, attributeNumber);
            if (attribute.Count != 1)
            {
                throw new InvalidDataException("Unexpected length of response data");
            }

            return attribute.First();
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// </summary>
        /// <param name="instanceNumber">The instance number to get the value from.</param>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <param name="value">The value to apply to the attribute.</param>
        protected internal void SetByteAttribute(byte instanceNumber, byte attributeNumber, byte value)
        {
            this.SetAttribute(instanceNumber, attributeNumber, new byte[] { value });
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// Casts the attribute value to a UInt16.
        /// </summary>
        /// <param name="instanceNumber">The instance number to get the value from.</param>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a UInt16.</returns>
        protected internal ushort GetUInt16Attribute(byte instanceNumber, byte attributeNumber)
        {
            var attribute = this.GetAttribute(instanceNumber, attributeNumber);
            if (attribute.Count != 2)
            {
                throw new InvalidDataException("Unexpected length of response data");
            }

            return BitConverter.ToUInt16(BitConverter.IsLittleEndian ? attribute.ToArray() : attribute.Reverse().ToArray(), 0);
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// </summary>
        /// <param name="instanceNumber">The instance number to get the value from.</param>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <param name="value">The value to apply to the attribute.</param>
        protected internal void SetUInt16Attribute(byte instanceNumber, byte attributeNumber, ushort value)
        {
            var valueBytes = BitConverter.IsLittleEndian ? BitConverter.GetBytes(value) : BitConverter.GetBytes(value).Reverse().ToArray();
            this.SetAttribute(instanceNumber, attributeNumber, valueBytes);
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// Casts the attribute value to a UInt32.
        /// </summary>
        /// <param name="instanceNumber">The instance number to get the value from.</param>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a UInt32.</returns>
        protected internal uint GetUInt32Attribute(byte instanceNumber, byte attributeNumber)
        {
            var attribute = this.GetAttribute(instanceNumber, attributeNumber);
            if (attribute.Count != 4)
            {
                throw new InvalidDataException("Unexpected length of response data");
            }

            return BitConverter.ToUInt32(BitConverter.IsLittleEndian ? attribute.ToArray() : attribute.Reverse().ToArray(), 0);
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified instance and attribute.
        /// </summary>
        /// <param name="instanceNumber">The instance number to get the value from.</param>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <param name="value">The value to apply to the attribute.</param>
        protected internal void SetUInt32Attribute(byte instanceNumber, byte attributeNumber, uint value)
        {
            var valueBytes = BitConverter.IsLittleEndian ? BitConverter.GetBytes(value) : BitConverter.GetBytes(value).Reverse().ToArray();
            this.SetAttribute(instanceNumber, attributeNumber, valueBytes);
        }

        /// <summary>
        /// Sends a custom command to the CC-Link IE Field Anybus NetBridge and returns the response if any.
        /// The response data should be handled by the callee.
        /// </summary>
        /// <param name="instanceNumber">The instance number to send the command to.</param>
        /// <param name="commandCode">The command code to send.</param>
        /// <param name="responseTimeoutInMS">Timeout of response in milliseconds.</param>
        /// <returns>The response to the command.</returns>
        protected internal IList<byte> SendCommandReceiveResponse(byte instanceNumber, byte commandCode, int? responseTimeoutInMS = null)
        {
            if (this.CommandChannel == null)
            {
                throw new InvalidOperationException($"{nameof(this.CommandChannel)}");
            }

            var responseMessage = this.CommandChannel.SendCommandReceiveResponse(new CommandMessage { Object = this.ObjectId, Instance = instanceNumber, Attribute = 0x0, IsRequest = true, CommandCode = commandCode }, responseTimeoutInMS);
            if (responseMessage.IsError)
            {
                throw new ErrorResponseException(responseMessage);
            }
            else
            {
                return responseMessage.MessageData;
            }
        }

        /// <summary>
        /// Provides access to the Revision object attribute, as specified in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The protocol revision number.</returns>
        public byte GetRevision()
        {
            return this.GetByteAttribute(StaticInstanceNumber, ObjectAttributeRevision);
        }

        /// <summary>
        /// Provides access to the Number of Instances object attribute, as specified in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The number of object instances.</returns>
        public byte GetNumberOfInstances()
        {
            return this.GetByteAttribute(StaticInstanceNumber, ObjectAttributeNumberOfInstances);
        }
    }
}
