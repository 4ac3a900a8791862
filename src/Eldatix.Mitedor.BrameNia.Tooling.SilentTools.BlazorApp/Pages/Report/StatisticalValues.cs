/*
 * Summarizes one set of samples at a timestamp. FromValues sorts a copy of the values and derives
 * mean, population standard deviation, median, min, max and quartiles from it. The raw values are
 * kept in their original order.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

public class StatisticalValues
{
    public TimeSpan Timestamp { get; set; }
    public double Mean { get; set; }
    public double Std { get; set; }
    public double Median { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Q1 { get; set; }
    public double Q3 { get; set; }
    public int Count { get; set; }
    
    // Store all values
    public List<double> AllValues { get; set; } = new();

    /// <summary>
    /// Calculate statistics from a list of values
    /// </summary>
    public static StatisticalValues FromValues(TimeSpan timestamp, List<double> values)
    {
        // Empty input is rejected so that min, max and the mean division never run on zero
        // elements.
        if (values.Count == 0)
            throw new ArgumentException("Values collection cannot be empty", nameof(values));

        // A single value fills every statistic with itself, with zero spread.
        if (values.Count == 1)
        {
            var singleValue = values[0];
            return new StatisticalValues
            {
                Timestamp = timestamp,
                Mean = singleValue,
                Std = 0,
                Median = singleValue,
                Min = singleValue,
                Max = singleValue,
                Q1 = singleValue,
                Q3 = singleValue,
                Count = 1,
                AllValues = new List<double>(values)
            };
        }

        // Sort values for percentile calculations
        var sortedValues = new double[values.Count];
        // Only a copy is sorted, so AllValues keeps the caller's order.
        values.CopyTo(sortedValues);
        Array.Sort(sortedValues);

        var count = sortedValues.Length;
        var min = sortedValues[0];
        var max = sortedValues[count - 1];
        var mean = sortedValues.Sum() / count;

        // Calculate standard deviation
        var variance = sortedValues.Sum(x => Math.Pow(x - mean, 2)) / count;
        var std = Math.Sqrt(variance);

        // Calculate median
        var median = count % 2 == 0 
            ? (sortedValues[count / 2 - 1] + sortedValues[count / 2]) / 2
            : sortedValues[count / 2];

        // Calculate quartiles (25th and 75th percentiles)
        double q1;
        double q3;
        if (count >= 4)
        {
            // Each quartile is the element at the floored index, without interpolation: for count
            // 6, indices floor(1.25)=1 and floor(3.75)=3.
            var q1Index = (int)Math.Floor((count - 1) * 0.25);
            var q3Index = (int)Math.Floor((count - 1) * 0.75);
            q1 = sortedValues[q1Index];
            q3 = sortedValues[q3Index];
        }
        else
        {
            // With two or three values, the quartiles fall back to the extremes.
            q1 = min;
            q3 = max;
        }

        return new StatisticalValues
        {
            Timestamp = timestamp,
            Mean = mean,
            Std = std,
            Median = median,
            Min = min,
            Max = max,
            Q1 = q1,
            Q3 = q3,
            Count = count,
            AllValues = new List<double>(values)
        };
    }
}
