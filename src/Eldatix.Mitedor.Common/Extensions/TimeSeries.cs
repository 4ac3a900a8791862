/*
 * Resamples a time-keyed series onto an even grid starting at zero. Each grid point is estimated
 * by linear interpolation between the two samples around it. Keys must be in ascending order,
 * because EstimateDataPoint finds them with a binary search. Grid points before the first sample
 * come back as null from ResampleSeriesNullable and as 0 from ResampleSeries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Extensions;

public static class TimeSeries
{
	public static IEnumerable<double> ResampleSeries(this IEnumerable<KeyValuePair<TimeSpan, double>> series, TimeSpan step, int? resampledPoints = null)
		=> ResampleSeriesNullable(series, step, resampledPoints).Select(it => it.GetValueOrDefault());

	public static IEnumerable<double?> ResampleSeriesNullable(this IEnumerable<KeyValuePair<TimeSpan, double>> series, TimeSpan step, int? resampledPoints = null)
	{
		var time = series.Select(it => it.Key).ToList();
		var data = series.Select(it => it.Value).ToList();

		// An empty series throws here.
		var start = time.First();
		var end = time.Last();

		// The default count is end / step rounded up, e.g. end 10s and step 3s give points 0, 3, 6
		// and 9s; the loop also stops past end, so interpolation is never asked for beyond the
		// last sample.
		resampledPoints ??= (int) System.Math.Ceiling(end / step);

		var resampled = new List<double?>();

		for (var i = 0; i < resampledPoints && (step * i) <= end; i++)
		{
			var point = step * i;
			if (point < start)
				resampled.Add(null);
			else
			{
				var value = EstimateDataPoint(series, point);
				resampled.Add(value);
			}
		}

		return resampled;
	}

	public static double EstimateDataPoint(this IEnumerable<KeyValuePair<TimeSpan, double>> series, TimeSpan time)
	{
		var times = series.Select(it => it.Key).ToList();
		var data = series.Select(it => it.Value).ToList();

		var index = times.BinarySearch(time);

		if (index >= 0)
			return data[index];

		// ~index is the insertion point, so 0 or Count means time lies before the first or after
		// the last sample.
		index = ~index;

		if (index == 0 || index >= times.Count)
			throw new ArgumentOutOfRangeException("time", "Time is outside the range of the series");

		var end = index;
		var start = index - 1;

		var minTime = times[start];
		var maxTime = times[end];

		var minValue = data[start];
		var maxValue = data[end];

		// E.g. samples (2s, 10) and (4s, 20) give 10 + 10 * (1s / 2s) = 15 at 3s.
		return minValue + (maxValue - minValue) * (time - minTime) / (maxTime - minTime);
	}
}
