namespace Eldatix.Mitedor.Common.Logging
{
    /// <summary>
    /// Log levels, from none to the most detailed: a message is written when its level is at or below the
    /// writer's current level (<see cref="Log.CheckLogLevel"/>).
    /// </summary>
    public enum LogLevel
    {
        Disabled = 0,
        Always,
        Error,
        Warning,
        Information,
        Debug,
        Verbose,
        Trace
    }
}
