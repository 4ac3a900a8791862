namespace Eldatix.Mitedor.BrameNia.Tooling.Calibration;

/// <summary>
/// Instructs the system which kind of calibration to perform.
/// </summary>
public enum StrainCalibrationType
{
    /// <summary>
    /// Generates a force calibration based on force in X-axis.
    /// </summary>
    ForceX,

    /// <summary>
    /// Generates a force calibration based on force in Y-axis.
    /// </summary>
    ForceY,

    /// <summary>
    /// Generates a deflection calibration based on deflection in X-axis.
    /// </summary>
    DeflectionX,

    /// <summary>
    /// Generates a calibration based on deflection in Y-axis.
    /// </summary>
    DeflectionY,

    /// <summary>
    /// Generates a deviation calibration based on deviation in Y-axis.
    /// </summary>
    Deviation,

    /// <summary>
    /// Generates a force calibration based on force in Z-axis.
    /// </summary>
    ForceZ,
}
