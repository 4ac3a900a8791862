namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// Connection state
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Connected device is not in the network formation.
        /// </summary>
        NotInFormation = -5,

        /// <summary>
        /// Device can not connect.
        /// </summary>
        NotConnectable = -4,

        /// <summary>
        /// Timeout error occured.
        /// </summary>
        Timeout = -3,

        /// <summary>
        /// Connecting failed.
        /// </summary>
        Failed = -2,

        /// <summary>
        /// Connecting canceled.
        /// </summary>
        Canceled = -1,

        /// <summary>
        /// Disconnected.
        /// </summary>
        Disconnected = 0,

        /// <summary>
        /// Disconnecting.
        /// </summary>
        Disconnecting = 1,

        /// <summary>
        /// Connection lost.
        /// </summary>
        ConnectionLost = 2,

        /// <summary>
        /// Connecting.
        /// </summary>
        Connecting = 3,

        /// <summary>
        /// Reconnecting.
        /// </summary>
        Reconnecting = 4,

        /// <summary>
        /// Connected.
        /// </summary>
        Connected = 5,

        /// <summary>
        /// Device detected, its kind not yet known.
        /// </summary>
        Detected = 6
    }
}
