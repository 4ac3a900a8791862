namespace Eldatix.Mitedor.Common.Processing.Converters
{
    /// <summary>
    /// Converts a double value in mm to a value in inches
    /// </summary>
    public class MillimeterToInch : GenericSingleProcessingUnit<double, double>
    {
        private const double SENSITIVITY = 1 / 25.4;

        /// <summary>
        /// Creates a <see cref="MillimeterToInch"/> instance.
        /// </summary>
        /// <param name="input">The input in millimeters.</param>
        public MillimeterToInch(ISingleDataSource<double> input) : base(input)
        { }

        /// <inheritdoc />
        protected override double Process()
        {
            return Convert(InputValue);
        }

        /// <summary>  
        /// Static method used to convert one value to another (used without creating any instances of the converter). 
        /// </summary>
        /// <param name="input"> Value to convert in millimeter.</param>
        /// <returns> The value in inches</returns>
        public static double Convert(double input)
        {
            return input * SENSITIVITY;
        }
    }
}
