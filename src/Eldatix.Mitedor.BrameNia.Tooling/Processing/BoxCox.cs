using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// The two-parameter Box-Cox transform of a double value: ((x + shift)^lambda - 1) / lambda, or ln(x + shift) when lambda is 0.
    /// </summary>
    public class BoxCox : GenericSingleProcessingUnit<double, double>
    {
        public double Lambda { get; set; }

        public double Shift { get; set; }

        public BoxCox(ISingleDataSource<double> input, double lambda, double shift = 0) : base(input)
        {
            Lambda = lambda;
            Shift = shift;
        }

        protected override double Process()
        {
            var value = InputValue + Shift;
            return Lambda == 0 ? System.Math.Log(value) : (System.Math.Pow(value, Lambda) - 1) / Lambda;
        }
    }
}
