/*
 * Connects the active Jalvono tool to external connectivity. Each change of active tool rebuilds
 * subscriptions that forward the tool's streaming measurements and a ready flag to the send
 * interfaces. A process monitor is created for the tool's machine channel. That channel is read
 * from the machine manager service on tool changes, until the base class first reports a channel
 * change; from then on it comes from the channel service alone. An incoming ready-to-machine
 * action is answered by checking tool state, electronics, availability, battery and temperature,
 * and the load offset is reset when every check passes.
 */
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.Machine;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono
{
    public class JalvonoBackend : BrameNiaBackend<JalvonoRepresentation, JalvonoTool, JalvonoToolInformation>, IJalvonoBackend
    {
        private readonly ISendDataStream sendDataStream;
        private readonly ISendStatus sendStatus;
        private readonly IReceiveAction receiveAction;
        private readonly IExternalConnectivity externalConnectivity;

        /// <summary>
        /// Holds every forwarding subscription for the current tool; it is disposed and replaced on
        /// each tool change, so streams of the previous tool stop sending.
        /// </summary>
        private CompositeDisposable? sendDataSubscriptions;

        private JalvonoRepresentation? _monitoredTool;
        private ToolProcessMonitor? _processMonitor;
        private readonly ToolsMachineSettings _machineSettings;

        /// <summary>
        /// Set by the first MachineChannelChanged call and never cleared in this class; once set,
        /// ToolChanged stops taking the channel from the machine manager.
        /// </summary>
        private bool machineChannelChangedTriggered;

        public JalvonoBackend(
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
            IReceiveAction receiveAction,
            ISendDataStream sendDataStream,
            ISendStatus sendStatus,
            IExternalConnectivity externalConnectivity)
            : base(backendConfig.Get(nameof(JalvonoBackend)), systemIdService, storagePathProvider, settingsManager, notificationService, deviceWatcherProvider, statusManager, currentToolService, channelToolService, toolInformationDatabaseService, serviceProvider, dataModelRecorder, toolIndexSource)
        {
            this.receiveAction = receiveAction;
            this.sendDataStream = sendDataStream;
            this.sendStatus = sendStatus;
            this.externalConnectivity = externalConnectivity;
            _machineSettings = settingsManager.GetSettings<ToolsMachineSettings>();

            // The tool-change handler is attached before receive actions are subscribed.
            // ReadyToMachine may be null, in which case no action handler is attached.
            ActiveToolRepresentation_Changed += ToolChanged;
            SubscribeReceiveActions();
        }

        private int? GetCurrentChannel()
        {
            return MachineChannelService.GetChannel(_monitoredTool);
        }

        private void SubscribeReceiveActions()
        {
            receiveAction.ReadyToMachine?.ReceivedActionObservable.Subscribe(HandleReadyToMachine);
        }

        protected override void MachineChannelChanged()
        {
            machineChannelChangedTriggered = true;
            // The previous monitor is disposed even when the checks below return early, so a tool
            // without setup data or without a channel ends up with no running monitor.
            _processMonitor?.Dispose();

            if (_monitoredTool is not
                {
                    StreamingData: not null, SetupData: not null
                }) return;

            var channel = MachineChannelService.GetChannel(_monitoredTool);
            if (channel == null) return;
            CreateProcessMonitorForCurrentTool(channel.Value);
        }

        private void ToolChanged(object? sender, ValueChangedEventArgs<JalvonoRepresentation?> e)
        {
            //Dispose all observable subscriptions from previous tool
            sendDataSubscriptions?.Dispose();
            // The new collection is created before the null check, so it exists even when the new
            // tool is null or has no streaming data.
            sendDataSubscriptions = new CompositeDisposable();

            //Get new tool
            _monitoredTool = e.NewValue;

            // A null tool, or one without streaming data, forwards nothing and gets no monitor;
            // the previous tool's subscriptions are already disposed at this point.
            if (_monitoredTool is not
                {
                    StreamingData: not null
                })
            { return; }

            if (!machineChannelChangedTriggered)
            {
                // Checks for a service whose type GUID matches the machine manager's, then takes
                // the first service of that type. The tool is registered on the manager's action
                // channel before the monitor is built for that channel.
                if (externalConnectivity.ExternalServices.Any(d => d.ServiceType == Guid.Parse(MachineManagerCpc1.ServiceTypeGuidString)))
                {
                    var machineManager = externalConnectivity.ExternalServices.OfType<MachineManagerCpc1>().FirstOrDefault();
                    if (machineManager != null)
                    {
                        var machineChannel = machineManager.ActionChannelIndex;
                        if (machineChannel != null)
                        {
                            MachineChannelService.UpdateActiveTools(machineChannel, _monitoredTool);
                            CreateProcessMonitorForCurrentTool(machineChannel.Value);
                        }
                    }
                }
            }
            

            // Each measurement stream is forwarded only when its sender exists. Every subscription
            // joins sendDataSubscriptions, so the next tool change ends it.
            if (sendDataStream.Temperature != null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.Temperature.WithIndex()
                    .Subscribe(sendDataStream.Temperature.Send));
            }

            if (sendDataStream.Load != null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.Load.WithIndex()
                    .Subscribe(sendDataStream.Load.Send));
            }

            if (sendDataStream.Vibration != null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.Vibration.WithIndex()
                    .Subscribe(sendDataStream.Vibration.Send));
            }

            if (sendDataStream.SurfaceFinish != null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.SurfaceFinish.WithIndex()
                    .Subscribe(sendDataStream.SurfaceFinish.Send));
            }

            if (sendDataStream.ToolLevelAngle != null)
            {
                sendDataSubscriptions.Add(_monitoredTool.StreamingData.ToolLevelAngle.WithIndex()
                    .Subscribe(sendDataStream.ToolLevelAngle.Send));
            }

            if (sendStatus.ToolConnectedAndReady != null)
            {
                // The ready flag starts with the tool's current state, so the receiver gets a
                // value at once. Each later StateChanged maps to true only for Ready, and
                // DistinctUntilChanged drops repeats. For example, a tool already Ready emits
                // true; a further change to Ready emits nothing; a change to any other state emits
                // false.
                var isReadyHook = Observable.FromEventPattern<ValueChangedEventArgs<ToolRepresentationState>>(
                    f => _monitoredTool.StateChanged += f,
                    g => _monitoredTool.StateChanged -= g)
                    .Select(h => h.EventArgs.NewValue == ToolRepresentationState.Ready)
                    .StartWith(_monitoredTool.State == ToolRepresentationState.Ready)
                    .DistinctUntilChanged();

                sendDataSubscriptions.Add(isReadyHook.Subscribe(sendStatus.ToolConnectedAndReady.Send));
            }
        }

        private void CreateProcessMonitorForCurrentTool(int machineChannel)
        {
            if (_monitoredTool is not
                {
                    StreamingData: not null, SetupData: not null
                }) return;
            // The monitor receives the tool's streaming data, setup data, availability flag,
            // machine settings and channel. ActivatorUtilities resolves any remaining constructor
            // parameters from ServiceProvider.
            _processMonitor = ActivatorUtilities.CreateInstance<ToolProcessMonitor>(ServiceProvider, _monitoredTool.StreamingData, _monitoredTool.SetupData, _monitoredTool.IsSystemUnavailable, _machineSettings, machineChannel);
            // Only Jalvono streaming data gets the monitor attached; other streaming data types
            // are left without it.
            if(_monitoredTool.StreamingData is JalvonoStreamingData jalvonoStreamingData)
            {
                jalvonoStreamingData.SetProcessMonitor(_processMonitor);
            }

        }

        /// <summary>
        /// Keeps the last six characters for display. For example, "AB12345678" becomes "345678". A
        /// string of six characters or fewer is returned unchanged, and null or empty gives an
        /// empty string.
        /// </summary>
        public override string ConvertToDisplaySerialNumber(string serialNumber)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                return String.Empty;
            }

            if (serialNumber.Length < 6)
            {
                return serialNumber;
            }

            return serialNumber[^6..];
        }

        private void HandleReadyToMachine(ReceiveActionData<Unit, bool> actionData)
        {
            if (actionData == null) return;
            // The result is delivered by adding the task to actionData.Tasks, not by a return
            // value. A missing token is replaced with CancellationToken.None.
            actionData.Tasks.Add(ReadyToMachine(actionData.CancellationToken ?? CancellationToken.None));
        }

        /// <summary>
        /// Completes synchronously and never observes the token. A failed check still yields
        /// Ok(false) rather than an error, and the load offset is reset only when the checks pass.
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
        /// Checks run in order, and the first failure returns false. The tool must exist, be Ready,
        /// have electronics Ok, not be flagged unavailable, and have streaming data.
        /// </summary>
        private bool CheckIfReadyToMachine()
        {
            if (_monitoredTool == null) return false;

            if (_monitoredTool.State != ToolRepresentationState.Ready) return false;
            
            if (_monitoredTool.ElectronicsState != ElectronicsState.Ok) return false;

            if (_monitoredTool.IsSystemUnavailable.Output) return false;

            if(_monitoredTool.StreamingData == null) return false;

            // A battery percentage of 5.5 passes, while 5.4 fails.
            if (_monitoredTool.StreamingData.BatteryPercentage.Output < 5.5) return false;
            
            var temperature = _monitoredTool.StreamingData.Temperature.Output;
            // The bounds are inclusive: 10 and 60 pass, while 9.9 or 60.1 fail.
            if (temperature < 10 || temperature > 60) return false;
            
            return true;
        }
    }
}
