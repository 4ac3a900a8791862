/*
 * Parses an accelerometer self-test result from a binary record. The record holds six
 * little-endian 32-bit integers for the delta and temperature limits and readings, then a 16-bit
 * status code, 26 bytes in all.
 */
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

public class AccelerometerSelfTest
{
    public AccelerometerSelfTest(BinaryReader binaryReader)
    {
        DeltaMicroGMinimum = binaryReader.ReadInt32();
        DeltaMicroGMaximum = binaryReader.ReadInt32();
        DeltaMicroG = binaryReader.ReadInt32();
        TemperatureMinimum = binaryReader.ReadInt32();
        TemperatureMaximum = binaryReader.ReadInt32();
        Temperature = binaryReader.ReadInt32();
        Status = (JalvonoStatusCode)binaryReader.ReadUInt16();
    }

    public int DeltaMicroGMinimum { get; set; }
    public int DeltaMicroGMaximum { get; set; }
    public int DeltaMicroG { get; set; }

    public int TemperatureMinimum { get; set; }
    public int TemperatureMaximum { get; set; }
    public int Temperature { get; set; }

    public JalvonoStatusCode Status { get; set; }

    public override string ToString()
    {
        // Scales the integer readings for display, e.g. DeltaMicroG 1250000 and Temperature 23456
        // print as "1.2500 g @ 23.46 °C".
        return $"Avg delta: {DeltaMicroG / 1000000.0:F4} g @ {Temperature / 1000.0:F2} °C";
    }
}
