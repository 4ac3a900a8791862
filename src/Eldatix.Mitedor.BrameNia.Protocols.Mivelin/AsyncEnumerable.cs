using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    /// <summary>
    /// Provides an empty idempotent implementation of the asynchronous enumerable pattern.
    /// </summary>
    internal static class AsyncEnumerable
    {
        /// <summary>
        /// Returns an empty idempotent asynchronous enumerable.
        /// </summary>
        /// <typeparam name="TValue">The type of the values.</typeparam>
        /// <returns>An empty idempotent asynchronous enumerable.</returns>
        public static IAsyncEnumerable<TValue> Empty<TValue>()
        {
            return EmptyAsyncIterator<TValue>.Instance;
        }

        /// <summary>
        /// An iterator that represents an empty sequence.
        /// </summary>
        /// <typeparam name="TValue">The type of the values.</typeparam>
        internal class EmptyAsyncIterator<TValue> : IAsyncEnumerable<TValue>, IAsyncEnumerator<TValue>, IAsyncDisposable
        {
            /// <summary>
            /// An empty instance for the iterator.
            /// </summary>
            public static readonly EmptyAsyncIterator<TValue> Instance = new();

            /// <inheritdoc/>
            public TValue Current
            {
                get { return default; }
            }

            /// <inheritdoc/>
            public ValueTask<bool> MoveNextAsync()
            {
                return new(false);
            }

            /// <inheritdoc/>
            public IAsyncEnumerator<TValue> GetAsyncEnumerator(CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return this;
            }

            /// <inheritdoc/>
            public ValueTask DisposeAsync()
            {
                return new();
            }
        }
    }
}
