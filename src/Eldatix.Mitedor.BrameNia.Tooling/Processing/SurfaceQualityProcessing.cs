/*
 * Derives surface-finish, finish-accelerance and vibration scores from the X axis of an
 * accelerometer. A moving FFT of X feeds two band-pass filters whose frequency limits come from
 * the app settings. The displacement band is integrated twice, averaged, smoothed, mapped and
 * clamped to 0..1 as the surface finish, and its raw band values give the accelerance score the
 * same way. The vibration band's maximum and average are floored, divided, taken through a
 * logarithm and squared. The result is then mapped, smoothed, clamped and passed through a gate
 * that callers can open or close.
 */
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;
using System.Linq;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class SurfaceQualityProcessing : SensorProcessing
    {
        private readonly GateConstant<double> _VibrationGateConstant;
        /// <summary>
        /// Not exposed as a property; only SetSurfaceFinishAcceleranceLinearMap changes its range.
        /// </summary>
        private LinearMap SurfaceFinishAcceleranceLinearMap;

        [RecordingValue("SurfaceFinish", DataClassification.Processed, "0a579244-3b90-41db-a99d-f8e049c76f19", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputSurfaceFinish { get; }

        [RecordingValue("SurfaceFinishAcc", DataClassification.Processed, "0a579244-3b90-41db-a99d-f8e049c76f20", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputFinishAccelerance { get; }

        [RecordingValue("Vibration", DataClassification.Processed, "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputVibration => _VibrationGateConstant;

        public ISingleDataSource<double> OutputVibAvg { get; }

        public ISingleDataSource<double> OutputVibMax { get; }

        public bool IsVibrationGateOpen { get => _VibrationGateConstant.IsOpen; set => _VibrationGateConstant.IsOpen = value; }

        public LinearMap SurfaceFinishLinearMap { get; private set; }

        public LinearMap VibrationLevelLinearMap { get; private set; }

        /// <summary>
        /// Only the source range changes; the target stays 0..1, and the clamp after the map keeps
        /// the output there.
        /// </summary>
        public void SetSurfaceLinearMap(double sourceMinimum, double sourceMaximum)
        {
            SurfaceFinishLinearMap.SetRanges(sourceMinimum, sourceMaximum, 0, 1);
        }

        public void SetSurfaceFinishAcceleranceLinearMap(double sourceMinimum, double sourceMaximum)
        {
            SurfaceFinishAcceleranceLinearMap.SetRanges(sourceMinimum, sourceMaximum, 0, 1);
        }

        /// <summary>
        /// Same rule as the other setters, except that here the mapped value is still smoothed
        /// before it is clamped.
        /// </summary>
        public void SetVibrationLinearMap(double sourceMinimum, double sourceMaximum)
        {
            VibrationLevelLinearMap.SetRanges(sourceMinimum, sourceMaximum, 0, 1);
        }

        public SurfaceQualityProcessing(IAccelerometerSource input, AccelerometerAppSettings accelerometerAppSettings) : base(input)
        {
            // The FFT window is 1024 samples and is invalidated after one input buffer's worth of
            // samples; both band-pass filters share this one FFT.
            var movingFFTX = new MovingFft(input.X, windowSize: 1024, samplesBeforeInvalidate: input.BufferSize, sampleRate: input.SampleRate);
            AddProcessingUnit("movingFFTX", movingFFTX);

            // A missing low or high limit becomes 0.
            var xFinishBandpass = new BandPass(movingFFTX, accelerometerAppSettings.DisplacementSearchFrequencyLow ?? 0, accelerometerAppSettings.DisplacementSearchFrequencyHigh ?? 0, zeroer: true);
            AddProcessingUnit("xFinishBandpass", xFinishBandpass);

            var xIntegrated = new FrequencyDomainIntegrator(xFinishBandpass);
            AddProcessingUnit("xIntegrated", xIntegrated);

            var xIntegrated2 = new FrequencyDomainIntegrator(xIntegrated);
            AddProcessingUnit("xIntegrated2", xIntegrated2);

            // The average reads the second integrator's output at index 1, cast to an array
            // source; if that output had another type, the cast would fail at run time.
            var xDisplacementAverage = new Average((ISingleDataSource<double[]>)xIntegrated2.Outputs[1], 0);
            AddProcessingUnit("xDisplacementAverage", xDisplacementAverage);

            var movingAverage = new MovingAverage(xDisplacementAverage, 12);
            AddProcessingUnit("surfaceFinishMovingAverage", movingAverage);

            // The default source range 1.1784e-06 to 0.2946e-3 maps to 0..1, so a smoothed value
            // of about 1.479e-4 gives 0.5. Values outside the range are clamped by the next stage.
            SurfaceFinishLinearMap = new LinearMap(movingAverage, 1.1784e-06, 0.294600e-3, 0, 1);
            AddProcessingUnit("SurfaceFinishLinearMap", SurfaceFinishLinearMap);

            var surfaceFinish = new SetBetween(SurfaceFinishLinearMap, 0, 1);
            AddProcessingUnit("surfaceFinishSetBetween", surfaceFinish);
            OutputSurfaceFinish = surfaceFinish;

            var movingAverageFinishAccelerance = new MovingAverage(new Average(xFinishBandpass.Values, 0), 12);
            AddProcessingUnit("surfaceAcceleranceMovingAverage", movingAverageFinishAccelerance);

            SurfaceFinishAcceleranceLinearMap = new LinearMap(movingAverageFinishAccelerance, sourceMinimum: 0, sourceMaximum: 100.0D, targetMinimum: 0, targetMaximum: 1);
            var surfaceFinishAccelerance = new SetBetween(SurfaceFinishAcceleranceLinearMap, 0, 1);
            OutputFinishAccelerance = surfaceFinishAccelerance;

            var xVibrationBandpass = new BandPass(movingFFTX, accelerometerAppSettings.VibrationSearchFrequencyLow ?? 0, accelerometerAppSettings.VibrationSearchFrequencyHigh ?? 0, zeroer: true);
            AddProcessingUnit("xVibrationBandpass", xVibrationBandpass);

            var xVibrationAverage = new Average(xVibrationBandpass.Values, 0);
            AddProcessingUnit("xVibrationAverage", xVibrationAverage);

            var xVibrationMaximum = new Maximum(xVibrationBandpass.Values);
            AddProcessingUnit("xVibrationMaximum", xVibrationMaximum);

            // Math.Max sets a floor, not a cap: averages below 12 become 12 and maxima below 100
            // become 100. The later division therefore never has a zero denominator, and its ratio
            // stays positive, which keeps the logarithm defined.
            var xVibrationAverageCapped = new SingleProcessingUnit<double, double>(xVibrationAverage, inputValue => Math.Max(inputValue, 12));
            AddProcessingUnit("xVibrationAverageCapped", xVibrationAverageCapped);

            var xVibrationMaximumCapped = new SingleProcessingUnit<double, double>(xVibrationMaximum, inputValue => Math.Max(inputValue, 100));
            AddProcessingUnit("xVibrationMaximumCapped", xVibrationMaximumCapped);

            OutputVibAvg = xVibrationAverageCapped;
            OutputVibMax = xVibrationMaximumCapped;

            // Example: an average of 5 and a maximum of 50 become 12 and 100, giving a ratio of
            // about 8.33.
            var vibrationLevelDivide = new Divide(xVibrationMaximumCapped, xVibrationAverageCapped, waitForBoth: true);
            AddProcessingUnit("vibrationLevelDivision", vibrationLevelDivide);

            var vibrationLevelLogarithm = new Logarithm(vibrationLevelDivide);
            AddProcessingUnit("vibrationLevelLogarithm", vibrationLevelLogarithm);

            var vibrationLevelPower = new PowerConstant(vibrationLevelLogarithm, 2);
            AddProcessingUnit("vibrationLevelPower", vibrationLevelPower);

            // The default range 5.5 to 35 applies to the squared logarithm, so a squared value of
            // 20.25 maps to 0.5.
            VibrationLevelLinearMap = new LinearMap(vibrationLevelPower, 5.5, 35, 0, 1);
            AddProcessingUnit("VibrationLevelLinearMap", VibrationLevelLinearMap);

            var vibrationLevelMovingAverage = new MovingAverage(VibrationLevelLinearMap, 5);
            AddProcessingUnit("vibrationLevelMovingAverage", vibrationLevelMovingAverage);

            var vibrationLevelSetBetween = new SetBetween(vibrationLevelMovingAverage, 0, 1);
            AddProcessingUnit("vibrationLevelSetBetween", vibrationLevelSetBetween);

            // Stored in the field behind OutputVibration and IsVibrationGateOpen, so toggling that
            // property acts on this last stage.
            var vibrationInCutGate = new GateConstant<double>(vibrationLevelSetBetween, true, 0, true);
            AddProcessingUnit("vibrationInCutGate", vibrationInCutGate);

            _VibrationGateConstant = vibrationInCutGate;
        }
    }
}
