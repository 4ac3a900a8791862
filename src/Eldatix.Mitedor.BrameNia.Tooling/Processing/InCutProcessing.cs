/*
 * Combines several in-cut certainty sources into one weighted total. The total is scaled by an
 * adjustable sensitivity and compared against 1.0 to give a boolean in-cut output. The class owns
 * no sensors, so the base gets an empty sensor array.
 */
using System;
using System.Linq;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class InCutProcessing : SensorProcessing
    {
        public InCutProcessing(params InCutCertaintySource[] inCutCertaintySources) : base(Array.Empty<Electronics.Sensors.ISensorSource>())
        {
            // Each source contributes its OutputInCutCertainty paired with its Weight, in the
            // order passed.
            var weightedSum = new WeightedSum(inCutCertaintySources.Select(input => (input.OutputInCutCertainty, input.Weight)).ToArray());
            AddProcessingUnit("output", weightedSum);

            OutputInCutCertainty = weightedSum;

            // InCutSensitivity is already set at this point, because property initializers run
            // before the constructor body.
            var multiplyInCutIndicator = new Multiply(weightedSum, InCutSensitivity, false);
            AddProcessingUnit("inCutSensitivityMultiply", multiplyInCutIndicator);

            var comparator = new Comparator(multiplyInCutIndicator, new Constant<double>(1.0), 0);
            AddProcessingUnit("inCut", comparator); 

            OutputInCut = comparator;
        }

        public ISingleDataSource<bool> OutputInCut { get; }

        public ISingleDataSource<double> OutputInCutCertainty { get; }

        /// <summary>
        /// Starts at 1.0, which leaves the weighted sum unscaled until a caller changes it.
        /// </summary>
        public DataSource<double> InCutSensitivity { get; } = new(1.0);
    }
}
