/*
 * Drives a live chart page that plots streamed tool measurements against a selected reference
 * recording, with the drawing done by an isolated JavaScript module. Startup subscribes to tool
 * and data service events, and after rendering the page imports the module and pushes canvas ids,
 * settings, per-data-type labels, units, limits, colours and recent history into it. From then on,
 * data service events append samples and start or stop tracking on both sides. Tool switches and
 * reconnects reset and re-run the client setup, and choosing a reference cut loads its data into
 * the service and the chart. Disposal detaches every handler and tears down the module while the
 * data service keeps running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;
using Eldatix.Mitedor.BrameNia.Tooling;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public partial class LiveReference : SubscribingComponent, IAsyncDisposable {
    private const string ModulePath = "./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/javascript/liveReference/main.js";
    private const string CanvasId = "liveReference";
    private const string HudCanvasId = "liveReferenceHUD";
    /// <summary>
    /// Seconds of history requested per data type from the data service when the chart is first
    /// filled.
    /// </summary>
    private const int HistoryViewTimeSpan = 7200; // 2hrs
    private readonly IReferenceDataLoader _referenceDataLoader = new ReferenceDataLoader();

    /// <summary>
    /// Built on each client setup from the data service's configurations; it also decides which
    /// data types are requested when a reference cut is loaded.
    /// </summary>
    private List<LiveReferenceUIConfig> _uiConfigurations = new();

    [Inject] public required IJSRuntime JS { get; set; }
    [Inject] public required ICurrentToolService CurrentToolService { get; set; }
    [Inject] public required IRecordDatabase RecordDatabase { get; set; }
    [Inject] public required ILiveReferenceDataService DataService { get; set; }
    [Inject] public required ISettingsManager SettingsManager { get; set; }

    /// <summary>
    /// Imported once after the first render that finds it missing; most JS calls below return early
    /// or are skipped while it is null.
    /// </summary>
    private IJSObjectReference? _jsModule;
    private bool _isDisposed;
    /// <summary>
    /// True only after a full client setup succeeds. Incoming samples and auto-scale changes are
    /// ignored until then, and tool changes and disconnects clear it so setup runs again.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Set while a client setup is running so overlapping triggers, such as a render, a tool change
    /// and a reconnect, do not start a second setup on the same module.
    /// </summary>
    private bool _isBootstrappingJs;

    private ReportListModal? ReportModal;
    private ModalGeneric? VisualSettingsModal;
    private ModalGeneric? InfoModal;
    /// <summary>
    /// Id of the loaded reference cut, compared in OnReferenceSelected so picking the same cut
    /// again does no work.
    /// </summary>
    private Guid? _currentReferenceCutId;
    private ModalMoreInfo? BetaModal;

    private string InfoUrl = "liveview/reference";

    /// <summary>
    /// Starts true and is changed only by JS through OnLiveStateChanged.
    /// </summary>
    public bool IsLive { get; private set; } = true;

    private IToolRepresentation? Tool { get; set; }

    /// <summary>Whether the live view has reference data to compare against.</summary>
    public bool HasReferenceData => DataService.HasReferenceData;

    /// <summary>Display name of the currently loaded reference cut (e.g., part number), or null if none loaded.</summary>
    public string? ReferenceCutName { get; private set; }

    /// <summary>
    /// Takes the current tool, subscribes to tool switches and state changes, and prepares the data
    /// service for that tool before attaching the data event handlers. The stored preferences are
    /// then read, and their auto-track flag is copied into the data service.
    /// </summary>
    protected override async Task OnInitializedAsync() {
        await base.OnInitializedAsync();
        Tool = CurrentToolService.CurrentTool;
        CurrentToolService.CurrentToolChanged += OnToolChanged;
        if (Tool != null) {
            Tool.StateChanged += OnToolStateChanged;
        }

        if (Tool != null) {
            await DataService.InitializeAsync(Tool);
        }

        DataService.DataReceived += OnDataReceived;
        DataService.InCutAutoStartTracking += OnInCutAutoTracking;
        DataService.TrackingAutoStopped += OnTrackingAutoStopped;

        _uiSettings = SettingsManager.GetSettings<LiveReferencePreferences>();
        DataService.AutoTrackOnInCut = _uiSettings.AutoTrackEnabled;
    }

    /// <summary>
    /// Runs after every render, not just the first, so a failed import or setup is retried on the
    /// next render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) {
        if (_isDisposed) {
            return;
        }

        if (_jsModule == null) {
            try {
                // Dynamic import of the ES module; the returned reference owns every later JS call
                // for this component.
                IJSObjectReference module = await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
                _jsModule = module;
            } catch (Exception ex) {
                if (Log.CheckLogLevel(LogLevel.Error)) {
                    Log.Write(LogLevel.Error, "[LiveReference] Failed to import JS module: " + ex.Message);
                }
                return;
            }

            if (_jsModule == null) {
                if (Log.CheckLogLevel(LogLevel.Error)) {
                    Log.Write(LogLevel.Error, "[LiveReference] Failed to import JS module");
                }
                return;
            }
        }

        // Also covers the case where a tool change or disconnect cleared the flag while no setup
        // could run.
        if (!_isInitialized) {
            await InitializeClientAsync();
        }

        // Sends whatever reference data the data service already holds, so a page opened again
        // shows the cut chosen before.
        if (firstRender) {
            await SendReferenceDataToJSAsync(DataService.GetReferenceData().ToList());
        }
    }

    /// <summary>
    /// Configures the JS module in a fixed order. It sets canvas ids, settings and callbacks first,
    /// then per-data-type metadata and history, then draws and restores tracking. With
    /// resetClientState the module's exit is called first so the old chart state is dropped.
    /// Without a tool it only clears the initialized flag and returns.
    /// </summary>
    private async Task InitializeClientAsync(bool resetClientState = false) {
        if (_jsModule == null || _isDisposed || _isBootstrappingJs) {
            return;
        }

        // No tool means no data configurations to show, so the page stays uninitialized until a
        // tool arrives.
        if (Tool == null) {
            _isInitialized = false;
            return;
        }

        _isBootstrappingJs = true;

        try {
            _isInitialized = false;

            if (resetClientState) {
                try {
                    // Failures from exit are ignored so setup still proceeds.
                    await _jsModule.InvokeVoidAsync("exit");
                } catch {
                }
            }

            // The canvas ids are set before anything is drawn.
            await _jsModule.InvokeVoidAsync("GraphIDManager.setCanvasId", CanvasId);
            await _jsModule.InvokeVoidAsync("GraphIDManager.setHudCanvasId", HudCanvasId);

            await _jsModule.InvokeVoidAsync("UIState.initializeFromSettings", _uiSettings);

            // Registered before data is pushed, so JS can call back into OnLiveStateChanged,
            // GetIsTracking and GetTrackingStartTime.
            await RegisterCallbacksAsync();

            _uiConfigurations = BuildUIConfigurations();

            // Each data type gets its label, unit, y-range and colour registered under its id
            // before its history, so JS can resolve them when the history is stored.
            foreach (LiveReferenceUIConfig config in _uiConfigurations) {
                await _jsModule.InvokeVoidAsync("Dictionary.set", config.DataTypeId, config.DisplayName);
                await _jsModule.InvokeVoidAsync("UnitManager.set", config.DataTypeId, config.Unit.ToString());
                await _jsModule.InvokeVoidAsync("yLimit.set", config.DataTypeId, config.MinValue, config.MaxValue);
                await _jsModule.InvokeVoidAsync("ColorManager.set", config.DataTypeId, config.LineColor);

                HistoryBatch batch = DataService.GetDataForLastSeconds(config.DataTypeId, HistoryViewTimeSpan);

                // Empty history batches are skipped and the chart for that type starts blank.
                if (batch.Timestamps.Length > 0) {
                    await _jsModule.InvokeVoidAsync("HistoryDataManager.set",
                        config.DataTypeId,
                        batch.Timestamps,
                        batch.Values,
                        batch.RefMeans,
                        batch.RefStds,
                        batch.ZScores);

                    if (Log.CheckLogLevel(LogLevel.Debug)) {
                        Log.Write(LogLevel.Debug, $"[LiveReference] Loaded {batch.Timestamps.Length} initial data points for {config.DataTypeId}");
                    }
                }
            }

            await _jsModule.InvokeVoidAsync("Canvas.draw");

            await SetAutoScaleInJSAsync(_uiSettings.AutoScale);

            // Sync JS TimeManager state with C# side (handles reconnect / component re-creation)
            await _jsModule.InvokeVoidAsync("TimeManager.syncTrackingState");
            // If the data service is still tracking from an earlier page instance, JS is given the
            // same start time so both sides measure from one origin.
            if (DataService.IsTracking) {
                double trackingStartTime = DataService.TrackingStartTime;
                await _jsModule.InvokeVoidAsync("TimeManager.startTracking", trackingStartTime);

                if (Log.CheckLogLevel(LogLevel.Debug)) {
                    Log.Write(LogLevel.Debug, $"[LiveReference] Restored tracking state at {trackingStartTime:F2}s");
                }
            }

            // Reached only when every call above succeeded; any exception leaves the flag false so
            // a later render retries.
            _isInitialized = true;

            if (Log.CheckLogLevel(LogLevel.Debug)) {
                Log.Write(LogLevel.Debug, "[LiveReference] Component initialized with isolated JS module");
            }
        } catch (Exception ex) {
            if (Log.CheckLogLevel(LogLevel.Error)) {
                Log.Write(LogLevel.Error, "[LiveReference] Initialization error: " + ex.Message);
            }
        } finally {
            _isBootstrappingJs = false;
        }
    }

    private void activateBetaModal() {
        BetaModal?.Activate();
    }

    /// <summary>
    /// Data service event handler that forwards one sample to the chart. Samples arriving before
    /// setup finishes or after disposal are dropped, not queued.
    /// </summary>
    private async void OnDataReceived(object? sender, DataReceivedEventArgs e) {
        if (_isDisposed || _jsModule == null || !_isInitialized) {
            return;
        }

        try {
            await _jsModule.InvokeVoidAsync("HistoryDataManager.append",
                e.DataTypeId,
                e.TimestampSeconds,
                e.Value,
                e.RefMean,
                e.RefStd,
                e.ZScore);
        } catch (Exception ex) {
            // Append errors are logged only at Debug level, since this runs for every sample.
            if (Log.CheckLogLevel(LogLevel.Debug)) {
                Log.Write(LogLevel.Debug, "[LiveReference] Data append error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Pairs each data configuration from the service with display settings from
    /// GetUIConfigForDataType. Missing minimum or maximum values become 0, and all limits are
    /// rounded to two decimals; for example, a maximum of 1.2345 becomes 1.23.
    /// </summary>
    private List<LiveReferenceUIConfig> BuildUIConfigurations() {
        List<LiveReferenceDataConfig> dataConfigs = DataService.GetDataConfigurations();
        IToolRepresentation? currentTool = DataService.CurrentTool;
        List<LiveReferenceUIConfig> uiConfigs = new();

        foreach (LiveReferenceDataConfig dataConfig in dataConfigs) {
            var (displayName, lineColor, unit, minValue, maxValue) = GetUIConfigForDataType(dataConfig.DataTypeId, currentTool);

            uiConfigs.Add(new LiveReferenceUIConfig {
                DataTypeId = dataConfig.DataTypeId,
                DisplayName = displayName,
                LineColor = lineColor,
                Unit = unit,
                MaxValue = Math.Round(maxValue ?? 0, 2),
                MinValue = Math.Round(minValue ?? 0, 2)
            });
        }

        return uiConfigs;
    }

    /// <summary>Whether live tracking is currently active.</summary>
    public bool IsTracking => DataService.IsTracking;

    /// <summary>Whether tracking auto-starts when the tool enters cut.</summary>
    public bool AutoTrackOnInCut {
        // Stored in the data service rather than here, so it outlives this component.
        get => DataService.AutoTrackOnInCut;
        set => DataService.AutoTrackOnInCut = value;
    }

    /// <summary>
    /// Loaded in OnInitializedAsync; edited by the settings modal and ToggleAutoScale, and saved
    /// only through EditSettingsDone.
    /// </summary>
    private LiveReferencePreferences _uiSettings;

    /// <summary>Toggles the auto-track-on-InCut setting.</summary>
    protected void ToggleAutoTrackOnInCut() {
        AutoTrackOnInCut = !AutoTrackOnInCut;
        StateHasChanged();
        if (Log.CheckLogLevel(LogLevel.Debug)) {
            Log.Write(LogLevel.Debug, $"[LiveReference] Auto-track on InCut {(AutoTrackOnInCut ? "enabled" : "disabled")}");
        }
    }

    /// <summary>
    /// Settings modal callback. On save it persists the preferences, copies the auto-track flag to
    /// the data service and pushes the settings to JS. The modal closes either way.
    /// </summary>
    private async void EditSettingsDone(bool saveSettings) {
        if (saveSettings) {
            SettingsManager.SaveSettings(_uiSettings);
            DataService.AutoTrackOnInCut = _uiSettings.AutoTrackEnabled;
            try {
                if (_jsModule != null) {
                    await _jsModule.InvokeVoidAsync("UIState.updateSettings", _uiSettings);
                }
            } catch (Exception ex) {
                if (Log.CheckLogLevel(LogLevel.Error)) {
                    Log.Write(LogLevel.Error, "[LiveReference] Failed to change settings: " + ex.Message);
                }
            }
        }

        VisualSettingsModal?.Close();
    }

    /// <summary>
    /// Chooses the action from the data service's tracking state, not from JS.
    /// </summary>
    private void ToggleTracking() {
        if (IsTracking) {
            StopTracking();
        } else {
            StartTracking();
        }
    }

    /// <summary>
    /// The data service chooses the start time and JS is given that same value, so both sides use
    /// one tracking origin. Without the JS module only the data service starts tracking.
    /// </summary>
    protected async void StartTracking() {
        double startTime = DataService.StartTracking();

        if (_jsModule != null) {
            try {
                await _jsModule.InvokeVoidAsync("TimeManager.startTracking", startTime);
                await _jsModule.InvokeVoidAsync("TimeManager.syncTrackingState");
                await InvokeAsyncWithCulture(StateHasChanged);

                if (Log.CheckLogLevel(LogLevel.Debug)) {
                    Log.Write(LogLevel.Debug, $"[LiveReference] Tracking started at {startTime:F2}s");
                }
            } catch (Exception ex) {
                if (Log.CheckLogLevel(LogLevel.Error)) {
                    Log.Write(LogLevel.Error, "[LiveReference] Start tracking error: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Clears tracking in the data service, then tells JS to stop and resync.
    /// </summary>
    protected async void StopTracking() {
        if (_jsModule != null) {
            try {
                DataService.ClearTracking();
                await _jsModule.InvokeVoidAsync("TimeManager.stopTracking");
                await _jsModule.InvokeVoidAsync("TimeManager.syncTrackingState");
                await InvokeAsyncWithCulture(StateHasChanged);
                if (Log.CheckLogLevel(LogLevel.Debug)) {
                    Log.Write(LogLevel.Debug, "[LiveReference] Tracking stopped");
                }
            } catch (Exception ex) {
                if (Log.CheckLogLevel(LogLevel.Error)) {
                    Log.Write(LogLevel.Error, "[LiveReference] Stop tracking error: " + ex.Message);
                }
            }
        }
    }

    private List<ProcessPreset>? ProcessPresets { get; set; }

    private ProcessPreset? SelectedPreset;

    private int PresetIndex;

    /// <summary>
    /// Reads the process presets and current index from the tool, which must be one of the two
    /// known representation types, otherwise presets are null. With an empty list the selection is
    /// cleared. An index past the end falls back to 0: with 3 presets and index 5, the check 5 &gt;
    /// 2 resets it to 0. With null presets the lifted comparison is false and SelectedPreset
    /// becomes null.
    /// </summary>
    void SetPresets() {
        if (Tool is JalvonoRepresentation jalvono) {
            ProcessPresets = jalvono.GetProcessPresets().ToList();
            PresetIndex = jalvono.GetCurrentProcessPresetIndex();
        } else if (Tool is SilentToolsRepresentation silentTools) {
            ProcessPresets = silentTools.GetProcessPresets().ToList();
            PresetIndex = silentTools.GetCurrentProcessPresetIndex();
        } else {
            ProcessPresets = null;
            PresetIndex = 0;
        }
        if (ProcessPresets?.Count == 0) {
            SelectedPreset = null;
            return;
        }
        if (PresetIndex > ProcessPresets?.Count - 1) {
            PresetIndex = 0;
        }
        SelectedPreset = ProcessPresets?[PresetIndex];
    }

    /// <summary>
    /// Maps a data type id to a localized label, colour, unit and y-range. Most ranges come from
    /// the selected preset, and presets are loaded lazily when none is selected. Unknown ids get a
    /// grey colour, an unknown unit and null limits, which BuildUIConfigurations turns into 0.
    /// </summary>
    private (string displayName, double[] lineColor, UnitType unit, double? minValue, double? maxValue) GetUIConfigForDataType(string dataTypeId, IToolRepresentation toolRepresentation) {
        // Define colors for different data types
        double[] colorLoad = [233, 30, 99, 1];
        double[] colorSurfaceRoughnessBar = [48, 206, 191, 1];
        double[] colorVibration = [245, 75, 0, 1];
        double[] colorDeflection = [255, 0, 0, 1];

        // SelectedPreset is cleared on tool change, so the first lookup after a switch reloads the
        // new tool's presets.
        if (SelectedPreset == null) {
            SetPresets();
        }

        var preset = SelectedPreset;

        // Null preset fields pass through as null limits, and the caller turns them into 0.
        return dataTypeId switch {
            var id when id == "ef45eeef-d42c-47a2-abf9-111f337904c2" 
                => ((string)R["LiveView_WidgetLoad.Title"], colorLoad, UnitType.Percentage, 0, preset?.LoadDisplayMaximum),

            var id when id == "628beae8-71c0-407e-9d01-37ce25220439" 
                => ((string)R["Measurement_Force"], colorLoad, UnitType.Force, 0, preset?.ForceDisplayMaximum / 1000),

            var id when id == "0a579244-3b90-41db-a99d-f8e049c76f19" 
                => ((string)R["LiveView_SurfaceRoughnessBar.Text"], colorSurfaceRoughnessBar, UnitType.Percentage, preset?.SurfaceRoughnessDisplayMinimum, preset?.SurfaceRoughnessDisplayMaximum),

            var id when id == "0a579244-3b90-41db-a99d-f8e049c76f20" 
                => ((string)R["Common_Intensity"], colorSurfaceRoughnessBar, UnitType.Percentage, preset?.SurfaceRoughnessDisplayMinimum, preset?.SurfaceRoughnessDisplayMaximum),

            var id when id == "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63"
                => ((string)R["Common_Chatter"], colorVibration, UnitType.Percentage, preset?.VibrationLevelDisplayMinimum, preset?.VibrationLevelDisplayMaximum),

            var id when id == "1b96900f-70d3-4e32-b843-44029f8133a9" 
                => ((string)R["Deflection"], colorDeflection, UnitType.Length, 0 , 5),

            _ => ("Unknown", new double[] { 128, 128, 128, 1 }, UnitType.Unknown, null, null)
        };
    }

    /// <summary>
    /// Data service event raised when the tool enters cut with auto-tracking on; it runs the same
    /// start path as the button.
    /// </summary>
    private void OnInCutAutoTracking(object? sender, InCutAutoStartTrackingEventArgs e) {
        if (Log.CheckLogLevel(LogLevel.Information)) {
            Log.Write(LogLevel.Information, $"[LiveReference] Auto-starting tracking on InCut at {e.TimestampSeconds:F2}s");
        }

        StartTracking();
    }

    /// <summary>
    /// The data service has already stopped tracking when this fires, so only the JS side and the
    /// view are updated.
    /// </summary>
    private async void OnTrackingAutoStopped(object? sender, EventArgs e) {
        if (_isDisposed || _jsModule == null) {
            return;
        }

        try {
            await _jsModule.InvokeVoidAsync("TimeManager.stopTracking");
            await _jsModule.InvokeVoidAsync("TimeManager.syncTrackingState");
            await InvokeAsyncWithCulture(StateHasChanged);

            if (Log.CheckLogLevel(LogLevel.Debug)) {
                Log.Write(LogLevel.Debug, "[LiveReference] Tracking auto-stopped - reference data exhausted");
            }
        } catch (Exception ex) {
            if (Log.CheckLogLevel(LogLevel.Error)) {
                Log.Write(LogLevel.Error, "[LiveReference] Tracking auto-stop error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Moves the state handler from the old tool to the new one and drops the reference cut, its
    /// name and the preset. It then prepares the data service for the new tool and rebuilds the
    /// chart with a reset. If the module is not loaded yet, it only clears the initialized flag,
    /// and the next render does the setup.
    /// </summary>
    private async void OnToolChanged(object? sender, ValueChangedEventArgs<IToolRepresentation> eventArgs) {
        if (eventArgs?.OldValue != null) {
            eventArgs.OldValue.StateChanged -= OnToolStateChanged;
        }

        Tool = eventArgs?.NewValue;
        ReferenceCutName = null;
        _currentReferenceCutId = null;
        SelectedPreset = null;
        // Reference data belongs to the previous tool's recording, so it is discarded before the
        // new tool is set up.
        DataService.ClearReferenceData();

        if (Tool != null) {
            Tool.StateChanged += OnToolStateChanged;
        }

        try {
            if (Tool != null) {
                await DataService.InitializeAsync(Tool);
            }

            if (_jsModule != null) {
                await InitializeClientAsync(resetClientState: true);
            } else {
                _isInitialized = false;
            }
        } catch (Exception ex) {
            if (Log.CheckLogLevel(LogLevel.Error)) {
                Log.Write(LogLevel.Error, "[LiveReference] Tool change handling error: " + ex.Message);
            }
        }

        await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Tool connection handler. Leaving Ready only marks the chart uninitialized. Returning to
    /// Ready clears JS history and time state, then sets up the client again on the renderer's
    /// context. Other transitions are ignored.
    /// </summary>
    private void OnToolStateChanged(object? sender, ValueChangedEventArgs<ToolRepresentationState> e) {
        if (_isDisposed) {
            return;
        }

        if (e.OldValue == ToolRepresentationState.Ready && e.NewValue != ToolRepresentationState.Ready) {
            _isInitialized = false;
            return;
        }

        if (e.OldValue != ToolRepresentationState.Ready && e.NewValue == ToolRepresentationState.Ready) {
            // Not awaited; errors are caught and logged inside the lambda.
            _ = InvokeAsync(async () => {
                try {
                    if (_jsModule != null) {
                        await _jsModule.InvokeVoidAsync("HistoryDataManager.reset");
                        await _jsModule.InvokeVoidAsync("TimeManager.reset");
                    }

                    await InitializeClientAsync();
                } catch (Exception ex) {
                    if (Log.CheckLogLevel(LogLevel.Error)) {
                        Log.Write(LogLevel.Error, "[LiveReference] Reconnect handling error: " + ex.Message);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Report modal selection callback. A null recording or the already loaded cut does nothing
    /// beyond closing the modal. The cut id and name are set before loading, so they remain set
    /// even if loading fails.
    /// </summary>
    private async void OnReferenceSelected(RecordingIndex recordingIndex) {
        ReportModal?.Deactivate();

        if (recordingIndex != null && recordingIndex.CutId != _currentReferenceCutId) {
            _currentReferenceCutId = recordingIndex.CutId;
            ReferenceCutName = recordingIndex.PartNumber;

            await LoadAndDisplayReferenceDataAsync(recordingIndex);

            await InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    /// <summary>
    /// Loads the recording's reference data only for data types now shown in the chart, stores it
    /// in the data service, then sends it to JS. An empty result leaves the data already held
    /// untouched.
    /// </summary>
    private async Task LoadAndDisplayReferenceDataAsync(RecordingIndex recording) {
        if (_jsModule == null) {
            if (Log.CheckLogLevel(LogLevel.Warning)) {
                Log.Write(LogLevel.Warning, "[LiveReference] Cannot load reference data - JS module not initialized");
            }
            return;
        }

        try {
            IEnumerable<string> requestedDataTypeIds = _uiConfigurations.Select(c => c.DataTypeId);

            List<ReferenceDataResult> results = await _referenceDataLoader.LoadReferenceDataAsync(
                recording,
                requestedDataTypeIds);

            if (results.Count == 0) {
                if (Log.CheckLogLevel(LogLevel.Warning)) {
                    Log.Write(LogLevel.Warning, "[LiveReference] No reference data could be loaded");
                }
                return;
            }

            DataService.SetReferenceData(results);

            await SendReferenceDataToJSAsync(results);

            if (Log.CheckLogLevel(LogLevel.Debug)) {
                Log.Write(LogLevel.Debug, $"[LiveReference] Successfully loaded reference data for {results.Count} configurations");
            }
        } catch (Exception ex) {
            if (Log.CheckLogLevel(LogLevel.Error)) {
                Log.Write(LogLevel.Error, "[LiveReference] Error loading reference data: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Each data type is sent in its own try, so one failing type does not stop the rest.
    /// </summary>
    private async Task SendReferenceDataToJSAsync(List<ReferenceDataResult> results) {
        if (_jsModule == null) {
            return;
        }

        foreach (ReferenceDataResult result in results) {
                try {
                    await _jsModule.InvokeVoidAsync("ReferenceDataManager.set",
                        result.DataTypeId,
                        result.Timestamps,
                        result.MeanValues,
                        result.StdValues,
                        result.FirstInCutTimestamp
                    );
                } catch (Exception ex) {
                    if (Log.CheckLogLevel(LogLevel.Error)) {
                        Log.Write(LogLevel.Error, "[LiveReference] Error sending reference data to JS for " + result.DataTypeId + ": " + ex.Message);
                    }
                }
        }
    }

    /// <summary>
    /// Flips the in-memory preference; it is written to storage only when the settings modal saves.
    /// </summary>
    private async void ToggleAutoScale() {
        _uiSettings.AutoScale = !_uiSettings.AutoScale;
        await SetAutoScaleInJSAsync(_uiSettings.AutoScale);
        await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Ignored until client setup has finished.
    /// </summary>
    private async Task SetAutoScaleInJSAsync(bool enabled) {
        if (_jsModule != null && _isInitialized) {
            try {
                await _jsModule.InvokeVoidAsync("UIState.set", "autoScale", enabled);
            } catch (Exception ex) {
                if (Log.CheckLogLevel(LogLevel.Error)) {
                    Log.Write(LogLevel.Error, "[LiveReference] Failed to set auto scale: " + ex.Message);
                }
            }
        }
    }

    private DotNetObjectReference<LiveReference>? dotNetReference;

    /// <summary>
    /// The object reference is created once and reused on later setups, so JS always holds the same
    /// handle until disposal.
    /// </summary>
    private async Task RegisterCallbacksAsync() {
        if (_jsModule == null) {
            return;
        }

        try {
            dotNetReference ??= DotNetObjectReference.Create(this);
            await _jsModule.InvokeVoidAsync("registerCallbacks", dotNetReference);

            if (Log.CheckLogLevel(LogLevel.Debug)) {
                Log.Write(LogLevel.Debug, "[LiveReference] Subscribed to live state changes");
            }
        } catch (Exception ex) {
            if (Log.CheckLogLevel(LogLevel.Error)) {
                Log.Write(LogLevel.Error, "[LiveReference] Failed to subscribe to live state changes: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// IsLive is not changed here; it changes only when JS calls OnLiveStateChanged.
    /// </summary>
    private async Task GoLiveAsync() {
        if (_jsModule == null) {
            return;
        }

        try {
            await _jsModule.InvokeVoidAsync("TimeManager.goLive");

            if (Log.CheckLogLevel(LogLevel.Debug)) {
                Log.Write(LogLevel.Debug, "[LiveReference] Go live triggered");
            }
        } catch (Exception ex) {
            if (Log.CheckLogLevel(LogLevel.Error)) {
                Log.Write(LogLevel.Error, "[LiveReference] Failed to go live: " + ex.Message);
            }
        }
    }

    [JSInvokable]
    public void OnLiveStateChanged(bool isLive) {
        if (Log.CheckLogLevel(LogLevel.Debug)) {
            Log.Write(LogLevel.Debug, $"[LiveReference] OnLiveStateChanged called, isLive = {isLive}");
        }

        if (IsLive != isLive) {
            IsLive = isLive;
            InvokeAsyncWithCulture(StateHasChanged);

            if (Log.CheckLogLevel(LogLevel.Debug)) {
                Log.Write(LogLevel.Debug, $"[LiveReference] Live state changed to {isLive}");
            }
        }
    }

    [JSInvokable]
    public bool GetIsTracking() {
        return DataService.IsTracking;
    }

    [JSInvokable]
    public double GetTrackingStartTime() {
        return DataService.TrackingStartTime;
    }

    /// <summary>
    /// Clears the reference cut in the data service and the chart. Nothing happens while the JS
    /// module is missing.
    /// </summary>
    private async void RemoveReferenceCut() {
        if (_jsModule != null) {
            _currentReferenceCutId = null;
            ReferenceCutName = null;

            try {
                DataService.ClearReferenceData();
                await _jsModule.InvokeVoidAsync("ReferenceDataManager.reset");
                await InvokeAsyncWithCulture(StateHasChanged);
            } catch (Exception ex) {
                if (Log.CheckLogLevel(LogLevel.Error)) {
                    Log.Write(LogLevel.Error, "[LiveReference] Reset reference error: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Runs once; the flag is set first so event handlers still in flight return early. It
    /// unsubscribes every handler attached in this class, exits and releases the JS module,
    /// ignoring errors from either call, and then releases the .NET reference that JS holds. The
    /// data service is left running.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (_isDisposed) {
            return;
        }

        _isDisposed = true;

        DataService.DataReceived -= OnDataReceived;
        DataService.InCutAutoStartTracking -= OnInCutAutoTracking;
        DataService.TrackingAutoStopped -= OnTrackingAutoStopped;
        CurrentToolService.CurrentToolChanged -= OnToolChanged;
        if (Tool != null) {
            Tool.StateChanged -= OnToolStateChanged;
        }

        if (_jsModule != null) {
            try {
                await _jsModule.InvokeVoidAsync("exit");
                await _jsModule.DisposeAsync();
            } catch {
                // JS module may not be initialized or rooted
            }
        }

        dotNetReference?.Dispose();
        dotNetReference = null;

        if (Log.CheckLogLevel(LogLevel.Debug)) {
            Log.Write(LogLevel.Debug, "[LiveReference] Component disposed, data service continues streaming");
        }

        base.Dispose();
        GC.SuppressFinalize(this);
    }
}
