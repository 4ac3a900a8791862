/*
 * Passes byte chunks from a writer to a reader through a bounded BlockingCollection. Each Write
 * copies its bytes into a new chunk and blocks while boundedCapacity chunks are still unread. Each
 * Read blocks until a chunk is available and returns bytes from that one chunk only. Disposing
 * completes adding: reads then drain the remaining chunks and return 0 after that.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Le;

/// <summary>
/// A stream that hands the chunks written into it to its reader in order: a read waits until data comes,
/// a write waits while the given number of chunks is unread. After disposal, reads end the stream.
/// </summary>
internal class BlockingStream : Stream
{
    private readonly BlockingCollection<byte[]> chunks;
    /// <summary>
    /// Starting with an empty chunk at offset 0 makes the first Read take a chunk from the
    /// collection.
    /// </summary>
    private byte[] currentChunk = Array.Empty<byte>();
    private int currentChunkOffset;

    public BlockingStream(int boundedCapacity)
    {
        chunks = new BlockingCollection<byte[]>(boundedCapacity);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (currentChunkOffset == currentChunk.Length)
        {
            // With an infinite timeout, TryTake returns false only once adding is complete and no
            // chunks remain. That case is reported as end of stream.
            if (!chunks.TryTake(out currentChunk, Timeout.Infinite))
            {
                currentChunk = Array.Empty<byte>();
                currentChunkOffset = 0;
                return 0;
            }

            currentChunkOffset = 0;
        }

        // A read never spans two chunks. For example, a 10-byte chunk read with count 4 returns 4,
        // then 4, then 2, and only the following read takes the next chunk.
        var length = System.Math.Min(count, currentChunk.Length - currentChunkOffset);
        Array.Copy(currentChunk, currentChunkOffset, buffer, offset, length);
        currentChunkOffset += length;
        return length;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (count > 0)
        {
            // The bytes are copied so the caller can reuse its buffer. Add blocks while the
            // collection is at its bounded capacity.
            chunks.Add(buffer.AsSpan(offset, count).ToArray());
        }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            chunks.CompleteAdding();
        }

        base.Dispose(disposing);
    }
}
