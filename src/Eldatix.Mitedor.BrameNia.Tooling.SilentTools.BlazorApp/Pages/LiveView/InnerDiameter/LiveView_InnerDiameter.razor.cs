/*
 * Live view page for the connected tool: it subscribes to the tool's streaming load, temperature,
 * vibration, surface finish and deflection values and turns them into graph values, warning-rim
 * CSS classes and rim opacity. SubscribeData chooses the streams by tool type, SilentTools or
 * Jalvono, and loads the tool's process presets through SetPresets and SetSelectedPreset, which
 * keep currentPresetIndex, the session's preset index and the graph partitions in step.
 * SubscribeMachineSettings keeps the machine limits and their enabled flags current, so each
 * *PercentageOfMachineLimit property compares a live value with its limit. A tool change
 * resubscribes the data, and Dispose releases the tool event and the machine subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.InnerDiameter;

public partial class LiveView_InnerDiameter : SubscribingComponent, IDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; }
    /// <summary>
    /// Holds " no-load" when a SilentTools tool lacks the LiveViewLoad feature and is empty
    /// otherwise; the leading space separates it from the preceding class names.
    /// </summary>
    private string NoLoadCssClass = string.Empty;
    /// <summary>
    /// -1 means no preset has been applied; SetSelectedPreset compares each new index with this
    /// field, so -1 forces the next selection to take effect.
    /// </summary>
    private int currentPresetIndex = -1;
    [Inject] private ISettingsManager SettingsManager { get; set; }
    [Inject] required public IDataModelRecorderService recorderService { get; set; }
    [Inject] required public ISessionService sessionService { get; set; }

    [Inject] private NavigationManager navigationManager { get; set; }

    [Inject] required public IMachineService MachineService { get; set; }

    [Inject] private ISilentToolsBackend stBackend { get; set; }

    [Inject] private ICurrentToolService CurrentToolService { get; set; }

    private IToolRepresentation? CurrentTool { get; set; }

    private IStreamingData? streamingData;

    ModalGeneric? ModalSetPreset;

    private ModalVerify? ModalVerify_LoadAndDeflection { get; set; }
    private ModalVerify? ModalVerify_ProcessSummary { get; set; }
    
    List<Partition> PartitionListFinish { get; set; } = [];

    List<Partition> PartitionListVibration { get; set; } = [];

    /// <summary>
    /// Copied from the selected preset in SetSelectedPreset and stays 1.0 until a preset is
    /// applied.
    /// </summary>
    double LoadDisplayMaximum { get; set; } = 1.0;

    List<ProcessPreset> ProcessPresets { get; set; } = [];

    HistoryGraph? historyGraph;
    GraphSemiCircular? LoadGraph;
    GraphSemiCircular? TemperatureGraph;

    OutputStringWithStateHasChanged<double>? DeflectionViewer;
    ProcessSummary? ProcessSummaryViewer;

    private double Finish { get; set; }
    private double Vibration { get; set; }

    /// <summary>
    /// Empty while the vibration limit is disabled or the machine is not connected (see
    /// SubscribeMachineSettings), otherwise the localized limit label; the deflection, load and
    /// temperature descriptions follow the same rule.
    /// </summary>
    private string VibrationMarkerDescription
    {
        get
        {
            if(!IsVibrationLimitEnabled) return string.Empty;
            return R["LiveView_Limit"];
        }
    }

    WarningState VibrationWarning { get; set; }

    private string VibrationWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromWarningState(VibrationWarning);
        }
    }

    private string VibrationMachineWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromPercentageValue(VibrationPercentageOfMachineLimit);
        }
    }

    /// <summary>
    /// The value as a fraction of its limit via Map(value, 0, limit, 0, 1): a value equal to the
    /// limit gives 1 and half the limit gives 0.5; the other *PercentageOfMachineLimit properties
    /// work the same way.
    /// </summary>
    private double VibrationPercentageOfMachineLimit
    {
        get
        {
            return GetPercentageOfLimit(Vibration, VibrationLimit);
        }
    }

    /// <summary>
    /// Vibration, deflection and temperature limits keep the settings' own units; only LoadLimit is
    /// multiplied by 100, to match the scale of Load.
    /// </summary>
    double VibrationLimit;
    bool IsVibrationLimitEnabled;

    private double Deflection { get; set; } 

    private string DeflectionMarkerDescription
    {
        get
        {
            if(!IsDeflectionLimitEnabled) return string.Empty;
            return R["LiveView_Limit"];
        }
    }

    private WarningState DeflectionWarning { get; set; }

    private string DeflectionWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromWarningState(DeflectionWarning);
        }
    }

    private string DeflectionMachineWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromPercentageValue(DeflectionPercentageOfMachineLimit);
        }
    }

    private double DeflectionPercentageOfMachineLimit
    {
        get
        {
            return GetPercentageOfLimit(Deflection, DeflectionLimit);
        }
    }
    private IObservable<double>? DeflectionSource;
    double DeflectionLimit;
    bool IsDeflectionLimitEnabled;

    private double Load { get; set; }

    private string LoadMarkerDescription
    {
        get
        {
            if(!IsLoadLimitEnabled) return string.Empty;
            return R["LiveView_Limit"];
        }
    }

    private WarningState LoadWarning { get; set; }

    private string LoadWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromWarningState(LoadWarning);
        }
    }

    private string LoadMachineWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromPercentageValue(LoadPercentageOfMachineLimit);
        }
    }

    private double LoadPercentageOfMachineLimit
    {
        get
        {
            return GetPercentageOfLimit(Load, LoadLimit);
        }
    }

    double LoadLimit;
    bool IsLoadLimitEnabled;

    private double Temperature { get; set; }

    double TemperatureMinimum { get; set; }
    double TemperatureMaximum { get; set; }
    private string TemperatureMarkerDescription
    {
        get
        {
            if(!IsTemperatureLimitEnabled) return string.Empty;
            return R["LiveView_Limit"];
        }
    }

    private WarningState TemperatureWarning { get; set; }
    

    private string TemperatureWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromWarningState(TemperatureWarning);
        }
    }

    private string TemperatureMachineWarningCssClass
    {
        get
        {
            return GetBackgroundCssClassFromPercentageValue(TemperaturePercentageOfMachineLimit);
        }
    }

    private double TemperaturePercentageOfMachineLimit
    {
        get
        {
            return GetPercentageOfLimit(Temperature, TemperatureLimit);
        }
    }

    double TemperatureLimit;
    bool IsTemperatureLimitEnabled;

    WarningRim? WarningRimTemperature;
    WarningRim? WarningRimLoad;
    WarningRim? WarningRimVibration;
    readonly WarningRim WarningRimDeflection;

    WarningRim? WarningRimMachineLoad;
    WarningRim? WarningRimMachineDeflection;
    WarningRim? WarningRimMachineVibration;
    WarningRim? WarningRimMachineTemperature;

    string? _currentPresetName;
    string? CurrentPresetName
    {
        get => _currentPresetName;
        set
        {
            if (_currentPresetName != value) // Prevent extra calls
            {
                _currentPresetName = value;
                // SetSelectedPreset returns early when the name resolves to the index already
                // selected, which ends the round trip when SetSelectedPreset itself assigns this
                // property.
                SetSelectedPreset(_currentPresetName);
                if (ModalSetPreset is not null)
                {
                    ModalSetPreset.IsActive = false;
                }
            }
        }
    }

    /// <summary>
    /// Valid only after SetSelectedPreset has stored a non-negative index; at -1 the list indexer
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    ProcessPreset CurrentPreset => ProcessPresets[currentPresetIndex];

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // The handler is attached before the first SubscribeData call, so any tool change after
        // initialization triggers a resubscription; Dispose detaches it.
        CurrentToolService.CurrentToolChanged += OnToolChanged;
        CurrentTool = CurrentToolService.CurrentTool;

        SubscribeData();
        SubscribeMachineSettings();
    }

    protected override async Task OnInitializedAsync()
    {
        // Base async initialization runs only after the session service's Initialization task has
        // completed.
        await sessionService.Initialization;
        await base.OnInitializedAsync();
    }

    private void OnToolChanged(object? sender, ValueChangedEventArgs<IToolRepresentation> eventArgs)
    {
        // The previous tool's data subscriptions are dropped before the new tool is subscribed;
        // resetting currentPresetIndex to -1 makes SetSelectedPreset apply the new tool's preset
        // even when its index equals the old one.
        UnsubscribeData();
        currentPresetIndex = -1;
        CurrentTool = CurrentToolService.CurrentTool;
        SubscribeData();
        InvokeAsyncWithCulture(StateHasChanged);
    }
    
    private void Temperature_OnNext(double temperature)
    {
        if (temperature != Temperature)
        {
            // Temperature keeps the raw value so that it is compared with TemperatureLimit in the
            // same units; the graph gets the value converted by UnitHelper.GetUITemperature.
            Temperature = temperature;
            if (TemperatureGraph is not null)
                TemperatureGraph.Value = UnitHelper.GetUITemperature(temperature);

            if (WarningRimMachineTemperature is not null)
            {
                // Only the top tenth below the limit fades the rim in: limit fractions from 0.9 to
                // 1 map to opacity 0 to 1, clamped to that range, so 0.95 gives "opacity: 0.50;"
                // and anything at or above the limit stays at 1.00; the invariant culture keeps a
                // decimal point in the CSS.
                WarningRimMachineTemperature.InlineCss = "opacity: " + NumberOperations.SetBetween(NumberOperations.Map(TemperaturePercentageOfMachineLimit, 0.9, 1, 0, 1), 0, 1).ToString("F2", CultureInfo.InvariantCulture) + ";";
                WarningRimMachineTemperature.WarningClass = TemperatureMachineWarningCssClass;
            }
        }
    }

    /// <summary>
    /// Finds the highest warning state among the categories whose auditory alarm is switched on in
    /// UserPreferences, staying at None when neither the load alarm nor the temperature alarm is
    /// active; returns at once when no preferences are available.
    /// </summary>
    async void UpdateStateForAuditoryAlarm()
    {
        var userPreferences = SettingsManager?.GetSettings<UserPreferences>();
        if (userPreferences is null) return;

        List<WarningState> warningStates = new List<WarningState>();

        if (userPreferences.IsAuditoryAlarmForLoadActive)
            warningStates.Add(LoadWarning);
        if (userPreferences.IsAuditoryAlarmForTemperatureActive)
            warningStates.Add(TemperatureWarning);

        WarningState maxWarningState = WarningState.None;
        foreach (var warningState in warningStates)
        {
            if (warningState > maxWarningState)
                maxWarningState = warningState;
        }
    }

    private void TemperatureWarning_OnNext(WarningState temperatureWarning)
    {
        // The alarm state is re-evaluated only on an actual change, while the rim class is
        // refreshed on every notification.
        var update = TemperatureWarning != temperatureWarning;
        TemperatureWarning = temperatureWarning;
        if (update)
        {
            UpdateStateForAuditoryAlarm();
        }
        if (WarningRimTemperature is not null)
        {
            WarningRimTemperature.WarningClass = TemperatureWarningCssClass;
        }
    }

    private void Load_OnNext(double load)
    {
        if (Load != load)
        {
            // Load arrives as a fraction and is stored and shown times 100, the same scale as
            // LoadLimit: 0.27 against a LoadLimitHigh of 0.3 gives 27 of 30, a limit fraction of
            // 0.9, class bg-warning and opacity 0.00.
            Load = load * 100.0;
            if (LoadGraph is not null)
                LoadGraph.Value = load * 100.0;
            
            if (WarningRimMachineLoad is not null)
            {
                WarningRimMachineLoad.InlineCss = "opacity: " + NumberOperations.SetBetween(NumberOperations.Map(LoadPercentageOfMachineLimit, 0.9, 1, 0, 1), 0, 1).ToString("F2", CultureInfo.InvariantCulture) + ";";
                WarningRimMachineLoad.WarningClass = LoadMachineWarningCssClass;
            }
        }
    }

    private void LoadWarning_OnNext(WarningState loadWarning)
    {
        var update = LoadWarning != loadWarning;
        LoadWarning = loadWarning;

        if (update)
        {
            UpdateStateForAuditoryAlarm();
        }

        if (WarningRimLoad is not null)
        {
            WarningRimLoad.WarningClass = LoadWarningCssClass;
        }
    }

    private void SurfaceFinish_OnNext(double finish)
    {
        if (Finish != finish)
        {
            Finish = finish;
            // Unlike the load, temperature and deflection handlers, which write into graph and rim
            // components directly, surface finish and vibration changes trigger a full re-render.
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    private void Vibration_OnNext(double vibration)
    {
        if (Vibration != vibration)
        {
            Vibration = vibration;
            InvokeAsyncWithCulture(StateHasChanged);

            if(WarningRimMachineVibration is not null)
            {
                WarningRimMachineVibration.InlineCss = "opacity: " + NumberOperations.SetBetween(NumberOperations.Map(VibrationPercentageOfMachineLimit, 0.9, 1, 0, 1), 0, 1).ToString("F2", CultureInfo.InvariantCulture) + ";";
                WarningRimMachineVibration.WarningClass = VibrationMachineWarningCssClass;
            }
        }
    }

    /// <summary>
    /// Unlike load and temperature warnings, vibration warnings do not feed the auditory alarm
    /// evaluation.
    /// </summary>
    private void VibrationWarning_OnNext(WarningState vibrationWarning)
    {
        VibrationWarning = vibrationWarning;
        if (WarningRimVibration is not null)
        {
            WarningRimVibration.WarningClass = VibrationWarningCssClass;
        }
    }

    private void Deflection_OnNext(double value)
    {
        if(Deflection != value)
        {
            Deflection = value;

            if (WarningRimMachineDeflection is not null)
            {
                WarningRimMachineDeflection.InlineCss = "opacity: " + NumberOperations.SetBetween(NumberOperations.Map(DeflectionPercentageOfMachineLimit, 0.9, 1, 0, 1), 0, 1).ToString("F2", CultureInfo.InvariantCulture) + ";";
                WarningRimMachineDeflection.WarningClass = DeflectionMachineWarningCssClass;
            }
        }
    }

    private static string GetBackgroundCssClassFromWarningState(WarningState warningState)
    {
        // Warning maps to bg-warning, Critical to bg-danger, and None or any other state to
        // bg-transparent.
        return warningState switch
        {
            WarningState.Warning => "bg-warning",
            WarningState.Critical => "bg-danger",
            _ => "bg-transparent",
        };
    }

    private static string GetBackgroundCssClassFromPercentageValue(double loadPercentageOfMachineLimit)
    {
        var percentage = loadPercentageOfMachineLimit;
        // A fraction above 0.8 and below 1 is a warning and 1 or more is danger; exactly 0.8 and
        // anything lower, including negative values, stays transparent.
        return percentage switch
        {
            > 0.8 and < 1 => "bg-warning",
            >= 1 => "bg-danger",
            _ => "bg-transparent",
        };
    }

    private static double GetPercentageOfLimit(double value, double limit)
    {
        return NumberOperations.Map(value, 0, limit, 0, 1);
    }

    private void SubscribeData()
    {
        // Only SilentTools and Jalvono representations are handled; any other tool leaves the
        // previous values and presets in place.
        if (CurrentTool is SilentToolsRepresentation silentTools)
        {
            var toolState = CurrentTool.State;
            if(silentTools.StreamingData is null)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                    Log.Write(LogLevel.Information, "Live View Subscribe: No streaming data for connected tool");
                // Returning here also skips SetPresets, so a SilentTools tool without streaming
                // data gets no presets from this call.
                return;
            }
            if(Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, "Subscribing data on live view.");

            if (!silentTools.Features.Contains(AppFeature.LiveViewLoad))
                NoLoadCssClass = " no-load";
            else
                NoLoadCssClass = string.Empty;

            streamingData = silentTools.StreamingData;

            // Each subscription is given CancelSubscriptionToken, so Reactive Extensions disposes
            // it when that token is cancelled; the null-conditional calls skip streams this tool
            // does not provide.
            streamingData?.Load?.Subscribe(Load_OnNext, CancelSubscriptionToken);
            streamingData?.LoadWarning?.Subscribe(LoadWarning_OnNext, CancelSubscriptionToken);
            streamingData?.Temperature?.Subscribe(Temperature_OnNext, CancelSubscriptionToken);
            streamingData?.TemperatureWarning?.Subscribe(TemperatureWarning_OnNext, CancelSubscriptionToken);
            streamingData?.SurfaceFinish?.Subscribe(SurfaceFinish_OnNext, CancelSubscriptionToken);
            streamingData?.Vibration?.Subscribe(Vibration_OnNext, CancelSubscriptionToken);
            streamingData?.VibrationWarning?.Subscribe(VibrationWarning_OnNext, CancelSubscriptionToken);

            DeflectionSource = silentTools.StreamingData?.Deflection;
            streamingData?.Deflection?.Subscribe(Deflection_OnNext, CancelSubscriptionToken);
            // When setup data is missing, both temperature bounds stay at 0.
            TemperatureMinimum = silentTools.SetupData?.TemperatureMinimum ?? 0;
            TemperatureMaximum = silentTools.SetupData?.TemperatureMaximum ?? 0;
            
            SetPresets(silentTools);

            // Deflection starts at 0, so a value of 0 would fail the change check; this tiny value
            // passes it and sets the machine deflection rim's opacity and class, if that rim
            // already exists, before the stream emits.
            Deflection_OnNext(1e-10);
        }
        else if(CurrentTool is JalvonoRepresentation jalvono)
        {
            // Jalvono presets are loaded before the streaming check, so they are set even when the
            // tool has no streaming data.
            SetPresets(jalvono);
            if(jalvono.StreamingData is not null)
            {
                streamingData = jalvono.StreamingData;
                jalvono.StreamingData.Load.Subscribe(Load_OnNext, CancelSubscriptionToken);
                DeflectionSource = jalvono.StreamingData.Deflection;
                jalvono.StreamingData.Deflection.Subscribe(Deflection_OnNext, CancelSubscriptionToken);
                // Only JalvonoStreamingData exposes SurfaceFinishAcc; other streaming types leave
                // surface finish unsubscribed.
                if (jalvono.StreamingData is JalvonoStreamingData jalvonoStreaming)
                    jalvonoStreaming.SurfaceFinishAcc?.Subscribe(SurfaceFinish_OnNext, CancelSubscriptionToken);
                jalvono.StreamingData.Vibration.Subscribe(Vibration_OnNext, CancelSubscriptionToken);
                jalvono.StreamingData.LoadWarning.Subscribe(LoadWarning_OnNext, CancelSubscriptionToken);
                jalvono.StreamingData.VibrationWarning.Subscribe(VibrationWarning_OnNext, CancelSubscriptionToken);
                jalvono.StreamingData.TemperatureWarning.Subscribe(TemperatureWarning_OnNext, CancelSubscriptionToken);
                jalvono.StreamingData.Temperature.Subscribe(Temperature_OnNext, CancelSubscriptionToken);
                jalvono.StreamingData.TemperatureWarning.Subscribe(TemperatureWarning_OnNext, CancelSubscriptionToken);
            }

            TemperatureMinimum = jalvono.SetupData?.TemperatureMinimum ?? 0;
            TemperatureMaximum = jalvono.SetupData?.TemperatureMaximum ?? 0;
            // Seeds Temperature from the stream's current Output, or 0 when there is no streaming
            // data.
            Temperature = jalvono.StreamingData?.Temperature.Output ?? 0;
        }
    }

    private void SetPresets(IToolRepresentation toolRepresentation)
    {
        // This local hides the field of the same name, so the method only decides which name to
        // pass to SetSelectedPreset, which alone changes the field.
        int currentPresetIndex;
        if (toolRepresentation is JalvonoRepresentation jalvonoRepresentation)
        {
            ProcessPresets = jalvonoRepresentation.GetProcessPresets().ToList();
            currentPresetIndex = jalvonoRepresentation.GetCurrentProcessPresetIndex();
        }
        else if (toolRepresentation is SilentToolsRepresentation silentToolsRepresentation)
        {
            ProcessPresets = silentToolsRepresentation.GetProcessPresets().ToList();
            currentPresetIndex = silentToolsRepresentation.GetCurrentProcessPresetIndex();
        }
        else
        {
            ProcessPresets = [];
            currentPresetIndex = 0;
        }

        // A tool without presets gets a single placeholder preset named "-" with fixed display
        // ranges and thresholds, so the list is never empty when SetSelectedPreset runs.
        if (ProcessPresets.Count == 0)
        {
            ProcessPresets =
            [
                new ProcessPreset
                {
                    Name = "-",

                    SurfaceRoughnessDisplayMaximum = 0.2,
                    SurfaceRoughnessDisplayMinimum = 0.0,
                    SurfaceRoughnessFinishing = 0.05,
                    SurfaceRoughnessMedium = 0.1,
                    SurfaceRoughnessRoughing = 0.2,

                    LoadDisplayMaximum = 0.3,
                    VibrationLevelDisplayMaximum = 0.7,
                    VibrationLevelDisplayMinimum = 0.0,
                    VibrationLevelAcceptable = 0.2,
                    VibrationLevelNotAcceptable = 0.7,
                }
            ];
            SetSelectedPreset(ProcessPresets.First().Name);
            return;
        }

        // A stored index past the end falls back to the first preset; with three presets, an index
        // of 5 becomes 0.
        if(currentPresetIndex > ProcessPresets.Count - 1)
        {
            currentPresetIndex = 0;
        }
        
        var preset = ProcessPresets[currentPresetIndex];
        SetSelectedPreset(preset.Name);
        return;
    }

    private async void SetSelectedPreset(string? selectedName)
    {
        // Resolves the name to the index of the first preset with that name, or to the first
        // preset when the name is null or matches none; with duplicate names only the first can be
        // selected, and First() throws if the list is empty.
        var newPresetIndex = ProcessPresets.IndexOf(ProcessPresets.Where(p => p.Name == selectedName).FirstOrDefault() ?? ProcessPresets.First());

        if(newPresetIndex == currentPresetIndex)
            return;
        
        currentPresetIndex = newPresetIndex;

        sessionService.SessionSettings.BlobSettingsCurrentPresetIndex = currentPresetIndex;
        // currentPresetIndex is updated first, so the property setter's nested SetSelectedPreset
        // call resolves to the same index and returns at the check above.
        CurrentPresetName = CurrentPreset.Name;

        // Partitions and the load display maximum are rebuilt from the new preset before the
        // re-render below.
        PartitionListFinish = PartitionCreator.GetSurfacePartitions(CurrentPreset);
        PartitionListVibration = PartitionCreator.GetVibrationPartitions(CurrentPreset);

        LoadDisplayMaximum = CurrentPreset.LoadDisplayMaximum;

        if(historyGraph is not null)
        {
            historyGraph.Preset = CurrentPreset;
        }

        await InvokeAsyncWithCulture(StateHasChanged);
    }

    
    /// <summary>
    /// Non-null once the machine-settings subscriptions exist; SubscribeMachineSettings uses it to
    /// run only once, and Dispose clears it.
    /// </summary>
    CompositeDisposable? MachineSubscription { get; set; }

    private void SubscribeMachineSettings()
    {
        if(MachineSubscription is not null)
        {
            return;
        }

        var settings = SettingsManager?.GetSettings<ToolsMachineSettings>();
        if(settings is null)
        {
            return;
        }

        // Seeds the limits from the current settings, and the Source subscriptions below keep them
        // updated; load is scaled by 100 to match Load_OnNext, so a LoadLimitHigh of 0.3 becomes
        // 30.
        LoadLimit = settings.LoadLimitHigh * 100.0;
        TemperatureLimit = settings.TemperatureLimitHigh;
        VibrationLimit = settings.VibrationLimit;
        DeflectionLimit = settings.DeflectionLimitHigh;

        // True while the machine status is Connected; StartWith the current Output makes the
        // stream emit at once, and DistinctUntilChanged drops repeated states.
        var observableIsResetting = MachineService.StatusSource
            .StartWith(MachineService.StatusSource.Output)
            .Select(s => s == MachineStatus.Connected)
            .DistinctUntilChanged();

        // A limit counts as enabled only while its setting is enabled and the machine is
        // connected; StartWith gives CombineLatest a value from both sides, so a result is
        // produced immediately, for example false when the limit is enabled but the machine is
        // disconnected. The limit values themselves are tracked regardless of the connection.
        MachineSubscription = new CompositeDisposable()
        {
            settings.IsLoadLimitEnabledSource.StartWith(settings.IsLoadLimitEnabledSource.Output).CombineLatest(observableIsResetting, (s, e) => s && e).DistinctUntilChanged().Subscribe(v => IsLoadLimitEnabled = v),
            settings.LoadLimitHighSource.Subscribe(v => LoadLimit = v * 100.0),

            settings.IsTemperatureLimitEnabledSource.StartWith(settings.IsTemperatureLimitEnabledSource.Output).CombineLatest(observableIsResetting, (s, e) => s && e).DistinctUntilChanged().Subscribe(v => IsTemperatureLimitEnabled = v),
            settings.TemperatureLimitHighSource.Subscribe(v => TemperatureLimit = v),

            settings.IsDeflectionLimitEnabledSource.StartWith(settings.IsDeflectionLimitEnabledSource.Output).CombineLatest(observableIsResetting, (s, e) => s && e).DistinctUntilChanged().Subscribe(v => IsDeflectionLimitEnabled = v),
            settings.DeflectionLimitHighSource.Subscribe(v => DeflectionLimit = v),

            settings.IsVibrationLimitEnabledSource.StartWith(settings.IsVibrationLimitEnabledSource.Output).CombineLatest(observableIsResetting, (s, e) => s && e).DistinctUntilChanged().Subscribe(v => IsVibrationLimitEnabled = v),
            settings.VibrationLimitSource.Subscribe(v => VibrationLimit = v),
        };
    }

    private void TriggerResetLoadAndDeflection(bool isVerified)
    {
        // Receives the result of a verify modal; only a confirmed dialog resets anything, and only
        // for tools that implement ILoadSource.
        if (isVerified)
        {
            (CurrentTool as ILoadSource)?.ResetLoadOffset();
        }  
    }

    private void TriggerReset_ProcessSummary(bool isVerified)
    {
        // Receives the result of a verify modal; only a confirmed dialog resets the insert
        // counters, and only for tools that implement IProcessStatus.
        if (isVerified)
        {
            (CurrentTool as IProcessStatus)?.ResetInsertCounters();
        }    
    }

    public override void Dispose()
    {
        CurrentToolService.CurrentToolChanged -= OnToolChanged;
        MachineSubscription?.Dispose();
        // Nulling the subscription lets a later SubscribeMachineSettings call subscribe again
        // instead of returning at its guard.
        MachineSubscription = null;
        
        base.Dispose();
    }
}
