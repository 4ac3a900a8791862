/*
 * Shared base for one family of tools that links a tool handler, the tool information database and
 * the tool index the machine reports. At construction it loads the stored records for this tool
 * type and gives them to the handler. It mirrors the handler's keyed collection into the read-only
 * Tools list, preparing and persisting each tool that arrives. When auto-connect is on, reported
 * indexes are handled one at a time: the single tool that lists the index among its CNC IDs is
 * connected (with retries), other connected tools on that channel are disconnected, and it becomes
 * the current and per-channel active tool. lastToolIdPerChannel holds back repeated reports, and
 * the connection status item is shown only while it has notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
/// <summary>
/// T must derive from ToolRepresentation of the other two type arguments, which lets the state
/// handlers below cast a sender either way.
/// </summary>
public abstract class BrameNiaBackend<T, TTool, TInformation> : IBrameNiaSpecificBackend<T, TTool, TInformation>
        where TTool : Tool
        where T : ToolRepresentation<TTool, TInformation>, new()
        where TInformation : ToolInformation, new()
{
        private readonly List<string> defaultPinCodes;
        private readonly IReceiveToolIndex toolIndexSource;
        /// <summary>
        /// Both attempt counts come from configuration and are exposed only through
        /// IBrameNiaBackend; the auto-connect retry loop below uses its own fixed count of three.
        /// </summary>
        private readonly int ReconnectionAttempts;
        private readonly int ConnectionAttempts;

        protected readonly ToolHandler<T, TTool, TInformation> _toolHandler;

        /// <summary>
        /// Non-null exactly while auto-connect is listening to the machine's tool index;
        /// IsAutoConnectEnabled derives its value from this field.
        /// </summary>
        private IDisposable? _autoConnectSubscription;

        protected BrameNiaBackend(
                BackendConfig backendConfig,
                ISystemInfoService systemIdService,
                IStoragePathProvider storagePathProvider,
                ISettingsManager settingsManager,
                INotificationService notificationService,
                IDeviceWatcherProvider deviceWatcherProvider,
                IStatusManager statusManager,
                ICurrentToolService currentToolService,
                MachineChannelToolService channelToolService,
                IToolInformationDatabaseService toolInformationDatabaseService,
                IServiceProvider serviceProvider,
                IDataModelRecorderService dataModelRecorderService,
                IReceiveToolIndex toolIndexSource)
        {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                        Log.Write(LogLevel.Trace, "** BrameNiaBackend Constructor **");
                }

                this.ToolNamePrefix = backendConfig.ToolNamePrefix;

                var deviceNameFilter = backendConfig.DeviceNameFilter;

                this.ReconnectionAttempts = backendConfig.ReconnectionAttempts;

                this.defaultPinCodes = backendConfig.DefaultPinCodes;
                this.ConnectionAttempts = backendConfig.ConnectionAttempts;
                this.SystemIdService = systemIdService ?? throw new ArgumentNullException(nameof(systemIdService));
                this.StoragePathProvider = storagePathProvider ?? throw new ArgumentNullException(nameof(storagePathProvider));
                this.SettingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
                this.Notification = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
                this.StatusManager = statusManager;
                this.CurrentToolService = currentToolService;
                this.MachineChannelService = channelToolService;
                this.DeviceWatcherProvider = deviceWatcherProvider;
                this.ToolInformationDatabaseService = toolInformationDatabaseService;
                this.DataModelRecorder = dataModelRecorderService;
                this.ServiceProvider = serviceProvider;
                this.toolIndexSource = toolIndexSource;

                // _tools is already set by its field initializer when this body runs; the wrapper
                // reflects every change to _tools but gives consumers no way to add or remove
                // items.
                this.Tools = new ReadOnlyObservableCollection<IToolRepresentation>(_tools);

                // The prefix is added to a non-empty filter that lacks it, as the first entry. For
                // example, filter ["Abc"] with prefix "Xy" becomes ["Xy", "Abc"]; an empty filter
                // stays empty.
                if (deviceNameFilter.Length > 0 && !deviceNameFilter.Contains(ToolNamePrefix))
                {
                        var deviceNamesFilter = deviceNameFilter.ToList();
                        deviceNamesFilter.Insert(0, ToolNamePrefix);
                        deviceNameFilter = deviceNamesFilter.ToArray();
                }

                this._toolHandler = new ToolHandler<T, TTool, TInformation>(serviceProvider, ToolNamePrefix, deviceNameFilter);
                // Subscribing before the stored records are handed over means any tools the
                // handler adds from them pass through Tools_CollectionChanged into _tools.
                this._toolHandler.Tools.CollectionChanged += Tools_CollectionChanged;

                // Records are selected by the type ID from GetToolTypeId, which is Guid.Empty when
                // TTool defines none.
                var toolInformations = ToolInformationDatabaseService.FetchAllItems<TInformation>(GetToolTypeId()).ToList();

                _toolHandler.GetToolsFromToolInformations(toolInformations);

                UpdateToolInformations(toolInformations);

                // The suffix is the SHA-512 hash of the UTF-8 system ID joined to a fixed text,
                // Base64-encoded (88 characters), from which characters 10 to 17 are taken. The
                // same system ID always gives the same 8-character suffix.
                string licReqSuffix = Convert.ToBase64String(SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(this.SystemIdService.GetSystemId() + "corolicact"))).Substring(10, 8);
                LicenseActivationRequestDatabaseHandler.Instance.Open(this.StoragePathProvider.GetPathForFile("activationrequests", System.Array.Empty<string>()), licReqSuffix);

                var externalConnectivity = this.SettingsManager.GetSettings<ExternalConnectivitySettings>();
                this.IsAutoConnectEnabled = externalConnectivity.IsAutoConnectEnabled;
                // The setter ignores a true value while already subscribed, so reapplying the
                // setting on every update does not stack subscriptions.
                externalConnectivity.UpdatedObservable.Subscribe(_ =>
                {
                        this.IsAutoConnectEnabled = externalConnectivity.IsAutoConnectEnabled;
                });
                ConnectionStatusItem.NotificationsCollectionChanged += ConnectionNotifications_CollectionChanged;

                // These watchers are the ones StopDeviceWatchers later stops through the same
                // connectable device handler.
                foreach (var watcher in deviceWatcherProvider.GetDeviceWatchers())
                {
                        _toolHandler.ConnectableDeviceHandler.DeviceWatchers.Add(watcher);
                }
        }

        /// <summary>
        /// Reads a field named ToolTypeIdString from TTool without an instance. A missing field, a
        /// non-string value or text that does not parse all give Guid.Empty.
        /// </summary>
        private static Guid GetToolTypeId()
        {
                if (Guid.TryParse(typeof(TTool).GetField("ToolTypeIdString")?.GetValue(null) as string, out var id))
                {
                        return id;
                }

                return Guid.Empty;
        }

        private void UpdateToolInformations(List<TInformation> toolInformations)
        {
                // Moves a legacy single ID into the list and persists the record. For example,
                // CncToolId 7 with empty CncToolIds becomes CncToolIds [7] and CncToolId 0.
                // Records that already have list entries, or whose ID is 0, are left alone.
                var outdatedToolInformation = toolInformations.Where(ti => ti.CncToolId != 0 && ti.CncToolIds.Count == 0);

                foreach (var ti in outdatedToolInformation)
                {
                        ti.CncToolIds.Add(ti.CncToolId);
                        ti.CncToolId = 0;
                        this.ToolInformationDatabaseService.Upsert(ti);
                }
        }

        protected ISystemInfoService SystemIdService { get; }

        protected IStoragePathProvider StoragePathProvider { get; }

        protected ISettingsManager SettingsManager { get; }

        protected ICurrentToolService CurrentToolService { get; }

        protected MachineChannelToolService MachineChannelService { get; }

        protected IServiceProvider ServiceProvider { get; }

        public IToolInformationDatabaseService ToolInformationDatabaseService { get; }

        public event EventHandler<ValueChangedEventArgs<T>>? ActiveToolRepresentation_Changed;

        /// <summary>
        /// Raised when a tool reaches Ready; the old value passed is always default.
        /// </summary>
        protected virtual void OnActiveToolRepresentation_Changed(ValueChangedEventArgs<T> e)
        {
                ActiveToolRepresentation_Changed?.Invoke(this, e);
        }

        /// <summary>
        /// The status item is added on the first notification and removed once none remain; other
        /// collection actions change nothing.
        /// </summary>
        private void ConnectionNotifications_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
                switch (e.Action)
                {
                case NotifyCollectionChangedAction.Add:
                        if (!StatusManager.StatusItems.Contains(ConnectionStatusItem))
                        {
                                this.StatusManager.AddStatus(this.ConnectionStatusItem);
                        }
                        break;
                case NotifyCollectionChangedAction.Remove:
                        if (!ConnectionStatusItem.Notifications.Any())
                        {
                                this.StatusManager.RemoveStatus(this.ConnectionStatusItem);
                        }
                        break;
                }
        }

        int IBrameNiaBackend.ReconnectionAttempts => ReconnectionAttempts;
        int IBrameNiaBackend.ConnectionAttempts => ConnectionAttempts;
        List<string> IBrameNiaBackend.DefaultPinCodes => defaultPinCodes;

        public IDeviceWatcherProvider DeviceWatcherProvider { get; }

        public IDataModelRecorderService DataModelRecorder { get; }

        /// <summary>
        /// Fires when a tool enters or leaves Available; it is published as
        /// ManualRefreshDeviceList.
        /// </summary>
        private readonly Subject<Unit> manualRefreshDeviceListSubject = new();


        private void Tools_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
                switch (e.Action)
                {
                case NotifyCollectionChangedAction.Add:
                        // The handler's collection reports key/value pairs, so only the tool part
                        // is used. Each added tool is prepared (which hooks its StateChanged)
                        // before it becomes visible in Tools, and its information is saved.
                        foreach ((_, T tr) in e.NewItems?.Cast<KeyValuePair<string, T>>() ?? [])
                        {
                                if (tr is not null)
                                {
                                        this.PrepareToolRepresentation(tr);
                                        this._tools.Add(tr);
                                        this.ToolInformationDatabaseService.Upsert(tr.Information);
                                }
                        }

                        break;

                case NotifyCollectionChangedAction.Remove:
                        foreach ((_, T tr) in e.OldItems?.Cast<KeyValuePair<string, T>>() ?? [])
                        {
                                if (tr is not null)
                                {
                                        // Unhooks the handler attached in
                                        // PrepareToolRepresentation so a removed tool no longer
                                        // reaches this backend. Actions other than Add and Remove
                                        // are not mirrored.
                                        tr.StateChanged -= ToolRepresentation_StateChanged;
                                        this._tools.Remove(tr);
                                }
                        }

                        break;
                }
        }

        /// <summary>
        /// Prepare a tool for use. Call when:
        /// 1: After loading a tool from DB at startup
        /// 2: After loading/recalling a tool from a file
        /// 3: After discovering a tool from WiFi search
        /// </summary>
        /// <param name="toolRepresentation">The <see cref="ToolRepresentation{TTool, TInformation}"/> to prepare</param>
        private void PrepareToolRepresentation(T toolRepresentation)
        {
                // Links the tool back to this backend and stamps a first-discovery time if it has
                // none.
                toolRepresentation.Backend = this;

                toolRepresentation.Information.FirstDiscovered ??= DateTime.UtcNow;

                // never connected
                if (!toolRepresentation.Information.LastConnected.HasValue)
                {
                        // A tool that has never connected counts as new for four days after
                        // discovery. For example, first discovered 3.5 days ago gives IsNew true,
                        // while 5 days ago leaves IsNew untouched. A tool with no stored time gets
                        // the current time here, so it is new.
                        if ((DateTime.UtcNow - toolRepresentation.Information.FirstDiscovered.Value).TotalDays < 4)
                        {
                                toolRepresentation.IsNew = true;
                        }
                }

                toolRepresentation.StateChanged += ToolRepresentation_StateChanged;
        }

        private void ToolRepresentation_StateChanged(object? sender, ValueChangedEventArgs<ToolRepresentationState> e)
        {
                // Reaching Ready persists the tool's information and announces it as the active
                // representation. Any other change that enters or leaves Available asks listeners
                // to refresh the device list.
                if (e.NewValue == ToolRepresentationState.Ready)
                {
                        if (sender is ToolRepresentation<TTool, TInformation> tool)
                        {
                                this.ToolInformationDatabaseService.Upsert(tool.Information);
                        }

                        if (sender is T t)
                        {
                                OnActiveToolRepresentation_Changed(new ValueChangedEventArgs<T>(default, t));
                        }
                }
                else if (e.OldValue == ToolRepresentationState.Available || e.NewValue == ToolRepresentationState.Available)
                {
                        this.manualRefreshDeviceListSubject.OnNext(Unit.Default);
                }
        }

        /// <inheritdoc />
        public IObservable<Unit> ManualRefreshDeviceList => manualRefreshDeviceListSubject;

        /// <inheritdoc />
        public ReadOnlyObservableCollection<IToolRepresentation> Tools { get; }

        private readonly ObservableCollection<IToolRepresentation> _tools = new();

        /// <summary>
        /// Gets a StatusManager that can be used to receive updates regarding the <see cref="Status.StatusItem"/>s of the <see cref="BrameNiaBackend{T, TTool, TInformation}"/> and its tools. You may also Subscribe to updates on the StatusManager.
        /// </summary>
        /// <value>The Status Manager of the <see cref="BrameNiaBackend{T, TTool, TInformation}"/>.</value>
        public IStatusManager StatusManager { get; }

        /// <summary>
        /// This item sits in StatusManager only while its Notifications collection is non-empty;
        /// ConnectionNotifications_CollectionChanged keeps that rule.
        /// </summary>
        public StatusItem ConnectionStatusItem { get; private set; } = new StatusItem("link");

        public string ToolNamePrefix { get; }

        public INotificationService Notification { get; }

        public string FileStorageBasePath => StoragePathProvider.BasePath;

        public string SystemId => SystemIdService.GetSystemId();

        public void StopDeviceWatchers()
        {
                _toolHandler.ConnectableDeviceHandler.StopWatchers();
        }

        public List<string> DeviceNameFilters => _toolHandler.NameFilters;

        /// <summary>
        /// Last tool index handled per channel. An entry is removed when connecting fails, and the
        /// whole dictionary is cleared when an auto-connected tool starts disconnecting.
        /// </summary>
        private Dictionary<int, int> lastToolIdPerChannel = [];

        /// <summary>
        /// Identity by default; subclasses override it, and the explicit interface member below
        /// forwards to the override.
        /// </summary>
        public virtual string ConvertToDisplaySerialNumber(string serialNumber)
        {
                return serialNumber;
        }

        string IBrameNiaBackend.ConvertToDisplaySerialNumber(string serialNumber)
        {
                return this.ConvertToDisplaySerialNumber(serialNumber);
        }

        public void ResetConnectableDeviceList()
        {
                // _tools is cleared directly because Tools_CollectionChanged mirrors only Add and
                // Remove. The tool list is then rebuilt from the database as in the constructor.
                _tools.Clear();
                _toolHandler.ClearToolList();

                var toolInformations = ToolInformationDatabaseService.FetchAllItems<TInformation>(GetToolTypeId()).ToList();
                _toolHandler.GetToolsFromToolInformations(toolInformations);
        }

        public bool IsAutoConnectEnabled
        {
                // If CurrentToolIndex is null, no subscription is made and this still reads false
                // after setting true.
                get => _autoConnectSubscription != null;
                set
                {
                        if (value)
                        {
                                if (Log.CheckLogLevel(LogLevel.Debug))
                                {
                                        Log.Write(LogLevel.Debug, "Enabling auto connect based on active tool ID from machine on backend: {0}", this.GetType().Name);
                                }

                                if (this._autoConnectSubscription == null)
                                {
                                        // Each received action becomes a deferred async call, and
                                        // Concat runs them one after another in arrival order. A
                                        // connect attempt and its retries therefore finish before
                                        // the next index is looked at.
                                        _autoConnectSubscription = toolIndexSource.CurrentToolIndex?
                                                .ReceivedActionObservable
                                                .Select(rad => Observable.FromAsync(async () => await ActiveToolSource_OnNextAsync(rad)))
                                                .Concat()
                                                .Subscribe();
                                }
                        }
                        else
                        {
                                // Disposing stops delivery of further indexes; a handler already
                                // running is not awaited here.
                                _autoConnectSubscription?.Dispose();
                                _autoConnectSubscription = null;
                        }
                }
        }

        /// <summary>
        /// Hook for subclasses, called after a channel's active tool has been updated by
        /// auto-connect.
        /// </summary>
        protected virtual void MachineChannelChanged()
        {
        }

        /// <summary>
        /// Maps one reported tool index to a tool. It finds the single tool whose CNC IDs contain
        /// the index, connects it if needed while disconnecting others, and records it in the
        /// current-tool and per-channel services. Zero or several matches disconnect the channel
        /// instead.
        /// </summary>
        private async Task ActiveToolSource_OnNextAsync(ReceiveActionData<int?> receiveAction)
        {
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                        Log.Write(LogLevel.Debug, "ActiveToolSource_OnNext: {0}", receiveAction?.Data);
                }

                var backend = this.GetType().Name;

                // An action without a channel or a tool ID is dropped and leaves
                // lastToolIdPerChannel unchanged.
                if (receiveAction?.ChannelIndex is not { } channelIndex || receiveAction?.Data is not { } newToolId)
                {
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                                Log.Write(LogLevel.Debug, "{0} - received null action", backend);
                        }

                        return;
                }

                // Repeats are ignored per channel. For example, channel 1 reporting 5 then 5
                // handles only the first report, while 5, 6, 5 handles all three.
                if (lastToolIdPerChannel.TryGetValue(channelIndex, out int lastToolId) && lastToolId == newToolId)
                {
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                                Log.Write(LogLevel.Debug, "{0} - ignore new ToolId {1} in channel {2}", backend, newToolId, channelIndex);
                        }

                        return;
                }

                // Recorded before connecting; it is removed again below if every attempt fails.
                lastToolIdPerChannel[channelIndex] = newToolId;

                // find all possible tools based on this tool ID from machine
                var tools = this.Tools.Where(t => t.Information.CncToolIds?.Any(id => id == newToolId) == true).ToList();

                // Only an unambiguous match is acted on. No match, or the same ID in several
                // tools, leads to the disconnect branch at the end.
                if (tools.Count == 1)
                {
                        var newTool = tools.FirstOrDefault();

                        if (newTool != null)
                        {
                                // An already connected tool is only bound to the channel. The
                                // global current tool is set only if none is set yet, unlike the
                                // connect path below, which overwrites it.
                                if (newTool.State == ToolRepresentationState.Ready)
                                {
                                        // if the state is connected
                                        newTool.ActiveCncId = newToolId;
                                        newTool.ActiveCncChannel = channelIndex;
                                        // update global current tool
                                        this.CurrentToolService.CurrentTool ??= newTool;

                                        // update per channel current tool in ToolChannelService
                                        this.MachineChannelService.UpdateActiveTools(channelIndex, newTool);

                                        this.MachineChannelChanged();

                                        if (Log.CheckLogLevel(LogLevel.Debug))
                                        {
                                                Log.Write(LogLevel.Debug, "Update current tool ({0}) based on active tool id: {1} channel: {2}",
                                                        newTool.Name, newToolId, channelIndex);
                                        }

                                        return;
                                }

                                // if the state is not connected, disconnect all and connect to the new one

                                await DisconnectAllToolsAsync(channelIndex).ConfigureAwait(false);

                                if (Log.CheckLogLevel(LogLevel.Debug))
                                {
                                        Log.Write(LogLevel.Debug, "Connecting to tool ({0}) based on active tool id: {1} channel: {2}",
                                                newTool.Name, newToolId, channelIndex);
                                }

                                // Other connected tools on this channel have just been
                                // disconnected, so only the matched tool is connected now.
                                var state = await newTool.ConnectAsync().ConfigureAwait(false);

                                int retryAttempt = 0;
                                // One attempt plus up to three retries, one second apart. The
                                // check runs with retryAttempt 0, 1 and 2 before failing at 3, so
                                // at most four attempts are made.
                                while (state is ToolRepresentationState.ConnectionFailed && retryAttempt++ < 3)
                                {
                                        await Task.Delay(1000);
                                        if (Log.CheckLogLevel(LogLevel.Debug))
                                        {
                                                Log.Write(LogLevel.Debug, "AutoConnect {0} - retryAttempt: {1}", newTool.Name, retryAttempt);
                                        }

                                        state = await newTool.ConnectAsync().ConfigureAwait(false);
                                }

                                if (state is ToolRepresentationState.ConnectionFailed)
                                {
                                        // Forgetting the channel's index lets the next report of
                                        // the same ID try again instead of being ignored.
                                        this.lastToolIdPerChannel.Remove(channelIndex);
                                        return;
                                }

                                // After a successful connect, the channel binding and the global
                                // current tool are set unconditionally.
                                newTool.ActiveCncId = newToolId;
                                newTool.ActiveCncChannel = channelIndex;

                                this.CurrentToolService.CurrentTool = newTool;

                                // when the tool disconnects, clear lastToolIdPerChannel so that
                                // the tool can be identified after re-establishing connection
                                void newTool_StateChanged(object? s, ValueChangedEventArgs<ToolRepresentationState> e)
                                {
                                        // Clears every channel's entry, not just this one, and
                                        // removes itself, so each successful connect leaves one
                                        // handler that fires once.
                                        if (e.NewValue == ToolRepresentationState.Disconnecting)
                                        {
                                                this.lastToolIdPerChannel.Clear();
                                                newTool.StateChanged -= newTool_StateChanged;
                                        }
                                }

                                newTool.StateChanged += newTool_StateChanged;

                                this.MachineChannelService.UpdateActiveTools(channelIndex, newTool);

                                this.MachineChannelChanged();
                        }
                        else
                        {
                                if (Log.CheckLogLevel(LogLevel.Debug))
                                {
                                        Log.Write(LogLevel.Debug, "No new tool - should not happen");
                                }
                        }
                }
                else
                {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                                Log.Write(LogLevel.Debug, "{2}: Disconnect all as no tool found based on active tool id: {0} channel: {1}", newToolId, channelIndex, backend);
                        }

                        // No unique match means this channel has no known tool, so connected tools
                        // on it are released.
                        await DisconnectAllToolsAsync(channelIndex).ConfigureAwait(false);
                }
        }


        /// <summary>
        /// Stops any running recording first, then disconnects all Ready tools concurrently and
        /// waits for every one. The current tool is spared when it is bound to a different channel
        /// than the given one. For example, with the current tool on channel 2 and channelIndex 1,
        /// that tool stays connected. A null channelIndex disconnects every Ready tool.
        /// </summary>
        private async Task DisconnectAllToolsAsync(int? channelIndex)
        {
                var current = this.CurrentToolService.CurrentTool;

                if (this.DataModelRecorder.IsRecording)
                {
                        await this.DataModelRecorder.StopRecordingAsync().ConfigureAwait(false);
                }

                // ToList runs the Select at once, so each disconnect has started before WhenAll
                // waits on them.
                await Task.WhenAll(this.Tools
                        .Where(t => t.State == ToolRepresentationState.Ready)
                        .Where(t =>
                        {
                                // The current tool is compared by information Id, not by
                                // reference.
                                if (current != null && channelIndex.HasValue && t.Information.Id == current.Information.Id)
                                {
                                        if (current.ActiveCncChannel != channelIndex)
                                        {
                                                if (Log.CheckLogLevel(LogLevel.Trace))
                                                {
                                                        Log.Write(LogLevel.Trace, "Did not disconnect from {0}", t.Name);
                                                }

                                                return false;
                                        }
                                }

                                return true;
                        })
                        .Select(t =>
                        {
                                if (Log.CheckLogLevel(LogLevel.Debug))
                                {
                                        Log.Write(LogLevel.Debug, "Disconnect all: {0} - channel: {1} ",
                                                t.Name, channelIndex);
                                }

                                // Clears the channel's active tool once for each tool being
                                // disconnected.
                                this.MachineChannelService.UpdateActiveTools(channelIndex, null);

                                return t.DisconnectAsync();
                        })
                        .ToList())
                        .ConfigureAwait(false);
        }
}
}
