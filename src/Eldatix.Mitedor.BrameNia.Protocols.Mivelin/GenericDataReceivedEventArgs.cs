using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

/// <summary>
/// Data received event argument for a <see cref="GenericNetworkClient"/>.
/// </summary>
public class GenericDataReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Source address.
    /// </summary>
    public ushort SourceAddress { get; }

    /// <summary>
    /// The Generic data received from the remote device.
    /// </summary>
    public byte[] Data { get; }

    /// <summary>
    /// Creates an instance of generic data received event argument.
    /// </summary>
    /// <param name="sourceAddress">Source address.</param>
    /// <param name="data">Generic data payload.</param>
    public GenericDataReceivedEventArgs(ushort sourceAddress, byte[] data)
    {
        SourceAddress = sourceAddress;
        Data = data;
    }
}
