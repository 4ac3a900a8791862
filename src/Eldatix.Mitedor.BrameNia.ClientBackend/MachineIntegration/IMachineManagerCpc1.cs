/*
 * Combines the machine-facing capability interfaces, covering actions, events, data streams,
 * status, aux channels and machine information, into one disposable manager. Some values appear
 * both as a plain property and as an ISingleDataSource, such as Status with StatusSource and
 * ActionChannelIndex with ActionChannelIndexSource. Incoming requests are observed per action type
 * and action class, and value validators are set and removed under that same pair of keys.
 */
using System;
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public interface IMachineManagerCpc1: IDisposable, ISendAction, ISendEvent, ICanSetServiceEnabled, IReceiveAction, ISendDataStream, IReceiveDataStream, IReceiveToolIndex, ISendStatus, ISetAux, IReceiveMachineInformation, IExternalService
{
    /// <summary>
    /// A protected interface constant, so outside callers cannot read it through the interface.
    /// </summary>
    protected const string _mockHostName = "mock.local";
    ISingleDataSource<MachineStatus> StatusSource { get; }
    IObservable<MachineRequest> ActionReceived(int actionType, ActionClass actionClass);
    /// <summary>
    /// The predicate takes an int and is keyed by the same type and class pair that ActionReceived
    /// uses.
    /// </summary>
    void SetActionValueValidator(int actionType, ActionClass actionClass, Predicate<int> validator);
    void RemoveActionValueValidator(int actionType, ActionClass actionClass);
    int? ActionChannelIndex { get; set; }
    ISingleDataSource<int?> ActionChannelIndexSource { get; }
    ISingleDataSource<uint?> IdSource { get; }
    ISingleDataSource<int?> PlcInterfaceVersionMajorSource { get; }
    ISingleDataSource<int?> PlcInterfaceVersionMinorSource { get; }
    ISingleDataSource<string> ManufacturerSource { get; }
    ISingleDataSource<string> LicenseRequestKeySource { get; }
    MachineStatus Status { get; }
    ISingleDataSource<string> ModelNumberSource { get; }
    ISingleDataSource<string> HostNameSource { get; }
    bool IsMachineLicenseInvalid { get; set; }
    ClientBackend.MachineIntegration.Model.MachineModel Model { get; }
    Eldatix.Mitedor.BrameNia.Machine.Mock.MockDataBridge MockDataBridge { get; }
    string ConfigurationManufacturerName { get; }
    string ConfigurationModelNumber { get; }
    IEnumerable<int> ConfigurationAvailableChannels { get; }
    ClientBackend.MachineIntegration.Logging.IMachineEventLogger Logger { get; }
}
