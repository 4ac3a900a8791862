/*
 * Code-behind for a Blazor page that shows live load, vibration, deflection, surface finish and Y
 * force for the currently selected tool, with warning rims and process presets. On init it hooks
 * tool changes, subscribes to the tool's streaming observables (chosen by whether the tool is a
 * SilentTools or Jalvono representation) and to machine-setting limits. Stream callbacks only
 * store values and restyle warning rims, while a 100 ms timer re-renders the page. A tool change
 * tears down the data subscriptions and timer, resets the preset selection and subscribes again;
 * the machine-settings subscription lasts until Dispose.
 */
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using UnitHelper = Eldatix.Mitedor.BrameNia.ClientBackend.Localization.UnitHelper;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public partial class LiveReferenceDashboard
    : SubscribingComponent {

    #region Globals and Injected components

    [Inject]
    private NavigationManager navigationManager { get; set; }

    [Inject]
    private ISilentToolsBackend stBackend { get; set; }

    [Inject]
    private ICurrentToolService CurrentToolService { get; set; }

    [Inject]
    private ISettingsManager SettingsManager { get; set; }

    [Inject]
    public required IMachineService MachineService { get; set; }

    private GraphSemiCircular ForceGraph;
    private OutputStringWithStateHasChanged<double> DeflectionViewer;
    private ProcessSummary ProcessSummaryViewer;
    private ModalGeneric ModalSetPreset;
    private WarningRim WarningRimLoad;
    private WarningRim WarningRimVibration;
    private WarningRim WarningRimMachineLoad;
    private WarningRim WarningRimMachineDeflection;
    private WarningRim WarningRimMachineVibration;
    private ModalVerify ModalVerify_LoadAndDeflection;
    private ModalVerify ModalVerify_ProcessSummary;
    #endregion

    #region Private Variables
    //General properties
    private double LoadDisplayMaximum { get; set; } = 1;
    /// <summary>
    /// Multiplied by the preset's LoadDisplayMaximum in ForceDisplayMaximum; with the default
    /// preset's 0.3 this gives 7 * 0.3 = 2.1.
    /// </summary>
    private double ForceMaximumValue { get; set; } = 7;
    /// <summary>
    /// Held in the same scale as Load, the raw value times 100, both when read from settings and on
    /// each LoadLimitHighSource update, so their ratio compares like with like.
    /// </summary>
    private double LoadLimit;
    /// <summary>
    /// True only while the settings flag is on and the machine status is Connected; see
    /// SubscribeMachineSettings.
    /// </summary>
    private bool IsLoadLimitEnabled;
    private double VibrationLimit;
    private bool IsVibrationLimitEnabled;
    /// <summary>
    /// Assigned only when a deflection stream is subscribed; otherwise it keeps whatever it held
    /// before.
    /// </summary>
    private IObservable<double> DeflectionSource;
    private double DeflectionLimit;
    private bool IsDeflectionLimitEnabled;

    /// <summary>
    /// Set true for SilentTools tools that pass the license and streaming-data checks, and for
    /// Jalvono tools only when deflection is calibrated.
    /// </summary>
    private bool isDeflectionShown = false;

    private List<ProcessPreset> ProcessPresets { get; set; } = [];

    private string _currentPresetName = string.Empty;
    /// <summary>
    /// -1 means no preset is applied yet; SetSelectedPreset compares against it to skip
    /// reselecting, and OnToolChanged resets it so the new tool's preset is always applied.
    /// </summary>
    private int _currentPresetIndex = -1;

    private List<Partition> PartitionListFinish { get; set; } = [];
    private List<Partition> PartitionListVibration { get; set; } = [];

    //Connection Info
    private Timer? _pageRefreshTimer;
    private IStreamingData? streamingData;

    //Machine and numbers streaming properties
    private double ForceValueY { get; set; }
    private double Load { get; set; }
    /// <summary>
    /// Empty unless the load limit is enabled, so the limit marker label is shown only when the
    /// limit is active.
    /// </summary>
    private string LoadMarkerDescription => IsLoadLimitEnabled ? $"{R["LiveView_Limit"]}" : string.Empty;
    private WarningState LoadWarning { get; set; }
    private string LoadWarningCssClass => GetBackgroundCssClassFromWarningState(LoadWarning);
    private string LoadMachineWarningCssClass => GetBackgroundCssClassFromPercentageValue(LoadPercentageOfMachineLimit);
    /// <summary>
    /// A fraction, not a percentage: Load 45 with LoadLimit 50 gives 0.9, and 1 means the value is
    /// at the limit.
    /// </summary>
    private double LoadPercentageOfMachineLimit => GetPercentageOfLimit(Load, LoadLimit);
    /// <summary>
    /// Scales the force graph with the selected preset; it changes whenever SetSelectedPreset
    /// updates LoadDisplayMaximum.
    /// </summary>
    private double ForceDisplayMaximum => ForceMaximumValue * LoadDisplayMaximum;
    private double FinishAccelerance { get; set; }

    private double Vibration { get; set; }
    private WarningState VibrationWarning { get; set; }
    private string VibrationWarningCssClass => GetBackgroundCssClassFromWarningState(VibrationWarning);
    private string VibrationMachineWarningCssClass => GetBackgroundCssClassFromPercentageValue(VibrationPercentageOfMachineLimit);
    private double VibrationPercentageOfMachineLimit => GetPercentageOfLimit(Vibration, VibrationLimit);
    private double Deflection { get; set; }

    private string DeflectionMarkerDescription => IsDeflectionLimitEnabled ? $"{R["LiveView_Limit"]}" : string.Empty;
    private WarningState DeflectionWarning { get; set; }
    private string DeflectionWarningCssClass => GetBackgroundCssClassFromWarningState(DeflectionWarning);
    private string DeflectionMachineWarningCssClass => GetBackgroundCssClassFromPercentageValue(DeflectionPercentageOfMachineLimit);
    private double DeflectionPercentageOfMachineLimit => GetPercentageOfLimit(Deflection, DeflectionLimit);

    // Calibration
    private string DeflectionTag => isDeflectionShown ? @" deflection " : "";

    /// <summary>
    /// Non-null once machine settings are subscribed; SubscribeMachineSettings returns early on
    /// that, so the settings are subscribed at most once per page.
    /// </summary>
    private CompositeDisposable? _machineSubscription;

    /// <summary>
    /// Changing the name selects the matching preset and closes ModalSetPreset; setting the same
    /// name does nothing. SetSelectedPreset is async void, so the modal closes before any preset
    /// save finishes.
    /// </summary>
    private string CurrentPresetName
    {
        get => _currentPresetName;
        set
        {
            if (_currentPresetName != value)
            {
                _currentPresetName = value;
                SetSelectedPreset(_currentPresetName);

                if (ModalSetPreset is not null)
                {
                    ModalSetPreset.IsActive = false;
                }
            }
        }
    }

    /// <summary>
    /// Indexes with _currentPresetIndex, so it must only be read after a preset was selected; at -1
    /// the list indexer throws.
    /// </summary>
    private ProcessPreset CurrentPreset => ProcessPresets[_currentPresetIndex];

    private IToolRepresentation? CurrentTool { get; set; }
    #endregion

    #region Connection to the backend

    protected override void OnInitialized()
    {
        // The tool-change handler is attached before CurrentTool is read, then data and machine
        // settings are subscribed in that order.
        base.OnInitialized();

        CurrentToolService.CurrentToolChanged += OnToolChanged;
        CurrentTool = CurrentToolService.CurrentTool;
        SubscribeData();
        SubscribeMachineSettings();
    }

    public override void Dispose()
    {
        // Detaching the handler keeps the tool service from calling into a disposed page; the
        // timer and machine subscription are disposed before the base cleanup.
        CurrentToolService.CurrentToolChanged -= OnToolChanged;
        _machineSubscription?.Dispose();
        _pageRefreshTimer?.Dispose();
        _machineSubscription = null;
        base.Dispose();
    }

    private void OnToolChanged(object? sender, ValueChangedEventArgs<IToolRepresentation?> eventArgs)
    {
        // The old timer is disposed first so SubscribeData's new timer does not run beside it. The
        // index is reset so that SetSelectedPreset does not return early when the new tool's
        // preset index matches the old one.
        UnsubscribeData();
        _currentPresetIndex = -1;
        CurrentTool = CurrentToolService.CurrentTool;
        SubscribeData();

        InvokeAsyncWithCulture(StateHasChanged);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Auto-refresh the widgets that does not have its own event driven update.
    /// </summary>
    private void RefreshPage(object? data)
    {
        // Timer callbacks run on thread-pool threads, so the render is dispatched through
        // InvokeAsyncWithCulture rather than calling StateHasChanged directly.
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void TriggerResetLoadAndDeflection(bool isVerified)
    {
        // Acts only when isVerified is true and the current tool implements ILoadSource; otherwise
        // nothing happens.
        if (isVerified)
        {
            if (CurrentTool is ILoadSource iLoadSource)
            {
                iLoadSource.ResetLoadOffset();
            }
        }
    }

    private void TriggerReset_ProcessSummary(bool isVerified)
    {
        // Acts only when isVerified is true and the current tool implements IProcessStatus;
        // otherwise the counters are left alone.
        if (isVerified)
        {
            if (CurrentTool is IProcessStatus iProcessStatus)
            {
                iProcessStatus.ResetInsertCounters();
            }
        }
    }
    #endregion

    #region Get data

    private void SubscribeData()
    {
        // Due time and period are both 100 ms, about ten re-renders a second. The timer is created
        // even when the tool is neither of the two known types, and then it is the only thing
        // subscribed.
        _pageRefreshTimer = new(RefreshPage, null, 100, 100);

        if (CurrentTool is SilentToolsRepresentation silentToolsRepresentation)
        {
            SubscribeSilentToolsData(silentToolsRepresentation);

            return;
        }

        if (CurrentTool is JalvonoRepresentation jalvonoRepresentation)
        {
            SubscribeJalvonoData(jalvonoRepresentation);

            return;
        }
    }

    /// <summary>
    /// Hides the base method so the refresh timer is stopped together with the stream
    /// subscriptions.
    /// </summary>
    private void UnsubscribeData()
    {
        _pageRefreshTimer?.Dispose();
        _pageRefreshTimer = null;
        base.UnsubscribeData();
    }

    private void SubscribeSilentToolsData(SilentToolsRepresentation stRep)
    {

        // Returns without subscribing or loading presets when the LiveViewBase feature is missing
        // or there is no streaming data.
        if (!stRep.Features.Contains(AppFeature.LiveViewBase))
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, @"Live View page not subscribing as no base license was found.");
            }

            return;
        }

        if (stRep.StreamingData is null)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, @"Live View Subscribe: No streaming data for connected tool");
            }
            return;
        }

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Subscribing data on live view.");
        }

        streamingData = stRep.StreamingData;

        // Streams reached through ?. are optional and skipped when null; Deflection is subscribed
        // without that check.
        stRep.StreamingData.Load?.Subscribe(OnLoadReceived, CancelSubscriptionToken);
        stRep.StreamingData.LoadWarning?.Subscribe(OnLoadWarningReceived, CancelSubscriptionToken);

        stRep.StreamingData.SurfaceFinish?.Subscribe(d => FinishAccelerance = d, CancelSubscriptionToken);
        stRep.StreamingData.Vibration?.Subscribe(OnVibrationReceived, CancelSubscriptionToken);
        stRep.StreamingData.VibrationWarning?.Subscribe(OnVibrationWarningReceived, CancelSubscriptionToken);

        stRep.StreamingData.ForceY?.Subscribe((f) => ForceValueY = f, CancelSubscriptionToken);

        isDeflectionShown = true;
        DeflectionSource = stRep.StreamingData.Deflection;
        stRep.StreamingData.Deflection.Subscribe(OnDeflectionReceived, CancelSubscriptionToken);

        // Presets are loaded only after all streams are subscribed, so the early returns above
        // leave ProcessPresets as it was.
        SetPresets(stRep);
    }

    private void SubscribeJalvonoData(JalvonoRepresentation jalvonoRep)
    {
        // Unlike the SilentTools path, presets are loaded before the streaming-data check, so they
        // are set even without live data.
        SetPresets(jalvonoRep);

        if (jalvonoRep.StreamingData is null)
        {
            return;
        }

        streamingData = jalvonoRep.StreamingData;
        jalvonoRep.StreamingData.Load.Subscribe(OnLoadReceived, CancelSubscriptionToken);
        jalvonoRep.StreamingData.LoadWarning?.Subscribe(OnLoadWarningReceived, CancelSubscriptionToken);

        jalvonoRep.StreamingData.ForceY.Subscribe((f) => ForceValueY = f, CancelSubscriptionToken);

        // Surface finish comes from SurfaceFinishAcc, which exists only on the concrete
        // JalvonoStreamingData type; other implementations leave FinishAccelerance unchanged.
        if (jalvonoRep.StreamingData is JalvonoStreamingData sd)
        {
            sd.SurfaceFinishAcc.Subscribe(d => FinishAccelerance = d, CancelSubscriptionToken);
        }

        jalvonoRep.StreamingData.Vibration.Subscribe(OnVibrationReceived, CancelSubscriptionToken);
        jalvonoRep.StreamingData.VibrationWarning?.Subscribe(OnVibrationWarningReceived, CancelSubscriptionToken);

        // Deflection is subscribed and shown only for a calibrated tool; otherwise the deflection
        // view is hidden.
        if (jalvonoRep.IsDeflectionCalibrated)
        {
            isDeflectionShown = true;
            DeflectionSource = jalvonoRep.StreamingData.Deflection;
            jalvonoRep.StreamingData.Deflection.Subscribe(OnDeflectionReceived, CancelSubscriptionToken);
        }
        else
        {
            isDeflectionShown = false;
        }
    }

    private void SubscribeMachineSettings()
    {
        if (_machineSubscription is not null)
        {
            return;
        }

        var settings = SettingsManager?.GetSettings<ToolsMachineSettings>();

        if (settings is null)
        {
            return;
        }

        // Limits are read once synchronously so they are valid before any settings source emits.
        LoadLimit = settings.LoadLimitHigh * 100;
        VibrationLimit = settings.VibrationLimit;
        DeflectionLimit = settings.DeflectionLimitHigh;

        // StartWith seeds the current status, because CombineLatest below emits only after both
        // inputs have produced a value. Without it the enabled flags would stay false until the
        // status changed.
        var isRunning = MachineService.StatusSource
                                      .StartWith(MachineService.StatusSource.Output)
                                      .Select(s => s == MachineStatus.Connected)
                                      .DistinctUntilChanged();

        // Each enabled flag is the settings flag AND machine Connected; for example, a load limit
        // enabled in settings while the machine is disconnected gives false. All subscriptions are
        // held together so Dispose can release them in one call.
        _machineSubscription =
            new CompositeDisposable
            {
                settings.IsLoadLimitEnabledSource
                        .StartWith(settings.IsLoadLimitEnabledSource.Output)
                        .CombineLatest(isRunning, (s, e) => s && e)
                        .DistinctUntilChanged()
                        .Subscribe(v => SetValue(ref IsLoadLimitEnabled, v)),

                settings.LoadLimitHighSource.Subscribe(v => SetValue(ref LoadLimit, v * 100)),

                settings.IsVibrationLimitEnabledSource
                        .StartWith(settings.IsVibrationLimitEnabledSource.Output)
                        .CombineLatest(isRunning, (s, e) => s && e)
                        .DistinctUntilChanged()
                        .Subscribe(v => SetValue(ref IsVibrationLimitEnabled, v)),

                settings.VibrationLimitSource.Subscribe(v => SetValue(ref VibrationLimit, v)),

                settings.IsDeflectionLimitEnabledSource
                        .StartWith(settings.IsDeflectionLimitEnabledSource.Output)
                        .CombineLatest(isRunning, (s, e) => s && e)
                        .DistinctUntilChanged()
                        .Subscribe(v => SetValue(ref IsDeflectionLimitEnabled, v)),

                settings.DeflectionLimitHighSource.Subscribe(v => SetValue(ref DeflectionLimit, v)),
            };
    }

    private void OnLoadReceived(double load)
    {
        // Incoming load is scaled by 100, so 0.45 becomes 45; an unchanged scaled value returns
        // early and skips the rim update.
        if (Load == load * 100)
        {
            return;
        }

        Load = load * 100;

        // Update warning rim
        UpdateWarningRimOpacity(WarningRimMachineLoad, LoadPercentageOfMachineLimit, LoadMachineWarningCssClass);
    }

    private void OnLoadWarningReceived(WarningState loadWarning)
    {
        // Update warning rim
        LoadWarning = loadWarning;
        // The rim reference is null until the component has rendered, so warnings before then only
        // store the state.
        if (WarningRimLoad is not null)
        {
            WarningRimLoad.WarningClass = LoadWarningCssClass;
        }
    }

    private void OnVibrationReceived(double vibration)
    {
        // Equal readings return early, so the rim is restyled only when the value changes.
        if (Vibration == vibration)
        {
            return;
        }

        Vibration = vibration;

        // Update warning rim
        UpdateWarningRimOpacity(WarningRimMachineVibration, VibrationPercentageOfMachineLimit,
                                VibrationMachineWarningCssClass);
    }

    private void OnVibrationWarningReceived(WarningState vibrationWarning)
    {
        // Update warning rim
        VibrationWarning = vibrationWarning;

        // The rim stays null until the component has rendered, so only the state is stored before
        // then.
        if (WarningRimVibration is not null)
        {
            WarningRimVibration.WarningClass = VibrationWarningCssClass;
        }
    }

    private void OnDeflectionReceived(double value)
    {
        // Equal readings return early, leaving the rim as it is.
        if (Deflection == value)
        {
            return;
        }

        Deflection = value;

        // Update warning rim
        UpdateWarningRimOpacity(WarningRimMachineDeflection, DeflectionPercentageOfMachineLimit,
                                DeflectionMachineWarningCssClass);
    }

    private static void UpdateWarningRimOpacity(WarningRim? rim, double percentageOfLimit, string cssClass)
    {
        if (rim is null)
        {
            return;
        }

        // 0.9-1 is quite close to warning level
        var opacity = NumberOperations.Map(percentageOfLimit, 0.9, 1, 0, 1).SetBetween(0, 1);

        // Invariant culture keeps the decimal point a dot in the CSS whatever the UI culture is,
        // for example "opacity: 0.50;".
        rim.InlineCss = @"opacity: " + opacity.ToString(@"F2", CultureInfo.InvariantCulture) + @";";

        // Between 0.8 and 0.9 the class is already bg-warning while the opacity is still 0, so the
        // rim is styled but invisible.
        rim.WarningClass = cssClass;
    }

    private void SetPresets(IToolRepresentation toolRepresentation)
    {
        int index;

        // Unknown tool types get an empty list and index 0, which the empty-list branch below
        // replaces with the default preset.
        switch (toolRepresentation)
        {
            case JalvonoRepresentation jalvonoRepresentation:
                {
                    ProcessPresets = jalvonoRepresentation.GetProcessPresets().ToList();
                    index = jalvonoRepresentation.GetCurrentProcessPresetIndex();
                    break;
                }

            case SilentToolsRepresentation stRepresentation:
                {
                    ProcessPresets = stRepresentation.GetProcessPresets().ToList();
                    index = stRepresentation.GetCurrentProcessPresetIndex();
                    break;
                }

            default:
                {
                    ProcessPresets = [];
                    index = 0;
                    break;
                }
        }

        // Guarantees at least one preset, which SetSelectedPreset's First() call relies on.
        if (ProcessPresets.Count == 0)
        {
            ProcessPresets = [CreateDefaultPreset()];

            SetSelectedPreset(ProcessPresets.First().Name);

            return;
        }

        // A stored index past the end of the list falls back to the first preset.
        if (index > ProcessPresets.Count - 1)
        {
            index = 0;
        }

        SetSelectedPreset(ProcessPresets[index].Name);
    }

    /// <summary>
    /// Placeholder preset named "-" used only when a tool provides no presets.
    /// </summary>
    private static ProcessPreset CreateDefaultPreset() => new()
    {
        Name = "-",
        SurfaceRoughnessDisplayMaximum = 0.2,
        SurfaceRoughnessDisplayMinimum = 0,
        SurfaceRoughnessFinishing = 0.05,
        SurfaceRoughnessMedium = 0.1,
        SurfaceRoughnessRoughing = 0.2,
        LoadDisplayMaximum = 0.3,
        VibrationLevelDisplayMaximum = 0.7,
        VibrationLevelDisplayMinimum = 0,
        VibrationLevelAcceptable = 0.2,
        VibrationLevelNotAcceptable = 0.7
    };

    private async void SetSelectedPreset(string selectedName)
    {
        // An unknown name falls back to the first preset; this throws if the list is empty, which
        // SetPresets prevents.
        var selectedPreset = ProcessPresets.FirstOrDefault(p => p.Name == selectedName)
                             ?? ProcessPresets.First();
        var index = ProcessPresets.IndexOf(selectedPreset);

        if (index == _currentPresetIndex)
        {
            return;
        }

        _currentPresetIndex = index;

        // Only SilentTools tools persist the selection, and only when their stored index differs,
        // which avoids a redundant save.
        if (CurrentTool is SilentToolsRepresentation stTool
            && stTool.GetCurrentProcessPresetIndex() != _currentPresetIndex)
        {

            await stTool.SaveCurrentProcessPresetIndexAsync(_currentPresetIndex);
        }

        // Name, partitions and the load display maximum are updated after the await, then the page
        // is re-rendered.
        _currentPresetName = CurrentPreset.Name ?? string.Empty;
        PartitionListFinish = PartitionCreator.GetSurfacePartitions(CurrentPreset);
        PartitionListVibration = PartitionCreator.GetVibrationPartitions(CurrentPreset);
        LoadDisplayMaximum = CurrentPreset.LoadDisplayMaximum;

        await InvokeAsyncWithCulture(StateHasChanged);
    }

    private static string GetBackgroundCssClassFromWarningState(WarningState warningState)
    {
        // Any state other than Warning or Critical gives a transparent background.
        return warningState switch
        {
            WarningState.Warning => "bg-warning",
            WarningState.Critical => "bg-danger",
            _ => "bg-transparent"
        };
    }

    private static string GetBackgroundCssClassFromPercentageValue(double percentageOfLimit)
    {
        // At or below 0.8 gives transparent, above 0.8 and below 1 gives warning, and 1 or more
        // gives danger; for example 0.8 gives transparent and 1.0 gives danger.
        return percentageOfLimit > 0.8
                   ? percentageOfLimit < 1 ? "bg-warning" : "bg-danger"
                   : "bg-transparent";
    }

    private static double GetPercentageOfLimit(double value, double limit)
    {
        return NumberOperations.Map(value, 0, limit, 0, 1);
    }

    private void SetValue<T>(ref T field, T value)
    {
        // Writes only when the value differs and does not trigger a render; the periodic refresh
        // timer shows the change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
    }
    #endregion

}
