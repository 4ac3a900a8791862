namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Sets up and connects two inputs for Division (/).
    /// </summary>
    public class Divide : GenericDualInputSingleOutput<double, double, double>
    {
        /// <summary>
        /// Sets up the pipeline for dividing between two inputs.
        /// </summary>
        /// <param name="inputA">The first double input.</param>
        /// <param name="inputB">The second double input.</param>
        /// <param name="waitForBoth"></param>
        public Divide(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB, bool waitForBoth = false) : base(inputA, inputB, waitForBoth) { }

        /// <inheritdoc />
        protected override double Process()
        {
            return InputA.Output / InputB.Output;
        }
    }
}
