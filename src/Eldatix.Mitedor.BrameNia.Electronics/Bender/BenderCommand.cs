namespace Eldatix.Mitedor.BrameNia.Electronics.Bender;

/// <summary>
/// Bender commands: the AD7730 register commands as Box2's, the environment sensor, tool identification, expected devices
/// (values: see Commands.cs).
/// </summary>
public enum BenderCommand : byte
{
    GetName = ToolIdentificationCommand.GetToolName,
    SetName = ToolIdentificationCommand.SetToolName,
    GetSerialNumber = ToolIdentificationCommand.GetToolId,
    SetSerialNumber = ToolIdentificationCommand.SetToolId,
    GetExpectedDevices = ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices,
    SetExpectedDevices = ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices,
    GetStatusRegister = Box2.Box2Command.GetStatusRegister,
    GetModeRegister = Box2.Box2Command.GetModeRegister,
    SetModeRegister = Box2.Box2Command.SetModeRegister,
    GetFilterRegister = Box2.Box2Command.GetFilterRegister,
    SetFilterRegister = Box2.Box2Command.SetFilterRegister,
    GetDacRegister = Box2.Box2Command.GetDacRegister,
    SetDacRegister = Box2.Box2Command.SetDacRegister,
    GetOffsetRegister = Box2.Box2Command.GetOffsetRegister,
    SetOffsetRegister = Box2.Box2Command.SetOffsetRegister,
    GetGainRegister = Box2.Box2Command.GetGainRegister,
    SetGainRegister = Box2.Box2Command.SetGainRegister,
    GetBufferSize = Box2.Box2Command.GetBufferSize,
    SetBufferSize = Box2.Box2Command.SetBufferSize,
    GetTemperatureAndRelativeHumidity = 0x53,
    GetAdcResult = 0x54,
}

/// <summary>
/// How the Bender streams its two strain channels: both in one packet, or one packet per channel (with its channel byte).
/// </summary>
public enum BenderStreamingMode
{
    Combined,
    SeparatePackets,
}
