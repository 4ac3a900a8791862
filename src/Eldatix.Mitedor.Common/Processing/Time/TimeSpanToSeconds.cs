using System;

namespace Eldatix.Mitedor.Common.Processing.Time
{
    /// <summary>
    /// Converts the input TimeSpan value to seconds. 
    /// </summary>
    public class TimeSpanToSeconds: GenericSingleProcessingUnit<TimeSpan, Double>
    {
        /// <summary>
        /// Creates a new instance of <see cref="TimeSpanToSeconds"/>.
        /// </summary>
        /// <param name="input"></param>
        public TimeSpanToSeconds(ISingleDataSource<TimeSpan> input) : base(input)
        { }

        /// <summary>
        /// Returns the total time in seconds of the inputted TimeSpan.
        /// </summary>
        /// <returns></returns>
        protected override double Process() => InputValue.TotalSeconds;
    }
}
