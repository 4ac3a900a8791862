/*
 * Reduces a double array input to the median of a slice that starts at IndexFrom; a non-positive
 * Count means the rest of the array.
 */
using Eldatix.Mitedor.Common.Math;
using System;

namespace Eldatix.Mitedor.Common.Processing
{
    public class Median : GenericSingleProcessingUnit<double[], double>
    {
        public int IndexFrom { get; set; }
        public int Count { get; set; }

        public Median(ISingleDataSource<double[]> input, int indexFrom = 0, int count = -1) : base(input)
        {
            IndexFrom = indexFrom;
            Count = count;
        }

        protected override double Process()
        {
            var input = InputValue;

            if (input.Length == 0)
            {
                return 0d;
            }

            // For an array of length 10 with IndexFrom 2: Count 5 gives 5 elements, Count 20 is
            // clamped to 8, and Count -1 takes all 8.
            return Calculations.Median(input, IndexFrom, Count > 0 ? System.Math.Min(Count, input.Length - IndexFrom) : input.Length - IndexFrom);
        }
    }
}
