/*
 * Declares the outbound events a connection can raise for limit breaches, low supply voltage,
 * unavailability and alarm clearing, plus a default GetAll that collects them by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ISendEvent : ICanSetServiceEnabled
{
    [PointOfInterestRecording(ExternalServicePointOfInterestGuids.SendLoadOutsideOfLimit)]
    SendEventFunction LoadOutsideOfLimit { get; }
    SendEventFunction VibrationOutsideOfLimit { get; }
    SendEventFunction DeflectionOutsideOfLimit { get; }
    SendEventFunction TemperatureOutsideOfLimit { get; }
    SendEventFunction SupplyVoltageLow { get; }
    SendEventFunction SystemUnavailable { get; }
    SendEventFunction ClearAlarms { get; }

    /// <summary>
    /// Matches the exact property type SendEventFunction and applies no name filter, so any public
    /// property of that type on the implementing class is included; null values are dropped by
    /// OfType.
    /// </summary>
    IReadOnlyList<SendEventFunction> GetAll()
    {
        var type = GetType();
        
        return type
            .GetProperties()
            .Where(p => p.PropertyType == typeof(SendEventFunction))
            .Select(p => p.GetValue(this))
            .OfType<SendEventFunction>()
            .ToList()
            .AsReadOnly();
    }
}
