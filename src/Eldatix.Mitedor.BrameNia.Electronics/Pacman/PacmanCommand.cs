namespace Eldatix.Mitedor.BrameNia.Electronics.Pacman;

/// <summary>
/// Pacman commands (values: see Commands.cs; the environment sensor and ADC commands as the Bender's).
/// </summary>
public enum PacmanCommand : byte
{
    GetToolName = ToolIdentificationCommand.GetToolName,
    SetToolName = ToolIdentificationCommand.SetToolName,
    GetToolIdentification = ToolIdentificationCommand.GetToolId,
    SetToolIdentification = ToolIdentificationCommand.SetToolId,
    GetNumberOfExpectedDevices = ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices,
    SetNumberOfExpectedDevices = ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices,
    GetTemperatureAndHumidity = Bender.BenderCommand.GetTemperatureAndRelativeHumidity,
    GetAdcResult = Bender.BenderCommand.GetAdcResult,
}
