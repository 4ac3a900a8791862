/*
 * Watches streamed tool measurements and status flags through edge triggers. When a value crosses
 * its limit in the configured direction, it sends the matching event to the machine on the stored
 * channel. The constructor turns the machine service's connection status into a shared enable
 * stream. It then builds only the triggers that the setup data and settings ask for. Each
 * trigger's IsEnabled follows that shared stream combined with its own per-limit setting, or with
 * external power for the voltage trigger, and every trigger and subscription goes into one
 * CompositeDisposable released by Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;

/// <summary>
/// Monitors the tool process event, and sends action to the machine defined by settings based on rising or falling edge.
/// </summary>
public class ToolProcessMonitor : IToolProcessMonitor, IDisposable
{
    private readonly IStreamingData dataSource;
    private readonly ISendEvent sendEvent;
    private readonly IObservable<bool> areTriggersEnabled;

    /// <summary>
    /// The send lambdas capture this and read this field each time a trigger fires, so they use the
    /// value it holds at that moment, not when the trigger was built.
    /// </summary>
    private int machineChannel;

    private EdgeActionTrigger? vibrationTrigger;
    private EdgeActionTrigger? deflectionTrigger;
    private EdgeActionTrigger? upperTemperatureTrigger;
    private EdgeActionTrigger? lowerTemperatureTrigger;
    private EdgeActionTrigger? loadTrigger;
    private EdgeActionTrigger? voltageTrigger;
    private EdgeActionTrigger? systemUnavailableTrigger;

    /// <summary>
    /// Holds whether the machine status is Connected; the constructor's status subscription writes
    /// it, and areTriggersEnabled reads it back.
    /// </summary>
    private readonly DataSource<bool> _ReadyToReceiveSource = new();
    private readonly CompositeDisposable disposables = [];

    /// <summary>
    /// Latest values of two separately emitting sources, cached so IsVoltageTriggerEnabled can
    /// combine them whenever either one changes.
    /// </summary>
    private bool areTriggersEnabledValue;
    private bool isExternalPowerConnectedValue;

    public ToolProcessMonitor(IStreamingData source,
                              ISetupData setupData,
                              IObservable<bool> isUnavailable,
                              IMachineService machineService,
                              ISendEvent sendEvent,
                              ToolsMachineSettings machineSettings,
                              int machineChannel)
    {
        dataSource = source ?? throw new ArgumentNullException(nameof(source));
        ArgumentNullException.ThrowIfNull(setupData);
        ArgumentNullException.ThrowIfNull(isUnavailable);
        this.sendEvent = sendEvent ?? throw new ArgumentNullException(nameof(sendEvent));
        ArgumentNullException.ThrowIfNull(machineSettings);

        // StartWith pushes the current Status first, so the ready flag is set immediately instead
        // of waiting for the next status change; any status other than Connected maps to false.
        disposables.Add(machineService.StatusSource
            .StartWith(machineService.Status)
            .Subscribe(s => _ReadyToReceiveSource.AddData(s == MachineStatus.Connected)));

        // Replaying the current Output gives each CombineLatest below a first value at once, and
        // DistinctUntilChanged drops repeats so triggers are only re-enabled on a real change.
        areTriggersEnabled = _ReadyToReceiveSource
            .StartWith(_ReadyToReceiveSource.Output)
            .DistinctUntilChanged();

        SetupLimits(setupData, machineSettings);

        if (machineSettings.SendSystemUnavailable)
            SetupSystemUnavailable(isUnavailable);

        this.machineChannel = machineChannel;
    }

    /// <inheritdoc />
    public IObservable<bool> IsLoadTriggered => loadTrigger?.IsTriggeredSource.DistinctUntilChanged() ?? Observable.Empty<bool>();
    /// <inheritdoc />
    public IObservable<bool> IsTemperatureTriggered => (upperTemperatureTrigger?.IsTriggeredSource.CombineLatest(lowerTemperatureTrigger?.IsTriggeredSource ?? Observable.Empty<bool>(), static (upper, lower) => (upper | lower)).DistinctUntilChanged()) ?? Observable.Empty<bool>();
    /// <inheritdoc />
    public IObservable<bool> IsVibrationTriggered => vibrationTrigger?.IsTriggeredSource.DistinctUntilChanged() ?? Observable.Empty<bool>();
    /// <inheritdoc />
    public IObservable<bool> IsDeflectionTriggered => deflectionTrigger?.IsTriggeredSource.DistinctUntilChanged() ?? Observable.Empty<bool>();
    /// <inheritdoc />
    public IObservable<bool> IsVoltageTriggered => voltageTrigger?.IsTriggeredSource.DistinctUntilChanged() ?? Observable.Empty<bool>();
    /// <inheritdoc />
    public IObservable<bool> IsSystemUnavailableTriggered => systemUnavailableTrigger?.IsTriggeredSource.DistinctUntilChanged() ?? Observable.Empty<bool>();

    /// <summary>
    /// Each measurement trigger is created only when the tool reports that measurement as
    /// available, while voltage depends on a setting alone; a trigger that is not created stays
    /// null, and its Is...Triggered property then yields an empty sequence.
    /// </summary>
    private void SetupLimits(ISetupData setupData, ToolsMachineSettings settings)
    {
        if (setupData.IsSurfaceQualityAvailable)
            SetupVibrationLimit(settings);

        if (setupData.IsTemperatureAvailable)
            SetupTemperatureLimit(settings);

        if (setupData.IsDeflectionAvailable)
            SetupDeflectionLimit(settings);

        if (setupData.IsLoadAvailable)
            SetupLoadLimit(settings);

        if (settings.SendSupplyVoltageLow)
            SetupVoltageLimit();
    }

    private void SetupVibrationLimit(ToolsMachineSettings settings)
    {
        // Fires on a rising crossing of the live limit from VibrationLimitSource, so the threshold
        // follows the setting without rebuilding the trigger.
        vibrationTrigger = new EdgeActionTrigger(dataSource.Vibration, Edge.Rising, settings.VibrationLimitSource, _ => sendEvent.VibrationOutsideOfLimit.SendEventAsync(machineChannel))
        {
            Hysteresis = 0.01
        };
        disposables.Add(vibrationTrigger);

        // Enabled only while both the per-limit setting and the shared ready flag are true: a
        // setting of true with the machine disconnected gives false. StartWith supplies the
        // setting's current value so CombineLatest has both inputs from the start.
        disposables.Add(settings.IsVibrationLimitEnabledSource
            .StartWith(settings.IsVibrationLimitEnabledSource.Output)
            .CombineLatest(areTriggersEnabled, static (s, e) => s && e)
            .DistinctUntilChanged()
            .Subscribe(e => vibrationTrigger.IsEnabled = e));
    }

    /// <summary>
    /// Same pattern as vibration, with DeflectionLimitHighSource as the threshold and its own
    /// enable setting.
    /// </summary>
    private void SetupDeflectionLimit(ToolsMachineSettings settings)
    {
        deflectionTrigger = new EdgeActionTrigger(dataSource.Deflection, Edge.Rising, settings.DeflectionLimitHighSource, _ => sendEvent.DeflectionOutsideOfLimit.SendEventAsync(machineChannel))
        {
            Hysteresis = 0.01
        };
        disposables.Add(deflectionTrigger);

        disposables.Add(settings.IsDeflectionLimitEnabledSource
            .StartWith(settings.IsDeflectionLimitEnabledSource.Output)
            .CombineLatest(areTriggersEnabled, static (s, e) => s && e)
            .DistinctUntilChanged()
            .Subscribe(e => deflectionTrigger.IsEnabled = e));
    }

    private void SetupTemperatureLimit(ToolsMachineSettings settings)
    {
        upperTemperatureTrigger = new EdgeActionTrigger(dataSource.Temperature, Edge.Rising, settings.TemperatureLimitHighSource, _ => sendEvent.TemperatureOutsideOfLimit.SendEventAsync(machineChannel))
        {
            Hysteresis = 0.5
        }; // Range is relatively narrow so the Hysteresis is not that big.
        // The lower trigger watches the same temperature stream for a falling crossing of the low
        // limit, and it reports the same TemperatureOutsideOfLimit event as the upper trigger.
        lowerTemperatureTrigger = new EdgeActionTrigger(dataSource.Temperature, Edge.Falling, settings.TemperatureLimitLowSource, _ => sendEvent.TemperatureOutsideOfLimit.SendEventAsync(machineChannel))
        {
            Hysteresis = 0.5
        }; // Range is relatively narrow so the Hysteresis is not that big.

        disposables.Add(upperTemperatureTrigger);
        disposables.Add(lowerTemperatureTrigger);
        // A single enable subscription drives both temperature triggers, so the upper and lower
        // triggers are always switched on or off together.
        disposables.Add(settings.IsTemperatureLimitEnabledSource
            .StartWith(settings.IsTemperatureLimitEnabledSource.Output)
            .CombineLatest(areTriggersEnabled, static (s, e) => s && e)
            .DistinctUntilChanged()
            .Subscribe(e =>
            {
                upperTemperatureTrigger.IsEnabled = e;
                lowerTemperatureTrigger.IsEnabled = e;
            }));
    }

    private void SetupLoadLimit(ToolsMachineSettings settings)
    {
        loadTrigger = new EdgeActionTrigger(dataSource.Load, Edge.Rising, settings.LoadLimitHighSource, _ => sendEvent.LoadOutsideOfLimit.SendEventAsync(machineChannel))
        {
            Hysteresis = 0.01
        };
        disposables.Add(loadTrigger);

        disposables.Add(settings.IsLoadLimitEnabledSource
            .StartWith(settings.IsLoadLimitEnabledSource.Output)
            .CombineLatest(areTriggersEnabled, static (s, e) => s && e)
            .DistinctUntilChanged()
            .Subscribe(e => loadTrigger.IsEnabled = e));
    }

    private void SetupVoltageLimit()
    {
        // Seeded from the current Output so that IsVoltageTriggerEnabled has a value before
        // ExternalPowerConnected emits.
        isExternalPowerConnectedValue = dataSource.ExternalPowerConnected.Output;

        // Unlike the other limits, this one uses a fixed threshold on the battery reading rather
        // than a settings source, and it fires on a falling crossing.
        voltageTrigger = new EdgeActionTrigger(
            dataSource.BatteryPercentage, edge: Edge.Falling, threshold: 5.5,
            _ => sendEvent.SupplyVoltageLow.SendEventAsync(machineChannel))
        {
            Hysteresis = 1.0
        };
        disposables.Add(voltageTrigger);

        // Each input stores its latest value and then recomputes the enable, so whichever input
        // changed last decides the state: ready true with external power connected gives false.
        disposables.Add(areTriggersEnabled.Subscribe(e =>
        {
            areTriggersEnabledValue = e;
            voltageTrigger.IsEnabled = IsVoltageTriggerEnabled;
        }));

        disposables.Add(dataSource.ExternalPowerConnected.Subscribe(e =>
        {
            isExternalPowerConnectedValue = e;
            voltageTrigger.IsEnabled = IsVoltageTriggerEnabled;
        }));
    }

    private bool IsVoltageTriggerEnabled => areTriggersEnabledValue && !isExternalPowerConnectedValue;


    private void SetupSystemUnavailable(IObservable<bool> isUnavailable)
    {
        // Maps the flag to 1.0 or 0.0, so a change from false to true crosses the 0.5 threshold as
        // a rising edge.
        systemUnavailableTrigger = new EdgeActionTrigger(
            source: isUnavailable.Select(b => b ? 1.0 : 0.0),
            Edge.Rising, 0.5,
            _ => sendEvent.SystemUnavailable.SendEventAsync(machineChannel))
        {
            Hysteresis = 0
        };
        disposables.Add(systemUnavailableTrigger);

        // Follows only the shared ready flag; this trigger has no enable setting of its own apart
        // from SendSystemUnavailable, which is checked once at construction.
        disposables.Add(areTriggersEnabled.Subscribe(e => systemUnavailableTrigger.IsEnabled = e));
    }

    #region IDisposable Support

    private bool disposedValue;

    /// <summary>
    /// The disposedValue guard makes repeated calls do nothing. Disposing the CompositeDisposable
    /// releases every trigger and subscription added during setup, while a call with disposing
    /// false only sets the flag.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                disposables.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
