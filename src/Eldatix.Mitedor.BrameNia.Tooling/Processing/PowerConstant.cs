/*
 * Raises each input value to the power held in Exponent, which is read again on every call and so
 * can be changed while running.
 */
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// Raises a double value to a constant power.
    /// </summary>
    public class PowerConstant : GenericSingleProcessingUnit<double, double>
    {
        public double Exponent { get; set; }

        public PowerConstant(ISingleDataSource<double> input, double exponent) : base(input)
        {
            Exponent = exponent;
        }

        /// <summary>
        /// Math.Pow gives NaN for a negative input with a non-integer exponent, and infinity for 0
        /// with a negative exponent.
        /// </summary>
        protected override double Process() => System.Math.Pow(InputValue, Exponent);
    }
}
