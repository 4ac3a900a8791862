/*
 * Enumerates visual cue styles, including none, for live reference display.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference
{
    public enum VisualCueMode
    {
        None,
        ZScoreLine,
        BackgroundStrips,
        BoundViolation
    }
}
