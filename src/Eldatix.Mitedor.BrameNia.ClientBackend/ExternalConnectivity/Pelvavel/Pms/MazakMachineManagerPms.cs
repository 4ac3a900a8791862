/*
 * Exposes a machine interface that talks to a network data bridge by exchanging fixed-size process
 * data: 72 bytes are read from the bridge and a 6-byte output packet is written to it.
 * ConnectAsync resolves the configured host, starts the bridge over UDP, waits for it to report
 * Operational and then builds the incoming data streams. The incoming status register is decoded
 * into boolean receive actions, reset and clear-alarm handling and a mirrored heartbeat. Outgoing
 * events, override values and the ready flag all change the status word or override bytes of one
 * shared output packet under a lock, then resend the whole packet. DisconnectAsync tears down the
 * bridge, its status subscription, the data sources and the data subscriptions together, and a
 * bridge that drops to Disconnected triggers a background disconnect and reconnect.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms.Mock;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using TORRELIO.AnybusNetBridge;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Net;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms
{
    /// <summary>
    /// One instance serves events, status receive actions, data streams, override controls and mock
    /// control, so all of these paths share the dataBridge field, the status word and the output
    /// packet.
    /// </summary>
    public class MazakMachineManagerPms : IExternalService, ISendEvent, ICanSetServiceEnabled, IReceiveAction, IReceiveStatus, IReceiveDataStream, ISendControl, IMockConnectivity
    {
        /// <summary>
        /// Parsed on every read of ServiceType, and used as the type of the default config that is
        /// built when none is stored for this Id.
        /// </summary>
        public const string ServiceTypeGuidString = "c0d7c958-9e9b-408e-a804-c60c99d7b472";

        private readonly ISettingsManager settingsManager;

        public Guid Id { get; }
        
        public Guid ServiceType { get => Guid.Parse(ServiceTypeGuidString); }

        /// <summary>
        /// Becomes true at the start of a connect on an enabled service and false as the first step
        /// of DisconnectAsync; a failed connect does not clear it.
        /// </summary>
        public bool ShouldBeConnected { get; private set; }

        public bool IsIncludedInWatchdog { get; set; }
        
        public bool IsRecordingEnabled { get; set; }

        public IReadOnlyDictionary<string, ISingleDataSource<long>> ClockDataSources { get; }

        /// <summary>
        /// Lets only one ConnectAsync at a time past its wait; every exit after that wait releases
        /// it.
        /// </summary>
        private readonly SemaphoreSlim connectSemaphore = new SemaphoreSlim(1, 1);
        private IDataBridge? dataBridge;
        /// <summary>
        /// The output packet is allocated with the write size: bytes 0-1 hold the status word,
        /// bytes 2-3 the speed override and bytes 4-5 the feed override.
        /// </summary>
        private const int DataBridgeReadSize = 72;
        private const int DataBridgeWriteSize = 6;

        private ExternalServiceStatus connectionStatus = default;
        /// <summary>
        /// DisconnectAsync cancels this to abort a connect in progress; ConnectAsync recreates it
        /// when it is absent or already cancelled, and disposes it after a completed connect.
        /// </summary>
        private CancellationTokenSource? connectCancellationTokenSource;
        /// <summary>
        /// Subscribes DataBridgeStatus_OnNext to the current real bridge; it is replaced in
        /// TryConnectToDataBridgeAsync and disposed in DisconnectAsync.
        /// </summary>
        private IDisposable? bridgeStatusSubscription;
        /// <summary>
        /// Stays null until the first bridge status arrives; a lifted comparison against null is
        /// false, so the first status can never count as a drop to Disconnected.
        /// </summary>
        private DataBridgeStatus? previousDataBridgeStatus = null;
        /// <summary>
        /// Records the time of the last heartbeat edge seen in the status register, and holds
        /// DateTime.MaxValue until the first edge.
        /// </summary>
        private DateTime lastHeartbeatChanged = DateTime.MaxValue;
        /// <summary>
        /// Created just before SetupStreamingData; it holds the incoming handler and its
        /// status-register subscription, so disposing it stops both.
        /// </summary>
        private CompositeDisposable? dataSubscriptions;
        /// <summary>
        /// Remembers the last incoming heartbeat bit, so only edges act and repeated samples with
        /// the same value do not.
        /// </summary>
        private bool lastHeartbeatValue = false;

        public MazakMachineManagerPms(ISettingsManager settingsManager, IServiceProvider serviceProvider, Guid id = default)
        {
            // An empty id means a fresh instance, so a new Guid is generated; a given id is kept
            // so the stored config under Id.ToString() can be found.
            Id = id == Guid.Empty ? Guid.NewGuid() : id;
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, "Created an instance of {0} with id {1}", nameof(MazakMachineManagerPms), Id);
            this.settingsManager = settingsManager;

            // With no stored config, a default one is built locally and is not written back to the
            // settings.
            if (!settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(Id.ToString(), out var config))
            {
                config = new ServiceConfig { ServiceId = Id, ServiceType = ServiceType };
            }

            // An unset IsEnabled counts as enabled. The setter also runs SetAllServiceEnabled and,
            // for false, sets the Disabled status.
            if (config.IsEnabled is bool enabled)
                IsEnabled = enabled;
            else
                IsEnabled = true;

            // A missing EnabledFunctions map is replaced on the config object itself, so a stored
            // config gains an empty map.
            if (config.EnabledFunctions == null)
                config.EnabledFunctions = new();
            var enabledFunctions = config.EnabledFunctions;

            // Alarm event functions default to enabled when the map has no entry for their name.
            // MachineReset is fed from the machineReset data source, and DistinctUntilChanged
            // drops consecutive equal items.
            LoadOutsideOfLimit = new(true, nameof(LoadOutsideOfLimit), SendLoadOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(LoadOutsideOfLimit), true));
            VibrationOutsideOfLimit = new(true, nameof(VibrationOutsideOfLimit), SendVibrationOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(VibrationOutsideOfLimit), true));
            DeflectionOutsideOfLimit = new(true, nameof(DeflectionOutsideOfLimit), SendDeflectionOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(DeflectionOutsideOfLimit), true));
            TemperatureOutsideOfLimit = new(true, nameof(TemperatureOutsideOfLimit), SendTemperatureOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(TemperatureOutsideOfLimit), true));
            SupplyVoltageLow = new(true, nameof(SupplyVoltageLow), SendSupplyVoltageLowAsync, enabledFunctions.GetValueOrDefault(nameof(SupplyVoltageLow), true));
            ClearAlarms = new(true, nameof(ClearAlarms), SendClearAlarmsAsync, enabledFunctions.GetValueOrDefault(nameof(ClearAlarms), true));
            MachineReset = new(true, nameof(MachineReset), machineReset.DistinctUntilChanged(), enabledFunctions.GetValueOrDefault(nameof(MachineReset), true));

            if (config.SendDataMinimumPeriodBetweenUpdates == null)
                config.SendDataMinimumPeriodBetweenUpdates = new();
            var updateInterval = config.SendDataMinimumPeriodBetweenUpdates;

            // These status receive actions call GetValueOrDefault without a fallback, so a name
            // missing from the map gives false, unlike the event functions above, which default to
            // true.
            SpindleRunning = new(true, nameof(SpindleRunning), spindleRunning, enabledFunctions.GetValueOrDefault(nameof(SpindleRunning)));
            FeedAxisRunning = new(true, nameof(FeedAxisRunning), feedAxisRunning, enabledFunctions.GetValueOrDefault(nameof(FeedAxisRunning)));
            RapidFeedActive = new(true, nameof(RapidFeedActive), rapidFeedActive, enabledFunctions.GetValueOrDefault(nameof(RapidFeedActive)));
            ProgramRunning = new(true, nameof(ProgramRunning), programRunning, enabledFunctions.GetValueOrDefault(nameof(ProgramRunning)));
            CutValid = new(true, nameof(CutValid), cutValid, enabledFunctions.GetValueOrDefault(nameof(CutValid)));
            ToolChangeActive = new(true, nameof(ToolChangeActive), toolChangeActive, enabledFunctions.GetValueOrDefault(nameof(ToolChangeActive)));
            ReducedMonitoring = new(true, nameof(ReducedMonitoring), reducedMonitoring, enabledFunctions.GetValueOrDefault(nameof(ReducedMonitoring)));
            ProcessActive = new(true, nameof(ProcessActive), processActive, enabledFunctions.GetValueOrDefault(nameof(ProcessActive)));

            // Each override dictionary has only the index 0 entry; the string ids are also the
            // keys looked up in EnabledFunctions.
            const string feedOverrideId = "FeedOverride";
            const string speedOverrideId = "SpeedOverride";
            feedOverrides.Add(0, new(true, feedOverrideId, SendFeedOverride, enabledFunctions.GetValueOrDefault(feedOverrideId)));
            speedOverrides.Add(0, new(true, speedOverrideId, SendSpeedOverride, enabledFunctions.GetValueOrDefault(speedOverrideId)));
            OverridesEnabled = new(true, nameof(OverridesEnabled), SendOverridesEnabled, enabledFunctions.GetValueOrDefault(nameof(OverridesEnabled)), false);
        }

        private static readonly TimeSpan maximumHeartbeatInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Picks the configured Name first, then a label built from a non-empty HostName. It falls
        /// back to a fixed name ending in an asterisk when the settings manager, the config or the
        /// host name is missing. Settings are read afresh on every call to Name.
        /// </summary>
        private string GetName()
        {
            if (settingsManager is not null)
            {
                if (settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(Id.ToString(), out var config))
                {
                    if (config.Name is not null)
                        return config.Name;
                    if (config.SpecificConfig is MazakMachineManagerPmsSettings settings && !string.IsNullOrEmpty(settings.HostName))
                        return "Mazak PMS " + settings.HostName;
                }
            }
            return "Mazak PMS*";
        }

        public string Name => GetName();

        public ExternalServiceStatus ConnectionStatus
        {
            get => connectionStatus;
            // Every assignment raises ConnectionStatusChanged, even when the new value equals the
            // old one, so listeners can see repeated statuses such as Connecting on each attempt.
            private set
            {
                var oldStatus = connectionStatus;
                connectionStatus = value;
                OnConnectionStatusChanged(oldStatus, value);
            }
        }

        private void OnConnectionStatusChanged(ExternalServiceStatus oldStatus, ExternalServiceStatus newStatus)
        {
            ConnectionStatusChanged?.Invoke(this, new ValueChangedEventArgs<ExternalServiceStatus>(oldStatus, newStatus));
        }

        public event EventHandler<ValueChangedEventArgs<ExternalServiceStatus>>? ConnectionStatusChanged;

        /// <summary>
        /// Checks that the service is enabled, reads the settings and takes the connect semaphore.
        /// It then makes up to six attempts to start the bridge and see it become Operational,
        /// builds the data streams, reports Connected and raises ReadyForOperation in the output
        /// packet.
        /// </summary>
        public async Task ConnectAsync()
        {
            // A disabled service reports Disabled and leaves ShouldBeConnected unchanged.
            if (!IsEnabled)
            {
                ConnectionStatus = ExternalServiceStatus.Disabled;
                return;
            }
            ShouldBeConnected = true;

            MazakMachineManagerPmsSettings? settings = null;
            if (settingsManager?.GetSettings<ExternalConnectivitySettings>() is { } externalConnectivitySettings
                && externalConnectivitySettings.ServiceConfigs.TryGetValue(Id.ToString(), out var config)
                && config.SpecificConfig is MazakMachineManagerPmsSettings mazakSettings)
            {
                settings = mazakSettings;
            }
            // A missing PMS-specific config or an empty HostName stops the connect here, before
            // the semaphore is taken.
            if (settings == null || string.IsNullOrEmpty(settings.HostName))
            {
                ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
                return;
            }

            // A live token source is reused, so a second concurrent ConnectAsync shares the same
            // token and is cancelled together with the first by DisconnectAsync.
            if (connectCancellationTokenSource == null || connectCancellationTokenSource.IsCancellationRequested)
                connectCancellationTokenSource = new();
            CancellationToken cancellationToken = connectCancellationTokenSource.Token;

            // WaitAsync throws OperationCanceledException if the token is cancelled while waiting;
            // the semaphore is not held yet, so nothing needs releasing in that case.
            await connectSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            // A caller that waited behind an earlier successful connect finds Connected and
            // returns without reconnecting.
            if (cancellationToken.IsCancellationRequested || ConnectionStatus == ExternalServiceStatus.Connected)
            {
                connectSemaphore.Release();
                return;
            }

            int maximumConnectionAttempts = 6;
            bool isConnecting = true;
            // The outer loop runs once in practice: every path through the attempts either sets
            // isConnecting to false and breaks, or uses up all attempts and returns below.
            while (isConnecting)
            {
                for (int connectionAttempt = 0; connectionAttempt < maximumConnectionAttempts; connectionAttempt++)
                {
                    if (Log.CheckLogLevel(LogLevel.Debug))
                        Log.Write(LogLevel.Debug, "Connecting machine ({2}). Attempt: {0}/{1}", connectionAttempt + 1, maximumConnectionAttempts, Id);
                    ConnectionStatus = ExternalServiceStatus.Connecting;

                    try
                    {
                        // A false result and a null bridge both count as a failed attempt, which
                        // sets Error and moves on to the next attempt.
                        bool isConnectedToDataBridge = await TryConnectToDataBridgeAsync(settings.HostName, cancellationToken);
                        if (!isConnectedToDataBridge || dataBridge is null)
                        {
                            ConnectionStatus = ExternalServiceStatus.Error;

                            if (Log.CheckLogLevel(LogLevel.Trace))
                                Log.Write(LogLevel.Trace, "No response from data bridge ({0}).", Id);
                            continue;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during the DNS lookup or the bridge start ends all attempts
                        // with Disconnected. After this break the method still continues to the
                        // setup steps below, where only the Connected status is skipped for a
                        // cancelled token.
                        if (Log.CheckLogLevel(LogLevel.Trace))
                            Log.Write(LogLevel.Trace, "Connection to data bridge cancelled ({0}).", Id);
                        ConnectionStatus = ExternalServiceStatus.Disconnected;
                        isConnecting = false;
                        break;
                    }

                    // Each attempt gets a fresh semaphore with a count of zero. The subscription
                    // releases it once for each Operational status it sees, and both waits below
                    // compete for that release. This local subscription shadows the field and
                    // lives only for this attempt.
                    SemaphoreSlim operationalSemaphore = new(0);
                    IDisposable? bridgeStatusSubscription = dataBridge?.StatusObservable.Subscribe(newStatus =>
                    {
                        if (newStatus == DataBridgeStatus.Operational)
                        {
                            if (Log.CheckLogLevel(LogLevel.Trace))
                                Log.Write(LogLevel.Trace, "Data bridge operational ({0}).", Id);
                            operationalSemaphore.Release();
                        }
                    });

                    try
                    {
                        // A zeroed packet of the write size is sent before waiting; it does not
                        // touch outputPacket, so the status word built so far is kept.
                        dataBridge?.Write(new byte[DataBridgeWriteSize]);

                        using CancellationTokenSource connectionTimeoutCts = new(TimeSpan.FromSeconds(30));
                        // Both waits are on the same semaphore: one ends with the connect token,
                        // the other with a 30-second timeout. Whichever gets the release or is
                        // cancelled first wakes Task.WhenAny. Across six attempts, the timeouts
                        // alone can add up to three minutes.
                        Task waitOperational = operationalSemaphore.WaitAsync(cancellationToken);
                        Task waitTimeout = operationalSemaphore.WaitAsync(connectionTimeoutCts.Token);
                        await Task.WhenAny(waitOperational, waitTimeout);
                        // The connect token takes precedence: if it was cancelled, the attempt
                        // loop ends with Disconnected even when the timeout also expired.
                        if (waitOperational.IsCanceled)
                        {
                            if (Log.CheckLogLevel(LogLevel.Debug))
                                Log.Write(LogLevel.Debug, "Connection to databridge was cancelled ({0}).", Id);
                            ConnectionStatus = ExternalServiceStatus.Disconnected;
                            isConnecting = false;
                            break;
                        }

                        // A timeout without an Operational status counts as a failed attempt. The
                        // next attempt starts a new bridge, and TryConnectToDataBridgeAsync
                        // disposes the previous bridge only when the new one connects.
                        if (waitTimeout.IsCanceled)
                        {
                            ConnectionStatus = ExternalServiceStatus.Error;
                            if (Log.CheckLogLevel(LogLevel.Trace))
                                Log.Write(LogLevel.Trace, "Waiting for Data bridge to become operational timed out ({0}).", Id);
                            continue;
                        }

                        // Getting here means the Operational release arrived first, so the attempt
                        // loop is done.
                        isConnecting = false;
                        break;
                    }
                    finally
                    {
                        // Runs on every exit from the attempt, including continue and break, so no
                        // attempt leaves its temporary subscription or semaphore behind.
                        bridgeStatusSubscription?.Dispose();
                        operationalSemaphore.Dispose();
                    }
                }

                // All attempts failed: the last status set, Error, stays in place, no data streams
                // are built and the semaphore is released.
                if (isConnecting)
                {
                    connectSemaphore.Release();
                    return;
                }
            }

            // The container must exist before SetupStreamingData, which adds to it through a
            // null-conditional call.
            dataSubscriptions = new();
            SetupStreamingData();
            // Connected is withheld if DisconnectAsync cancelled the token in the meantime.
            if (!cancellationToken.IsCancellationRequested)
                ConnectionStatus = ExternalServiceStatus.Connected;

            connectSemaphore.Release();

            // Once the token source is dropped, a later DisconnectAsync has nothing to cancel, and
            // the next ConnectAsync creates a new one.
            connectCancellationTokenSource?.Dispose();
            connectCancellationTokenSource = null;

            // Raises the ReadyForOperation bit and sends the full output packet; SendOutputPacket
            // does nothing while dataBridge is null.
            SendReadyForOperationStatus(true);
        }

        /// <summary>
        /// Sets or clears ReadyForOperation in the status word, copies the word into bytes 0-1 and
        /// sends the packet.
        /// </summary>
        private void SendReadyForOperationStatus(bool value)
        {
            if (value)
                status |= R25084.ReadyForOperation;
            else
                status &= ~R25084.ReadyForOperation;

            SetR25084();
            SendOutputPacket();
        }

        /// <summary>
        /// Builds the list of incoming data streams from a new handler over the bridge and routes
        /// the status register to StatusRegister_OnNext; it does nothing when there is no bridge.
        /// </summary>
        private void SetupStreamingData()
        {
            if (dataBridge is null)
                return;
            var handler = new MazakPmsIncomingDataHandler(dataBridge);
            // Each of the eight axes gets a Load stream. Linear and Rotational axes also get Speed
            // and Position streams with matching units, while any other mode gets Load only. For
            // example, three linear axes, one rotational axis and four of another mode give 8
            // loads + 4×2 + 1 feed-rate stream = 17 entries.
            for (int i = 0; i < 8; i++)
            {
                dataSources.Add(new(handler.AxesLoad[i], $"{i + 1} Load", ReceiveDataStreamType.MachineLoad, "%"));
                if (handler.AxisModes[i] == AxisMode.Linear)
                {
                    dataSources.Add(new(handler.AxesSpeed[i], $"{i + 1} Speed", ReceiveDataStreamType.MachineLinearSpeed, "mm/min"));
                    dataSources.Add(new(handler.AxesPosition[i], $"{i + 1} Position", ReceiveDataStreamType.MachineLinearPosition, "mm"));
                }
                else if (handler.AxisModes[i] == AxisMode.Rotational)
                {
                    dataSources.Add(new(handler.AxesSpeed[i], $"{i + 1} Speed", ReceiveDataStreamType.MachineRotarySpeed, "rpm"));
                    dataSources.Add(new(handler.AxesPosition[i], $"{i + 1} Position", ReceiveDataStreamType.MachineRotaryPosition, "°"));
                }
            }
            dataSources.Add(new(handler.FeedRate, "Feed Rate", ReceiveDataStreamType.MachineFeedRatePercent, "%"));

            (this as IReceiveDataStream)?.AssignUniqueIds();
            if (settingsManager?.GetSettings<ExternalConnectivitySettings>() is { } externalConnectivitySettings
                && externalConnectivitySettings.ServiceConfigs.TryGetValue(Id.ToString(), out var serviceConfig))
            {
                foreach (var dataSource in dataSources)
                    if (dataSource.Id is not null && serviceConfig.EnabledFunctions?.TryGetValue(dataSource.Id, out var isEnabled) == true)
                        (dataSource as ICanSetEnabled)?.SetIsEnabled(isEnabled);
            }
            // DataSourcesUpdated listeners are told about the new list only after ids and enabled
            // flags are set.
            dataSourcesUpdated.OnNext(Unit.Default);

            // WithIndex supplies the index that StatusRegister_OnNext turns into each sample's
            // timestamp. Adding the handler itself lets DisconnectAsync dispose it together with
            // its subscription.
            dataSubscriptions?.Add(handler.StatusRegister.WithIndex().Subscribe(StatusRegister_OnNext));
            dataSubscriptions?.Add(handler);
        }

        private readonly Subject<bool> isEnabledSubject = new Subject<bool>();

        /// <summary>
        /// Decodes one incoming status register. Each state bit becomes a timestamped sample on its
        /// data source, Reset and ClearAlarm clear the alarm bits, and heartbeat edges are echoed
        /// into the outgoing status word. The output packet is sent once at the end if any of these
        /// changed it.
        /// </summary>
        private void StatusRegister_OnNext(LongIndexedValue<R27197> statusRegister)
        {
            // The register's index is read with DateTime.FromBinary, so it must carry a binary
            // DateTime value; all samples from one register share that timestamp.
            spindleRunning.AddData(new(statusRegister.Value.HasFlag(R27197.SpindleRunning), timestamp: DateTime.FromBinary(statusRegister.Index)));
            feedAxisRunning.AddData(new(statusRegister.Value.HasFlag(R27197.FeedAxisRunning), timestamp: DateTime.FromBinary(statusRegister.Index)));
            rapidFeedActive.AddData(new(statusRegister.Value.HasFlag(R27197.RapidFeedActive), timestamp: DateTime.FromBinary(statusRegister.Index)));
            programRunning.AddData(new(statusRegister.Value.HasFlag(R27197.ProgramRunning), timestamp: DateTime.FromBinary(statusRegister.Index)));
            cutValid.AddData(new(statusRegister.Value.HasFlag(R27197.CutValid), timestamp: DateTime.FromBinary(statusRegister.Index)));
            toolChangeActive.AddData(new(statusRegister.Value.HasFlag(R27197.ToolChangeProcess), timestamp: DateTime.FromBinary(statusRegister.Index)));
            reducedMonitoring.AddData(new(statusRegister.Value.HasFlag(R27197.ReducedMonitoring), timestamp: DateTime.FromBinary(statusRegister.Index)));
            processActive.AddData(new(statusRegister.Value.HasFlag(R27197.ProcessActive), timestamp: DateTime.FromBinary(statusRegister.Index)));
            bool resetReadyForOperation = false;
            // Reset both raises a MachineReset action and clears the alarms; ClearAlarmFlags
            // updates bytes 0-1 without sending.
            if (statusRegister.Value.HasFlag(R27197.Reset))
            {
                machineReset.AddData(new(Unit.Default, timestamp: DateTime.FromBinary(statusRegister.Index)));
                ClearAlarmFlags();
                resetReadyForOperation = true;
            }
            if (statusRegister.Value.HasFlag(R27197.ClearAlarm))
            {
                ClearAlarmFlags();
                resetReadyForOperation = true;
            }

            // Only a change in the incoming heartbeat bit has an effect: a rising edge sets the
            // outgoing Heartbeat bit, a falling edge clears it, and each edge stamps
            // lastHeartbeatChanged. Repeated samples with the same bit send nothing.
            if (statusRegister.Value.HasFlag(R27197.Heartbeat))
            {
                if (!lastHeartbeatValue)
                {
                    lastHeartbeatValue = true;
                    lastHeartbeatChanged = PreciseDateTime.UtcNow;

                    status |= R25084.Heartbeat;
                    SetR25084();
                    resetReadyForOperation = true;
                }
            }
            else
            {
                if (lastHeartbeatValue)
                {
                    lastHeartbeatValue = false;
                    lastHeartbeatChanged = PreciseDateTime.UtcNow;

                    status &= ~R25084.Heartbeat;
                    SetR25084();
                    resetReadyForOperation = true;
                }
            }

            // resetReadyForOperation works only as the send flag; the ReadyForOperation bit itself
            // is not changed here.
            if (resetReadyForOperation)
            {
                SendOutputPacket();
            }
        }

        /// <summary>
        /// Returns true once a bridge is stored in dataBridge. It returns false on a DNS failure, a
        /// bridge status outside Connected..Operational or any non-cancellation exception, and lets
        /// cancellation propagate to the caller.
        /// </summary>
        private async Task<bool> TryConnectToDataBridgeAsync(string hostname, CancellationToken cancellationToken = default)
        {
            // The host name mock.local selects an in-process mock bridge and makes mock control
            // available. This path does no DNS lookup, makes no status subscription and does not
            // dispose any previous bridge.
            if (hostname == "mock.local")
            {
                var mockDataBridge = new MockMazakPmsDataBridge();
                dataBridge = mockDataBridge;
                IsMockAvailable = true;
                return true;
            }

            IsMockAvailable = false;
            try
            {
                // Only the first resolved address is used.
                var hostAddresses = await Dns.GetHostAddressesAsync(hostname, cancellationToken);
                if (hostAddresses == null || hostAddresses.Length < 1)
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                        Log.Write(LogLevel.Trace, "Unable to get IP address for host name {0} ({1}).", hostname, Id);
                    return false;
                }
                var bridge = new TorrelioDataBridge(bridgeIpAddress: hostAddresses.First(),
                    fromBridgeProcessDataSize: DataBridgeReadSize, toBridgeProcessDataSize: DataBridgeWriteSize);
                bridge.TransferProtocol = ProcessDataTransferProtocol.Udp;
                bridge.ReceiveFilterDivisor = 1;

                if (Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, "Starting TORRELIO bridge ({0}).", Id);
                // Start runs on the thread pool. The TaskCompletionSource is cancelled by the
                // token, so WhenAny can return on cancellation without waiting for Start to
                // finish.
                Task startTask = Task.Run(bridge.Start, cancellationToken);
                var completionSource = new TaskCompletionSource<object>();
                cancellationToken.Register(() => completionSource.TrySetCanceled());
                await Task.WhenAny(startTask, completionSource.Task);

                // Throws OperationCanceledException, which the catch filter below lets through to
                // ConnectAsync.
                cancellationToken.ThrowIfCancellationRequested();

                if (Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, "TORRELIO bridge started, status: {0} ({1}).", bridge.Status, Id);
                // The range check relies on the DataBridgeStatus ordering: any value from
                // Connected up to Operational is accepted, and ConnectAsync then waits separately
                // for Operational.
                if (bridge.Status >= DataBridgeStatus.Connected && bridge.Status <= DataBridgeStatus.Operational)
                {
                    // The previous subscription is removed before the previous bridge is disposed,
                    // so any status that bridge reports while shutting down no longer reaches
                    // DataBridgeStatus_OnNext.
                    bridgeStatusSubscription?.Dispose();
                    (this.dataBridge as IDisposable)?.Dispose();
                    this.dataBridge = bridge;
                    bridgeStatusSubscription = bridge.StatusObservable.Subscribe(DataBridgeStatus_OnNext);
                    return true;
                }
                // A bridge that started without reaching Connected is disposed, and the attempt
                // returns false.
                bridge.Dispose();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "Unable to connect to data bridge at address {0}. ({1})", hostname, Id);
                if (Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, "Exception: {0}.", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reacts only to a drop from any status above Disconnected down to Disconnected. The
        /// reconnect runs in the background as DisconnectAsync followed by ConnectAsync, so this
        /// handler returns at once and the warning is logged before the reconnect finishes.
        /// </summary>
        private void DataBridgeStatus_OnNext(DataBridgeStatus newStatus)
        {
            if (previousDataBridgeStatus > DataBridgeStatus.Disconnected && newStatus == DataBridgeStatus.Disconnected)
            {
                Task.Run(async () =>
                {
                    await DisconnectAsync();
                    await ConnectAsync();
                });
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, "Connection to TORRELIO bridge was lost, reconnecting failed ({0}).", Id);
            }

            // Stored after the check, so the next status is compared with this one.
            previousDataBridgeStatus = newStatus;
        }

        /// <summary>
        /// Stops the mock, cancels any pending connect and drops the status subscription before
        /// disposing the bridge. It then disposes and clears the data sources, notifies listeners
        /// and disposes the handler subscriptions. It runs synchronously and can be called when
        /// nothing is connected.
        /// </summary>
        public Task DisconnectAsync()
        {
            ShouldBeConnected = false;
            // Disconnecting and then Disconnected are both raised, so listeners see the transition
            // even when the service was already disconnected.
            ConnectionStatus = ExternalServiceStatus.Disconnecting;

            StopMockFunctionality();

            // Cancelling the shared token makes a ConnectAsync that is still waiting on the
            // semaphore, the DNS lookup, the bridge start or the Operational signal give up.
            connectCancellationTokenSource?.Cancel();
            connectCancellationTokenSource?.Dispose();
            connectCancellationTokenSource = null;

            bridgeStatusSubscription?.Dispose();
            bridgeStatusSubscription = null;

            (dataBridge as IDisposable)?.Dispose();
            dataBridge = null;

            foreach (var dataSource in dataSources)
                (dataSource as IDisposable)?.Dispose();
            // Clearing the list lets the next SetupStreamingData start from an empty list.
            dataSources.Clear();
            dataSourcesUpdated.OnNext(Unit.Default);

            dataSubscriptions?.Dispose();
            dataSubscriptions = null;

            ConnectionStatus = ExternalServiceStatus.Disconnected;

            return Task.CompletedTask;
        }

        private bool _IsEnabled = false;

        /// <summary>
        /// Set only inside the class. Each assignment propagates to all service functions through
        /// SetAllServiceEnabled and is pushed to IsEnabledObservable, repeated values included.
        /// </summary>
        public bool IsEnabled
        {
            get => _IsEnabled;
            private set
            {
                _IsEnabled = value;
                (this as ICanSetServiceEnabled)?.SetAllServiceEnabled(IsEnabled);
                if (!IsEnabled)
                {
                    ConnectionStatus = ExternalServiceStatus.Disabled;
                }
                isEnabledSubject.OnNext(value);
            }
        }

        public IObservable<bool> IsEnabledObservable => isEnabledSubject.AsObservable();

        /// <summary>
        /// Enabling an already enabled service does nothing; otherwise the service connects right
        /// after being enabled.
        /// </summary>
        public async Task EnableAsync()
        {
            if (IsEnabled == true)
                return;

            IsEnabled = true;

            await ConnectAsync();
        }

        /// <summary>
        /// Disabled is set first in every case. An enabled service then disconnects, which reports
        /// Disconnected, and IsEnabled = false reports Disabled again.
        /// </summary>
        public async Task DisableAsync()
        {
            ConnectionStatus = ExternalServiceStatus.Disabled;
            if (IsEnabled != true)
                return;

            await DisconnectAsync();

            IsEnabled = false;
        }

        public SendEventFunction LoadOutsideOfLimit { get; }

        public SendEventFunction VibrationOutsideOfLimit { get; }

        public SendEventFunction DeflectionOutsideOfLimit { get; }

        public SendEventFunction TemperatureOutsideOfLimit { get; }

        public SendEventFunction SupplyVoltageLow { get; }

        public SendEventFunction SystemUnavailable { get; }

        public SendEventFunction ClearAlarms { get; }

        /// <summary>
        /// All event functions follow one pattern: they refuse while ConnectionStatus is below
        /// Connected in enum order. Otherwise they set an alarm bit in the status word, copy the
        /// word to bytes 0-1 and send the whole packet. channelIndex is not used, and the bit stays
        /// set until ClearAlarmFlags runs.
        /// </summary>
        private Task<SendEventResult> SendLoadOutsideOfLimitAsync(int? channelIndex = default)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return Task.FromResult(SendEventResult.Disconnected);
            }

            // Load, vibration and deflection events all raise this same StopInitInterruptAlarm
            // bit, so the packet carries the same flag for all three.
            status |= R25084.StopInitInterruptAlarm;
            SetR25084();
            SendOutputPacket();

            return Task.FromResult(SendEventResult.Success);
        }

        private Task<SendEventResult> SendVibrationOutsideOfLimitAsync(int? channelIndex = default)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return Task.FromResult(SendEventResult.Disconnected);
            }

            status |= R25084.StopInitInterruptAlarm;
            SetR25084();
            SendOutputPacket();

            return Task.FromResult(SendEventResult.Success);
        }

        private Task<SendEventResult> SendDeflectionOutsideOfLimitAsync(int? channelIndex = default)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return Task.FromResult(SendEventResult.Disconnected);
            }

            status |= R25084.StopInitInterruptAlarm;
            SetR25084();
            SendOutputPacket();

            return Task.FromResult(SendEventResult.Success);
        }

        private Task<SendEventResult> SendTemperatureOutsideOfLimitAsync(int? channelIndex = default)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return Task.FromResult(SendEventResult.Disconnected);
            }

            // Temperature uses StopAfterBlockInitInterruptAlarm instead of the bit shared by the
            // three events above.
            status |= R25084.StopAfterBlockInitInterruptAlarm;
            SetR25084();
            SendOutputPacket();

            return Task.FromResult(SendEventResult.Success);
        }

        private Task<SendEventResult> SendSupplyVoltageLowAsync(int? channelIndex = default)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return Task.FromResult(SendEventResult.Disconnected);
            }

            // Low supply voltage is reported through the BatteryLow bit.
            status |= R25084.BatteryLow;
            SetR25084();
            SendOutputPacket();

            return Task.FromResult(SendEventResult.Success);
        }

        /// <summary>
        /// Clearing is also refused while not Connected, but an incoming Reset or ClearAlarm bit
        /// clears the same flags through StatusRegister_OnNext.
        /// </summary>
        private Task<SendEventResult> SendClearAlarmsAsync(int? channelIndex = default)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return Task.FromResult(SendEventResult.Disconnected);
            }

            ClearAlarmFlags();
            SendOutputPacket();

            return Task.FromResult(SendEventResult.Success);
        }

        /// <summary>
        /// Clears every alarm bit in the status word, including ones no event here sets, and copies
        /// the word into the packet; callers decide when to send it.
        /// </summary>
        private void ClearAlarmFlags()
        {
            status &= ~R25084.BatteryLow;
            status &= ~R25084.StopInitInterruptAlarm;
            status &= ~R25084.StopAfterBlockInitInterruptAlarm;
            status &= ~R25084.SpindleOverloadAlarm;
            status &= ~R25084.TemperatureAlarm;
            status &= ~R25084.FeedAlarm;
            status &= ~R25084.VibrationAlarm;
            status &= ~R25084.DeflectionAlarm;
            status &= ~R25084.MachiningBlockedAlarm;
            SetR25084();
        }

        public ReceiveFunction<Unit, double?> GetBatteryLevel { get; }

        public ReceiveAction<string> StartRecording { get; }

        public ReceiveAction<Unit> StopRecording { get; }

        public ReceiveFunction<Unit, bool> ReadyToMachine { get; }

        public ReceiveAction<double?> SetLoadLimit { get; }

        public ReceiveAction<double?> SetDeflectionLimit { get; }

        public ReceiveAction<double?> SetVibrationLimit { get; }

        public ReceiveAction<double?> SetTemperatureLimit { get; }

        public ReceiveAction<double?> SetInCutSensitivity { get; }

        public ReceiveAction<Unit> ResetLoadOffset { get; }

        public ReceiveAction<Unit> MachineReset { get; }

        public ReceiveAction<Unit> SystemShutdownImminent { get; }

        public ReceiveAction<Unit> ClearAlarm { get; }

        /// <summary>
        /// Fed by StatusRegister_OnNext whenever the incoming Reset bit is set; MachineReset
        /// exposes it.
        /// </summary>
        private readonly DataSource<ReceiveActionData<Unit>> machineReset = new();

        /// <summary>
        /// Rebuilt by SetupStreamingData and cleared by DisconnectAsync. DataSources returns a
        /// read-only wrapper over this same list, not a copy.
        /// </summary>
        private readonly List<ReceiveDataStreamInfo> dataSources = new();

        private readonly Subject<Unit> dataSourcesUpdated = new();

        public IReadOnlyList<ReceiveDataStreamInfo> DataSources => dataSources.AsReadOnly();

        public IObservable<Unit> DataSourcesUpdated => dataSourcesUpdated;

        private readonly Dictionary<int, SendDataInfo<double>> speedOverrides = new();

        public IReadOnlyDictionary<int, SendDataInfo<double>> SpeedOverrides => speedOverrides.AsReadOnly();

        /// <summary>
        /// Scales the factor by 100 into a 16-bit value written to bytes 2-3, then sends the
        /// packet; for example, 1.25 becomes 125. The cast truncates, and factors above 327.67 do
        /// not fit in a short.
        /// </summary>
        private void SendSpeedOverride(double value)
        {
            SetOutputPacketBytes(2, BitConverter.GetBytes((short)(value * 100)));
            SendOutputPacket();
        }

        private readonly Dictionary<int, SendDataInfo<double>> feedOverrides = new();

        public IReadOnlyDictionary<int, SendDataInfo<double>> FeedOverrides => feedOverrides.AsReadOnly();

        /// <summary>
        /// Uses the same encoding as the speed override, written to bytes 4-5.
        /// </summary>
        private void SendFeedOverride(double value)
        {
            SetOutputPacketBytes(4, BitConverter.GetBytes((short)(value * 100)));
            SendOutputPacket();
        }

        public SendDataInfo<bool> OverridesEnabled { get; }

        /// <summary>
        /// Maps the overrides switch onto the AdaptiveActive bit of the status word and sends the
        /// packet.
        /// </summary>
        private void SendOverridesEnabled(bool value)
        {
            if (value)
                status |= R25084.AdaptiveActive;
            else
                status &= ~R25084.AdaptiveActive;

            SetR25084();
            SendOutputPacket();
        }

        private readonly Subject<Unit> sendControlUpdated = new();

        public IObservable<Unit> SendControlUpdated => sendControlUpdated;
        /// <summary>
        /// Each of these sources receives one sample per incoming status register from
        /// StatusRegister_OnNext and backs the matching receive action.
        /// </summary>
        private readonly DataSource<ReceiveActionData<bool?>> spindleRunning = new();
        private readonly DataSource<ReceiveActionData<bool?>> feedAxisRunning = new();
        private readonly DataSource<ReceiveActionData<bool?>> rapidFeedActive = new();
        private readonly DataSource<ReceiveActionData<bool?>> programRunning = new();
        private readonly DataSource<ReceiveActionData<bool?>> cutValid = new();
        private readonly DataSource<ReceiveActionData<bool?>> toolChangeActive = new();
        private readonly DataSource<ReceiveActionData<bool?>> reducedMonitoring = new();
        private readonly DataSource<ReceiveActionData<bool?>> processActive = new();

        public ReceiveAction<bool?> SpindleRunning { get; }

        public ReceiveAction<bool?> FeedAxisRunning { get; }

        public ReceiveAction<bool?> RapidFeedActive { get; }

        public ReceiveAction<bool?> ProgramRunning { get; }

        public ReceiveAction<bool?> CutValid { get; }

        public ReceiveAction<bool?> ToolChangeActive { get; }

        public ReceiveAction<bool?> ReducedMonitoring { get; }

        public ReceiveAction<bool?> ProcessActive { get; }

        /// <summary>
        /// Starts the mock bridge only when the current bridge is the mock one. The returned
        /// disposable stops it, and is empty otherwise.
        /// </summary>
        public IDisposable StartMockFunctions()
        {
            CompositeDisposable disposables = new();

            if (dataBridge is MockMazakPmsDataBridge mockDataBridge)
            {
                mockDataBridge.Start();
                disposables.Add(Disposable.Create(mockDataBridge.Stop));
            }

            return disposables;
        }

        public bool IsMockAvailable { get; private set; }

        public bool IsMockRunning { get; private set; }

        /// <summary>
        /// Mock control needs both a mock bridge and a Connected status.
        /// </summary>
        public bool CanControlMockFunctionality => IsMockAvailable && ConnectionStatus == ExternalServiceStatus.Connected;

        IDisposable? mockRunningDisposable;

        /// <summary>
        /// Stores the disposable so that StopMockFunctionality, which DisconnectAsync also calls,
        /// can stop the mock. IsMockRunning becomes true even when no mock bridge was started.
        /// </summary>
        public void StartMockFunctionality()
        {
            mockRunningDisposable = this.StartMockFunctions();
            IsMockRunning = true;
            mockUpdatedSubject.OnNext(Unit.Default);
        }

        public void StopMockFunctionality()
        {
            // The stored disposable is not cleared, so a later call disposes it again; without a
            // running mock, the call only resets the flag and notifies listeners.
            mockRunningDisposable?.Dispose();
            IsMockRunning = false;
            mockUpdatedSubject.OnNext(Unit.Default);
        }

        private readonly Subject<Unit> mockUpdatedSubject = new();
        public IObservable<Unit> MockUpdatedObservable => mockUpdatedSubject;

        /// <summary>
        /// The outgoing status word. A change reaches the bridge only after SetR25084 copies it
        /// into bytes 0-1 and SendOutputPacket then sends the packet.
        /// </summary>
        R25084 status;

        /// <summary>
        /// Writes the status word as an unsigned 16-bit value into the first two packet bytes, in
        /// BitConverter's byte order for the platform.
        /// </summary>
        private void SetR25084()
        {
            using var scope = outputPacketLockObject.EnterScope();
            var bytes = BitConverter.GetBytes((ushort)status);
            Array.Copy(bytes, 0, outputPacket, 0, bytes.Length);
        }

        private void SendOutputPacket()
        {
            // Holding the lock while writing keeps the packet from changing halfway through a
            // send.
            using var scope = outputPacketLockObject.EnterScope();
            dataBridge?.Write(outputPacket);
        }

        /// <summary>
        /// Bounds are checked inside the lock, and an out-of-range index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void SetOutputPacketByte(int index, byte value)
        {
            using var scope = outputPacketLockObject.EnterScope();
            if (index < 0 || index >= outputPacket.Length)
                throw new ArgumentOutOfRangeException(nameof(index), "Index is out of range for the output packet.");
            outputPacket[index] = value;
        }

        /// <summary>
        /// The whole range from index to index plus length must fit in the 6-byte packet; for
        /// example, index 4 with 2 bytes fits, while index 5 with 2 bytes throws.
        /// </summary>
        private void SetOutputPacketBytes(int index, byte[] values)
        {
            using var scope = outputPacketLockObject.EnterScope();
            if (index < 0 || index + values.Length > outputPacket.Length)
                throw new ArgumentOutOfRangeException(nameof(index), "Index and length are out of range for the output packet.");
            Array.Copy(values, 0, outputPacket, index, values.Length);
        }

        /// <summary>
        /// Zeroes all 6 bytes, meaning the status word and both overrides. The status field keeps
        /// its flags and is copied back in on the next SetR25084.
        /// </summary>
        private void ResetOutputPacket()
        {
            using var scope = outputPacketLockObject.EnterScope();
            Array.Clear(outputPacket);
        }

        private readonly byte[] outputPacket = new byte[DataBridgeWriteSize];
        /// <summary>
        /// A System.Threading.Lock used through EnterScope, so each helper releases it when its
        /// using scope ends.
        /// </summary>
        private readonly Lock outputPacketLockObject = new();
    }
}
