/*
 * Clamps each input value into the range from Minimum to Maximum; both bounds are read on every
 * call, so they can change while running.
 */
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// Limits a double value to a range.
    /// </summary>
    public class SetBetween : GenericSingleProcessingUnit<double, double>
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public SetBetween(ISingleDataSource<double> input, double minimum, double maximum) : base(input)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        /// <summary>
        /// Max lifts the value to Minimum, then Min caps it at Maximum, so if Minimum exceeds
        /// Maximum the result is always Maximum: with minimum 5 and maximum 2, input 0 gives 2.
        /// </summary>
        protected override double Process() => System.Math.Min(System.Math.Max(InputValue, Minimum), Maximum);
    }
}
