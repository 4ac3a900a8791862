namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// The kind of an accelerometer's <see cref="CalibrationSet"/> (its CalibrationTypeId): the correction matrix, and the
/// three-value vector beside it (bias, or rotation of an angled installation).
/// </summary>
public enum AccelerometerCalibrationType
{
    Standard = 0,
    Bias = 1
}
