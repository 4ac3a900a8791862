namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// This class controls remote access to instances of a object of the Anybus NetBridge.
    /// </summary>
    public abstract class RemoteInstanceBase
    {
        /// <summary>
        /// Gets the remote object to which the instance belongs.
        /// </summary>
        public RemoteObjectBase Object { get; private set; }

        /// <summary>
        /// Gets the unique instance identifier.
        /// </summary>
        public abstract byte InstanceId { get; }

        /// <summary>
        /// Gets the command channel.
        /// </summary>
        public CommandChannel CommandChannel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteInstanceBase"/> class belonging to an Anybus NetBridge object.
        /// </summary>
        /// <param name="remoteObject">The remote object to which the instance belongs.</param>
        protected RemoteInstanceBase(RemoteObjectBase remoteObject)
        {
            if (remoteObject == null)
            {
                throw new ArgumentNullException(nameof(remoteObject));
            }

            this.Object = remoteObject;
            this.CommandChannel = remoteObject.CommandChannel;
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a 1-byte array.</returns>
        protected IList<byte> GetAttribute(byte attributeNumber)
        {
            return this.Object.GetAttribute(this.InstanceId, attributeNumber);
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute and value.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to set the value to.</param>
        /// <param name="valueByteSequence">The 1-byte array to be set as value of the attribute.</param>
        protected void SetAttribute(byte attributeNumber, IEnumerable<byte> valueByteSequence)
        {
            this.Object.SetAttribute(this.InstanceId, attributeNumber, valueByteSequence);
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute.
        /// Casts the attribute value to a byte value.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a byte value.</returns>
        protected byte GetByteAttribute(byte attributeNumber)
        {
            return this.Object.GetByteAttribute(this.InstanceId, attributeNumber);
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <param name="value">The value to apply to the attribute.</param>
        protected void SetByteAttribute(byte attributeNumber, byte value)
        {
            this.Object.SetByteAttribute(this.InstanceId, attributeNumber, value);
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute.
        /// Casts the attribute value to a UInt16.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a UInt16.</returns>
        protected ushort GetUInt16Attribute(byte attributeNumber)
        {
            return this.Object.GetUInt16Attribute(this.InstanceId, attributeNumber);
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <param name="value">The value to apply to the attribute.</param>
        protected void SetUInt16Attribute(byte attributeNumber, ushort value)
        {
            this.Object.SetUInt16Attribute(this.InstanceId, attributeNumber, value);
        }

        /// <summary>
        /// Sends a Get Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute.
        /// Casts the attribute value to a UInt32.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <returns>The value of the attribute as a UInt32.</returns>
        protected uint GetUInt32Attribute(byte attributeNumber)
        {
            return this.Object.GetUInt32Attribute(this.InstanceId, attributeNumber);
        }

        /// <summary>
        /// Sends a Set Attribute command to the CC-Link IE Field Anybus NetBridge with the specified attribute.
        /// </summary>
        /// <param name="attributeNumber">The attribute number to get the value from.</param>
        /// <param name="value">The value to apply to the attribute.</param>
        protected void SetUInt32Attribute(byte attributeNumber, uint value)
        {
            this.Object.SetUInt32Attribute(this.InstanceId, attributeNumber, value);
        }

        /// <summary>
        /// Sends a custom command to the CC-Link IE Field Anybus NetBridge and returns the response if any.
        /// The response data should be handled by the callee.
        /// </summary>
        /// <param name="commandCode">The command code to send.</param>
        /// <returns>The response to the command.</returns>
        protected IList<byte> SendCommandReceiveResponse(byte commandCode)
        {
            return this.Object.SendCommandReceiveResponse(this.InstanceId, commandCode);
        }
    }
}
