namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// Reply status.
    /// </summary>
    public enum ReplyStatus
    {
        /// <summary>
        /// Success.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Error.
        /// </summary>
        Error = 1,

        /// <summary>
        /// Timeout error.
        /// </summary>
        Timeout = 2,

        /// <summary>
        /// Device is busy.
        /// </summary>
        Busy = 3
    }
}
