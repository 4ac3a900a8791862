/*
 * Manages one connection to a CPC1 machine interface. It reads the service's settings and XML
 * machine configuration, then connects to a data bridge: an in-process MockDataBridge for
 * "mock.local", a MockSocketBridge for host:port, or a TorrelioDataBridge over UDP otherwise. It
 * waits for a first packet and checks its machine and manufacturer ids, then exposes actions, axis
 * and feed streams and metadata through reactive sources. ConnectAsync drives this under a
 * one-slot semaphore and a cancellation source that Disconnect cancels, while Cleanup and
 * ResetMetadataSources undo it. Incoming machine actions pass through ActionHandler to the
 * ReceiveAction objects built in the constructor; outgoing actions and events go through
 * SendActionAsync, sensor values go out on aux channels via SetAux, and a lost bridge link starts
 * a background reconnect.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32.SafeHandles;
using MQTTnet.Formatter;
using Nito.AsyncEx;
using NuGet.Versioning;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.MachineInformation;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;
using static Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration.KnownActions;
using Eldatix.Mitedor.BrameNia.Licensing;
using Eldatix.Mitedor.BrameNia.Licensing.V2;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Mock;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration
{
    /// <summary>
    /// Each instance stands for one entry in ExternalConnectivitySettings.ServiceConfigs, looked up
    /// by the string form of Id. All the interfaces listed here are served from the same connection
    /// state held in the fields below.
    /// </summary>
    public class MachineManagerCpc1 : IMachineManagerCpc1, IDisposable, ISendAction, ISendEvent, ICanSetServiceEnabled, IReceiveAction, ISendDataStream, IReceiveDataStream, IReceiveToolIndex, ISendStatus, ISetAux, IReceiveMachineInformation, IExternalService, IMockConnectivity
    {
        /// <summary>
        /// Parsed into ServiceType and written into migrated ServiceConfig entries, so existing
        /// settings match this class only while this value stays the same.
        /// </summary>
        public const string ServiceTypeGuidString = "c477384a-7fd2-456f-ab0e-dd0ed3827b73";
        private readonly ILicenseService licenseService;
        private readonly ISettingsManager settingsManager;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Created in ConnectAsync once a bridge is up and cleared by Cleanup, so it is null
        /// whenever no connection attempt has got that far.
        /// </summary>
        private IMachine _machine;
        /// <summary>
        /// Assigned at the start of each connection attempt and cleared by Disconnect and Cleanup;
        /// SendActionWithoutReconnectAsync throws while it is null.
        /// </summary>
        private IMachineConfiguration _machineConfiguration;
        /// <summary>
        /// The bridge chosen by TryConnectToDataBridgeAsync; its concrete type decides what
        /// MockDataBridge, IsMockAvailable and IsMockRunning report.
        /// </summary>
        private IDataBridge _dataBridge;
        /// <summary>
        /// Holds the packet captured by Machine_FirstDataReceived; TryValidateFirstPacketAsync
        /// clears it before each wait and reads it after the event fires.
        /// </summary>
        private FromMachineData _firstData = null;
        /// <summary>
        /// Guards Disconnect so that any call reaching it while a teardown is running returns at
        /// once.
        /// </summary>
        private bool _isDisconnecting;
        /// <summary>
        /// Kept for the manager's whole life, so validators and receive subscriptions set up in the
        /// constructor survive disconnects. It holds the value validators and the per-action
        /// license switches, and reads license state through the callback given at construction.
        /// </summary>
        private readonly ActionHandler _ActionHandler;
        /// <summary>
        /// Subscriptions made by SubscribePredefinedActions; replaced on each successful connect
        /// and disposed by UnsubscribePredefinedActions.
        /// </summary>
        private CompositeDisposable _PredefinedActionHandlerSubscriptions;
        private readonly CompositeDisposable _cleanup = new CompositeDisposable();
        /// <summary>
        /// Set by Machine_FirstDataReceived and reset at the start of each wait in
        /// TryValidateFirstPacketAsync.
        /// </summary>
        private readonly AsyncManualResetEvent _firstDataReceivedResetEvent = new AsyncManualResetEvent();
        /// <summary>
        /// Subscription of DataBridgeStatus_OnNext to the TorrelioDataBridge status stream;
        /// disposed before a bridge is replaced and in Cleanup.
        /// </summary>
        private IDisposable _BridgeStatusSubscription;
        /// <summary>
        /// One-slot gate so that only one ConnectAsync runs the connection sequence at a time; the
        /// paths after the wait release it explicitly before returning or rethrowing.
        /// </summary>
        private readonly SemaphoreSlim connectSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Shared between ConnectAsync and Disconnect. Disconnect cancels, disposes and nulls it,
        /// which aborts any pending wait of a running connect; ConnectAsync recreates it when it is
        /// missing or cancelled.
        /// </summary>
        private CancellationTokenSource connectCancellationTokenSource;

        /// <summary>
        /// Last status seen from the bridge, compared with the next one so a drop to Disconnected
        /// can be detected.
        /// </summary>
        private DataBridgeStatus _PreviousDataBridgeStatus;

        /// <summary>
        /// Set true by the mock branch and false by the TorrelioDataBridge branch of
        /// TryConnectToDataBridgeAsync; while true, the first packet is accepted without comparing
        /// ids.
        /// </summary>
        private bool _skipFirstPacketValidation;

        /// <summary>
        /// Channel used to send actions and to filter incoming ones. While it is null, sending is
        /// refused and every incoming action except AxesOutputMode is dropped.
        /// </summary>
        private readonly DataSource
            <int?>
            _ActionChannelIndexSource = new DataSource<int?>(null);

        /// <summary>
        /// These metadata sources start empty (null or empty string), are filled by
        /// UpdateMetadataSources from the first accepted packet, and are set back to null by
        /// ResetMetadataSources on disconnect.
        /// </summary>
        private readonly DataSource<uint?>
            _IdSource = new DataSource<uint?>(null);

        private readonly DataSource<int?>
            _PlcInterfaceVersionMajorSource = new DataSource<int?>(null);

        private readonly DataSource<int?>
            _PlcInterfaceVersionMinorSource = new DataSource<int?>(null);

        private readonly DataSource<string>
            _ManufacturerSource = new DataSource<string>(string.Empty);

        private readonly DataSource<string>
            _LicenseRequestKeySource = new DataSource<string>(string.Empty);

        /// <summary>
        /// Backing store for Status. It starts as Unavailable and drives ReadyToReceiveSource
        /// through the subscription made in the constructor.
        /// </summary>
        private readonly DataSource<MachineStatus>
            _StatusSource = new DataSource<MachineStatus>(MachineStatus.Unavailable);

        /// <summary>
        /// Active tool index reported by the machine through the ActiveToolId action;
        /// CurrentToolIndex replays its current value to new subscribers.
        /// </summary>
        private readonly DataSource<int?>
            _CurrentToolIndex = new DataSource<int?>(null);

        private readonly DataSource<string>
            _ModelNumberSource = new DataSource<string>(string.Empty);

        private readonly DataSource<string>
            _HostNameSource = new DataSource<string>(string.Empty);

        /// <summary>
        /// Starts true, so a fresh manager treats actions as unlicensed until CheckLicenseAsync
        /// finds the feature. CheckLicenseAsync leaves it unchanged when the license response is
        /// missing or unusable.
        /// </summary>
        private bool _IsMachineLicenseInvalid = true;

        /// <summary>
        /// Token handed to ActionHandler with each incoming action. It is cancelled and replaced on
        /// machine reset and on Disconnect, so handlers still running for the old state see
        /// cancellation.
        /// </summary>
        private CancellationTokenSource _MachineResetSource = new CancellationTokenSource();

        /// <summary>
        /// Feeds the ReadyToMachine function. ReadyToMachineOnNextAsync pushes one entry per
        /// ReadyForCuttingCheck request, again and again until a consumer answers true.
        /// </summary>
        private readonly DataSource<ReceiveActionData<Unit, bool>> readyToMachineDataSource = new DataSource<ReceiveActionData<Unit, bool>>();
        /// <summary>
        /// True while Status is Connected and false for every other status, including
        /// InvalidLicense.
        /// </summary>
        private readonly DataSource<bool> _ReadyToReceiveSource = new DataSource<bool>();
        /// <summary>
        /// Receive streams rebuilt from the machine model on each connection attempt and disposed
        /// on rebuild and in Cleanup; DataSources exposes them read-only.
        /// </summary>
        private readonly List<ReceiveDataStreamInfo> dataSources = new List<ReceiveDataStreamInfo>();
        /// <summary>
        /// Tells consumers to re-read DataSources after a rebuild or clean-up.
        /// </summary>
        private readonly Subject<Unit> dataSourcesUpdated = new Subject<Unit>();
        /// <summary>
        /// Publishes every assignment of IsEnabled, including ones that do not change the value.
        /// </summary>
        private readonly Subject<bool> isEnabledSubject = new Subject<bool>();

        public MachineManagerCpc1(ISettingsManager settingsManager, INotificationService notificationService, IServiceProvider serviceProvider, ILicenseService licenseService, Guid id = default)
        {
            // Store the unique identifier for this instance.
            Id = id == Guid.Empty ? Guid.NewGuid() : id;

            // Log calls are wrapped in CheckLogLevel throughout, so their format arguments are
            // only built when that level is active.
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Created an instance of {0} with id {1}", nameof(MachineManagerCpc1), Id);
            }

            this.settingsManager = settingsManager;
            _notificationService = notificationService;
            this.licenseService = licenseService;

            // Without a service provider Logger stays null, and every Logger call in this class is
            // skipped through the null-conditional operator.
            if (serviceProvider != null)
            {
                // Prefers a logger registered as a keyed service under this manager's Id;
                // otherwise builds a MachineEventLogger, passing the Id as an extra constructor
                // argument.
                if (serviceProvider.GetKeyedService<IMachineEventLogger>(Id) is IMachineEventLogger logger)
                {
                    Logger = logger;
                }
                else
                {
                    Logger = ActivatorUtilities.CreateInstance<MachineEventLogger>(serviceProvider, new object[] { Id });
                }
            }

            // The callback is evaluated each time it is called, so the handler sees license
            // changes made later by CheckLicenseAsync without being re-created.
            _ActionHandler = new ActionHandler(() => IsMachineLicenseInvalid);

            // Connected maps to true; every other status, including InvalidLicense, reports not
            // ready to receive.
            StatusSource.Subscribe((MachineStatus s) =>
            {
                _ReadyToReceiveSource.AddData(s == MachineStatus.Connected);
            });
            // When no entry exists for this Id, a default ServiceConfig is built only to read
            // defaults from; it is not added to the settings.
            ExternalConnectivitySettings externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

            if (!externalConnectivitySettings.ServiceConfigs.TryGetValue(Id.ToString(), out var serviceConfig))
            {
                serviceConfig = new ServiceConfig
                {
                    ServiceId = Id,
                    ServiceType = ServiceType
                };
            }

            // Creates the dictionary on the config object when it is missing, so the lookups below
            // never see null.
            var enabledFunctions = serviceConfig.EnabledFunctions ??= new Dictionary<string, bool>();

            #region External functions
            // Event and action functions default to enabled when the settings have no entry for
            // their name. The key is the property name taken through nameof, so renaming a
            // property changes its settings key.
            LoadOutsideOfLimit = new SendEventFunction(true, nameof(LoadOutsideOfLimit), SendLoadOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(LoadOutsideOfLimit), true));
            DeflectionOutsideOfLimit = new SendEventFunction(true, nameof(DeflectionOutsideOfLimit), SendDeflectionOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(DeflectionOutsideOfLimit), true));
            VibrationOutsideOfLimit = new SendEventFunction(true, nameof(VibrationOutsideOfLimit), SendVibrationOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(VibrationOutsideOfLimit), true));
            TemperatureOutsideOfLimit = new SendEventFunction(true, nameof(TemperatureOutsideOfLimit), SendTemperatureOutsideOfLimitAsync, enabledFunctions.GetValueOrDefault(nameof(TemperatureOutsideOfLimit), true));
            SupplyVoltageLow = new SendEventFunction(true, nameof(SupplyVoltageLow), SendSupplyVoltageLowAsync, enabledFunctions.GetValueOrDefault(nameof(SupplyVoltageLow), true));
            SystemUnavailable = new SendEventFunction(true, nameof(SystemUnavailable), SendSystemUnavailableAsync, enabledFunctions.GetValueOrDefault(nameof(SystemUnavailable), true));

            // These receive actions start without a source (null) and get their observable later,
            // in SetupKnownActionHandlers.
            StartRecording = new ReceiveAction<string>(true, nameof(StartRecording), null, enabledFunctions.GetValueOrDefault(nameof(StartRecording), true));
            StopRecording = new ReceiveAction<Unit>(true, nameof(StopRecording), null, enabledFunctions.GetValueOrDefault(nameof(StopRecording), true));
            ReadyToMachine = new ReceiveFunction<Unit, bool>(true, nameof(ReadyToMachine), null, enabledFunctions.GetValueOrDefault(nameof(ReadyToMachine), true));
            SetLoadLimit = new ReceiveAction<double?>(true, nameof(SetLoadLimit), null, enabledFunctions.GetValueOrDefault(nameof(SetLoadLimit), true));
            SetDeflectionLimit = new ReceiveAction<double?>(true, nameof(SetDeflectionLimit), null, enabledFunctions.GetValueOrDefault(nameof(SetDeflectionLimit), true));
            SetVibrationLimit = new ReceiveAction<double?>(true, nameof(SetVibrationLimit), null, enabledFunctions.GetValueOrDefault(nameof(SetVibrationLimit), true));
            SetTemperatureLimit = new ReceiveAction<double?>(true, nameof(SetTemperatureLimit), null, enabledFunctions.GetValueOrDefault(nameof(SetTemperatureLimit), true));
            SetInCutSensitivity = new ReceiveAction<double?>(true, nameof(SetInCutSensitivity), null, enabledFunctions.GetValueOrDefault(nameof(SetInCutSensitivity), true));
            ResetLoadOffset = new ReceiveAction<Unit>(true, nameof(ResetLoadOffset), null, enabledFunctions.GetValueOrDefault(nameof(ResetLoadOffset), true));
            MachineReset = new ReceiveAction<Unit>(true, nameof(MachineReset), null, enabledFunctions.GetValueOrDefault(nameof(MachineReset), true));

            // StartWith pushes the current value first, so a new subscriber gets the last known
            // tool index at once and then every later change. Each value is tagged with the
            // channel index current at that moment.
            CurrentToolIndex = new ReceiveAction<int?>(
                true,
                nameof(CurrentToolIndex),
                _CurrentToolIndex.StartWith(_CurrentToolIndex.Output).Select((int? mr) => new ReceiveActionData<int?>(mr, ActionChannelIndex, null)),
                enabledFunctions.GetValueOrDefault(nameof(CurrentToolIndex), true));

            // Assigning IsEnabled runs its setter, which also switches all functions on or off and
            // may set ConnectionStatus to Disabled.
            this.IsEnabled = serviceConfig.IsEnabled ?? true;

            // Takes the channel index from the service-specific settings when they are present;
            // ConnectAsync sets it again from the same settings on each connect.
            if (serviceConfig.SpecificConfig is MachineManagerCpc1Settings machineConfigManagerCpc1Settings)
            {
                ActionChannelIndex = machineConfigManagerCpc1Settings.ActionChannelIndex;
            }

            enabledFunctions = serviceConfig.EnabledFunctions ??= new Dictionary<string, bool>();

            // Minimum update intervals per stream name; a name without an entry gets TimeSpan.Zero
            // passed as its minimum period.
            var sendDataMinimumPeriodBetweenUpdates = serviceConfig.SendDataMinimumPeriodBetweenUpdates ??= new Dictionary<string, TimeSpan>();

            // Unlike the functions above, the aux data streams use GetValueOrDefault without a
            // fallback, so they start disabled unless the settings enable them. ConnectAsync later
            // sets all five from the aux configuration of the machine.
            Temperature = new SendDataInfo<LongIndexedValue<double>>(
                true,
                nameof(Temperature),
                SendTemperatureAux,
                enabledFunctions.GetValueOrDefault(nameof(Temperature)),
                new LongIndexedValue<double>(),
                ExternalFunctionClassification.SendDataStream,
                sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(Temperature), TimeSpan.Zero));

            Load = new SendDataInfo<LongIndexedValue<double>>(
                true,
                nameof(Load),
                SendLoadAux,
                enabledFunctions.GetValueOrDefault(nameof(Load)),
                new LongIndexedValue<double>(),
                ExternalFunctionClassification.SendDataStream,
                sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(Load), TimeSpan.Zero));

            SurfaceFinish = new SendDataInfo<LongIndexedValue<double>>(
                true,
                nameof(SurfaceFinish),
                SendSurfaceFinishAux,
                enabledFunctions.GetValueOrDefault(nameof(SurfaceFinish)),
                new LongIndexedValue<double>(),
                ExternalFunctionClassification.SendDataStream,
                sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(SurfaceFinish), TimeSpan.Zero));

            Vibration = new SendDataInfo<LongIndexedValue<double>>(
                true,
                nameof(Vibration),
                SendVibrationAux,
                enabledFunctions.GetValueOrDefault(nameof(Vibration)),
                new LongIndexedValue<double>(),
                ExternalFunctionClassification.SendDataStream,
                sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(Vibration), TimeSpan.Zero));

            // ToolConnectedAndReady is classified as Send rather than SendDataStream and is given
            // no minimum period.
            ToolConnectedAndReady = new SendDataInfo<bool>(
                true,
                nameof(ToolConnectedAndReady),
                SendToolConnectedAndReadyStatus,
                enabledFunctions.GetValueOrDefault(nameof(ToolConnectedAndReady)),
                false,
                ExternalFunctionClassification.Send,
                null);

            #endregion

            #region Metadata functions

            // MachineName, SerialNumber and AxesInformation are created with false as the first
            // argument and no source, while the other metadata actions get observables built from
            // the metadata sources.
            MachineName = new ReceiveAction<string>(
                false,
                nameof(MachineName),
                null,
                enabledFunctions.GetValueOrDefault(nameof(MachineName), true));

            // Each metadata value is wrapped with the current channel index, and the index from
            // WithIndex is turned into the timestamp through DateTime.FromBinary.
            ManufacturerName = new ReceiveAction<string>(
                true,
                nameof(ManufacturerName),
                ManufacturerSource.WithIndex().Select((LongIndexedValue<string> m) => new ReceiveActionData<string>(m.Value, ActionChannelIndex, DateTime.FromBinary(m.Index))),
                enabledFunctions.GetValueOrDefault(nameof(ManufacturerName), true));

            ModelName = new ReceiveAction<string>(
                true,
                nameof(ModelName),
                ModelNumberSource.WithIndex().Select((LongIndexedValue<string> mn) => new ReceiveActionData<string>(mn.Value, ActionChannelIndex, DateTime.FromBinary(mn.Index))),
                enabledFunctions.GetValueOrDefault(nameof(ModelName), true));

            SerialNumber = new ReceiveAction<string>(
                false,
                nameof(SerialNumber),
                null,
                enabledFunctions.GetValueOrDefault(nameof(SerialNumber), true));

            LicenseRequestKey = new ReceiveAction<string>(
                true,
                nameof(LicenseRequestKey),
                LicenseRequestKeySource.WithIndex().Select((LongIndexedValue<string> mr) => new ReceiveActionData<string>(mr.Value, ActionChannelIndex, DateTime.FromBinary(mr.Index))),
                enabledFunctions.GetValueOrDefault(nameof(LicenseRequestKey), true));

            AxesInformation = new ReceiveAction<IReadOnlyList<MachineAxisInfo>>(
                false,
                nameof(AxesInformation),
                null,
                enabledFunctions.GetValueOrDefault(nameof(AxesInformation), true));
            #endregion

            // Initializing the machine manager (subscribes to different client backend events).
            InitializeMachineManager();
        }

        /// <summary>
        /// Initializes the machine manager.
        /// </summary>
        private void InitializeMachineManager()
        {
            // Check if this instance manager is already connecting or connected.
            if (Status >= MachineStatus.Connecting)
            {
                // Do nothing if its already connected.
                return;
            }

            // Validators are registered before the known-action subscriptions. Both live on the
            // long-lived ActionHandler, so they remain after later disconnects and reconnects.
            SetupActionValueValidators();
            SetupKnownActionHandlers();
        }

        #region Event handling

        /// <summary>
        /// Returns the underlying CPC1 machine
        /// </summary>
        /// <returns></returns>
        public IMachine GetMachine()
        {
            // Null while no connection attempt has created a machine.
            return _machine;
        }

        /// <summary>
        /// Stays null when no service provider was given.
        /// </summary>
        public IMachineEventLogger Logger { get; private set; }

        #endregion

        #region IMachineManagerCpc1 implementation

        /// <inheritdoc/>
        public int? ActionChannelIndex
        {
            get => _ActionChannelIndexSource.Output;
            // Setting the property pushes the value into the source, so observers of
            // ActionChannelIndexSource see it.
            set => _ActionChannelIndexSource.AddData(value);
        }

        /// <inheritdoc/>
        public ISingleDataSource<int?> ActionChannelIndexSource => _ActionChannelIndexSource;

        /// <inheritdoc/>
        public ISingleDataSource<uint?> IdSource => _IdSource;

        /// <inheritdoc/>
        public ISingleDataSource<int?> PlcInterfaceVersionMajorSource => _PlcInterfaceVersionMajorSource;

        /// <inheritdoc/>
        public ISingleDataSource<int?> PlcInterfaceVersionMinorSource => _PlcInterfaceVersionMinorSource;

        /// <inheritdoc/>
        public ISingleDataSource<string> ManufacturerSource => _ManufacturerSource;

        /// <inheritdoc/>
        public ISingleDataSource<string> LicenseRequestKeySource => _LicenseRequestKeySource;

        /// <inheritdoc/>
        public MachineStatus Status
        {
            // Status is held in a data source so that StatusSource observers, including the
            // ReadyToReceive subscription, see each change.
            get => _StatusSource.Output;
            private set => _StatusSource.AddData(value);
        }

        /// <inheritdoc/>
        public ISingleDataSource<MachineStatus> StatusSource => _StatusSource;

        /// <inheritdoc/>
        public ReceiveAction<int?> CurrentToolIndex { get; }

        /// <inheritdoc/>
        public ISingleDataSource<string> ModelNumberSource => _ModelNumberSource;

        /// <inheritdoc/>
        public ISingleDataSource<string> HostNameSource => _HostNameSource;

        /// <inheritdoc/>
        public bool IsMachineLicenseInvalid
        {
            get => _IsMachineLicenseInvalid;
            set
            {
                // Only a real change triggers UpdateStatusFromLicense, and that changes Status
                // only once the connection is past Connecting.
                if (value != _IsMachineLicenseInvalid)
                {
                    _IsMachineLicenseInvalid = value;
                    UpdateStatusFromLicense();
                }
            }
        }

        /// <inheritdoc/>
        public MachineModel Model { get; private set; }

        public MockDataBridge MockDataBridge
        {
            get
            {
                // Returns null for any bridge other than the in-process mock, and when no bridge
                // exists.
                if (_dataBridge is MockDataBridge mockDataBridge)
                {
                    return mockDataBridge;
                }

                return null;
            }
        }

        /// <summary>
        /// These fall back to empty values while no configuration is loaded, which is the case
        /// after Disconnect or Cleanup.
        /// </summary>
        public string ConfigurationManufacturerName => _machineConfiguration?.MachineData?.ManufacturerName ?? string.Empty;
        public string ConfigurationModelNumber => _machineConfiguration?.MachineData?.ModelNumber ?? string.Empty;
        /// <summary>
        /// Lists the indices of the configured acknowledged action channels.
        /// </summary>
        public IEnumerable<int> ConfigurationAvailableChannels => _machineConfiguration?.SignalLayout?.ToMachineAcknowledgedActionConfigurations?.Select(c => c.Index) ?? [];

        /// <summary>
        /// Connects to the machine.
        /// </summary>
        public async Task ConnectAsync()
        {
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Starting connecting machine on instance {0}", Id);
            }

            // A disabled service reports Disabled and returns without touching Status or the
            // semaphore.
            if (!IsEnabled)
            {
                ConnectionStatus = ExternalServiceStatus.Disabled;
                return;
            }

            // Recorded before any checks, so it stays true even when the attempt fails; only
            // DisconnectAsync clears it.
            ShouldBeConnected = true;

            MachineManagerCpc1Settings machineConfigManagerCpc1Settings = null;
            IMachineConfiguration machineConfig = null;
            ServiceConfig serviceConfig = null;
            // Settings are read afresh on each connect, so edits made since the last connection
            // take effect here.
            ExternalConnectivitySettings externalConnectivitySettings = settingsManager?.GetSettings<ExternalConnectivitySettings>();
            if (externalConnectivitySettings != null
                && externalConnectivitySettings.ServiceConfigs.TryGetValue(Id.ToString(), out serviceConfig)
                && serviceConfig.SpecificConfig is MachineManagerCpc1Settings machineConfigSettings)
            {
                machineConfigManagerCpc1Settings = machineConfigSettings;

                // Get the configuration.
                if (TryReadConfigurationFromFile(machineConfigManagerCpc1Settings.ConfigurationXmlFilePath, out machineConfig, machineConfigManagerCpc1Settings))
                {
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "Configuration read from file {0}", machineConfigManagerCpc1Settings.ConfigurationXmlFilePath);
                    }
                }
                else
                {
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "Configuration could not be read from file {0}", machineConfigManagerCpc1Settings.ConfigurationXmlFilePath);
                    }
                }
            }

            // Check if we have valid configuration.
            if (machineConfigManagerCpc1Settings == null ||
                string.IsNullOrEmpty(machineConfigManagerCpc1Settings.HostName) ||
                machineConfig == null ||
                !IsMachineConfigurationValid(machineConfig) ||
                !MachineModel.TryCreateFromConfiguration(machineConfig, out MachineModel machineModel))
            {
                // A missing settings object, an empty host name, an unreadable or incomplete
                // configuration, or one that MachineModel cannot be built from ends here with
                // InvalidConfiguration and no retry. The semaphore has not been taken yet, so
                // nothing needs releasing.
                Status = MachineStatus.InvalidConfiguration;
                ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
                _notificationService?.Notify(
                                this,
                                KeyPhrase.Machine_Notification_InvalidConfiguration_Title,
                                KeyPhrase.Machine_Notification_InvalidConfiguration_Text);
                // We cannot connect - no configuration.
                return;
            }

            // Refreshes the channel index from settings, so a changed channel applies to this
            // connection.
            ActionChannelIndex = machineConfigManagerCpc1Settings.ActionChannelIndex;

            // Aux streams are usable only when the configuration defines at least one to-machine
            // aux channel. For example, a configuration with zero aux entries disables all five
            // send streams, whatever the saved settings say.
            var mockAvailable = (machineConfig.SignalLayout?.ToMachineAuxConfigurations?.Count ?? 0) > 0;

            if (mockAvailable)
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

            // If no effective cancellation token source exists, or current one has already been cancelled
            // (shouldn't happen but to be safe) create a new one.
            if (connectCancellationTokenSource == null || connectCancellationTokenSource.IsCancellationRequested)
            {
                connectCancellationTokenSource = new CancellationTokenSource();
            }

            // Captured before waiting, so a Disconnect during the wait cancels WaitAsync.
            // WaitAsync then throws OperationCanceledException before the try block, and no
            // release happens because nothing was acquired.
            var cancellationToken = connectCancellationTokenSource.Token;

            // Waiting on the connect semaphore to avoid multiple connections.
            await connectSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {

            // If the client connect has been cancelled - stop here!
            // Another check to if the connection has been established in another thread.
            if (cancellationToken.IsCancellationRequested || ConnectionStatus == ExternalServiceStatus.Connected)
            {
                // This exit bypasses the release at the end of the method, so it releases here.
                connectSemaphore.Release();
                return;
            }
            else
            {
                // Disconnect existing connection just to make sure.
                Disconnect();

                // Continue this connect with a token source that is still active.
                connectCancellationTokenSource ??= new CancellationTokenSource();
                // When Disconnect tears down a connection it cancels, disposes and nulls the
                // shared source, so the token captured earlier may already be cancelled.
                // Re-reading the token from the recreated source keeps this attempt alive.
                cancellationToken = connectCancellationTokenSource.Token;
            }

            // Maximum 6 attempts should be done.
            var maxAttempts = 6;

            // Whether a new round of connection attempts should be made.
            var retryConnecting = true;

            // Each round makes up to six attempts. A new round starts only when a round ends below
            // Connecting and the user agrees to retry.
            while (retryConnecting)
            {
                // Execute the connection process.
                for (var connectingAttempt = 0; connectingAttempt < maxAttempts; connectingAttempt++)
                {
                    // Create a new semaphore for this connection, this semaphore will be used to wait until the data bridge is operational.
                    using (var operationalSemaphore = new SemaphoreSlim(0))
                    {
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                            Log.Write(LogLevel.Verbose, "Connecting machine ({2}). Attempt: {0}/{1}", connectingAttempt + 1, maxAttempts, Id);
                        }

                        // Setting the status to connecting.
                        Status = MachineStatus.Connecting;
                        // ConnectionStatus mirrors the machine status for external observers; both
                        // go to Connecting at the start of every attempt.
                        ConnectionStatus = ExternalServiceStatus.Connecting;

                        // Stored before the bridge is created because TryValidateFirstPacketAsync
                        // and UpdateMetadataSources read ids and the model number from it.
                        _machineConfiguration = machineConfig; // Save the configuration for later use.

                        // Connect to the data bridge - and exit the connection loop on false (if task was cancelled).
                        try
                        {
                            // A false result, or a bridge left unset, counts as a failed attempt
                            // and moves on to the next one; only cancellation stops the whole
                            // loop.
                            if (!await TryConnectToDataBridgeAsync(machineConfigManagerCpc1Settings.HostName, machineConfig, cancellationToken) || _dataBridge == null)
                            {
                                // Invalid data bridge, see if we can ask the user for another action or just switch to invalid data bridge.
                                Status = MachineStatus.NotResponding;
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
                            // Cancellation marks the machine Disconnected and stops both the
                            // remaining attempts and any further rounds.
                            Status = MachineStatus.Disconnected;
                            retryConnecting = false;
                            // Exit the connection loop!
                            break;
                        }

                        // Subscribe to data bridge status events - wait until its operational so we know data is flowing.
                        var subscription = _dataBridge.StatusObservable.Subscribe((newStatus) =>
                        {
                            // Releasing here wakes the wait further down as soon as the bridge
                            // reports Operational, instead of leaving it to the 30-second timeout.
                            if (newStatus == DataBridgeStatus.Operational)
                            {
                                if (Log.CheckLogLevel(LogLevel.Trace))
                                {
                                    Log.Write(LogLevel.Trace, "Data bridge operational ({0}).", Id);
                                }

                                // Release the semaphore to prevent unnecessary delay.
                                operationalSemaphore.Release();
                            }
                        });

                        try
                        {
                            // Create the machine instance.
                            _machine = new Eldatix.Mitedor.BrameNia.Machine.Cpc1.Machine(machineConfig, _dataBridge);

                            // Create the machine model
                            MachineModel.TryCreateFromConfiguration(machineConfig, out MachineModel model);
                            // The result is not checked here; the same configuration already
                            // passed TryCreateFromConfiguration before the semaphore was taken.
                            Model = model;

                            // Streams from a previous attempt are disposed before new ones are
                            // built from the fresh Model.
                            foreach (var dataSource in dataSources)
                            {
                                dataSource?.Dispose();
                            }
                            dataSources.Clear();

                            // Each axis adds one stream, or two in Dual mode. Rotary axes shift
                            // the stream type by 2, so linear position and speed use values 1 and
                            // 2 of ReceiveDataStreamType and rotary ones 3 and 4.
                            foreach (var axis in Model.Axes)
                            {
                                var axisOffset = axis.AxisType switch
                                {
                                    AxisType.Linear => 0,
                                    AxisType.Rotary => 2,
                                    _ => 0,
                                };
                                switch (axis.Mode)
                                {
                                    // Speed axes only need either speed or position.
                                    case PositionOrSpeedOutputMode.Position:
                                        {
                                            // The cast relies on the numeric values of
                                            // ReceiveDataStreamType; for a rotary axis in Position
                                            // mode it is 1 + 2 = 3.
                                            var position = (ReceiveDataStreamType)(1 + axisOffset);
                                            dataSources.Add(new ReceiveDataStreamInfo(axis.PositionSource, axis.Name, position, GetUnits(position), null, null));
                                        }
                                        break;
                                    case PositionOrSpeedOutputMode.Speed:
                                        {
                                            var speed = (ReceiveDataStreamType)(2 + axisOffset);
                                            dataSources.Add(new ReceiveDataStreamInfo(axis.SpeedSource, axis.Name, speed, GetUnits(speed), null, null));
                                        }
                                        break;
                                    case PositionOrSpeedOutputMode.Dual:
                                        {
                                            var position = (ReceiveDataStreamType)(1 + axisOffset);
                                            // Dual axes publish both streams under suffixed names,
                                            // so an axis named X yields X_p and X_s.
                                            dataSources.Add(new ReceiveDataStreamInfo(axis.PositionSource, axis.Name + "_p", position, GetUnits(position), null, null));
                                            var speed = (ReceiveDataStreamType)(2 + axisOffset);
                                            dataSources.Add(new ReceiveDataStreamInfo(axis.SpeedSource, axis.Name + "_s", speed, GetUnits(speed), null, null));
                                        }
                                        break;
                                }
                            }

                            foreach (var toolCarrier in Model.ToolCarriers)
                            {
                                // Adds one feed-rate stream per tool carrier, with units from the
                                // model's length unit.
                                dataSources.Add(new ReceiveDataStreamInfo(toolCarrier.ActualFeedSource, toolCarrier.Name, ReceiveDataStreamType.MachineFeedRate, GetUnits(ReceiveDataStreamType.MachineFeedRate), null, null));
                            }

                            ((IReceiveDataStream)this).AssignUniqueIds();

                            // Ids are assigned just before this loop because the enabled state is
                            // looked up by dataSource.Id; streams still without an Id keep the
                            // state they were created with.
                            if (serviceConfig != null)
                            {
                                foreach (var dataSource in dataSources)
                                {
                                    if (dataSource.Id is null)
                                    {
                                        continue;
                                    }

                                    // Only explicit entries change a stream; a name without a
                                    // saved entry keeps its initial state.
                                    if (serviceConfig.EnabledFunctions?.TryGetValue(dataSource.Id, out bool isEnabled) == true)
                                    {
                                        ((ICanSetEnabled)dataSource)?.SetIsEnabled(isEnabled);
                                    }
                                }
                            }

                            // Tells consumers to re-read DataSources now that the list has been
                            // rebuilt.
                            dataSourcesUpdated.OnNext(Unit.Default);

                            // If the data bridge is not reporting operational status, we need to wait until its operational.
                            if (_dataBridge.Status != DataBridgeStatus.Operational)
                            {
                                // Create a cancellation token source for that this is expected to happen within 30 seconds.
                                CancellationTokenSource cancelOnTimeOutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                                try
                                {
                                    // Both waits are on the same semaphore: one ends on outside
                                    // cancellation, the other when the 30-second source fires. A
                                    // Release from the status subscription completes one of them.
                                    var cancelTask = operationalSemaphore.WaitAsync(cancellationToken);

                                    var timeoutTask = operationalSemaphore.WaitAsync(cancelOnTimeOutTokenSource.Token);
                                    await Task.WhenAny(cancelTask, timeoutTask);

                                    // Outside cancellation wins over the timeout and stops all
                                    // rounds.
                                    if (cancelTask.IsCanceled)
                                    {
                                        if (Log.CheckLogLevel(LogLevel.Verbose))
                                        {
                                            Log.Write(LogLevel.Verbose, "Connection to databridge was cancelled ({0}).", Id);
                                        }
                                        Status = MachineStatus.Disconnected;
                                        retryConnecting = false;
                                        // Exit the connection loop!
                                        break;
                                    }

                                    // A timeout counts as a failed attempt; after the finally
                                    // block the loop moves on to the next attempt.
                                    if (timeoutTask.IsCanceled)
                                    {
                                        // Invalid data bridge.
                                        Status = MachineStatus.NotResponding;
                                        if (Log.CheckLogLevel(LogLevel.Trace))
                                        {
                                            Log.Write(LogLevel.Trace, "Waiting for Data bridge to become operational timed out ({0}).", Id);
                                        }

                                        // We have tried with the data bridge - and should stop here and try again.
                                        continue;
                                    }
                                }
                                finally
                                {
                                    if (cancelOnTimeOutTokenSource != null)
                                    {
                                        cancelOnTimeOutTokenSource.Dispose();
                                    }
                                }
                                cancelOnTimeOutTokenSource = null;
                            }

                            if (Log.CheckLogLevel(LogLevel.Trace))
                            {
                                Log.Write(LogLevel.Trace, "First call to TryValidateFirstPacket ({0}).", Id);
                            }

                            // The outcome of the first-packet check decides the next step.
                            // NotReceived retries the whole attempt and Valid ends the attempts. A
                            // packet that arrived but mismatched gets up to six more checks before
                            // the configuration is declared wrong.
                            try
                            {
                                // Wait until we have received a valid packet
                                var validationResult = await TryValidateFirstPacketAsync(cancellationToken);

                                // Check if we got a response from the machine at all.
                                if (validationResult == MachinePacketValidationResult.NotReceived)
                                {
                                    // We have a valid connection to the data bridge but the machine is NOT responding.
                                    Status = MachineStatus.NotResponding;
                                    // Jump out of the for loop connection process - and try again (continue).
                                    continue;
                                }

                                // We have valid data - and ok to continue!
                                if (validationResult == MachinePacketValidationResult.Valid)
                                {
                                    // Exit the connection loop!
                                    break;
                                }

                                // Let's try making an extra attempt to get a valid packet if we have received a packet but got invalid results.
                                for (int extraConnectingAttempt = 0; extraConnectingAttempt < maxAttempts; extraConnectingAttempt++)
                                {
                                    if (Log.CheckLogLevel(LogLevel.Trace))
                                    {
                                        Log.Write(LogLevel.Trace, "Extra attempt {0}/{1} calling TryValidateFirstPacket ({2})", extraConnectingAttempt + 1, maxAttempts, Id);
                                    }
                                    // Wait until we have received a valid packet.
                                    validationResult = await TryValidateFirstPacketAsync(cancellationToken);
                                    // Each extra check has its own 30-second budget in
                                    // TryValidateFirstPacketAsync, and a mismatching packet uses
                                    // it up, so this loop can wait up to 6 × 30 s = 180 s.
                                    if (validationResult == MachinePacketValidationResult.Valid)
                                    {
                                        // Jump out of the for loop - as it was a valid packet!
                                        break;
                                    }
                                }

                                // We have valid data - and ok to continue!
                                if (validationResult == MachinePacketValidationResult.Valid)
                                {
                                    // Exit the connection loop!
                                    break;
                                }

                                // We have valid data bridge and the machine is responding but the configuration is incorrect!
                                Status = MachineStatus.InvalidConfiguration;
                                // Exit the connection loop!
                                break;
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation thrown from TryValidateFirstPacketAsync stops all
                                // rounds, the same as the other cancellation paths.
                                Status = MachineStatus.Disconnected;
                                retryConnecting = false;
                                // Exit the connection loop!
                                break;
                            }
                        }
                        finally
                        {
                            // Disposed on every exit from the attempt, including continue and
                            // break, so no status subscription outlives its attempt's semaphore.
                            subscription.Dispose();
                        }
                    }
                }

                // Check if we have an invalid configuration
                if (Status == MachineStatus.InvalidConfiguration)
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Notifying InvalidConfiguration, will not try again ({0}).", Id);
                    }
                    _notificationService?.Notify(
                                    this,
                                    KeyPhrase.Machine_Notification_ConfigurationMismatch_Title,
                                    KeyPhrase.Machine_Notification_ConfigurationMismatch_Text);
                    // Mismatched ids end the connect here with a notification, and no further
                    // rounds are made.
                    retryConnecting = false;
                }
                // We have no connection, ask the user whether to try again.
                else if (retryConnecting && Status < MachineStatus.Connecting)
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Notifying Unable to connect, ask user for try again or not ({0}).", Id);
                    }
                    if (_notificationService == null)
                    {
                        // With no notification service there is nobody to ask, so the round ends
                        // as a failure.
                        retryConnecting = false;
                    }
                    else
                    {
                        // Awaits the user's answer; true starts another round of up to six
                        // attempts.
                        var tryAgain = await _notificationService.NotifyRequestBoolAsync(
                                                        this,
                                                        null,
                                                        KeyPhrase.Machine_Notification_UnableToConnect_Title,
                                                        KeyPhrase.Machine_Notification_UnableToConnect_Text,
                                                        NotificationPriority.CustomerConfirmation);

                        if (!tryAgain)
                        {
                            // DisconnectAsync also clears ShouldBeConnected, so a declined retry
                            // leaves the service marked as not wanting a connection.
                            await DisconnectAsync();
                            // We want to exit - release the semaphore.
                            connectSemaphore.Release();
                            // We have shown the user that we cannot connect, stop here.
                            return;
                        }
                    }
                }
                else
                {
                    // Reached after a valid packet, with Status still at Connecting, or after
                    // cancellation; either way no further rounds are made.
                    retryConnecting = false;
                }
            }

            // Without any progress, clean up and stop here.
            if (Status < MachineStatus.Connecting)
            {
                // Cleanup disposes whatever the last attempt created and sets ConnectionStatus
                // back to Disconnected.
                Cleanup();
                connectSemaphore.Release();
                return;
            }

            // Subscribing the machine events.
            SubscribeMachineEvents();

            // Subscribe and handle predefined actions.
            // We have to subscribe and handle predefined action before licence check because we don't want to check license
            // for predefined action. This can cause connection failure if the user refreshes after connection.
            SubscribePredefinedActions();

            // Disabling license check on predefined actions.
            DisableLicenseCheckForPredefinedActions();

            // Initial license check for the machine actions.
            await CheckLicenseAsync();

            // Set explicitly because CheckLicenseAsync ran while Status was still Connecting, and
            // UpdateStatusFromLicense ignores license changes at that stage.
            Status = IsMachineLicenseInvalid ? MachineStatus.InvalidLicense : MachineStatus.Connected;
            if (IsMachineLicenseInvalid)
            {
                _notificationService?.Notify(
                                this,
                                KeyPhrase.Machine_Notification_InvalidLicense_Title,
                                KeyPhrase.Machine_Notification_InvalidLicense_Text);
            }

            // Set only after Status has its final value for this connect.
            ConnectionStatus = ExternalServiceStatus.Connected;

            // Need to set active spindle directly otherwise the predefined action handling will be subscribed after the write request.
            await SendActionAsync((int)PredefinedActionType.SetActiveSpindle, 0, ActionClass.NotAcknowledged, false, true);

            // Both requests need a Status of InvalidLicense or above, which is set just before.
            // They pass requireLicense true, so with an invalid license they return
            // ActionNotAvailable without reaching the machine.
            await SendActionAsync((int)PredefinedActionType.GetActiveToolId, 0, ActionClass.NotAcknowledged, false, true);

            // Release the connect semaphore.
            connectSemaphore.Release();
            // This connect's cancellation source is no longer needed; the next ConnectAsync
            // creates a new one.
            connectCancellationTokenSource?.Dispose();
            connectCancellationTokenSource = null;
            }
            catch
            {
                // Any exception after the wait releases the semaphore before propagating, so later
                // connects are not blocked by it.
                connectSemaphore.Release();
                throw;
            }
        }

        /// <summary>
        /// Check if license is valid. Create a temporary license based on request key response if needed.
        /// Then update the license status.
        /// </summary>
        /// <returns></returns>
        private async Task CheckLicenseAsync()
        {
            // Check the the main license list has been updated.
            await licenseService.CheckLicensesAsync();

            // Uses an empty key when no request key value is available.
            string key = LicenseRequestKey?.ReceivedValue ?? string.Empty;
            LicenseResponse response = await licenseService.GetLicenseAsync(key);
            // Only a non-null response whose status is not None and ranks below RequireKeyInput is
            // used; any other response leaves IsMachineLicenseInvalid as it was.
            if ((response != null) && (response.Status != LicenseResponseStatus.None) && (response.Status < LicenseResponseStatus.RequireKeyInput))
            {
                // We default to machine license not valid if no feature is found.
                IsMachineLicenseInvalid = !response.Info.Capability.Products.SelectMany(a => a.Features).Any(f => f.FeatureName == "4");
            }
        }

        /// <summary>
        /// Returns the unit text for a stream type. Length-based types follow Model.LengthUnit and
        /// give null when Model is null or the unit is neither mm nor inch.
        /// </summary>
        private string GetUnits(ReceiveDataStreamType mode)
        {
            switch (mode)
            {
                case ReceiveDataStreamType.MachineLinearPosition:
                    return Model?.LengthUnit switch
                    {
                        Localization.LengthUnit.mm => "mm",
                        Localization.LengthUnit.inch => "inch",
                        _ => null,
                    };
                case ReceiveDataStreamType.MachineLinearSpeed:
                    return Model?.LengthUnit switch
                    {
                        Localization.LengthUnit.mm => "mm/min",
                        Localization.LengthUnit.inch => "inch/min",
                        _ => null,
                    };
                case ReceiveDataStreamType.MachineRotaryPosition:
                    return "°";
                case ReceiveDataStreamType.MachineRotarySpeed:
                    return "rpm";
                // Feed rate uses the same per-minute length units as linear speed.
                case ReceiveDataStreamType.MachineFeedRate:
                    return Model?.LengthUnit switch
                    {
                        Localization.LengthUnit.mm => "mm/min",
                        Localization.LengthUnit.inch => "inch/min",
                        _ => null,
                    };
                case ReceiveDataStreamType.MachineFeedRatePercent:
                    return "%";
                case ReceiveDataStreamType.MachineLoad:
                    return "%";
                case ReceiveDataStreamType.GenericUnknown:
                default:
                    return null;
            }
        }


        #region Connection handling

        /// <summary>
        /// Disconnects the bridge.
        /// </summary>
        private void Disconnect()
        {
            // Check for double calls and invalid states....
            if (_isDisconnecting || Status <= MachineStatus.Disconnected)
            {
                // Reached when a teardown is already running or Status is at or below
                // Disconnected; nothing is torn down and ConnectionStatus stays as it is.
                return;
            }

            // Disconnecting...
            ConnectionStatus = ExternalServiceStatus.Disconnecting;
            // Set before the teardown, so any call that reaches Disconnect while it runs returns
            // at the guard.
            _isDisconnecting = true;

            // Cancel any ongoing connection process.
            connectCancellationTokenSource?.Cancel();
            // Cancelling first aborts a ConnectAsync that is waiting on the semaphore, the bridge
            // start, the operational wait or packet validation; ConnectAsync recreates the source
            // afterwards.
            connectCancellationTokenSource?.Dispose();
            connectCancellationTokenSource = null;

            // Cleared here, so SendActionWithoutReconnectAsync throws instead of sending while
            // disconnected.
            _machineConfiguration = null; // Clear the configuration.

            // Unsubscribe from predefined action handling.
            UnsubscribePredefinedActions();

            // Make sure all current calls are cancelled.
            _MachineResetSource.Cancel();
            // Cancelling the reset token stops handlers still working on earlier actions.
            _MachineResetSource.Dispose();

            // Unsubscribing the machine events.
            UnsubscribeMachineEvents();
            // Machine events are removed just above, before Cleanup nulls _machine, which they
            // need. The fresh reset token replaces the cancelled one for the next connection.
            _MachineResetSource = new CancellationTokenSource();

            // Clean up the data bridge, machine and more.
            Cleanup();

            // Pushes null into every metadata source, including the tool index and host name.
            ResetMetadataSources();

            Status = MachineStatus.Disconnected;

            ConnectionStatus = ExternalServiceStatus.Disconnected;

            // Cleared last, so the guard admits a new Disconnect only after the state is fully
            // reset.
            _isDisconnecting = false;
        }

        /// <summary>
        /// Trying to connect to the data bridge.
        /// </summary>
        /// <exception cref="OperationCanceledException">When connection attempt is cancelled.</exception>
        private async Task<bool> TryConnectToDataBridgeAsync(string hostname, IMachineConfiguration configuration, CancellationToken cancellationToken)
        {
            if (configuration == null)
            {
                // ConnectAsync rejects a null configuration before it gets here.
                throw new Exception("configuration cannot be null.");
            }

            // The host name "mock.local" selects an in-process MockDataBridge instead of a network
            // connection.
            if (hostname == "mock.local")
            {
                // The channel index for the mock comes from GetMockActionChannelIndex: the
                // manager's index, else the first configured action channel, else 0.
                var mockDataBridge = new MockDataBridge(configuration, 50, GetMockActionChannelIndex(configuration), 60, 120, 100);

                // When the configuration has a parsable interface version, its major and minor
                // parts are handed to the mock as bytes.
                if (TryParseInterfaceVersion(configuration, out var version))
                {
                    // Default to 1.0 if parsing fails
                    if (version == null)
                    {
                        if (Log.CheckLogLevel(LogLevel.Trace))
                        {
                            Log.Write(LogLevel.Trace,
                                "Unable to parse interface version from configuration ({0}).", Id);
                        }
                        version = new SemanticVersion(1, 0, 0);
                    }
                    mockDataBridge.SetInterfaceVersion((byte)version.Major, (byte)version.Minor);
                }

                _dataBridge = mockDataBridge;
                // Mock packets are accepted without id checks in TryValidateFirstPacketAsync.
                _skipFirstPacketValidation = true;
                // Tells mock observers that a new mock bridge is in place.
                mockUpdatedSubject.OnNext(Unit.Default);
                return true;
            }
            else if (hostname.Contains(':'))
            {
                // A host:port form selects a MockSocketBridge. For example, "plc:5020" gives host
                // "plc" and port 5020, while "a:b:c" or a non-numeric port fails the attempt.
                var hostameSplit = hostname.Split(':', StringSplitOptions.None);

                if (hostameSplit.Length != 2 || !int.TryParse(hostameSplit[1], out var port))
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Invalid hostname format for mock data bridge: {0} ({1}).", hostname, Id);
                    }

                    return false;
                }

                // Name resolution takes the cancellation token, so a cancel here surfaces as
                // OperationCanceledException in ConnectAsync.
                IPAddress[] ipAddresses = await Dns.GetHostAddressesAsync(hostameSplit[0], cancellationToken);
                if (ipAddresses == null || ipAddresses.Length < 1)
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Unable to get IP address for host name {0} ({1}).", hostname, Id);
                    }
                    // No valid address found - return false to try again.
                    return false;
                }

                // Uses the first resolved address and the read and write area sizes from the
                // configuration.
                var mockSocketBridge = new MockSocketBridge(ipAddresses[0], port, configuration.GetReadAreaSize(), configuration.GetWriteAreaSize());

                if (TryParseInterfaceVersion(configuration, out var version))
                {
                    // Default to 1.0 if parsing fails
                    if (version == null)
                    {
                        if (Log.CheckLogLevel(LogLevel.Trace))
                        {
                            Log.Write(LogLevel.Trace,
                                "Unable to parse interface version from configuration ({0}).", Id);
                        }
                        version = new SemanticVersion(1, 0, 0);
                    }
                }

                // StartAsync gets no cancellation token, so a cancel takes effect only at later
                // awaits in ConnectAsync.
                await mockSocketBridge.StartAsync();

                _dataBridge = mockSocketBridge;
                return true;
            }
            else
            {
                // Tracked so the new bridge can be disposed on each failure path below.
                IDataBridge createdBridge = null;
                try
                {
                    // Get the host addresses - with timeout.
                    IPAddress[] ipAddresses = await Dns.GetHostAddressesAsync(hostname, cancellationToken);

                    if (ipAddresses == null || ipAddresses.Length < 1)
                    {
                        if (Log.CheckLogLevel(LogLevel.Trace))
                        {
                            Log.Write(LogLevel.Trace, "Unable to get IP address for host name {0} ({1}).", hostname, Id);
                        }
                        // No valid address found - return false to try again.
                        return false;
                    }

                    // Uses the first resolved address; the read and write area sizes come from the
                    // configuration.
                    var dataBridge = new TorrelioDataBridge(
                        ipAddresses.First(),
                        configuration.GetReadAreaSize(),
                        configuration.GetWriteAreaSize())
                    {
                        TransferProtocol = TORRELIO.AnybusNetBridge.ProcessDataTransferProtocol.Udp,
                        ReceiveFilterDivisor = 1
                    };
                    createdBridge = dataBridge;
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Starting TORRELIO bridge ({0}).", Id);
                    }

                    // We wrap the start method in a task to allow more control.
                    Task startTask = Task.Run(() => dataBridge.Start(), cancellationToken);

                    // Create a completion source for the cancel task - to allow us control the cancellation
                    // in the status using own control.
                    TaskCompletionSource<object> completionSource = new TaskCompletionSource<object>();

                    //  Assign a cancel callback on the passed cancellation token
                    cancellationToken.Register(() => completionSource.TrySetCanceled());

                    // Wait until ...
                    //      ... our start is completed, or
                    //      ... we are cancelled from the outside - by the task cancellation completion source.
                    await Task.WhenAny(startTask, completionSource.Task);

                    // WhenAny returns as soon as the token fires, even if Start is still blocking.
                    // This line then turns the cancellation into OperationCanceledException, and
                    // the catch below disposes the new bridge.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "TORRELIO bridge started, status: {0} ({1}).", dataBridge.Status, Id);
                    }

                    // Check if the bridge has been started (initializing or operating) - and assign to the field.
                    if (dataBridge.Status >= DataBridgeStatus.Connected && dataBridge.Status < DataBridgeStatus.Error)
                    {
                        (_machine as IDisposable)?.Dispose();
                        // The bridge is accepted only when its status is at least Connected and
                        // below Error. Any machine, status subscription and bridge left from
                        // before are disposed first.
                        _machine = null;
                        _BridgeStatusSubscription?.Dispose();
                        _BridgeStatusSubscription = null;
                        (_dataBridge as IDisposable)?.Dispose();

                        _dataBridge = dataBridge;

                        // A TorrelioDataBridge must pass the id checks on the first packet.
                        _skipFirstPacketValidation = false;
                        // Watching the status lets DataBridgeStatus_OnNext detect a lost
                        // connection and start a reconnect.
                        _BridgeStatusSubscription = _dataBridge.StatusObservable.Subscribe(DataBridgeStatus_OnNext);

                        // Validate the operational status data bridge.
                        return true;
                    }
                }
                catch (OperationCanceledException)
                {
                    (createdBridge as IDisposable)?.Dispose();
                    // Rethrown so ConnectAsync stops all attempts; the new bridge is disposed
                    // first.
                    throw;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Other failures, such as an exception from Start, are logged, and the method
                    // goes on to return false below.
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Unable to connect to data bridge at address {0}. ({1})", hostname, Id);
                    }

                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Exception: {0}.", ex.Message);
                    }
                }

                // We do not have a valid state, return false to make another try - or stop.
                (createdBridge as IDisposable)?.Dispose();
                // Reached after a handled exception, or when the bridge started with a status
                // outside the accepted range.
                return false;
            }
        }

        /// <summary>
        /// Only a drop from a status ranked above Disconnected to Disconnected counts as a lost
        /// link. A repeated Disconnected does nothing, because the previous status is then
        /// Disconnected too.
        /// </summary>
        private void DataBridgeStatus_OnNext(DataBridgeStatus newStatus)
        {
            // If the status was completed and now the data bridge bridge is in invalid then it means the
            // a connection with the data bridge was lost!
            if (_PreviousDataBridgeStatus > DataBridgeStatus.Disconnected && newStatus == DataBridgeStatus.Disconnected)
            {
                Status = MachineStatus.Reconnecting;
                ConnectionStatus = ExternalServiceStatus.Disconnected;

                // The reconnect runs on the thread pool without being awaited, so this handler
                // returns at once; ConnectAsync serialises with any other connect through its
                // semaphore.
                _ = Task.Run(async () => await ConnectAsync());

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Connection to TORRELIO bridge was lost, reconnecting failed ({0}).", Id);
                }

                _notificationService?.Notify(
                                this,
                                KeyPhrase.Machine_Notification_ConnectionLost_Title,
                                KeyPhrase.Machine_Notification_ConnectionLost_Text);
            }

            // Ok - store the previous data bridge status for the next notification.
            _PreviousDataBridgeStatus = newStatus;
        }

        private async Task<MachinePacketValidationResult> TryValidateFirstPacketAsync(CancellationToken cancellationToken)
        {
            // Starts as NotReceived, which is returned when no packet arrives or _machine is null;
            // otherwise it holds the last packet's outcome.
            MachinePacketValidationResult validationResult = MachinePacketValidationResult.NotReceived;
            // A single 30-second budget for the whole call, shared by every packet waited for, so
            // a mismatching packet leads to another wait within the same budget.
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            int attempts = 1;
            // Wait until we got a valid data packet.
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                // Reset the wait handle - new run!
                _firstDataReceivedResetEvent.Reset();
                // Reset the first packet response - new run!
                _firstData = null;

                // Without a machine there is nothing to listen to, and the call returns the
                // current result at once.
                if (_machine == null)
                {
                    break;
                }
                // Subscribing to the data received event...
                _machine.DataReceived += Machine_FirstDataReceived;

                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Starting attempt {0} to wait for a valid data packet from machine interface ({1}).", attempts++, Id);
                }

                // Create two tasks - one for waiting for the wait event and second for cancellation.
                // Note that the `cancellationToken` can throw an OperationCanceledException.
                var cancelTask = _firstDataReceivedResetEvent.WaitAsync(cancellationToken);

                // Wait for cancellation - check the timeout cancellation token.
                var timeoutTask = _firstDataReceivedResetEvent.WaitAsync(cancellationTokenSource.Token);
                // Awaiting until one of them completes.

                await Task.WhenAny(cancelTask, timeoutTask);
                // Check if the wait event was cancelled through the cancellation token parameter.
                if (timeoutTask.IsCanceled || cancelTask.IsCanceled)
                {
                    // We have received/active data received event - make sure to unsubscribe it.
                    if (_machine != null)
                    {
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                            Log.Write(LogLevel.Verbose, "_machine was null when we tried to unsubscribe data received ({0}).", Id);
                        }

                        // Removes the one-shot handler when no packet arrived, so it cannot fire
                        // into a later wait.
                        _machine.DataReceived -= Machine_FirstDataReceived;
                    }
                    // Check who cancelled the operation.
                    if (cancelTask.IsCanceled)
                    {
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Connection to machine was cancelled ({0}).", Id);
                        }

                        // Pass the OperationCanceledException through if we got a cancel request via the cancellation token.
                        cancellationToken.ThrowIfCancellationRequested();

                        // We have been cancelled - exit the method immediately.
                        break;
                    }

                    // We have timed out - check if we have received a valid packet.
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Timeout waiting for data packet from machine ({0}).", Id);
                    }
                    // Break the while loop and check the data value.
                    break;
                }

                // Check that we've received a response.
                if (_firstData == null)
                {
                    // We need more patience...
                    validationResult = MachinePacketValidationResult.NotReceived;
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Event for data received triggered, but data content was null ({0}).", Id);
                    }
                    // The event fired without data, so the loop waits again within the remaining
                    // budget.
                    continue;
                }

                // Check if the validation is disabled.
                if (_skipFirstPacketValidation)
                {
                    // Metadata is still published for mock packets, even though their ids are not
                    // checked.
                    UpdateMetadataSources(_firstData);
                    validationResult = MachinePacketValidationResult.Valid;
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "Machine data validation skipped as per request ({0}).", Id);
                    }
                    // We are accepting the packet! Break the while loop and check the data value.
                    break;
                }

                // Validate the machine ID.
                if (_firstData.MachineId != _machineConfiguration.MachineData.MachineId)
                {
                    // Example: a packet whose machine id differs from the configured one sets
                    // InvalidMachineId and waits for another packet; if the budget runs out first,
                    // that value is returned.
                    validationResult = MachinePacketValidationResult.InvalidMachineId;
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning,
                            "The machine ID from the machine ({0}) does not match the configuration file ({1}) ({2})",
                            _firstData.MachineId,
                            _machineConfiguration.MachineData.MachineId,
                            Id);
                    }
                    continue;
                }

                // Validate the manufacturer.
                if (_firstData.ManufacturerId != _machineConfiguration.MachineData.ManufacturerId)
                {
                    validationResult = MachinePacketValidationResult.InvalidManufacturerId;
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning,
                            "The manufacturer ID from the machine ({0}) does not match the configuration file ({1}) ({2})",
                            _firstData.ManufacturerId,
                            _machineConfiguration.MachineData.ManufacturerId,
                            Id);
                    }
                    continue;
                }

                // On the checked path, metadata is published only after both ids match.
                UpdateMetadataSources(_firstData);

                // Ok - valid data - and stop here - no need to check more...
                validationResult = MachinePacketValidationResult.Valid;
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "Valid data packet received from {0:X}-{1:X} ({2}).", _firstData.ManufacturerId, _firstData.MachineId, Id);
                }

                // Break the while loop and check the data value.
                break;
            }
            return validationResult;
        }

        /// <summary>
        /// Publishes the packet's machine id and interface version, the maker name looked up from
        /// the manufacturer id, the license request key and the configured model number. The host
        /// name comes from settings, not from the packet.
        /// </summary>
        private void UpdateMetadataSources(FromMachineData data)
        {
            _IdSource.AddData(data.MachineId);
            _PlcInterfaceVersionMajorSource.AddData((int)data.InterfaceVersionMajor);
            _PlcInterfaceVersionMinorSource.AddData((int)data.InterfaceVersionMinor);
            _ManufacturerSource.AddData(MachineToolMakers.GetName(data.ManufacturerId));
            // Example: manufacturer id 0x1A and machine id 255 give the key "1A-FF".
            _LicenseRequestKeySource.AddData(GetLicenseRequestKey(data.ManufacturerId, data.MachineId));
            // Reads _machineConfiguration, so this must run while a configuration is set.
            _ModelNumberSource.AddData(_machineConfiguration.MachineData.ModelNumber);

            ExternalConnectivitySettings externalConnectivitySettings = settingsManager?.GetSettings<ExternalConnectivitySettings>();
            if (externalConnectivitySettings != null
                && externalConnectivitySettings.ServiceConfigs.TryGetValue(Id.ToString(), out ServiceConfig serviceConfig)
                && serviceConfig.SpecificConfig is MachineManagerCpc1Settings machineConfigManagerCpc1Settings)
            {
                _HostNameSource.AddData(machineConfigManagerCpc1Settings.HostName);
            }
        }

        /// <summary>
        /// Pushes null into all eight sources, including the string sources that started as
        /// string.Empty, so observers see null rather than an empty string after a disconnect.
        /// </summary>
        private void ResetMetadataSources()
        {
            _IdSource.AddData(null);
            _PlcInterfaceVersionMajorSource.AddData(null);
            _PlcInterfaceVersionMinorSource.AddData(null);
            _ManufacturerSource.AddData(null);
            _LicenseRequestKeySource.AddData(null);
            _CurrentToolIndex.AddData(null);
            _ModelNumberSource.AddData(null);
            _HostNameSource.AddData(null);
        }

        /// <summary>
        /// Clean up the machine and the databridge.
        /// </summary>
        private void Cleanup()
        {
            (_machine as IDisposable)?.Dispose();
            // Disposes in this order: machine, model, status subscription, bridge, configuration,
            // then the receive streams. Each reference is nulled after disposal, so a repeated
            // Cleanup finds nothing left to dispose.
            _machine = null;

            Model?.Dispose();
            Model = null;

            _BridgeStatusSubscription?.Dispose();
            _BridgeStatusSubscription = null;

            (_dataBridge as IDisposable)?.Dispose();
            _dataBridge = null;

            (_machineConfiguration as IDisposable)?.Dispose();
            _machineConfiguration = null;

            foreach (var dataSource in dataSources)
            {
                dataSource?.Dispose();
            }
            dataSources.Clear();
            // Tells consumers that the stream list is now empty.
            dataSourcesUpdated.OnNext(Unit.Default);

            // Sets ConnectionStatus to Disconnected also when Cleanup is reached from the
            // failed-connect path.
            ConnectionStatus = ExternalServiceStatus.Disconnected;
        }
        #endregion

        #region Event subscriptions & handling

        /// <summary>
        /// Subscribes the machine events.
        /// </summary>
        private void SubscribeMachineEvents()
        {
            // Does nothing when no machine exists, so it must run after ConnectAsync has created
            // one.
            if (_machine != null)
            {
                _machine.ActionReceived += Machine_ActionReceived;
                _machine.DataReceived += Machine_DataReceived;
            }
        }

        /// <summary>
        /// Unsubscribes the machine events.
        /// </summary>
        private void UnsubscribeMachineEvents()
        {
            // Needs _machine, so Disconnect calls it before Cleanup clears the field.
            if (_machine != null)
            {
                _machine.ActionReceived -= Machine_ActionReceived;
                _machine.DataReceived -= Machine_DataReceived;
            }
        }

        #region Machine event handling

        /// <summary>
        /// Machines the first data received.
        /// </summary>
        private void Machine_FirstDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Unsubscribe to the data received event - as we only have 1 packet...
            _machine.DataReceived -= Machine_FirstDataReceived;
            // Store the data packet.
            _firstData = e.Data;
            // Set the wait event to continue the connection process.
            _firstDataReceivedResetEvent.Set();
        }

        /// <summary>
        /// Feeds every packet into the model, whose axes and tool carriers back the receive
        /// streams; packets are ignored while Model is null.
        /// </summary>
        private void Machine_DataReceived(object sender, DataReceivedEventArgs e)
        {
            Model?.Update(e.Data);
        }

        /// <summary>
        /// Logging and handling machine action requests.
        /// </summary>
        private void Machine_ActionReceived(object sender, ActionReceivedEventArgs e)
        {
            // All actions except the axes output mode must arrive on the configured action channel.
            if (!(e.ActionRequest.ActionType == (int)PredefinedActionType.AxesOutputMode)
                && (!ActionChannelIndex.HasValue || ActionChannelIndex.Value != e.Index))
            {
                // Example: with ActionChannelIndex 2, an action arriving on index 3 is dropped,
                // but an AxesOutputMode action on index 3 is still handled. With no index set,
                // every action except AxesOutputMode is dropped.
                return;
            }

            // Together with the action type, the class selects the unit, the validators and the
            // subscribers.
            ActionClass actionClass = e.IsAcknowledgedAction ? ActionClass.Acknowledged : ActionClass.NotAcknowledged;
            // GetUnit resolves a unit only for actions whose metadata names a temperature or
            // length category.
            var unit = GetUnit(ActionId.Get(e.ActionRequest.ActionType, actionClass));

            // The returned task is not awaited, so logging runs alongside the handling below.
            Logger?.LogActionRequestAsync(e.ActionRequest, actionClass, ActionDirection.FromMachine, unit);

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "From machine ({0}), action type:  0x{1} ({2}), value: {3}", Id, e.ActionRequest.ActionType.ToString("X"), e.ActionRequest.ActionType, e.ActionRequest.ActionValue);
            }

            // The current reset token lets HandleMachineReset and Disconnect cancel handling that
            // is still in progress.
            _ActionHandler.HandleActionRequest(e, _MachineResetSource.Token);
        }
        #endregion
        #endregion

        #region Machine action requests from machine interface

        /// <summary>
        /// Handles action request received from interface.
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="actionClass"></param>
        /// <returns></returns>
        public IObservable<MachineRequest> ActionReceived(int actionType, ActionClass actionClass)
        {
            // Subscribers receive requests of this type and class from the ActionHandler;
            // SetupKnownActionHandlers uses the same entry point.
            return _ActionHandler.ActionReceived(actionType, actionClass);
        }

        /// <summary>
        /// Sets or replaces an action value validator.
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="actionClass"></param>
        /// <param name="validator"></param>
        public void SetActionValueValidator(int actionType, ActionClass actionClass, Predicate<int> validator)
        {
            _ActionHandler.SetActionValueValidator(actionType, actionClass, validator);
        }

        /// <summary>
        /// Removes an existing action value validator.
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="actionClass"></param>
        public void RemoveActionValueValidator(int actionType, ActionClass actionClass)
        {
            _ActionHandler.RemoveActionValueValidator(actionType, actionClass);
        }

        private void SetupKnownActionHandlers()
        {
            // Each machine action is mapped to its receive action with a value conversion, and all
            // of them except StopRecording carry the current channel index. StartRecording passes
            // the raw action value as text, so 42 becomes "42".
            StartRecording?.SetReceiveAction(ActionReceived(
                (int)ProductionRecordActionType.StartProductionRecord,
                ActionClass.Acknowledged)
                .Select(mr => new ReceiveActionData<string>(mr.ActionValue.ToString(), ActionChannelIndex)));

            StopRecording?.SetReceiveAction(ActionReceived(
                (int)ProductionRecordActionType.StopProductionRecord,
                ActionClass.Acknowledged)
                .Select(_ => new ReceiveActionData<Unit>(Unit.Default)));

            // ReadyToMachine reads from readyToMachineDataSource, which is fed by
            // ReadyToMachineOnNextAsync rather than straight from the action stream.
            ReadyToMachine?.SetReceiveAction(readyToMachineDataSource);
            // FromAsync with Concat runs ReadyToMachineOnNextAsync for one request at a time, so a
            // second check waits until the first has finished.
            ActionReceived(
                (int)PredefinedActionType.ReadyForCuttingCheck,
                ActionClass.Acknowledged)
                .Select((MachineRequest v) => Observable
                    .FromAsync(async () => await ReadyToMachineOnNextAsync(v).ConfigureAwait(false)))
                .Concat().Subscribe();

            // The load limit arrives in hundredths: 85 becomes 0.85.
            SetLoadLimit?.SetReceiveAction(ActionReceived(
                (int)ToolingActionType.LoadLimit,
                ActionClass.Acknowledged)
                .Select(mr => new ReceiveActionData<double?>(mr.ActionValue / 100.0, ActionChannelIndex)));

            // The deflection limit is converted to millimetres from the machine's length unit by
            // EnsureMillimeter.
            SetDeflectionLimit?.SetReceiveAction(ActionReceived(
                (int)ToolingActionType.DCLimit,
                ActionClass.Acknowledged)
                .Select(mr => new ReceiveActionData<double?>(EnsureMillimeter(mr.ActionValue), ActionChannelIndex)));

            // The vibration limit arrives in hundredths: 40 becomes 0.4.
            SetVibrationLimit?.SetReceiveAction(ActionReceived(
                (int)ToolingActionType.VibrationLimit,
                ActionClass.Acknowledged)
                .Select(mr => new ReceiveActionData<double?>(mr.ActionValue / 100.0, ActionChannelIndex)));

            // The temperature limit is converted to Celsius by EnsureCelsius.
            SetTemperatureLimit?.SetReceiveAction(ActionReceived(
                (int)ToolingActionType.TemperatureLimit,
                ActionClass.Acknowledged)
                .Select(mr => new ReceiveActionData<double?>(EnsureCelsius(mr.ActionValue), ActionChannelIndex)));

            // In-cut sensitivity arrives in thousandths: 250 becomes 0.25.
            SetInCutSensitivity?.SetReceiveAction(ActionReceived(
                (int)ToolingActionType.InCutSensitivity,
                ActionClass.Acknowledged)
                .Select(mr => new ReceiveActionData<double?>(mr.ActionValue / 1000.0, ActionChannelIndex)));

            ResetLoadOffset?.SetReceiveAction(ActionReceived(
                (int)ToolingActionType.ResetLoadOffset,
                ActionClass.Acknowledged)
                .Select(_ => new ReceiveActionData<Unit>(Unit.Default, ActionChannelIndex)));

            // Machine reset is a not-acknowledged action; once connected, HandleMachineReset also
            // reacts to the same type.
            MachineReset?.SetReceiveAction(ActionReceived(
                (int)PredefinedActionType.MachineReseted,
                ActionClass.NotAcknowledged)
                .Select(_ => new ReceiveActionData<Unit>(Unit.Default, ActionChannelIndex)));
        }

        private async Task ReadyToMachineOnNextAsync(MachineRequest mr)
        {
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "ReadyToMachineOnNextAsync ");
            }

            // One actionData object is reused for every retry and carries the request's
            // cancellation token to consumers.
            ReceiveActionData<Unit, bool> actionData = new ReceiveActionData<Unit, bool>(Unit.Default, ActionChannelIndex, DateTime.UtcNow, mr.CancellationToken);
            // The deferral is disposed only after a positive answer.
            var deferral = mr.Deferral;

            while (!mr.CancellationToken.IsCancellationRequested)
            {
                // Each push lets consumers attach tasks to actionData.Tasks, whose results are
                // awaited together below.
                readyToMachineDataSource.AddData(actionData);

                var result = await actionData.Tasks.WhenAll().ConfigureAwait(false);
                // Cleared so the next round awaits only the tasks attached during that round.
                actionData.Tasks.Clear();

                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "ReadyToMachine all actionData tasks done, result.Length: {0}", result.Length);
                }

                // Done when at least one consumer answered Ok with true. Having no consumers at
                // all gives an empty result and leads to another round.
                if (result.Length > 0
                    && result.Any(r => r.Result == ActionResult.Ok && r.Value))
                {
                    deferral.Dispose();
                    return;
                }

                try
                {
                    // Waits 5 seconds before asking again. Cancelling the request ends the delay
                    // early, and the loop condition then stops the loop.
                    await Task.Delay(TimeSpan.FromSeconds(5), mr.CancellationToken);

                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "ReadyToMachine waited 5 s, new attempt.");
                    }
                }
                catch (TaskCanceledException)
                {

                }
            }
        }
        #endregion

        #region Action value validations
        /// <summary>
        /// Sets up the default action value validators.
        /// </summary>
        private void SetupActionValueValidators()
        {
            // Each validator works on the raw integer action value, before any conversion to a
            // fraction or unit.
            SetActionValueValidator(
                (int)ToolingActionType.LoadLimit,
                ActionClass.Acknowledged,
                ValidateLoadLimit);

            SetActionValueValidator(
                (int)ToolingActionType.DCLimit,
                ActionClass.Acknowledged,
                ValidateDeflectionLimit);

            SetActionValueValidator(
                (int)ToolingActionType.VibrationLimit,
                ActionClass.Acknowledged,
                ValidateVibrationLimit);

            SetActionValueValidator(
                (int)ToolingActionType.TemperatureLimit,
                ActionClass.Acknowledged,
                ValidateTemperatureLimit);

            SetActionValueValidator(
                (int)ToolingActionType.InCutSensitivity,
                ActionClass.Acknowledged,
                ValidateInCutSensitivityLimit);
        }

        /// <summary>
        /// Validates load limits.
        /// </summary>
        private static bool ValidateLoadLimit(int actionValue)
        {
            // Example: 50 gives 0.5, which lies inside 0.03 to 1; 2 gives 0.02 and is rejected; 0
            // is accepted as no limit.
            var loadLimit = actionValue / 100.0;

            return actionValue == 0 // Interpreted as None.
                || NumberOperations.IsInRange(loadLimit, 0.03, 1) == true;
        }

        /// <summary>
        /// Validate deflection (DC) limits.
        /// </summary>
        private bool ValidateDeflectionLimit(int actionValue)
        {
            // Example: in mm, 2500 gives 2.5 mm, which lies inside 0.01 to 5; in inch, 1000 gives
            // 2.54 mm. EnsureMillimeter reads Model.
            var dcLimit = EnsureMillimeter(actionValue);

            return actionValue == 0 // Interpreted as None.
                || NumberOperations.IsInRange(dcLimit, 0.01, 5) == true;
        }

        /// <summary>
        /// Validate vibration limits.
        /// </summary>
        private static bool ValidateVibrationLimit(int actionValue)
        {
            // Example: 40 gives 0.4, which lies inside 0.01 to 1; 0 is accepted as no limit.
            var vibrationLimit = actionValue / 100.0;

            return actionValue == 0 // Interpreted as None.
                || NumberOperations.IsInRange(vibrationLimit, 0.01, 1) == true;
        }

        /// <summary>
        /// Validate temperature limits.
        /// </summary>
        private bool ValidateTemperatureLimit(int actionValue)
        {
            // Example: in Fahrenheit, 122 gives (122 - 32) * 5 / 9 = 50 °C, which lies inside 10
            // to 75; in Celsius the value is used as it is.
            var temperatureLimit = EnsureCelsius(actionValue);

            return actionValue == 0 // Interpreted as None.
                || NumberOperations.IsInRange(temperatureLimit, 10, 75) == true;
        }

        private static bool ValidateInCutSensitivityLimit(int actionValue)
        {
            // Example: 250 gives 0.25. Unlike the other limits, 0 has no special meaning and goes
            // through the same range check.
            var inCutSensitivityLimit = actionValue / 1000.0;

            return NumberOperations.IsInRange(inCutSensitivityLimit, 0.0, 1.0) == true;
        }
        #endregion

        /// <inheritdoc/>
        public async Task<IActionRequest> SendActionAsync(int actionType, int actionValue, ActionClass actionClass, bool failIfChannelBusy = false, bool requireLicense = true, bool autoReconnect = false, bool throwIfFailed = false)
        {
            // With autoReconnect, a status below InvalidLicense triggers a full ConnectAsync
            // first, which may end up asking the user whether to retry.
            if (autoReconnect && Status < MachineStatus.InvalidLicense)
            {
                await ConnectAsync();
            }

            // No second reconnect is attempted here, whatever the outcome of ConnectAsync.
            var request = await SendActionWithoutReconnectAsync(actionType, actionValue, actionClass, failIfChannelBusy, requireLicense);
            if (throwIfFailed)
            {
                // throwIfFailed waits for the request to finish. Any result other than Success,
                // including the ActionNotAvailable of a skipped send, throws
                // InvalidOperationException.
                await request.WaitAsync();
                if (request.Result != ActionRequestResult.Success)
                {
                    throw new InvalidOperationException($"Action {actionType} with value {actionValue} failed: {request.Result}.");
                }
            }

            return request;
        }

        private async Task<IActionRequest> SendActionWithoutReconnectAsync(int actionType, int actionValue, ActionClass actionClass, bool failIfChannelBusy, bool requireLicense)
        {
            // Throws while no configuration is loaded, as is the case after Disconnect or before
            // the first connect attempt.
            if (_machineConfiguration == null)
            {
                throw new InvalidOperationException("MachineManager had no valid configuration.");
            }

            // Skip send request if machine is not connected or the action channel is not configured.
            if (Status < MachineStatus.InvalidLicense || !ActionChannelIndex.HasValue || !HasActionChannelConfiguration(_machineConfiguration, ActionChannelIndex.Value, actionClass))
            {
                // If the machine is not connected, no channel is set, or the channel is not
                // configured for this action class, a finished request with ActionNotAvailable is
                // returned and nothing is sent.
                return new CompletedActionRequest(
                    actionType,
                    actionValue,
                    ActionRequestStatus.Canceled,
                    ActionRequestResult.ActionNotAvailable);
            }

            // requireLicense false lets callers send even while the license is invalid.
            if (requireLicense && IsMachineLicenseInvalid)
            {
                Logger?.LogInvalidLicense(actionClass, ActionDirection.ToMachine, actionType, actionValue);

                return new CompletedActionRequest(
                actionType,
                actionValue,
                ActionRequestStatus.Canceled,
                ActionRequestResult.ActionNotAvailable);
            }

            // Checked only when requested; when the machine is gone, the channel counts as
            // unavailable.
            if (failIfChannelBusy)
            {
                var available = actionClass switch
                {
                    ActionClass.NotAcknowledged => _machine?.IsActionChannelAvailable(ActionChannelIndex.Value) ?? false,
                    ActionClass.Acknowledged => _machine?.IsAcknowledgedActionChannelAvailable(ActionChannelIndex.Value) ?? false,
                    _ => throw new ArgumentOutOfRangeException(nameof(actionClass)),
                };

                if (!available)
                {
                    Logger?.LogChannelUnavailable(actionClass, actionType, actionValue);

                    return new CompletedActionRequest(
                    actionType,
                    actionValue,
                    ActionRequestStatus.Canceled,
                    ActionRequestResult.ActionNotAvailable);
                }
            }

            if (_machine == null)
            {
                return new CompletedActionRequest(
                    actionType,
                    actionValue,
                    ActionRequestStatus.Canceled,
                    ActionRequestResult.ActionNotAvailable);
            }

            // The send uses the configured channel index and the machine method that matches the
            // action class.
            var result = actionClass switch
            {
                ActionClass.NotAcknowledged => await _machine.SendActionAsync(ActionChannelIndex.Value, actionType, actionValue),
                ActionClass.Acknowledged => await _machine.SendAcknowledgedActionAsync(ActionChannelIndex.Value, actionType, actionValue),
                _ => throw new ArgumentOutOfRangeException(nameof(actionClass)),
            };

            var unit = GetUnit(ActionId.Get(actionType, actionClass));

            // The logging task is not awaited.
            Logger?.LogActionRequestAsync(result, actionClass, ActionDirection.ToMachine, unit);

            // A null result from the machine is replaced by a cancelled ActionNotAvailable
            // request, so callers get an object rather than null.
            return result ?? new CompletedActionRequest(
                   actionType,
                   actionValue,
                   ActionRequestStatus.Canceled,
                   ActionRequestResult.ActionNotAvailable);
        }

        private void SubscribePredefinedActions()
        {
            // Handles ping, active tool id, machine reset and axes output mode; set up on each
            // successful connect and removed again in Disconnect.
            _PredefinedActionHandlerSubscriptions =
            [
                _ActionHandler.ActionReceived(
                    (int)PredefinedActionType.Ping,
                    ActionClass.Acknowledged)
                .Subscribe(HandlePing),

                _ActionHandler.ActionReceived(
                    (int)PredefinedActionType.ActiveToolId,
                    ActionClass.NotAcknowledged)
                .Subscribe(HandleActiveToolId),

                _ActionHandler.ActionReceived((int)PredefinedActionType.MachineReseted, ActionClass.NotAcknowledged)
                    .Subscribe(HandleMachineReset),

                _ActionHandler.ActionReceived((int)PredefinedActionType.AxesOutputMode, ActionClass.NotAcknowledged)
                    .Subscribe(HandleAxesMode),
            ];
        }

        private void UnsubscribePredefinedActions()
        {
            // Does nothing when no subscriptions exist.
            _PredefinedActionHandlerSubscriptions?.Dispose();
            _PredefinedActionHandlerSubscriptions = null;
        }

        private void HandlePing(MachineRequest r)
        {
        }

        private void HandleActiveToolId(MachineRequest r)
        {
            // We have received an action to notify the active tool ID - or we may not receive one.
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Active tool ID from machine: {0} ({1})", r.ActionValue, Id);
            }
            // Updates the tool index source, which CurrentToolIndex forwards to its subscribers.
            _CurrentToolIndex.AddData(r.ActionValue);
        }

        private void HandleMachineReset(MachineRequest r)
        {
            // Cancel all calls
            _MachineResetSource.Cancel();
            _MachineResetSource.Dispose();
            // The old token is cancelled before it is replaced, so handlers started before the
            // reset see cancellation while later actions get the new token.
            _MachineResetSource = new CancellationTokenSource();

            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Handle machine reset cancellation token source re-created on instance {0}", Id);
            }

            // This handler is subscribed after a successful connect and removed in Disconnect
            // before _machine is cleared.
            _machine.Reset();

            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Handle machine reset on instance {0} completed", Id);
            }
        }

        /// <summary>
        /// The raw action value is passed to the model, which applies it to the axes' output modes;
        /// it is ignored while Model is null.
        /// </summary>
        private void HandleAxesMode(MachineRequest r)
        {
            // We have received an action to notify the axes output mode.
            Model?.UpdateAxisOutputModes(r.ActionValue);
        }

        /// <summary>
        /// License checks are switched off for the four predefined actions, so they keep working
        /// while the license is invalid.
        /// </summary>
        private void DisableLicenseCheckForPredefinedActions()
        {
            _ActionHandler.DisableLicenseVerification((int)PredefinedActionType.Ping, ActionClass.Acknowledged);
            _ActionHandler.DisableLicenseVerification((int)PredefinedActionType.ActiveToolId, ActionClass.NotAcknowledged);
            _ActionHandler.DisableLicenseVerification((int)PredefinedActionType.MachineReseted, ActionClass.NotAcknowledged);
            _ActionHandler.DisableLicenseVerification((int)PredefinedActionType.AxesOutputMode, ActionClass.NotAcknowledged);
        }
        #endregion

        /// <summary>
        /// Sets the aux value on the machine interface if connected.
        /// </summary>
        /// <param name="channelIndex">Which channel index to send the value on.</param>
        /// <param name="value">The value to be written.</param>
        public ToMachineDataUpdateResult SetAux(int channelIndex, double value)
        {
            // Returns MachineNotFound while no machine exists, instead of throwing.
            return _machine?.SetAux(channelIndex, value) ?? ToMachineDataUpdateResult.MachineNotFound;
        }

        /// <summary>
        /// Sets the aux values on the machine interface if connected.
        /// </summary>
        /// <param name="updateRequests">The values that should be sent</param>
        public void SetAux(params ToMachineDataUpdateRequest[] updateRequests)
        {
            // Does nothing while no machine exists.
            _machine?.SetAux(updateRequests);
        }

        /// <summary>
        /// Gets the amount of aux channels this interface supports
        /// </summary>
        public int AuxChannelCount => _machineConfiguration?.SignalLayout?.ToMachineAuxConfigurations?.Count ?? 0;

        /// <summary>
        /// Gets the channels used on this interface.
        /// </summary>
        public List<int> AuxChannelIndices => _machineConfiguration?.SignalLayout?.ToMachineAuxConfigurations?.Select(c => c.Index)?.ToList() ?? new List<int>();

        /// <summary>
        /// Forwards to the ActionHandler, which keeps the switch per action type and class.
        /// </summary>
        public void DisableLicenseVerification(int actionType, ActionClass actionClass)
        {
            _ActionHandler.DisableLicenseVerification(actionType, actionClass);
        }

        public void EnableLicenseVerification(int actionType, ActionClass actionClass)
        {
            _ActionHandler.EnableLicenseVerification(actionType, actionClass);
        }

        /// <summary>
        /// Tries to parse the passed XML configuration.
        /// </summary>
        /// <param name="xml">The XML content to parse.</param>
        /// <param name="configuration">Passes back the created configuration object.</param>
        /// <returns>True if successfully parsed otherwise false.</returns>
        public static bool TryParseConfiguration(string xml, [NotNullWhen(true)] out IMachineConfiguration configuration)
        {
            // Null or empty XML is rejected without an attempt to parse it.
            if (string.IsNullOrEmpty(xml))
            {
                configuration = null;
                return false;
            }

            try
            {
                // Parsing errors surface as exceptions, which the catch below turns into a false
                // result.
                configuration = MachineConfiguration.CreateFromXml(xml);
                // If this fails, it should throw some exception.
                return true;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error,
                        "Unable to parse machine configuration.");
                }

                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace,
                        "Exception: {0}.", ex.Message);
                }

                configuration = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to read, deserialize and parse a machine configuration from the provided file (path).
        /// </summary>
        /// <param name="configurationPath">The effective filename and path of the XML configuration file to read.</param>
        /// <param name="configuration">Contains the deserialized configuration on success.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public static bool TryReadConfigurationFromFile(string configurationPath, [NotNullWhen(true)] out IMachineConfiguration configuration, MachineManagerCpc1Settings machineSettings = null)
        {
            try
            {
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose,
                         "Reading machine configuration file from: {0}",
                         configurationPath);
                }

                // A null, empty or missing path is logged and returns false.
                if (string.IsNullOrEmpty(configurationPath) || !File.Exists(configurationPath))
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Configuration file not found: {0}.", configurationPath);
                    }

                    configuration = null;
                    return false;
                }

                var xml = File.ReadAllText(configurationPath);
                if (TryParseConfiguration(xml, out configuration))
                {
                    // Units are reconciled between the file and the settings object; without
                    // settings a throwaway object is used, so only the configuration side can
                    // change.
                    EnsureUnitsConfigAndXml(configuration, xml, machineSettings ?? new MachineManagerCpc1Settings());
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Read or parse failures of any kind end in a false result, with configuration set
                // to null.
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error,
                        "Unable to read configuration file {0}.",
                        configurationPath);
                }

                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace,
                        "Exception: {0}.", ex.Message);
                }
            }

            configuration = null;
            return false;
        }

        /// <summary>
        /// Changes the objects in memory only; nothing is saved here.
        /// </summary>
        private static void EnsureUnitsConfigAndXml(IMachineConfiguration configuration, string xml, MachineManagerCpc1Settings machineSettings)
        {
            // If an empty configuration is passed - stop here!
            if (string.IsNullOrEmpty(xml)) return;

            // Reset first, so the flag ends up true only when both units came from the file.
            machineSettings.IsUnitsReadFromConfigFile = false;

            // Example: a file with both units copies them into the settings. A file with only a
            // length unit has both of its units overwritten from the settings.
            if (configuration.MachineData.LengthUnit != null && configuration.MachineData.TemperatureUnit != null)
            {
                // The casts assume that the configuration's integer unit values match the
                // numbering of the localisation enums.
                machineSettings.LengthUnit = (Localization.LengthUnit)configuration.MachineData.LengthUnit;
                machineSettings.TemperatureUnit = (Localization.TemperatureUnit)configuration.MachineData.TemperatureUnit;
                machineSettings.IsUnitsReadFromConfigFile = true;
            }
            else
            {
                configuration.MachineData.LengthUnit = (int?)machineSettings.LengthUnit;
                configuration.MachineData.TemperatureUnit = (int?)machineSettings.TemperatureUnit;
            }
        }

        /// <summary>Validates the machine configuration.</summary>
        /// <param name="configuration">The configuration validate.</param>
        /// <returns>True if configuration was valid, otherwise false.</returns>
        public static bool IsMachineConfigurationValid(IMachineConfiguration configuration)
        {
            // Validate that the configuration isn't null.
            if (configuration == null)
            {
                return false;
            }

            if (configuration.MachineData == null)
            {
                return false;
            }

            // Validate the required: Signals > Signal layout.
            if (configuration.SignalLayout == null)
            {
                return false;
            }

            // Only presence is checked here; ids, channels and model details are checked later
            // during connect.
            return true;
        }

        private static bool TryParseInterfaceVersion(IMachineConfiguration configuration, out SemanticVersion interfaceVersion)
        {
            // Requires a configuration whose MachineData is set.
            ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
            // Uses the SemanticVersion parser from NuGet.Versioning, so the interface version must
            // be written in a form that parser accepts.
            return SemanticVersion.TryParse(configuration.MachineData.InterfaceVersion, out interfaceVersion);
        }

        /// <summary>
        /// Example: with no manager index, and action configurations listing channels 3 and then 1,
        /// the result is 3, the first in list order.
        /// </summary>
        private int GetMockActionChannelIndex(IMachineConfiguration configuration)
        {
            // Prefer the channel index set on this machine manager
            if (ActionChannelIndex.HasValue)
            {
                return ActionChannelIndex.Value;
            }

            // Check for action configurations and select the first configured index
            if (configuration.SignalLayout.ToMachineActionConfigurations.Count > 0)
            {
                return configuration.SignalLayout.ToMachineActionConfigurations.First().Index;
            }

            // Lastly, default to channel index 0
            return 0;
        }

        /// <summary>
        /// Changes nothing at or below Connecting, so a license result gathered during connect is
        /// applied by ConnectAsync itself.
        /// </summary>
        private void UpdateStatusFromLicense()
        {
            if (Status > MachineStatus.Connecting)
            {
                if (IsMachineLicenseInvalid)
                {
                    Status = MachineStatus.InvalidLicense;
                }
                else
                {
                    Status = MachineStatus.Connected;
                }
            }
        }

        /// <summary>
        /// Acknowledged and not-acknowledged actions are checked against separate channel lists; a
        /// missing configuration or layout counts as not configured.
        /// </summary>
        private static bool HasActionChannelConfiguration(IMachineConfiguration config, int channelIndex, ActionClass actionClass)
        {
            return actionClass switch
            {
                ActionClass.NotAcknowledged => config?.SignalLayout?.ToMachineActionConfigurations?.Any(c => c.Index == channelIndex) ?? false,
                ActionClass.Acknowledged => config?.SignalLayout?.ToMachineAcknowledgedActionConfigurations?.Any(c => c.Index == channelIndex) ?? false,
                _ => throw new ArgumentOutOfRangeException(nameof(actionClass)),
            };
        }

        /// <summary>
        /// Returns the description of the model's temperature or length unit when the action's
        /// metadata has that category, and null in every other case. Model is read whenever a
        /// category matches.
        /// </summary>
        private string GetUnit(ActionId actionId)
        {
            if (KnownActionsMetadata.TryGetValue(actionId, out var metadata) &&
                metadata.Unit is not null)
            {
                switch (metadata.Unit)
                {
                    case UnitCategory.Temperature:
                        return Model.TemperatureUnit.GetDescription();
                    case UnitCategory.Length:
                        return Model.LengthUnit.GetDescription();
                }
            }

            return null;
        }

        /// <summary>
        /// Converts a length action value to millimeters based on the machine length unit.
        /// </summary>
        private double EnsureMillimeter(int actionValue)
        {
            // mm values are in thousandths (2500 gives 2.5 mm) and inch values in ten-thousandths
            // (1000 gives 0.1 inch, or 2.54 mm); any other unit gives NaN.
            return Model.LengthUnit switch
            {
                Localization.LengthUnit.mm => actionValue / 1000.0,
                Localization.LengthUnit.inch => 25.4 * actionValue / 10000.0,
                _ => double.NaN
            };
        }

        private double EnsureCelsius(int actionValue)
        {
            // Celsius values pass through unchanged. For Fahrenheit, the subtraction and
            // multiplication happen in integers before division by 9.0, so 212 gives 180 * 5 / 9.0
            // = 100 °C; any other unit gives NaN.
            return Model.TemperatureUnit switch
            {
                Localization.TemperatureUnit.Celsius => actionValue,
                Localization.TemperatureUnit.Fahrenheit => (actionValue - 32) * 5 / 9.0,
                _ => double.NaN
            };
        }

        /// <summary>
        /// Both ids are required, and either one missing gives an empty key; the parts are
        /// upper-case hex joined by a dash.
        /// </summary>
        private static string GetLicenseRequestKey(ushort? manufacturerId, uint? machineId)
        {
            if (manufacturerId.HasValue == false || machineId.HasValue == false)
            {
                return string.Empty;
            }

            return $"{manufacturerId.Value:X}-{machineId.Value:X}";
        }

        #region IDisposable Support
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose everything!
                    Disconnect();

                    // Cleanup the subscriptions.
                    _cleanup.Dispose();

                    // Dispose the event logger when no longer needed
                    (Logger as IDisposable)?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region ISendEvent implementation

        /// <summary>
        /// Backing field for ConnectionStatus; it starts at the enum's default value.
        /// </summary>
        private ExternalServiceStatus connectionStatus;

        /// <summary>
        /// Moves an older single MachineSettings setup into a new per-service entry with a fresh
        /// Id. It runs only when MachineSettings exist, and leaves them untouched when the old
        /// configuration file is missing.
        /// </summary>
        public static void Migrate(ISettingsManager settingsManager, IStoragePathProvider storagePathProvider)
        {
            if (settingsManager.CheckIfSettingsExist<MachineSettings>())
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Migrating CPC1 configuration from old setup.");
                }

                MachineSettings currentSettings = settingsManager.GetSettings<MachineSettings>();
                if (currentSettings == null)
                {
                    return;
                }

                var oldConfigFile = Path.Combine(storagePathProvider.BasePath, "Machine", "MachineConfiguration.xml");
                // Nothing is migrated without the old configuration file.
                if (!File.Exists(oldConfigFile))
                {
                    // No old file to migrate
                    return;
                }

                Guid newTypeId = Guid.Parse(ServiceTypeGuidString);
                // The fresh Id names both the new service entry and its storage folder.
                Guid newId = Guid.NewGuid();

                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "New CPC1 ID: {0}", newId);
                }

                var newConfigFile = storagePathProvider.GetPathForFile("MachineConfiguration.xml", "ExternalServices", nameof(MachineManagerCpc1), newId.ToString());
                // The copies overwrite existing files; the originals are deleted only after the
                // new settings have been saved.
                File.Copy(oldConfigFile, newConfigFile, true);
                var oldLogFile = Path.Combine(storagePathProvider.BasePath, "Machine", "Log");
                // The old log is copied only when a file exists at that path.
                if (File.Exists(oldLogFile))
                {
                    var newLogFile = storagePathProvider.GetPathForFile("Log", "ExternalServices", nameof(MachineManagerCpc1), newId.ToString());
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "Copying log file from {0} to {1}", oldLogFile, newLogFile);
                    }
                    File.Copy(oldLogFile, newLogFile, true);
                }

                var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

                // Carries over the enabled state, auto-connect, host, channel and unit settings,
                // and points at the copied configuration file.
                var serviceConfig = new ServiceConfig
                {
                    ServiceId = newId,
                    IsEnabled = currentSettings.IsMachineConnectivityEnabled,
                    ServiceType = newTypeId,
                    IsAutoConnectEnabled = currentSettings.IsAutoConnectEnabled,
                    SpecificConfig = new MachineManagerCpc1Settings
                    {
                        HostName = currentSettings.HostName,
                        ActionChannelIndex = currentSettings.ActionChannelIndex,
                        IsUnitsReadFromConfigFile = currentSettings.IsUnitsReadFromConfigFile,
                        LengthUnit = currentSettings.LengthUnit,
                        TemperatureUnit = currentSettings.TemperatureUnit,
                        ConfigurationXmlFilePath = newConfigFile
                    }
                };

                var toolMachineSettings = settingsManager.GetSettings<ToolsMachineSettings>();
                // When aux export was enabled, the four aux data streams get a 50 ms minimum
                // period and all five aux functions are enabled. These keys must match the nameof
                // keys read in the constructor.
                if (toolMachineSettings.IsAuxSignalExportEnabled)
                {
                    TimeSpan defaultPeriodBetweenUpdates = TimeSpan.FromMilliseconds(50, 0);

                    serviceConfig.SendDataMinimumPeriodBetweenUpdates ??= new();
                    serviceConfig.SendDataMinimumPeriodBetweenUpdates["Temperature"] = defaultPeriodBetweenUpdates;
                    serviceConfig.SendDataMinimumPeriodBetweenUpdates["Load"] = defaultPeriodBetweenUpdates;
                    serviceConfig.SendDataMinimumPeriodBetweenUpdates["SurfaceFinish"] = defaultPeriodBetweenUpdates;
                    serviceConfig.SendDataMinimumPeriodBetweenUpdates["Vibration"] = defaultPeriodBetweenUpdates;

                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "Adding default update period for migrated CPC1 aux channels with value {0}", defaultPeriodBetweenUpdates);
                    }

                    serviceConfig.EnabledFunctions ??= new();
                    serviceConfig.EnabledFunctions["Temperature"] = true;
                    serviceConfig.EnabledFunctions["Load"] = true;
                    serviceConfig.EnabledFunctions["SurfaceFinish"] = true;
                    serviceConfig.EnabledFunctions["Vibration"] = true;
                    serviceConfig.EnabledFunctions["ToolConnectedAndReady"] = true;
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "Enabling migrated CPC1 aux channels");
                    }
                }

                // Stored under the new Id's string form, the same key the constructor and
                // ConnectAsync look up.
                externalConnectivitySettings.ServiceConfigs[newId.ToString()] = serviceConfig;
                externalConnectivitySettings.IsMachineConnectivityEnabled = currentSettings.IsMachineConnectivityEnabled;
                externalConnectivitySettings.IsAutoConnectEnabled = currentSettings.IsAutoConnectEnabled;
                settingsManager.SaveSettings(externalConnectivitySettings);

                File.Delete(oldConfigFile);
                // File.Delete does not throw when the old log file is absent.
                File.Delete(oldLogFile);
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "Deleted old configuration and log file");
                }

                // Removing the old settings makes later calls skip the migration.
                settingsManager.RemoveSettings<MachineSettings>();

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Successfully migrated CPC1 config");
                }
            }
        }
        #endregion

        #region IReceiveAction implementation

        /// <inheritdoc cref="IStartRecording.StartRecording" />
        public ReceiveAction<string> StartRecording { get; }

        /// <inheritdoc cref="IStopRecording.StopRecording" />
        public ReceiveAction<Unit> StopRecording { get; }

        /// <summary>
        /// Answered through readyToMachineDataSource, which ReadyToMachineOnNextAsync feeds.
        /// </summary>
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

        public ReceiveFunction<Unit, double?> GetBatteryLevel { get; }

        public ISingleDataSource<bool> ReadyToReceiveSource => _ReadyToReceiveSource;
        #endregion

        #region ISendDataStream implementation

        public SendDataInfo<LongIndexedValue<double>> Temperature { get; }

        public SendDataInfo<LongIndexedValue<double>> Load { get; }

        public SendDataInfo<LongIndexedValue<double>> Deflection { get; }

        public SendDataInfo<LongIndexedValue<double>> SurfaceFinish { get; }

        public SendDataInfo<LongIndexedValue<double>> Vibration { get; }

        public SendDataInfo<LongIndexedValue<double>> ToolLevelAngle { get; }

        /// <summary>
        /// Called when the source that produces temperature updates. If sourceVal is null then an aux channel update is attempted to be sent.
        /// </summary>
        private void SendTemperatureAux(LongIndexedValue<double> value)
        {
            // A null value is logged and nothing is sent.
            if (value is null)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "No temperature value to send on aux channel CPC1");
                }
                return;
            }

            // Temperature goes out on aux channel 1, rounded to one decimal, so 23.46 becomes
            // 23.5.
            var auxChannelIndex = 1;

            double sendValue = Math.Round(value.Value, 1);

            // SetAux reports MachineNotFound while disconnected; the result is only logged.
            ToMachineDataUpdateResult result = SetAux(auxChannelIndex, sendValue);
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Sending temperature on aux channel {0} with value {1}, result: {2}", auxChannelIndex, sendValue, result);
            }
        }

        /// <summary>
        /// Called when the source that produces vibration updates. If sourceVal is null then an aux channel update is attempted to be sent.
        /// </summary>
        private void SendVibrationAux(LongIndexedValue<double> value)
        {
            if (value is null)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, $"No vibration value to send on aux channel CPC1");
                }
                return;
            }

            // Vibration goes out on aux channel 2 as a percentage clamped to 0 to 100, so 0.456
            // becomes 45.6 and 1.2 becomes 100.
            var auxChannelIndex = 2;

            double sendValue = Math.Round(value.Value * 100.0, 1);
            sendValue = NumberOperations.SetBetween(sendValue, 0, 100);

            ToMachineDataUpdateResult result = SetAux(auxChannelIndex, sendValue);
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Sending vibration on aux channel {0} with value {1}, result: {2}", auxChannelIndex, sendValue, result);
            }
        }

        /// <summary>
        /// Called when the source that produces surface finish updates. If sourceVal is null then an aux channel update is attempted to be sent.
        /// </summary>
        private void SendSurfaceFinishAux(LongIndexedValue<double> value)
        {
            if (value is null)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "No surface finish value to send on aux channel CPC1");
                }
                return;
            }

            // Surface finish goes out on aux channel 3, scaled and clamped like vibration, so
            // 0.873 becomes 87.3.
            var auxChannelIndex = 3;

            double sendValue = Math.Round(value.Value * 100.0, 1);
            sendValue = NumberOperations.SetBetween(sendValue, 0, 100);

            ToMachineDataUpdateResult result = SetAux(auxChannelIndex, sendValue);
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Sending surface finish on aux channel {0} with value {1}, result: {2}", auxChannelIndex, sendValue, result);
            }
        }

        /// <summary>
        /// Called when the source that produces load updates. If sourceVal is null then an aux channel update is attempted to be sent.
        /// </summary>
        private void SendLoadAux(LongIndexedValue<double> value)
        {
            if (value is null)
            {
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "No load value to send on aux channel CPC1");
                }
                return;
            }

            // Load goes out on aux channel 4 as a percentage without clamping, so 1.25 becomes
            // 125.
            var auxChannelIndex = 4;

            double sendValue = Math.Round(value.Value * 100.0, 1);

            ToMachineDataUpdateResult result = SetAux(auxChannelIndex, sendValue);
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Sending load on aux channel {0} with value {1}, result: {2}", auxChannelIndex, sendValue, result);
            }
        }

        public SendDataInfo<bool> ToolConnectedAndReady { get; }

        public SendDataInfo<(int index, bool value)> ToolInCut { get; }

        public SendDataInfo<(int index, bool value)> BatteryOk { get; }

        public SendDataInfo<(int index, bool value)> ToolChangeNeeded { get; }

        private void SendToolConnectedAndReadyStatus(bool value)
        {
            // The ready flag goes out on aux channel 5 as 1 or 0.
            var auxChannelIndex = 5;

            var sendValue = value ? 1 : 0;

            ToMachineDataUpdateResult result = SetAux(auxChannelIndex, sendValue);

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Sending tool connected and ready status on aux channel {0} with value {1}, result: {2}", auxChannelIndex, sendValue, result);
            }
        }
        #endregion

        #region IReceiveDataStream implementation

        public ReceiveAction<string> MachineName { get; }

        public ReceiveAction<string> ManufacturerName { get; }

        public ReceiveAction<string> ModelName { get; }

        public ReceiveAction<string> SerialNumber { get; }

        public ReceiveAction<string> LicenseRequestKey { get; }

        public ReceiveAction<IReadOnlyList<MachineAxisInfo>> AxesInformation { get; }

        /// <summary>
        /// A read-only wrapper over the live list, so it reflects each rebuild; consumers learn of
        /// rebuilds through DataSourcesUpdated.
        /// </summary>
        public IReadOnlyList<ReceiveDataStreamInfo> DataSources => dataSources.AsReadOnly();

        #region ICanSetServiceEnabled

        /// <summary>
        /// Example: with no configured name and host "press", the result is "CPC1 press"; without a
        /// usable settings entry it is "CPC1*".
        /// </summary>
        private string GetName()
        {
            if (settingsManager != null)
            {
                var externalCOnnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

                if (externalCOnnectivitySettings.ServiceConfigs.TryGetValue(Id.ToString(), out var serviceConfig))
                {
                    if (serviceConfig.Name is not null)
                    {
                        return serviceConfig.Name;
                    }
                    else if (serviceConfig.SpecificConfig is MachineManagerCpc1Settings machineSettings && !string.IsNullOrEmpty(machineSettings.HostName))
                    {
                        return "CPC1 " + machineSettings.HostName;
                    }
                }
            }

            return "CPC1*";
        }

        /// <summary>
        /// Read from the settings on every access.
        /// </summary>
        public string Name => GetName();

        public ExternalServiceStatus ConnectionStatus
        {
            get => connectionStatus;
            private set
            {
                // The event fires on every assignment, even when the value does not change.
                ExternalServiceStatus oldStatus = connectionStatus;
                connectionStatus = value;
                OnConnectionStatusChanged(oldStatus, value);
            }
        }

        private void OnConnectionStatusChanged(ExternalServiceStatus oldStatus, ExternalServiceStatus newStatus)
        {
            ConnectionStatusChanged?.Invoke(this, new Common.ValueChangedEventArgs<ExternalServiceStatus>(oldStatus, newStatus));
        }

        public event EventHandler<Common.ValueChangedEventArgs<ExternalServiceStatus>> ConnectionStatusChanged;
        #endregion

        #region ISymetrySendEvent implementation

        private async Task<SendEventResult> SendVibrationOutsideOfLimitAsync(int? channelIndex = null)
        {
            // Events are sent only once ConnectionStatus has reached Connected; before that, the
            // result is Disconnected and nothing is sent.
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }

            // Sent as an acknowledged action with value 0, failing at once when the channel is
            // busy, and requiring a valid license.
            var result = await SendActionAsync(
                (int)ToolingActionType.VibrationOutsideOfLimit,
                0,
                ActionClass.Acknowledged,
                true, // failIfChannelBusy
                true);

            // Waits for the machine to finish the request. Success needs both a Success result and
            // a Completed status; anything else gives Failed.
            await result.WaitAsync();

            if (result.Result == ActionRequestResult.Success
                && result.Status == ActionRequestStatus.Completed)
            {
                return SendEventResult.Success;
            }

            return SendEventResult.Failed;
        }

        private async Task<SendEventResult> SendTemperatureOutsideOfLimitAsync(int? channelIndex = null)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }

            var result = await SendActionAsync(
                (int)ToolingActionType.TemperatureOutsideOfLimit,
                0,
                ActionClass.Acknowledged,
                true, // failIfChannelBusy
                true);

            await result.WaitAsync();

            if (result.Result == ActionRequestResult.Success
                && result.Status == ActionRequestStatus.Completed)
            {
                return SendEventResult.Success;
            }

            return SendEventResult.Failed;
        }

        private async Task<SendEventResult> SendLoadOutsideOfLimitAsync(int? channelIndex = null)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }

            var result = await SendActionAsync(
                (int)ToolingActionType.LoadOutsideOfLimit,
                0,
                ActionClass.Acknowledged,
                true, // failIfChannelBusy
                true);

            await result.WaitAsync();

            if (result.Result == ActionRequestResult.Success
                && result.Status == ActionRequestStatus.Completed)
            {
                return SendEventResult.Success;
            }

            return SendEventResult.Failed;
        }

        private async Task<SendEventResult> SendDeflectionOutsideOfLimitAsync(int? channelIndex = null)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }

            var result = await SendActionAsync(
                (int)ToolingActionType.DeflectionOutsideOfLimit,
                0,
                ActionClass.Acknowledged,
                true, // failIfChannelBusy
                true);

            await result.WaitAsync();

            if (result.Result == ActionRequestResult.Success
                && result.Status == ActionRequestStatus.Completed)
            {
                return SendEventResult.Success;
            }

            return SendEventResult.Failed;
        }

        private async Task<SendEventResult> SendSupplyVoltageLowAsync(int? channelIndex = null)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }

            // Unlike the other events, supply voltage low is sent even when the channel is busy.
            var result = await SendActionAsync(
                (int)ToolingActionType.SupplyVoltageLow,
                0,
                ActionClass.Acknowledged,
                false, // Let's try anyway - do not fail if busy.
                true);

            await result.WaitAsync();

            if (result.Result == ActionRequestResult.Success
                && result.Status == ActionRequestStatus.Completed)
            {
                return SendEventResult.Success;
            }

            return SendEventResult.Failed;
        }

        private async Task<SendEventResult> SendSystemUnavailableAsync(int? channelIndex = null)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }

            var result = await SendActionAsync(
                (int)ToolingActionType.SystemUnavailable,
                0,
                ActionClass.Acknowledged,
                true, // failIfChannelBusy
                true);

            await result.WaitAsync();

            if (result.Result == ActionRequestResult.Success
                && result.Status == ActionRequestStatus.Completed)
            {
                return SendEventResult.Success;
            }

            return SendEventResult.Failed;
        }

        public SendEventFunction LoadOutsideOfLimit { get; }

        public SendEventFunction VibrationOutsideOfLimit { get; }

        public SendEventFunction DeflectionOutsideOfLimit { get; }

        public SendEventFunction TemperatureOutsideOfLimit { get; }

        public SendEventFunction SupplyVoltageLow { get; }

        public SendEventFunction SystemUnavailable { get; }

        public SendEventFunction ClearAlarms { get; }
        #endregion

        #region IMockConnectivity

        public IObservable<Unit> DataSourcesUpdated => dataSourcesUpdated;

        /// <summary>
        /// Runs synchronously and returns an already completed task.
        /// </summary>
        public Task DisconnectAsync()
        {
            // Clears the connection intent before tearing the connection down.
            ShouldBeConnected = false;
            Disconnect();

            return Task.CompletedTask;
        }

        private bool _IsEnabled;

        public bool IsEnabled
        {
            get => _IsEnabled;
            private set
            {
                _IsEnabled = value;
                (this as ICanSetServiceEnabled)?.SetAllServiceEnabled(IsEnabled);
                // Disabling also reports Disabled; enabling leaves ConnectionStatus for the next
                // connect to set.
                if (!IsEnabled)
                {
                    ConnectionStatus = ExternalServiceStatus.Disabled;
                }
                isEnabledSubject.OnNext(value);
            }
        }

        public IObservable<bool> IsEnabledObservable => isEnabledSubject.AsObservable();

        public async Task EnableAsync()
        {
            // When already enabled, no connect is started.
            if (IsEnabled) return;

            IsEnabled = true;
            await ConnectAsync();
        }

        public async Task DisableAsync()
        {
            // Reported as Disabled first, even when already disabled. DisconnectAsync may then set
            // Disconnected, and the IsEnabled setter sets Disabled again at the end.
            ConnectionStatus = ExternalServiceStatus.Disabled;

            if (!IsEnabled) return;

            await DisconnectAsync();
            IsEnabled = false;
        }

        public bool IsMockAvailable => _dataBridge is MockDataBridge;

        /// <summary>
        /// Requires the mock bridge to report Operational and the connection to be Connected.
        /// </summary>
        public bool IsMockRunning => _dataBridge is MockDataBridge mockDataBridge &&
                                     mockDataBridge.Status == DataBridgeStatus.Operational &&
                                     ConnectionStatus == ExternalServiceStatus.Connected;

        /// <summary>
        /// No mock control is offered, and the start and stop calls below do nothing.
        /// </summary>
        public bool CanControlMockFunctionality => false;

        // The Mock control does not change connection for the CPC1 machine.
        public void StartMockFunctionality() { }

        public void StopMockFunctionality() { }

        private readonly Subject<Unit> mockUpdatedSubject = new Subject<Unit>();

        public IObservable<Unit> MockUpdatedObservable => mockUpdatedSubject;

        #endregion

        public Guid Id { get; }

        public Guid ServiceType => Guid.Parse(ServiceTypeGuidString);

        /// <summary>
        /// Set by ConnectAsync once it passes the enabled check, and cleared only by
        /// DisconnectAsync.
        /// </summary>
        public bool ShouldBeConnected { get; private set; }

        public bool IsIncludedInWatchdog { get; set; }

        public bool IsRecordingEnabled { get; set; }

        public IReadOnlyDictionary<string, ISingleDataSource<Int64>> ClockDataSources { get; }
        #endregion
    }
}
