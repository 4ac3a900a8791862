/*
 * Connects a silent-tools backend to the machine's external connectivity. Actions received from
 * outside go to the currently monitored tool: machine reset, cut sensitivity, load offset reset,
 * ready-to-machine, start/stop recording and battery level. The tool's streaming signals and ready
 * state are pushed back out through send channels. When the active tool changes, ToolChanged
 * stores it in _monitoredTool, rebuilds the aux export and outgoing subscriptions, and may create
 * a process monitor for the tool's machine channel; MachineChannelChanged rebuilds that monitor
 * later. A cancellation source guarded by machineResetLock lets a machine reset stop a recording
 * that is running.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools
{
    /// <summary>
    /// Backend for silent tools, built on the generic BrameNia backend with silent-tools
    /// representation, tool and tool-information types, and exposed as ISilentToolsBackend.
    /// </summary>
    public class SilentToolsBackend : BrameNiaBackend<SilentToolsRepresentation, SilentToolsPlusTool, SilentToolsToolInformation>, ISilentToolsBackend
    {
        #region private readonly

        private readonly IConfigurationImportService configurationImportService;
        private readonly ISendEvent sendEvent;
        private readonly IReceiveAction receiveAction;
        private readonly ISendDataStream sendDataStream;
        private readonly ISendStatus sendStatus;
        private readonly IExternalConnectivity externalConnectivity;
        private readonly IReceiveStatus receiveStatus;

        #endregion private readonly

        #region using

        /// <summary>
        /// Holds the outgoing stream and status subscriptions for the current tool; ToolChanged
        /// disposes and replaces it, so only the latest tool feeds the send channels.
        /// </summary>
        private CompositeDisposable sendDataSubscriptions;
        #endregion using

        #region private

        /// <summary>
        /// Preset id from the latest HandleStartRecording; StopRecordingAsync passes it to the
        /// recorder, and it stays null until a start action has been accepted.
        /// </summary>
        private string _processID;
        /// <summary>
        /// Guards every read and replacement of stopRecordingOnReset, because start, stop and reset
        /// actions arrive on separate observable callbacks.
        /// </summary>
        private readonly object machineResetLock = new();
        /// <summary>
        /// Created by StartRecordingAsync; cancelling it from HandleMachineReset runs the
        /// registered callback that stops the recording. Null whenever no recording can be stopped
        /// by a reset.
        /// </summary>
        private CancellationTokenSource stopRecordingOnReset = null;

        /// <summary>
        /// Set by MachineChannelChanged and never cleared here, so after the first channel change
        /// ToolChanged no longer takes its channel from the Cpc1 machine manager.
        /// </summary>
        private bool machineChannelChangedTriggered = false;
        /// <summary>
        /// Process monitor for the monitored tool's machine channel; it is disposed before being
        /// recreated on channel or tool changes.
        /// </summary>
        private ToolProcessMonitor _processMonitor;

        private readonly ToolsMachineSettings _machineSettings;
        /// <summary>
        /// Tool last reported by ActiveToolRepresentation_Changed; it may be null, and the action
        /// handlers read its state at the time each action arrives.
        /// </summary>
        private SilentToolsRepresentation _monitoredTool;
        /// <summary>
        /// Export bound to the current tool's streaming and setup data; it is replaced, with the
        /// old one disposed, on each tool change that has both.
        /// </summary>
        private SilentToolsAuxExport _auxExport;
        #endregion

        public SilentToolsBackend(
            IOptionsMonitor<BackendConfig> backendConfig,
            ISystemInfoService systemIdService,
            IStoragePathProvider storagePathProvider,
            ISettingsManager settingsManager,
            INotificationService notificationService,
            IDeviceWatcherProvider deviceWatcherProvider,
            IStatusManager statusManager,
            IDataModelRecorderService dataModelRecorder,
            ICurrentToolService currentToolService,
            MachineChannelToolService channelToolService,
            IToolInformationDatabaseService toolInformationDatabaseService,
            IServiceProvider serviceProvider,
            IReceiveToolIndex toolIndexSource,
            IConfigurationImportService configurationImportService,
            ISendEvent sendEvent,
            IReceiveAction receiveAction,
            ISendDataStream sendDataStream,
            ISendStatus sendStatus,
            IExternalConnectivity externalConnectivity,
            IReceiveStatus receiveStatus)
            : base(backendConfig.Get(nameof(SilentToolsBackend)), systemIdService, storagePathProvider, settingsManager, notificationService, deviceWatcherProvider, statusManager, currentToolService, channelToolService, toolInformationDatabaseService, serviceProvider, dataModelRecorder, toolIndexSource)
        {
            // The base backend receives the BackendConfig entry named after this class; the
            // remaining services are kept here for action handling and data sending.
            this.configurationImportService = configurationImportService;
            this.sendEvent = sendEvent;
            this.receiveAction = receiveAction;
            this.sendDataStream = sendDataStream;
            this.sendStatus = sendStatus;
            this.externalConnectivity = externalConnectivity;
            this.receiveStatus = receiveStatus;
            _machineSettings = settingsManager.GetSettings<ToolsMachineSettings>();

            // The tool-change handler is attached before the action subscriptions, so later
            // actions can act on the tool it tracks.
            ActiveToolRepresentation_Changed += ToolChanged;
            SubscribeReceiveActions();
        }

        /// <summary>
        /// Wires each receive channel to its handler. A channel left null by the connectivity layer
        /// is skipped through the null-conditional access. For most actions only the Data payload
        /// is forwarded; ReadyToMachine and GetBatteryLevel keep the whole action object so they
        /// can add result tasks.
        /// </summary>
        private void SubscribeReceiveActions()
        {
            //Subscribe to MachineReset
            receiveAction.MachineReset?.ReceivedActionObservable
                .Select(v => v?.Data).Subscribe(HandleMachineReset);

            //Subscribe to SetInCutSensitivity
            receiveAction.SetInCutSensitivity?.ReceivedActionObservable
                .Select(v => v?.Data).Subscribe(SetCutDetectionSensitivityAsync);

            //Subscribe to ResetLoadOffset
            receiveAction.ResetLoadOffset?.ReceivedActionObservable
                .Select(v => v?.Data).Subscribe(HandleResetLoadOffset);

            //Subscribe to ReadyToMachine
            receiveAction.ReadyToMachine?.ReceivedActionObservable
                .Subscribe(HandleReadyToMachine);

            //Subscribe to StartRecording
            receiveAction.StartRecording?.ReceivedActionObservable
                .Select(v => v?.Data).Subscribe(HandleStartRecording);

            //Subscribe to StopRecording
            receiveAction.StopRecording?.ReceivedActionObservable
                .Select(v => v?.Data).Subscribe(HandleStopRecording);

            // Subscribe to GetBatteryLevel
            receiveAction.GetBatteryLevel?.ReceivedActionObservable
                .Subscribe(HandleGetBatteryLevel);

            //Make resetLoadOffset automatically when a NC program starts
            receiveStatus.ProcessActive?.ReceivedActionObservable
                .Where(v => v != null)
                .Select(v => v?.Data ?? false)
                .DistinctUntilChanged()
                .Where(b => b == true)
                .Select(v => (Unit?)new Unit())
                .Subscribe(HandleResetLoadOffset);

        }

        /// <summary>
        /// Answers a battery-level request by adding result tasks to the action. It only answers
        /// when a monitored tool with streaming data is Ready and the reading is not negative.
        /// Otherwise it returns without adding a task.
        /// </summary>
        private void HandleGetBatteryLevel(ReceiveActionData<Unit, double?> data)
        {
            if (data == null)
            {
                return;
            }

            Log.Write(LogLevel.Information, "GetBatteryLevel action received.");

            _ = data.ChannelIndex;

            // Check if we have a monitored tool and streaming data
            if (_monitoredTool == null || _monitoredTool.StreamingData == null)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "GetBatteryLevel action received but no monitored tool or streaming data available.");
                }
                return;
            }

            if (_monitoredTool.State != ToolRepresentationState.Ready)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "GetBatteryLevel action received but tool state is not ready: {0}", _monitoredTool.State);
                }
                return;
            }

            // Get battery information from SilentToolsStreamingData.BatteryPercentage
            var batteryStatus = _monitoredTool.StreamingData.BatteryPercentage.Output;

            // Validate battery level
            if (batteryStatus < 0.0)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Battery percentage is invalid: {0}", batteryStatus);
                }
                return;
            }

            // Log battery percentage information if info level is enabled
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Battery percentage: {0:F2}", batteryStatus);
            }

            // Return the battery percentage value
            data.Tasks.Add(
                Task.FromResult(
                    ActionReturnValue<double?>.Ok(batteryStatus)
                )
            );

            // Add reset task that returns 0 after a short delay
            var resetTask = Task.Delay(2000).ContinueWith(_ =>
                ActionReturnValue<double?>.Ok(0.0)
            );

            data.Tasks.Add(resetTask);
        }

        /// <summary>
        /// Shortens a serial number for display. A 20-character serial keeps its last 9 characters.
        /// Shorter serials, and serials of other lengths, keep their last 6. For example
        /// "ABCDEF123456" becomes "123456", while a 4-character serial is returned unchanged. Null
        /// or empty input gives an empty string.
        /// </summary>
        public override string ConvertToDisplaySerialNumber(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return string.Empty;
            }

            if (serialNumber.Length == 20)
            {
                return serialNumber[^9..];
            }
            // For all silent tools - display last 6 digits of serial number
            if (serialNumber.Length < 6)
            {
                return serialNumber;
            }
            return serialNumber[^6..]; // Last 6 digits
        }

        /// <summary>
        /// Starts a recording for a preset when the current tool is Ready. The preset id is stored
        /// as the process id both here and in the recorder metadata before recording starts.
        /// Because the method is async void, failures are caught and logged here, since they could
        /// not reach any caller.
        /// </summary>
        private async void HandleStartRecording(string presetId)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Start recording action received: {0}", presetId);
            }

            if (CurrentToolService.CurrentTool == null || CurrentToolService.CurrentTool.State != ToolRepresentationState.Ready)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Start recording action ignored as current tool is null or state not ready.");
                }
                return;
            }

            _processID = presetId;
            // Set the ProcessId in MetadataService
            DataModelRecorder.MetadataService.ProcessId = _processID;
            try
            {
                await StartRecordingAsync();
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, "Start recording failed: {0}", ex);
            }
        }

        private async void HandleStopRecording(Unit? _)
        {
            await StopRecordingAsync();
        }


        /// <summary>
        /// Creates a new reset-cancellation source for this recording, then starts the data-model
        /// recorder for the current tool with the machining-process purpose.
        /// </summary>
        public async Task StartRecordingAsync()
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "ST backend - StartRecordingAsync ");
            }

            // Reset the cancellation token
            lock (machineResetLock)
            {
                // A source left over from an earlier start is disposed before being replaced, so
                // only the newest recording is tied to a machine reset.
                stopRecordingOnReset?.Dispose();
                stopRecordingOnReset = new CancellationTokenSource();
                // Registered callbacks run synchronously inside Cancel, so a reset calls
                // HandleStopRecording on the resetting thread; it takes the same lock again, which
                // Monitor allows on one thread.
                stopRecordingOnReset.Token.Register(() =>
                {
                    HandleStopRecording(null);
                });
            }

            await DataModelRecorder.StartRecordingAsync(CurrentToolService.CurrentTool, BrameNiaDataModelPurposeIds.MachiningProcessRecordingGuid);
        }

        /// <summary>
        /// Stops a running recording when the machine resets, by cancelling the source set up in
        /// StartRecordingAsync. It does nothing if no recording source exists.
        /// </summary>
        public void HandleMachineReset(Unit? _)
        {
            lock (machineResetLock)
            {
                stopRecordingOnReset?.Cancel();
                stopRecordingOnReset?.Dispose();
                stopRecordingOnReset = null;
            }
        }


        /// <summary>
        /// Removes the reset source without cancelling it, so its callback does not fire, then asks
        /// the recorder to stop under the stored process id.
        /// </summary>
        private Task<BrameNiaDataModel> StopRecordingAsync()
        {
            lock (machineResetLock)
            {
                stopRecordingOnReset?.Dispose();
                stopRecordingOnReset = null;
            }
            return DataModelRecorder.StopRecordingAsync(_processID);

        }

        /// <summary>
        /// Stores a new cut-detection sensitivity on the monitored tool. Null values, and tools
        /// that are missing or not Ready, are ignored.
        /// </summary>
        private async void SetCutDetectionSensitivityAsync(double? sensitivity)
        {
            if (!sensitivity.HasValue)
            {
                return;
            }

            if (_monitoredTool is {State: ToolRepresentationState.Ready })
            {
                await _monitoredTool.SaveCutDetectionSensitivityAsync(sensitivity.Value);
            }
        }

        /// <summary>
        /// Resets the load offset only on a Ready monitored tool. It is called by the
        /// ResetLoadOffset action and on every false-to-true change of ProcessActive: the sequence
        /// false, true, true, false, true resets twice.
        /// </summary>
        private void HandleResetLoadOffset(Unit? v)
        {
            if (_monitoredTool is { State: ToolRepresentationState.Ready })
            {
                _monitoredTool.ResetLoadOffset();
            }
        }

        /// <summary>
        /// Adds the readiness answer as a task on the action, so the sender receives true or false.
        /// A null action is ignored.
        /// </summary>
        private void HandleReadyToMachine(ReceiveActionData<Unit, bool>? actionData)
        {
            if (actionData == null)
            {
                return;
            }
            // Do return whether tool is ready to be used or not (but also return error if failed, which will notify user).
            actionData.Tasks.Add(ReadyToMachine(actionData.CancellationToken ?? CancellationToken.None));
        }

        /// <summary>
        /// When the tool passes every readiness check, its load offset is reset before true is
        /// returned, so machining starts from a zeroed load; otherwise the result is Ok(false), not
        /// an error.
        /// </summary>
        private Task<ActionReturnValue<bool>> ReadyToMachine(CancellationToken cancellationToken)
        {
            if (CheckIfReadyToMachine())
            {
                _monitoredTool?.ResetLoadOffset();
                return Task.FromResult(ActionReturnValue<bool>.Ok(true));
            }
            return Task.FromResult(ActionReturnValue<bool>.Ok(false));
        }

        /// <summary>
        /// Returns true if tool is ready to be used.
        /// </summary>
        /// <returns></returns>
        private bool CheckIfReadyToMachine()
        {
            // Checks run in order, and the first failing check decides the result.
            var result = true;
            if (_monitoredTool == null)
            {
                result = false;
            }
            // Make sure tool is connected
            else if (_monitoredTool.State != ToolRepresentationState.Ready)
            {
                result = false;
            }
            // Check electronics state - Ready=0
            else if (_monitoredTool.ElectronicsState != ElectronicsState.Ok)
            {
                result = false;
            }
            // Don't allow new process if FW upgrade is ongoing
            else if (_monitoredTool.IsSystemUnavailable.Output)
            {
                result = false;
            }
            // No streaming data
            else if (_monitoredTool.StreamingData == null)
            {
                result = false;
            }
            // Battery low
            else if (_monitoredTool.StreamingData.BatteryPercentage.Output < 5.5 && _monitoredTool.StreamingData.ExternalPowerConnected.Output == false)
            {
                result = false;
            }
            // Temperature too hot or cold
            else
            {
                var temperature = _monitoredTool.StreamingData.Temperature.Output;

                // Allowed range is from 10 up to the configured TemperatureLimitHigh, both ends
                // included; for example 9.5 fails, and 10 passes if it is within the high limit.
                if (temperature < 10 || temperature > _machineSettings.TemperatureLimitHigh)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the process monitor for the monitored tool's new machine channel. It also marks
        /// that a channel change has happened, so ToolChanged stops taking the channel from the
        /// Cpc1 manager.
        /// </summary>
        protected override void MachineChannelChanged()
        {
            // If the tool is logging manually when the machine channel changed notification occurs, 
            // we don't want to restart logging with the new local cutting data channel.
            // The event MachineChannelChanged can be triggered when the ActionChannelIndex property is not initialized yet
            machineChannelChangedTriggered = true;

            // Channel changed, dispose _processMonitor before BrameNiaBackend update CurrentTool
            _processMonitor?.Dispose();

            if (_monitoredTool?.StreamingData == null || _monitoredTool.SetupData == null)
            {
                // Tool has no streaming data or setup data, skip
                return;
            }

            // Get the channel used for this tool
            var machineChannel = MachineChannelService.GetChannel(_monitoredTool);
            // A tool with no assigned channel is left without a process monitor, since the old one
            // was disposed above.
            if (!machineChannel.HasValue)
            {
                // Tool has no channel, skip
                return;
            }

            // (Re)create the process monitor
            CreateProcessMonitorForCurrentTool(machineChannel.Value);
        }

        /// <summary>
        /// Handles a new active tool: it stores it, and if the tool has both streaming and setup
        /// data, rebinds the process monitor, aux export and outgoing subscriptions to it. A tool
        /// lacking either is stored but nothing is rebound.
        /// </summary>
        private void ToolChanged(object? sender, ValueChangedEventArgs<SilentToolsRepresentation> e)
        {
            _monitoredTool = e.NewValue;
            if (_monitoredTool?.StreamingData == null || _monitoredTool.SetupData == null)
            {
                // Tool has no streaming data or setup data, skip
                return;
            }

            // Before any channel change has happened, the channel comes from the Cpc1 machine
            // manager's ActionChannelIndex; the tool is registered as active there and gets a
            // process monitor for that channel.
            if (!machineChannelChangedTriggered)
            {
                // Only the current selected tool in MachineManagerCpc1 is allowed to send cutting data
                var hasCpc1 = externalConnectivity.ExternalServices.Any(d => d.ServiceType == Guid.Parse(MachineManagerCpc1.ServiceTypeGuidString));
                if (hasCpc1)
                {
                    var mgr = externalConnectivity.ExternalServices.OfType<MachineManagerCpc1>().FirstOrDefault();
                    if (mgr != null && mgr.ActionChannelIndex != null)
                    {
                        var newChannel = mgr.ActionChannelIndex;

                        MachineChannelService.UpdateActiveTools(newChannel, _monitoredTool);
                        _processMonitor?.Dispose();
                        CreateProcessMonitorForCurrentTool(newChannel.Value);
                    }
                }
            }

            _auxExport?.Dispose();

            _auxExport = new SilentToolsAuxExport(_monitoredTool.StreamingData, _monitoredTool.SetupData, sendDataStream, _monitoredTool,
                SettingsManager.GetSettings<ToolsMachineSettings>());

            // Ensure that the dispose clear the old subscriptions
            sendDataSubscriptions?.Dispose();
            sendDataSubscriptions = new CompositeDisposable();

            // Each outgoing stream the connectivity layer exposes is fed from the matching
            // StreamingData signal; streams that are null are not subscribed.
            if (sendDataStream.Temperature is not null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.Temperature.WithIndex().Subscribe(sendDataStream.Temperature.Send));
            }
            if (sendDataStream.Load is not null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.Load.WithIndex().Subscribe(sendDataStream.Load.Send));
            }
            if (sendDataStream.Vibration is not null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.Vibration.WithIndex().Subscribe(sendDataStream.Vibration.Send));
            }
            if (sendDataStream.Deflection is not null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.Deflection.WithIndex().Subscribe(sendDataStream.Deflection.Send));
            }
            if (sendDataStream.SurfaceFinish is not null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.SurfaceFinish.WithIndex().Subscribe(sendDataStream.SurfaceFinish.Send));
            }

            if (sendDataStream.ToolLevelAngle is not null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.ToolLevelAngle.WithIndex().Subscribe(sendDataStream.ToolLevelAngle.Send));
            }

            if (sendStatus.ToolConnectedAndReady is not null)
            {
                // Get initial status manually, then observe future changes
                var initialStatus = _monitoredTool.State == ToolRepresentationState.Ready;
                // FromEventPattern attaches the StateChanged handler on subscribe and runs the
                // remove handler when the subscription is disposed. StartWith sends the current
                // readiness first, and DistinctUntilChanged drops repeats, so only actual
                // Ready/not-Ready switches are sent.
                var connectedAndReady = Observable.FromEventPattern<ValueChangedEventArgs<ToolRepresentationState>>(
                        h => _monitoredTool.StateChanged += h,
                        h => _monitoredTool.StateChanged -= h)
                    .Select(x => x.EventArgs.NewValue == ToolRepresentationState.Ready)
                    .StartWith(initialStatus)
                    .DistinctUntilChanged();

                sendDataSubscriptions.Add(connectedAndReady.Subscribe(sendStatus.ToolConnectedAndReady.Send));
            }
        }

        /// <summary>
        /// Creates the process monitor through the service provider. The tool's streaming data,
        /// setup data, unavailability flag, machine settings and channel are passed explicitly, and
        /// the rest of its constructor is resolved from the container. It does nothing for tools
        /// lacking streaming or setup data.
        /// </summary>
        private void CreateProcessMonitorForCurrentTool(int machineChannel)
        {
            if (_monitoredTool?.StreamingData == null || _monitoredTool.SetupData == null)
            {
                // Tool has no streaming data or setup data, skip
                return;
            }

            // Create process monitor
            _processMonitor =
                ActivatorUtilities.CreateInstance<ToolProcessMonitor>(
                    ServiceProvider,
                    _monitoredTool.StreamingData,
                    _monitoredTool.SetupData,
                    _monitoredTool.IsSystemUnavailable,
                    _machineSettings,
                    machineChannel);

            // Only silent-tools streaming data is told about the new monitor; other streaming data
            // types just keep the reference in _processMonitor.
            if (_monitoredTool.StreamingData is SilentToolsStreamingData it)
                it.SetProcessMonitor(_processMonitor);
        }
    }
}
