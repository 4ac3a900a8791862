namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Unary negation operator for a double value.
    /// </summary>
    public class Negate : GenericSingleProcessingUnit<double, double>
    {
        /// <summary>
        /// Sets up the pipeline for negation and subscribes to the input.
        /// </summary>
        /// <param name="input"></param>
        public Negate(ISingleDataSource<double> input) : base(input)
        { }

        /// <inheritdoc />
        protected override double Process()
        {
            return -InputValue;
        }
    }
}
