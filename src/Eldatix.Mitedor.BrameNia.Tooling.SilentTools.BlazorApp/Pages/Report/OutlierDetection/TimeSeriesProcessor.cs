/*
 * Aligns several time series onto one shared time grid and returns them as a series-by-sample
 * matrix. ProcessMultipleDataSeries wraps each input in a DataSeries, which sorts its points by
 * time, and takes the overlap of all series from FindCommonTimeRange. It then lays evenly spaced
 * timestamps over that overlap with GenerateUniformTimestamps and fills each row by linear
 * interpolation between the two neighbouring points of that series. Every series needs at least
 * two points and the overlap must have positive length, or an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

public struct TimeSeriesPoint
{
    public TimeSpan Time { get; }
    public double Value { get; }

    public TimeSeriesPoint(TimeSpan time, double value)
    {
        Time = time;
        Value = value;
    }
}

public class DataSeries
{
    public List<TimeSeriesPoint> Points { get; }

    public DataSeries(IEnumerable<KeyValuePair<TimeSpan, double>> values)
    {
        // OrderBy is a stable sort, so points with equal times keep their input order; duplicates
        // are not merged.
        Points = values.Select(kvp => new TimeSeriesPoint(kvp.Key, kvp.Value))
                      .OrderBy(p => p.Time)
                      .ToList();
    }

    /// <summary>
    /// An empty series reports zero for both its start and its end.
    /// </summary>
    public TimeSpan StartTime => Points.Count > 0 ? Points[0].Time : TimeSpan.Zero;
    public TimeSpan EndTime => Points.Count > 0 ? Points[Points.Count - 1].Time : TimeSpan.Zero;
}

public static class TimeSeriesProcessor
{
    public static (TimeSpan StartTime, TimeSpan EndTime) FindCommonTimeRange(IList<DataSeries> dataSeries)
    {
        if (!dataSeries.Any())
            throw new ArgumentException("No data series provided");

        // The overlap runs from the latest start to the earliest end: series spanning 0–10 s and
        // 2–8 s give 2–8 s.
        TimeSpan commonStart = dataSeries.Max(ds => ds.StartTime);
        TimeSpan commonEnd = dataSeries.Min(ds => ds.EndTime);

        if (commonStart >= commonEnd)
            throw new InvalidOperationException("No overlapping time range found among data series");

        return (commonStart, commonEnd);
    }

    public static TimeSpan[] GenerateUniformTimestamps(TimeSpan startTime, TimeSpan endTime, int sampleCount)
    {
        if (sampleCount <= 1)
            throw new ArgumentException("Sample count must be greater than 1");

        TimeSpan[] timestamps = new TimeSpan[sampleCount];
        TimeSpan duration = endTime - startTime;
        // Integer division of ticks can leave the last timestamp short of endTime: a 10-tick range
        // with 4 samples gives a step of 3 and timestamps 0, 3, 6 and 9.
        TimeSpan step = new TimeSpan(duration.Ticks / (sampleCount - 1));

        for (int i = 0; i < sampleCount; i++)
        {
            timestamps[i] = startTime.Add(new TimeSpan(step.Ticks * i));
        }

        return timestamps;
    }

    public static double[] InterpolateToTimestamps(DataSeries dataSeries, TimeSpan[] targetTimestamps)
    {
        double[] interpolatedValues = new double[targetTimestamps.Length];
        var points = dataSeries.Points;

        if (points.Count < 2)
            throw new ArgumentException("Data series must have at least 2 points for interpolation");

        for (int i = 0; i < targetTimestamps.Length; i++)
        {
            TimeSpan targetTime = targetTimestamps[i];
            interpolatedValues[i] = InterpolateValue(points, targetTime);
        }

        return interpolatedValues;
    }

    private static double InterpolateValue(List<TimeSeriesPoint> points, TimeSpan targetTime)
    {
        // Targets outside the series take the nearest end value rather than being extrapolated.
        if (targetTime <= points[0].Time)
            return points[0].Value;

        if (targetTime >= points[points.Count - 1].Time)
            return points[points.Count - 1].Value;

        int left = 0;
        int right = points.Count - 1;

        // The binary search keeps points[left].Time <= target < points[right].Time and ends with
        // two adjacent points around the target.
        while (right - left > 1)
        {
            int mid = (left + right) / 2;
            if (points[mid].Time <= targetTime)
                left = mid;
            else
                right = mid;
        }

        TimeSeriesPoint leftPoint = points[left];
        TimeSeriesPoint rightPoint = points[right];

        TimeSpan timeDelta = rightPoint.Time - leftPoint.Time;
        double valueDelta = rightPoint.Value - leftPoint.Value;

        TimeSpan offsetTime = targetTime - leftPoint.Time;
        if (timeDelta.Ticks == 0)
            return leftPoint.Value;

        // For points (0 s, 10) and (4 s, 30) and a target of 1 s, the ratio is 0.25 and the value
        // is 15.
        double ratio = (double)offsetTime.Ticks / (double)timeDelta.Ticks;
        return leftPoint.Value + (ratio * valueDelta);
    }

    public static double[,] ProcessMultipleDataSeries(
        IList<IEnumerable<KeyValuePair<TimeSpan, double>>> inputData,
        int targetSampleCount = 1000)
    {
        // Check if inputData has no series
        if (!inputData.Any())
            throw new ArgumentException("No input data provided");

        // Convert inputData to DataSeries objects
        var allDataSeries = inputData.Select(item => new DataSeries(item)).ToList();

        // Find the common time range for all data series
        var (commonStartTime, commonEndTime) = FindCommonTimeRange(allDataSeries);

        // Generate common timestamps for interpolation
        var targetTimestamps = GenerateUniformTimestamps(commonStartTime, commonEndTime, targetSampleCount);

        // Interpolate each data series to the common timestamps
        var result = new double[allDataSeries.Count, targetSampleCount];

        // Row i of the result is input series i in the given order, and column j is timestamp j.
        for (int i = 0; i < allDataSeries.Count; i++)
        {
            var interpolatedValues = InterpolateToTimestamps(allDataSeries[i], targetTimestamps);

            // Copy the interpolated values to the result array
            for (int j = 0; j < targetSampleCount; j++)
            {
                result[i, j] = interpolatedValues[j];
            }
        }

        return result;
    }
}
