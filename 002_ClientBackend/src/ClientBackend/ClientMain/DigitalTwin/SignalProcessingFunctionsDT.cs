using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin;

/// <summary>
/// Array functions of the digital twin and the tool status check: sampled signals as arrays, times and
/// frequencies as ascending arrays beside them.
/// </summary>
public static class SignalProcessingFunctionsDT
{
    /// <summary>
    /// The Lomont FFT: <see cref="Lomont.LomontFFT.RealFFT"/> transforms real samples in place.
    /// </summary>
    public class LomontFFT : Lomont.LomontFFT
    {
    }

    /// <summary>
    /// Average of the last samples added.
    /// </summary>
    public class MovingAverage(int size)
    {
        private readonly Queue<double> samples = new();
        private double sum;

        public double Average => samples.Count == 0 ? 0 : sum / samples.Count;

        public void AddSample(double sample)
        {
            samples.Enqueue(sample);
            sum += sample;
            if (samples.Count > Math.Max(size, 1))
            {
                sum -= samples.Dequeue();
            }
        }
    }

    /// <returns><paramref name="count"/> values from <paramref name="start"/> in steps of <paramref name="step"/>.</returns>
    public static double[] BuildLinearArray(double start, int count, double step) =>
        Enumerable.Range(0, Math.Max(count, 0)).Select(i => start + i * step).ToArray();

    /// <summary>
    /// Linear interpolation of <paramref name="values"/>, given at <paramref name="positions"/>, at <paramref name="newPositions"/>;
    /// outside the given positions the first or last value holds.
    /// </summary>
    public static double[] ResampleArray(double[] values, double[] positions, double[] newPositions)
    {
        var result = new double[newPositions.Length];
        int j = 0;
        for (int i = 0; i < newPositions.Length; i++)
        {
            double x = newPositions[i];
            if (x <= positions[0])
            {
                result[i] = values[0];
                continue;
            }
            if (x >= positions[^1])
            {
                result[i] = values[^1];
                continue;
            }
            if (positions[j] > x)
            {
                j = 0;
            }
            while (positions[j + 1] < x)
            {
                j++;
            }
            double span = positions[j + 1] - positions[j];
            result[i] = span == 0 ? values[j] : values[j] + (values[j + 1] - values[j]) * (x - positions[j]) / span;
        }
        return result;
    }

    public static double[] ArrayAddConstant(double[] values, double constant) => values.Select(v => v + constant).ToArray();

    public static double[] ArrayDivideByConstant(double[] values, double constant) => values.Select(v => v / constant).ToArray();

    public static double[] DivideByConstant(double[] values, double constant) => ArrayDivideByConstant(values, constant);

    public static double[] TwoArrayMultiply(double[] first, double[] second) => first.Zip(second, (a, b) => a * b).ToArray();

    public static double[] ArrayMultiply(double[] first, double[] second) => TwoArrayMultiply(first, second);

    public static double[] TwoArrayDivide(double[] first, double[] second) => first.Zip(second, (a, b) => a / b).ToArray();

    /// <returns>The difference of each value to the one before it; 0 for the first value.</returns>
    public static double[] ArrayDiff(double[] values) =>
        values.Select((v, i) => i == 0 ? 0 : v - values[i - 1]).ToArray();

    public static double[] CumSum(double[] values)
    {
        var result = new double[values.Length];
        double sum = 0;
        for (int i = 0; i < values.Length; i++)
        {
            sum += values[i];
            result[i] = sum;
        }
        return result;
    }

    public static double SimpleMedian(double[] values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        int middle = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }

    /// <returns>The mean and the standard deviation.</returns>
    public static Tuple<double, double> SimpleAverage(double[] values)
    {
        double mean = values.Average();
        return new Tuple<double, double>(mean, Math.Sqrt(values.Average(v => (v - mean) * (v - mean))));
    }

    /// <returns>The mean of each value with its neighbours, <paramref name="count"/> values in all.</returns>
    public static double[] ArrayMovingAverageFilter(double[] values, int count) =>
        values.Select((_, i) => Window(values.Length, i, count).Average(k => values[k])).ToArray();

    /// <returns>Each value taken from the straight line fitted to it and its neighbours, <paramref name="count"/> values in all.</returns>
    public static double[] ArrayMovingLinearFitFilter(double[] positions, double[] values, int count)
    {
        var result = new double[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            var window = Window(values.Length, i, count).ToArray();
            double meanX = window.Average(k => positions[k]);
            double meanY = window.Average(k => values[k]);
            double sxx = window.Sum(k => (positions[k] - meanX) * (positions[k] - meanX));
            double slope = sxx == 0 ? 0 : window.Sum(k => (positions[k] - meanX) * (values[k] - meanY)) / sxx;
            result[i] = meanY + slope * (positions[i] - meanX);
        }
        return result;
    }

    private static IEnumerable<int> Window(int length, int center, int count)
    {
        int half = Math.Max(count, 1) / 2;
        int from = Math.Max(center - half, 0);
        return Enumerable.Range(from, Math.Min(center + half, length - 1) - from + 1);
    }

    /// <summary>
    /// Window of <paramref name="length"/> samples: 0 before <paramref name="riseStart"/>, a raised cosine up to 1 at
    /// <paramref name="riseEnd"/>, 1 up to <paramref name="fallStart"/>, a raised cosine down to 0 at <paramref name="fallEnd"/>.
    /// </summary>
    public static double[] WindowRaisedCosine(int riseStart, int riseEnd, int fallStart, int fallEnd, int length)
    {
        var window = new double[length];
        for (int i = 0; i < length; i++)
        {
            if (i < riseStart || i >= fallEnd)
                window[i] = 0;
            else if (i < riseEnd)
                window[i] = 0.5 - 0.5 * Math.Cos(Math.PI * (i - riseStart) / (riseEnd - riseStart));
            else if (i < fallStart)
                window[i] = 1;
            else
                window[i] = 0.5 + 0.5 * Math.Cos(Math.PI * (i - fallStart) / (fallEnd - fallStart));
        }
        return window;
    }

    /// <returns>The mean of the first and of the second arrays, value by value.</returns>
    public static Tuple<double[], double[]> AverageTupleArrayList(List<Tuple<double[], double[]>> list) =>
        new(list[0].Item1.Select((_, i) => list.Average(t => t.Item1[i])).ToArray(),
            list[0].Item2.Select((_, i) => list.Average(t => t.Item2[i])).ToArray());

    /// <returns>The frequencies from <paramref name="low"/> to <paramref name="high"/> with their values.</returns>
    public static Tuple<double[], double[], double[]> CropFFT(Tuple<double[], double[], double[]> fft, double low, double high)
    {
        var kept = fft.Item1.Select((f, i) => (f, i)).Where(p => p.f >= low && p.f <= high).Select(p => p.i).ToArray();
        return new(kept.Select(i => fft.Item1[i]).ToArray(), kept.Select(i => fft.Item2[i]).ToArray(), kept.Select(i => fft.Item3[i]).ToArray());
    }

    /// <returns>The relative difference of two arrays: 0 when equal, 1 when nothing is shared.</returns>
    public static double TwoArrayCompare(double[] first, double[] second)
    {
        double total = first.Zip(second, (a, b) => Math.Abs(a) + Math.Abs(b)).Sum();
        return total == 0 ? 0 : first.Zip(second, (a, b) => Math.Abs(a - b)).Sum() / total;
    }
}
