/*
 * Turns the current tool's streamed process warning state into an alarm flag, a sound endpoint
 * path and a status-bar item. The constructor reads the user's audible-alarm preference and hooks
 * the tool-change and tool-state events. It then subscribes to the process status stream when the
 * current tool is one of the two streaming representations. Each new state goes through
 * OnProcessStatus, which under a lock picks the sound, posts a mute notification and sets
 * SoundAlarm. SoundAlarm publishes only real changes to AlarmStatusObservable, and tool or
 * readiness changes cancel and rebuild the stream subscription.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class AudibleAlarmService
{
    /// <summary>
    /// Path of the sound for the latest warning or critical state; it keeps its last value after
    /// the state returns to normal.
    /// </summary>
    public string AlarmSound { get; private set; } = "";
    private readonly ISettingsManager _settingsManager;
    private readonly ICurrentToolService _currentToolService;
    private readonly IStatusManager _statusManager;
    private readonly string warningSound = "/api/AudioAlarm/warning";
    private readonly string criticalSound = "/api/AudioAlarm/critical";

    /// <summary>
    /// Its token cancels the current process status subscription; SubscribeWarning replaces it on
    /// each call.
    /// </summary>
    private CancellationTokenSource cts;

    /// <summary>
    /// Status-bar item shown only while audible alarms are enabled in preferences; its icon tells
    /// whether the alarm is sounding.
    /// </summary>
    private readonly StatusItem statusItem = new("volume_mute");
    private readonly Subject<bool> _alarmStatusSubject = new();
    private bool _soundAlarm;
    /// <summary>
    /// Serialises OnProcessStatus, which is reached both from the stream and from the tool event
    /// handlers.
    /// </summary>
    private readonly Lock lockObject = new();
    private bool isAudibleAlarmActive;
    private WarningState currentState;
    public AudibleAlarmService(ISettingsManager settingsManager, ICurrentToolService currentToolService, IStatusManager statusManager)
    {
        _settingsManager = settingsManager;
        _currentToolService = currentToolService;
        _statusManager = statusManager;

        var userPreferences = _settingsManager.GetSettings<UserPreferences>();
        if (userPreferences is not null)
        {
            // Each update re-reads the settings instead of using the captured object, then adds or
            // removes the status item to match.
            userPreferences.UpdatedObservable.Subscribe(_ =>
            {
                var newUserPreferences = _settingsManager.GetSettings<UserPreferences>();
                isAudibleAlarmActive = newUserPreferences.IsAuditoryAlarmsActive;
                UpdateStatusManager();
            });
            isAudibleAlarmActive = userPreferences.IsAuditoryAlarmsActive;
        }
        _currentToolService.CurrentToolChanged += OnCurrentToolChanged;
        // Only the tool present at construction gets a state handler here; later tools are
        // attached in OnCurrentToolChanged.
        if (_currentToolService.CurrentTool != null)
        {
            _currentToolService.CurrentTool.StateChanged += OnStateChanged;
        }

        UpdateStatusManager();
        SubscribeWarning();
    }
    
    private void SubscribeWarning()
    {
        // Cancelling the previous token ends the old stream subscription, so a replaced tool no
        // longer drives the alarm.
        cts?.Cancel();
        cts?.Dispose();

        cts = new CancellationTokenSource();
        CancellationToken cancellationToken = cts.Token;
        // A tool of any other type, or one without streaming data, gets no subscription, and the
        // last state stays in place.
        if (_currentToolService.CurrentTool is SilentToolsRepresentation silentTools)
        {
            silentTools.StreamingData?.ProcessStatus.Subscribe(OnProcessStatus, cancellationToken);
        }
        else if (_currentToolService.CurrentTool is JalvonoRepresentation jalvono)
        {
            jalvono.StreamingData?.ProcessStatus.Subscribe(OnProcessStatus, cancellationToken);
        }
    }
    private void UpdateStatusManager()
    {
        if (isAudibleAlarmActive) 
            _statusManager.AddStatus(statusItem);
        else 
            _statusManager.RemoveStatus(statusItem);
    }
    public IObservable<bool> AlarmStatusObservable => _alarmStatusSubject.AsObservable();

    /// <summary>
    /// Emits on AlarmStatusObservable only on a real change, so setting the same value twice emits
    /// nothing.
    /// </summary>
    public bool SoundAlarm
    {
        get => _soundAlarm;
        set
        {
            if (_soundAlarm != value)
            {
                _soundAlarm = value;
                _alarmStatusSubject.OnNext(_soundAlarm); // Notify when the alarm status changes
            }
        }
    }

    /// <summary>
    /// Mutes all current audible alarms.
    /// </summary>
    public void MuteAlarms(Guid? scopeId)
    {
        // AlarmSound and currentState are left alone, so the alarm sounds again only after the
        // warning state changes.
        SoundAlarm = false;
        statusItem.IconName = "volume_mute";
    }

    private void OnStateChanged(object sender, ValueChangedEventArgs<ToolRepresentationState> state)
    {
        // Any state other than Ready counts as no warning; becoming Ready rebuilds the
        // subscription so the ready tool's stream is followed.
        if (state.NewValue != ToolRepresentationState.Ready)
        {
            OnProcessStatus(WarningState.None);
        }
        else
        {
            SubscribeWarning();
        }
    }
    private void OnCurrentToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> e)
    {
        if (e.OldValue != null)
        {
            e.OldValue.StateChanged -= OnStateChanged;
        }
        // Runs before the null check, so the old tool's stream is cancelled even when no new tool
        // follows.
        SubscribeWarning();
        if (e.NewValue == null)
        {
            OnProcessStatus(WarningState.None);
        }
        else
        {
            e.NewValue.StateChanged += OnStateChanged;
        }
    }
    private void OnProcessStatus(WarningState state)
    {
        lock (lockObject)
        {
            // Repeated states are ignored, so a stream that re-sends the same state does not
            // re-sound a muted alarm.
            if (state == currentState)
                return;

            // Every transition starts silent: Critical to Warning with alarms enabled emits false
            // then true, while Normal to Warning emits only true.
            SoundAlarm = false;
            statusItem.NotificationsClear();
            // The notification's action is MuteAlarms, letting the user silence the alarm from the
            // status item.
            StatusNotification alarmOff = new StatusNotification("", "", new StatusMessage(""), "volume_off", string.Empty, false, MuteAlarms);

            switch (state)
            {
                case WarningState.Critical:
                    AlarmSound = criticalSound;
                    statusItem.NotificationsAdd(alarmOff);
                    // With audible alarms off in preferences, the notification is still added but
                    // SoundAlarm stays false.
                    SoundAlarm = isAudibleAlarmActive;
                    break;
                case WarningState.Warning:
                    AlarmSound = warningSound;
                    statusItem.NotificationsAdd(alarmOff);
                    SoundAlarm = isAudibleAlarmActive;
                    break;
                case WarningState.Normal:
                    // Clear notifications and set SoundAlarm to false in all states (e.g., Normal, Warning, Critical, etc.) to handle transitions properly.
                    SoundAlarm = false;
                    break;
                default:
                    SoundAlarm = false;
                    break;
            }
            statusItem.IconName = SoundAlarm ? "volume_up" : "volume_mute";
            currentState = state;
        }
    }
}
