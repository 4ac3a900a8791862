/*
 * Defines ADXL357 range, resolution and sample rate settings whose numbers match their names.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Adxl357
{
    public enum Adxl357Range : byte
    {
        G10 = 10,
        G20 = 20,
        G40 = 40,
    }

    public enum Adxl357Resolution : byte
    {
        Bit16 = 0b0,
        Bit20 = 0b1
    }

    /// <summary>
    /// Int-backed rather than byte, since 1000, 2000 and 4000 exceed 255.
    /// </summary>
    public enum Adxl357SampleRate
    {
        Hz125 = 125,
        Hz250 = 250,
        Hz500 = 500,
        Hz1000 = 1000,
        Hz2000 = 2000,
        Hz4000 = 4000
    }
}
