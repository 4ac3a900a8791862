/*
 * Builds a Packet whose header DataLength comes from the payload length and whose Crc is filled in
 * last; the ushort cast wraps, so a 70000-byte payload records 4464.
 */
namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public static class PacketGenerator
    {
        public static Packet CreatePacket(ushort packetCount, ushort source, ushort destination, PacketType packetType, params byte[] data)
        {
            var packet = new Packet
            {
                Header = new PacketHeader
                {
                    DataLength = (ushort) data.Length,
                    PacketCount = packetCount,
                    Source = source,
                    Destination = destination,
                    PacketType = packetType
                },
                Data = data
            };

            // Computed only after every other header field and Data hold their final values.
            packet.Header.Crc = packet.CalculateChecksum();

            return packet;
        }
    }
}
