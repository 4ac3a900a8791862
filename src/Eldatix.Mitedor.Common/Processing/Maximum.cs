/*
 * Reduces a double array input to its largest element, using Calculations.Max on each Process
 * call.
 */
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Processing
{
    public class Maximum : GenericSingleProcessingUnit<double[], double>
    {
        public Maximum(ISingleDataSource<double[]> input) : base(input)
        {}

        protected override double Process()
        {
            return Calculations.Max(InputValue);
        }
    }
}
