/*
 * Turns a stream of numeric values into sliding-window results: a moving average, or a
 * DataStatistics with average, sample standard deviation, minimum and maximum. Each operator keeps
 * the latest values in a FixedSizeList inside an Rx Scan accumulator and updates running figures
 * as values enter and leave the window. Nothing is emitted until the list is full.
 */
using System;
using System.Reactive.Linq;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Extensions;

public static class Observables
{
    public static System.IObservable<DataStatistics> MovingStatistics<T>(this System.IObservable<T> value, int windowSize)
    {
        var numericType = typeof (T);
        // bool and char count as primitive but are not numeric, and decimal is numeric but not
        // primitive, so three separate checks are needed.
        if (!numericType.IsPrimitive && numericType != typeof(decimal) || numericType == typeof(bool) || numericType == typeof(char))
        {
            throw new ArgumentException("T must be numeric.");
        }
        // A window of 1 is rejected; the later division by n - 1 would then be by zero.
        if (windowSize <= 1)
        {
            throw new ArgumentException("Window size must be a positive integer > 1");
        }

        const double SUM = 0;
        const double SUMX2 = 0;

        // Based on Knuth. Makes numerically stable computation possible without storing everything.

        return value.Scan((new FixedSizeList<double>(windowSize), SUM, SUMX2), (accumulated, element) =>
            {
                var fixedSizeList = accumulated.Item1;
                // Item2 holds the running mean itself, not a sum. With window 3 and inputs 3, 6,
                // 9, the mean goes 1, 3, 6. A fourth input of 12 removes 3 and gives 6 + (12 - 3)
                // / 3 = 9, the mean of 6, 9, 12. The partial means while filling are divided by
                // windowSize, but they are never emitted.
                var item = Convert.ToDouble(element);

                // Until the list is full, nothing leaves the window, so 0 stands for the departing
                // value.
                var removedItem = fixedSizeList.IsFull ? fixedSizeList.First : 0;
                fixedSizeList.Add(item);

                // NewM = M + (x(n) - x(n-k))/k
                var newSum = accumulated.Item2 + (item - removedItem)/windowSize;

                // NewS = S + (x(n) - x(n-k))* ( x(n) + x(n-k) - NewM - M)
                // NOTE: (x(n) - x(n-k)) * ( x(n) + x(n-k) - NewM - M) >= 0 for numeric reasons. Thus, S >= 0.
                var newSumx2 = accumulated.Item3 + (item - removedItem)*(item + removedItem - newSum - accumulated.Item2);
				// Rounding can push the accumulated squared deviation slightly below zero, and
				// Sqrt would then return NaN, so it is clamped to 0.
				if (newSumx2 < 0)
				{
				    newSumx2 = 0;
				}
            
                // (NewM, NewS)
                return (accumulated.Item1, newSum, newSumx2);
            })
            .Where(s => s.Item1.IsFull)
            .Select(s =>
                {
                    // Minimum and maximum are found by scanning the whole buffer on every
                    // emission, which costs time proportional to the window size.
                    var min = double.MaxValue;
                    var max = double.MinValue;
                    foreach (var el in s.Item1)
                    {
                        if (el < min) {min = el;}
                        if (el > max) {max = el;}
                    }

                    var n = s.Item1.Count;
                    // Item3 is divided by n - 1, which makes this the sample standard deviation,
                    // not the population one.
                    var std = System.Math.Sqrt(s.Item3 / (n - 1));
                    return new DataStatistics { Average = s.Item2, StandardDeviation = std, Max = max, Min = min };
                });
    }

    public static System.IObservable<double> MovingAverage<T>(this System.IObservable<T> value, int windowSize)
    {
        var numericType = typeof (T);
        if (!numericType.IsPrimitive && numericType != typeof(decimal) || numericType == typeof(bool) || numericType == typeof(char))
        {
            throw new ArgumentException("T must be numeric.");
        }
        if (windowSize <= 1)
        {
            throw new ArgumentException("Window size must be a positive integer > 1");
        }

        const double SUM = 0;

        return value.Scan((new FixedSizeList<double>(windowSize), SUM), (accumulated, element) =>
            {
                var fixedSizeList = accumulated.Item1;
                var item = Convert.ToDouble(element);

                var removedItem = fixedSizeList.IsFull ? fixedSizeList.First : 0;
                fixedSizeList.Add(item);

                // Here Item2 is a true running sum. With window 3, inputs 3, 6, 9 give 18; then 12
                // gives 18 + 12 - 3 = 27, which is emitted as 27 / 3 = 9.
                var newSum = accumulated.Item2 + item - removedItem;
            
                return (accumulated.Item1, newSum);
            })
            .Where(s => s.Item1.IsFull)
            .Select(s =>
                {
                    return s.Item2 / s.Item1.Count;
                });
    }
}
