/*
 * Derives a deflection in millimetres by weighting the channels of a strain pre-processing with
 * calibration values. The combination unit is kept so the calibration can be replaced later
 * without rebuilding the chain.
 */
using System.Linq;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class DeflectionProcessing : SensorProcessing
    {
        private readonly LinearCombination linearCombination;

        /// <summary>
        /// The base gets the pre-processing's input source, so both are tied to the same sensor.
        /// </summary>
        public DeflectionProcessing(StrainPreProcessingBase input, double[] deflectionCalibrationValues) : base(input.InputSource)
        {
            PreProcessing = input;

            var deflectionX = new LinearCombination(deflectionCalibrationValues, true, input.Channels.ToArray());
            AddProcessingUnit("deflectionXCalibrated", deflectionX);

            linearCombination = deflectionX;
        }

        public StrainPreProcessingBase PreProcessing { get; }

        [RecordingValue("Deflection", DataClassification.Processed, "1b96900f-70d3-4e32-b843-44029f8133a9", UnitOfMeasurement = "mm")]
        public ISingleDataSource<double> OutputDeflection => linearCombination;

        /// <summary>
        /// The new values go to the same unit that feeds OutputDeflection, so the output follows
        /// them.
        /// </summary>
        internal bool TrySetCalibrationValues(double[] newCalibrationValues)
        {
            return linearCombination.TrySetConstants(newCalibrationValues);
        }
    }
}
