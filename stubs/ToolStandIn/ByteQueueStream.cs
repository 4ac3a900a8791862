// Stand-in for the tool (README, "Stand-ins"): one direction of the in-process link between the stand-in device and the
// emulated firmware, in place of a serial port's byte stream. A read waits for bytes and returns 0 once the link is ended;
// bytes written after the end are dropped, as a closed port's would be.
namespace ToolStandIn;

internal sealed class ByteQueueStream : Stream
{
    private readonly Queue<byte> bytes = new();
    private bool isEnded;

    public override bool CanRead => true;

    public override bool CanWrite => true;

    public override bool CanSeek => false;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Ends the link: waiting and later reads return 0 once the bytes written before are read.
    /// </summary>
    public void End()
    {
        lock (bytes)
        {
            isEnded = true;
            Monitor.PulseAll(bytes);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (bytes)
        {
            while (bytes.Count == 0 && !isEnded)
            {
                Monitor.Wait(bytes);
            }

            var read = Math.Min(count, bytes.Count);
            for (var i = 0; i < read; i++)
            {
                buffer[offset + i] = bytes.Dequeue();
            }

            return read;
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        lock (bytes)
        {
            if (isEnded)
            {
                return;
            }

            for (var i = 0; i < count; i++)
            {
                bytes.Enqueue(buffer[offset + i]);
            }

            Monitor.PulseAll(bytes);
        }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();
}
