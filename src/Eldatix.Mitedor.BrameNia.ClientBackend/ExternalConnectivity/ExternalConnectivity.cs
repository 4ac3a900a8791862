/*
 * Collects fixed values for external connectivity: enums for action results, function
 * classification, service status, incoming data stream types and send outcomes. It also holds
 * string-constant identifiers for axes and data types and numeric limit bounds. Nothing here holds
 * state or logic.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;

public enum ActionResult
{
    /// <summary>
    /// Ok is 0, so a default or unset ActionResult reads as Ok.
    /// </summary>
    Ok = 0,
    UnknownAction = 1,
    InvalidActionValue = 2,
    ActionFailed = 3,
}

public static class AxisFunctionIds
{
    public const string XDirectionGuid = "0a5f5759-4fc1-468a-adc9-86d68ce6452d";
    public const string YDirectionGuid = "6341d0e2-c5ce-4a2d-b50f-97e598f2b342";
    public const string ZDirectionGuid = "fad821ba-1208-47df-ae3c-a9968c52cf4d";
    public const string MainSpindle = "d860eeb2-342e-4f4e-9dc5-5175cb2e7a61";
}

public enum ExternalFunctionClassification
{
    Receive = 0,
    ReceiveDataStream = 1,
    Send = 2,
    SendDataStream = 3,
}

/// <summary>
/// Each constant's name matches a ReceiveDataStreamType member, from GenericUnknown through
/// MachineTemperature.
/// </summary>
public static class ExternalServiceDataTypeIds
{
    public const string GenericUnknownGuid = "d56a5ba1-1928-4e05-b13e-36f50aaa92d1";
    public const string MachineLinearPositionGuid = "ea9da2c8-ab55-4a3f-8d1e-b31e35105715";
    public const string MachineLinearSpeedGuid = "dca9020e-71c3-4d6c-947e-f7c221f071ce";
    public const string MachineRotaryPositionGuid = "a6325034-1e18-4244-b06e-bd3b3eedbd32";
    public const string MachineRotarySpeedGuid = "9d5e1d78-827f-4902-ae2d-5775453987bb";
    public const string MachineFeedRateGuid = "2e8ec1a7-ca1d-4d90-a25d-20b28e63a438";
    public const string MachineFeedRatePercentGuid = "9eb85177-ef00-460c-a3ba-1748f0d609db";
    public const string MachineLoadGuid = "b1c0a2ce-8165-45bb-b273-2ba5118f2695";
    public const string MachineSpeedOverridePercentGuid = "fc214cff-d138-4424-b9ba-58a6088ef2aa";
    public const string MachinePowerGuid = "a0d5d9f1-1aae-4e1d-870d-6edb170a58ee";
    public const string MachineCurrentGuid = "274577e1-ec59-4e27-9ad1-91b45c2b367a";
    public const string MachineTorqueGuid = "879fb1b2-7314-41bf-968f-96fe94f60444";
    public const string MachineTemperatureGuid = "9474c547-d252-4bc0-91e0-949243dafda4";
}

/// <summary>
/// Values rise explicitly from Unknown = 0 to Connected = 8, so reordering members keeps each
/// member's number.
/// </summary>
public enum ExternalServiceStatus
{
    Unknown = 0,
    Disabled = 1,
    InvalidConfiguration = 2,
    Unavailable = 3,
    Disconnected = 4,
    Disconnecting = 5,
    Error = 6,
    Connecting = 7,
    Connected = 8,
}

/// <summary>
/// Each quantity has a minimum and a maximum, with the minimum below the maximum in every pair; for
/// example, load runs from 0.03 to 1.0 and temperature from 10.0 to 75.0. As const fields, these
/// values are compiled into calling assemblies, which must be rebuilt to pick up a change.
/// </summary>
public static class Limits
{
    public const double LoadLimitMaximum = 1.0;
    public const double LoadLimitMinimum = 0.03;
    public const double DeflectionLimitMaximum = 5.0;
    public const double DeflectionLimitMinimum = 0.01;
    public const double VibrationLimitMaximum = 1.0;
    public const double VibrationLimitMinimum = 0.01;
    public const double TemperatureLimitMaximum = 75.0;
    public const double TemperatureLimitMinimum = 10.0;
}

public enum ReceiveDataStreamType
{
    GenericUnknown = 0,
    MachineLinearPosition = 1,
    MachineLinearSpeed = 2,
    MachineRotaryPosition = 3,
    MachineRotarySpeed = 4,
    MachineFeedRate = 5,
    MachineFeedRatePercent = 6,
    MachineLoad = 7,
    MachineSpeedOverridePercent = 8,
    MachinePower = 9,
    MachineCurrent = 10,
    MachineTorque = 11,
    MachineTemperature = 12,
}

public enum SendEventResult
{
    /// <summary>
    /// Success is 0, so a default SendEventResult reads as Success even if nothing was sent.
    /// </summary>
    Success = 0,
    Failed = 1,
    Disconnected = 2,
    Disabled = 3,
    NotSupported = 4,
    NotImplemented = 5,
}
