/*
 * Checks that Mivelin packets survive a round trip through the packet stream writer and reader,
 * and that StreamPacketHandler finds good packets in a byte stream and counts the ones it drops.
 * Encode serializes packets into one byte array, and the writer puts the prefix pattern in front
 * of the packet. The direct reader tests hand ReadPacket only the bytes after that prefix.
 * HandleAsync feeds the whole array to a handler, collects its PacketReceived events, and returns
 * them with the handler's statistics.
 */
using System.Collections.Concurrent;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

namespace Program.Tests.Mivelin;

public class MivelinPacketTests
{
    /// <summary>
    /// Every test packet is application data with the same fixed address pair; only the packet
    /// count and data vary.
    /// </summary>
    private static Packet CreatePacket(ushort packetCount, params byte[] data)
        => PacketGenerator.CreatePacket(packetCount, 0x0004, 0x0003, PacketType.ApplicationData, data);

    private static byte[] Encode(params Packet[] packets)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so that it has finished with the stream before
        // ToArray copies the bytes; ToArray still works on a disposed MemoryStream.
        using (var writer = new PacketStreamWriter(stream))
        {
            foreach (var packet in packets)
            {
                writer.Write(packet);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Events can arrive on another thread after StartAsync returns, so the queue is concurrent and
    /// the method waits up to 20 s for the expected count. If fewer packets arrive, the wait times
    /// out and the assertions see the shorter list.
    /// </summary>
    private static async Task<(List<Packet> Received, ConnectionStatistics Statistics)> HandleAsync(byte[] bytes, int expectedPacketsReceived)
    {
        var received = new ConcurrentQueue<Packet>();
        var handler = new StreamPacketHandler(new MemoryStream(bytes), new MemoryStream());
        handler.PacketReceived += (_, e) => received.Enqueue(e.Packet);

        await handler.StartAsync();
        // The last good packet's event comes after everything before it was counted.
        SpinWait.SpinUntil(() => received.Count >= expectedPacketsReceived, 20000);
        handler.Dispose();

        return (received.ToList(), handler.Statistics);
    }

    [Fact]
    public void PacketWrittenToAStreamReadsBackWithAValidChecksum()
    {
        var sent = CreatePacket(7, 1, 2, 3, 250);
        var bytes = Encode(sent);

        // The written bytes start with the prefix pattern, and the reader is given only what
        // follows it.
        Assert.Equal(Packet.PacketPrefixPattern, bytes[..Packet.PacketPrefixPattern.Length]);
        using var reader = new PacketStreamReader(new MemoryStream(bytes[Packet.PacketPrefixPattern.Length..]));
        var read = reader.ReadPacket();

        Assert.Equal(sent.Header.ToString(), read.Header.ToString());
        Assert.Equal(sent.Data, read.Data);
        // The CRC field of the read header must equal the checksum recomputed from the read
        // packet.
        Assert.Equal(read.Header.Crc, read.CalculateChecksum());
    }

    [Fact]
    public void PacketReadAfterAPeekStartsWithThePeekedByte()
    {
        var sent = CreatePacket(7, 1, 2, 3, 250);
        using var reader = new PacketStreamReader(new MemoryStream(Encode(sent)[Packet.PacketPrefixPattern.Length..]));

        // Peek must not consume the byte: ReadPacket still parses the header from it.
        reader.Peek();
        var read = reader.ReadPacket();

        Assert.Equal(sent.Header.ToString(), read.Header.ToString());
        Assert.Equal(sent.Data, read.Data);
    }

    [Fact]
    public async Task StreamPacketHandlerFindsPacketsBetweenNoiseBytes()
    {
        // Four noise bytes come before the first prefix; the handler must skip them without
        // counting a lost packet.
        var bytes = new byte[] { 0x13, 0x00, 0xFF, 0x37 }.Concat(Encode(CreatePacket(1, 10), CreatePacket(2, 20, 21))).ToArray();

        var (received, statistics) = await HandleAsync(bytes, 2);

        Assert.Equal([1, 2], received.Select(packet => (int)packet.Header.PacketCount));
        Assert.Equal([20, 21], received[1].Data);
        Assert.Equal(0, statistics.PacketsLost);
    }

    [Fact]
    public async Task StreamPacketHandlerDropsAndCountsPacketsWithBadChecksumOrLength()
    {
        var corrupted = CreatePacket(2, 5, 6);
        // Changing a data byte after the packet was created leaves its header CRC unmatched, so
        // this packet fails the checksum.
        corrupted.Data[1] = 7;
        var tooLong = CreatePacket(3, 8);
        // A declared length one past the maximum must count as a length error.
        tooLong.Header.DataLength = Packet.MaxPacketLength + 1;

        // Only the first and last packets should get through, so the wait is for two events.
        var (received, statistics) = await HandleAsync(Encode(CreatePacket(1, 1), corrupted, tooLong, CreatePacket(4, 9)), 2);

        Assert.Equal([1, 4], received.Select(packet => (int)packet.Header.PacketCount));
        Assert.Equal(1, statistics.PacketCrcErrors);
        Assert.Equal(1, statistics.PacketLengthErrors);
    }
}
