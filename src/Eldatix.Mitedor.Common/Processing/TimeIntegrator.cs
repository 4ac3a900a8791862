using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.Common.Processing.Time;

namespace Eldatix.Mitedor.Common.Processing
{
    /// <summary>
    /// Calculates the integration of the inputted value. <br />
    /// It adds the average of the previous and current value times the difference in time from the latest value, = the time integration.
    /// </summary>
    public class TimeIntegrator : SingleProcessingPipeline<double, double>
    {
        /// <summary>
        /// Creates a new instance of <see cref="TimeIntegrator"/>.
        /// </summary>
        /// <param name="input">The input to integrate over time.</param>
        public TimeIntegrator(ISingleDataSource<double> input)
        {
            MovingAverage averageFunction = new MovingAverage(input, 2, 1, true);
            AddProcessingUnit(averageFunction);

            TimeBetweenData timeBetweenAverage = new TimeBetweenData(input);
            AddProcessingUnit(timeBetweenAverage);

            TimeSpanToSeconds functionTimeBetweenAverageValues = new TimeSpanToSeconds(timeBetweenAverage);
            AddProcessingUnit(functionTimeBetweenAverageValues);

            Multiply multiplyFunction = new Multiply(averageFunction, functionTimeBetweenAverageValues, waitForBoth: true);
            AddProcessingUnit(multiplyFunction);

            Accumulator accumulatingFunction = new Accumulator(multiplyFunction);
            AddProcessingUnit(accumulatingFunction);
        }
    }
}
