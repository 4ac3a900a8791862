using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// This class will find the average for a moving average and a one of moving average
    /// and apply the average of the one of moving average to the first one of
    /// </summary>
    public class AverageOffsetSubtract : SensorProcessing
    {
        private readonly DataSource<double> offsetSource;
        private readonly MovingAverage averageSource;
        private readonly MovingAverage onceOffsetMovingAverage;

        private double lastAverage = double.NaN;

        /// <summary>
        /// This data source contains the data for average calculated from the first part of the signal processing
        /// with the second calculated average subtracted from it.
        /// </summary>
        public ISingleDataSource<double> OutputAverageSubtract { get; }

        /// <summary>
        /// This data source contains the data for the first average with the second average added to it.
        /// </summary>
        public ISingleDataSource<double> OutputSubtract { get; }

        /// <param name="input">The sensor source of the channel.</param>
        /// <param name="channel">The channel to subtract the offset from.</param>
        /// <param name="numberOfSamples">The number of samples of the moving average.</param>
        /// <param name="samplesBeforeInvalidate">The number of samples between two values of the moving average.</param>
        /// <param name="description">The name given to the processing units.</param>
        /// <param name="isOffsetFromStart">If true; the average of the first <paramref name="onceOffsetNumberOfSamples"/> samples becomes the offset.</param>
        /// <param name="onceOffsetNumberOfSamples">The number of samples of the one-off moving average.</param>
        public AverageOffsetSubtract(ISensorSource input, ISingleDataSource<double> channel, int numberOfSamples, int samplesBeforeInvalidate,
            string description, bool isOffsetFromStart, int onceOffsetNumberOfSamples) : base(input)
        {
            offsetSource = new DataSource<double>(0);
            AddProcessingUnit(description + "Offset", offsetSource);

            averageSource = new MovingAverage(channel, numberOfSamples, samplesBeforeInvalidate);
            AddProcessingUnit(description + "Average", averageSource);

            // A new offset shows with the next sample, so that the channels of a sensor stay in step.
            var averageSubtract = new Subtract(averageSource, offsetSource);
            averageSubtract.SetTriggerInvalidateOnInput(1, false);
            AddProcessingUnit(description + "AverageSubtract", averageSubtract);
            OutputAverageSubtract = averageSubtract;

            var subtract = new Subtract(channel, offsetSource);
            subtract.SetTriggerInvalidateOnInput(1, false);
            AddProcessingUnit(description + "Subtract", subtract);
            OutputSubtract = subtract;

            if (isOffsetFromStart)
            {
                onceOffsetMovingAverage = new MovingAverage(channel, onceOffsetNumberOfSamples, onceOffsetNumberOfSamples, true);
                AddProcessingUnit(description + "OnceOffsetAverage", onceOffsetMovingAverage);
                onceOffsetMovingAverage.Invalidated += OnceOffsetMovingAverage_Invalidated;
            }
        }

        private void OnceOffsetMovingAverage_Invalidated(object sender, IndexedInvalidateEventArgs e)
        {
            onceOffsetMovingAverage.Invalidated -= OnceOffsetMovingAverage_Invalidated;
            lastAverage = onceOffsetMovingAverage.Output;
            offsetSource.AddData(lastAverage);
        }

        /// <summary>
        /// Calculates a new offset value for this specific class.
        /// </summary>
        /// <param name="useOldAverage">
        /// If true; use the last average value as the new offset instead of the average from the beginning of called function
        /// </param>
        public void ResetOffset(bool useOldAverage = false)
        {
            double hold = lastAverage;
            lastAverage = averageSource.Output;

            if (useOldAverage)
            {
                if (double.IsNaN(hold))
                    hold = lastAverage;

                offsetSource.AddData(hold);

                return;
            }

            offsetSource.AddData(lastAverage);
        }
    }
}
