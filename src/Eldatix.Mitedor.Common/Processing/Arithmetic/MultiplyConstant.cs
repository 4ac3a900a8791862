namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Multiplies a double constant with a double processing unit.
    /// </summary>
    public class MultiplyConstant : GenericSingleProcessingUnit<double, double>
    {
        /// <summary>
        /// The constant to multiply by on the processing unit.
        /// </summary>
        public double Constant { get; set; }

        /// <summary>
        /// Creates an instance for multiplying a constant with a processing unit.
        /// </summary>
        /// <param name="input"> The input to subscribe to, to process.</param>
        /// <param name="constant"> The constant to set <see cref="Constant"/> to. </param>
        public MultiplyConstant(ISingleDataSource<double> input, double constant) : base(input) 
        {
            this.Constant = constant;
        }

        /// <inheritdoc />
        protected override double Process() => InputValue * Constant;
    }
}
