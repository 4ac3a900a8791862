using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LiteDB;
using Eldatix.Mitedor.BrameNia;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

/// <summary>
/// Settings for the external connectivity services.
/// </summary>
public class ExternalConnectivitySettings : ISettingsContainer
{
  /// <summary>
  /// The settings id in the litedb database.
  /// </summary>
  [JsonIgnore] public ObjectId? Id { get; set; }

  /// <inheritdoc />
  [JsonIgnore]
  [BsonIgnore]
  bool ISettingsContainer.IsPersistent { get; set; }

  private readonly Subject<Unit> updatedObservable = new();

  /// <summary>
  ///   Gets the observable that will be triggered when the settings are updated.
  /// </summary>
  [JsonIgnore]
  [BsonIgnore]
  public IObservable<Unit> UpdatedObservable => updatedObservable;

  /// <inheritdoc />
  void ISettingsContainer.OnUpdated()
  {
    updatedObservable.OnNext(Unit.Default);
  }

  /// <summary>
  /// Gets or sets a configuration for each external service.
  /// The id of the external service and the configuration belonging to that service.
  /// </summary>
  public Dictionary<string, ServiceConfig> ServiceConfigs { get; set; } = new();

  /// <summary>
  /// Gets or sets a value indicating whether external services shall automatically connect at startup.
  /// </summary>
  public bool IsAutoConnectEnabled { get; set; } = true;

  /// <summary>
  /// Gets or sets a value indicating whether external services that are expected to be connected should be automatically reconnected.
  /// </summary>
  public bool IsExternalServiceWatchdogEnabled { get; set; } = true;
  
  /// <summary>
  /// Length in time of the pre-recording buffer.
  /// </summary>
  public TimeSpan PreRecordingBufferLength { get; set; } = TimeSpan.FromSeconds(10);
  
  /// <summary>
  /// Gets or sets whether the machine connectivity is enabled.
  /// </summary>
  public bool IsMachineConnectivityEnabled { get; set; } = true;
  
  /// <summary>
  /// Gets or sets the interval at which external services are checked.
  /// </summary>
  public TimeSpan ExternalServiceWatchdogInterval { get; set; } = TimeSpan.FromSeconds(30);
}
