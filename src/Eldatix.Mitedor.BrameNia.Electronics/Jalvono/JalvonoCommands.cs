/*
 * Defines the numeric codes for firmware commands, firmware targets and sensor selections. Every
 * value is set explicitly, so casting a member to an integer yields that number and reordering
 * members leaves it unchanged.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono
{
    public enum FirmwareEntity
    {
        /// <summary>
        /// Application is 0, so a default FirmwareEntity reads as Application.
        /// </summary>
        Application = 0,
        Bootloader = 1
    }

    public enum JalvonoCommand
    {
        /// <summary>
        /// Command codes run from 132 to 155; 136 is not assigned to any member.
        /// </summary>
        BleStatus = 132,
        DisconnectFromFirmware = 133,
        BleStreaming = 134,
        SetSystemDeepPowerDown = 135,
        NotificationStatusUpdate = 137,
        GetSystemUpTime = 138,
        StartNinaCertificationFirmware = 139,
        FileTransferReceive = 140,
        FileTransferStart = 141,
        FileTransferData = 142,
        FileTransferEnd = 143,
        FileRemove = 144,
        FileGetSystemStatus = 145,
        FileUpdateApplicationFirmwareStart = 146,
        FileUpdateBootloaderFirmwareStart = 147,
        GetFirmwareInfo = 148,
        SetToolInfo = 149,
        GetToolInfo = 150,
        SaveCalibrationData = 151,
        RestoreCalibrationData = 152,
        GetLastStatusCode = 153,
        StartStreamSensor = 154,
        AccelerometerSelfTest = 155
    }

    /// <summary>
    /// Byte-backed, so each id fits in one byte; ids are grouped by tens, such as 31 to 34 and 39
    /// for the accelerometer.
    /// </summary>
    public enum JalvonoSensorId : byte
    {
        SensorOff = 0,
        Bt1 = 11,
        Bt2 = 12,
        Bt1And2 = 13,
        Humidity = 21,
        AccelerometerMg = 31,
        AccelerometerRaw = 32,
        AccelerometerRaw24Bit = 33,
        AccelerometerRaw16Bit = 34,
        /// <summary>A request for the temperature from the accelerometer</summary>
        AccelerometerTemperature = 39,
        Ad7124 = 41,
        Environment = 51,
        FuelGauge = 61
    }
}
