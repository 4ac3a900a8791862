namespace Eldatix.Mitedor.Common.Communication
{
    using System.IO;

    /// <summary>
    /// Connectable device that has streams to send and receive data.
    /// </summary>
    public interface IStreamConnectableDevice : INotifyConnectionStateChanged
    {
        /// <summary>
        /// Gets the input stream.
        /// </summary>
        /// <value>
        /// The input stream.
        /// </value>
        Stream InputStream { get; }

        /// <summary>
        /// Gets the output stream.
        /// </summary>
        /// <value>
        /// The output stream.
        /// </value>
        Stream OutputStream { get; }
    }
}
