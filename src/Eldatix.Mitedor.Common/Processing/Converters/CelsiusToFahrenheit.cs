namespace Eldatix.Mitedor.Common.Processing.Converters
{
    /// <summary>
    /// Converts a double value from celsius to fahrenheit.
    /// </summary>
    public class CelsiusToFahrenheit: GenericSingleProcessingUnit<double, double>
    {
        /// <summary>
        /// Calculates the value in fahrenheit.
        /// </summary>
        /// <param name="input"></param>
        public CelsiusToFahrenheit(ISingleDataSource<double> input): base(input)
        { }

        /// <inheritdoc />
        protected override double Process()
        {
            return Convert(InputValue);
        }

        const double OFFSET = 32;
        const double SENSITIVITY = 1.8;

        /// <summary>  
        /// Static method used to convert one value to another (used without creating any instances of the converter). 
        /// </summary>
        /// <param name="input"> Value to convert in celsius </param>
        /// <returns> The value in fahrenheit</returns>
        public static double Convert(double input)
        {
            return (input * SENSITIVITY) + OFFSET;
        }
        
    }
}
