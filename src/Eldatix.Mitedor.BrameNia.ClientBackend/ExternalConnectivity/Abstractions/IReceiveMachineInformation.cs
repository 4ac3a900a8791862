/*
 * Exposes a machine's name, manufacturer, model, serial number, license request key and per-axis
 * details, each as a ReceiveAction of the matching type.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.MachineInformation;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface IReceiveMachineInformation
{
    ReceiveAction<string> MachineName { get; }

    ReceiveAction<string> ManufacturerName { get; }

    ReceiveAction<string> ModelName { get; }

    ReceiveAction<string> SerialNumber { get; }

    ReceiveAction<string> LicenseRequestKey { get; }

    ReceiveAction<IReadOnlyList<MachineAxisInfo>> AxesInformation { get; }
}
