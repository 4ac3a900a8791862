namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// A wireless <see cref="ConnectableDevice"/> with a signal strength and a range.
    /// </summary>
    public abstract class RadioConnectableDevice : ConnectableDevice
    {
        /// <summary>
        /// Gets the signal strength (dBm).
        /// </summary>
        public double SignalStrength { get; protected set; } = double.NegativeInfinity;

        public bool IsInRange { get; protected set; }

        /// <summary>
        /// Updates <see cref="IsInRange"/> as time passes without news of the device; the watcher calls it periodically.
        /// </summary>
        protected abstract void UpdateIsInRange();

        internal void CheckIsInRange() => UpdateIsInRange();
    }
}
