/*
 * Reads protocol packets through BinaryReader with a one-byte lookahead, a running count of
 * consumed bytes and an event carrying the raw bytes read. Peek buffers a byte in _peekByte
 * without counting it; the next ReadByte or ReadBytes returns that byte first and counts it then.
 * ReadPacket reads the fixed-length header, returns null on an oversized data length, and
 * otherwise reads that many data bytes.
 */
using System;
using System.IO;
using System.Text;

using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public class PacketStreamReader : BinaryReader
    {
        private byte? _peekByte;

        public event EventHandler<BytesTransmittedEventArgs> BytesReadFromStream;

        public long BytesRead { get; private set; }

        /// <summary>
        /// The final true keeps the underlying stream open when this reader is disposed.
        /// </summary>
        public PacketStreamReader(Stream stream)
            : base(stream, Encoding.UTF8, true)
        {
        }

        public override byte[] ReadBytes(int count)
        {
            byte[] bytes;

            // A buffered peek byte leads the result and only count - 1 further bytes come from the
            // stream; with count 0 the peek byte stays buffered.
            if (_peekByte != null && count > 0)
            {
                bytes = [_peekByte.Value, .. base.ReadBytes(count - 1)];
                _peekByte = null;
            }
            else
            {
                bytes = base.ReadBytes(count);
            }

            // Adds the actual length, which can be below count if the stream ends early.
            BytesRead += bytes.Length;

            OnBytesReadFromStream(bytes);

            return bytes;
        }

        public override byte ReadByte()
        {
            byte data;

            ++BytesRead;

            if (_peekByte != null)
            {
                var temp = _peekByte.Value;

                _peekByte = null;

                OnBytesReadFromStream(temp);

                return temp;
            }

            data = base.ReadByte();

            OnBytesReadFromStream(data);

            return data;
        }

        public override Int64 ReadInt64()
        {
            BytesRead += 8;

            return base.ReadInt64();
        }

        public Byte Peek()
        {
            // Reads a new byte only when none is buffered, so repeated Peek calls return the same
            // byte.
            _peekByte ??= base.ReadByte();

            return _peekByte.Value;
        }

        public Packet ReadPacket()
        {
            var packet = new Packet {Header = PacketHeader.ToPacketHeader(ReadBytes(PacketHeader.HeaderLength)), ReceivedTime = PreciseDateTime.UtcNow };
            
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "PacketHeader: DataLength: {0}, PacketCount: {1}, Source: {2}, Destination: {3}, PacketType: {4}, CRC: {5}",
                    packet.Header.DataLength, packet.Header.PacketCount, packet.Header.Source, packet.Header.Destination, packet.Header.PacketType, packet.Header.Crc);
            }
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "PacketHeader bytes: {0}", packet.Header.GetBytes().ToOutputString(true));
            }

            // The limit is inclusive: DataLength 1500 is read, while 1501 returns null with the
            // header already consumed and the data left unread.
            if (packet.Header.DataLength > Packet.MaxPacketLength)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Invalid packet length: {0}", packet.Header.DataLength);
                }
                return null;
            }

            packet.Data = ReadBytes(packet.Header.DataLength);
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Read new packet with data length: {0}", packet.Header.DataLength);
            }
            
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "PacketData bytes: {0}", packet.Data.ToOutputString(true));
            }
            return packet;
        }

        protected void OnBytesReadFromStream(params byte[] bytes)
        {
            BytesReadFromStream?.Invoke(this,new BytesTransmittedEventArgs(bytes));
        }
    }
}
