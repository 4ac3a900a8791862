/*
 * Defines the input ranges and operating modes for an AD7730 converter as plain enums.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730
{
    public enum InputRange
    {
        /// <summary>
        /// Values are implicit, from Millivolts10 at 0 to Millivolts80 at 3.
        /// </summary>
        Millivolts10,
        Millivolts20,
        Millivolts40,
        Millivolts80,
    }

    public enum OperatingMode
    {
        /// <summary>
        /// Modes are numbered explicitly from 0 to 7.
        /// </summary>
        SyncIdleMode = 0,
        ContinuousConversionMode = 1,
        SingleConversionMode = 2,
        PowerDownStandbyMode = 3,
        InternalZeroScaleCalibration = 4,
        InternalFullScaleCalibration = 5,
        SystemZeroScaleCalibration = 6,
        SystemFullScaleCalibration = 7,
    }
}
