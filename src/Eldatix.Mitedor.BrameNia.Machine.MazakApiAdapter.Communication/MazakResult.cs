namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

public enum MazakResult
{
    /// <summary>
    /// Indicates that the connection requested by <see cref="MazakPacketType.ConnectionSetup"/> 
    /// was successful.
    /// </summary>
    Success,

    /// <summary>
    /// Indicates that the connection requested by <see cref="MazakPacketType.ConnectionSetup"/> 
    /// was not successful.
    /// </summary>
    Error,

    /// <summary>
    /// Indicates that the packet request was made on a Mazak API Adapter that is not connected to
    /// the Mazak controller.
    /// </summary>
    NotConnected,

    /// <summary>
    /// Indicates that the configuration file passed to the Mazak API Adapter on startup was not
    /// in a valid configuration format.
    /// </summary>
    InvalidConfiguration,

    /// <summary>
    /// Indicates that the sent packet was invalid.
    /// </summary>
    InvalidPacket,
}
