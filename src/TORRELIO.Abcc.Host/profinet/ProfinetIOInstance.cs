/*
 * Holds instance 1 of the local PROFINET IO object and exposes seven identification values as
 * optional get-only attributes. Each registration passes a lambda, so the attribute reads the
 * current property value when it is queried. Host code sets values through the public properties.
 * The four strings are rejected when null or over their maximum length, the two UInt16 values are
 * nullable, and the IM software revision tuple is packed into four bytes on read.
 */
using System;
using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.profinet
{
    public class ProfinetIOInstance : LocalInstance
    {
        private const UInt16 InstanceIdOne = 1;

        private static class InstanceAttributeNumber
        {
            public const byte DeviceId = 0x01;
            public const byte StationType = 0x03;
            public const byte IMOrderId = 0x08;
            public const byte IMSerialNumber = 0x09;
            public const byte IMHardwareRevision = 0x0A;
            public const byte IMSoftwareRevision = 0x0B;
            public const byte SystemDescription = 0x13;
        }

        /// <summary>
        /// Backing fields start null, so the matching attribute getters return null until the
        /// property is first set.
        /// </summary>
        private string stationType;
        private string imOrderId;
        private string imSerialNumber;
        private string systemDescription;

        public ProfinetIOInstance() : base(InstanceIdOne)
        {
            this.Register(LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(InstanceAttributeNumber.DeviceId, () => this.DeviceId));
            this.Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(InstanceAttributeNumber.StationType, () => this.StationType));
            this.Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(InstanceAttributeNumber.IMOrderId, () => this.IMOrderId));
            this.Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(InstanceAttributeNumber.IMSerialNumber, () => this.IMSerialNumber));
            this.Register(LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(InstanceAttributeNumber.IMHardwareRevision, () => this.IMHardwareRevision));
            this.Register(LocalAttribute.CreateOptionalGetOnlyByteArrayAttribute(
                            InstanceAttributeNumber.IMSoftwareRevision,
                            4,
                            () =>
                                {
                                    // An unset revision yields null, as the nullable properties do
                                    // before they are assigned.
                                    if (this.IMSoftwareRevision == null)
                                    {
                                        return null;
                                    }

                                    // Tuple order becomes byte order, so ('V', 2, 0, 1) gives {
                                    // 0x56, 2, 0, 1 }; a char above 255 makes Convert.ToByte throw
                                    // OverflowException.
                                    return new byte[]
                                               {
                                                   Convert.ToByte(this.IMSoftwareRevision.Item1),
                                                   this.IMSoftwareRevision.Item2,
                                                   this.IMSoftwareRevision.Item3,
                                                   this.IMSoftwareRevision.Item4,
                                               };
                                }));
            this.Register(LocalAttribute.CreateOptionalGetOnlyStringAttribute(InstanceAttributeNumber.SystemDescription, () => this.SystemDescription));
        }

        /// <summary>
        /// These limits are read by the string setters below: 25, 20, 16 and 255 characters. The
        /// private setters keep them fixed from outside.
        /// </summary>
        public int StationTypeMaxLength { get; private set; } = 25;
        public int IMOrderIdMaxLength { get; private set; } = 20;
        public int IMSerialNumberMaxLength { get; private set; } = 16;
        public int SystemDescriptionMaxLength { get; private set; } = 255;

        /// <summary>
        /// Null until assigned; the DeviceId attribute getter returns whatever is stored here at
        /// query time.
        /// </summary>
        public UInt16? DeviceId { get; set; }

        public string StationType
        {
            get => this.stationType;
            set
            {
                // A 25-character station type is accepted and a 26-character one throws
                // ArgumentException; empty strings pass. Since null is refused, a value once set
                // cannot be cleared.
                if ((value == null) || (value.Length > this.StationTypeMaxLength))
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                this.stationType = value;
            }
        }

        public string IMOrderId
        {
            get => this.imOrderId;
            set
            {
                if ((value == null) || (value.Length > this.IMOrderIdMaxLength))
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                this.imOrderId = value;
            }
        }

        public string IMSerialNumber
        {
            get => this.imSerialNumber;
            set
            {
                if ((value == null) || (value.Length > this.IMSerialNumberMaxLength))
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                this.imSerialNumber = value;
            }
        }

        public UInt16? IMHardwareRevision { get; set; }

        public Tuple<char, byte, byte, byte> IMSoftwareRevision { get; set; }

        public string SystemDescription
        {
            get => this.systemDescription;
            set
            {
                // Up to 255 characters are accepted; 256 throws.
                if ((value == null) || (value.Length > this.SystemDescriptionMaxLength))
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                this.systemDescription = value;
            }
        }
    }
}
