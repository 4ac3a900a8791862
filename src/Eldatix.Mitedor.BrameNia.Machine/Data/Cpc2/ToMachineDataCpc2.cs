/*
 * Decodes the CPC2 block sent to the machine: a 2-byte header of heartbeat and spare byte, then
 * one 10-byte record per channel, then one 16-bit value per spindle and per aux entry.
 * ToMachineChannelData reads a single channel record from the shared reader, and
 * ToMachineDataCpc2.Create drives that reader through the configured channel, spindle and aux
 * lists in that order, so those lists must mirror the byte layout.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    /// <summary>
    /// CPC2 only
    /// </summary>
    public class ToMachineChannelData
    {
        public int Index { get; set; }

        public string? Name { get; set; }

        public ToMachineChannelStatus Status { get; set; }

        public int AlarmInformation { get; set; }

        public int ActionAcknowledge { get; set; }

        public int ActionReturnValue { get; set; }

        public int FeedRateOverride { get; set; }

        /// <summary>
        /// Reads five 16-bit fields, 10 bytes, in the order status, alarm information, acknowledge,
        /// return value and feed rate override; the last two are read as signed.
        /// </summary>
        public ToMachineChannelData(BinaryReader binaryReader, bool isLittleEndian, int? index = null, string? name = null)
        {
            // As in the from-machine channel record, Status is always passed true rather than the
            // configured byte-order flag.
            Status = (ToMachineChannelStatus)binaryReader.ReadUInt16().EnsureEndianness(true);
            AlarmInformation = binaryReader.ReadUInt16().EnsureEndianness(isLittleEndian);
            ActionAcknowledge = binaryReader.ReadUInt16().EnsureEndianness(isLittleEndian);
            ActionReturnValue = binaryReader.ReadInt16().EnsureEndianness(isLittleEndian);
            FeedRateOverride = binaryReader.ReadInt16().EnsureEndianness(isLittleEndian);

            // Index stays 0 and Name stays null when not supplied.
            if (index != null)
            {
                Index = index.Value;
            }

            if (name != null)
            {
                Name = name;
            }
        }
    }

    public class ToMachineDataCpc2
    {
        /// <summary>
        /// Set once when the object is built, not taken from the received data.
        /// </summary>
        public readonly DateTime Timestamp = PreciseDateTime.UtcNow;

        public byte HeartBeat { get; set; }

        public byte Spare { get; set; }

        private List<ToMachineChannelData> ChannelDatas { get; } = [];

        // Speed multiplicator = HMI Speed Multiplicator/Feedrate Override
        public List<ToMachineSpeedMultiplicator> SpeedMultiplicators { get; } = [];

        public List<ToMachineAux> Auxiliaries { get; } = [];

        /// <summary>
        /// The private constructor leaves Create as the only way to build an instance.
        /// </summary>
        private ToMachineDataCpc2() { }

        public static ToMachineDataCpc2 Create(byte[] data, IMachineConfigurationCpc2 machineConfiguration)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (machineConfiguration == null)
            {
                throw new ArgumentNullException(nameof(machineConfiguration));
            }

            // Missing metadata yields false, so the block is then read with isLittleEndian false.
            var isLittleEndian = machineConfiguration.MachineMetaData?.ByteOrder == Specification.PlcCommunicationByteOrder.LittleEndian;

            var cpc2Data = new ToMachineDataCpc2();
            var binaryReader = new BinaryReader(new MemoryStream(data));
            cpc2Data.HeartBeat = binaryReader.ReadByte();
            cpc2Data.Spare = binaryReader.ReadByte();
            // A null channel, spindle or aux list is treated as empty and reads no bytes; for
            // example 2 channels, 1 spindle and 3 aux entries need 2+20+2+6 = 30 bytes, and a
            // shorter array makes the reader throw EndOfStreamException.
            foreach (var channelConfiguration in machineConfiguration.SignalLayout.MachineChannelConfigurations ?? [])
            {
                var channelData = new ToMachineChannelData(binaryReader, isLittleEndian, channelConfiguration.Index, channelConfiguration.Name);
                cpc2Data.ChannelDatas.Add(channelData);
            }

            foreach (var spindleConfiguration in machineConfiguration.SignalLayout.MachineSpindleConfigurations ?? [])
            {
                var speed = new ToMachineSpeedMultiplicator()
                {
                    Index = spindleConfiguration.Index,
                    Name = spindleConfiguration.Name,
                    RawValue = binaryReader.ReadInt16().EnsureEndianness(isLittleEndian),
                };
                cpc2Data.SpeedMultiplicators.Add(speed);
            }

            foreach (var auxConfiguration in machineConfiguration.SignalLayout.ToMachineAuxConfigurations ?? [])
            {
                var aux = new ToMachineAux
                {
                    Index = auxConfiguration.Index,
                    Name = auxConfiguration.Name,
                    RawValue = binaryReader.ReadInt16().EnsureEndianness(isLittleEndian),
                };
                cpc2Data.Auxiliaries.Add(aux);
            }

            return cpc2Data;
        }
    }
}
