/*
 * Holds the settings for synthetic noise: the algorithm, each algorithm's magnitudes, a time
 * window measured from a series' first sample, and an optional seed. The generation service calls
 * Validate before using them, then clones or randomizes an instance for each model it builds.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Models;

public class NoiseParameters
{
    public double NoiseStandardDeviation { get; set; } = 0.001;
    public double NoiseAmplitude { get; set; } = 1.0;
    public double NoiseOffset { get; set; } = 0.0;
    public NoiseAlgorithm Algorithm { get; set; }

    public TimeSpan TimeRangeStart { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// Null means the window runs to the series' last sample.
    /// </summary>
    public TimeSpan? TimeRangeEnd { get; set; } = null;
    public bool UseRandomTimeRanges { get; set; } = false;

    public int? RandomSeed { get; set; } = null;

    public double GaussianSigma { get; set; } = 0.7;
    public double GaussianLengthScale { get; set; } = 10.0;
    public double GaussianMeanOffset { get; set; } = 0.0;

    public double RandomWalkStepStdDev { get; set; } = 0.002;
    public double RandomWalkDrift { get; set; } = 0.0;

    /// <summary>
    /// Returns only the first failing check. Checks for one algorithm run only when that algorithm
    /// is selected. The offsets and drift may have any sign, and an end equal to the start is
    /// accepted.
    /// </summary>
    public (bool IsValid, string ErrorMessage) Validate()
    {
        if (NoiseStandardDeviation < 0)
            return (false, "Noise standard deviation must be non-negative");

        if (NoiseAmplitude < 0)
            return (false, "Noise amplitude must be non-negative");

        if (TimeRangeStart < TimeSpan.Zero)
            return (false, "Time range start must be non-negative");

        if (TimeRangeEnd.HasValue && TimeRangeEnd.Value < TimeRangeStart)
            return (false, "Time range end must be greater than start");

        if (Algorithm == NoiseAlgorithm.GaussianProcess)
        {
            if (GaussianSigma < 0)
                return (false, "Gaussian Process sigma must be non-negative");

            if (GaussianLengthScale <= 0)
                return (false, "Gaussian Process length scale must be greater than zero");
        }

        if (Algorithm == NoiseAlgorithm.RandomWalk)
        {
            if (RandomWalkStepStdDev < 0)
                return (false, "Random walk step deviation must be non-negative");
        }

        return (true, string.Empty);
    }
}
