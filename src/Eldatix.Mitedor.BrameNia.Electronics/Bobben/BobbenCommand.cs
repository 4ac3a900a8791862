namespace Eldatix.Mitedor.BrameNia.Electronics.Bobben;

/// <summary>
/// Bobben commands (values: see Commands.cs; the environment sensor and ADC commands as the Bender's).
/// </summary>
public enum BobbenCommand : byte
{
    GetToolName = ToolIdentificationCommand.GetToolName,
    SetToolName = ToolIdentificationCommand.SetToolName,
    GetToolId = ToolIdentificationCommand.GetToolId,
    SetToolId = ToolIdentificationCommand.SetToolId,
    GetExpectedDevices = ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices,
    SetExpectedDevices = ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices,
    GetTemperatureAndHumidity = Bender.BenderCommand.GetTemperatureAndRelativeHumidity,
    GetAdcResult = Bender.BenderCommand.GetAdcResult,
    SetLedColor = 0x55,
    GetLedColor = 0x56,
    SetStartupLedColor = 0x57,
    GetStartupLedColor = 0x58,
}

/// <summary>
/// The accelerometer range sent in the start stream parameters, in g (as Adxl357Range).
/// </summary>
public enum BobbenAccelerometerRange : byte
{
    G16 = 16,
}
