/*
 * Holds instance 1 of the local PROFIBUS DP-V1 object and exposes five identification values as
 * optional get-only attributes. The constructor registers each attribute with a getter lambda, so
 * the value is read from the property when the attribute is queried, not when it is registered.
 * Host code fills the values through the public properties. The two strings are length-checked on
 * set, and the software revision tuple is packed into four bytes on read.
 */
using System;
using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.profibus
{
    public class ProfibusDPV1Instance : LocalInstance
    {
        private const UInt16 InstanceIdOne = 1;

        private static class InstanceAttributeNumber
        {
            public const byte PnoIdentNumber = 0x01;
            public const byte OrderId = 0x09;
            public const byte SerialNumber = 0x0A;
            public const byte HardwareRevision = 0x0B;
            public const byte SoftwareRevision = 0x0C;
        }

        private string orderId;
        private string serialNumber;

        /// <summary>
        /// These are the limits used by the OrderId and SerialNumber setters; the private setters
        /// keep them at 20 and 16 from outside.
        /// </summary>
        public int OrderIdMaxLength { get; private set; } = 20;
        public int SerialNumberMaxLength { get; private set; } = 16;

        public ProfibusDPV1Instance() : base(InstanceIdOne)
        {
            this.Register(
                LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(
                    InstanceAttributeNumber.PnoIdentNumber,
                    () => this.PnoIdentNumber));
            this.Register(
                LocalAttribute.CreateOptionalGetOnlyStringAttribute(
                    InstanceAttributeNumber.OrderId,
                    () => this.OrderId));
            this.Register(
                LocalAttribute.CreateOptionalGetOnlyStringAttribute(
                    InstanceAttributeNumber.SerialNumber,
                    () => this.SerialNumber));
            this.Register(
                LocalAttribute.CreateOptionalGetOnlyUInt16Attribute(
                    InstanceAttributeNumber.HardwareRevision,
                    () => this.HardwareRevision));
            this.Register(
                LocalAttribute.CreateOptionalGetOnlyByteArrayAttribute(
                    InstanceAttributeNumber.SoftwareRevision,
                    4,
                    () =>
                        {
                            // An unset revision yields null rather than an array, matching the
                            // unset nullable UInt16 properties.
                            if (this.SoftwareRevision == null)
                            {
                                return null;
                            }

                            // Packs the tuple in order, so ('V', 1, 2, 3) gives { 0x56, 1, 2, 3 };
                            // Convert.ToByte throws OverflowException for a char above 255.
                            return new byte[]
                                       {
                                           Convert.ToByte(this.SoftwareRevision.Item1),
                                           this.SoftwareRevision.Item2,
                                           this.SoftwareRevision.Item3,
                                           this.SoftwareRevision.Item4,
                                       };
                        }));
        }

        public UInt16? PnoIdentNumber { get; set; }

        public string OrderId
        {
            get => this.orderId;
            set
            {
                // Null is refused, so once set the value cannot go back to null; an empty string
                // passes, and a 21-character value throws.
                if ((value == null) || (value.Length > this.OrderIdMaxLength))
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                this.orderId = value;
            }
        }

        public string SerialNumber
        {
            get => this.serialNumber;
            set
            {
                if ((value == null) || (value.Length > this.SerialNumberMaxLength))
                {
                    throw new ArgumentException("Invalid value: " + value);
                }

                this.serialNumber = value;
            }
        }

        public UInt16? HardwareRevision { get; set; }

        public Tuple<char, byte, byte, byte> SoftwareRevision { get; set; }
    }
}
