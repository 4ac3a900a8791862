/*
 * Applies a linear calibration to one double input, subtracting Offset and then scaling by
 * Sensitivity: with offset 2 and sensitivity 0.5, an input of 10 gives 4.
 */
namespace Eldatix.Mitedor.Common.Processing;

public class LinearCalibration : GenericSingleProcessingUnit<double, double>
{
    public double Offset { get; set; }
    public double Sensitivity { get; set; }

    public LinearCalibration(ISingleDataSource<double> input, double offset = 0, double sensitivity = 1) : base(input)
    {
        Offset = offset;
        Sensitivity = sensitivity;
    }

    protected override double Process() => (InputValue - Offset) * Sensitivity;
}
