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
    { Guid.Parse("2fc89455-edc9-4927-9d2b-6aa76898de40"), typeof(MqttClientSettings) },
    { Guid.Parse("c477384a-7fd2-456f-ab0e-dd0ed3827b73"), typeof(MachineManagerCpc1Settings) },
    { Guid.Parse("22458c24-b1af-4dda-a79e-dab0fd21b687"), typeof(Cpc2Settings) },
    { Guid.Parse("62b65c79-a4ad-4682-9209-b5e9e40a437a"), typeof(MazakApiSettings) },
    { Guid.Parse("c0d7c958-9e9b-408e-a804-c60c99d7b472"), typeof(MazakMachineManagerPmsSettings) },
    { Guid.Parse("9b07f81e-34eb-41a4-b2cf-61ce676f7b44"), typeof(MockExternalServiceSettings) },
    { Guid.Parse("b4fe61b7-b9dc-47e0-8b51-908e80d049b7"), typeof(RemoteApiSettings) },
  };
}
