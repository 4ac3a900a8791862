/*
 * Reads and writes one 8-byte machine-channel record made of four 16-bit fields: status, tool id,
 * action type and action value, in that order. The BinaryReader constructor and GetBytes use the
 * same field order and offsets (0, 2, 4, 6), so both sides describe one layout.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    /// <summary>
    /// Represents the data read from MachineChannel block from the CNC machine for CPC2
    /// </summary>
    public record FromMachineChannelData
    {
        public int Index { get; init; }

        public string? Name { get; set; }

        public ushort ToolCncId { get; set; }

        public FromMachineChannelStatus Status { get; set; }

        public ushort ActionType { get; set; }

        public short ActionValue { get; set; }

        /// <summary>
        /// Builds a record without reading data; Index and Name keep their defaults (0 and null)
        /// when their arguments are omitted.
        /// </summary>
        public FromMachineChannelData(int? index = null, string? name = null)
        {
            if (index != null)
            {
                Index = index.Value;
            }

            if (name != null)
            {
                Name = name;
            }
        }

        public FromMachineChannelData(BinaryReader binaryReader, bool isLittleEndian, int index)
        {
            Index = index;
            // Status is always passed true instead of the configured byte-order flag, unlike the
            // three fields after it.
            Status = (FromMachineChannelStatus)binaryReader.ReadUInt16().EnsureEndianness(true);
            ToolCncId = binaryReader.ReadUInt16().EnsureEndianness(isLittleEndian);
            ActionType = binaryReader.ReadUInt16().EnsureEndianness(isLittleEndian);
            ActionValue = binaryReader.ReadInt16().EnsureEndianness(isLittleEndian);
        }

        public byte[] GetBytes(bool isLittleEndian)
        {
            var bytes = new byte[8];

            BitConverter.GetBytes(((ushort)Status).EnsureEndianness(true)).CopyTo(bytes, 0);
            BitConverter.GetBytes(ToolCncId.EnsureEndianness(isLittleEndian)).CopyTo(bytes, 2);
            BitConverter.GetBytes(ActionType.EnsureEndianness(isLittleEndian)).CopyTo(bytes, 4);
            // The cast keeps the 16 bits of the signed value, so an ActionValue of -1 is written
            // as 65535.
            BitConverter.GetBytes(((ushort)ActionValue).EnsureEndianness(isLittleEndian)).CopyTo(bytes, 6);

            return bytes;
        }
    }
}
