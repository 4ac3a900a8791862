/*
 * Holds the outcome of a calibration check: three pass flags, a regression value, per-step
 * percentages of the median, and the steps rejected for size or standard deviation. Setters are
 * internal, so only code in this assembly fills it in.
 */
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Calibration
{
    public class CalibrationApproval
    {
        public bool IsStepSizeApproved { get; internal set; }
        public bool IsStandardDeviationApproved { get; internal set; }
        public double RegressionResult { get; internal set; }
        public bool IsRegressionResultApproved { get; internal set; }

        /// <summary>
        /// True only when all three checks pass; one failed flag rejects the whole calibration.
        /// </summary>
        public bool IsCalibrationApproved => IsStepSizeApproved
                                         && IsStandardDeviationApproved
                                         && IsRegressionResultApproved;

        /// <summary>
        /// Percentage of uppermost measurements compared to the calculated median of the set.
        /// </summary>
        public IReadOnlyList<double> StepPercentagesOfMedian { get; internal set; }
        public IReadOnlyList<int> SizeRejectedSteps { get; internal set; }
        public IReadOnlyList<int> StandardDeviationRejectedSteps { get; internal set; }
    }
}
