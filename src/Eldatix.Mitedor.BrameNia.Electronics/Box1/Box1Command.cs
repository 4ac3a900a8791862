/*
 * Gives the Box1 command bytes: the shared tool identification and expected device values, then
 * its own commands from 0x46 to 0x4F.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Box1;

/// <summary>
/// Box1 commands (values: see Commands.cs).
/// </summary>
public enum Box1Command : byte
{
    GetToolName = ToolIdentificationCommand.GetToolName,
    SetToolName = ToolIdentificationCommand.SetToolName,
    GetToolId = ToolIdentificationCommand.GetToolId,
    SetToolId = ToolIdentificationCommand.SetToolId,
    GetExpectedNumberOfConnectedDevices = ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices,
    SetExpectedNumberOfConnectedDevices = ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices,
    /// <summary>
    /// Box2 also starts at 0x46 (GetStatusRegister), so a byte from this range has a meaning only
    /// together with the module family it goes to.
    /// </summary>
    SetSamplingRate = 0x46,
    SetBufferSize = 0x47,
    SetFilterCutOffFrequency = 0x48,
    SetGRange = 0x49,
    Set24BitMode = 0x4A,
    PowerAdxl278 = 0x4B,
    ResetLog = 0x4C,
    SetCalibrationValues = 0x4D,
    GetInformation = 0x4E,
    SetInformation = 0x4F,
}
