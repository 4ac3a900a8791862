using System;

namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Maps a double value from a source range to a target range.
    /// </summary>
    public class LinearMap : GenericSingleProcessingUnit<double, double>
    {
        /// <summary> Lower limit of the input data range</summary>
        public Double SourceMinimum { get; private set; }

        /// <summary> Upper limit of the input data range</summary>
        public Double SourceMaximum { get; private set; }

        /// <summary> Lower limit of the output data range</summary>
        public Double TargetMinimum { get; private set; }

        /// <summary> Upper limit of the output data range</summary>
        public Double TargetMaximum { get; private set; }

        /// <summary> Pre-calculated slope of the function. </summary>
        private Double _multiplier = 1;

        /// <summary>
        /// Creates an instance of <see cref="LinearMap"/> class.
        /// </summary>
        /// <param name="input">Input data source.</param>
        /// <param name="sourceMinimum">Lower limit of the input data range</param>
        /// <param name="sourceMaximum">Upper limit of the input data range</param>
        /// <param name="targetMinimum">Lower limit of the output data range</param>
        /// <param name="targetMaximum">Upper limit of the output data range</param>
        public LinearMap(ISingleDataSource<double> input, double sourceMinimum, double sourceMaximum, double targetMinimum, double targetMaximum) : base(input)
        {
            SetRanges(sourceMinimum, sourceMaximum, targetMinimum, targetMaximum);
        }

        /// <summary>
        /// Sets the desired ranges to use for the mapping.
        /// </summary>
        /// <param name="sourceMinimum"> Lower input limit.</param>
        /// <param name="sourceMaximum"> Upper input limit.</param>
        /// <param name="targetMinimum"> Lower output limit.</param>
        /// <param name="targetMaximum"> Upper output limit. </param>
        /// <returns></returns>
        public void SetRanges(double sourceMinimum, double sourceMaximum, double targetMinimum, double targetMaximum)
        {
            SourceMinimum = sourceMinimum;
            SourceMaximum = sourceMaximum;

            TargetMinimum = targetMinimum;
            TargetMaximum = targetMaximum;

            _multiplier = (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum);
        }

        /// <inheritdoc />
        protected override double Process()
        {
            return TargetMinimum + (InputValue - SourceMinimum) * _multiplier;
        }
        
    }
}
