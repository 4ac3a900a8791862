/*
 * Extension helpers for averages, median, maxima, element-wise scaling and offset, linear
 * interpolation and a power-of-two test. The Average overloads differ on empty or short input:
 * some return 0, some NaN, and some divide by the requested length rather than the count actually
 * read.
 */
namespace Eldatix.Mitedor.Common.Math;

public static class Calculations
{
    /// <summary>
    /// Sums element-wise into a vector of arraySize and divides by the number of arrays, e.g. {1,2}
    /// and {3,4} give {2,3}. No input array may be longer than arraySize, and empty input returns
    /// all zeros.
    /// </summary>
    public static double[] Average(this IEnumerable<double[]> array, int arraySize)
    {
        var result = new double[arraySize];
        var count = 0;
        foreach (var a in array)
        {
            for (var i = 0; i < a.Length; i++)
            {
                result[i] += a[i];
            }
            count++;
        }

        if (count > 0)
        {
            for (var i = 0; i < result.Length; i++)
            {
                result[i] /= count;
            }
        }

        return result;
    }

    /// <summary>
    /// Forwards to the plain double overload, so empty input gives 0.
    /// </summary>
    public static double AverageFallback(this IEnumerable<double> array)
    {
        return Average(array);
    }

    public static double Average(this IEnumerable<double> array)
    {
        var result = 0d;
        var count = 0;
        foreach (var d in array)
        {
            result += d;
            count++;
        }

        return count == 0 ? 0 : result / count;
    }

    /// <summary>
    /// Reads at most length values but always divides by length, so {2,4} with length 4 gives 6/4 =
    /// 1.5.
    /// </summary>
    public static double Average(this IEnumerable<double> array, int length)
    {
        var result = 0d;
        var count = 0;
        foreach (var d in array)
        {
            result += d;
            if (++count == length)
            {
                break;
            }
        }

        return result / length;
    }

    /// <summary>
    /// Mean of the slice from index to index+length-1; a length of zero gives 0/0, which is NaN.
    /// </summary>
    public static double Average(this double[] array, int index, int length)
    {
        var result = 0d;
        var j = index + length;
        for (var i = index; i < j; i++)
        {
            result += array[i];
        }

        return result / length;
    }

    public static double Median(this double[] array, int index, int length)
    {
        // The slice is copied so that sorting leaves the caller's array untouched.
        var localArray = new double[length];
        for (var i = 0; i < length; i++)
        {
            localArray[i] = array[index + i];
        }
        Array.Sort(localArray);
        // For an even length the two middle values are averaged: {3,1,4,2} sorts to 1,2,3,4 and
        // gives 2.5.
        if (length % 2 == 0)
        {
            return (localArray[(length / 2) - 1] + localArray[length / 2]) / 2;
        }

        return localArray[length / 2];
    }

    public static double Max(this double[] array)
    {
        if (array.Length == 0)
        {
            return 0;
        }

        var result = double.MinValue;
        foreach (var d in array)
        {
            result = System.Math.Max(result, d);
        }

        return result;
    }

    public static double Max(this double[] array, int index, int length)
    {
        // There is no empty check here, so a length of 0 returns double.MinValue.
        var result = double.MinValue;
        for (var i = index; i < index + length; i++)
        {
            result = System.Math.Max(result, array[i]);
        }

        return result;
    }

    public static double[] Multiply(this double[] a, double b)
    {
        var result = new double[a.Length];
        for (var i = 0; i < a.Length; i++)
        {
            result[i] = a[i] * b;
        }

        return result;
    }

    public static double[] Subtract(this double[] a, double b)
    {
        var result = new double[a.Length];
        for (var i = 0; i < a.Length; i++)
        {
            result[i] = a[i] - b;
        }

        return result;
    }

    public static double GetLinearPoint(double x1, double x2, double y1, double y2, double x)
    {
        // Point on the line through (x1,y1) and (x2,y2) at x; x1 and x2 must differ. Example:
        // (0,0) and (10,100) at x = 2.5 give 25.
        return ((y2 - y1) / (x2 - x1) * (x - x1)) + y1;
    }

    public static double Average(this IEnumerable<ushort> array)
    {
        var result = 0d;
        var count = 0;
        foreach (var u in array)
        {
            result += u;
            count++;
        }
        // Empty input gives 0/0, which is NaN.
        return result / count;
    }

    public static double Average(this IEnumerable<ushort> array, int length)
    {
        var result = 0d;
        var count = 0;
        foreach (var u in array)
        {
            result += u;
            count += 1;
            // Divides by the count actually read, so a short sequence {2,4} with length 4 gives 3.
            if (count >= length)
            {
                break;
            }
        }

        return result / count;
    }

    public static double Average(this IEnumerable<int> array, int length)
    {
        var result = 0d;
        var count = 0;
        foreach (var u in array)
        {
            result += u;
            count += 1;
            if (count >= length)
            {
                break;
            }
        }

        return result / count;
    }

    public static bool IsPowerOfTwo(ulong x)
    {
        // x & (x-1) clears the lowest set bit, so it is zero only when one bit is set: 8 & 7 = 0
        // gives true, 6 & 5 = 4 gives false. Zero is excluded explicitly.
        return (x != 0) && ((x & (x - 1)) == 0);
    }
}
