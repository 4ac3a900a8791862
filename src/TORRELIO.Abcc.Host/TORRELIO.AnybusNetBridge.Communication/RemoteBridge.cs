namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// This class controls remote access to the Bridge object of the Anybus NetBridge.
    /// </summary>
    public class RemoteBridge : RemoteObjectBase
    {
        /// <summary>
        /// Object ID specific to the Bridge object.
        /// </summary>
        private const byte BridgeObjectId = 0x01;

        /// <summary>
        /// Bridge object attribute: Product code attribute.
        /// Corresponds to the Product Code attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeProductCode = 0x03;

        /// <summary>
        /// Bridge object attribute: Firmware version attribute (of the connected Anybus A30 FB module).
        /// Corresponds to the Firmware Version attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeFirmwareVersion = 4;

        /// <summary>
        /// Bridge object attribute: Serial number attribute (of the connected Anybus A30 FB module).
        /// Corresponds to the Serial Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeSerialNumber = 5;

        /// <summary>
        /// Bridge object attribute: State attribute.
        /// Corresponds to the State attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeState = 6;

        /// <summary>
        /// Bridge object attribute: Error code attribute.
        /// Corresponds to the Error Code attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeErrorCode = 7;

        /// <summary>
        /// Bridge object attribute: Module identifier attribute.
        /// Corresponds to the Module Identifier attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeModuleIdentifier = 8;

        /// <summary>
        /// Bridge object attribute: Module status attribute (of the connected Anybus A30 FB module).
        /// Corresponds to the Mounted Module State attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeMountedModuleState = 9;

        /// <summary>
        /// Bridge object attribute: Heartbeat timeout attribute.
        /// Corresponds to the Heartbeat Timeout attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeHeartbeatTimeout = 10;

        /// <summary>
        /// Bridge object attribute: Hardware revision attribute (of the Anybus A30 FB module).
        /// Corresponds to the Hardware Revision attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeHardwareRevision = 11;

        /// <summary>
        /// Bridge object attribute: Configuration ID of the Anybus A30 FB module.
        /// Corresponds to the Configuration ID attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <remarks>
        /// Configuration IDs are module and version specific.
        /// Use the A30 configuration tool to create, and export Configuration ID files (*.cid).
        /// </remarks>
        private const byte ObjectAttributeConfigurationId = 12;

        /// <summary>
        /// Bridge object attribute: Configured read process data size attribute.
        /// Corresponds to the Configured Read Process Data Size attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeConfiguredReadProcessDataSize = 13;

        /// <summary>
        /// Bridge object attribute: Configured write process data size attribute.
        /// Corresponds to the Configured Write Process Data Size attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte ObjectAttributeConfiguredWriteProcessDataSize = 14;

        /// <summary>
        /// Length in bytes.
        /// </summary>
        private const int ObjectAttributeConfigurationIdLength = 32;

        /// <summary>
        /// Bridge object command code: Start.
        /// Corresponds to the "Start" command code in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte CommandCodeStart = 0x3;

        /// <summary>
        /// Bridge object command code: Stop.
        /// Corresponds to the "Stop" command code in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte CommandCodeStop = 0x4;

        /// <summary>
        /// Bridge object command code: Reset mounted module.
        /// Corresponds to the "Reset Mounted Module" command code in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte CommandCodeResetMountedModule = 0x5;

        /// <summary>
        /// Bridge object command code: Heartbeat.
        /// Corresponds to the "Heartbeat" command code in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        private const byte CommandCodeHeartBeat = 0x6;

        /// <summary>
        /// Gets the configuration ID length.
        /// </summary>
        public int ConfigurationIdLength { get; } = ObjectAttributeConfigurationIdLength;

        /// <summary>
        /// Gets the unique object identifier.
        /// </summary>
        public override byte ObjectId => BridgeObjectId;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteBridge"/> class, allowing remote operations involving Anybus NetBridge CC-Link IE Field.
        /// </summary>
        /// <param name="channel">The command channel for communication.</param>
        public RemoteBridge(CommandChannel channel) : base(channel)
        {
        }

        /// <summary>
        /// Gets the Product Code attribute of the Bridge object.
        /// Corresponds to the Product Code attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Product Code.</returns>
        public byte GetProductCode()
        {
            return this.GetByteAttribute(StaticInstanceNumber, ObjectAttributeProductCode);
        }

        /// <summary>
        /// Gets the Firmware Version attribute of the Bridge object.
        /// Corresponds to the Firmware Version attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Firmware Version.</returns>
        public FirmwareVersion GetFirmwareVersion()
        {
            return FirmwareVersion.FromBytes(this.GetAttribute(StaticInstanceNumber, ObjectAttributeFirmwareVersion));
        }

        /// <summary>
        /// Gets the Serial Number attribute of the Bridge object.
        /// Corresponds to the Serial Number attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Serial Number.</returns>
        public uint GetSerialNumber()
        {
            return this.GetUInt32Attribute(StaticInstanceNumber, ObjectAttributeSerialNumber);
        }

        /// <summary>
        /// Gets the State attribute of the Bridge object.
        /// Corresponds to the State attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The State.</returns>
        public BridgeState GetState()
        {
            return (BridgeState)this.GetByteAttribute(StaticInstanceNumber, ObjectAttributeState);
        }

        /// <summary>
        /// Gets the Error Code attribute of the Bridge object.
        /// Corresponds to the Error Code attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Error Code.</returns>
        public byte GetErrorCode()
        {
            return this.GetByteAttribute(StaticInstanceNumber, ObjectAttributeErrorCode);
        }

        /// <summary>
        /// Gets the Module Identifier attribute of the Bridge object.
        /// Corresponds to the Module Identifier attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Module Identifier.</returns>
        public byte GetModuleIdentifier()
        {
            return this.GetByteAttribute(StaticInstanceNumber, ObjectAttributeModuleIdentifier);
        }

        /// <summary>
        /// Gets the Mounted Module State attribute of the Bridge object.
        /// Corresponds to the Mounted Module State attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Mounted Module State.</returns>
        public byte GetMountedModuleState()
        {
            return this.GetByteAttribute(StaticInstanceNumber, ObjectAttributeMountedModuleState);
        }

        /// <summary>
        /// Gets the Heartbeat Timeout attribute of the Bridge object.
        /// Corresponds to the Heartbeat Timeout attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Heartbeat Timeout.</returns>
        public uint GetHeartbeatTimeout()
        {
            return this.GetUInt32Attribute(StaticInstanceNumber, ObjectAttributeHeartbeatTimeout);
        }

        /// <summary>
        /// Sets the Heartbeat Timeout attribute of the Bridge object.
        /// Corresponds to the Heartbeat Timeout attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="heartbeatTimeoutInMilliseconds">The heartbeat timeout in milliseconds.</param>
        public void SetHeartbeatTimeout(uint heartbeatTimeoutInMilliseconds)
        {
            this.SetUInt32Attribute(StaticInstanceNumber, ObjectAttributeHeartbeatTimeout, heartbeatTimeoutInMilliseconds);
        }

        /// <summary>
        /// Gets the Hardware Revision attribute of the Bridge object.
        /// Corresponds to the Hardware Revision attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Hardware Revision.</returns>
        public ushort GetHardwareRevision()
        {
            return this.GetUInt16Attribute(StaticInstanceNumber, ObjectAttributeHardwareRevision);
        }

        /// <summary>
        /// Gets the Configuration ID attribute of the Bridge object.
        /// Corresponds to the Configuration ID attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Mounted Module Configuration ID.</returns>
        public IList<byte> GetConfigurationId()
        {
            var configurationId = this.GetAttribute(StaticInstanceNumber, ObjectAttributeConfigurationId);

            int? configurationIdCount = configurationId?.Count;
            if (configurationIdCount != this.ConfigurationIdLength)
            {
                throw new InvalidDataException($"Expected the configuration ID to contain {this.ConfigurationIdLength} bytes; received {configurationId?.Count} bytes.");
            }

            return configurationId;
        }

        /// <summary>
        /// Sets the Configuration ID attribute of the Bridge object.
        /// Corresponds to the Configuration ID attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="configurationId">The Mounted Module Configuration ID.</param>
        public void SetConfigurationId(IList<byte> configurationId)
        {
            if (configurationId == null)
            {
                throw new ArgumentNullException(nameof(configurationId));
            }
            else if (configurationId.Count != this.ConfigurationIdLength)
            {
                throw new ArgumentException($"Got {configurationId.Count} configuration ID bytes; expected {this.ConfigurationIdLength} bytes; .");
            }

            this.SetAttribute(StaticInstanceNumber, ObjectAttributeConfigurationId, configurationId);
        }

        /// <summary>
        /// Gets the configured read process data size attribute of the Bridge object.
        /// Corresponds to the Configured Read Process Data Size attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Configured Read Process Data Size.</returns>
        public ushort GetConfiguredReadProcessDataSize()
        {
            return this.GetUInt16Attribute(StaticInstanceNumber, ObjectAttributeConfiguredReadProcessDataSize);
        }

        /// <summary>
        /// Sets the configured read process data size attribute of the Bridge object.
        /// Corresponds to the Configured Read Process Data Size attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="readProcessDataSize">The configured read process data size.</param>
        public void SetConfiguredReadProcessDataSize(ushort readProcessDataSize)
        {
            this.SetUInt16Attribute(StaticInstanceNumber, ObjectAttributeConfiguredReadProcessDataSize, readProcessDataSize);
        }

        /// <summary>
        /// Gets the configured write process data size attribute of the Bridge object.
        /// Corresponds to the Configured Write Process Data Size attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The Configured Write Process Data Size.</returns>
        public ushort GetConfiguredWriteProcessDataSize()
        {
            return this.GetUInt16Attribute(StaticInstanceNumber, ObjectAttributeConfiguredWriteProcessDataSize);
        }

        /// <summary>
        /// Sets the configured write process data size attribute of the Bridge object.
        /// Corresponds to the Configured Write Process Data Size attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="writeProcessDataSize">The configured write process data size.</param>
        public void SetConfiguredWriteProcessDataSize(ushort writeProcessDataSize)
        {
            this.SetUInt16Attribute(StaticInstanceNumber, ObjectAttributeConfiguredWriteProcessDataSize, writeProcessDataSize);
        }

        /// <summary>
        /// Start the Anybus NetBridge CC-Link IE Field
        /// Corresponds to the "Start" command in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        public void Start()
        {
            this.SendCommandReceiveResponse(StaticInstanceNumber, CommandCodeStart);
        }

        /// <summary>
        /// Stop the Anybus NetBridge CC-Link IE Field
        /// Corresponds to the "Stop" command in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="expectResponse">Whether to expect a response, as the command is allowed to execute to process the command.</param>
        public void Stop(bool expectResponse)
        {
            if (expectResponse)
            {
                this.SendCommandReceiveResponse(StaticInstanceNumber, CommandCodeStop);
            }
            else
            {
                try
                {
                    this.SendCommandReceiveResponse(StaticInstanceNumber, CommandCodeStop, 0);
                }
                catch (TimeoutException)
                {
                    // Bridge stopped before sending the response.
                }
            }
        }

        /// <summary>
        /// Reset the module mounted to the Anybus NetBridge CC-Link IE Field
        /// Corresponds to the "Reset Mounted Module" command in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        public void ResetMountedModule()
        {
            this.SendCommandReceiveResponse(StaticInstanceNumber, CommandCodeResetMountedModule);
        }

        /// <summary>
        /// Send a heartbeat to the Anybus NetBridge CC-Link IE Field
        /// Corresponds to the "Heartbeat" command in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        public void HeartBeat()
        {
            this.SendCommandReceiveResponse(StaticInstanceNumber, CommandCodeHeartBeat);
        }
    }
}
