/*
 * Turns strain channels into calibrated X, Y and optional Z forces and a load value. Each force
 * axis is a linear combination of all pre-processed channels, with its own calibration constants.
 * X and Y are joined into a total force, which is divided by a configured maximum to give the
 * load. The named stages are registered with the base class, and X and Y calibration can later be
 * replaced in place.
 */
using System;
using System.Linq;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class LoadProcessing : SensorProcessing
    {
        public StrainPreProcessingBase PreProcessing { get; }

        [RecordingValue("Load", DataClassification.Processed, "ef45eeef-d42c-47a2-abf9-111f337904c2", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputLoad { get; }

        [RecordingValue("ForceX", DataClassification.Raw, "9c259104-e90f-4987-8ed6-cd2c5fe969b1", UnitOfMeasurement = "N")]
        public ISingleDataSource<double> OutputForceX { get; }

        [RecordingValue("ForceY", DataClassification.Raw, "628beae8-71c0-407e-9d01-37ce25220439", UnitOfMeasurement = "N")]
        public ISingleDataSource<double> OutputForceY { get; }

        [RecordingValue("ForceZ", DataClassification.Raw, "de2bd201-be3b-410b-8115-82940eb51f50", UnitOfMeasurement = "N")]
        public ISingleDataSource<double> OutputForceZ { get; }

        public LoadProcessing(StrainPreProcessingBase input, float? loadForceMaximum, double[] forceXCalibrationValues, double[] forceYCalibrationValues, double[] forceZCalibrationValues = null) : base(input.InputSource)
        {
            PreProcessing = input;

            var forceXCalibrated = new LinearCombination(forceXCalibrationValues, true, input.Channels.ToArray());
            var forceYCalibrated = new LinearCombination(forceYCalibrationValues, true, input.Channels.ToArray());

            OutputForceX = forceXCalibrated;
            OutputForceY = forceYCalibrated;

            // Without Z constants the Z output is a constant zero instead of a calibrated
            // combination; Z never enters the load either way.
            if (forceZCalibrationValues != null)
                OutputForceZ = new LinearCombination(forceZCalibrationValues, true, input.Channels.ToArray());
            else
                OutputForceZ = new Constant<double>(0);

            var forceXMovingAverage = new MovingAverage(forceXCalibrated, numberOfSamples: 5);
            var forceYMovingAverage = new MovingAverage(forceYCalibrated, numberOfSamples: 5);
            var forceZMovingAverage = new MovingAverage(OutputForceZ, numberOfSamples: 5);

            AddProcessingUnit("forceXCalibrated", forceXCalibrated);
            AddProcessingUnit("forceYCalibrated", forceYCalibrated);
            AddProcessingUnit("forceZCalibrated", OutputForceZ);

            var totalForce = new Vector2Length(forceXCalibrated, forceYCalibrated, waitForBoth: true);
            AddProcessingUnit("totalForce", totalForce);

            // The divisor is at least 1: null becomes 1 and any maximum below 1 is raised to 1. A
            // total of 500 with a maximum of 2000 gives 0.25.
            var divideLoad = new DivideConstant(totalForce, Math.Max(loadForceMaximum ?? 1, 1));
            AddProcessingUnit("load", divideLoad);
            OutputLoad = divideLoad;
        }

        internal bool TrySetCalibrationValues(double[] forceXCalibrationValues, double[] forceYCalibrationValues)
        {
            // The casts hold because the constructor always assigns a LinearCombination to both
            // outputs. Y is only tried after X succeeds, so a false result can mean X already took
            // its new constants.
            return ((LinearCombination)OutputForceX).TrySetConstants(forceXCalibrationValues) && ((LinearCombination)OutputForceY).TrySetConstants(forceYCalibrationValues);
        }
    }
}
