using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Converts between a number of samples and the time they span at a sample rate.
/// </summary>
public static class SampleRateSamplesConverter
{
    /// <summary>
    /// Gets the time that a number of samples spans.
    /// </summary>
    public static TimeSpan GetTimeSpan(int numberOfSamples, double sampleRate)
    {
        return TimeSpan.FromSeconds(numberOfSamples / sampleRate);
    }

    /// <summary>
    /// Gets the number of samples in a span of time.
    /// </summary>
    public static int GetNumberOfSamples(TimeSpan time, double sampleRate)
    {
        return (int)System.Math.Round(time.TotalSeconds * sampleRate);
    }
}
