namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Calculates the difference since the last sample. 
    /// </summary>
    public class Difference : GenericSingleProcessingUnit<double, double>
    {
        private double _lastValue = 0;

        /// <summary>
        /// Sets up the processing unit and subscribes to the input.
        /// </summary>
        /// <param name="input"></param>
        public Difference(ISingleDataSource<double> input) : base(input)
        {
        }

        /// <inheritdoc />
        protected override double Process()
        {
            var diff = InputValue - _lastValue;
            _lastValue = InputValue;
            return diff;
        }
    }
}
