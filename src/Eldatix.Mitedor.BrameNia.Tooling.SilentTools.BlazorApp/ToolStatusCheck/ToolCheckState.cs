namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck
{
    /// <summary>
    /// Indicates the current state when checking a tool
    /// </summary>
    public enum ToolCheckState
    {
        /// <summary>
        /// The tool check is stopped
        /// </summary>
        Stopped,

        /// <summary>
        /// The tool check is stopping
        /// </summary>
        Stopping,

        /// <summary>
        /// The tool check is running in progress
        /// </summary>
        Running
    }
}
