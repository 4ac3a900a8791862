namespace Eldatix.Mitedor.BrameNia.Electronics;

// The application data of a Mivelin packet starts with one byte: from the host, the command (or 0x64 when the host
// answers a packet of the sensor module, SensorModule.SendCommandResponse); from the sensor module, the DataType.
// A response reads: DataType.Response, the command, its values, the request id (ushort) that the host appended.
// Given by the sensor modules: 0x64, the Zelda/Box3 commands (ZeldaCommand, which Box3 shares), the Jalvono commands
// (0x84-0x9B) and 0x08 (the peripheral ISP mode of Box3 firmware before 0.41.0). The other values are chosen here:
// the common commands avoid all of these, and the family commands share one range, the tool identification and
// expected devices commands having the same value in every family (their handlers read them as one enum).

public enum DataType : byte
{
    Response = 0x64,
    Stream = 0x65,
    TestSignal = 0x66,
    UnknownCommand = 0x67,
    Notification = 0x68,
}

/// <summary>
/// Codes of the notifications common to all sensor modules (after DataType.Notification, as ushort).
/// </summary>
public enum NotificationCode : ushort
{
    CrcMismatch = 10000,
}

/// <summary>
/// The commands every sensor module answers.
/// </summary>
public enum CommonCommand : byte
{
    GetInformation = 0x00,
    GetBlob = 0x01,
    SetBlob = 0x02,
    GetBlobInformation = 0x03,
    EraseBlob = 0x04,
    StartStream = 0x30,
    StopStream = 0x31,
    Reboot = 0x32,
    GetDebugLog = 0x33,
    GetCpuClockSpeed = 0x34,
    GetDeviceType = 0x35,
    GetFirmwareVersion = 0x36,
    GetBlobCrc = 0x37,
    IspMode = 0x38,
    IapMode = 0x39,
    SetPeripheralIspMode = 0x3A,
    TestSignal = 0x3B,
}

public enum ToolIdentificationCommand : byte
{
    GetToolName = 0x40,
    SetToolName = 0x41,
    GetToolId = 0x42,
    SetToolId = 0x43,
}

public enum ExpectedDevicesCommand : byte
{
    GetExpectedNumberOfConnectedDevices = 0x44,
    SetExpectedNumberOfConnectedDevices = 0x45,
}

/// <summary>
/// The result of reading or writing the blob (0 is success, as the blob operations return it).
/// </summary>
public enum ReadAndVerifyResult
{
    Success = 0,
    ChecksumMismatch = -1,
    Timeout = -2,
    Empty = -3,
}

/// <summary>
/// Where the sensor sits on the tool (BlobContainer.SensorPlacement).
/// </summary>
public enum SensorPlacement
{
    Tip = 0,
    Holder = 1,
    Back = 2,
}

/// <summary>
/// The calibration sensor type id of a calibration set by insert placement (BlobUpgrades): the families read
/// the accelerometer calibration from sensor type 0 (Box1: chamfer, Pacman: roughing) and the strain
/// calibration from sensor type 1 (Box2, Bender: extended).
/// </summary>
public enum Placement
{
    InsertChamfer = BlobCalibrationSensorType.Accelerometer,
    InsertRoughing = BlobCalibrationSensorType.Accelerometer,
    InsertExtended = 1,
}

/// <summary>
/// CalibrationSet.CalibrationSensorTypeId.
/// </summary>
public enum BlobCalibrationSensorType
{
    Accelerometer = 0,
}

/// <summary>
/// CalibrationSet.CalibrationTypeId of an accelerometer: the matrix with offsets, and the rotation (bias) angles.
/// </summary>
public enum BlobCalibrationType
{
    Standard = 0,
    Bias = 1,
}
