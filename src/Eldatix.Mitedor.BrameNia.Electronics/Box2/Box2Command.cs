/*
 * Gives the Box2 command bytes: the shared tool identification and expected device values, then
 * its register and buffer size commands from 0x46 up to 0x52.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Box2;

/// <summary>
/// Box2 commands: the AD7730 registers, the buffer size, tool identification, expected devices (values: see Commands.cs).
/// </summary>
public enum Box2Command : byte
{
    GetToolNameCommand = ToolIdentificationCommand.GetToolName,
    SetToolNameCommand = ToolIdentificationCommand.SetToolName,
    GetToolIdCommand = ToolIdentificationCommand.GetToolId,
    SetToolIdCommand = ToolIdentificationCommand.SetToolId,
    GetExpectedNumberOfConnectedDevices = ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices,
    SetExpectedNumberOfConnectedDevices = ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices,
    /// <summary>
    /// The Bender takes 0x46 to 0x52 from here by name and continues with its own 0x53 and 0x54, so
    /// both families use the same bytes for these register commands.
    /// </summary>
    GetStatusRegister = 0x46,
    GetModeRegister = 0x47,
    SetModeRegister = 0x48,
    GetFilterRegister = 0x49,
    SetFilterRegister = 0x4A,
    GetDacRegister = 0x4B,
    SetDacRegister = 0x4C,
    GetOffsetRegister = 0x4D,
    SetOffsetRegister = 0x4E,
    GetGainRegister = 0x4F,
    SetGainRegister = 0x50,
    GetBufferSize = 0x51,
    SetBufferSize = 0x52,
}
