/*
 * Declares abstractions for talking to external services. A connectivity hub lists registered
 * services and their send and receive functions grouped by kind. It also offers add, remove and
 * config-based registration, disconnect-all, and a start/stop watchdog. Each function shares a
 * common shape with support, enabled and update notification. There is also a switchable mock and
 * a descriptor that pairs a receive action with its type.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;

public interface IExternalConnectivity
{
    IReadOnlyList<ISendEvent> SendEvents { get; }

    IReadOnlyList<IReceiveAction> ReceiveActions { get; }

    IReadOnlyList<ISendDataStream> SendDataStreams { get; }

    IReadOnlyList<IReceiveDataStream> ReceiveDataStreams { get; }

    IReadOnlyList<ISendStatus> SendStatuses { get; }

    IReadOnlyList<IReceiveProcessMetadata> ReceiveMetadatas { get; }

    IReadOnlyList<IReceiveToolIndex> ToolIndexSources { get; }

    IReadOnlyList<IReceiveStatus> ReceiveStatuses { get; }

    IReadOnlyList<ISendControl> SendControls { get; }

    IReadOnlyList<IReceiveMachineInformation> ReceiveMachineInformations { get; }

    void AddService(IExternalService service);

    void RemoveService(IExternalService service);

    /// <summary>
    /// Observers see services added or removed but cannot change the collection directly;
    /// AddService and RemoveService are the declared ways to change it.
    /// </summary>
    ReadOnlyObservableCollection<IExternalService> ExternalServices { get; }

    Task DisconnectAllAsync();

    bool IsWatchdogRunning { get; }

    IObservable<bool> IsWatchdogRunningObservable { get; }

    void StartWatchdog();

    void StopWatchdog();

    void AddServiceFromConfig(Configuration.ServiceConfig importConfig, bool shouldOverwrite);

    /// <summary>
    /// Nullable, so an implementation may report no buffer length at all.
    /// </summary>
    TimeSpan? PreRecordingBufferLength { get; }
}

public interface IExternalFunction
{
    bool IsSupported { get; }

    string Name { get; }

    bool IsEnabled { get; set; }

    string Id { get; }

    ExternalFunctionClassification Classification { get; }

    IObservable<Unit> UpdatedObservable { get; }
}

public interface IMockConnectivity
{
    bool IsMockAvailable { get; }

    bool IsMockRunning { get; }

    bool CanControlMockFunctionality { get; }

    void StartMockFunctionality();

    void StopMockFunctionality();

    IObservable<Unit> MockUpdatedObservable { get; }
}

public interface IReceiveActionFunction
{
    Type ReceiveActionType { get; }

    bool IsSupported { get; }

    string Name { get; }
}
