using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing
{
    /// <summary>
    /// Array functions of signal processing used by the digital twin and the tool status check.
    /// </summary>
    public static class SignalProcessingFunctionsDT
    {
        /// <summary>
        /// The forward FFT of real samples (see <see cref="global::Lomont.LomontFFT.RealFFT"/>).
        /// </summary>
        public class LomontFFT : global::Lomont.LomontFFT
        {
        }

        /// <summary>
        /// The average of the last samples added, at most the given number of them.
        /// </summary>
        public class MovingAverage
        {
            private readonly Queue<double> samples = new Queue<double>();
            private readonly int size;
            private double sum;

            public MovingAverage(int size)
            {
                this.size = Math.Max(size, 1);
            }

            public double Average => samples.Count == 0 ? 0 : sum / samples.Count;

            public void AddSample(double sample)
            {
                samples.Enqueue(sample);
                sum += sample;
                if (samples.Count > size)
                {
                    sum -= samples.Dequeue();
                }
            }
        }

        /// <summary>
        /// <paramref name="count"/> values from <paramref name="start"/> in steps of <paramref name="step"/>.
        /// </summary>
        public static double[] BuildLinearArray(double start, int count, double step)
        {
            var result = new double[Math.Max(count, 0)];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = start + i * step;
            }
            return result;
        }

        /// <summary>
        /// The values of <paramref name="values"/> (given at the increasing <paramref name="times"/>) linearly interpolated at
        /// <paramref name="newTimes"/>; outside the given times the first or last value.
        /// </summary>
        public static double[] ResampleArray(double[] values, double[] times, double[] newTimes)
        {
            var result = new double[newTimes.Length];
            var count = Math.Min(values.Length, times.Length);
            if (count == 0)
            {
                return result;
            }

            var index = 0;
            for (var i = 0; i < newTimes.Length; i++)
            {
                var time = newTimes[i];
                if (time <= times[0])
                {
                    result[i] = values[0];
                    continue;
                }
                if (time >= times[count - 1])
                {
                    result[i] = values[count - 1];
                    continue;
                }
                if (time < times[index])
                {
                    index = 0;
                }
                while (times[index + 1] < time)
                {
                    index++;
                }
                var span = times[index + 1] - times[index];
                result[i] = span == 0 ? values[index] : values[index] + (values[index + 1] - values[index]) * (time - times[index]) / span;
            }
            return result;
        }

        public static double[] ArrayAddConstant(double[] values, double constant) => values.Select(v => v + constant).ToArray();

        public static double[] ArrayDivideByConstant(double[] values, double constant) => values.Select(v => v / constant).ToArray();

        public static double[] DivideByConstant(double[] values, double constant) => ArrayDivideByConstant(values, constant);

        public static double[] ArrayMultiply(double[] a, double[] b) => TwoArrayMultiply(a, b);

        public static double[] TwoArrayMultiply(double[] a, double[] b) => a.Zip(b, (x, y) => x * y).ToArray();

        public static double[] TwoArrayDivide(double[] a, double[] b) => a.Zip(b, (x, y) => x / y).ToArray();

        /// <summary>
        /// The differences of consecutive values; the first is 0, so that the result has the length of <paramref name="values"/>.
        /// </summary>
        public static double[] ArrayDiff(double[] values)
        {
            var result = new double[values.Length];
            for (var i = 1; i < values.Length; i++)
            {
                result[i] = values[i] - values[i - 1];
            }
            return result;
        }

        public static double[] CumSum(double[] values)
        {
            var result = new double[values.Length];
            double sum = 0;
            for (var i = 0; i < values.Length; i++)
            {
                sum += values[i];
                result[i] = sum;
            }
            return result;
        }

        /// <summary>
        /// Each value replaced by the average of the <paramref name="windowSize"/> values centred on it (fewer at the ends).
        /// </summary>
        public static double[] ArrayMovingAverageFilter(double[] values, int windowSize)
        {
            var result = new double[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                var (from, to) = Window(i, values.Length, windowSize);
                double sum = 0;
                for (var j = from; j <= to; j++)
                {
                    sum += values[j];
                }
                result[i] = sum / (to - from + 1);
            }
            return result;
        }

        /// <summary>
        /// Each value of <paramref name="y"/> replaced by the straight line fitted to the <paramref name="windowSize"/> points centred
        /// on it (fewer at the ends), taken at its <paramref name="x"/>.
        /// </summary>
        public static double[] ArrayMovingLinearFitFilter(double[] x, double[] y, int windowSize)
        {
            var result = new double[y.Length];
            for (var i = 0; i < y.Length; i++)
            {
                var (from, to) = Window(i, y.Length, windowSize);
                var n = to - from + 1;
                double meanX = 0, meanY = 0;
                for (var j = from; j <= to; j++)
                {
                    meanX += x[j] / n;
                    meanY += y[j] / n;
                }
                double covariance = 0, variance = 0;
                for (var j = from; j <= to; j++)
                {
                    covariance += (x[j] - meanX) * (y[j] - meanY);
                    variance += (x[j] - meanX) * (x[j] - meanX);
                }
                var slope = variance == 0 ? 0 : covariance / variance;
                result[i] = meanY + slope * (x[i] - meanX);
            }
            return result;
        }

        private static (int from, int to) Window(int index, int length, int windowSize)
        {
            var half = Math.Max(windowSize, 1) / 2;
            return (Math.Max(index - half, 0), Math.Min(index + half, length - 1));
        }

        public static double SimpleMedian(IEnumerable<double> values)
        {
            var sorted = values.OrderBy(v => v).ToArray();
            if (sorted.Length == 0)
            {
                return double.NaN;
            }
            var middle = sorted.Length / 2;
            return sorted.Length % 2 == 0 ? (sorted[middle - 1] + sorted[middle]) / 2 : sorted[middle];
        }

        /// <summary>
        /// The average and the standard deviation of the values.
        /// </summary>
        public static Tuple<double, double> SimpleAverage(IEnumerable<double> values)
        {
            var array = values.ToArray();
            if (array.Length == 0)
            {
                return Tuple.Create(double.NaN, double.NaN);
            }
            var average = array.Average();
            return Tuple.Create(average, Math.Sqrt(array.Sum(v => (v - average) * (v - average)) / array.Length));
        }

        /// <summary>
        /// The element-wise averages of the first and of the second arrays of the list.
        /// </summary>
        public static Tuple<double[], double[]> AverageTupleArrayList(List<Tuple<double[], double[]>> list)
        {
            var length = list.Count == 0 ? 0 : list[0].Item1.Length;
            var first = new double[length];
            var second = new double[length];
            foreach (var item in list)
            {
                for (var i = 0; i < length; i++)
                {
                    first[i] += item.Item1[i] / list.Count;
                    second[i] += item.Item2[i] / list.Count;
                }
            }
            return Tuple.Create(first, second);
        }

        /// <summary>
        /// The bins of a spectrum (frequencies, first and second channel) from <paramref name="frequencyLow"/> to <paramref name="frequencyHigh"/>.
        /// </summary>
        public static Tuple<double[], double[], double[]> CropFFT(Tuple<double[], double[], double[]> fft, double frequencyLow, double frequencyHigh)
        {
            var indices = Enumerable.Range(0, fft.Item1.Length).Where(i => fft.Item1[i] >= frequencyLow && fft.Item1[i] <= frequencyHigh).ToArray();
            return Tuple.Create(indices.Select(i => fft.Item1[i]).ToArray(), indices.Select(i => fft.Item2[i]).ToArray(), indices.Select(i => fft.Item3[i]).ToArray());
        }

        /// <summary>
        /// The unlikeness of two arrays: one minus their normalised correlation, 0 for arrays of the same shape, 1 when they have nothing in common.
        /// </summary>
        public static double TwoArrayCompare(double[] a, double[] b)
        {
            double product = 0, squaresA = 0, squaresB = 0;
            for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                product += a[i] * b[i];
                squaresA += a[i] * a[i];
                squaresB += b[i] * b[i];
            }
            return squaresA == 0 || squaresB == 0 ? 1 : 1 - product / Math.Sqrt(squaresA * squaresB);
        }

        /// <summary>
        /// A window of <paramref name="length"/> values: 0 before <paramref name="riseStart"/>, a raised cosine rising to 1 up to
        /// <paramref name="riseEnd"/>, 1 up to <paramref name="fallStart"/>, a raised cosine falling to 0 up to <paramref name="fallEnd"/>, then 0.
        /// </summary>
        public static double[] WindowRaisedCosine(int riseStart, int riseEnd, int fallStart, int fallEnd, int length)
        {
            var result = new double[length];
            for (var i = 0; i < length; i++)
            {
                if (i < riseStart || i >= fallEnd)
                {
                    result[i] = 0;
                }
                else if (i < riseEnd)
                {
                    result[i] = 0.5 * (1 - Math.Cos(Math.PI * (i - riseStart) / (riseEnd - riseStart)));
                }
                else if (i < fallStart)
                {
                    result[i] = 1;
                }
                else
                {
                    result[i] = 0.5 * (1 + Math.Cos(Math.PI * (i - fallStart) / (fallEnd - fallStart)));
                }
            }
            return result;
        }
    }
}
