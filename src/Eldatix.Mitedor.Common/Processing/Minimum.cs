/*
 * Reduces a double array input to its smallest element with LINQ Min, which throws on an empty
 * array.
 */
using System.Linq;

namespace Eldatix.Mitedor.Common.Processing
{
    public class Minimum : GenericSingleProcessingUnit<double[], double>
    {
        public Minimum(ISingleDataSource<double[]> input) : base(input)
        { }

        protected override double Process()
        {
            return InputValue.Min();
        }
    }
}
