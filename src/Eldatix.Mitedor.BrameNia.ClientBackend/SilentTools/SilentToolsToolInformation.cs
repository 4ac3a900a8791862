/*
 * Extends tool information with settable maximums for load, coolant pressure and temperature.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

public class SilentToolsToolInformation : ToolInformation
{
    public double LoadMaximum { get; set; }
    public double CoolantPressureMaximum { get; set; }
    public double TemperatureMaximum { get; set; }
}
