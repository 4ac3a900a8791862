/*
 * Groups tunable settings, each with a default, as plain get/set properties without validation, so
 * any value, including zero or negative ones, is accepted.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

public class OutlierDetectionConfiguration
{
    public int TargetSampleCount { get; set; } = 500;
    public int NumberOfClusters { get; set; } = 2;  // Default to 2 clusters
    public double OutlierThreshold { get; set; } = 2.0;
    public int MaxIterations { get; set; } = 300;
    public int RandomSeed { get; set; } = 42;
    public double SamplingRate { get; set; } = 1.0;
}
