namespace Eldatix.Mitedor.Common.Communication
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Connectable device that has multiple streams to transfer data flows.
    /// </summary>
    public interface IMultiStreamConnectableDevice : INotifyConnectionStateChanged
    {   
        /// <summary>
        /// Gets the input streams.
        /// </summary>
        /// <value>
        /// The input streams.
        /// </value>
        List<Stream> InputStreams { get; }

        /// <summary>
        /// Gets the output streams.
        /// </summary>
        /// <value>
        /// The output streams.
        /// </value>
        List<Stream> OutputStreams { get; }
    }
}
