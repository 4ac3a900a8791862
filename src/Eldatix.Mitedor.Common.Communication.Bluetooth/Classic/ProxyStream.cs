/*
 * Wraps another stream so that its owner learns of a failed read, write or flush through the
 * ExceptionThrown event, while the caller still receives the same exception. Each read, write and
 * flush goes through Pass or PassAsync, which raise the event and then rethrow. Seeking, length
 * and position are not supported. Disposing the proxy also disposes the inner stream, so the proxy
 * owns it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Classic
{
    /// <summary>
    /// Passes reads and writes on to an inner stream and reports, through <see cref="ExceptionThrown"/>,
    /// an exception of the inner stream (e.g. a lost socket) before throwing it on.
    /// </summary>
    public class ProxyStream : Stream
    {
        private readonly Stream innerStream;

        public ProxyStream(Stream innerStream)
        {
            this.innerStream = innerStream;
        }

        public event EventHandler ExceptionThrown;

        public override bool CanRead => innerStream.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => innerStream.CanWrite;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => Pass(() => innerStream.Read(buffer, offset, count));

        /// <summary>
        /// Write and Flush return a dummy 0 only so they fit the Func&lt;T&gt; shape that Pass
        /// expects.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => Pass(() => { innerStream.Write(buffer, offset, count); return 0; });

        public override void Flush() => Pass(() => { innerStream.Flush(); return 0; });

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => PassAsync(() => innerStream.ReadAsync(buffer, offset, count, cancellationToken));

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => PassAsync(async () => { await innerStream.WriteAsync(buffer, offset, count, cancellationToken); return 0; });

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                innerStream.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Handlers run before the caller sees the exception. The bare throw keeps the original
        /// stack trace.
        /// </summary>
        private T Pass<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (Exception)
            {
                ExceptionThrown?.Invoke(this, EventArgs.Empty);
                throw;
            }
        }

        /// <summary>
        /// A cancellation is not treated as a failure: an OperationCanceledException, including
        /// TaskCanceledException, passes through without raising the event. The synchronous Pass
        /// has no such filter.
        /// </summary>
        private async Task<T> PassAsync<T>(Func<Task<T>> operation)
        {
            try
            {
                // The delegate is called inside the try block, so an exception thrown
                // synchronously while starting the inner operation is reported as well.
                return await operation();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ExceptionThrown?.Invoke(this, EventArgs.Empty);
                throw;
            }
        }
    }
}
