namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Carries the before and after values of a change in the status of the bridge.
    /// </summary>
    public class BridgeStatusChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Gets the new status.
        /// </summary>
        public BridgeStatus NewStatus { get; private set; }

        /// <summary>
        /// Gets the old status.
        /// </summary>
        public BridgeStatus OldStatus { get; private set; }

        internal BridgeStatusChangedEventArgs(BridgeStatus newStatus, BridgeStatus oldStatus)
        {
            NewStatus = newStatus;
            OldStatus = oldStatus;
        }
    }
}
