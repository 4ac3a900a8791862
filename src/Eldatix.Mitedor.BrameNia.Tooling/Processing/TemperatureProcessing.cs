/*
 * Smooths a temperature sensor's readings with a moving average and scales them by an optional
 * calibration factor, giving the processed temperature.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class TemperatureProcessing : SensorProcessing
    {
        [RecordingValue("Temperature", DataClassification.Processed, "41b00061-2d9e-4438-8f6a-1491d6f12611", UnitOfMeasurement = "°C")]
        public ISingleDataSource<double> OutputTemperature { get; }

        /// <summary>
        /// The sensor source given to the base class is separate from the temperature source whose
        /// readings are processed.
        /// </summary>
        public TemperatureProcessing(ISensorSource inputSource, TemperatureSensorSource input,
            float? temperatureCalibrationFactor, int movingAverageNumberOfSamples = 128, int movingAverageSamplesBeforeInvalidate = 4) : base(inputSource)
        {
            var temperatureMovingAveraged = new MovingAverage(input.Source,
                movingAverageNumberOfSamples, movingAverageSamplesBeforeInvalidate, false, true);
            AddProcessingUnit("temperatureMovingAverage", temperatureMovingAveraged);

            // A null factor means 1; for example, an average of 25.0 with a factor of 1.02 gives
            // 25.5.
            var temperatureCalibrated = new MultiplyConstant(temperatureMovingAveraged, temperatureCalibrationFactor ?? 1);
            AddProcessingUnit("temperatureCalibrated", temperatureCalibrated);

            OutputTemperature = temperatureCalibrated;
        }
    }
}
