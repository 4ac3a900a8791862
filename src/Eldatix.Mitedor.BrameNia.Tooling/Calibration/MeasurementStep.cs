/*
 * Record pairing a double input value with a CalibrationStepResult, both set only at
 * initialization.
 */
using Eldatix.Mitedor.BrameNia.Electronics;

namespace Eldatix.Mitedor.BrameNia.Tooling.Calibration
{
    public record MeasurementStep
    {
        public double InputVariable { get; init; }
        public CalibrationStepResult Result { get; init; }
    }
}
