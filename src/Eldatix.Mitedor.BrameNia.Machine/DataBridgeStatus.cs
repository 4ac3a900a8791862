namespace Eldatix.Mitedor.BrameNia.Machine;

/// <summary>
/// Represents the current status of a data bridge connection.
/// </summary>
public enum DataBridgeStatus
{
    /// <summary>
    /// The bridge is disconnected from its data source.
    /// </summary>
    Disconnected,
    
    /// <summary>
    /// The bridge is connected but not necessarily provisioned to send/receive data.
    /// </summary>
    Connected,
    
    /// <summary>
    /// The bridge is in the process of starting/initializing.
    /// </summary>
    PreOperational,
    
    /// <summary>
    /// The bridge is fully operational and ready to send/receive data.
    /// </summary>
    Operational,
    
    /// <summary>
    /// The bridge has encountered an error and is not operational.
    /// </summary>
    Error
}
