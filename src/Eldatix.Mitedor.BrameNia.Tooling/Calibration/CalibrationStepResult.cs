/*
 * Pairs the averages and standard deviations that belong to one calibration step.
 */
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Calibration
{
    public class CalibrationStepResult
    {
        public CalibrationStepResult(IReadOnlyList<double> averages, IReadOnlyList<double> standardDeviations)
        {
            // A null list throws ArgumentNullException here, so neither property is ever null. The
            // two lists are not checked for equal length.
            Averages = averages ?? throw new System.ArgumentNullException(nameof(averages));
            StandardDeviations = standardDeviations ?? throw new System.ArgumentNullException(nameof(standardDeviations));
        }

        /// <summary>
        /// Source averages that belong to a certain step
        /// </summary>
        public IReadOnlyList<double> Averages { get; }

        public IReadOnlyList<double> StandardDeviations { get; }
    }
}
