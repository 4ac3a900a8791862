/*
 * Holds fixed lists of the sensor types accepted as data sources for each measured quantity. Each
 * list is built once and wrapped with AsReadOnly, and the underlying List is never exposed, so
 * callers can read the types but cannot add or remove them.
 */
using System;
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.Electronics.Bender;
using Eldatix.Mitedor.BrameNia.Electronics.Box1;
using Eldatix.Mitedor.BrameNia.Electronics.Box2;
using Eldatix.Mitedor.BrameNia.Electronics.Box3;
using Eldatix.Mitedor.BrameNia.Electronics.Pacman;
using Eldatix.Mitedor.BrameNia.Electronics.Zelda;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

internal static class DataSourceValidTypes
{
    public static IReadOnlyCollection<Type> ToolLevelSensorTypes { get; } = new List<Type> { typeof(Box1Sensor), typeof(PacmanSensor) }.AsReadOnly();

    public static IReadOnlyCollection<Type> SurfaceQualitySensorTypes { get; } = new List<Type> { typeof(Box1Sensor), typeof(PacmanSensor) }.AsReadOnly();

    public static IReadOnlyCollection<Type> InternalTemperatureSensorTypes { get; } = new List<Type> { typeof(Box1Sensor), typeof(PacmanSensor) }.AsReadOnly();

    /// <summary>
    /// Load and deflection accept only Box2 and Bender sensors, a different pair from the three
    /// lists above.
    /// </summary>
    public static IReadOnlyCollection<Type> LoadAndDeflectionSensorTypes { get; } = new List<Type> { typeof(Box2Sensor), typeof(BenderSensor) }.AsReadOnly();

    /// <summary>
    /// In-cut detection accepts every type from both the level and the load lists.
    /// </summary>
    public static IReadOnlyCollection<Type> InCutDetectionSensorTypes { get; } = new List<Type> { typeof(Box1Sensor), typeof(PacmanSensor), typeof(Box2Sensor), typeof(BenderSensor) }.AsReadOnly();

    /// <summary>
    /// Power supply accepts Box3 and Zelda sensors, which appear in no other list.
    /// </summary>
    public static IReadOnlyCollection<Type> PowerSupplySensorTypes { get; } = new List<Type> { typeof(Box3Sensor), typeof(ZeldaSensor) }.AsReadOnly();
}
