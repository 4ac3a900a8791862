/*
 * Holds one resampled time point with a nullable value per data series.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;

public class ResampledPoint
{
    public ResampledPoint(TimeSpan time, int dataSeriesCount)
    {
        TimeSpan = time;
        // Each slot stays null until a series value is set.
        Data = new double?[dataSeriesCount];
    }

    public long Time => (long)TimeSpan.TotalMicroseconds; //Microseconds: 1/1,000,000
    private TimeSpan TimeSpan;
    public double?[] Data { get; private set; }

    public TimeSpan GetTimeSpan() => TimeSpan;
}
