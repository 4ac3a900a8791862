using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// The absolute value of a double value.
    /// </summary>
    public class Absolute : GenericSingleProcessingUnit<double, double>
    {
        public Absolute(ISingleDataSource<double> input) : base(input)
        { }

        protected override double Process() => System.Math.Abs(InputValue);
    }
}
