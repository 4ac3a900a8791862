namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The status of a bridge, from disconnected to exchanging data with the PLC.
    /// </summary>
    public enum BridgeStatus
    {
        /// <summary>
        /// The bridge is not connected.
        /// </summary>
        Disconnected,

        /// <summary>
        /// The bridge is connected, the fieldbus module is not yet exchanging process data.
        /// </summary>
        Connected,

        /// <summary>
        /// The fieldbus module exchanges process data; the PLC has not yet answered.
        /// </summary>
        PreOperational,

        /// <summary>
        /// The bridge exchanges data with the PLC.
        /// </summary>
        Operational,

        /// <summary>
        /// The fieldbus module reports an error.
        /// </summary>
        Error
    }
}
