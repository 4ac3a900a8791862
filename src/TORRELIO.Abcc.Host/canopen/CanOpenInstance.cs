using System;
using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.canopen
{
    public class CanOpenInstance : LocalInstance
    {
        /// <summary>
        /// The id of the first instance.
        /// </summary>
        private const ushort InstanceIdOne = 1;

        /// <summary>
        /// Invalid IntelliSense, the attribute numbers are not unused
        /// </summary>
        // ReSharper disable UnusedMember.Local
        private static class InstanceAttributeNumber
        {
            public const byte VendorId = 1;
            public const byte ProductCode = 2;
            public const byte MajorRevision = 3;
            public const byte MinorRevision = 4;
            public const byte SerialNumber = 5;
            public const byte ManufacturerDeviceName = 6;
            public const byte ManufacturerHardwareVersion = 7;
            public const byte ManufacturerSoftwareVersion = 8;
        }
        // ReSharper restore UnusedMember.Local


        #region Support for dynamic attributes

        /// <summary>
        /// The vendor ID.
        /// </summary>
        public uint? VendorId { get; set; }

        /// <summary>
        /// The product code.
        /// </summary>
        public uint? ProductCode { get; set; }

        /// <summary>
        /// The major revision.
        /// </summary>
        public ushort? MajorRevision { get; set; }

        /// <summary>
        /// The minor revision.
        /// </summary>
        public ushort? MinorRevision { get; set; }

        /// <summary>
        /// The serial number.
        /// </summary>
        public uint? SerialNumber { get; set; }

        private string manufacturerDeviceName;
        /// <summary>
        /// The device name. This can be at most <see cref="ManufacturerDeviceNameMaxLength"/> characters long.
        /// </summary>
        public string ManufacturerDeviceName
        {
            get => manufacturerDeviceName;
            set
            {
                if (value == null || value.Length > ManufacturerDeviceNameMaxLength)
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                manufacturerDeviceName = value;
            }
        }
        /// <summary>
        /// The maximum length of <see cref="ManufacturerDeviceName"/>.
        /// </summary>
        public int ManufacturerDeviceNameMaxLength { get; } = 24;


        private string manufacturerHardwareVersion;
        /// <summary>
        /// The hardware version. This can be at most <see cref="ManufacturerHardwareVersionMaxLength"/> characters long.
        /// </summary>
        public string ManufacturerHardwareVersion
        {
            get => manufacturerHardwareVersion;
            set
            {
                if (value == null || value.Length > ManufacturerHardwareVersionMaxLength)
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                manufacturerHardwareVersion = value;
            }
        }
        /// <summary>
        /// The maximum length of <see cref="ManufacturerHardwareVersion"/>.
        /// </summary>
        public int ManufacturerHardwareVersionMaxLength { get; } = 24;


        private string manufacturerSoftwareVersion;
        /// <summary>
        /// The software version. This can be at most <see cref="ManufacturerSoftwareVersionMaxLength"/> characters long.
        /// </summary>
        public string ManufacturerSoftwareVersion
        {
            get => manufacturerSoftwareVersion;
            set
            {
                if (value == null || value.Length > ManufacturerSoftwareVersionMaxLength)
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                manufacturerSoftwareVersion = value;
            }
        }
        /// <summary>
        /// The maximum length of <see cref="ManufacturerSoftwareVersion"/>.
        /// </summary>
        public int ManufacturerSoftwareVersionMaxLength { get; } = 24;
        #endregion


        /// <summary>
        /// The standard constructor.
        /// </summary>
        public CanOpenInstance() : base(InstanceIdOne)
        {
            Register(LocalAttribute.CreateOptionalGetOnlyUInt32Attribute(
                InstanceAttributeNumber.VendorId,
                () => VendorId));

            Register(LocalAttribute.CreateOptionalGetOnlyUInt32Attribute(
                InstanceAttributeNumber.ProductCode,
                () => ProductCode));

            Register(LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(
                InstanceAttributeNumber.MajorRevision,
                () => MajorRevision));

            Register(LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(
                InstanceAttributeNumber.MinorRevision,
                () => MinorRevision));

            Register(LocalAttribute.CreateOptionalGetOnlyUInt32Attribute(
                InstanceAttributeNumber.SerialNumber,
                () => SerialNumber));

            Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(
                InstanceAttributeNumber.ManufacturerDeviceName,
                () => ManufacturerDeviceName));

            Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(
                InstanceAttributeNumber.ManufacturerHardwareVersion,
                () => ManufacturerHardwareVersion));

            Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(
                InstanceAttributeNumber.ManufacturerSoftwareVersion,
                () => ManufacturerSoftwareVersion));
        }
    }
}
