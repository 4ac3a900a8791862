 

/*
 * Defines the numeric command codes for a Zelda device, written in hex. The codes 0x07, 0x08,
 * 0x10, 0x1B and 0x1C are not assigned, and casting a member to an integer yields its code.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Zelda {
    public enum ZeldaCommand {
        EraseBlob = 0x04,

        SetCurrentDateTime = 0x05,

        GetCurrentDateTime = 0x06,

        SetPowerExternal33V = 0x09,
        SetPowerExternal5V = 0x0A,
        SynchronizeClockPeripherals = 0x0B,
        GetClockPeripherals = 0x0C,

        SetPowerSave = 0x0D,

        SetUnderVoltageLevels = 0x0E,

        GetUnderVoltageLevels = 0x0F,

        GetLastVoltages = 0x11,
        GetConnectedDevices = 0x12,

        GetBluetoothDeviceName = 0x13,

        SetBluetoothDeviceName = 0x14,

        GetTemperature = 0x15,
        SetPowerOff = 0x16,
        SetAutomaticNameChange = 0x17,
        GetAutomaticNameChange = 0x18,
        AddDevice = 0x19,
        GetGuidFromPort = 0x1A,

        GetBluetoothNinaVersion = 0x1D,
        /// <summary>
        /// Lies well outside the 0x04 to 0x1D run of the other commands.
        /// </summary>
        SetPowerSaveTimeout = 0x7C
    }
}
