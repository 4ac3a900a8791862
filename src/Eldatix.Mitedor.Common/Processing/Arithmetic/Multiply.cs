namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Sets up and connects two inputs for Multiplication (*).
    /// </summary>
    public class Multiply : GenericDualInputSingleOutput<double, double, double>
    {
        /// <summary>
        /// Sets up the pipeline for Multiplication between two inputs.
        /// </summary>
        /// <param name="inputA">The first double input.</param>
        /// <param name="inputB">The second double input.</param>
        /// <param name="waitForBoth"></param>
        public Multiply(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB, bool waitForBoth = false) : base(inputA, inputB, waitForBoth) { }

        /// <inheritdoc />
        protected override double Process()
        {
            return InputA.Output * InputB.Output;
        }
    }
}
