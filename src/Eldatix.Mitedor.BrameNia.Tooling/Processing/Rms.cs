/*
 * Turns an array input into one number: the square root of the mean of its squared values.
 */
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// The root mean square of the values of an array.
    /// </summary>
    public class Rms : GenericSingleProcessingUnit<double[], double>
    {
        public Rms(ISingleDataSource<double[]> input) : base(input)
        { }

        protected override double Process()
        {
            var values = InputValue;
            // A null or empty array gives 0, so the division below never runs with a zero length.
            if (values == null || values.Length == 0)
            {
                return 0;
            }

            double sumOfSquares = 0;
            foreach (var value in values)
            {
                sumOfSquares += value * value;
            }
            // Example: {3, 4} gives sumOfSquares 9 + 16 = 25, then 25 / 2 = 12.5, so the result is
            // about 3.54.
            return System.Math.Sqrt(sumOfSquares / values.Length);
        }
    }
}
