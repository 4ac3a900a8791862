namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// The sensor a <see cref="CalibrationSet"/> calibrates (its CalibrationSensorTypeId). A set without one is read as
/// the strain gauge's by the strain helpers and as the accelerometer's by the accelerometer sensors.
/// </summary>
public enum CalibrationSensorType
{
    Accelerometer = 0,
    AxialStrainGauge = 1,
    Deflection = 2
}
