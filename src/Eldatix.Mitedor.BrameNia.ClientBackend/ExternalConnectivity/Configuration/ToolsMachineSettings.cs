/*
 * Holds the monitoring limits and event switches for tools on the machine, stored as a settings
 * container. Load, deflection and vibration have fixed bounds, kept as constants and also exposed
 * as single-value observables. Each configurable value lives in a private DataSource<T>, and two
 * views share it. One is a plain property whose getter reads Output and whose setter calls
 * AddData. The other is an ISingleDataSource view, marked JsonIgnore and BsonIgnore so that it is
 * not serialized. Subscribers to UpdatedObservable are notified only when the container's
 * OnUpdated is called, not when a single property changes.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LiteDB;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

public class ToolsMachineSettings : ISettingsContainer
{
  #region Hardcoded Limits

  /// <summary>
  /// The fixed bounds are compile-time constants, so they cannot be changed at runtime or by stored
  /// settings: load ranges from 0.03 to 1.0, deflection from 0.01 to 5.0, and vibration from 0.01
  /// to 1.0.
  /// </summary>
  [JsonIgnore]
  [BsonIgnore]
  public const double LoadLimitMaximum = 1.0;

  [JsonIgnore]
  [BsonIgnore]
  public const double LoadLimitMinimum = 0.03;

  [JsonIgnore]
  [BsonIgnore]
  public const double DeflectionLimitMaximum = 5.0;

  [JsonIgnore]
  [BsonIgnore]
  public const double DeflectionLimitMinimum = 0.01;

  [JsonIgnore]
  [BsonIgnore]
  public const double VibrationLimitMaximum = 1.0;

  [JsonIgnore]
  [BsonIgnore]
  public const double VibrationLimitMinimum = 0.01;

  /// <summary>
  /// Each read of this property builds a new Observable.Return, which gives every subscriber the
  /// constant once and then completes. This lets the fixed bounds be combined with the configurable
  /// sources wherever an observable is expected.
  /// </summary>
  [JsonIgnore]
  [BsonIgnore]
  public static IObservable<double> LoadLimitMaximumSource =>
    Observable.Return(LoadLimitMaximum);

  [JsonIgnore]
  [BsonIgnore]
  public static IObservable<double> LoadLimitMinimumSource =>
    Observable.Return(LoadLimitMinimum);

  [JsonIgnore]
  [BsonIgnore]
  public static IObservable<double> DeflectionLimitMaximumSource =>
    Observable.Return(DeflectionLimitMaximum);

  [JsonIgnore]
  [BsonIgnore]
  public static IObservable<double> DeflectionLimitMinimumSource =>
    Observable.Return(DeflectionLimitMinimum);


  [JsonIgnore]
  [BsonIgnore]
  public static IObservable<double> VibrationLimitMaximumSource =>
    Observable.Return(VibrationLimitMaximum);

  [JsonIgnore]
  [BsonIgnore]
  public static IObservable<double> VibrationLimitMinimumSource =>
    Observable.Return(VibrationLimitMinimum);
  #endregion

  #region Configurable Limits

  #region Source
  /// <summary>
  /// The temperature bound starts at 75.0 through the DataSource constructor, and that is the value
  /// Output gives before any AddData call.
  /// </summary>
  private readonly DataSource<double> _TemperatureLimitMaximumSource = new(75.0);

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<double> TemperatureLimitMaximumSource => _TemperatureLimitMaximumSource;
  #endregion
  /// <summary>
  /// Because of the ignore attributes and the internal setter, this bound is neither stored nor
  /// loaded, and code outside the assembly cannot set it. After loading, it keeps its constructor
  /// value of 75.0 unless code in this assembly sets it.
  /// </summary>
  [JsonIgnore]
  [BsonIgnore]
  public double TemperatureLimitMaximum
  {
    get => _TemperatureLimitMaximumSource.Output;
    // The setter passes the value to the shared source rather than a backing field, so the plain
    // property and TemperatureLimitMaximumSource always refer to the same stored value.
    internal set => _TemperatureLimitMaximumSource.AddData(value);
  }

  #region Source
  /// <summary>
  /// The lower temperature bound follows the same pattern as the maximum, with a start value of
  /// 10.0, and it is also not serialized.
  /// </summary>
  private readonly DataSource<double> _TemperatureLimitMinimumSource = new(10.0);

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<double> TemperatureLimitMinimumSource => _TemperatureLimitMinimumSource;
  #endregion

  [JsonIgnore]
  [BsonIgnore]
  public double TemperatureLimitMinimum
  {
    get => _TemperatureLimitMinimumSource.Output;
    internal set => _TemperatureLimitMinimumSource.AddData(value);
  }

  #region Source
  private readonly DataSource<bool> _IsAuxSignalExportEnabledSource = new();

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<bool> IsAuxSignalExportEnabledSource => _IsAuxSignalExportEnabledSource;
  #endregion
  /// <summary>
  /// This is the first value that is persisted. The plain property has no ignore attributes, so a
  /// serializer that assigns properties goes through this setter and AddData, and the loaded value
  /// reaches the same source that IsAuxSignalExportEnabledSource exposes.
  /// </summary>
  public bool IsAuxSignalExportEnabled
  {
    get => _IsAuxSignalExportEnabledSource.Output;
    set => _IsAuxSignalExportEnabledSource.AddData(value);
  }

  #region Source
  private readonly DataSource<bool> _IsLoadLimitEnabledSource = new();

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<bool> IsLoadLimitEnabledSource => _IsLoadLimitEnabledSource;
  #endregion
  public bool IsLoadLimitEnabled
  {
    get => _IsLoadLimitEnabledSource.Output;
    set => _IsLoadLimitEnabledSource.AddData(value);
  }

  #region Source
  private readonly DataSource<bool> _IsDeflectionLimitEnabledSource = new();

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<bool> IsDeflectionLimitEnabledSource => _IsDeflectionLimitEnabledSource;
  #endregion
  public bool IsDeflectionLimitEnabled
  {
    get => _IsDeflectionLimitEnabledSource.Output;
    set => _IsDeflectionLimitEnabledSource.AddData(value);
  }

  #region Source
  private readonly DataSource<bool> _IsTemperatureLimitEnabledSource = new();

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<bool> IsTemperatureLimitEnabledSource => _IsTemperatureLimitEnabledSource;
  #endregion
  public bool IsTemperatureLimitEnabled
  {
    get => _IsTemperatureLimitEnabledSource.Output;
    set => _IsTemperatureLimitEnabledSource.AddData(value);
  }

  #region Source
  private readonly DataSource<bool> _IsVibrationLimitEnabledSource = new();

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<bool> IsVibrationLimitEnabledSource => _IsVibrationLimitEnabledSource;
  #endregion
  public bool IsVibrationLimitEnabled
  {
    get => _IsVibrationLimitEnabledSource.Output;
    set => _IsVibrationLimitEnabledSource.AddData(value);
  }

  #region Source
  /// <summary>
  /// LoadLimitHigh and LoadLimitLow both start at 1.0, which is the top of the 0.03 to 1.0 load
  /// range. The setters store any value as given; the constants are not applied here, and neither
  /// is an ordering between low and high.
  /// </summary>
  private readonly DataSource<double> _LoadLimitHighSource = new(1.0);

  [JsonIgnore]
  [BsonIgnore]  
  public ISingleDataSource<double> LoadLimitHighSource => _LoadLimitHighSource;
  #endregion
  public double LoadLimitHigh
  {
    get => _LoadLimitHighSource.Output;
    set => _LoadLimitHighSource.AddData(value);
  }

  #region Source
  private readonly DataSource<double> _LoadLimitLowSource = new(1.0);

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<double> LoadLimitLowSource => _LoadLimitLowSource;
  #endregion
  public double LoadLimitLow
  {
    get => _LoadLimitLowSource.Output;
    set => _LoadLimitLowSource.AddData(value);
  }

  #region Source
  /// <summary>
  /// Deflection has only an upper limit, which starts at 1.0, within the fixed range of 0.01 to
  /// 5.0.
  /// </summary>
  private readonly DataSource<double> _DeflectionLimitHighSource = new(1.0);

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<double> DeflectionLimitHighSource => _DeflectionLimitHighSource;
  #endregion
  public double DeflectionLimitHigh
  {
    get => _DeflectionLimitHighSource.Output;
    set => _DeflectionLimitHighSource.AddData(value);
  }

  #region Source
  /// <summary>
  /// This source starts at 75.0, the same as TemperatureLimitMaximum, but the two are separate
  /// DataSource instances. Setting TemperatureLimitHigh to 80, for example, leaves
  /// TemperatureLimitMaximum at 75.0.
  /// </summary>
  private readonly DataSource<double> _TemperatureLimitHighSource = new(75.0);

  [JsonIgnore]
  [BsonIgnore]
  public ISingleDataSource<double> TemperatureLimitHighSource => _TemperatureLimitHighSource;
  #endregion
  public double TemperatureLimitHigh
  {
    get => _TemperatureLimitHighSource.Output;
    set => _TemperatureLimitHighSource.AddData(value);
  }

  #region Source
  /// <summary>
  /// The persisted low temperature limit starts at 10.0. It is independent of the 10.0 in
  /// TemperatureLimitMinimum.
  /// </summary>
  private readonly DataSource<double> _TemperatureLimitLowSource = new(10.0);

  [JsonIgnore]
  [BsonIgnore]  
  public ISingleDataSource<double> TemperatureLimitLowSource => _TemperatureLimitLowSource;
  #endregion
  public double TemperatureLimitLow
  {
    get => _TemperatureLimitLowSource.Output;
    set => _TemperatureLimitLowSource.AddData(value);
  }

  #region Source
  /// <summary>
  /// Vibration uses one limit instead of a high and low pair. It starts at 1.0, which equals
  /// VibrationLimitMaximum.
  /// </summary>
  private readonly DataSource<double> _VibrationLimitSource = new(1.0);

  [JsonIgnore]
  [BsonIgnore]  
  public ISingleDataSource<double> VibrationLimitSource => _VibrationLimitSource;
  #endregion
  public double VibrationLimit
  {
    get => _VibrationLimitSource.Output;
    set => _VibrationLimitSource.AddData(value);
  }

  #endregion

  #region Events

  /// <summary>
  /// Send system unavailable event after the recording stops if BrameNia stops sending aux events.
  /// </summary>
  public bool SendSystemUnavailable { get; set; }
  
  /// <summary>
  /// Send supply voltage low event if the supply voltage is low at the start of a recording.
  /// </summary>
  public bool SendSupplyVoltageLow { get; set; }

  #endregion

  #region Saved Settings
  /// <summary>
  /// The settings id in the litedb database.
  /// </summary>
  public ObjectId? Id { get; set; }

  /// <inheritdoc />
  [JsonIgnore]
  [BsonIgnore]
  bool ISettingsContainer.IsPersistent { get; set; }

  /// <summary>
  /// This subject only changes when OnUpdated runs. None of the property setters above call it, so
  /// code that wants to react to a single value should subscribe to that value's Source property
  /// instead.
  /// </summary>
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
    // OnUpdated is an explicit interface implementation, so it can only be called through an
    // ISettingsContainer reference. It emits Unit.Default, which carries no data, and subscribers
    // read the current values from the properties.
    updatedObservable.OnNext(Unit.Default);
  }

  #endregion

};
