/*
 * Turns the accelerometer's Y channel into surface-finish, accelerance and vibration readings by
 * wiring a fixed graph of processing units in the constructor. One moving FFT feeds two band-pass
 * filters. The displacement band is integrated twice, averaged, smoothed and scaled into surface
 * finish, while its plain average is smoothed, Box-Cox transformed and scaled into accelerance.
 * The vibration band's average and peak are floored, divided, logged, squared, scaled, smoothed,
 * clamped and gated. After construction only the linear-map source ranges and the gate state can
 * be changed, through the public setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Jalvono
{
    /// <summary>
    /// Each scaled output maps its source range onto the 0 to 1 target passed to its LinearMap.
    /// </summary>
    public class JalvonoSurfaceQualityProcessing : SensorProcessing
    {
        /// <summary>
        /// Kept so the gate's open state can be toggled through IsVibrationGateOpen and its output
        /// exposed as OutputVibration.
        /// </summary>
        private readonly GateConstant<double> _VibrationGateConstant;

        /// <summary>
        /// Held in a field so SetSurfaceFinishAcceleranceLinearMap can re-range it after
        /// construction.
        /// </summary>
        private LinearMap SurfaceFinishAcceleranceLinearMap;

        public JalvonoSurfaceQualityProcessing(
            IAccelerometerSource input,
            AccelerometerAppSettings accelerometerAppSettings)
            : base(input)
        {
            // Both band-pass filters below read this one transform, so the surface and vibration
            // paths see the same spectrum.
            var yFFT = new MovingFft(input.Y, 1024, input.BufferSize, input.SampleRate);
            this.AddProcessingUnit("movingFFTY", yFFT);

            // An unset low or high setting becomes 0 through GetValueOrDefault, so missing
            // settings give a band from 0 to 0.
            var surfaceFinishFftBandpass = new BandPass(
                yFFT,
                accelerometerAppSettings.DisplacementSearchFrequencyLow.GetValueOrDefault(),
                accelerometerAppSettings.DisplacementSearchFrequencyHigh.GetValueOrDefault(),
                true);
            this.AddProcessingUnit("yFinishBandpass", surfaceFinishFftBandpass);
            // Two frequency-domain integrations run in series, the second taking the first's
            // output.
            var multiAccelerationToDisplacement = new FrequencyDomainIntegrator(surfaceFinishFftBandpass);
            this.AddProcessingUnit("yIntegrated", multiAccelerationToDisplacement);
            var multiIntegratedSignal2 = new FrequencyDomainIntegrator(multiAccelerationToDisplacement);
            this.AddProcessingUnit("yIntegrated2", multiIntegratedSignal2);
            // Only the second output of the second integrator is averaged, and the cast throws if
            // that output is not an ISingleDataSource<double[]>.
            var yAverageOfIntegratedSignal =
                new Average((ISingleDataSource<double[]>)(multiIntegratedSignal2.Outputs[1]));
            this.AddProcessingUnit("yDisplacementAverage", yAverageOfIntegratedSignal);
            // Use moving average to smooth out displacement numbers.
            var surfaceFinishMovingAverage = new MovingAverage(yAverageOfIntegratedSignal, 12);
            this.AddProcessingUnit("surfaceFinishMovingAverage", surfaceFinishMovingAverage);
            // The source range 1.1784e-06 to 0.0002946 maps onto 0 to 1. Values outside it can
            // land outside 0 to 1, which is why SetBetween follows.
            this.SurfaceFinishLinearMap =
                new LinearMap(surfaceFinishMovingAverage, 1.1784e-06, 0.0002946, 0, 1);
            this.AddProcessingUnit("SurfaceFinishLinearMap", this.SurfaceFinishLinearMap);
            // Limit the output values between 0.0 and 1.0.
            var surfaceFinishSetBetween = new SetBetween(this.SurfaceFinishLinearMap, 0, 1);
            this.AddProcessingUnit("surfaceFinishSetBetween", surfaceFinishSetBetween);
            this.OutputSurfaceFinish = surfaceFinishSetBetween;

            // This path takes the band-pass values before integration, unlike the surface-finish
            // path above.
            var multiSurfaceAccelerance = new Average(surfaceFinishFftBandpass.Values);
            // Use moving average to smooth out acceleration numbers.
            var surfaceAcceleranceMovingAverage = new MovingAverage(multiSurfaceAccelerance, 12);
            this.AddProcessingUnit("surfaceAcceleranceMovingAverage", surfaceAcceleranceMovingAverage);
            var boxCoxTransform = new BoxCox(surfaceAcceleranceMovingAverage, 0.5, 1.0);
            // This output is not clamped, so values outside the source range 0.01 to 100 reach
            // OutputFinishAccelerance unchanged.
            var surfaceAcceleranceBoxCoxLinearMap = new LinearMap(boxCoxTransform, 0.01, 100, 0, 1);
            this.AddProcessingUnit("boxCoxLinear", surfaceAcceleranceBoxCoxLinearMap);
            this.OutputFinishAccelerance = surfaceAcceleranceBoxCoxLinearMap;

            // This map reads the smoothed accelerance directly, without Box-Cox, using the source
            // range 0.1 to 1000.
            this.SurfaceFinishAcceleranceLinearMap =
                new LinearMap(surfaceAcceleranceMovingAverage, 0.1, 1000, 0, 1);
            this.AddProcessingUnit(
                "SurfaceFinishAcceleranceLinearMap",
                this.SurfaceFinishAcceleranceLinearMap);
            // Limit the output values between 0.0 and 1.0.
            var surfaceFinishSetBetweenAcc = new SetBetween(this.SurfaceFinishAcceleranceLinearMap, 0, 1);

            var vibrationBandPass = new BandPass(
                yFFT,
                accelerometerAppSettings.VibrationSearchFrequencyLow.GetValueOrDefault(),
                accelerometerAppSettings.VibrationSearchFrequencyHigh.GetValueOrDefault(),
                true);
            this.AddProcessingUnit("yVibrationBandpass", vibrationBandPass);
            var yVibrationAverage = new Average(vibrationBandPass.Values);
            this.AddProcessingUnit("yVibrationAverage", yVibrationAverage);
            var yAccelerationMaximum = new Maximum(vibrationBandPass.Values);
            this.AddProcessingUnit("yVibrationMaximum", yAccelerationMaximum);
            // Math.Max raises low values rather than limiting high ones. An average of 5 becomes
            // 12, while 40 passes through as 40.
            var yVibrationAverageCapped = new SingleProcessingUnit<double, double>(
                yVibrationAverage,
                (inputValue) => { return Math.Max(inputValue, 12); });
            this.AddProcessingUnit("yVibrationAverageCapped", yVibrationAverageCapped);
            // The peak is floored at 100 in the same way, so a peak of 50 becomes 100.
            var yVibrationMaximumCapped = new SingleProcessingUnit<double, double>(
                yAccelerationMaximum,
                (inputValue) => { return Math.Max(inputValue, 100); });
            this.AddProcessingUnit("yVibrationMaximumCapped", yVibrationMaximumCapped);
            this.OutputVibAvg = yVibrationAverageCapped;
            this.OutputVibMax = yVibrationMaximumCapped;
            // The divisor is never below 12 after flooring. With a peak of 50 and an average of 5,
            // the ratio is 100 / 12 ≈ 8.33.
            var vibrationLevelDivision = new Divide(yVibrationMaximumCapped, yVibrationAverageCapped, true);
            this.AddProcessingUnit("vibrationLevelDivision", vibrationLevelDivision);
            var vibrationLevelLogarithm = new Logarithm(vibrationLevelDivision);
            this.AddProcessingUnit("vibrationLevelLogarithm", vibrationLevelLogarithm);
            // Squaring the logarithm makes the result non-negative whether the ratio is above or
            // below 1.
            var vibrationLevelPower = new PowerConstant(vibrationLevelLogarithm, 2);
            this.AddProcessingUnit("vibrationLevelPower", vibrationLevelPower);
            // The source range 5.5 to 35 maps onto 0 to 1, and this instance is the one
            // SetVibrationLinearMap re-ranges.
            this.VibrationLevelLinearMap = new LinearMap(vibrationLevelPower, 5.5, 35, 0, 1);
            this.AddProcessingUnit("VibrationLevelLinearMap", VibrationLevelLinearMap);
            // Smoothing happens after mapping and before clamping, so averaged values outside 0 to
            // 1 are cut back by the next unit.
            var vibrationLevelMovingAverage = new MovingAverage(this.VibrationLevelLinearMap, 5);
            this.AddProcessingUnit("vibrationLevelMovingAverage", vibrationLevelMovingAverage);
            var vibrationLevelSetBetween = new SetBetween(vibrationLevelMovingAverage, 0, 1.0);
            this.AddProcessingUnit("vibrationLevelSetBetween", vibrationLevelSetBetween);
            // The gate sits last, so toggling it affects OutputVibration but not OutputVibAvg or
            // OutputVibMax.
            var vibrationInCut = new GateConstant<double>(vibrationLevelSetBetween, true, 0);
            this.AddProcessingUnit("vibrationInCutGate", vibrationInCut);
            this._VibrationGateConstant = vibrationInCut;
        }

        [RecordingValue("SurfaceFinish", DataClassification.Processed, "0a579244-3b90-41db-a99d-f8e049c76f19", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputSurfaceFinish { get; }

        [RecordingValue("SurfaceFinishAcc", DataClassification.Processed, "0a579244-3b90-41db-a99d-f8e049c76f20", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputFinishAccelerance { get; }

        [RecordingValue("Vibration", DataClassification.Processed, "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputVibration => _VibrationGateConstant;

        public ISingleDataSource<double> OutputVibAvg { get; }
        public ISingleDataSource<double> OutputVibMax { get; }

        /// <summary>
        /// Reads and writes pass straight through to the gate unit, so changing this takes effect
        /// on the live graph.
        /// </summary>
        public bool IsVibrationGateOpen
        {
            get => _VibrationGateConstant.IsOpen;
            set => _VibrationGateConstant.IsOpen = value;
        }

        public LinearMap SurfaceFinishLinearMap { get; private set; }

        public LinearMap VibrationLevelLinearMap { get; private set; }

        /// <summary>
        /// Only the source range changes. The target stays 0 to 1, and the clamp after this map
        /// still holds the output within that range.
        /// </summary>
        public void SetSurfaceLinearMap(double sourceMinimum, double sourceMaximum)
        {
            this.SurfaceFinishLinearMap.SetRanges(sourceMinimum, sourceMaximum, 0, 1);
        }

        /// <summary>
        /// Re-ranges the map that reads the smoothed accelerance before Box-Cox, keeping the 0 to 1
        /// target.
        /// </summary>
        public void SetSurfaceFinishAcceleranceLinearMap(double sourceMinimum, double sourceMaximum)
        {
            this.SurfaceFinishAcceleranceLinearMap.SetRanges(sourceMinimum, sourceMaximum, 0, 1);
        }

        /// <summary>
        /// The new range applies before the moving average, so the smoothed vibration output
        /// adjusts gradually over its five-value window.
        /// </summary>
        public void SetVibrationLinearMap(double sourceMinimum, double sourceMaximum)
        {
            this.VibrationLevelLinearMap.SetRanges(sourceMinimum, sourceMaximum, 0, 1);
        }
    }
}
