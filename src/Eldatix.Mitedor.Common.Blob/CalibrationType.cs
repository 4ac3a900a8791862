namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// The kind of a strain <see cref="CalibrationSet"/> (its CalibrationTypeId). The blob upgrades number the old blob's
/// calibration axes in this order, the order of the strain calibration types (force X, force Y, deflection X,
/// deflection Y, deviation).
/// </summary>
public enum CalibrationType
{
    CuttingSide = 0,
    BackSide = 1,
    Style = 2,
    Tip = 3,
    Overhang = 4,
    Roughing = 5,
    LinearSolveSystemSlopeIntercept = 6
}
