/*
 * Keeps the set of external services for the client backend. At construction it runs a migration
 * step and drops any settings entry keyed by the empty GUID. It then builds each configured
 * service through a reflection-built map from type GUID to concrete type, registers it and may
 * start connecting it. AddService and RemoveService, under one lock, keep the observable master
 * list, ten per-interface lists and the persisted ServiceConfigs dictionary (keyed by the service
 * id string) in step. A timer-driven watchdog periodically disconnects and reconnects eligible
 * services that are not connected, and Dispose disposes each registered service that implements
 * IDisposable.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services
{
    public class ExternalConnectivityService : IExternalConnectivity, IDisposable
    {
        /// <summary>
        /// Middle path segment of a service's storage folder; RemoveService deletes
        /// BasePath/ExternalServices/&lt;type name&gt;/&lt;service id&gt; when a service is
        /// removed.
        /// </summary>
        public const string ExternalServicesDirectory = "ExternalServices";

        /// <summary>
        /// Fed only by the IsWatchdogRunning setter, so it emits transitions only; as a plain
        /// Subject it does not replay the current value to subscribers that join later.
        /// </summary>
        private readonly Subject<bool> isWatchdogRunningSubject = new();
        private readonly IServiceProvider serviceProvider;
        private readonly ISettingsManager settingsManager;
        private readonly IStoragePathProvider storagePathProvider;

        /// <summary>
        /// Static, so it is built once per process when the type is first used and is shared by
        /// every instance; an exception while building it surfaces as a
        /// TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<Guid, Type> serviceTypeDictionary = CreateServiceTypeDictionary();
        /// <summary>
        /// Each of these lists holds the registered services that implement the matching interface,
        /// so one service can sit in several lists; only AddService and RemoveService change them,
        /// inside externalServicesLock.
        /// </summary>
        private readonly List<ISendEvent> sendEvents = [];
        private readonly List<IReceiveAction> receiveActions = [];
        private readonly List<ISendDataStream> sendDataStreams = [];
        private readonly List<IReceiveDataStream> receiveDataStreams = [];
        private readonly List<ISendStatus> sendStatuses = [];
        private readonly List<IReceiveProcessMetadata> receiveMetadatas = [];
        private readonly List<IReceiveToolIndex> toolIndexSources = [];
        private readonly List<IReceiveStatus> receiveStatuses = [];
        private readonly List<ISendControl> sendControls = [];
        private readonly List<IReceiveMachineInformation> receiveMachineInformations = [];

        /// <summary>
        /// Master list of registered services, exposed through the ExternalServices read-only
        /// wrapper so observers see each add and remove.
        /// </summary>
        private readonly ObservableCollection<IExternalService> externalServices = [];
        /// <summary>
        /// Guards the lists and the settings write in AddService and RemoveService; the watchdog,
        /// DisconnectAllAsync and Dispose iterate a ToList snapshot instead of taking it.
        /// </summary>
        private readonly Lock externalServicesLock = new();

        public ExternalConnectivityService(IServiceProvider serviceProvider, ISettingsManager settingsManager, IStoragePathProvider storagePathProvider)
        {
            this.serviceProvider = serviceProvider;
            this.settingsManager = settingsManager;
            this.storagePathProvider = storagePathProvider;

            // The wrapper is created before any service is loaded, so observers that take it see
            // the services added below.
            ExternalServices = new ReadOnlyObservableCollection<IExternalService>(externalServices);

            // Load services from configuration
            MigrateServicesFromOldConfig();
            // Runs after the migration, so an empty-GUID entry that the migration might write is
            // also dropped before anything is loaded.
            CleanupInvalidConfiguredServices();
            ExternalConnectivitySettings externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();
            // Iterates a copy so that changes AddService may make to ServiceConfigs during the
            // loop cannot break the enumeration.
            foreach (var configuredService in externalConnectivitySettings.ServiceConfigs.ToList())
            {
                // An entry whose type GUID has no matching class is skipped and left in the
                // settings untouched.
                if (!serviceTypeDictionary.TryGetValue(configuredService.Value.ServiceType, out Type? serviceType))
                {
                    continue;
                }

                // ActivatorUtilities resolves constructor parameters from the provider and passes
                // ServiceId as an extra argument; it throws if no constructor fits, and that
                // exception escapes this constructor.
                if (ActivatorUtilities.CreateInstance(serviceProvider, serviceType, configuredService.Value.ServiceId) is not IExternalService service)
                {
                    continue;
                }

                AddService(service);
                // Flags that are null in the stored config fall back to defaults: included in the
                // watchdog (true), recording off (false) and, below, auto-connect on (true).
                service.IsIncludedInWatchdog = configuredService.Value.IsIncludedInWatchdog ?? true;
                service.IsRecordingEnabled = configuredService.Value.IsRecordingEnabled ?? false;

                if (service.IsEnabled)
                {
                    if (configuredService.Value.IsAutoConnectEnabled ?? true)
                    {
                        // The connect task is not awaited, so the constructor returns while
                        // connecting is still under way, and a failure of that task is not
                        // observed here.
                        _ = service.ConnectAsync();
                    }
                }
            }

            // When this setting is off, the watchdog stays stopped until StartWatchdog is called.
            if (externalConnectivitySettings.IsExternalServiceWatchdogEnabled)
            {
                StartWatchdog();
            }
        }

        public bool IsWatchdogRunning
        {
            get => isWatchdogRunning;

            private set
            {
                // The value is compared before it is stored, so repeated sets of the same value
                // send nothing to observers.
                if (IsWatchdogRunning == value)
                {
                    return;
                }

                isWatchdogRunning = value;
                isWatchdogRunningSubject.OnNext(value);
            }
        }

        public IObservable<bool> IsWatchdogRunningObservable => isWatchdogRunningSubject.AsObservable();

        /// <summary>
        /// Calling this again while the timer exists only logs. The interval is read once here, so
        /// a changed setting takes effect only after a stop and restart. With an interval of 30 s,
        /// the first check runs 30 s after the start and then every 30 s.
        /// </summary>
        public void StartWatchdog()
        {
            if (watchdogTimer == null)
            {
                TimeSpan watchdogInterval = settingsManager.GetSettings<ExternalConnectivitySettings>().ExternalServiceWatchdogInterval;
                watchdogTimer = new Timer(WatchdogTimerCallback, state: null, dueTime: watchdogInterval, period: watchdogInterval);
                IsWatchdogRunning = true;
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "External service watchdog started.");
                }
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "External service watchdog is already running.");
                }
            }
        }

        /// <summary>
        /// Disposing the timer prevents further ticks; a callback that has already started keeps
        /// running to its end.
        /// </summary>
        public void StopWatchdog()
        {
            if (watchdogTimer != null)
            {
                watchdogTimer.Dispose();
                watchdogTimer = null;
                IsWatchdogRunning = false;
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "External service watchdog stopped.");
                }
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "External service watchdog is not running.");
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each tick. The timer does not wait for this async void
        /// method, so if reconnects take longer than the interval, a later tick can start another
        /// pass while one is still running.
        /// </summary>
        private async void WatchdogTimerCallback(object? state)
        {
            foreach (var service in externalServices.ToList())
            {
                // All four conditions must hold. A service that is enabled, included, has
                // ShouldBeConnected true and any status other than Connected is reset. A service
                // with ShouldBeConnected false is left as it is, whatever its status.
                if (service.IsEnabled &&
                    service.IsIncludedInWatchdog &&
                    service.ShouldBeConnected &&
                    service.ConnectionStatus != ExternalServiceStatus.Connected)
                {
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Trying to reconnect external service {0} ({1})", service.Name, service.Id);
                    }

                    // Disconnect is awaited before connect so each retry starts from a
                    // disconnected state; a failure is logged and the loop moves on to the next
                    // service.
                    try
                    {
                        await service.DisconnectAsync();
                        await service.ConnectAsync();
                    }
                    catch (Exception ex)
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Error while trying to reconnect external service {0} ({1}): {2}", service.Name, service.Id, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans the assembly that defines IExternalService for concrete implementations and reads
        /// a public static field named ServiceTypeGuidString (a const qualifies). It keeps values
        /// of type string and parses them as GUIDs. Types without that field are left out. A
        /// malformed GUID string or two types sharing a GUID make Guid.Parse or ToDictionary throw.
        /// </summary>
        private static Dictionary<Guid, Type> CreateServiceTypeDictionary()
        {
            List<Type> externalServiceTypes = typeof(IExternalService).Assembly
                .GetTypes()
                .Where(t => typeof(IExternalService).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .ToList();

            // The value lookup searches the types again and compares the raw field text with
            // guid.ToString(), so the field must be written in lowercase, hyphenated form; if no
            // type matches, First throws.
            return externalServiceTypes
                .Select(t => t.GetField(nameof(IExternalService.ServiceTypeGuidString), BindingFlags.Public | BindingFlags.Static))
                .Where(f => f != null)
                .Select(f => f!.GetValue(null))
                .OfType<string>()
                .Select(Guid.Parse)
                .ToDictionary(guid => guid, guid => externalServiceTypes.First(t =>
                t.GetField(nameof(IExternalService.ServiceTypeGuidString), BindingFlags.Public | BindingFlags.Static)?.GetValue(null)?.ToString() == guid.ToString()));
        }

        /// <summary>
        /// AsReadOnly wraps the live list rather than copying it, so each returned view shows later
        /// adds and removes.
        /// </summary>
        public IReadOnlyList<ISendEvent> SendEvents => sendEvents.AsReadOnly();

        public IReadOnlyList<IReceiveAction> ReceiveActions => receiveActions.AsReadOnly();

        public IReadOnlyList<ISendDataStream> SendDataStreams => sendDataStreams.AsReadOnly();

        public IReadOnlyList<IReceiveDataStream> ReceiveDataStreams => receiveDataStreams.AsReadOnly();

        public IReadOnlyList<ISendStatus> SendStatuses => sendStatuses.AsReadOnly();

        public IReadOnlyList<IReceiveProcessMetadata> ReceiveMetadatas => receiveMetadatas.AsReadOnly();

        public IReadOnlyList<IReceiveToolIndex> ToolIndexSources => toolIndexSources.AsReadOnly();

        public IReadOnlyList<IReceiveStatus> ReceiveStatuses => receiveStatuses.AsReadOnly();

        public IReadOnlyList<ISendControl> SendControls => sendControls.AsReadOnly();

        public IReadOnlyList<IReceiveMachineInformation> ReceiveMachineInformations => receiveMachineInformations.AsReadOnly();

        public ReadOnlyObservableCollection<IExternalService> ExternalServices { get; }

        /// <summary>
        /// A null argument is ignored, and a service already in the master list (by Contains) is
        /// ignored before any list changes, so the lists stay consistent. A service whose id
        /// already has a settings entry is only logged. Otherwise a new entry with just ServiceId
        /// and ServiceType is saved.
        /// </summary>
        public void AddService(IExternalService service)
        {
            if (service is null)
            {
                return;
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Adding external service {0}", service.Name);
            }

            using (externalServicesLock.EnterScope())
            {
                if (externalServices.Contains(service))
                {
                    return;
                }

                if (service is ISendEvent sendEventService)
                {
                    sendEvents.Add(sendEventService);
                }

                if (service is IReceiveAction receiveActionService)
                {
                    receiveActions.Add(receiveActionService);
                }

                if (service is ISendDataStream sendDataStreamService)
                {
                    sendDataStreams.Add(sendDataStreamService);
                }

                if (service is IReceiveDataStream receiveDataStreamService)
                {
                    receiveDataStreams.Add(receiveDataStreamService);
                }

                if (service is ISendStatus sendStatusService)
                {
                    sendStatuses.Add(sendStatusService);
                }

                if (service is IReceiveProcessMetadata receiveProcessMetadataService)
                {
                    receiveMetadatas.Add(receiveProcessMetadataService);
                }

                if (service is IReceiveToolIndex receiveToolIndexService)
                {
                    toolIndexSources.Add(receiveToolIndexService);
                }

                if (service is IReceiveStatus receiveStatusService)
                {
                    receiveStatuses.Add(receiveStatusService);
                }

                if (service is ISendControl sendControlService)
                {
                    sendControls.Add(sendControlService);
                }

                if (service is IReceiveMachineInformation receiveMachineInformationService)
                {
                    receiveMachineInformations.Add(receiveMachineInformationService);
                }

                externalServices.Add(service);

                //Store service configuration
                ExternalConnectivitySettings? settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
                if (settings is not null)
                {
                    if (settings.ServiceConfigs.ContainsKey(service.Id.ToString()))
                    {
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Added existing external service of type {0} with name \"{1}\" ({2})",
                                serviceTypeDictionary[service.ServiceType].Name, service.Name, service.Id);
                        }
                    }
                    else
                    {
                        ServiceConfig config = new()
                        {
                            ServiceId = service.Id,
                            ServiceType = service.ServiceType,
                        };

                        settings.ServiceConfigs[service.Id.ToString()] = config;
                        settingsManager.SaveSettings(settings);

                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Added new external service of type {0} with name \"{1}\" ({2})",
                                serviceTypeDictionary[service.ServiceType].Name, service.Name, service.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the service from each matching list (removing an absent item is harmless) and
        /// from the master list. It then deletes and saves its settings entry, disposes the service
        /// if it implements IDisposable, and deletes its storage folder. Disposal, folder deletion
        /// and logging run only when the settings object is not null.
        /// </summary>
        public void RemoveService(IExternalService service)
        {
            if (service is null)
            {
                return;
            }

            using (externalServicesLock.EnterScope())
            {
                if (service is ISendEvent sendEventService)
                {
                    sendEvents.Remove(sendEventService);
                }

                if (service is IReceiveAction receiveActionService)
                {
                    receiveActions.Remove(receiveActionService);
                }

                if (service is ISendDataStream sendDataStreamService)
                {
                    sendDataStreams.Remove(sendDataStreamService);
                }

                if (service is IReceiveDataStream receiveDataStreamService)
                {
                    receiveDataStreams.Remove(receiveDataStreamService);
                }

                if (service is ISendStatus sendStatusService)
                {
                    sendStatuses.Remove(sendStatusService);
                }

                if (service is IReceiveProcessMetadata receiveProcessMetadataService)
                {
                    receiveMetadatas.Remove(receiveProcessMetadataService);
                }

                if (service is IReceiveToolIndex receiveToolIndexService)
                {
                    toolIndexSources.Remove(receiveToolIndexService);
                }

                if (service is IReceiveStatus receiveStatusService)
                {
                    receiveStatuses.Remove(receiveStatusService);
                }

                if (service is ISendControl sendControlService)
                {
                    sendControls.Remove(sendControlService);
                }

                if (service is IReceiveMachineInformation receiveMachineInformationService)
                {
                    receiveMachineInformations.Remove(receiveMachineInformationService);
                }

                externalServices.Remove(service);

                //Remove service configuration
                ExternalConnectivitySettings? settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
                if (settings is not null)
                {
                    // SaveSettings runs even when no entry was removed; the Remove result is only
                    // reported in the log.
                    bool removed = settings.ServiceConfigs.Remove(service.Id.ToString());
                    settingsManager.SaveSettings(settings);

                    // The type name and id are read before Dispose because they build the folder
                    // path below.
                    string typename = serviceTypeDictionary[service.ServiceType].Name;
                    Guid id = service.Id;

                    if (service is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }

                    // For a service of class FooService with id X, this resolves to
                    // BasePath/ExternalServices/FooService/X, and the whole tree below it is
                    // deleted.
                    string serviceDirectory = Path.Combine(storagePathProvider.BasePath, ExternalServicesDirectory, typename, id.ToString());
                    if (Directory.Exists(serviceDirectory))
                    {
                        Directory.Delete(serviceDirectory, recursive: true);
                    }

                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Removed external service of type {0} with name \"{1}\" ({2}). Result: {3}",
                            serviceTypeDictionary[service.ServiceType].Name, service.Name, service.Id, removed);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the timer first so no watchdog pass starts during shutdown. Services are then
        /// disconnected one at a time, in list order, and an exception from one stops the loop for
        /// the rest.
        /// </summary>
        public async Task DisconnectAllAsync()
        {
            watchdogTimer?.Dispose();
            watchdogTimer = null;
            foreach (var service in externalServices.ToList())
            {
                await service.DisconnectAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only the entry keyed by the empty GUID string is checked, and settings are saved only
        /// when that entry was actually removed.
        /// </summary>
        private void CleanupInvalidConfiguredServices()
        {
            ExternalConnectivitySettings? settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
            if (settings is null)
            {
                return;
            }

            bool shouldSave = false;

            if (settings.ServiceConfigs.TryGetValue(Guid.Empty.ToString(), out _))
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Found invalid service configuration with empty GUID. Removing it.");
                }
                settings.ServiceConfigs.Remove(Guid.Empty.ToString());
                shouldSave = true;
            }

            if (shouldSave)
            {
                settingsManager.SaveSettings(settings);
            }
        }

        /// <summary>
        /// Yields null when the settings object is null.
        /// </summary>
        public TimeSpan? PreRecordingBufferLength => settingsManager.GetSettings<ExternalConnectivitySettings>()?.PreRecordingBufferLength;

        /// <summary>
        /// Three cases. If the id exists and shouldOverwrite is true, the stored config is replaced
        /// and saved, but no instance is created or refreshed. If the id exists and shouldOverwrite
        /// is false, a warning is logged and nothing changes. If the id is new, the config is saved
        /// and, when its type GUID is known, an instance is created and registered.
        /// </summary>
        public void AddServiceFromConfig(ServiceConfig importConfig, bool shouldOverwrite)
        {
            //Write the imported config to the settings
            ExternalConnectivitySettings settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
            if (settings.ServiceConfigs.ContainsKey(importConfig.ServiceId.ToString()))
            {
                if (shouldOverwrite)
                {
                    settings.ServiceConfigs[importConfig.ServiceId.ToString()] = importConfig;
                    settingsManager.SaveSettings(settings);
                }
                else
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Service with ID {0} already exists. Skipping import.", importConfig.ServiceId);
                    }
                    return;
                }
            }
            else
            {
                settings.ServiceConfigs[importConfig.ServiceId.ToString()] = importConfig;
                settingsManager.SaveSettings(settings);

                //Load the service into BrameNia if it's not already loaded
                if (serviceTypeDictionary.TryGetValue(importConfig.ServiceType, out Type? serviceType))
                {
                    // Unlike the constructor's loop, this does not apply the watchdog, recording
                    // or auto-connect flags from importConfig and does not start a connect.
                    if (ActivatorUtilities.CreateInstance(serviceProvider, serviceType, importConfig.ServiceId) is IExternalService service)
                    {
                        AddService(service);
                    }
                }
            }
        }



        /// <summary>
        /// Initial attempt to migrate existing MachineManagerCpc1 settings on startup
        /// </summary>
        private void MigrateServicesFromOldConfig()
        {
            // Runs first in the constructor, before the cleanup step and before configured
            // services are read.
            MachineManagerCpc1.Migrate(this.settingsManager, this.storagePathProvider);
        }

        #region IDisposable Support

        /// <summary>
        /// Set once the first Dispose call has run, so later calls do nothing.
        /// </summary>
        private bool disposedValue;
        private bool isWatchdogRunning;
        /// <summary>
        /// Null means the watchdog is stopped; StartWatchdog and StopWatchdog both test this field.
        /// </summary>
        private Timer? watchdogTimer;

        /// <summary>
        /// With disposing true it disposes each registered service that implements IDisposable,
        /// iterating a snapshot of the master list. With disposing false it only marks the object
        /// as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var service in externalServices.ToList())
                    {
                        if (service is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support
    }
}
