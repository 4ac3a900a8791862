/*
 * Keeps a set of recording sources built from the data streams and clock sources of enabled
 * external services, and records their point-of-interest events while recording runs. The source
 * list is rebuilt, and every source in it created, when the object is constructed, when any
 * receive data stream reports updated data sources, and when the external service collection
 * changes; each rebuild first disposes the previous sources. Values from IsRecordingObservable
 * drive the event side: true subscribes to attributed receive actions and send events that the
 * per-service settings enable, and false disposes those subscriptions. Each emission becomes a
 * PointOfInterest passed to AddExternalServiceEvent. A separate public method writes service and
 * channel-mapping metadata into a data model, and Dispose releases subscriptions, the collection
 * handler and any created sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

public class ExternalServiceRecorderService: IDisposable
{
    /// <summary>
    /// Non-null only between a true and a false from IsRecordingObservable; the subscribe helpers
    /// add to it through a null-conditional, and they are only called right after it is created.
    /// </summary>
    private CompositeDisposable recordingSubscriptions;
    /// <summary>
    /// Holds one DataSourcesUpdated subscription per receive data stream; it is disposed and
    /// replaced as a whole whenever the external service collection changes.
    /// </summary>
    private CompositeDisposable recordingSourceUpdatesDisposable;
    /// <summary>
    /// Holds the recording-state subscription and the collection-changed unhook; it is disposed
    /// only in Dispose.
    /// </summary>
    private readonly CompositeDisposable cleanupDisposable = new();
    /// <summary>
    /// Cleared and refilled in place by each rebuild, so readers holding this list see it change.
    /// </summary>
    public List<DataSourceDescriptionBundle> AvailableRecordingValues { get; } = [];
    private readonly IExternalConnectivity externalConnectivity;
    private readonly IDataModelRecorderService dataModelRecorderService;
    private readonly ISettingsManager settingsManager;

    public ExternalServiceRecorderService(IExternalConnectivity externalConnectivity, IDataModelRecorderService dataModelRecorderService, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;
        this.dataModelRecorderService = dataModelRecorderService;
        this.settingsManager = settingsManager;

        // The Rx Subscribe call may run OnRecordingChanged synchronously if the observable emits
        // on subscription, before the sources below are set up.
        cleanupDisposable.Add(dataModelRecorderService.IsRecordingObservable
            .Subscribe(OnRecordingChanged));

        // The field is still null at this point, so this always allocates.
        recordingSourceUpdatesDisposable ??= new CompositeDisposable();
        foreach (var receiveDataStream in externalConnectivity.ReceiveDataStreams)
        {
            // Any single stream's update triggers a full rebuild of all services' sources, not
            // only that stream's.
            recordingSourceUpdatesDisposable.Add(receiveDataStream.DataSourcesUpdated
                .Subscribe(_ =>
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        // The name logs as null when the stream object does not implement
                        // IExternalService.
                        Log.Write(LogLevel.Trace, "ExternalService ({0}) - datasourcesUpdated - SetUpRecordingSources OLD code",(receiveDataStream as IExternalService)?.Name);
                    }
                    SetUpRecordingSources();
                }));
        }

        // The cast below throws InvalidCastException if this collection does not implement
        // INotifyCollectionChanged.
        var externalServicesChanged = externalConnectivity.ExternalServices;
        if (externalServicesChanged != null)
        {
            ((INotifyCollectionChanged)externalServicesChanged).CollectionChanged += OnExternalServicesCollectionChanged;
            // The lambda captures the local, so the same collection instance is unhooked even if
            // the property later returns another one.
            cleanupDisposable.Add(Disposable.Create(() => ((INotifyCollectionChanged)externalServicesChanged).CollectionChanged -= OnExternalServicesCollectionChanged));
        }

        // Initial recording sources setup
        SetUpRecordingSources();
    }
    
    /// <summary>
    /// Runs for any kind of change. The old stream subscriptions are disposed first so removed
    /// services stop triggering rebuilds, and then the current ReceiveDataStreams are resubscribed,
    /// because added services bring new streams.
    /// </summary>
    private void OnExternalServicesCollectionChanged(object s, NotifyCollectionChangedEventArgs e)
    {
        recordingSourceUpdatesDisposable?.Dispose();
        recordingSourceUpdatesDisposable = new CompositeDisposable();
        foreach (var receiveDataStream in externalConnectivity.ReceiveDataStreams)
        {
            recordingSourceUpdatesDisposable.Add(receiveDataStream.DataSourcesUpdated
                .Subscribe(_ =>
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "ExternalService ({0}) - datasourcesUpdated - SetUpRecordingSources NEW code", (receiveDataStream as IExternalService)?.Name);
                    }
                    SetUpRecordingSources();
                }));
        }
        // Rebuilds even if no stream fires, so sources of removed services disappear right away.
        SetUpRecordingSources();
    }

    /// <summary>
    /// Settings and attributes are read only when recording starts, so enabling or disabling a
    /// recording in settings mid-session takes effect at the next start.
    /// </summary>
    private void OnRecordingChanged(bool isRecording)
    {
        if (isRecording)
        {
            recordingSubscriptions = new CompositeDisposable();
            SubscribeToReceiveActions();
            SubscribeToSendEvents();
        }
        else
        {
            recordingSubscriptions?.Dispose();
            recordingSubscriptions = null;
        }
    }

    private void SubscribeToReceiveActions()
    {
        // Selects only properties whose type is a constructed ReceiveAction<T> and that carry the
        // point-of-interest attribute. Type.GetProperties on an interface returns only that
        // interface's own properties, not those of interfaces it inherits.
        var receiveActionsWithPoiAttribute = typeof(IReceiveAction).GetProperties()
            .Where(p => p.PropertyType is { IsGenericType: true } && 
                        p.PropertyType.GetGenericTypeDefinition() == typeof(ReceiveAction<>))
            .Where(p => p.GetCustomAttribute<PointOfInterestRecordingAttribute>() != null)
            .ToList();

        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // Shared out variable; Dictionary.TryGetValue sets it to false when the key is missing, so
        // no earlier true leaks into a later check.
        var enabled = false;

        foreach (var receiveAction in externalConnectivity.ReceiveActions)
        {
            // Skips holders that are not external services, or whose service or recording is
            // disabled.
            if (receiveAction is not IExternalService { IsEnabled: true, IsRecordingEnabled: true } 
                externalService)
            {
                continue;
            }

            // Settings are keyed by the Guid's default string form (hyphenated hex), so config
            // keys must use that form to match.
            if (!settings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            {
                continue;
            }

            foreach (var property in receiveActionsWithPoiAttribute)
            {
                // A null property means this service does not offer that action.
                if (property.GetValue(receiveAction) == null)
                {
                    continue;
                }

                var attribute = property.GetCustomAttribute<PointOfInterestRecordingAttribute>();
                // The attribute is known to be present from the filter above; an attribute without
                // a TypeId gives no point-of-interest type, so the action is skipped.
                if (attribute!.TypeId == null)
                {
                    continue;
                }

                // Keyed by the interface property name. A missing dictionary or a missing entry
                // gives false and skips; an entry set to false also skips; only an entry set to
                // true goes on.
                var isActionRecorded = serviceConfig.EnabledRecordings?.TryGetValue(property.Name, out enabled) ?? false;
                if (!isActionRecorded || !enabled)
                {
                    continue;
                }

                // The value must also implement IReceiveActionFunction, because that is where the
                // runtime element type comes from.
                if (property.GetValue(receiveAction) is not IReceiveActionFunction receiveActionFunction)
                {
                    continue;
                }

                var actionType = receiveActionFunction.ReceiveActionType;
                // Use reflection to call the generic SubscribeToReceiveAction<T> method
                var subscribeMethod = GetType().GetMethod(nameof(SubscribeToReceiveAction), BindingFlags.NonPublic | BindingFlags.Instance);
                // T is known only at runtime, so the generic method is closed over
                // ReceiveActionType. If that type differs from the object's actual
                // ReceiveAction<T> argument, Invoke throws ArgumentException; exceptions raised
                // inside the method arrive wrapped in TargetInvocationException.
                var genericSubscribeMethod = subscribeMethod?.MakeGenericMethod(actionType);
                genericSubscribeMethod?.Invoke(this, [
                    receiveActionFunction,
                    attribute.TypeId.Value,
                    externalService.Id,
                    externalService.Name,
                    externalService.ServiceType
                ]);
            }
        }
    }

    // Generic method to handle subscription for any ReceiveAction<T>
    private void SubscribeToReceiveAction<T>(
        ReceiveAction<T> receiveAction, 
        Guid typeId, 
        Guid externalServiceInstanceId, 
        string externalServiceInstanceName,
        Guid externalServiceTypeId)
    {
        // Null emissions are dropped. StorageTimestamp is the offset from the shared reference
        // time, so a timestamp of 1500 against a reference of 1000 stores 500 in the same units.
        var subscription = receiveAction.ReceivedActionObservable.Subscribe(value =>
        {
            if (value == null)
            {
                return;
            }
            
            // A boxed double fills only ValueNumber. Any other data fills only ValueString: 3.5
            // gives ValueNumber 3.5 and a null string, while an int 42 gives a null number and
            // "42". Null data leaves both null.
            dataModelRecorderService.AddExternalServiceEvent(new PointOfInterest
            {
                Source = PointOfInterestSource.ExternalServiceEvents,
                Name = receiveAction.Name,
                TypeId = typeId,
                StorageTimestamp = value.Timestamp - RecordingSource.GlobalReferenceTime,
                ExternalServiceInstanceId = externalServiceInstanceId,
                ExternalServiceInstanceName = externalServiceInstanceName,
                ExternalServiceTypeId = externalServiceTypeId,
                ValueNumber = value.Data as double?,
                ValueString = value.Data is double ? null : value.Data?.ToString()
            });
        });

        // Tracked so that a false recording state disposes it and stops capture.
        recordingSubscriptions?.Add(subscription);
    }

    /// <summary>
    /// Same selection chain as the receive side, but the property type must be exactly
    /// SendEventFunction; since it is not generic, it is called directly without reflection.
    /// </summary>
    private void SubscribeToSendEvents()
    {
        // Find properties of type SendEvent in ISendEvent interface with POI recording attribute
        var sendEventsWithPoiAttribute = typeof(ISendEvent).GetProperties()
            .Where(p => p.PropertyType == typeof(SendEventFunction))
            .Where(p => p.GetCustomAttribute<PointOfInterestRecordingAttribute>() != null)
            .ToList();

        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        var enabled = false;

        foreach (var sendEventHolder in externalConnectivity.SendEvents)
        {
            // Same filter as the receive side's pattern match, written as explicit checks.
            if (sendEventHolder is not IExternalService externalService || !externalService.IsEnabled || !externalService.IsRecordingEnabled)
            {
                continue;
            }

            // Check if this service has POI recording configuration
            if (!settings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            {
                continue;
            }

            foreach (var property in sendEventsWithPoiAttribute)
            {
                if (property.GetValue(sendEventHolder) == null)
                {
                    continue;
                }

                // Presence is guaranteed by the attribute filter; a missing TypeId skips the
                // event.
                var attribute = property.GetCustomAttribute<PointOfInterestRecordingAttribute>();
                if (attribute!.TypeId == null)
                {
                    continue;
                }

                // Looked up by the interface property name, with the same rule as for receive
                // actions: the entry must exist and be true.
                var isActionRecorded = serviceConfig.EnabledRecordings?.TryGetValue(property.Name, out enabled) ?? false;
                if (!isActionRecorded || !enabled)
                {
                    continue;
                }

                if (property.GetValue(sendEventHolder) is not SendEventFunction sendEventFunction)
                {
                    continue;
                }

                SubscribeToSendEvent(sendEventFunction, attribute.TypeId.Value, externalService.Id, externalService.Name, externalService.ServiceType);
            }
        }
    }

    private void SubscribeToSendEvent(
        SendEventFunction sendEventFunction,
        Guid typeId,
        Guid externalServiceInstanceId,
        string externalServiceInstanceName,
        Guid externalServiceTypeId)
    {
        // Item1 supplies the timestamp, made relative to GlobalReferenceTime, and Item3 is stored
        // only as a string; Item2 is not used. Unlike receive actions, there is no null filter and
        // ValueNumber is never set.
        var sendEventSubscription = sendEventFunction.SendEventObservable.Subscribe(value =>
        {
            dataModelRecorderService.AddExternalServiceEvent(new PointOfInterest
            {
                Source = PointOfInterestSource.ExternalServiceEvents,
                Name = sendEventFunction.Name,
                TypeId = typeId,
                StorageTimestamp = value.Item1 - RecordingSource.GlobalReferenceTime,
                ExternalServiceInstanceId = externalServiceInstanceId,
                ExternalServiceInstanceName = externalServiceInstanceName,
                ExternalServiceTypeId = externalServiceTypeId,
                ValueString = value.Item3.ToString()
            });
        });

        recordingSubscriptions?.Add(sendEventSubscription);
    }

    /// <summary>
    /// Calling Value on each old Lazy creates any source that was never created and then disposes
    /// it. After SetUpRecordingSources all of them already exist.
    /// </summary>
    private void PrefillAvailableRecordingValues()
    {
        AvailableRecordingValues.ForEach(static r => r.DataSource.Value.Dispose());
        AvailableRecordingValues.Clear();

        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        var enabled = false;

        foreach (var receiveDataStream in externalConnectivity.ReceiveDataStreams)
        {
            // A stream with no data sources is skipped entirely, including its service's clock
            // sources.
            if (receiveDataStream.DataSources == null || !receiveDataStream.DataSources.Any())
            {
                continue;
            }

            // The stream object itself must be the enabled, recording-enabled service.
            if (receiveDataStream is not IExternalService { IsEnabled: true, IsRecordingEnabled: true } externalService)
            {
                continue;
            }

            // Clock sources
            var externalClockSources = GetClockRecordingSources(externalService, TimeSpan.FromMinutes(1));
            // Clock sources are added before the settings lookup, so a service with no settings
            // entry still gets its clock sources, each with a one-minute buffer.
            if (externalClockSources != null)
            {
                foreach (var externalClockSource in externalClockSources)
                {
                    AvailableRecordingValues.Add(externalClockSource);
                }
            }

            // Regular sources
            if (!externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            {
                // Without a settings entry, none of the service's regular data sources is
                // recorded.
                continue;
            }

            foreach (var dataSource in receiveDataStream.DataSources)
            {
                // Regular sources are matched by the data source Id, not by a property name. A
                // null Id, a null dictionary, a missing entry or an entry set to false all skip
                // the source.
                var isSelected = dataSource.Id != null && serviceConfig.EnabledRecordings != null && serviceConfig.EnabledRecordings.TryGetValue(dataSource.Id, out enabled);
                if (!isSelected || !enabled)
                {
                    continue;
                }

                var dataDescription = DataDescription.CreateNew();
                dataDescription.DataSourceId = dataSource.Id;
                dataDescription.Description = dataSource.Name;
                // Enum values without a case fall back to the generic unknown type, the same as
                // GenericUnknown itself.
                dataDescription.DataTypeId = dataSource.StreamDataType switch
                {
                    ReceiveDataStreamType.GenericUnknown => new Guid(ExternalServiceDataTypeIds.GenericUnknownGuid),
                    ReceiveDataStreamType.MachineLinearPosition => new Guid(ExternalServiceDataTypeIds.MachineLinearPositionGuid),
                    ReceiveDataStreamType.MachineLinearSpeed => new Guid(ExternalServiceDataTypeIds.MachineLinearSpeedGuid),
                    ReceiveDataStreamType.MachineRotaryPosition => new Guid(ExternalServiceDataTypeIds.MachineRotaryPositionGuid),
                    ReceiveDataStreamType.MachineRotarySpeed => new Guid(ExternalServiceDataTypeIds.MachineRotarySpeedGuid),
                    ReceiveDataStreamType.MachineFeedRate => new Guid(ExternalServiceDataTypeIds.MachineFeedRateGuid),
                    ReceiveDataStreamType.MachineFeedRatePercent => new Guid(ExternalServiceDataTypeIds.MachineFeedRatePercentGuid),
                    ReceiveDataStreamType.MachineLoad => new Guid(ExternalServiceDataTypeIds.MachineLoadGuid),
                    ReceiveDataStreamType.MachineSpeedOverridePercent => new Guid(ExternalServiceDataTypeIds.MachineSpeedOverridePercentGuid),
                    ReceiveDataStreamType.MachinePower => new Guid(ExternalServiceDataTypeIds.MachinePowerGuid),
                    ReceiveDataStreamType.MachineCurrent => new Guid(ExternalServiceDataTypeIds.MachineCurrentGuid),
                    ReceiveDataStreamType.MachineTorque => new Guid(ExternalServiceDataTypeIds.MachineTorqueGuid),
                    ReceiveDataStreamType.MachineTemperature => new Guid(ExternalServiceDataTypeIds.MachineTemperatureGuid),
                    _ => new Guid(ExternalServiceDataTypeIds.GenericUnknownGuid),
                };
                dataDescription.Classification = DataClassification.Raw;
                dataDescription.UnitOfMeasurement = dataSource.Unit;
                dataDescription.ExternalServiceSourceId = externalService.Id;
                dataDescription.ExternalServiceSubSourceId = dataSource.ClockSourceSubId;
                // A source with a sub-id is timed as a span against the clock source whose
                // ExternalServiceSubSourceId is that same key (see the clock bundles below);
                // without one it uses DateTime stamps.
                dataDescription.ClockSourceType = dataSource.ClockSourceSubId == null ? ClockType.DateTime : ClockType.Timespan;

                // The Lazy defers building the RecordingSource until Value is read. The foreach
                // variables are fresh on each iteration, so each lambda keeps its own source and
                // description. The buffer length comes from settings, and the final argument is
                // false here but true for clock sources.
                AvailableRecordingValues.Add(new DataSourceDescriptionBundle
                {
                    DataSource = new Lazy<RecordingSource>(() => 
                        new RecordingSource(
                            dataSource.DataSource, 
                            dataDescription, 
                            externalConnectivitySettings.PreRecordingBufferLength,
                            false)
                    ),
                    Description = dataDescription
                });
            }
        }
    }

    // create Clock RecordingSource for ReceiveDataStreams
    // Add also SubSourceId
    private static IReadOnlyCollection<DataSourceDescriptionBundle> GetClockRecordingSources(
        IExternalService externalService,
        TimeSpan? clockBufferLength = null)
    {
        if (externalService.ClockDataSources == null)
        {
            // A service without clock sources contributes an empty list, never null.
            return Array.Empty<DataSourceDescriptionBundle>();
        }

        var returnList = new List<DataSourceDescriptionBundle>();
        foreach (var clockSource in externalService.ClockDataSources)
        {
            var dataSourceDescriptionBundle = new DataSourceDescriptionBundle();

            var clockDataDescription = DataDescription.CreateNew();
            // The parts are joined without separators: a name "Svc" and a clock description "Main"
            // give "SvcClockMain".
            clockDataDescription.Description = externalService.Name  + "Clock" + clockSource.Value.Description;
            clockDataDescription.Classification = DataClassification.Clock;
            clockDataDescription.UnitOfMeasurement = "ticks";
            clockDataDescription.DataTypeId = new Guid(SensorDataTypeIds.ClockGuid);
            clockDataDescription.ClockSourceType = ClockType.DateTime;
            clockDataDescription.ExternalServiceSourceId = externalService.Id;
            clockDataDescription.ExternalServiceSubSourceId = clockSource.Key;

            // The buffer length may be null when a caller omits it; the only caller here passes
            // one minute.
            dataSourceDescriptionBundle.DataSource = new Lazy<RecordingSource>(() =>
                new RecordingSource(clockSource.Value, clockDataDescription, clockBufferLength, true));

            dataSourceDescriptionBundle.Description = clockDataDescription;
            returnList.Add(dataSourceDescriptionBundle);
        }
        return returnList.AsReadOnly();
    }

    /// <summary>
    /// Reading each Value creates every RecordingSource right away, so buffering starts before any
    /// recording begins. The loop walks a copy so that changes to the list during creation don't
    /// invalidate the enumeration.
    /// </summary>
    public void SetUpRecordingSources()
    {
        //the handler is responsible for creating a Lazy of buffer
        // ready to start
        PrefillAvailableRecordingValues();
        // create lazy buffer and then start
        foreach (var rs in AvailableRecordingValues.ToList())
        {
            var ds = rs.DataSource.Value;
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Started prefilling buffer for External: {0}, with buffer length of: {1}",
                    rs.Description.Description, ds.BufferLength);
            }
        }
    }

    /// <summary>
    /// Includes every service with recording enabled, even one whose IsEnabled is false, unlike the
    /// source rebuild. Calling this twice on the same model adds duplicate service entries.
    /// </summary>
    public void AddExternalServiceMetadata(BrameNiaDataModel dataModel)
    {
        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        foreach (var externalService 
                 in externalConnectivity.ExternalServices.Where(e => e.IsRecordingEnabled).ToList())
        {
            var externalServiceDescription = new ExternalServiceDescription
            {
                ExternalServiceType = externalService.ServiceType,
                InstanceId = externalService.Id,
                DisplayName = externalService.Name
            };
            // channel mapping
            if (settings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), 
                    out ServiceConfig? serviceConfig))
            {
                // A null channel map counts as empty. Each channel adds three axis mappings in a
                // fixed order: X direction, Z direction, then main spindle. Guid.Parse throws
                // FormatException if a function id string is not a valid Guid.
                foreach (var channelConfig in serviceConfig.MachineChannels ?? new Dictionary<int, MachineChannelConfiguration>())
                {
                    var channelMapping = new ChannelMapping()
                    {
                        ChannelIndex = channelConfig.Key, DisplayName = channelConfig.Value.Name
                    };
                    channelMapping.Axes.Add(new AxisMapping()
                    {
                        DataSourceId = channelConfig.Value.XdirectionAxisId,
                        AxisFunctionId = Guid.Parse(AxisFunctionIds.XDirectionGuid)
                    });
                    channelMapping.Axes.Add(new AxisMapping()
                    {
                        DataSourceId = channelConfig.Value.ZdirectionAxisId,
                        AxisFunctionId = Guid.Parse(AxisFunctionIds.ZDirectionGuid)
                    });
                    channelMapping.Axes.Add(new AxisMapping()
                    {
                        DataSourceId = channelConfig.Value.SpindleId,
                        AxisFunctionId = Guid.Parse(AxisFunctionIds.MainSpindle)
                    });
                    externalServiceDescription.ChannelMappings.Add(channelMapping);
                }
            }
            dataModel.ExternalService.ExternalServices.Add(externalServiceDescription);
        }
    }

    #region IDispose

    private bool disposedValue;
    /// <summary>
    /// disposedValue makes repeated calls do nothing. The order matters: event and stream-update
    /// subscriptions go first, then the recording and collection handlers, and the sources last, so
    /// no handler can rebuild sources after they are disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Disposing ExternalServiceRecorderService");
                }

                recordingSubscriptions?.Dispose();
                recordingSubscriptions = null;
                
                recordingSourceUpdatesDisposable?.Dispose();
                recordingSourceUpdatesDisposable = null;

                cleanupDisposable.Dispose();

                // Unlike the rebuild, only sources already created are disposed, so none is built
                // just to be thrown away.
                AvailableRecordingValues.ForEach(static r =>
                {
                    if (r.DataSource.IsValueCreated)
                    {
                        r.DataSource.Value.Dispose();
                    }
                });
                AvailableRecordingValues.Clear();
            }
            
            disposedValue = true;
        }
    }


    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        // GC.SuppressFinalize tells the runtime not to run a finalizer for this object, since
        // cleanup has already been done.
        GC.SuppressFinalize(this);
    }

    #endregion
}
