/*
 * Manages one connection between the client backend and a CPC2 machine interface. It reads the
 * service's settings and an XML machine configuration, opens a data bridge, and checks the first
 * received packet against the configured machine and manufacturer IDs. The bridge is a UDP bridge,
 * a socket mock when the host name has a port, or a flag-only mock for "mock.local". Once
 * connected, a Cpc2DataHandler built on the bridge turns incoming machine requests into
 * ReceiveActionData items that the public ReceiveAction and ReceiveFunction properties expose, and
 * answers each request with a return value. Outbound values such as load, temperature, alarms and
 * battery-low go the other way, through SendDataInfo and SendEventFunction callbacks that write
 * into the handler. ConnectAsync holds a semaphore while it runs, and a lost bridge connection
 * triggers cleanup and a fresh ConnectAsync from a background task.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using TORRELIO.AnybusNetBridge;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Machine.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Mock;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;

/// <summary>
/// Exposes one CPC2 connection through ten service interfaces. The public action and send
/// properties are created once in the constructor, while cpcDataHandler, dataBridge and
/// machineConfiguration are replaced during connects and nulled on cleanup.
/// </summary>
public class MachineManagerCpc2 :
    IExternalService,
    ISendEvent,
    ICanSetServiceEnabled,
    IReceiveAction,
    IReceiveDataStream,
    ISendDataStream,
    IReceiveToolIndex,
    ISendControl,
    ISendStatus,
    IReceiveStatus
{
    /// <summary>
    /// Identifies this kind of service. ServiceType parses it on each read, and the constructor
    /// stores it in a newly built ServiceConfig when the settings have no entry for this Id.
    /// </summary>
    public const string ServiceTypeGuidString = "22458c24-b1af-4dda-a79e-dab0fd21b687";
    /// <summary>
    /// Single-permit semaphore that lets only one ConnectAsync run its connect loop at a time. Each
    /// return after the WaitAsync releases it.
    /// </summary>
    private readonly SemaphoreSlim connectSemaphore = new(1, 1);
    /// <summary>
    /// Last status handled by DataBridgeStatus_OnNext. A loss is recognised only as a change from a
    /// status above Disconnected to Disconnected, so starting at Disconnected means a first
    /// Disconnected is not taken as a lost connection.
    /// </summary>
    private DataBridgeStatus? previousDataBridgeStatus = DataBridgeStatus.Disconnected;
    /// <summary>
    /// Pushes each value assigned to IsEnabled to subscribers of IsEnabledObservable.
    /// </summary>
    private readonly Subject<bool> isEnabledSubject = new();
    /// <summary>
    /// Backing sources for the received actions. The request handlers and status callbacks add
    /// ReceiveActionData items here, and the public ReceiveAction or ReceiveFunction properties
    /// built in the constructor wrap them.
    /// </summary>
    private readonly DataSource<ReceiveActionData<string>> startRecording = new();
    private readonly DataSource<ReceiveActionData<Unit>> stopRecording = new();
    /// <summary>
    /// Sources with a second type argument carry a reply. The handler awaits actionData.Tasks and
    /// uses the first result as the value returned to the machine.
    /// </summary>
    private readonly DataSource<ReceiveActionData<Unit, bool>> readyToMachine = new();
    private readonly DataSource<ReceiveActionData<Unit, double?>> getBatteryLevel = new();
    private readonly DataSource<ReceiveActionData<double?>> setLoadLimit = new();
    private readonly DataSource<ReceiveActionData<double?>> setDeflectionLimit = new();
    private readonly DataSource<ReceiveActionData<double?>> setVibrationLimit = new();
    private readonly DataSource<ReceiveActionData<double?>> setTemperatureLimit = new();
    private readonly DataSource<ReceiveActionData<double?>> setInCutSensitivity = new();
    private readonly DataSource<ReceiveActionData<Unit>> resetLoadOffset = new();
    private readonly DataSource<ReceiveActionData<Unit>> machineReset = new();
    private readonly DataSource<ReceiveActionData<Unit>> systemShutdownImminent = new();
    private readonly DataSource<ReceiveActionData<Unit>> clearAlarm = new();
    /// <summary>
    /// Machine speed and position streams added by SetupStreamingData. Cleanup disposes and clears
    /// them and then signals dataSourcesUpdated.
    /// </summary>
    private readonly List<ReceiveDataStreamInfo> dataSources = new();
    private readonly Subject<Unit> dataSourcesUpdated = new();
    private readonly Dictionary<int, SendDataInfo<double>> feedOverrides = new();
    private readonly Dictionary<int, SendDataInfo<double>> speedOverrides = new();
    private readonly Subject<Unit> sendControlUpdated = new();
    /// <summary>
    /// Fed by ToolIndex_OnNext with the tool id reported on each machine channel.
    /// </summary>
    private readonly DataSource<ReceiveActionData<int?>> currentToolIndex = new();
    /// <summary>
    /// Fed by Status_OnNext with the ProgramRunning flag of each channel status. Its public wrapper
    /// is built as enabled regardless of the saved EnabledFunctions.
    /// </summary>
    private readonly DataSource<ReceiveActionData<bool?>> programRunning = new();
    private readonly INotificationService _notificationService;
    private readonly ISettingsManager settingsManager;
    private readonly ICurrentToolService currentToolService;
    private readonly MachineChannelToolService machineChannelToolService;
    /// <summary>
    /// The bridge in use. TryConnectToDataBridgeAsync sets it for the socket mock and the UDP
    /// bridge, and Cleanup disposes and nulls it.
    /// </summary>
    private IDataBridge dataBridge;
    private ExternalServiceStatus connectionStatus;
    private CancellationTokenSource connectCancellationTokenSource;
    private IDisposable bridgeStatusSubscription;
    private System.Reactive.Disposables.CompositeDisposable dataSubscriptions;
    private IMachineConfigurationCpc2 machineConfiguration;
    /// <summary>
    /// Held apart from dataSubscriptions, where it is also added, so that
    /// RemoveSetDeflectionSubscription can stop only the deflection limit requests while the other
    /// actions keep flowing.
    /// </summary>
    private IDisposable SetDeflectionSubscription;
    private Cpc2DataHandler cpcDataHandler;
    /// <summary>
    /// Set while Disconnect runs, so a nested call returns at once instead of tearing down twice.
    /// </summary>
    private bool _isDisconnecting;
    private bool _IsEnabled;
    /// <summary>
    /// _firstDataValidated and _firstData are shared between TryValidateFirstPacketAsync and the
    /// OnFirstDataReceived event handler. The handler stores the packet and then completes the
    /// source to wake the waiter.
    /// </summary>
    private TaskCompletionSource<MachinePacketValidationResult?> _firstDataValidated;
    private FromMachineDataCpc2 _firstData;
    private bool _skipFirstPacketValidation;

    /// <summary>
    /// Builds every action and send function from the stored ServiceConfig for this Id, or from a
    /// fresh one when the settings have none. A missing IsEnabled means enabled, and a function
    /// missing from EnabledFunctions defaults to enabled. The exceptions are Temperature and Load:
    /// they use GetValueOrDefault without a default and so start disabled unless a flag is saved.
    /// </summary>
    public MachineManagerCpc2(
        ISettingsManager settingsManager,
        MachineChannelToolService machineChannelToolService,
        ICurrentToolService currentToolService,
        INotificationService notificationService = null,
        Guid id = default)
    {
        // A default Guid yields a newly generated Id. Passing a stored Id lets the lookup below
        // find this service's ServiceConfig under Id.ToString().
        Id = id == default ? Guid.NewGuid() : id;

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Created an instance of {0} with id {1}", nameof(MachineManagerCpc2), Id);
        }

        this.settingsManager = settingsManager;
        _notificationService = notificationService;
        this.currentToolService = currentToolService;

        this.machineChannelToolService = machineChannelToolService;
        this.machineChannelToolService.ActiveTools.CollectionChanged += ActiveTools_CollectionChanged;

        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        if (!settings.ServiceConfigs.TryGetValue(Id.ToString(), out ServiceConfig serviceSettings))
        {
            serviceSettings = new ServiceConfig()
            {
                ServiceId = Id,
                ServiceType = ServiceType
            };
        }

        // Goes through the IsEnabled setter, so SetAllServiceEnabled runs. When the value is
        // false, ConnectionStatus becomes Disabled before any handler can be attached to
        // ConnectionStatusChanged.
        if (serviceSettings.IsEnabled.HasValue)
        {
            IsEnabled = serviceSettings.IsEnabled.Value;
        }
        else
        {
            IsEnabled = true;
        }

        // Created when missing, so the GetValueOrDefault lookups below always have a dictionary to
        // read.
        serviceSettings.EnabledFunctions ??= new();
        var enabledFunctions = serviceSettings.EnabledFunctions;

        MachineReset = new(true, nameof(MachineReset), machineReset, enabledFunctions.GetValueOrDefault(nameof(MachineReset), true));
        SystemShutdownImminent = new(true, nameof(SystemShutdownImminent), systemShutdownImminent, enabledFunctions.GetValueOrDefault(nameof(SystemShutdownImminent), true));
        ClearAlarm = new(true, nameof(ClearAlarm), clearAlarm, enabledFunctions.GetValueOrDefault(nameof(ClearAlarm), true));
        ResetLoadOffset = new(true, nameof(ResetLoadOffset), resetLoadOffset, enabledFunctions.GetValueOrDefault(nameof(ResetLoadOffset), true));
        SetLoadLimit = new(true, nameof(SetLoadLimit), setLoadLimit, enabledFunctions.GetValueOrDefault(nameof(SetLoadLimit), true));
        SetDeflectionLimit = new(true, nameof(SetDeflectionLimit), setDeflectionLimit, enabledFunctions.GetValueOrDefault(nameof(SetDeflectionLimit), true));
        SetVibrationLimit = new(true, nameof(SetVibrationLimit), setVibrationLimit, enabledFunctions.GetValueOrDefault(nameof(SetVibrationLimit), true));
        SetTemperatureLimit = new(true, nameof(SetTemperatureLimit), setTemperatureLimit, enabledFunctions.GetValueOrDefault(nameof(SetTemperatureLimit), true));
        SetInCutSensitivity = new(true, nameof(SetInCutSensitivity), setInCutSensitivity, enabledFunctions.GetValueOrDefault(nameof(SetInCutSensitivity), true));
        ReadyToMachine = new(true, nameof(ReadyToMachine), readyToMachine, enabledFunctions.GetValueOrDefault(nameof(ReadyToMachine), true));

        // Per-stream minimum periods between updates come from the same config. Temperature and
        // Load fall back to 500 ms.
        serviceSettings.SendDataMinimumPeriodBetweenUpdates ??= new();
        var sendDataMinimumPeriodBetweenUpdatesConfiguration = serviceSettings.SendDataMinimumPeriodBetweenUpdates;

        ProgramRunning = new(true, nameof(ProgramRunning), programRunning, true);
        GetBatteryLevel = new(true, nameof(GetBatteryLevel), getBatteryLevel, enabledFunctions.GetValueOrDefault(nameof(GetBatteryLevel), true));
        StartRecording = new(true, nameof(StartRecording), startRecording, enabledFunctions.GetValueOrDefault(nameof(StartRecording), true));
        StopRecording = new(true, nameof(StopRecording), stopRecording, enabledFunctions.GetValueOrDefault(nameof(StopRecording), true));
        CurrentToolIndex = new(true, nameof(CurrentToolIndex), currentToolIndex, enabledFunctions.GetValueOrDefault(nameof(CurrentToolIndex), true));
        // Values sent on these streams reach SendTemperature and SendLoadAux, which write aux
        // channels 1 and 0 of the current handler.
        Temperature = new(true, "Temperature", SendTemperature, enabledFunctions.GetValueOrDefault("Temperature"), new(), ExternalFunctionClassification.SendDataStream, sendDataMinimumPeriodBetweenUpdatesConfiguration.GetValueOrDefault("Temperature", TimeSpan.FromMilliseconds(500)));
        Load = new(true, "Load", SendLoadAux, enabledFunctions.GetValueOrDefault("Load"), new(), ExternalFunctionClassification.SendDataStream, sendDataMinimumPeriodBetweenUpdatesConfiguration.GetValueOrDefault("Load", TimeSpan.FromMilliseconds(500)));

        // LoadOutsideOfLimit raises an alarm on a channel, and SupplyVoltageLow clears that
        // channel's battery-not-low flag.
        LoadOutsideOfLimit = new(true, nameof(LoadOutsideOfLimit), SendLoadOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(LoadOutsideOfLimit), true));
        SupplyVoltageLow = new(true, nameof(SupplyVoltageLow), SetBatteryStatusLow, enabledFunctions.GetValueOrDefault(nameof(SupplyVoltageLow), true));
    }

    /// <summary>
    /// Keeps the handler's per-channel battery and tool-connected flags in step with the active
    /// tool collection. Add and Replace set both flags to true for each new key; Remove sets both
    /// to false for each old key. Items are cast to KeyValuePair&lt;int, IToolRepresentation&gt;,
    /// and the key is used as the channel index. Reset and Move change nothing, and while no
    /// handler exists the calls are skipped.
    /// </summary>
    private void ActiveTools_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Cpc2 active tools changed event");
        }

        if (e is { Action: NotifyCollectionChangedAction.Add })
        {
            foreach (KeyValuePair<int, IToolRepresentation> change in e.NewItems)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Cpc2 tool {1} added in channel {0}", change.Key, change.Value.ActiveCncId);
                }

                cpcDataHandler?.SetBatteryNotLow(change.Key, true);
                cpcDataHandler?.SetToolConnected(change.Key, true);
            }
        }
        else if (e?.Action == NotifyCollectionChangedAction.Replace)
        {
            foreach (KeyValuePair<int, IToolRepresentation> change in e.NewItems)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Cpc2 tool {1} replaced in channel {0}", change.Key, change.Value.ActiveCncId);
                }

                cpcDataHandler?.SetBatteryNotLow(change.Key, true);
                cpcDataHandler?.SetToolConnected(change.Key, true);
            }
        }
        else if (e?.Action == NotifyCollectionChangedAction.Remove)
        {
            foreach (KeyValuePair<int, IToolRepresentation> change in e.OldItems)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Cpc2 active tool {1} removed from channel {0}", change.Key, change.Value.ActiveCncId);
                }

                cpcDataHandler?.SetBatteryNotLow(change.Key, false);
                cpcDataHandler?.SetToolConnected(change.Key, false);
            }
        }
    }

    /// <summary>
    /// Set by TryConnectToDataBridgeAsync: true for the host "mock.local", false for a plain host
    /// name. The host:port socket mock path leaves it unchanged.
    /// </summary>
    public bool IsMockAvailable { get; private set; }

    public bool IsMockRunning { get; private set; }

    /// <summary>
    /// Mock controls are offered only when a mock host was chosen and the connect loop has ended as
    /// Connected.
    /// </summary>
    public bool CanControlMockFunctionality => IsMockAvailable && ConnectionStatus == ExternalServiceStatus.Connected;

    public IReadOnlyDictionary<string, ISingleDataSource<long>> ClockDataSources { get; }

    private string GetName()
    {
        return "CPC2*";
    }

    public Guid Id { get; }
    /// <summary>
    /// Parsed from the constant on every read.
    /// </summary>
    public Guid ServiceType => Guid.Parse(ServiceTypeGuidString);

    public string Name => GetName();

    /// <summary>
    /// Every assignment raises ConnectionStatusChanged, even when the value is the same. For
    /// example, Disconnect reports Disconnected twice: once from Cleanup and once from its own
    /// assignment.
    /// </summary>
    public ExternalServiceStatus ConnectionStatus
    {
        get => connectionStatus;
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

    /// <summary>
    /// Set at the start of an enabled ConnectAsync and cleared only by DisconnectAsync, which also
    /// runs when the user declines a retry.
    /// </summary>
    public bool ShouldBeConnected { get; private set; }
    public bool IsIncludedInWatchdog { get; set; }
    public bool IsRecordingEnabled { get; set; }

    public event EventHandler<ValueChangedEventArgs<ExternalServiceStatus>> ConnectionStatusChanged;

    /// <summary>
    /// Validates the settings and configuration, then runs rounds of up to six attempts. Each
    /// attempt connects the bridge, builds the data handler, waits up to 30 s for Operational and
    /// checks the first packet. After a failed round the user is asked whether to retry; declining
    /// disconnects, and with no notification service the loop just stops. Cancellation through
    /// connectCancellationTokenSource, which Disconnect triggers, ends the loop as Disconnected. A
    /// run whose final status compares at Connecting or above becomes Connected; a lower one runs
    /// Cleanup.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Starting connecting machine on instance {0}", Id);
        }

        // A disabled service reports Disabled and returns before ShouldBeConnected is set or the
        // semaphore is taken.
        if (!IsEnabled)
        {
            ConnectionStatus = ExternalServiceStatus.Disabled;
            return;
        }

        ShouldBeConnected = true;
        Cpc2Settings mcConfig = null;
        IMachineConfigurationCpc2 configuration = null;

        // Cpc2Settings comes from this service's ServiceConfig. When the entry is missing or its
        // SpecificConfig has another type, mcConfig stays null and the check below reports
        // InvalidConfiguration.
        if (settingsManager?.GetSettings<ExternalConnectivitySettings>() is { } settings
            && settings.ServiceConfigs.TryGetValue(Id.ToString(), out var connectConfig))
        {
            if (connectConfig.SpecificConfig is Cpc2Settings machineConfig)
            {
                mcConfig = machineConfig;
                // An empty path is logged and returns without changing ConnectionStatus or sending
                // a notification.
                if (string.IsNullOrEmpty(mcConfig.ConfigurationXmlFilePath))
                {
                    Log.Write(LogLevel.Information, "No path set for BrameNia Connected configuration file.");
                    return;
                }

                if (TryReadConfigurationFromFile(mcConfig.ConfigurationXmlFilePath, out configuration))
                {
                    Log.Write(LogLevel.Debug, "Configuration read from file {0}", mcConfig.ConfigurationXmlFilePath);
                    Log.Write(LogLevel.Debug, "Length unit: {0}", configuration.MachineMetaData.LengthUnit);
                    Log.Write(LogLevel.Debug, "Temperature unit: {0}", configuration.MachineMetaData.TemperatureUnit);
                }
                else
                {
                    Log.Write(LogLevel.Debug, "Configuration could not be read from file {0}", mcConfig.ConfigurationXmlFilePath);
                }
            }
        }

        machineConfiguration = configuration;

        // A host name, a parsed configuration, and that configuration's MachineMetaData and
        // SignalLayout must all be present.
        if (mcConfig == null || string.IsNullOrEmpty(mcConfig.HostName) ||
            configuration == null || !IsMachineConfigurationValid(configuration))
        {
            ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
            _notificationService?.Notify(this, KeyPhrase.Machine_Notification_InvalidConfiguration_Title, KeyPhrase.Machine_Notification_InvalidConfiguration_Text, priority: NotificationPriority.Info);
            return;
        }

        // The aux output streams are enabled only when the configuration defines at least one
        // to-machine aux channel. A null list gives a null comparison, which is false, so the
        // streams are disabled.
        if (configuration.SignalLayout?.ToMachineAuxConfigurations?.Count > 0)
        {
            ((ICanSetEnabled)Temperature)?.SetIsEnabled(true);
            ((ICanSetEnabled)Load)?.SetIsEnabled(true);
            ((ICanSetEnabled)SurfaceFinish)?.SetIsEnabled(true);
            ((ICanSetEnabled)Vibration)?.SetIsEnabled(true);
            ((ICanSetEnabled)ToolConnectedAndReady)?.SetIsEnabled(true);
        }
        else
        {
            ((ICanSetEnabled)Temperature)?.SetIsEnabled(false);
            ((ICanSetEnabled)Load)?.SetIsEnabled(false);
            ((ICanSetEnabled)SurfaceFinish)?.SetIsEnabled(false);
            ((ICanSetEnabled)Vibration)?.SetIsEnabled(false);
            ((ICanSetEnabled)ToolConnectedAndReady)?.SetIsEnabled(false);
        }

        // A token source left from an earlier call is reused unless it was cancelled. That way,
        // one Disconnect cancels every ConnectAsync still waiting on the same source.
        if (connectCancellationTokenSource == null || connectCancellationTokenSource.IsCancellationRequested)
        {
            connectCancellationTokenSource = new CancellationTokenSource();
        }

        var cancellationToken = connectCancellationTokenSource.Token;

        // If the token is cancelled while waiting here, OperationCanceledException propagates
        // without the semaphore held, so nothing must be released.
        await connectSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        // A caller that waited here while another connect completed returns without reconnecting;
        // so does one whose token was cancelled meanwhile.
        if (cancellationToken.IsCancellationRequested || ConnectionStatus == ExternalServiceStatus.Connected)
        {
            connectSemaphore.Release();
            return;
        }

        if (ConnectionStatus == ExternalServiceStatus.Connected ||
            ConnectionStatus == ExternalServiceStatus.Connecting)
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Disconnecting machine ({0}) before reconnecting.", Id);
            }

            Disconnect();
        }
        else
        {
            if (ConnectionStatus == ExternalServiceStatus.Disconnected && Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Machine ({0}) is already disconnected.", Id);
            }
        }

        // Six attempts per round. The same count also bounds the extra first-packet checks below.
        var attempts = 6;
        var runLoop = true;
        
        // Cleared by cancellation, by a round that ends at Connecting or above, or when no
        // notification service can ask the user. Otherwise a failed round repeats once the user
        // agrees.
        while (runLoop)
        {
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                // Fresh for each attempt and disposed at its end. The status subscription below
                // releases it when the bridge reports Operational.
                using var operationalSemaphore = new SemaphoreSlim(0);
                // Assigned again on every attempt because the Disconnect above runs Cleanup, which
                // nulls it.
                machineConfiguration = configuration;

                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Connecting machine ({2}). Attempt: {0}/{1}", attempt + 1, attempts,
                        Id);
                }

                ConnectionStatus = ExternalServiceStatus.Connecting;

                try
                {
                    // A false result or a missing bridge marks the attempt as Error and moves
                    // straight on to the next one, with no delay.
                    if (!await TryConnectToDataBridgeAsync(mcConfig.HostName, machineConfiguration, cancellationToken) || dataBridge == null)
                    {
                        ConnectionStatus = ExternalServiceStatus.Error;
                        if (Log.CheckLogLevel(LogLevel.Trace))
                        {
                            Log.Write(LogLevel.Trace, "No response from data bridge ({0}).", Id);
                        }

                        continue;
                    }
                }
                catch (OperationCanceledException)
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Connection to data bridge cancelled ({0}).", Id);
                    }

                    // Cancellation from the token ends both the attempt loop and the retry loop,
                    // leaving the status Disconnected.
                    ConnectionStatus = ExternalServiceStatus.Disconnected;
                    runLoop = false;
                    break;
                }

                if (dataBridge is {} iDataBridge)
                {
                    // Scoped to this block, so only the current attempt's semaphore receives
                    // releases from status updates.
                    using var sub = iDataBridge.StatusObservable.Subscribe(newStatus =>
                    {
                        if (newStatus == DataBridgeStatus.Operational)
                        {
                            if (Log.CheckLogLevel(LogLevel.Trace))
                            {
                                Log.Write(LogLevel.Trace, "Data bridge operational ({0}).", Id);
                            }

                            operationalSemaphore.Release();
                        }
                    });

                    try
                    {
                        // Created before SetupStreamingData so that the handler subscriptions made
                        // for this attempt are collected in it.
                        dataSubscriptions = new System.Reactive.Disposables.CompositeDisposable();
                        // Builds cpcDataHandler, which TryValidateFirstPacketAsync needs, and adds
                        // the receive streams; subscribers then learn of the new streams through
                        // dataSourcesUpdated.
                        SetupStreamingData();

                        dataSourcesUpdated.OnNext(Unit.Default);

                        // A bridge that is already Operational needs no wait.
                        if (dataBridge is not { Status: DataBridgeStatus.Operational })
                        {
                            // Both waits use the same semaphore: operationalTask is cancelled by
                            // the connect token, timeoutTask by a 30 s timer. WhenAny therefore
                            // returns on the Operational release, on cancellation, or after 30 s.
                            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                            var operationalTask = operationalSemaphore.WaitAsync(cancellationToken);
                            var timeoutTask = operationalSemaphore.WaitAsync(timeoutCts.Token);

                            await Task.WhenAny(operationalTask, timeoutTask).ConfigureAwait(false);

                            // Cancellation is checked before the timeout, so a Disconnect during
                            // the wait ends the loop instead of counting as a failed attempt.
                            if (operationalTask.IsCanceled)
                            {
                                if (Log.CheckLogLevel(LogLevel.Debug))
                                {
                                    Log.Write(LogLevel.Debug, "Connection to databridge was cancelled ({0}).", Id);
                                }

                                ConnectionStatus = ExternalServiceStatus.Disconnected;
                                runLoop = false;
                                break;
                            }

                            // After 30 s without Operational, the attempt is marked Error and the
                            // next attempt starts.
                            if (timeoutTask.IsCanceled)
                            {
                                ConnectionStatus = ExternalServiceStatus.Error;
                                if (Log.CheckLogLevel(LogLevel.Trace))
                                {
                                    Log.Write(LogLevel.Trace, "Waiting for Data bridge to become operational timed out ({0}).", Id);
                                }

                                continue;
                            }
                        }

                        if (Log.CheckLogLevel(LogLevel.Trace))
                        {
                            Log.Write(LogLevel.Trace, "First call to TryValidateFirstPacket ({0}).", Id);
                        }

                        // NotReceived means no packet with data arrived within 3 s or there was no
                        // handler. It counts as a failed attempt like a bridge failure.
                        var result = await TryValidateFirstPacketAsync(cancellationToken).ConfigureAwait(false);
                        if (result == MachinePacketValidationResult.NotReceived)
                        {
                            ConnectionStatus = ExternalServiceStatus.Error;
                            continue;
                        }

                        // Leaving the attempt loop with the status still Connecting is what the
                        // check after the loop treats as success.
                        if (result == MachinePacketValidationResult.Valid)
                        {
                            break;
                        }

                        // An ID mismatch is retried up to six more times against fresh packets,
                        // each taking up to 3 s. If none matches, the status becomes
                        // InvalidConfiguration and this round makes no further attempts.
                        for (var i = 0; i < attempts && result != MachinePacketValidationResult.Valid; i++)
                        {
                            if (Log.CheckLogLevel(LogLevel.Trace))
                            {
                                Log.Write(LogLevel.Trace, "Extra attempt {0}/{1} calling TryValidateFirstPacket ({2})", i + 1, attempts, Id);
                            }

                            result = await TryValidateFirstPacketAsync(cancellationToken).ConfigureAwait(false);
                        }

                        if (result == MachinePacketValidationResult.Valid)
                        {
                            break;
                        }

                        ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation thrown by TryValidateFirstPacketAsync ends both loops,
                        // leaving the status Disconnected.
                        ConnectionStatus = ExternalServiceStatus.Disconnected;
                        runLoop = false;
                        break;
                    }
                }
            }

            // A status below Connecting after a round means failure. The user is asked whether to
            // retry, and a yes repeats all six attempts.
            if (ConnectionStatus < ExternalServiceStatus.Connecting)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Notifying Unable to connect, ask user for try again or not ({0}).", Id);
                }

                // Without a notification service nobody can be asked, so the loop ends and the
                // failure cleanup below runs.
                if (_notificationService is null)
                {
                    runLoop = false;
                }
                else if (!await _notificationService.NotifyRequestBoolAsync(
                        this, null, KeyPhrase.Machine_Notification_UnableToConnect_Title,
                        KeyPhrase.Machine_Notification_UnableToConnect_Text, priority: NotificationPriority.Info))
                {
                    runLoop = false;
                    // Declining disconnects before the semaphore is released. This clears
                    // ShouldBeConnected, cancels and drops the token source, and runs Cleanup.
                    await DisconnectAsync();
                    connectSemaphore.Release();
                    return;
                }
            }
            else
            {
                runLoop = false;
            }
        }

        // On the failure path, the bridge, handler, configuration and streams of the last attempt
        // are released, and Cleanup replaces the failure status with Disconnected.
        if (ConnectionStatus < ExternalServiceStatus.Connecting)
        {
            Cleanup();
            connectSemaphore.Release();
            return;
        }

        // On success the token source is disposed and nulled, so the next ConnectAsync creates a
        // fresh one.
        ConnectionStatus = ExternalServiceStatus.Connected;
        connectSemaphore.Release();
        if (connectCancellationTokenSource != null)
        {
            connectCancellationTokenSource.Dispose();
            connectCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Stops handling deflection limit requests while the other action subscriptions keep running.
    /// A second call does nothing because the field is nulled.
    /// </summary>
    public void RemoveSetDeflectionSubscription()
    {
        SetDeflectionSubscription?.Dispose();
        SetDeflectionSubscription = null;
    }

    /// <summary>
    /// Creates a Cpc2DataHandler for the current bridge and configuration and wires its observables
    /// to this class. The wiring covers machine status, each channel's status and tool id, and each
    /// supported action with its value check. It then adds one receive stream per actual speed and
    /// position, assigns their ids, and applies saved enabled flags by id. Without a bridge or
    /// configuration it returns at once, leaving cpcDataHandler as it was.
    /// </summary>
    private void SetupStreamingData()
    {
        if (dataBridge == null)
        {
            return;
        }

        if (machineConfiguration == null)
        {
            return;
        }

        cpcDataHandler = new Cpc2DataHandler(dataBridge, machineConfiguration);

        dataSubscriptions ??= new System.Reactive.Disposables.CompositeDisposable();
        // DistinctUntilChanged makes a held flag such as MachineReset act once when the status
        // value changes, rather than on every repeated value.
        dataSubscriptions.Add(cpcDataHandler.MachineStatusSource
            .DistinctUntilChanged()
            .Subscribe(MachineStatus_OnNext));

        for (var i = 0; i < cpcDataHandler.MachineChannelData.Count; i++)
        {
            var mc = cpcDataHandler.MachineChannelData[i];
            if (mc == null)
            {
                continue;
            }

            // Copied into a local so each lambda below captures this channel's index.
            var channelIndex = mc.Index;
            Log.Write(LogLevel.Debug, "Setting up data subscriptions for channel {0}", channelIndex);
            dataSubscriptions.Add(mc.StatusSource
                .DistinctUntilChanged()
                .Subscribe(s =>
                {
                    Status_OnNext(s, channelIndex);
                }));
            // WithIndex pairs each tool id with a long index, which ToolIndex_OnNext turns into
            // the timestamp through DateTime.FromBinary.
            dataSubscriptions.Add(mc.ToolIdSource.WithIndex().Subscribe(s =>
            {
                ToolIndex_OnNext(s, channelIndex);
            }));
        }

        // The range predicate is passed to ActionReceived together with the action. For vibration
        // it spans 0 to 100, and the handler then stores the value as a fraction.
        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.SetVibrationLimit, IsValueInRange(0, 100))
            .Subscribe(HandleSetVibrationLimit));

        // Deflection values are converted to millimetres before the 0.01 to 5 mm check, and 0 is
        // also allowed. For example, in mm units a raw 2500 becomes 2.5 mm and is in range, and in
        // inch units a raw 500 becomes 25.4 × 500 / 100000 = 0.127 mm.
        SetDeflectionSubscription = cpcDataHandler
            .ActionReceived(Cpc2Actions.SetDeflectionLimit, IsDeflectionInRange(0.01, 5, true))
            .Subscribe(HandleSetDeflectionLimit);
        dataSubscriptions.Add(SetDeflectionSubscription);

        // Temperature limits are checked in °C from 10 to 70. A Fahrenheit machine sending 104
        // gives (104 − 32) × 5 / 9 = 40 °C.
        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.SetTemperatureLimit, IsTemperatureInRange(10, 70))
            .Subscribe(HandleSetTemperatureLimit));

        // In-cut sensitivity is checked from 0 to 1000 and is later passed on unscaled.
        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.SetInCutSensitivity, IsValueInRange(0, 1000))
            .Subscribe(HandleSetInCutSensitivity));

        // Load limits allow 3 to 100, or 0. The handler stores them as fractions, so 80 becomes
        // 0.8.
        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.SetLoadLimit, IsValueInRange(3, 100, true))
            .Subscribe(HandleSetLoadLimit));

        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.ResetLoadOffset)
            .Subscribe(HandleResetLoadOffset));

        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.StartRecording)
            .Subscribe(HandleStartRecording));

        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.StopRecording)
            .Subscribe(HandleStopRecording));

        // FromAsync with Concat runs the requests that need a reply one at a time in arrival
        // order; each waits for the previous reply to be sent.
        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.GetBatteryLevel)
            .Select(ar => Observable.FromAsync(() => HandleGetBatteryLevel(ar)))
            .Concat()
            .Subscribe());

        dataSubscriptions.Add(cpcDataHandler.ActionReceived(Cpc2Actions.ReadyToMachine)
            .Select(ar => Observable.FromAsync(() => HandleReadyToMachine(ar)))
            .Concat()
            .Subscribe());

        // Null entries are skipped. Each remaining spindle becomes one rotary speed stream in rpm.
        for (var i = 0; i < cpcDataHandler.ActualSpeeds.Count; i++)
        {
            if (cpcDataHandler.ActualSpeeds[i] is not { } spindle)
            {
                continue;
            }

            var type = ReceiveDataStreamType.MachineRotarySpeed;
            dataSources.Add(new ReceiveDataStreamInfo(spindle.ActualSpeedSource, spindle.Name, type, GetUnits(type)));
        }

        for (var i = 0; i < cpcDataHandler.ActualPositions.Count; i++)
        {
            if (cpcDataHandler.ActualPositions[i] is not { } axis)
            {
                continue;
            }

            // Rotary axes report degrees. Every other axis type is treated as linear, in the
            // configured length unit.
            var type = axis.Type == AxisType.Rotary
                ? ReceiveDataStreamType.MachineRotaryPosition
                : ReceiveDataStreamType.MachineLinearPosition;
            dataSources.Add(new ReceiveDataStreamInfo(axis.ActualPositionSource, axis.Name, type, GetUnits(type)));
        }

        ((IReceiveDataStream)this)?.AssignUniqueIds();

        // Saved enabled flags are matched by the ids just assigned. Streams with no id, or with no
        // saved flag, keep their default.
        var settings = settingsManager?.GetSettings<ExternalConnectivitySettings>();
        if (settings?.ServiceConfigs.TryGetValue(Id.ToString(), out var connectConfig) ?? false)
        {
            foreach (var source in dataSources)
            {
                if (source.Id == null) continue;
                if ((connectConfig.EnabledFunctions?.TryGetValue(source.Id, out bool enabled)) ?? false)
                {
                    (source as ICanSetEnabled)?.SetIsEnabled(enabled);
                }
            }
        }
    }

    /// <summary>
    /// Linear positions take the configured length unit, "mm" or "inch", and get null when the
    /// configuration is missing or the unit is another one. Rotary positions are in degrees and
    /// speeds in rpm.
    /// </summary>
    private string GetUnits(ReceiveDataStreamType mode) => mode switch
    {
        ReceiveDataStreamType.MachineLinearPosition => (LengthUnit?)machineConfiguration?.MachineMetaData.LengthUnit switch
    {
        LengthUnit.mm => "mm",
        LengthUnit.inch => "inch",
        _ => null,
    },
        ReceiveDataStreamType.MachineRotaryPosition => "°",
        ReceiveDataStreamType.MachineRotarySpeed => "rpm",
        _ => null
    };

    /// <summary>
    /// Vibration limits arrive as whole percentages and are stored as fractions under the request's
    /// channel, so 75 becomes 0.75. Ok is sent right away, without waiting for any consumer.
    /// </summary>
    private void HandleSetVibrationLimit(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<double?> actionData = new(request.Value / 100d, value, DateTime.UtcNow);

        setVibrationLimit.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);
    }

    /// <summary>
    /// Scaled like vibration: a load limit of 80 is stored as 0.8, and 0 stays 0.
    /// </summary>
    private void HandleSetLoadLimit(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<double?> actionData = new(request.Value / 100d, value, DateTime.UtcNow);

        setLoadLimit.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);
    }

    /// <summary>
    /// Stores the limit in millimetres, so a raw 1500 on a mm machine becomes 1.5. Ok is sent
    /// before the debug log line.
    /// </summary>
    private void HandleSetDeflectionLimit(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<double?> actionData = new(EnsureDeflectionInMillimeter(request.Value), value, DateTime.UtcNow);

        setDeflectionLimit.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "{1}-HandleSetDeflectionLimit({2}) -- ch: {0}", request.Channel, request.ActionType,
                request.Value);
        }
    }

    /// <summary>
    /// Stores the limit in °C, converting from Fahrenheit when the configuration says so, and
    /// acknowledges with Ok.
    /// </summary>
    private void HandleSetTemperatureLimit(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<double?> actionData = new(EnsureCelsius(request.Value), value, DateTime.UtcNow);

        setTemperatureLimit.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);
    }

    /// <summary>
    /// Publishes the request and waits for every consumer's reply task, then uses only the first
    /// result. When it is Ok, the value is rounded to a whole number and sent back, so 87.6 becomes
    /// 88 and a null value becomes 0. Any other result, no consumer at all, or a failed task sends
    /// 0.
    /// </summary>
    private async Task HandleGetBatteryLevel(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<Unit, double?> actionData = new(Unit.Default, value, DateTime.UtcNow);

        getBatteryLevel.AddData(actionData);

        var retValuesTask = Task.WhenAll(actionData.Tasks);

        try
        {
            var retValues = await retValuesTask.ConfigureAwait(false);

            if (retValues.Length > 0 && retValues[0].Result == ActionResult.Ok)
            {
                //CPC2 Only takes integer value for battery level
                var batteryLevel = (short)Math.Round(retValues[0].Value.GetValueOrDefault(), 0);
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "** Battery level: {0}", batteryLevel);
                }

                cpcDataHandler?.SendActionReturnValue(request, (ushort)batteryLevel);
                return;
            }
        }
        catch (Exception e)
        {
            // Awaiting WhenAll rethrows only the first inner exception, so the task's
            // AggregateException is read to log every consumer's failure.
            if (retValuesTask.Exception != null)
            {
                Log.Write(LogLevel.Error, "Error getting battery level:");
                foreach (var ex in retValuesTask.Exception.InnerExceptions)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "  - {0}", ex.Message);
                    }
                }
            }
            else
            {
                Log.Write(LogLevel.Error, "Error getting battery level: {0}", e.Message);
            }

        }

        cpcDataHandler?.SendActionReturnValue(request, 0);
    }

    /// <summary>
    /// Stop requests carry no value. The channel is recorded and Ok is sent at once.
    /// </summary>
    private void HandleStopRecording(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<Unit> actionData = new(Unit.Default, value, DateTime.UtcNow);

        stopRecording.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);
    }

    /// <summary>
    /// The raw integer value is passed on as its decimal string, so a request value of 12 becomes
    /// "12".
    /// </summary>
    private void HandleStartRecording(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<string> actionData = new(request.Value.ToString(), value, DateTime.UtcNow);

        startRecording.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);
    }

    /// <summary>
    /// Publishes the reset for the request's channel and acknowledges it with Ok without waiting
    /// for consumers.
    /// </summary>
    private void HandleResetLoadOffset(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<Unit> actionData = new(Unit.Default, value, DateTime.UtcNow);

        resetLoadOffset.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);
    }

    /// <summary>
    /// Unlike the limit handlers, this passes the value on unscaled.
    /// </summary>
    private void HandleSetInCutSensitivity(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<double?> actionData = new(request.Value, value, DateTime.UtcNow);

        setInCutSensitivity.AddData(actionData);

        cpcDataHandler?.SendActionReturnValue(request, (ushort)Cpc2ReturnValue.Ok);
    }

    /// <summary>
    /// Waits for all consumer replies, then sends 1 when the first result is Ok with true. It sends
    /// 0 when that result is Ok with false, when it is not Ok, or when nobody replied.
    /// </summary>
    private async Task HandleReadyToMachine(Cpc2ActionRequest request)
    {
        if (request == null) return;
        var value = request.Channel;

        ReceiveActionData<Unit, bool> actionData = new(Unit.Default, value, DateTime.UtcNow);

        readyToMachine.AddData(actionData);

        var result = await Task.WhenAll(actionData.Tasks).ConfigureAwait(false);

        if (result.Length > 0 && result[0].Result == ActionResult.Ok)
        {
            var returnValue = (ushort)(result[0].Value ? 1 : 0);
            cpcDataHandler?.SendActionReturnValue(request, returnValue);
        }
        else
        {
            cpcDataHandler?.SendActionReturnValue(request, 0);
        }
    }

    private void ToolIndex_OnNext(LongIndexedValue<ushort> toolId, int channel)
    {
        currentToolIndex.AddData(new ReceiveActionData<int?>(toolId.Value, channel, DateTime.FromBinary(toolId.Index)));
    }

    /// <summary>
    /// Each distinct channel status publishes whether a program is running. A set ClearAlarm flag
    /// also publishes ClearAlarm and clears the alarm on that channel in the handler.
    /// </summary>
    private void Status_OnNext(FromMachineChannelStatus status, int channel)
    {
        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "Status_OnNext channel: {0}", channel);
        }
        programRunning.AddData(new ReceiveActionData<bool?>(status.HasFlag(FromMachineChannelStatus.ProgramRunning), channel, DateTime.UtcNow));

        if (status.HasFlag(FromMachineChannelStatus.ClearAlarm))
        {
            clearAlarm.AddData(new ReceiveActionData<Unit>(Unit.Default, channel, DateTime.UtcNow));
            cpcDataHandler?.ClearAlarm(channel);
        }
    }

    /// <summary>
    /// Machine-wide events carry a null channel. MachineReset also clears alarms on all channels,
    /// while SystemShutdown only publishes its event. Both flags can be set in one status and are
    /// then handled in this order.
    /// </summary>
    private void MachineStatus_OnNext(FromMachineStatus status)
    {
        if (status.HasFlag(FromMachineStatus.MachineReset))
        {
            machineReset.AddData(new ReceiveActionData<Unit>(Unit.Default, null, DateTime.UtcNow));
            cpcDataHandler?.ClearAllAlarms();
        }

        if (status.HasFlag(FromMachineStatus.SystemShutdown))
        {
            systemShutdownImminent.AddData(new ReceiveActionData<Unit>(Unit.Default, null, DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Picks the bridge from the host name. "mock.local" only flags mock availability, a host:port
    /// value starts a socket mock, and any other name is resolved through DNS to start the UDP
    /// bridge. The UDP bridge is kept only if its status after Start lies strictly between
    /// Disconnected and Error in enum order. On the UDP path, lookup failures, a bad status or
    /// exceptions other than cancellation return false, and cancellation propagates.
    /// </summary>
    private async Task<bool> TryConnectToDataBridgeAsync(string hostname,
        IMachineConfigurationCpc2 configuration, CancellationToken cancellationToken = default)
    {
        if (configuration == null)
        {
            throw new Exception("configuration cannot be null.");
        }

        if (hostname == "mock.local")
        {
            IsMockAvailable = true;
            return true;
        }

        // A port, as in host:5000, selects the socket mock. More than one colon or a non-numeric
        // port returns false, so an IPv6 literal cannot be given as a plain host here.
        if (hostname.Contains(':'))
        {
            var hostnameSplit = hostname.Split(':');
            if (hostnameSplit.Length != 2 || !int.TryParse(hostnameSplit[1], out var hostPort))
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Invalid hostname format for mock data bridge: {0} ({1}).", hostname,
                        Id);
                }

                return false;
            }

            var addresses = await Dns.GetHostAddressesAsync(hostnameSplit[0], cancellationToken);

            if (addresses == null || addresses.Length < 1)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Unable to get IP address for host name {0} ({1}).", hostname, Id);
                }

                return false;
            }

            // Both bridge types are sized with the configuration's read and write area sizes.
            var mockBridge = new MockSocketBridge(addresses[0], hostPort, configuration.GetReadAreaSize(),
                configuration.GetWriteAreaSize());

            await mockBridge.StartAsync().ConfigureAwait(false);
            // The socket mock's status is not fed to DataBridgeStatus_OnNext, so losing a mock
            // connection triggers no automatic reconnect.
            dataBridge = mockBridge;
            return true;
        }

        IsMockAvailable = false;

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(hostname, cancellationToken);

            if (addresses == null || addresses.Length < 1)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Unable to get IP address for host name {0} ({1}).", hostname, Id);
                }

                return false;
            }

            var torrelioDataBridge = new TorrelioDataBridge(addresses.First(), configuration.GetReadAreaSize(),
                configuration.GetWriteAreaSize())
            {
                TransferProtocol = ProcessDataTransferProtocol.Udp,
                ReceiveFilterDivisor = 1
            };

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Starting TORRELIO bridge ({0}).", Id);
            }

            // Start runs on a worker thread and is raced against a task the token cancels. A
            // cancel therefore ends the wait even though Start itself keeps running.
            var startupTask = Task.Run(torrelioDataBridge.Start, cancellationToken);

            var awaitableTaskCompletionSource = new TaskCompletionSource<object>();

            cancellationToken.Register(() => awaitableTaskCompletionSource.TrySetCanceled());

            await Task.WhenAny(startupTask, awaitableTaskCompletionSource.Task);

            // Turns a cancel during startup into OperationCanceledException, which the exception
            // filter below lets through to ConnectAsync.
            cancellationToken.ThrowIfCancellationRequested();

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "TORRELIO bridge started, status: {0} ({1}).", torrelioDataBridge.Status, Id);
            }

            if (torrelioDataBridge.Status > DataBridgeStatus.Disconnected && torrelioDataBridge.Status < DataBridgeStatus.Error)
            {
                // The old status subscription goes first, so any status the old bridge emits while
                // being disposed is no longer handled.
                bridgeStatusSubscription?.Dispose();
                (dataBridge as IDisposable)?.Dispose();
                dataBridge = torrelioDataBridge;
                bridgeStatusSubscription =
                    torrelioDataBridge.StatusObservable.Subscribe(DataBridgeStatus_OnNext);
                return true;
            }

            // A bridge that did not reach a usable status is disposed, and the method returns
            // false.
            torrelioDataBridge.Dispose();
        }
        catch (Exception e) when (!(e is OperationCanceledException))
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Unable to connect to data bridge at address {0}. ({1})", hostname, Id);
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Exception: {0}.", e.Message);
            }
        }

        return false;
    }

    /// <summary>
    /// Watches the UDP bridge status. A drop from above Disconnected to Disconnected starts a
    /// thread-pool task, which runs Cleanup if the status is still Connected and then a new
    /// ConnectAsync; a connection-lost notification is also shown. The reconnect passes through the
    /// same enabled check, configuration read and user prompt as a manual connect.
    /// </summary>
    private void DataBridgeStatus_OnNext(DataBridgeStatus newStatus)
    {
        if (previousDataBridgeStatus > DataBridgeStatus.Disconnected && newStatus == DataBridgeStatus.Disconnected)
        {
            _ = Task.Run(async () =>
            {
                if (ConnectionStatus == ExternalServiceStatus.Connected)
                {
                    Cleanup();
                }

                await ConnectAsync();
            });

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Connection to TORRELIO bridge was lost, reconnecting failed ({0}).", Id);
            }

            _notificationService?.Notify(this, KeyPhrase.Machine_Notification_ConnectionLost_Title, KeyPhrase.Machine_Notification_ConnectionLost_Text);
        }

        // Updated after the check, so the comparison always uses the previous status.
        previousDataBridgeStatus = newStatus;
    }

    /// <summary>
    /// Checks only that MachineMetaData and SignalLayout exist; their contents are not inspected.
    /// </summary>
    public static bool IsMachineConfigurationValid(IMachineConfigurationCpc2 configuration)
    {
        if (configuration == null)
        {
            return false;
        }

        if (configuration.MachineMetaData == null)
        {
            return false;
        }

        if (configuration.SignalLayout == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false with a null configuration for an empty or missing path, for any read error, or
    /// when parsing fails.
    /// </summary>
    public static bool TryReadConfigurationFromFile(string configurationPath,
        out IMachineConfigurationCpc2 configuration, Cpc2Settings machineSettings = null)
    {
        try
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Reading machine configuration file from: {0}", configurationPath);
            }

            if (string.IsNullOrEmpty(configurationPath) || !File.Exists(configurationPath))
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Configuration file not found: {0}.", configurationPath);
                }

                configuration = null;
                return false;
            }

            return TryParseConfiguration(File.ReadAllText(configurationPath), out configuration);
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Unable to read configuration file {0}.", configurationPath);
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Exception: {0}.", e.Message);
            }
        }

        configuration = null;
        return false;
    }

    public SendDataInfo<LongIndexedValue<double>> Temperature { get; }
    public SendDataInfo<LongIndexedValue<double>> Load { get; }
    public SendDataInfo<LongIndexedValue<double>> Deflection { get; }
    public SendDataInfo<LongIndexedValue<double>> SurfaceFinish { get; }
    public SendDataInfo<LongIndexedValue<double>> Vibration { get; }

    public SendDataInfo<LongIndexedValue<double>> ToolLevelAngle  { get; }

    /// <summary>
    /// Writes the temperature to aux channel 1 as a whole number, so 23.6 gives 24. Math.Round uses
    /// banker's rounding by default, so 22.5 gives 22.
    /// </summary>
    private void SendTemperature(LongIndexedValue<double> value)
    {
        if (value == null)
        {
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "No temperature value to send on aux channel CPC2");
            }

            return;
        }

        var res = (int)Math.Round(value.Value, 0);
        cpcDataHandler?.SetAux(1, res);
    }

    /// <summary>
    /// Scales a fractional vibration value to percent, rounds it to one decimal and bounds it with
    /// SetBetween between 0 and 100. The int cast then drops the remaining decimal, so 45.6 becomes
    /// 45 before it goes to aux channel 2.
    /// </summary>
    private void SendVibrationAux(LongIndexedValue<double> value)
    {
        if (value == null)
        {
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "No vibration value to send on aux channel CPC2");
            }

            return;
        }

        const int cpc2Channel = 2;
        var vibration = (int)NumberOperations.SetBetween(Math.Round(value.Value * 100, 1), 0, 100);
        cpcDataHandler?.SetAux(cpc2Channel, vibration);
    }

    private void SendSurfaceFinishAux(LongIndexedValue<double> value)
    {
        if (value == null)
        {
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "No surface finish value to send on aux channel CPC2");
            }

            return;
        }

        _ = (int)NumberOperations.SetBetween(Math.Round(value.Value * 100, 1), 0, 100);
    }

    /// <summary>
    /// Load arrives as a fraction and goes to aux channel 0 as a whole percentage: 0.734 becomes
    /// 73.4 and then 73. No bounds are applied here.
    /// </summary>
    private void SendLoadAux(LongIndexedValue<double> value)
    {
        if (value == null)
        {
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "No load value to send on aux channel CPC2");
            }

            return;
        }

        const int cpc2Channel = 0;
        var res = (int)Math.Round(value.Value * 100, 0);
        cpcDataHandler?.SetAux(cpc2Channel, res);
    }

    public SendDataInfo<bool> ToolConnectedAndReady { get; }
    public SendDataInfo<bool> ToolInCut { get; }
    public SendDataInfo<bool> BatteryOk { get; }
    public SendDataInfo<bool> ToolChangeNeeded { get; }

    private void SendToolConnectedAndReadyStatus(bool value)
    {
    }

    /// <summary>
    /// Clears ShouldBeConnected and tears down synchronously, so the returned task is already
    /// complete.
    /// </summary>
    public Task DisconnectAsync()
    {
        ShouldBeConnected = false;
        Disconnect();

        return Task.CompletedTask;
    }

    /// <summary>
    /// The setter passes the value to the service functions through SetAllServiceEnabled, forces
    /// Disabled when false, and then notifies IsEnabledObservable, in that order. Setting true
    /// leaves ConnectionStatus as it is.
    /// </summary>
    public bool IsEnabled
    {
        get => _IsEnabled;
        private set
        {
            _IsEnabled = value;
            ((ICanSetServiceEnabled)this)?.SetAllServiceEnabled(IsEnabled);
            if (!IsEnabled)
            {
                ConnectionStatus = ExternalServiceStatus.Disabled;
            }

            isEnabledSubject.OnNext(value);
        }
    }

    public IObservable<bool> IsEnabledObservable => isEnabledSubject.AsObservable();

    /// <summary>
    /// If the service is already enabled this returns even when not connected. Otherwise enabling
    /// is followed by a full ConnectAsync.
    /// </summary>
    public async Task EnableAsync()
    {
        if (IsEnabled)
        {
            return;
        }

        IsEnabled = true;
        await ConnectAsync();
    }

    /// <summary>
    /// Disabled is set first, even when already disabled. The disconnect that follows moves through
    /// Disconnecting and Disconnected, and the IsEnabled setter sets Disabled again at the end.
    /// </summary>
    public async Task DisableAsync()
    {
        ConnectionStatus = ExternalServiceStatus.Disabled;
        if (!IsEnabled)
        {
            return;
        }

        await DisconnectAsync();
        IsEnabled = false;
    }

    public ReceiveAction<string> StartRecording { get; }
    public ReceiveAction<Unit> StopRecording { get; }
    public ReceiveFunction<Unit, bool> ReadyToMachine { get; }
    public ReceiveFunction<Unit, double?> GetBatteryLevel { get; }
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
    /// A read-only wrapper over the live list, so it reflects later additions and the clearing done
    /// by Cleanup.
    /// </summary>
    public IReadOnlyList<ReceiveDataStreamInfo> DataSources => dataSources.AsReadOnly();
    public IObservable<Unit> DataSourcesUpdated => dataSourcesUpdated;
    public IReadOnlyDictionary<int, SendDataInfo<double>> FeedOverrides => feedOverrides.AsReadOnly();
    public IReadOnlyDictionary<int, SendDataInfo<double>> SpeedOverrides => speedOverrides.AsReadOnly();

    public SendDataInfo<bool> OverridesEnabled { get; }

    public IObservable<Unit> SendControlUpdated => sendControlUpdated;
    public ReceiveAction<int?> CurrentToolIndex { get; }
    public SendEventFunction LoadOutsideOfLimit { get; }
    public SendEventFunction VibrationOutsideOfLimit { get; }
    public SendEventFunction DeflectionOutsideOfLimit { get; }
    public SendEventFunction TemperatureOutsideOfLimit { get; }
    public SendEventFunction SupplyVoltageLow { get; }
    public SendEventFunction SystemUnavailable { get; }
    public SendEventFunction ClearAlarms { get; }
    public ReceiveAction<bool?> SpindleRunning { get; }
    public ReceiveAction<bool?> FeedAxisRunning { get; }
    public ReceiveAction<bool?> RapidFeedActive { get; }
    public ReceiveAction<bool?> CutValid { get; }
    public ReceiveAction<bool?> ToolChangeActive { get; }
    public ReceiveAction<bool?> ReducedMonitoring { get; }
    public ReceiveAction<bool?> ProcessActive { get; }
    public ReceiveAction<bool?> ProgramRunning { get; private set; }

    /// <summary>
    /// Empty input, or any exception from CreateFromXml, yields false with a null configuration.
    /// </summary>
    public static bool TryParseConfiguration(string xml, out IMachineConfigurationCpc2 configuration)
    {
        if (string.IsNullOrEmpty(xml))
        {
            configuration = null;
            return false;
        }

        try
        {
            configuration = MachineConfigurationCpc2.CreateFromXml(xml);
            return true;
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Unable to parse machine configuration.");
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Exception: {0}.", e.Message);
            }
        }

        configuration = null;
        return false;
    }

    /// <summary>
    /// Waits, within a single 3 s window shared by all its loops, for the next packet arriving
    /// through DataReceived, then compares its machine and manufacturer IDs with the configuration.
    /// Each loop arms a new completion source and subscribes OnFirstDataReceived once. A mismatch
    /// loops again for a fresh packet; a match, the skip flag, a missing handler or the timeout
    /// ends the loop. The last result is returned, so a timeout after a mismatch returns the
    /// mismatch rather than NotReceived, and cancelling the caller's token throws.
    /// </summary>
    private async Task<MachinePacketValidationResult> TryValidateFirstPacketAsync(CancellationToken cancellationToken)
    {
        MachinePacketValidationResult result = MachinePacketValidationResult.NotReceived;
        using CancellationTokenSource cts = new(TimeSpan.FromMilliseconds(3000));

        try
        {
            var i = 1;
            while (!cts.IsCancellationRequested)
            {
                // Recreate TaskCompletionSource for every attempt so that we do not get a result for an old
                // attempt mistakenly or have to reset it.
                _firstDataValidated = new TaskCompletionSource<MachinePacketValidationResult?>();
                // Cleared so a packet from an earlier loop is not taken for this one.
                _firstData = null;

                if (cpcDataHandler == null)
                {
                    break;
                }

                // OnFirstDataReceived removes itself after the first event with data, so each loop
                // sees at most one packet.
                cpcDataHandler.DataReceived += OnFirstDataReceived;

                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Starting attempt {0} to wait for a valid data packet from machine interface ({1}).",
                        i++, Id);
                }

                // Both waits watch the same completion source: cancelTask ends with the caller's
                // token and timeoutTask with the 3 s window. WhenAny therefore returns on a
                // packet, a cancel or the timeout.
                Task<MachinePacketValidationResult?> cancelTask = _firstDataValidated.Task.WaitAsync(cancellationToken);
                Task<MachinePacketValidationResult?> timeoutTask = _firstDataValidated.Task.WaitAsync(cts.Token);

                await Task.WhenAny(cancelTask, timeoutTask);

                // On cancel or timeout the handler is detached, so a late packet cannot overwrite
                // _firstData.
                if (timeoutTask.IsCanceled || cancelTask.IsCanceled)
                {
                    if (cpcDataHandler != null)
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "incomingDataHandler was null when we tried to unsubscribe data received ({0}).", Id);
                        }
                        cpcDataHandler.DataReceived -= OnFirstDataReceived;
                    }

                    if (cancelTask.IsCanceled)
                    {
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Connection to machine was cancelled ({0}).", Id);
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        break;
                    }

                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Timeout waiting for data packet from machine ({0}).", Id);
                    }

                    break;
                }

                if (_firstData == null)
                {
                    result = MachinePacketValidationResult.NotReceived;
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Event for data received triggered, but data content was null ({0}).", Id);
                    }
                }
                else
                {
                    if (_skipFirstPacketValidation)
                    {
                        result = MachinePacketValidationResult.Valid;
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Machine data validation skipped as per request ({0}).", Id);
                        }

                        break;
                    }

                    // The machine ID is checked before the manufacturer ID, so a packet wrong in
                    // both reports InvalidMachineId.
                    if (_firstData.MachineId != machineConfiguration.MachineMetaData.MachineId)
                    {
                        result = MachinePacketValidationResult.InvalidMachineId;

                        if (Log.CheckLogLevel(LogLevel.Warning))
                        {
                            Log.Write(LogLevel.Warning,
                                "The machine ID from the machine ({0}) does not match the configuration file ({1}) ({2})",
                                _firstData.MachineId, machineConfiguration.MachineMetaData.MachineId, Id);
                        }
                    }
                    else if (_firstData.ManufacturerId != machineConfiguration.MachineMetaData.ManufacturerId)
                    {
                        result = MachinePacketValidationResult.InvalidManufacturerId;

                        if (Log.CheckLogLevel(LogLevel.Warning))
                        {
                            Log.Write(LogLevel.Warning,
                                "The manufacturer ID from the machine ({0}) does not match the configuration file ({1}) ({2})",
                                _firstData.ManufacturerId, machineConfiguration.MachineMetaData.ManufacturerId, Id);
                        }
                    }
                    else
                    {
                        result = MachinePacketValidationResult.Valid;
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Valid data packet received from {0:X}-{1:X} ({2}).",
                                _firstData.ManufacturerId, _firstData.MachineId, Id);
                        }

                        break;
                    }
                }
            }

            return result;
        }
        finally
        {
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Ignores events without data. Otherwise it unsubscribes first, stores the packet and only
    /// then completes the source, so the waiter finds _firstData set. The result is a null
    /// placeholder because the waiter reads _firstData rather than the task's value, and
    /// TrySetResult ignores a second completion.
    /// </summary>
    private void OnFirstDataReceived(object sender, Cpc2DataReceivedEventArgs e)
    {
        if (e.Data is not { } data)
        {
            return;
        }

        cpcDataHandler.DataReceived -= OnFirstDataReceived;

        _firstData = data;

        _firstDataValidated?.TrySetResult(default);
    }

    private void SetupKnownActionHandlers()
    {
    }

    /// <summary>
    /// Clears the battery-not-low flag on one channel. A missing channel falls back to the current
    /// tool's channel, or to 0 without a tool service. The call is refused with Disconnected before
    /// the connection completes, and with Failed for a channel outside the configured channel list.
    /// </summary>
    private Task<SendEventResult> SetBatteryStatusLow(int? channelIndex = default)
    {
        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            if (!channelIndex.HasValue)
            {
                Log.Write(LogLevel.Error, "MachineManagerCpc2.SetBatteryStatusLow - channelIndex NULL");
            }
            else
            {
                Log.Write(LogLevel.Debug, "MachineManagerCpc2.SetBatteryStatusLow - channelIndex {0}", channelIndex);
            }
        }

        if (ConnectionStatus < ExternalServiceStatus.Connected)
        {
            return Task.FromResult(SendEventResult.Disconnected);
        }

        if (!channelIndex.HasValue)
        {
            // Without a channel argument, the current tool's channel is used. For example, a tool
            // on channel 1 of a two-channel layout passes the range check below.
            channelIndex = currentToolService?.CurrentTool.ActiveCncChannel ?? 0;
        }

        // Valid channels run from 0 to the number of configured machine channels minus one, so
        // with two channels an index of 2 is rejected.
        if (channelIndex < 0 || channelIndex >= machineConfiguration.SignalLayout.MachineChannelConfigurations.Count)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, "Channel index {0} is out of range for sending LoadOutsideOfLimit event ({1}).", channelIndex, Id);

            }

            return Task.FromResult(SendEventResult.Failed);
        }

        cpcDataHandler.SetBatteryNotLow(channelIndex.Value, false);

        return Task.FromResult(SendEventResult.Success);
    }

    /// <summary>
    /// Raises an AlarmStopInterrupt alarm with the ChangeToughness code on the channel, using the
    /// same connection check, channel fallback and range check as SetBatteryStatusLow. Success
    /// means the alarm was handed to the handler, not that the machine confirmed it.
    /// </summary>
    private Task<SendEventResult> SendLoadOutsideOfLimitAsync(int? channelIndex = default)
    {
        if (ConnectionStatus < ExternalServiceStatus.Connected)
        {
            return Task.FromResult(SendEventResult.Disconnected);
        }

        if (!channelIndex.HasValue)
        {
            channelIndex = currentToolService?.CurrentTool.ActiveCncChannel ?? 0;
        }

        if (channelIndex < 0 || channelIndex >= machineConfiguration.SignalLayout.MachineChannelConfigurations.Count)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, "Channel index {0} is out of range for sending LoadOutsideOfLimit event ({1}).", channelIndex, Id);

            }

            return Task.FromResult(SendEventResult.Failed);
        }

        cpcDataHandler.SendAlarm(
            channelIndex.Value,
            ToMachineChannelStatus.AlarmStopInterrupt, (ushort)Cpc2Alarm.ChangeToughness);

        return Task.FromResult(SendEventResult.Success);
    }

    /// <summary>
    /// Builds the predicate given to ActionReceived. Bounds are inclusive, and 0 passes even below
    /// min when isZeroValid is set: with min 3, 0 passes but 2 does not.
    /// </summary>
    private static Func<int, bool> IsValueInRange(int min, int max, bool isZeroValid = false)
    {
        return (value) => (isZeroValid && value == 0) || (value >= min && value <= max);
    }

    /// <summary>
    /// Converts the raw value to millimetres before the inclusive check. With no known length unit
    /// the conversion gives NaN, every comparison with NaN is false, and only 0 with isZeroValid
    /// can pass.
    /// </summary>
    private Func<int, bool> IsDeflectionInRange(double min, double max, bool isZeroValid = false)
    {
        return (value) => (isZeroValid && value == 0)
                          || (EnsureDeflectionInMillimeter(value) >= min && EnsureDeflectionInMillimeter(value) <= max);
    }

    /// <summary>
    /// Same scheme in °C. With bounds 10 and 70, a Fahrenheit 50 becomes 10 °C and passes, while 49
    /// becomes about 9.4 °C and fails; an unknown unit gives NaN and fails.
    /// </summary>
    private Func<int, bool> IsTemperatureInRange(int min, int max, bool isZeroValid = false)
    {
        return (value) => (isZeroValid && value == 0)
                          || (EnsureCelsius(value) >= min && EnsureCelsius(value) <= max);
    }

    /// <summary>
    /// The divisors read mm values as thousandths of a millimetre and inch values as
    /// hundred-thousandths of an inch. So 2540 gives 2.54 mm, and 10000 gives 25.4 × 10000 / 100000
    /// = 2.54 mm as well.
    /// </summary>
    private double EnsureDeflectionInMillimeter(int actionValue) => (LengthUnit?)machineConfiguration?.MachineMetaData.LengthUnit switch
    {
        LengthUnit.mm => actionValue / 1000d,
        LengthUnit.inch => 25.4 * actionValue / 100000d,
        _ => double.NaN
    };

    /// <summary>
    /// Celsius passes through unchanged. Fahrenheit uses (F − 32) × 5 in integers and then divides
    /// by 9 as double, so 212 gives 900 / 9 = 100. Other units give NaN.
    /// </summary>
    private double EnsureCelsius(int actionValue) => (TemperatureUnit?)machineConfiguration?.MachineMetaData.TemperatureUnit switch
    {
        TemperatureUnit.Celsius => actionValue,
        TemperatureUnit.Fahrenheit => (actionValue - 32) * 5 / 9d,
        _ => double.NaN
    };

    /// <summary>
    /// Cancels and drops the connect token source so a running ConnectAsync stops at its next
    /// cancellable wait, then runs Cleanup. The status goes Disconnecting, Disconnected from
    /// Cleanup, then Disconnected again.
    /// </summary>
    private void Disconnect()
    {
        if (_isDisconnecting)
        {
            return;
        }

        ConnectionStatus = ExternalServiceStatus.Disconnecting;
        _isDisconnecting = true;
        connectCancellationTokenSource?.Cancel();
        connectCancellationTokenSource?.Dispose();
        connectCancellationTokenSource = null;

        Cleanup();

        ConnectionStatus = ExternalServiceStatus.Disconnected;
        _isDisconnecting = false;
    }

    /// <summary>
    /// Releases the connection state with the handler first, then the bridge status subscription,
    /// the bridge, the configuration and the receive streams. Each field is nulled so later calls
    /// skip it, and the stream list is cleared before subscribers are told through
    /// dataSourcesUpdated.
    /// </summary>
    private void Cleanup()
    {
        cpcDataHandler?.Dispose();
        cpcDataHandler = null;
        
        bridgeStatusSubscription?.Dispose();
        bridgeStatusSubscription = null;

        (dataBridge as IDisposable)?.Dispose();
        dataBridge = null;

        (machineConfiguration as IDisposable)?.Dispose();
        machineConfiguration = null;

        foreach (var connectionPart in dataSources)
        {
            ((IDisposable)connectionPart)?.Dispose();
        }

        dataSources.Clear();

        dataSourcesUpdated.OnNext(Unit.Default);

        ConnectionStatus = ExternalServiceStatus.Disconnected;
    }
}
