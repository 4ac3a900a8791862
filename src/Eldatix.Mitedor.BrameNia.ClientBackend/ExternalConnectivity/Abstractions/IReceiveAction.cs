/*
 * Declares the inbound commands an external connection can trigger: parameterless actions, a
 * recording start that carries a string, optional numeric limit setters, and functions that return
 * readiness or a battery level. Some limit setters carry point-of-interest recording attributes. A
 * default GetAll method gathers the implementer's command objects by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface IReceiveAction : ICanSetServiceEnabled
{
    ReceiveAction<Unit> MachineReset { get; }
    ReceiveAction<Unit> SystemShutdownImminent { get; }
    ReceiveAction<Unit> ClearAlarm { get; }
    ReceiveAction<string> StartRecording { get; }
    ReceiveAction<Unit> StopRecording { get; }
    ReceiveFunction<Unit, bool> ReadyToMachine { get; }
    ReceiveFunction<Unit, double?> GetBatteryLevel { get; }
    [PointOfInterestRecording(ExternalServicePointOfInterestGuids.ReceiveSetLoadLimitGuid)]
    ReceiveAction<double?> SetLoadLimit { get; }
    [PointOfInterestRecording(ExternalServicePointOfInterestGuids.ReceiveSetDeflectionLimit)]
    ReceiveAction<double?> SetDeflectionLimit { get; }
    [PointOfInterestRecording(ExternalServicePointOfInterestGuids.ReceiveSetVibrationLimit)]
    ReceiveAction<double?> SetVibrationLimit { get; }
    [PointOfInterestRecording(ExternalServicePointOfInterestGuids.ReceiveSetTemperatureLimit)]
    ReceiveAction<double?> SetTemperatureLimit { get; }
    ReceiveAction<double?> SetInCutSensitivity { get; }
    ReceiveAction<Unit> ResetLoadOffset { get; }

    /// <summary>
    /// Reads the implementer's public properties and keeps those whose names are declared on
    /// IReceiveAction itself and whose type is an IReceiveActionFunction, so extra properties on
    /// the class are excluded. Interface reflection doesn't return ICanSetServiceEnabled's members,
    /// and explicitly implemented properties aren't public, so neither is picked up. Null values
    /// are dropped by OfType.
    /// </summary>
    IReadOnlyList<IReceiveActionFunction> GetAll()
    {
        var type = GetType();

        var receiveActionPropertyNames = typeof(IReceiveAction)
            .GetProperties()
            .Select(p => p.Name)
            .ToList();
        
        return type
            .GetProperties()
            .Where(p => p.PropertyType.IsAssignableTo(typeof(IReceiveActionFunction)) &&
                           receiveActionPropertyNames.Contains(p.Name))
            .Select(p => p.GetValue(this))
            .OfType<IReceiveActionFunction>()
            .ToList()
            .AsReadOnly();
    }
}
