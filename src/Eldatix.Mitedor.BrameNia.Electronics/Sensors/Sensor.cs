using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors;

/// <summary>
/// Abstract class for sensor. Contains the sensor type guid.
/// </summary>
public abstract class Sensor(Guid sensorTypeGuid) : IDisposable
{
    public Guid SensorTypeGuid { get; } = sensorTypeGuid;

    public abstract void Dispose();
}
