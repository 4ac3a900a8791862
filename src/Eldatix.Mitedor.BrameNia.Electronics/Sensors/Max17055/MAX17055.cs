/*
 * Maps MAX17055 readings to byte register addresses. Members are not listed in address order, for
 * example AverageVoltage 0x19 before Current 0x0A; lookups by value are unaffected.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Max17055
{
    public enum Max17055RegisterValue : byte
    {
        StatusRegister = 0x00,
        RemainingCapacityMilliAmpHours = 0x05,
        StateOfChargePercentage = 0x06,
        Temperature = 0x08,
        Voltage = 0x09,
        AverageVoltage = 0x19,
        Current = 0x0A,
        AverageCurrent = 0x0B,
        Power = 0xB1,
        AveragePower = 0xB3,
        EstimatedTimeToEmpty = 0x11,
        EstimatedTimeToFull = 0x20,
        DieTemperature = 0x34
    };
}
