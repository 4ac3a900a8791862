/*
 * Writes framed packets to a stream: each frame is the prefix pattern, then the 11-byte header,
 * then the payload, copied into one buffer and written in a single call. All array writes go
 * through the overridden Write(byte[]), so BytesWritten and the BytesWrittenToStream event cover
 * packet frames and direct array writes alike. A lock keeps concurrent packets from interleaving.
 */
using System;
using System.IO;
using System.Text;

using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public class PacketStreamWriter : BinaryWriter
    {
        public event EventHandler<BytesTransmittedEventArgs> BytesWrittenToStream;

        public long BytesWritten { get; private set; }

        private readonly object _writeLockObject = new object();

        /// <summary>
        /// The true argument leaves the stream open when this writer is disposed, so the caller
        /// still owns it.
        /// </summary>
        public PacketStreamWriter(Stream stream)
            : base( stream, Encoding.UTF8, true )
        {
        }

        public void Write(Packet packet)
        {
            // synchronize write to the stream to avoid mixing bytes from multiple packets
            lock (_writeLockObject)
            {
                // The length comes from Data.Length, not from Header.DataLength, so the frame
                // always holds the whole payload array.
                byte[] bytes = new byte[Packet.PacketPrefixPattern.Length + PacketHeader.HeaderLength + packet.Data.Length];
                
                Packet.PacketPrefixPattern.CopyTo(bytes, 0);
                packet.Header.GetBytes().CopyTo(bytes, Packet.PacketPrefixPattern.Length);
                packet.Data.CopyTo(bytes, Packet.PacketPrefixPattern.Length + PacketHeader.HeaderLength);
                // This goes through the override below, so the frame is counted and raises the
                // event.
                Write(bytes);
                
                // The trace path builds a second copy of the same frame for the log message only.
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    using var memoryStream = new MemoryStream(Packet.PacketPrefixPattern.Length + PacketHeader.HeaderLength + packet.Data.Length);
                    using var writer = new BinaryWriter(memoryStream);

                    writer.Write(Packet.PacketPrefixPattern);
                    writer.Write(packet.Header.GetBytes());
                    writer.Write(packet.Data);
                    writer.Flush();

                    Log.Write(LogLevel.Trace, "Sent bytes: {0}", memoryStream.ToArray().ToOutputString(true));
                }
                
                // The flush happens inside the lock, so the frame is pushed to the stream before
                // another packet can begin.
                Flush();
            }
        }

        /// <summary>
        /// BytesWritten is increased before the write, so it already counts the buffer if
        /// base.Write throws.
        /// </summary>
        public override void Write(byte[] buffer)
        {
            BytesWritten += buffer.Length;
            base.Write(buffer);
            
            // Subscribers receive the same array that was just written, after the base write has
            // returned.
            OnBytesSentToStream(buffer);
        }

        protected void OnBytesSentToStream(params byte[] bytes)
        {
            BytesWrittenToStream?.Invoke(this, new BytesTransmittedEventArgs(bytes));
        }
    }
}
