namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// Indicates the current status when checking a tool hit direction
    /// </summary>
    public enum ToolCheckHitDirectionStatus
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
        /// The tip is straight and inside tolerance in measured direction 
        /// </summary>
        WithinTolerance,

        /// <summary>
        /// The tip is leaning clockwise outside tolerance in measured direction 
        /// </summary>
        CW_FromTolerance,

        /// <summary>
        /// The tip is leaning counter clockwise outside tolerance in measured direction 
        /// </summary>
        CCW_FromTolerance
    }
}
