namespace Eldatix.Mitedor.BrameNia.Tooling;

public enum ElectronicsState
{
    /// <summary>
    /// Sensor modules and sensors are properly identified.
    /// </summary>
    Ok = 0,

    /// <summary>
    /// Some sensor modules and sensors are properly identified and some are missing.
    /// </summary>
    MissingSensors = 1,

    /// <summary>
    /// No sensors are identified.
    /// </summary>
    NoSensors = 2,

    /// <summary>
    /// The firmware is missing.
    /// </summary>
    MissingFirmware = 3,
}
