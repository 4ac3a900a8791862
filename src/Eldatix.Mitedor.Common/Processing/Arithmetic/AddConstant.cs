namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Adds a double constant to a double processing unit.
    /// </summary>
    public class AddConstant : GenericSingleProcessingUnit<double, double>
    {
        /// <summary>
        /// The constant to add to the processing unit.
        /// </summary>
        public double Constant { get; set; }

        /// <summary>
        /// Sets up the processing unit and the constant <see cref="Constant"/>.
        /// </summary>
        /// <param name="input"> The input to subscribe to, to process.</param>
        /// <param name="constant"> The constant to set <see cref="Constant"/> to. </param>
        public AddConstant(ISingleDataSource<double> input, double constant) : base(input) 
        {
            this.Constant = constant;
        }

        /// <inheritdoc />
        protected override double Process() => InputValue + Constant;
    }
}
