/*
 * Names where a temperature sensor sits; Unknown is the zero default.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors
{
  public enum TemperatureSensorPosition
    {
        Unknown,
        PcbSurface,
        External,
        Battery,
        Top
    }
}
