/*
 * Pairs an accelerometer source and a temperature source, each with the index of the sensor to
 * read.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ToolCheck;
public interface IToolCheckSource
{
    IAccelerometerSource AccelerometerSource { get; }

    int AccelerometerSensorIndex { get; }

    ITemperatureSource TemperatureSource { get; }

    int TemperatureSensorIndex { get; }
}
