/*
 * Decodes one CPC2 block received from the machine into header fields, channel records, spindle
 * speeds, axis positions and an optional timestamp. Create walks the bytes strictly in sequence,
 * and the configuration's signal lists decide how many records of each kind are read and in which
 * order, so those lists must match the byte layout. Byte order comes from the configuration
 * metadata, and linear positions are converted by EnsureMillimeter.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    public class FromMachineDataCpc2
    {
        public DateTime Timestamp { get; }

        public uint? DataTimestamp { get; private set; }

        public byte HeartBeat { get; private set; }

        public FromMachineStatus MachineStatus { get; set; }

        public byte InterfaceVersionMajor { get; private set; }

        public byte InterfaceVersionMinor { get; private set; }

        public ushort ManufacturerId { get; private set; }

        public uint MachineId { get; private set; }

        public List<FromMachineChannelData> MachineChannelData { get; } = [];

        public List<FromMachineActualSpeed> ActualSpeeds { get; } = [];

        public List<FromMachineActualPosition> ActualPositions { get; } = [];

        private FromMachineDataCpc2(DateTime timestamp)
        {
            Timestamp = timestamp;
        }

        /// <summary>
        /// Reads a 10-byte header, then 8 bytes per channel, 2 per spindle, 4 per axis and 4 for
        /// the timestamp if configured; for example 2 channels, 1 spindle and 3 axes without a
        /// timestamp need 10+16+2+12 = 40 bytes. A shorter array makes the reader throw
        /// EndOfStreamException, and trailing bytes are ignored.
        /// </summary>
        public static FromMachineDataCpc2 Create(DateTime timestamp, byte[] data, IMachineConfigurationCpc2 machineConfiguration)
        {
            ArgumentNullException.ThrowIfNull(data, nameof(data));
            ArgumentNullException.ThrowIfNull(machineConfiguration, nameof(machineConfiguration));

            // With no metadata the comparison is false, so the block is read with isLittleEndian
            // false.
            var isLittleEndian = machineConfiguration.MachineMetaData?.ByteOrder == PlcCommunicationByteOrder.LittleEndian;

            var cpc2Data = new FromMachineDataCpc2(timestamp);
            var binaryReader = new BinaryReader(new MemoryStream(data));

            cpc2Data.InterfaceVersionMajor = binaryReader.ReadByte();
            cpc2Data.InterfaceVersionMinor = binaryReader.ReadByte();
            // Manufacturer and machine ids are always passed false, whatever the configured byte
            // order.
            cpc2Data.ManufacturerId = binaryReader.ReadUInt16().EnsureEndianness(false);
            cpc2Data.MachineId = binaryReader.ReadUInt32().EnsureEndianness(false);
            cpc2Data.HeartBeat = binaryReader.ReadByte();

            cpc2Data.MachineStatus = (FromMachineStatus)binaryReader.ReadByte();

            foreach (var channelConfiguration in machineConfiguration.SignalLayout.MachineChannelConfigurations)
            {
                var channelData = new FromMachineChannelData(binaryReader, isLittleEndian, channelConfiguration.Index);
                cpc2Data.MachineChannelData.Add(channelData);
            }

            foreach (var spindleConfiguration in machineConfiguration.SignalLayout.MachineSpindleConfigurations)
            {
                var speed = new FromMachineActualSpeed
                {
                    Index = spindleConfiguration.Index,
                    Name = spindleConfiguration.Name,
                    RawValue = binaryReader.ReadInt16().EnsureEndianness(isLittleEndian),
                };
                // Speed is copied unscaled, so Value equals RawValue.
                speed.Value = speed.RawValue;
                cpc2Data.ActualSpeeds.Add(speed);
            }

            foreach (var axisConfiguration in machineConfiguration.SignalLayout.FromMachineAxesConfigurations)
            {
                var position = new FromMachineActualPosition
                {
                    Index = axisConfiguration.Index,
                    Name = axisConfiguration.Name,
                    AxisType = axisConfiguration.Type,
                    RawValue = binaryReader.ReadInt32().EnsureEndianness(isLittleEndian),
                };
                // Linear positions go through EnsureMillimeter, rotary ones are divided by 1000
                // (90500 becomes 90.5), and any other axis type leaves Value at 0.
                if (position.AxisType == AxisType.Linear)
                {
                    position.Value = EnsureMillimeter(position.RawValue, machineConfiguration.MachineMetaData?.LengthUnit);
                }
                else if (position.AxisType == AxisType.Rotary)
                {
                    // Subdegree
                    position.Value = (double)position.RawValue / 1000.0d;
                }
                cpc2Data.ActualPositions.Add(position);
            }

            // The timestamp is read only when a timestamp configuration exists; otherwise
            // DataTimestamp stays null.
            if (machineConfiguration.SignalLayout.TimestampConfiguration != null)
            {
                cpc2Data.DataTimestamp = binaryReader.ReadUInt32().EnsureEndianness(isLittleEndian);
            }

            return cpc2Data;
        }

        // For Cpc2 where LengthUnit from HMI may be inch(25.4 mm)
        public static double EnsureMillimeter(int lengthValue, int? lengthUnit)
        {
            // Unit 1 treats the raw value as ten-thousandths of an inch, so 10000 gives 25.4. Any
            // other unit, including null, divides by 1000, so 12345 gives 12.345.
            return lengthUnit == 1 ? 25.4 * lengthValue / 10000d : (double)lengthValue / 1000.0d;
        }
    }
}
