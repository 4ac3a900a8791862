/*
 * Tracks one tool device through its life: binding a device, connecting with retries, creating and
 * initialising the tool object, checking and possibly updating or restoring firmware, checking
 * electronics, finishing setup and disconnecting. Every change of the State property raises
 * StateChanged, and the device's connection events drive the status notifications and the
 * reconnection after a lost link. ConnectAsync lets concurrent callers share one running connect
 * task, which CancelConnect can cancel. Subclasses supply tool creation, implementation
 * initialisation, pre-disconnect work, cleanup, name validation and post-recording work.
 * DisconnectAsync always runs PreDisconnectAsync before the device disconnect and
 * DisconnectCleanup after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording.Dto;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

public abstract class ToolRepresentation<TTool, TInformation> : IToolRepresentation, IRDToolRepresentation<TTool>
    where TTool : Tooling.Tool
    where TInformation : ToolInformation, new()
{
    /// <summary>
    /// Backing list for the read-only ActiveStatuses view. WarningStatusItem is added when sensors
    /// are missing, and it is removed again when the device leaves view, when the link is lost or
    /// when a connect fails.
    /// </summary>
    protected readonly ObservableCollection<StatusItem> activeStatuses = new();

    /// <summary>
    /// Non-null only while a ConnectAsync call is in progress; CancelConnect cancels through it.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;

    private ConnectableDevice? device;

    private string _Name = default!;

    /// <summary>
    /// Exists only while a firmware update or restore is running. A Disconnected event in the
    /// UpdatingFirmware state cancels it.
    /// </summary>
    private CancellationTokenSource? firmwareUpdateCancellationTokenSource;

    protected ToolRepresentationState _State;

    /// <summary>
    /// Set when the recording buffer starts at Ready; GetCurrentRecordingBufferLength measures from
    /// this time.
    /// </summary>
    private DateTime prefillBufferStartTime;

    /// <summary>
    /// Shared by overlapping ConnectAsync calls, so a second caller awaits the connect that is
    /// already running instead of starting another.
    /// </summary>
    private Task<ToolRepresentationState>? runningConnectTask;

    protected ToolRepresentation()
    {
        // The read-only wrapper shows later changes to activeStatuses, so adding and removing
        // items through the field is enough to update listeners.
        ActiveStatuses = new ReadOnlyObservableCollection<StatusItem>(activeStatuses);
        // Name is still unset at this point; the title is filled in once the tool name has been
        // read during connect. The button action passes the connection id as a string to
        // StopRecordingAndDisconnectAsync.
        StatusNotification = new StatusNotification(string.Empty, Name, string.Empty, "link_off", KeyPhrase.Button_Disconnect, false, async connectionId => await StopRecordingAndDisconnectAsync(connectionId.ToString()))
        {
            IsExpandable = true,
            IsConnectionStatus = true,
        };
    }

    public Type ToolType => typeof(TTool);

    public Type ToolInformationType => typeof(TInformation);

    /// <summary>
    /// Used by TrySetToolNameAsync to force every new name to start with this prefix and a space.
    /// </summary>
    public string? ToolNamePrefix { get; internal set; }

    public List<AppFeature>? Features { get; protected set; }

    public LicenseInformation License { get; } = new();

    public TInformation Information { get; internal set; } = new();

    protected StatusItem WarningStatusItem { get; } = new("warning");

    /// <summary>
    /// Gets list of licensed features for the connected tool.
    /// </summary>
    protected List<string> LicenseFeatures { get; private set; } = new();

    public string Name
    {
        get
        {
            return _Name;
        }

        internal set
        {
            // NameChanged fires only on a real change. Setting the same string again does nothing.
            if (_Name != value)
            {
                string oldName = _Name;
                _Name = value;

                OnNameChanged(this, oldName, value);
            }
        }
    }

    /// <summary>
    /// Bluetooth and serial-port devices report their own device name. Every other interface type,
    /// and a missing device, falls back to the representation's Name.
    /// </summary>
    public string? DeviceName => Device?.DeviceInterfaceType is ConnectableDeviceInterfaceType.Bluetooth or ConnectableDeviceInterfaceType.SerialPort ? Device?.Name : Name;

    public event EventHandler<ValueChangedEventArgs<string>>? NameChanged;

    protected void OnNameChanged(object sender, string oldName, string newName)
    {
        NameChanged?.Invoke(sender, new ValueChangedEventArgs<string>(oldName, newName));
    }

    /// <summary>
    /// Requires a connected tool; the null-forgiving access throws when ConnectedTool is null.
    /// </summary>
    public ISingleDataSource<string> PendingName => ConnectedTool!.PendingName;

    /// <summary>
    /// With no device bound, the state is reported as NotInFormation.
    /// </summary>
    public ConnectionState DeviceState => Device?.State ?? ConnectionState.NotInFormation;

    public double? SignalStrength => (Device as RadioConnectableDevice)?.SignalStrength;

    public ConnectableDeviceInterfaceType DeviceInterfaceType => Device?.DeviceInterfaceType ?? ConnectableDeviceInterfaceType.Unknown;

    public bool IsSkipFirmwareCheck { get; set; } = false;

    /// <summary>
    /// Swapping the device moves both event subscriptions, so only the current device's events
    /// reach this object. Binding a device copies its id, last-seen time and name and makes the
    /// tool Available. Clearing it makes the tool NotConnectable.
    /// </summary>
    protected internal ConnectableDevice? Device
    {
        get
        {
            return device;
        }

        set
        {
            if (device != null)
            {
                device.InformationUpdated -= Device_InformationUpdated;
                device.ConnectionStateChanged -= Device_ConnectionStateChanged;
            }

            device = value;

            if (value != null)
            {
                value.InformationUpdated += Device_InformationUpdated;
                value.ConnectionStateChanged += Device_ConnectionStateChanged;

                Information.Id = value.Id;
                Information.LastSeen = value.LastSeen;
                // ??= keeps a tool name already stored, for example one read from the tool during
                // an earlier connect, while Name still takes the device name.
                Information.ToolName ??= value.Name;
                Name = value.Name;
                State = ToolRepresentationState.Available;
            }
            else
            {
                State = ToolRepresentationState.NotConnectable;
            }
        }
    }

    /// <summary>
    /// Refreshes id and last-seen time on every update, but only fills ToolName when none is stored
    /// yet.
    /// </summary>
    protected virtual void Device_InformationUpdated(object sender, InformationUpdatedEventArgs e)
    {
        Information.Id = e.Device.Id;
        Information.LastSeen = e.Device.LastSeen;
        Information.ToolName ??= e.Device.Name;
    }

    protected internal TTool? ConnectedTool { get; set; } = default;

    Tooling.Tool? IToolRepresentation.ConnectedTool => ConnectedTool;

    public event EventHandler<ValueChangedEventArgs<ToolRepresentationState>>? StateChanged;

    /// <summary>
    /// The event arguments are built before _State is overwritten, so OldValue holds the previous
    /// state. Assigning the current value raises nothing.
    /// </summary>
    public virtual ToolRepresentationState State
    {
        get
        {
            return _State;
        }

        set
        {
            if (_State != value)
            {
                var e = new ValueChangedEventArgs<ToolRepresentationState>(_State, value);
                _State = value;
                OnStateChanged(e);
            }
        }
    }

    protected virtual void OnStateChanged(ValueChangedEventArgs<ToolRepresentationState> e)
    {
        StateChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Set first by the tool's InitializeAsync and later overwritten by FinishSetupAsync.
    /// </summary>
    public ToolState ToolState { get; private set; }

    public FirmwareState FirmwareState { get; private set; }

    ToolInformation IToolRepresentation.Information => Information;

    /// <summary>
    /// Cleared on the first Connected event from the device.
    /// </summary>
    public bool IsNew { get; internal set; }

    public ElectronicsState ElectronicsState { get; protected set; }

    TTool? IRDToolRepresentation<TTool>.ConnectedTool => ConnectedTool;

    ConnectableDevice? IRDToolRepresentation<TTool>.Device => Device;

    /// <summary>
    /// Used without null checks on most connect and disconnect paths, so it must be set before
    /// ConnectAsync or any device event arrives.
    /// </summary>
    protected internal IBrameNiaBackend Backend { get; set; }

    protected StatusNotification StatusNotification { get; set; }

    /// <summary>
    /// Runs as async void from the device event. Only Disconnected and Connected depend on the
    /// current State or change the notification list.
    /// </summary>
    private async void Device_ConnectionStateChanged(object sender, ValueChangedEventArgs<ConnectionState> e)
    {
        switch (e.NewValue)
        {
            // The device is out of view, so the warning and the connection notification are
            // removed.
            case ConnectionState.NotInFormation:
                WarningStatusItem.NotificationsClear();
                activeStatuses.Remove(WarningStatusItem);
                Backend.ConnectionStatusItem.NotificationsRemove(StatusNotification);
                break;

            // A lost link while Ready starts disconnect and reconnection. During a firmware update
            // it cancels the update token instead, so the update or restore call ends with
            // OperationCanceledException. In any other state the event is ignored.
            case ConnectionState.Disconnected:
                if (State == ToolRepresentationState.Ready)
                {
                    HandleConnectionLost();
                }
                else if (State == ToolRepresentationState.UpdatingFirmware)
                {
                    if (Log.CheckLogLevel(Common.Logging.LogLevel.Debug))
                    {
                        Log.Write(Common.Logging.LogLevel.Debug, $"ConnectionLost->UpdatingFirmware - cancelling");
                    }

                    firmwareUpdateCancellationTokenSource?.Cancel();
                }

                break;

            case ConnectionState.Detected:
                StatusNotification.IconName = "question_mark";
                break;

            // Stamps the UTC connect time and shows the device icon in the backend's connection
            // status list.
            case ConnectionState.Connected:
                Information.LastConnected = DateTime.UtcNow;
                IsNew = false;
                StatusNotification.IconName = Icon;
                Backend.ConnectionStatusItem.NotificationsAdd(StatusNotification);
                break;

            default:
                break;
        }
    }

    public string Icon => IToolRepresentation.GetIcon(Device);

    public ReadOnlyObservableCollection<StatusItem> ActiveStatuses { get; }

    public TimeSpan PreRecordingBufferLength { get; protected set; } = TimeSpan.Zero;

    /// <summary>
    /// The elapsed time since the buffer started, capped at PreRecordingBufferLength. For example,
    /// with a 30 s buffer started 12 s ago the result is 12 s, and started 45 s ago it is 30 s. If
    /// the buffer was never started, the start time is DateTime's default, so the full length is
    /// returned.
    /// </summary>
    public TimeSpan GetCurrentRecordingBufferLength()
    {
        return TimeSpan.FromSeconds(Math.Min((DateTime.UtcNow - prefillBufferStartTime).TotalSeconds, PreRecordingBufferLength.TotalSeconds));
    }

    /// <summary>
    /// PreDisconnectAsync runs even when no tool is connected; the reboot itself is skipped then.
    /// </summary>
    public async Task RebootAsync()
    {
        await PreDisconnectAsync();
        if (ConnectedTool is not null)
        {
            await ConnectedTool.RebootAsync();
        }
    }

    /// <summary>
    /// The order matters: subclass pre-disconnect work before the link drops, device disconnect,
    /// subclass cleanup, then unhooking ToolError before disposal so the disposed tool no longer
    /// calls ConnectedTool_ToolError. Requires a bound device.
    /// </summary>
    public async Task DisconnectAsync()
    {
        State = ToolRepresentationState.Disconnecting;

        await PreDisconnectAsync();

        await Device!.DisconnectAsync();

        DisconnectCleanup();

        if (ConnectedTool != null)
        {
            ConnectedTool.ToolError -= ConnectedTool_ToolError;
            ConnectedTool.Dispose();
        }

        ConnectedTool = default;
        // State becomes Available only about one second after the tool is disposed.
        await Task.Delay(1000);

        State = ToolRepresentationState.Available;
    }

    protected abstract Task<ToolRepresentationState> InitializeImplementationAsync(CancellationToken cancellationToken);

    protected internal abstract TTool CreateTool();

    protected abstract void DisconnectCleanup();

    /// <summary>
    /// Runs as async void. It tears the connection down, clears the warning and connection
    /// notifications, then retries ConnectAsync up to ReconnectionAttempts times. With zero
    /// attempts no reconnect is tried and the tool simply becomes Available.
    /// </summary>
    private async void HandleConnectionLost()
    {
        StatusNotification.IconName = "bluetooth_none";
        await DisconnectAsync();

        WarningStatusItem.NotificationsClear();
        activeStatuses.Remove(WarningStatusItem);

        Backend.ConnectionStatusItem.NotificationsRemove(StatusNotification);
        for (int i = 0; i < Backend.ReconnectionAttempts; i++)
        {
            await ConnectAsync().ConfigureAwait(false);
            // Stops retrying once connected (Ready), once a disconnect is under way, or when the
            // device reports it cannot be connected.
            if (State is ToolRepresentationState.Ready or ToolRepresentationState.Disconnecting || DeviceState == ConnectionState.NotConnectable)
            {
                break;
            }
        }

        // If every retry failed, the representation falls back to Available. This keeps a failure
        // state such as ConnectionFailed from the last attempt from being left in place.
        if (Device!.State != ConnectionState.Connected)
        {
            State = ToolRepresentationState.Available;
        }
    }

    /// <summary>
    /// Only the call that started the connect cleans up afterwards: it disposes the token source
    /// and clears both fields, so the next call starts a new connect.
    /// </summary>
    public async Task<ToolRepresentationState> ConnectAsync()
    {
        // TaskStatus values below Canceled cover every state from Created up to RanToCompletion,
        // so a pending or just-finished task is reused, while a cancelled or faulted one is
        // replaced. A null task compares as false.
        if (cancellationTokenSource != null && runningConnectTask?.Status < TaskStatus.Canceled)
        {
            return await runningConnectTask!;
        }

        cancellationTokenSource = new CancellationTokenSource();
        runningConnectTask = ConnectInternalAsync(cancellationTokenSource.Token);
        ToolRepresentationState result = await runningConnectTask;

        if (Log.CheckLogLevel(Common.Logging.LogLevel.Information))
        {
            Log.Write(Common.Logging.LogLevel.Information, "Connection to {0} result: {1}", Name, result);
        }

        cancellationTokenSource.Dispose();
        cancellationTokenSource = null;
        runningConnectTask = null;
        return result;
    }

    /// <summary>
    /// Null when no device is bound or the device cannot be paired.
    /// </summary>
    public bool? IsPaired => (Device as IPairable)?.IsPaired;

    int? IToolRepresentation.ActiveCncId { get; set; } = null;

    int? IToolRepresentation.ActiveCncChannel { get; set; } = null;
    public async Task UnpairAsync()
    {
        if (Device != null && (Device is IPairable pairableDevice))
        {
            await pairableDevice.UnpairAsync();
        }
    }

    /// <summary>
    /// Runs the whole connect sequence and returns the final State. Every early exit either
    /// disconnects, which leaves Available unless a state is set afterwards, or sets a failure
    /// state.
    /// </summary>
    private async Task<ToolRepresentationState> ConnectInternalAsync(CancellationToken cancellationToken)
    {
        if (Device == null)
        {
            State = ToolRepresentationState.NotConnectable;
            return State;
        }

        try
        {
            // Default PINs are only handed to pairable Bluetooth devices, and only when the
            // backend has at least one PIN.
            if (Device is IPairable pairableDevice && Backend.DefaultPinCodes.Count > 0 && Device.DeviceInterfaceType == ConnectableDeviceInterfaceType.Bluetooth)
            {
                pairableDevice.SetDefaultPinCodes(Backend.DefaultPinCodes.ToArray());
            }

            State = ToolRepresentationState.Connecting;
            // An already connected device skips the attempts and goes straight to tool creation.
            if (Device.State != ConnectionState.Connected)
            {
                // device watchers must be stopped before manually connecting to device
                Backend?.StopDeviceWatchers();

                // Up to ConnectionAttempts tries, stopping at the first Connected. If none
                // succeed, or the count is zero, execution falls through to the ConnectionFailed
                // assignment after this block.
                for (int i = 0; i < Backend!.ConnectionAttempts; i++)
                {
                    if (Log.CheckLogLevel(Common.Logging.LogLevel.Debug))
                    {
                        Log.Write(Common.Logging.LogLevel.Debug, "Connection attempt: {0}", i + 1);
                    }

                    await Device.ConnectAsync(cancellationToken);

                    if (Device.State == ConnectionState.Connected)
                    {
                        break;
                    }
                }
            }

            if (DeviceState == ConnectionState.Connected)
            {
                State = ToolRepresentationState.Initializing;
                // A null tool from the subclass fails the connect, and OnConnectionFailedAsync
                // releases the device.
                ConnectedTool = CreateTool();
                if (ConnectedTool == null)
                {
                    State = ToolRepresentationState.ConnectionFailed;
                    await OnConnectionFailedAsync();
                    return State;
                }

                ConnectedTool.ToolError += ConnectedTool_ToolError;

                // NotInitialized fails at once. An Error state lets the firmware check run first
                // and only fails later if no firmware update is chosen.
                ToolState = await ConnectedTool!.InitializeAsync(cancellationToken);
                if (ToolState == ToolState.NotInitialized)
                {
                    State = ToolRepresentationState.ConnectionFailed;
                    await OnConnectionFailedAsync();
                    return State;
                }

                State = ToolRepresentationState.CheckingFirmware;

                // Skipping the check treats the firmware as up to date, so no update branch below
                // is taken.
                if (IsSkipFirmwareCheck)
                {
                    FirmwareState = FirmwareState.UpToDate;
                }
                else
                {
                    FirmwareState = await ConnectedTool.CheckFirmwareCompatibilityAsync();
                }

                bool updateFirmware = false;
                switch (FirmwareState)
                {
                    // The update is optional here; declining it continues with the normal connect.
                    case FirmwareState.UpdateAvailable:
                        updateFirmware = await Backend.Notification.NotifyRequestBoolAsync
                            (
                                this,
                                null,
                                KeyPhrase.FirmwareUpdate_Available_Title,
                                KeyPhrase.FirmwareUpdate_Available_Text,
                                NotificationPriority.CustomerConfirmation,
                                KeyPhrase.UpdateNow,
                                KeyPhrase.Later,
                                cancellationToken
                            );
                        break;

                    // No update is offered; an info notification is shown and the connect
                    // continues.
                    case FirmwareState.UpdateRequiredBatteryOk:
                        updateFirmware = false;
                        Backend.Notification.Notify
                            (
                                this,
                                KeyPhrase.FirmwareUpdate_Available_Title,
                                KeyPhrase.FirmwareUpdate_Available_LowBattery,
                                null,
                                NotificationPriority.Info
                            );
                        break;

                    // A required update that is declined ends the connect with a disconnect, so
                    // State returns as Available.
                    case FirmwareState.UpdateRequired:
                        updateFirmware = await Backend.Notification.NotifyRequestBoolAsync
                        (
                            this,
                            null,
                            KeyPhrase.FirmwareUpdate_Required_Title,
                            KeyPhrase.FirmwareUpdate_Required_Text,
                            NotificationPriority.CustomerConfirmation,
                            KeyPhrase.UpdateNow,
                            KeyPhrase.Button_Cancel,
                            cancellationToken
                        );

                        // If we do not disconnect, hang tool!
                        if (!updateFirmware)
                        {
                            await DisconnectAsync();
                            return State;
                        }

                        break;

                    // The user must acknowledge the notice, and then the tool is disconnected
                    // without updating.
                    case FirmwareState.UpdateRequiredBatteryLow:
                        updateFirmware = false;
                        await Backend.Notification.NotifyRequestOkAsync
                        (
                            this,
                            null,
                            KeyPhrase.FirmwareUpdate_Required_Title,
                            KeyPhrase.FirmwareUpdate_Required_LowBattery,
                            NotificationPriority.CustomerInput,
                            cancellationToken
                        );

                        await DisconnectAsync();
                        return State;

                    // Not supported
                    case FirmwareState.UpdateNotSupported:
                        // After the notice the connect ends with a disconnect. Firmware states
                        // without a case, such as UpToDate, fall through with updateFirmware
                        // false.
                        await Backend.Notification.NotifyRequestOkAsync
                        (
                            this,
                            null,
                            KeyPhrase.FirmwareUpdate_Incompatible_Title,
                            KeyPhrase.FirmwareUpdate_Incompatible_Text,
                            NotificationPriority.CustomerInput,
                            cancellationToken
                        );

                        await DisconnectAsync();
                        return State;
                }

                // The progress notification has two bars: index 0 for the current step and index 1
                // for the total. The step text counts from one, so CurrentStep 0 of 3 steps shows
                // as step 1 of 3.
                if (updateFirmware)
                {
                    State = ToolRepresentationState.UpdatingFirmware;
                    FirmwareUpdater firmwareUpdater = await ConnectedTool!.PrepareFirmwareUpdateAsync(Backend.FileStorageBasePath);
                    (NotificationProgress notification, IProgress<double>[] progresses, TextWithArguments[] progressInfos) = Backend.Notification.NotifyProgress(
                        this,
                        KeyPhrase.FirmwareUpdateDialog_Title,
                        KeyPhrase.FirmwareUpdate_Text_Text,
                        NotificationPriority.UninterruptableProgress,
                        2);

                    progressInfos[0].UpdateArguments(firmwareUpdater.CurrentStep + 1, firmwareUpdater.Steps.Count);
                    progressInfos[0].UpdateText(KeyPhrase.FirmwareUpdate_Status_Updating);
                    progressInfos[1].UpdateText(KeyPhrase.FirmwareUpdate_TotalProgress_Text);
                    firmwareUpdater.CurrentStepChanged += FirmwareUpdater_CurrentStepChanged;

                    // The local handler keeps the shown step number and the notification's
                    // progress index in step with the updater. It is unhooked again after the
                    // update.
                    void FirmwareUpdater_CurrentStepChanged(object sender, ValueChangedEventArgs<int> e)
                    {
                        notification.CurrentProgressIndex = e.NewValue + 1;
                        progressInfos[0].UpdateArgument(0, e.NewValue + 1);
                    }

                    // This token is only cancelled by a Disconnected event in the UpdatingFirmware
                    // state.
                    firmwareUpdateCancellationTokenSource = new CancellationTokenSource();
                    bool updateResult = false;
                    // Exceptions are logged and swallowed, leaving updateResult false, so the
                    // failure notification is shown instead.
                    try
                    {
                        updateResult = await firmwareUpdater.UpdateToBundledAsync(firmwareUpdateCancellationTokenSource.Token, Backend.SystemId, progresses[0], progresses[1]);
                    }
                    catch (OperationCanceledException)
                    {
                        if (Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
                        {
                            Log.Write(Common.Logging.LogLevel.Warning, "Firmware update cancelled.");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
                        {
                            Log.Write(Common.Logging.LogLevel.Warning, "Firmware update failed: {0}", ex.Message);
                        }
                    }

                    firmwareUpdateCancellationTokenSource?.Dispose();
                    firmwareUpdateCancellationTokenSource = null;
                    
                    // The tool is always disconnected after an update attempt. State becomes
                    // FirmwareUpdateSuccess on success; otherwise it keeps the Available that
                    // DisconnectAsync set.
                    await DisconnectAsync();
                    firmwareUpdater.CurrentStepChanged -= FirmwareUpdater_CurrentStepChanged;
                    notification.Close();

                    if (updateResult)
                    {
                        Backend.Notification.Notify(
                            this,
                            KeyPhrase.FirmwareUpdateDialog_Title,
                            KeyPhrase.FirmwareUpdate_Status_Successful);

                        State = ToolRepresentationState.FirmwareUpdateSuccess;
                    }
                    else
                    {
                        Backend.Notification.Notify(
                            this,
                            KeyPhrase.FirmwareUpdateDialog_Title,
                            KeyPhrase.FirmwareUpdate_Status_Failed);
                    }

                    return State;
                }
                else
                {
                    // The error reported by InitializeAsync only fails the connect on this branch,
                    // after the firmware questions.
                    if (ToolState == ToolState.Error)
                    {
                        State = ToolRepresentationState.ConnectionFailed;
                        await OnConnectionFailedAsync();
                        return State;
                    }

                    State = ToolRepresentationState.ReadingToolInformation;

                    // read the original name the device/bluetooth was advertised with
                    await ConnectedTool!.GetDeviceNameAsync(Device.Name);

                    // Setting Name raises NameChanged; the same name is stored in Information and
                    // used as the status title.
                    string toolName = await ConnectedTool.GetToolNameAsync();
                    Name = toolName;
                    Information.ToolName = toolName;

                    await ConnectedTool.SetPendingNameAsync();

                    if (StatusNotification != null)
                    {
                        StatusNotification.Title = Name;
                    }

                    // The electronics result decides the ending: continue with a warning, fail,
                    // restore sensor firmware, or continue normally.
                    CheckElectronicsResult electronicsResult = await ConnectedTool.CheckElectronicsAsync(cancellationToken);
                    ElectronicsState = electronicsResult.State;
                    switch (electronicsResult.State)
                    {
                        // Missing sensors only add a warning status; the connect still finishes.
                        case ElectronicsState.MissingSensors:
                            Backend.Notification.Notify(
                                this,
                                KeyPhrase.Sensor_Missing_Notification_Title,
                                KeyPhrase.Sensor_Missing_Notification_Text);

                            activeStatuses.Add(WarningStatusItem);
                            WarningStatusItem.NotificationsAdd
                            (
                                new StatusNotification
                                (
                                    "sensors_off",
                                    KeyPhrase.Sensor_Missing_Notification_Title,
                                    new StatusMessage(KeyPhrase.Sensor_Missing_StatusNotification_Text),
                                    string.Empty,
                                    string.Empty,
                                    false,
                                    null
                                )
                            );

                            return await FinishConnectAsync(cancellationToken);

                        // DisconnectAsync leaves Available, so ConnectionFailed is set afterwards
                        // to report the failure.
                        case ElectronicsState.NoSensors:
                            Backend.Notification.Notify(
                                this,
                                KeyPhrase.Sensor_Missing_Notification_Title,
                                KeyPhrase.Sensor_Missing_No_Sensors_Notification_Text);

                            await DisconnectAsync();
                            State = ToolRepresentationState.ConnectionFailed;
                            return State;

                        case ElectronicsState.MissingFirmware:
                            // Restoring is offered only when the tool reports a positive number of
                            // sensor modules it can restore. Zero or a negative count skips to the
                            // normal finish.
                            if (ConnectedTool.CanRestoreFirmware(electronicsResult, Backend.FileStorageBasePath) is int sensorCountCanBeUpdated and >0)
                            {
                                if (Log.CheckLogLevel(Common.Logging.LogLevel.Information))
                                {
                                    Log.Write(Common.Logging.LogLevel.Information, "Missing firmware on {0} sensor modules", sensorCountCanBeUpdated);
                                }

                                // Setting UpdatingFirmware before the question routes a device
                                // disconnect to the cancel branch of the event handler rather than
                                // to HandleConnectionLost.
                                State = ToolRepresentationState.UpdatingFirmware;
                                if (await Backend.Notification.NotifyRequestBoolAsync(
                                    this,
                                    null,
                                    KeyPhrase.FirmwareUpdateDialog_Title,
                                    KeyPhrase.FirmwareUpdate_Restore_Text,
                                    NotificationPriority.CustomerConfirmation,
                                    KeyPhrase.UpdateNow,
                                    KeyPhrase.Button_Disconnect))
                                {
                                    (NotificationProgress notification, IProgress<double>[] progresses, TextWithArguments[] progressInfos) = Backend.Notification.NotifyProgress(
                                        this,
                                        KeyPhrase.FirmwareUpdateDialog_Title,
                                        KeyPhrase.FirmwareUpdate_Text_Text,
                                        NotificationPriority.UninterruptableProgress,
                                        sensorCountCanBeUpdated,
                                        true,
                                        true);

                                    progressInfos[0].UpdateArguments(1, sensorCountCanBeUpdated);
                                    progressInfos[0].UpdateText(KeyPhrase.FirmwareUpdate_Status_Updating);
                                    progressInfos[1].UpdateText(KeyPhrase.FirmwareUpdate_TotalProgress_Text);
                                    notification.CurrentProgressIndexChanged += Notification_CurrentProgressIndexChanged;

                                    // The progress index counts from zero, so index 2 is shown as
                                    // module 3.
                                    void Notification_CurrentProgressIndexChanged(object sender, ValueChangedEventArgs<int> e)
                                    {
                                        progressInfos[0].UpdateArgument(0, e.NewValue + 1);
                                    }

                                    firmwareUpdateCancellationTokenSource = new CancellationTokenSource();
                                    bool updateResult = false;
                                    try
                                    {
                                        // Like the bundled update, any failure is logged and
                                        // leaves updateResult false.
                                        updateResult = await ConnectedTool.TryRestoreFirmwareAsync(electronicsResult, Backend.FileStorageBasePath,
                                            firmwareUpdateCancellationTokenSource.Token, Backend.SystemId, progresses);
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        if (Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
                                        {
                                            Log.Write(Common.Logging.LogLevel.Warning, "Firmware restore cancelled.");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
                                        {
                                            Log.Write(Common.Logging.LogLevel.Warning, "Firmware restore failed: {0}", ex.Message);
                                        }
                                    }

                                    firmwareUpdateCancellationTokenSource?.Dispose();
                                    firmwareUpdateCancellationTokenSource = null;

                                    notification.CurrentProgressIndexChanged -= Notification_CurrentProgressIndexChanged;

                                    // Ensure progress bar is shown at for at least 1s
                                    await Task.Delay(1000);

                                    if (Log.CheckLogLevel(Common.Logging.LogLevel.Debug))
                                    {
                                        Log.Write(Common.Logging.LogLevel.Debug, "Reboot and disconnect");
                                    }
                                    // The tool is rebooted and disconnected whatever the restore
                                    // result was.
                                    await ConnectedTool.RebootAsync();
                                    await DisconnectAsync();


                                    if (Log.CheckLogLevel(Common.Logging.LogLevel.Debug))
                                    {
                                        Log.Write(Common.Logging.LogLevel.Debug, "Disconnected");
                                    }
                                    notification.Close();

                                    if (updateResult)
                                    {
                                        Backend.Notification.Notify(
                                            this,
                                            KeyPhrase.FirmwareUpdateDialog_Title,
                                            KeyPhrase.FirmwareUpdate_Status_Successful);

                                        State = ToolRepresentationState.FirmwareUpdateSuccess;
                                    }
                                    else
                                    {
                                        Backend.Notification.Notify(
                                            this,
                                            KeyPhrase.FirmwareUpdateDialog_Title,
                                            KeyPhrase.FirmwareUpdate_Status_Failed);
                                    }
                                }
                                else
                                {
                                    // Declining the restore disconnects, so State returns as
                                    // Available.
                                    await DisconnectAsync();
                                }

                                return State;
                            }

                            return await FinishConnectAsync(cancellationToken);

                        default:
                            return await FinishConnectAsync(cancellationToken);
                    }
                }
            }

            // Reached only when the device is still not connected after the attempts.
            State = ToolRepresentationState.ConnectionFailed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through CancelConnect or the token ends with a disconnect, so State
            // returns as Available.
            await DisconnectAsync();
        }

        return State;
    }

    /// <summary>
    /// Runs the optional first-time setup with a single progress bar, then the final setup.
    /// NotInitialized disconnects and reports ReadingToolInformationFailed. Otherwise the serial
    /// number is stored and the subclass's initialisation decides the final state.
    /// </summary>
    private async Task<ToolRepresentationState> FinishConnectAsync(CancellationToken cancellationToken)
    {
        if (await ConnectedTool!.CheckFirstTimeSetupAsync(Backend.FileStorageBasePath, Backend.SystemId, cancellationToken))
        {
            (NotificationProgress notification, IProgress<double>[] progresses, _) = Backend.Notification.NotifyProgress(
                this,
                KeyPhrase.First_Time_Setup_Title,
                KeyPhrase.First_Time_Setup_Text,
                NotificationPriority.UninterruptableProgress,
                1,
                false,
                true);

            await ConnectedTool.FirstTimeSetupAsync(cancellationToken, Backend.FileStorageBasePath, Backend.SystemId, progresses.First());
            notification.Close();
        }

        // The assignment stores the result in ToolState before branching; only NotInitialized is
        // handled and every other result continues.
        switch (ToolState = await ConnectedTool.FinishSetupAsync(cancellationToken, Backend.FileStorageBasePath, Backend.SystemId))
        {
            case ToolState.NotInitialized:
                Backend.Notification.Notify(
                    this,
                    KeyPhrase.Connect_Notification_Unable_To_Connect_Title,
                    KeyPhrase.Connect_Notification_Unable_To_Initialize_Text);

                await DisconnectAsync();
                State = ToolRepresentationState.ReadingToolInformationFailed;
                return State;
        }

        Information.SerialNumber = Backend.ConvertToDisplaySerialNumber(ConnectedTool.ToolId);
        State = await InitializeImplementationAsync(cancellationToken);

        // The recording buffer and its start time are set only when the subclass reports Ready.
        if (State == ToolRepresentationState.Ready)
        {
            ConnectedTool.PrefillAvailableRecordingValues();
            ConnectedTool.InitiateRecordingBuffer();
            prefillBufferStartTime = DateTime.UtcNow;
        }

        return State;
    }

    /// <summary>
    /// Releases the device and the tool without the Disconnecting state or PreDisconnectAsync, so
    /// the ConnectionFailed state set by the caller remains.
    /// </summary>
    private async Task OnConnectionFailedAsync()
    {
        await Device!.DisconnectAsync();
        WarningStatusItem.NotificationsClear();
        activeStatuses.Remove(WarningStatusItem);

        Backend.ConnectionStatusItem.NotificationsRemove(StatusNotification);
        DisconnectCleanup();
        ConnectedTool?.Dispose();
        ConnectedTool = default;
    }

    protected abstract Task PreDisconnectAsync();

    /// <summary>
    /// Runs as async void. It drops the device link first, then runs the loss handling, which
    /// disconnects again and tries to reconnect.
    /// </summary>
    private async void ConnectedTool_ToolError(object? sender, EventArgs e)
    {
        await Device!.DisconnectAsync();
        HandleConnectionLost();
    }

    public abstract bool IsToolNameValid(string toolName);

    /// <summary>
    /// Has no effect when no connect is running. A firmware update in progress uses a separate
    /// token and is not cancelled here.
    /// </summary>
    public void CancelConnect()
    {
        cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// While recording, the user must confirm stopping. Cancelling keeps both the recording and the
    /// connection.
    /// </summary>
    public async Task StopRecordingAndDisconnectAsync(string connectionId)
    {
        if (Backend.DataModelRecorder.IsRecording)
        {
            if (await Backend.Notification.NotifyRequestBoolAsync(this, connectionId, KeyPhrase.Recording_StopRecordingConfirmation_Title, KeyPhrase.Recording_StopRecordingConfirmation_Message, NotificationPriority.CustomerConfirmation, KeyPhrase.Recording_StopRecording, KeyPhrase.Button_Cancel))
            {
                await Backend.DataModelRecorder.StopRecordingAsync();
            }
            else
            {
                return;
            }
        }

        await DisconnectAsync();
    }

    /// <summary>
    /// The name is forced to carry the prefix. For example, with prefix P the input Drill becomes P
    /// Drill, while P Drill is kept as it is. The result is saved only if the subclass accepts it,
    /// and saving requires a connected tool.
    /// </summary>
    public async Task<bool> TrySetToolNameAsync(string toolName)
    {
        string validToolName = toolName;

        if (!string.IsNullOrEmpty(ToolNamePrefix) && !toolName.StartsWith(ToolNamePrefix + " "))
        {
            // do not allow renaming/prefix change of tool
            validToolName = ToolNamePrefix + " " + toolName;
        }

        if (IsToolNameValid(validToolName))
        {
            await ConnectedTool!.SaveToolNameAsync(validToolName);
            return true;
        }

        return false;
    }

    public abstract Task PostRecordingJobAsync(BrameNiaDataModel dataModel);
}
