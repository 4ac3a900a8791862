using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

/// <summary>
/// Reference time series data for a single channel (Mean and Std pair).
/// Immutable after creation.
/// </summary>
internal sealed class ReferenceSeries
{
    /// <summary>Timestamps in seconds since first InCut event.</summary>
    public required double[] Timestamps { get; init; }

    /// <summary>Mean reference values.</summary>
    public required double[] MeanValues { get; init; }

    /// <summary>Standard deviation reference values.</summary>
    public required double[] StdValues { get; init; }

    /// <summary>Minimum timestamp.</summary>
    public double MinTime => Timestamps.Length > 0 ? Timestamps[0] : 0;

    /// <summary>Maximum timestamp.</summary>
    public double MaxTime => Timestamps.Length > 0 ? Timestamps[^1] : 0;

    /// <summary>
    /// Interpolates Mean/Std values at a given timestamp.
    /// Returns null if timestamp is out of range.
    /// </summary>
    public (double mean, double std)? Interpolate(double targetTimestamp)
    {
        if (Timestamps.Length == 0)
            return null;

        if (targetTimestamp < MinTime || targetTimestamp > MaxTime)
            return null;

        // Binary search for the interval
        int left = 0, right = Timestamps.Length - 1;
        while (left < right - 1)
        {
            int mid = (left + right) / 2;
            if (Timestamps[mid] <= targetTimestamp)
                left = mid;
            else
                right = mid;
        }

        // Handle exact match
        if (Math.Abs(Timestamps[left] - targetTimestamp) < double.Epsilon)
            return (MeanValues[left], StdValues[left]);

        // Linear interpolation
        double t0 = Timestamps[left], t1 = Timestamps[right];
        if (Math.Abs(t1 - t0) < 1e-9)
            return (MeanValues[left], StdValues[left]);

        double weight = (targetTimestamp - t0) / (t1 - t0);
        double interpolatedMean = MeanValues[left] + weight * (MeanValues[right] - MeanValues[left]);
        double interpolatedStd = StdValues[left] + weight * (StdValues[right] - StdValues[left]);

        return (interpolatedMean, interpolatedStd);
    }
}
