namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// Describes the current status of the tool force
    /// </summary>
    public enum ToolCheckHitForceStatus
    {
        /// <summary>
        /// The tool is not ready, checks should not be performed 
        /// </summary>
        NotReady,

        /// <summary>
        /// The tool is ready, checks can be performed
        /// </summary>
        Ready,

        /// <summary>
        /// The tool has made contact with system in the measured direction 
        /// </summary>
        HitDetected,

        /// <summary>
        /// The tip lenght is inside tolerance 
        /// </summary>
        WithinTolerance,

        /// <summary>
        /// The tip lenght is outside tolerance with overlenght error 
        /// </summary>
        OverTolerance,

        /// <summary>
        /// The tip lenght is outside tolerance with underlenght error 
        /// </summary>
        UnderTolerance
    }
}
