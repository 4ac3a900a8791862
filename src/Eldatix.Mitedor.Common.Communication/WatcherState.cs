namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// Connectable device watcher state.
    /// </summary>
    public enum WatcherState
    {
        /// <summary>
        /// Created.
        /// </summary>
        Created = 0,

        /// <summary>
        /// Starting.
        /// </summary>
        Starting = 1,

        /// <summary>
        /// Running.
        /// </summary>
        Running = 2,

        /// <summary>
        /// Stopping.
        /// </summary>
        Stopping = 3,

        /// <summary>
        /// Stopped.
        /// </summary>
        Stopped = 4
    }
}
