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
    [PointOfInterestRecording("888a2189-1586-4ff9-b450-d7de65029246")]
    ReceiveAction<double?> SetLoadLimit { get; }
    [PointOfInterestRecording("d19df0af-4b9a-4910-8137-e97b7684d829")]
    ReceiveAction<double?> SetDeflectionLimit { get; }
    [PointOfInterestRecording("8272d4b4-6d8c-447f-ac5b-103e5a61c694")]
    ReceiveAction<double?> SetVibrationLimit { get; }
    [PointOfInterestRecording("ff11d580-3a69-44e3-ab78-2fbce1d343b5")]
    ReceiveAction<double?> SetTemperatureLimit { get; }
    ReceiveAction<double?> SetInCutSensitivity { get; }
    ReceiveAction<Unit> ResetLoadOffset { get; }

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
