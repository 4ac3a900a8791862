/*
 * Single-input unit that outputs the input value minus Constant; changing Constant affects later
 * Process calls.
 */
namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    public class SubtractConstant : GenericSingleProcessingUnit<double, double>
    {
        public double Constant { get; set; }

        public SubtractConstant(ISingleDataSource<double> input, double constant) : base(input) {
            Constant = constant;
        }

        protected override double Process()
        {
            return InputValue - Constant;
        }

    }
}
