using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

/// <summary>
///   Base class for implementing external services
///   An external service is designed to send and receive data between the client and
///   external systems like databases, plc, cp connect etc.
///   The external service can be expanded to include one or more of the following external service functions:
///   - IErrorStatusService
///   - IFingerprintReceiver
///   - INotificationListener
///   - IToolLifeTagService
///   - IToolLifeTagStatusService
/// </summary>
public interface IExternalService
{
  /// <summary>
  ///   Service type id of a service that names none; each service class declares its own constant of this name.
  /// </summary>
  public const string ServiceTypeGuidString = "00000000-0000-0000-0000-000000000000";

  Guid Id { get; }
  Guid ServiceType { get; }
  string Name { get; }
  bool IsEnabled { get; }
  Task EnableAsync();
  Task DisableAsync();
  IObservable<bool> IsEnabledObservable { get; }

  Task ConnectAsync();
  Task DisconnectAsync();
  ExternalServiceStatus ConnectionStatus { get; }
  bool ShouldBeConnected { get; }
  bool IsIncludedInWatchdog { get; set; }
  IReadOnlyDictionary<string, ISingleDataSource<long>> ClockDataSources { get; }

  event EventHandler<ValueChangedEventArgs<ExternalServiceStatus>> ConnectionStatusChanged;
  public IObservable<ExternalServiceStatus> ConnectionStatusObservable
  {
    get
    {
      return Observable.FromEventPattern<EventHandler<ValueChangedEventArgs<ExternalServiceStatus>>, ValueChangedEventArgs<ExternalServiceStatus>>(
        h => ConnectionStatusChanged += h,
        h => ConnectionStatusChanged -= h)
        .Select(e => e.EventArgs.NewValue);
    }
  }

  bool IsRecordingEnabled { get; set; }

  /// <summary>
  ///   Retrieve a list of all functions that are available for the external service
  /// </summary>
  public IReadOnlyList<IExternalFunction> GetAllEventFunctions()
  {
    var properties = this.GetType().GetProperties();
    var allFunctionInterfaceFields =
      properties.Where(p => typeof(IExternalFunction).IsAssignableFrom(p.PropertyType));
    return allFunctionInterfaceFields.Select(p => p.GetValue(this)).OfType<IExternalFunction>().ToList().AsReadOnly();
  }

  public IReadOnlyList<(IExternalFunction func, Type interfaceType)> GetAllEventFunctionsWithInterface()
  {
    var serviceType = this.GetType();
    var properties = serviceType.GetProperties();
    var interfaces = serviceType.GetInterfaces().Where(t => t.GetProperties().Any(p => typeof(IExternalFunction).IsAssignableFrom(p.PropertyType)));
    var allFunctionInterfaceFields =
      properties.Where(p => typeof(IExternalFunction).IsAssignableFrom(p.PropertyType)).Where(p=>p.GetValue(this) is not null && interfaces.FirstOrDefault(i=>i.GetProperty(p.Name) is not null) is not null);
    return allFunctionInterfaceFields.Select(p => ((IExternalFunction)p.GetValue(this), (interfaces.First(i=>i.GetProperty(p.Name) is not null)))).ToList().AsReadOnly();
  }

  public IReadOnlyList<(IReadOnlyList<ReceiveDataStreamInfo> functions, Type interfaceType)> GetAllReceiveDataStreamsWithInterface()
  {
    var serviceType = this.GetType();
    var properties = serviceType.GetProperties();
    var interfaces = serviceType.GetInterfaces().Where(t => t.GetProperties().Any(p => typeof(IReadOnlyList<ReceiveDataStreamInfo>).IsAssignableFrom(p.PropertyType)));
    var allFunctionInterfaceFields =
      properties.Where(p => typeof(IReadOnlyList<ReceiveDataStreamInfo>).IsAssignableFrom(p.PropertyType)).Where(p=>p.GetValue(this) is not null && interfaces.FirstOrDefault(i=>i.GetProperty(p.Name) is not null) is not null);
    return allFunctionInterfaceFields.Select(p => ((IReadOnlyList<ReceiveDataStreamInfo>) p.GetValue(this), (interfaces.First(i=>i.GetProperty(p.Name) is not null)))).ToList().AsReadOnly();
  }
}
