using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

/// <summary>
/// Provides data for the bytes transmitted event.
/// </summary>
public class BytesTransmittedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the bytes.
    /// </summary>
    public IReadOnlyCollection<byte> Bytes { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="BytesTransmittedEventArgs"/> class.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    public BytesTransmittedEventArgs(params byte[] bytes)
    {
        Bytes = bytes;
    }
}
