/*
 * Turns a packet header into a fixed 11-byte block and back, using BinaryWriter and BinaryReader,
 * which use little-endian byte order. GetBytes and ToPacketHeader must handle the fields in the
 * same order, so a field added to one must be added to the other at the same position and counted
 * in HeaderLength.
 */
using System.IO;
using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public class PacketHeader
    {
        // DataLength + PacketCount + Source + Destination + PacketType + CRC = 2+2+2+2+1+2 = 11
        public const int HeaderLength = 11;

        public ushort DataLength { get; set; }

        public ushort PacketCount { get; set; }

        public ushort Source { get; set; }

        public ushort Destination { get; set; }

        public PacketType PacketType { get; set; }

        public ushort Crc { get; set; }

        /// <summary>
        /// Produces exactly HeaderLength bytes: five ushorts at 2 bytes each plus the PacketType as
        /// a single byte.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] bytes;
            using (var memoryStream = new MemoryStream(HeaderLength))
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write(DataLength);
                    writer.Write(PacketCount);
                    writer.Write(Source);
                    writer.Write(Destination);
                    writer.Write((byte) PacketType);
                    // Crc is written last, so it sits in the final two bytes of the header.
                    writer.Write(Crc);
                }
                // The writer has already closed the stream here; MemoryStream.ToArray still
                // returns its contents after it is closed.
                bytes = memoryStream.ToArray();
            }
            return bytes;
        }

        /// <summary>
        /// Reads only the first 11 bytes, so any bytes after them are ignored. Fewer than 11 bytes
        /// makes BinaryReader throw EndOfStreamException.
        /// </summary>
        public static PacketHeader ToPacketHeader(byte[] bytes)
        {
            var packetHeader = new PacketHeader();

            using (var memoryStream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(memoryStream))
            {
                packetHeader.DataLength = reader.ReadUInt16();
                packetHeader.PacketCount = reader.ReadUInt16();
                packetHeader.Source = reader.ReadUInt16();
                packetHeader.Destination = reader.ReadUInt16();
                // The byte is cast without a range check, so a value with no named PacketType
                // member still parses.
                packetHeader.PacketType = (PacketType) reader.ReadByte();
                packetHeader.Crc = reader.ReadUInt16();
            }

            return packetHeader;
        }

        /// <summary>
        /// Prints fixed-width columns, with PacketType as its number, so rows of headers line up.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0,5} {1,5} {2,5} {3,5} {4,3} {5,5}", DataLength, PacketCount, Source, Destination,
                (byte) PacketType, Crc);
        }
    }
}
