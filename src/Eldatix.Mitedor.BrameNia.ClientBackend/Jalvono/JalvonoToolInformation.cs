/*
 * Adds three settable maximum values to the inherited tool information: load, coolant pressure and
 * temperature.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;

public class JalvonoToolInformation : ToolInformation
{
    public double LoadMaximum { get; set; }
    public double CoolantPressureMaximum { get; set; }
    public double TemperatureMaximum { get; set; }
}
