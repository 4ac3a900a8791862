namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// Indicates the current status when checking a tool hit 
    /// </summary>
    public enum ToolCheckHitStatus
    {
        NotReady,

        Ready,

        HitDetected,

        HitApproved,

        HitNotApproved
    }
}
