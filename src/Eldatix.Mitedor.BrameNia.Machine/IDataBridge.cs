namespace Eldatix.Mitedor.BrameNia.Machine;

/// <summary>
/// Represents a bridge for data communication between different systems or components.
/// </summary>
public interface IDataBridge
{
    /// <summary>
    /// Gets the current status of the data bridge connection.
    /// </summary>
    DataBridgeStatus Status { get; }
    
    /// <summary>
    /// Gets an observable that notifies of changes to the data bridge status.
    /// </summary>
    IObservable<DataBridgeStatus> StatusObservable { get; }

    /// <summary>
    /// Occurs when data is received by the bridge.
    /// </summary>
    event EventHandler<BridgeDataReceivedEventArgs>? BridgeDataReceived;

    /// <summary>
    /// Occurs when data is written to the bridge.
    /// </summary>
    event EventHandler<BridgeDataWrittenEventArgs>? BridgeDataWritten;

    /// <summary>
    /// Writes the specified data to the bridge.
    /// </summary>
    void Write(IList<byte> data);
}
