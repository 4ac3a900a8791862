/*
 * Holds a packet as header plus data, serialises them back to back and computes a CRC-16-CCITT
 * spanning both.
 */
using System;

using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public class Packet
    {
        public static readonly byte[] PacketPrefixPattern = [0x00, 0xFF, 0x00, 0xFF];

        public const ushort MaxPacketLength = 1500;

        public PacketHeader Header { get; set; }

        public byte[] Data { get; set; }

        public DateTime ReceivedTime { get; set; }

        public byte[] GetBytes() => ArrayOperations.Concat(Header.GetBytes(), Data);

        public ushort CalculateChecksum()
        {
            // Covers all header bytes but the last two, then continues over Data seeded with this
            // partial value.
            ushort partialCrcResult = Crc16Ccitt.CalculateCrc16Ccitt(Header.GetBytes()[..(PacketHeader.HeaderLength - 2)]);

            return Crc16Ccitt.CalculateCrc16Ccitt(Data, partialCrcResult);
        }
    }
}
