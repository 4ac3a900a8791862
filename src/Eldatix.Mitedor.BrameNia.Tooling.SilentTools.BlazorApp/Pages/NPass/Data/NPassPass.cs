/*
 * Carries the numbers for one pass: its target, the measured diameters and deviations after the
 * previous pass and after this one, the tool diameters for both passes, and this pass's wear
 * offset.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassPass
    {
        public double TargetDiameter { get; set; }
        public double MeasuredDiameterAfterPassPrevious { get; set; }
        public double MeasuredDiameterAfterPassThis { get; set; }
        public double DeviationAfterPassPrevious { get; set; }
        public double DeviationAfterPassThis { get; set; }
        public double ToolDiameterPassThis { get; set; }
        public double ToolDiameterPassPrevious { get; set; }
        public double WearOffsetPassThis { get; set; }
    }
}
