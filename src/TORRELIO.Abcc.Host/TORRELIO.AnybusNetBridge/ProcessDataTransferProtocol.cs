namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The protocol that carries the process data between the bridge and the .NET application.
    /// </summary>
    public enum ProcessDataTransferProtocol
    {
        Udp,
        Tcp
    }
}
