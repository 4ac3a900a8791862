using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mock;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

/// <summary>
///   A configuration used by external services to determine start up behavior
/// </summary>
public class ServiceConfig()
{
  /// <summary>
  ///   The unique Id of the service instance
  /// </summary>
  public Guid ServiceId { get; set; }

  /// <summary>
  ///   The unique Id of the type of the service
  /// </summary>
  public Guid ServiceType { get; set; }
  
  /// <summary>
  ///   The name of the service instance
  /// </summary>
  public string? Name { get; set; }
  
  /// <summary>
  ///   The description of the service instance
  /// </summary>
  public string? Description { get; set; }
  
  /// <summary>
  ///  Gets or sets a value indicating whether the external service is allowed to be enabled
  /// </summary>
  public bool? IsEnabled { get; set; }

  /// <summary>
  /// Gets or sets a value indicating whether external service shall automatically connect at startup. null means the external service is not affected by the settings
  /// </summary>
  public bool? IsAutoConnectEnabled { get; set; }

  /// <summary>
  /// Gets or sets a value indicating whether external service shall be monitored and reconnected if the connection is lost.
  /// </summary>
  public bool? IsIncludedInWatchdog { get; set; }

  /// <summary>
  /// Gets or sets a value indicating whether recordings originating from this service should be recorded.
  /// </summary>
  public bool? IsRecordingEnabled { get; set; }

  /// <summary>
  /// The external service functions that are allowed to run
  /// </summary>
  public Dictionary<string, bool>? EnabledFunctions { get; set; }
  /// <summary>
  /// The minimum period between updates of the given data functions
  /// </summary>
  public Dictionary<string, TimeSpan>? SendDataMinimumPeriodBetweenUpdates { get; set; }
  
  /// <summary>
  /// The recorders that are enabled for the external service
  /// </summary>
  public Dictionary<string, bool>? EnabledRecordings { get; set; }
  
  /// <summary>
  /// The channels over which to communicate with the machine
  /// </summary>
  public Dictionary<int, MachineChannelConfiguration>? MachineChannels { get; set; }

  /// <summary>
  /// The specific configuration for the service
  /// </summary>
  public object? SpecificConfig { get; set; }
}

public static class SpecificServiceConfigMap
{
  public static readonly Dictionary<Guid, Type> ServiceConfigTypeMap = new()
  {
    { Guid.Parse(MqttClient.ServiceTypeGuidString), typeof(MqttClientSettings) },
    { Guid.Parse(MachineManagerCpc1.ServiceTypeGuidString), typeof(MachineManagerCpc1Settings) },
    { Guid.Parse(MachineManagerCpc2.ServiceTypeGuidString), typeof(Cpc2Settings) },
    { Guid.Parse(MazakApiAdapterClient.ServiceTypeGuidString), typeof(MazakApiSettings) },
    { Guid.Parse(MazakMachineManagerPms.ServiceTypeGuidString), typeof(MazakMachineManagerPmsSettings) },
    { Guid.Parse(MockExternalService.ServiceTypeGuidString), typeof(MockExternalServiceSettings) },
    { Guid.Parse(RemoteApiClient.ServiceTypeGuidString), typeof(RemoteApiSettings) },
  };
}
