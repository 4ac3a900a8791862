/*
 * Enumerates the measurement kinds the live view graph supports.
 */
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView2
{
    public enum LiveViewGraph_SupportedFeatures
    {
        Load,
        Temperature,
        SurfaceFinish,
        Vibration,
        Deflection,
    }
}
