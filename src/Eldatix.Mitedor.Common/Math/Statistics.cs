namespace Eldatix.Mitedor.Common.Math
{
    public static class Statistics
    {
        /// <summary>
        /// Helper method used to calculate the standard deviation of a set of values.
        /// </summary>
        /// <param name="array">The array to calculate standard deviation for.</param>
        /// <param name="arrayLength">The number of items in the array.</param>
        /// <returns>The standard deviation.</returns>
        public static double GetStandardDeviation(this IEnumerable<double> array, int arrayLength)
        {
            return array.GetStandardDeviation(Calculations.Average(array), arrayLength);
        }

        public static double GetStandardDeviation(this IEnumerable<double> input)
        {
            var array = input.ToArray();
            return array.GetStandardDeviation(Calculations.Average(array), array.Length);
        }

        public static double GetStandardDeviation(this double[] array)
        {
            if (array.Length < 2)
            {
                return 0;
            }

            var average = array.Average();
            var sum = 0d;
            foreach (var val in array)
            {
                sum += System.Math.Pow(val - average, 2);
            }
            return System.Math.Sqrt(sum / array.Length);
        }

        /// <summary>
        /// Helper method used to calculate the standard deviation of a set of values.
        /// </summary>
        /// <param name="array">The array to calculate standard deviation for.</param>
        /// <param name="average">Pre calculated average.</param>
        /// <returns>The standard deviation.</returns>
        public static double GetStandardDeviation(this double[] array, double average)
        {
            if (array.Length < 2)
            {
                return 0;
            }

            var sum = 0d;
            foreach (var val in array)
            {
                sum += System.Math.Pow(val - average, 2);
            }
            return System.Math.Sqrt(sum / array.Length);
        }

        /// <summary>
        /// Helper method used to calculate the standard deviation of a set of values.
        /// </summary>
        /// <param name="array">The array to calculate standard deviation for.</param>
        /// <param name="average">Pre calculated average.</param>
        /// <param name="arrayLength">The number of items in the array.</param>
        /// <returns>The standard deviation.</returns>
        public static double GetStandardDeviation(this IEnumerable<double> array, double average, int arrayLength)
        {
            if (arrayLength < 2)
            {
                return 0;
            }

            var sum = 0d;
            foreach (var value in array)
            {
                sum += System.Math.Pow(value - average, 2);
            }

            return System.Math.Sqrt(sum / arrayLength);
        }

        /// <summary>
        /// Helper method used to calculate the standard deviation of an array of double arrays.
        /// </summary>
        /// <param name="array">The data to calculate standard deviation for.</param>
        /// <param name="arrayLength">Number of items in outer array.</param>
        /// <returns>The standard deviation.</returns>
        public static double[] GetStandardDeviation(this IEnumerable<double[]> array, int arrayLength)
        {
            return array.GetStandardDeviation(array.Average(array.FirstOrDefault()?.Length ?? 0), arrayLength);
        }

        /// <summary>
        /// Helper method used to calculate the standard deviation of an array of double arrays.
        /// </summary>
        /// <param name="array">The data to calculate standard deviation for.</param>
        /// <param name="average">Pre calculated average.</param>
        /// <param name="arrayLength">Number of items in outer array.</param>
        /// <returns>The standard deviation.</returns>
        public static double[] GetStandardDeviation(this IEnumerable<double[]> array, double[] average, int arrayLength)
        {
            if (arrayLength < 1)
            {
                return new double[1];
            }
            if (arrayLength < 2)
            {
                return new double[arrayLength];
            }
            var result = new double[average.Length];
            foreach (var a in array)
            {
                for (var i = 0; i < a.Length; i++)
                {
                    result[i] += System.Math.Pow(a[i] - average[i], 2);
                }
            }
            for (var h = 0; h < result.Length; h++)
            {
                result[h] = System.Math.Sqrt(result[h] / (arrayLength - 1));
            }

            return result;
        }

        /// <summary>
        /// Calculates the median value from an array.
        /// </summary>
        /// <param name="array">The data to calculate median value for.</param>
        /// <returns>The median value.</returns>
        public static double GetMedian(this double[] array)
        {
            if (array.Length == 0)
            {
                return 0;
            }

            if (array.Length == 1)
            {
                return array[0];
            }
            Array.Sort(array);
            if (array.Length % 2 == 0)
            {
                return (array[(array.Length / 2)] + array[(array.Length / 2) - 1]) / 2;
            }

            return array[(array.Length / 2)];
        }
    }
}
