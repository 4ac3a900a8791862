using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.Common.Processing;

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
