using System;

namespace TORRELIO.AnybusNetBridge.Communication
{
	public class RemoteAbccIODataInstance : RemoteInstanceBase
	{
		const byte InstanceIdOne = 0x01;

		#region Attributes of the "ABCC IO Data Instance 1"
		protected const byte InstanceAttributePortNumberBridge = 1;
		protected const byte InstanceAttributePortStatus = 2;
		protected const byte InstanceAttributeErrorCode = 3;
		protected const byte InstanceAttributeTriggerCondition = 4;
		protected const byte InstanceAttributeReadProcessDataSize = 5;
		protected const byte InstanceAttributeWriteProcessDataSize = 6;
		protected const byte InstanceAttributePortNumberNet = 7;
		private const byte InstanceAttributeIODataChannelTransferProtocol = 8;
		#endregion

		public override byte InstanceId
		{
			get
			{
				return InstanceIdOne;
			}
		}

        public static byte DefaultTriggerCondition { get; } = 1;
        public static IODataChannelTransferProtocol DefaultTransferProtocol { get; } = IODataChannelTransferProtocol.Udp;


		/// <summary>
		/// Initializes a new instance of the <see cref="RemoteAbccIODataInstance"/> class.
		/// </summary>
		/// <param name="abccIODataObject">The parent object.</param>
		/// <exception cref="ArgumentNullException">Thrown if <paramref name="abccIODataObject"/> is null.</exception>
		public RemoteAbccIODataInstance(RemoteAbccIOData abccIODataObject)
			: base(abccIODataObject)
		{
			if(abccIODataObject == null)
			{
				throw new ArgumentNullException("abccIODataObject");
			}
		}

		#region Instance attribute 1: "Port Number - Bridge"
		public ushort GetReceivePortNumber()
		{
			return GetUInt16Attribute(InstanceAttributePortNumberBridge);
		}

		public void SetReceivePortNumber(ushort portNumber)
		{
			SetUInt16Attribute(InstanceAttributePortNumberBridge, portNumber);
		}
		#endregion // Instance attribute 1: "Port Number - Bridge"

		#region Instance attribute 7: "Port Number - Net"
		public ushort GetTransmitPortNumber()
		{
			return this.GetUInt16Attribute(InstanceAttributePortNumberNet);
		}

		public void SetTransmitPortNumber(ushort portNumber)
		{
			SetUInt16Attribute(InstanceAttributePortNumberNet, portNumber);
		}
		#endregion // Instance attribute 7: "Port Number - Net"

		#region Instance attribute 2: "Port Status"
		/// <summary>
		/// Determines whether the "bridge port" in the "Network bridging engine" is open.
		/// </summary>
		/// <returns>True if "the port" is open.</returns>
		public bool PortIsOpen()
		{
			return GetByteAttribute(InstanceAttributePortStatus) != 0;
		}
		#endregion // Instance attribute 2: "Port Status"

		#region Instance attribute 3: "Error Code"
		/// <summary>
		/// Gets the network errors seen since the latest time the error code was reset by the fieldbus Object interface (client).
		/// </summary>
		/// <remarks>
		/// There are (currently) no standard values for this attribute.
		/// See <see cref="ErrorCode"/> for ABCC Object-defined values.
		/// </remarks>
		/// <returns>The error code.</returns>
		public byte GetErrorCode()
		{
			return GetByteAttribute(InstanceAttributeErrorCode);
		}
		#endregion // Instance attribute 3: "Error Code"

		#region Instance attribute 4: "Trigger Condition"
		public byte GetTriggerCondition()
		{
			return this.GetByteAttribute(InstanceAttributeTriggerCondition);
		}

		/// <summary>
		/// Sets the condition for when the bridge will transmit on the network (if enabled).
		/// </summary>
		/// <param name="triggerCondition">The trigger condition.</param>
		public void SetTriggerCondition(byte triggerCondition)
		{
			SetByteAttribute(InstanceAttributeTriggerCondition, triggerCondition);
		}
		#endregion // Instance attribute 4: "Trigger Condition"

		#region Instance attribute 5-6: "Read/Write Process Data Size"
		public ushort GetReadProcessDataSize()
		{
			return GetUInt16Attribute(InstanceAttributeReadProcessDataSize);
		}

		public void SetReadProcessDataSize(ushort readProcessDataSize)
		{
			SetUInt16Attribute(InstanceAttributeReadProcessDataSize, readProcessDataSize);
		}

		public ushort GetWriteProcessDataSize()
		{
			return GetUInt16Attribute(InstanceAttributeWriteProcessDataSize);
		}

		public void SetWriteProcessDataSize(ushort writeProcessDataSize)
		{
			SetUInt16Attribute(InstanceAttributeWriteProcessDataSize, writeProcessDataSize);
		}
		#endregion // Instance attribute 5-6: "Read/Write Process Data Size"

		#region Instance attribute 8: "IO Data Channel Transfer Protocol"
		public ushort GetTransferProtocol()
		{
			return GetByteAttribute(InstanceAttributeIODataChannelTransferProtocol);
		}

		public void SetTransferProtocol(IODataChannelTransferProtocol transferProtocol)
		{
			SetByteAttribute(InstanceAttributeIODataChannelTransferProtocol, (byte)transferProtocol);
		}
		#endregion // Instance attribute 8: "IO Data Channel Transfer Protocol"
	}
}
