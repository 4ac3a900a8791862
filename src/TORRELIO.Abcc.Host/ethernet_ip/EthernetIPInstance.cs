/*
 * Serves identity and configuration values of EthernetIP instance 1 as read-only attributes
 * through the LocalInstance command handlers. The constructor passes the fixed instance ID to the
 * base class and then registers six attributes. Each attribute holds a lambda that reads its
 * property when a request arrives, so properties assigned after construction are seen by later Get
 * commands. The nested constants supply the attribute numbers that incoming commands match
 * against.
 */
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.local;
using System;

namespace TORRELIO.Abcc.Host.ethernet_ip
{
    /// <summary>
    /// Instance of a local object
    /// </summary>
    public class EthernetIPInstance : LocalInstance
    {
        /// <summary>
        /// Instance ID. 
        /// Needs to be set in the object instance to correspond with the host.
        /// </summary>
        private const ushort InstanceIdOne = 0x01;

        /// <summary>
        /// Attribute numbers used as attribute IDs; LocalInstance handlers compare them with
        /// CmdExt[0] of each received command.
        /// </summary>
        private static class InstanceAttributeNumber
        {
            public const byte VendorId = 0x01;
            public const byte DeviceType = 0x02;
            public const byte ProductCode = 0x003;
            public const byte Revision = 0x04;
            public const byte SerialNumber = 0x05;
            public const byte ProductName = 0x06;
            public const byte ProductInstanceNumber = 0x07;
            public const byte ConsumingInstanceNumber = 0x08;
            public const byte EnableCommunicationSettingsFromNet = 0x09;
            public const byte EnableCipRequestForwarding = 0x0B;
            public const byte EnableParameterObject = 0x0C;
            public const byte InputOnlyHeartbeatInstanceNumber = 0x0D;
            public const byte ListenOnlyHeartbeatInstanceNumber = 0x0E;
            public const byte AssemblyObjectConfigurationInstanceNumber = 0x0F;
            public const byte DisableStrictIOMatch = 0x10;
            public const byte EnableUnconnectedRouting = 0x11;
            public const byte InputOnlyExtendedHeartbeatInstanceNumber = 0x12;
            public const byte ListenOnlyExtendedHeartbeatInstanceNumber = 0x13;
            public const byte InterfaceLabelPort1 = 0x14;
            public const byte InterfaceLabelPort2 = 0x15;
            public const byte InterfaceLabelInternalPort = 0x16;
            public const byte PrependProducingProfileInstance = 0x18;
            public const byte PrependConsumingProfileInstance = 0x19;
            public const byte EnableEthernetIPQuickConnect = 0x1A;
            public const byte ProducingInstanceMap = 0x1B;
            public const byte ConsumingInstanceMap = 0x1C;
            public const byte IgnoreSequenceCountCheck = 0x1D;
            public const byte AbccAdiObjectNumber = 0x1E;
            public const byte EnableDlr = 0x1F;
        }

        /// <summary>
        /// The base constructor runs first and registers the get and set command handlers. Register
        /// throws InvalidOperationException if two attributes here share an ID.
        /// </summary>
        public EthernetIPInstance() : base(InstanceIdOne)
        {
            // Each getter is a closure over the property, so the value is read at request time
            // rather than copied at registration.
            Register(LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(InstanceAttributeNumber.DeviceType, () => DeviceType));
            Register(LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(InstanceAttributeNumber.ProductCode, () => ProductCode));
            // Revision is exposed as an array of two bytes, so the declared element count is 2.
            Register(LocalAttribute.CreateOptionalGetOnlyByteArrayAttribute(InstanceAttributeNumber.Revision, 2,
                () =>
                {
                    // The tuple is read once into a local, so both bytes come from the same
                    // Revision object even if the property is reassigned concurrently.
                    var val = this.Revision;
                    if (val == null)
                    {
                        // An unset Revision yields null rather than an array.
                        return null;
                    }
                    // Item1 fills the first byte and Item2 the second.
                    return new[] { val.Item1, val.Item2 };
                }
            ));
            Register(LocalAttribute.CreateOptionalGetOnlyUInt32Attribute(InstanceAttributeNumber.SerialNumber, () => SerialNumber));
            Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(InstanceAttributeNumber.ProductName, () => ProductName));
            Register(LocalAttribute.CreateOptionalGetOnlyBoolAttribute(InstanceAttributeNumber.IgnoreSequenceCountCheck, () => IgnoreSequenceCountCheck));
        }

        public ushort? DeviceType { get; set; }
        public ushort? ProductCode { get; set; }
        public Tuple<byte,byte> Revision { get; set; }
        /// <summary>
        /// The limit equals the 255-byte buffer that LocalInstance allocates when reading Char
        /// attributes.
        /// </summary>
        public int ProductNameMaxLength { get; } = 255;
        private string productName;
        public uint? SerialNumber { get; set; }
        public string ProductName { 
            get
            {
                return productName;
            }
            set
            {
                // Null and strings over 255 characters are rejected, for example a 256-character
                // name throws, and the stored name stays unchanged.
                if (value == null || value.Length > ProductNameMaxLength)
                {
                    throw new ArgumentException("Invalid value: " + value);
                }
                this.productName = value;
            }
        }
        public bool? IgnoreSequenceCountCheck { get; set; }
    }
}
