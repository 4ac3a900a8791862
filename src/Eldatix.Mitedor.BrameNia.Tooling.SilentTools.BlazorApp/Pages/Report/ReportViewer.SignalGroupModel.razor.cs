/*
 * Holds the component's injected services, parameters and state, and drives a graph drawn by a
 * JavaScript module. OnParametersSetAsync copies parameters into private mirrors, and a new
 * DataModel instance schedules a redraw. The first render imports the module, passes it a .NET
 * reference, ids, units and toggle states, then completes _moduleReadyTcs, which every draw
 * awaits. UpdateGraphFromDataModelInternalAsync flattens active series, interleaved reference
 * series, the process status series and visible POI markers into parallel arrays sent to the
 * module. The module calls AddPOI and OnPointOfInterestClicked, which set ActivePointOfInterest
 * and open the POI modal; toggle handlers flip a setting locally, persist it through the backend,
 * then re-read the stored value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using static Eldatix.Mitedor.BrameNia.ClientBackend.ToolingPointOfInterestGuids;
using static Eldatix.Mitedor.BrameNia.Tooling.DataModel.SignalIds;
using static Eldatix.Mitedor.BrameNia.Tooling.DataModel.SignalOperations;
using static Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.ReportDataOperations;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
public partial class ReportViewer : SubscribingComponent, IAsyncDisposable
{
    [Inject]
    public required INotificationService NotificationService { get; set; }

    [Inject]
    public required IRecordDatabase RecordDatabase { get; set; }

    [Inject]
    public required ISilentToolsBackend StBackend { get; set; }

    [Inject]
    public required ISessionService sessionService { get; set; }

    [Parameter]
    public EventCallback ExitEvent { get; set; }

    [Parameter]
    public BrameNiaDataModel? DataModel { get; set; }
    /// <summary>
    /// Holds the last DataModel instance seen. OnParametersSetAsync compares against it by
    /// reference, so a redraw runs only when a different model object arrives, not on every
    /// parameter set.
    /// </summary>
    private BrameNiaDataModel? _dataModel
    {
        get;
        set;
    }

    [Parameter]
    public BrameNiaDataModel? ReferenceDataModel { get; set; }
    /// <summary>
    /// Mirror of ReferenceDataModel; the draw reads this copy to decide whether to interleave
    /// reference series and pair them into shared subplots.
    /// </summary>
    private BrameNiaDataModel? _referenceDataModel
    {
        get;
        set;
    }

    [Parameter]
    public double DataModelLoadingProgress { get; set; }
    /// <summary>
    /// Stores the incoming 0–1 loading progress after Map rescales it into 0..PROGRESS_CROSSOVER,
    /// the share of the combined progress reserved for model loading.
    /// </summary>
    public double _dataModelLoadingProgress { get; set; }

    [Parameter]
    public EventCallback DeleteEvent { get; set; }

    [Parameter]
    public EventCallback ReferenceUpdateEvent { get; set; }

    [Parameter]
    public EventCallback<(TimeSpan start, TimeSpan end)> CropEvent { get; set; }

    private IList<PointOfInterest>? PointsOfInterest => _dataModel?.PointsOfInterests;

	private IList<PointOfInterest>? ProcessStatuses => _dataModel?.ProcessStatuses;

    /// <summary>
    /// Validation context for the POI form, created in OnInitialized; custom messages go into
    /// messageStore, keyed to poiName.
    /// </summary>
    private EditContext? editPoiContext;

    private ValidationMessageStore? messageStore;

    /// <summary>
    /// Graph module imported on first render. It is null before that, which the module?. calls
    /// tolerate by doing nothing.
    /// </summary>
    private IJSObjectReference? module;

    private DotNetObjectReference<ReportViewer>? dotNetReference;

    private ModalGeneric ModalAddPOI;

    private ModalGeneric SelectorModal;

    private bool isDeleteVisible = false;

    private bool isMachineLearningModeOn = false;

    private PointOfInterest? _ActivePointOfInterest;

    /// <summary>
    /// The setter copies Name and Description into the edit buffers, so assigning a point discards
    /// any unsaved text and IsPoiEdited starts out false.
    /// </summary>
    private PointOfInterest? ActivePointOfInterest
    {
        get
        {
            return _ActivePointOfInterest;
        }

        set
        {
            _ActivePointOfInterest = value;
            poiName = _ActivePointOfInterest?.Name;
            poiDescription = _ActivePointOfInterest?.Description;
        }
    }

    private string? poiName;

    private string? poiDescription;

    private bool isAutoscaleActive;

    private bool isScaleGraphsIndividuallyActive;

    private bool isScaleToActiveAreaActive;

    private bool showReference;

    private bool isShowMetadataExtended;

    private bool isLoading => _dataModel is null || loading;

    private int zoomFactor
    {
        get => _zoomFactor;

        set
        {
            // Clamps to 1..ActiveSeriesCount and forwards the result to Subplot.set without
            // awaiting it: with 4 active series, setting 7 stores 4 and setting 0 stores 1.
            int clamped = Math.Clamp(value, 1, ActiveSeriesCount);
            _zoomFactor = clamped;
            module?.InvokeVoidAsync($"Subplot.set", clamped);
        }
    }
    private int _zoomFactor = 1;

    /// <summary>
    /// Combines two sources into one 0–100 figure. Local transfer (0–100) is mapped into 0..(100 −
    /// PROGRESS_CROSSOVER), and model loading adds 0..PROGRESS_CROSSOVER, so both complete give 100
    /// − C + C = 100.
    /// </summary>
    private double DataTransferProgress => (_localDataTransferProgress.Map(0, 100, 0, 100 - PROGRESS_CROSSOVER)) + _dataModelLoadingProgress; 

    private double LocalDataTransferProgress
    {
        get => _localDataTransferProgress;

        set
        {
            // The value is clamped to 0–100 and triggers a render only on a real change: setting
            // 120 stores 100, and setting 100 again afterwards causes no render.
            double clampedValue = Math.Min(100, Math.Max(0, value));
            if (Math.Abs(_localDataTransferProgress - clampedValue) > double.Epsilon)
            {
                _localDataTransferProgress = clampedValue;
                InvokeAsyncWithCulture(StateHasChanged);
            }
        }
    }
    private double _localDataTransferProgress = 0.0;

    private LengthUnit lengthUnit = LengthUnit.METER;

    private TemperatureUnit temperatureUnit = TemperatureUnit.CELCIUS;

    private bool isShowReferenceToggling;

    private bool isAutoscaleToggling;

    private bool isScaleToActiveAreaToggling;

    private bool isScaleGraphsIndividuallyToggling;

    /// <summary>
    /// Target display rate in Hz; 1000 / 10 gives the 100 ms minimum step used when resampling each
    /// series.
    /// </summary>
    private const double SampleRate = 10.0;

    private int _drawScheduled; // 0 = idle, 1 = already queued

    protected override void OnInitialized()
    {
        base.OnInitialized();

        lengthUnit = UnitHelper.CurrentLengthUnit;
        temperatureUnit = UnitHelper.CurrentTemperatureUnit;
        // The EditContext wraps pointOfInterest while the inputs bind to poiName and
        // poiDescription. The handler hooked here adds the required-name rule on each validation.
        editPoiContext = new(pointOfInterest);
        editPoiContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
        editPoiContext.OnValidationRequested += HandleValidationRequested;
    }

    protected override async Task OnInitializedAsync()
    {
        await sessionService.Initialization;
        await base.OnInitializedAsync();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // A fresh message store is created on every parameter set, bound to the same
        // editPoiContext, so HandleValidationRequested always writes into the newest store.
        messageStore = new(editPoiContext);
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!ReferenceEquals(ReferenceDataModel, _referenceDataModel))
        {
            _referenceDataModel = ReferenceDataModel;
        }

        if (!ReferenceEquals(DataModel, _dataModel))
        {
            _dataModel = DataModel;
            if (_dataModel is not null)
            {
                // isManaged gates the .cut export button in the selector panel.
                isManaged = RecordDatabase.Contains(_dataModel);
                // If this runs before the first render, the draw waits on _moduleReadyTcs until
                // OnAfterRenderAsync has loaded the module.
                await ScheduleGraphDrawAsync();
            }
        }

        if (DataModelLoadingProgress != _dataModelLoadingProgress)
        {
            _dataModelLoadingProgress = DataModelLoadingProgress.Map(0.0, 1.0, 0, PROGRESS_CROSSOVER);
        }

        // Toggle states are re-read from the session settings on every parameter set, so the
        // stored settings override any local value.
        isAutoscaleActive = sessionService.SessionSettings.ReportIsAutoscale;
        isScaleGraphsIndividuallyActive = sessionService.SessionSettings.ReportIsScaleGraphsIndividually;
        isScaleToActiveAreaActive = sessionService.SessionSettings.ReportIsScaleToActiveArea;
        showReference = sessionService.SessionSettings.ReportShowReference;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The module is imported only on the first render; every later call goes through the
            // stored reference.
            module = await JS.InvokeAsync<IJSObjectReference>("import", $"./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/javascript/reportGraph/main.js");

            if (module is not null)
            {
                dotNetReference = DotNetObjectReference.Create(this);
                await module.InvokeVoidAsync($"DotNetManager.set", dotNetReference);
                await module.InvokeVoidAsync($"GraphIDManager.setId", "global", GUID);
                await module.InvokeVoidAsync($"GraphIDManager.setId", "graphList", GraphId_List);
                await module.InvokeVoidAsync($"GraphIDManager.setId", "graphStatus", GraphId_Status);
                await module.InvokeVoidAsync($"Length.set", lengthUnit.ToString());
                await module.InvokeVoidAsync($"Temperature.set", temperatureUnit.ToString());

                // Init toggles from session settings
                var s = sessionService.SessionSettings;
                await module.InvokeVoidAsync(
                    "ToggleManager.initialize",
                    s.ReportIsAutoscale,
                    s.ReportIsScaleGraphsIndividually,
                    s.ReportIsScaleToActiveArea,
                    s.ReportShowReference);

                // Releases any draw waiting on the module. It is completed only when the import
                // returned a module, which is why the draw can use module! afterwards.
                _moduleReadyTcs.TrySetResult();

                    // Draws here in case the model arrived before the module was ready;
                    // ScheduleGraphDrawAsync ignores the call if a draw is already queued.
                    if (_dataModel is not null)
                        await ScheduleGraphDrawAsync();
            }
        }
    }


    private void CloseEditMetadata(bool triggerStateHasChanged)
    {
        SelectorModal?.Close();
        if (triggerStateHasChanged)
        {
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }


    private void OpenEditMetadata()
    {
        if (SelectorModal != null)
        {
            SelectorModal.Activate();
        }
    }

    [JSInvokable("AddPOI")]
    public void AddPOI(long timeStamp, string graphId)
    {
        if (System.Guid.TryParse(graphId, out var guid) == true && !graphId.Equals(GuidStringForMLPOI))
        {
            ActivePointOfInterest = new PointOfInterest
            {
                Timestamp = System.TimeSpan.FromMilliseconds(timeStamp),
                Source = PointOfInterestSource.User,
                DataSeriesId = System.Guid.Parse(graphId)
            };
        }
        else
        {
            ActivePointOfInterest = new PointOfInterest
            {
                Timestamp = System.TimeSpan.FromMilliseconds(timeStamp),
                Source = PointOfInterestSource.ML
            };
        }

        // A new point is not yet in PointsOfInterest, so the delete button stays hidden.
        isDeleteVisible = false;
        ModalAddPOI?.Activate();
    }

    /// <summary>
    /// Returns the localized key phrase for the point's TypeId, or an empty string when the point
    /// is null, has no TypeId, or its TypeId has no key phrase.
    /// </summary>
    public string GetAutoPoiDisplayName(PointOfInterest? pointOfInterest)
    {
        if (pointOfInterest is not null && pointOfInterest.TypeId.HasValue)
        {
            if (PointOfInterestKeyPhrase.TryGetValue(pointOfInterest.TypeId.Value, out string? keyPhrase))
            {
                return R[keyPhrase];
            }
        }

        return string.Empty;
    }

    [JSInvokable("OnPointOfInterestClicked")]
    public void OnPointOfInterestClicked(string pointOfInterestId)
    {
        // Guid.Parse throws FormatException if the module sends a string that is not a Guid.
        HandlePoiOnClick(System.Guid.Parse(pointOfInterestId));
    }

    private void HandlePoiOnClick(Guid? pointOfInterestId)
    {
        // An id not found in PointsOfInterest leaves ActivePointOfInterest null and delete hidden,
        // and the modal opens empty because RenderPoiModalContent returns early.
        ActivePointOfInterest = PointsOfInterest.Where(point => point.Id == pointOfInterestId).FirstOrDefault();
        if (ActivePointOfInterest?.Source == PointOfInterestSource.User || ActivePointOfInterest?.Source == PointOfInterestSource.ML || ActivePointOfInterest?.Source == PointOfInterestSource.Status)
        {
            isDeleteVisible = true;
        }
        else
        {
            isDeleteVisible = false;
        }

        ModalAddPOI?.Activate();
    }

    private void HandlePoiOnMouseOver(Guid? pointOfInterestId)
    {
        // Fire-and-forget: the returned task is not awaited, and nothing happens until the module
        // is loaded.
        module?.InvokeVoidAsync($"PoiManager.highlight", pointOfInterestId.ToString());
    }

    private void HandlePoiOnMouseLeave(Guid? pointOfInterestId)
    {
        module?.InvokeVoidAsync($"PoiManager.unhighlight", pointOfInterestId.ToString());
    }

    /// <summary>
    /// Linear search that returns the first index whose Timestamp equals the argument, or -1. A
    /// null argument matches the first point whose Timestamp is also null, because lifted equality
    /// treats two nulls as equal.
    /// </summary>
    private int FindPointOfInterestIndex(System.TimeSpan? Timestamp)
    {
        int pointOfInterestIndex = -1;
        for (int i = 0; i < PointsOfInterest.Count; i++)
        {
            if (PointsOfInterest[i].Timestamp == Timestamp)
            {
                pointOfInterestIndex = i;
                break;
            }
        }

        return pointOfInterestIndex;
    }

    /// <summary>
    /// Flips the switch locally and renders it, asks the backend to toggle and persist SHOW_REF,
    /// then overwrites the switch with the value now in the session settings and shows any reason
    /// the backend returned.
    /// </summary>
    private async void toggleShowReference()
    {
        isShowReferenceToggling = true;

        try
        {
            // Update UI immediately so the switch reflects user intent
            showReference = !showReference;
            StateHasChanged();

            // Ask the backend (which owns the settings) to toggle & persist
            var result = await StBackend.ToggleSessionSettingsHasFlag(
                SessionSettingsFlag.SHOW_REF,
                "ReportIsShowReference");

            // Align UI with authoritative settings
            showReference = sessionService.SessionSettings.ReportShowReference;

            // Optional notification from backend result
            if (!string.IsNullOrWhiteSpace(result.Reason))
            {
                NotificationService.AddNotification(result.Reason);
            }

            StateHasChanged();
        }
        finally
        {
            isShowReferenceToggling = false;
        }
    }

    private async void toggleItemInGraph(ReportDataSerie dataserie)
    {
        // A JSException from the module is caught and ignored, so a failed show or hide leaves the
        // C# side unchanged.
        try
        {
            // A series already in ActiveDataSeries is hidden in the graph; otherwise it is shown
            // with its colour. With no module, either branch awaits a completed task.
            var load = ActiveDataSeries.FirstOrDefault(item => item.Dataserie.Equals(dataserie.Dataserie));

            if (load is not null)
            {
                await (module?.InvokeVoidAsync($"PoiManager.hideTrace", load.Dataserie.Id) ?? ValueTask.CompletedTask);
            }
            else
            {
                await (module?.InvokeVoidAsync($"PoiManager.showTrace", dataserie.Dataserie.Name!, dataserie.Color) ?? ValueTask.CompletedTask);
            }
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// Same order of steps as toggleShowReference, for the AUTOSCALE flag.
    /// </summary>
    private async void toggleAutoscale()
    {
        isAutoscaleToggling = true;

        try
        {
            // Update UI immediately so the switch reflects user intent
            isAutoscaleActive = !isAutoscaleActive;
            StateHasChanged();

            // Ask the backend to toggle & persist the setting
            var result = await StBackend.ToggleSessionSettingsHasFlag(
                SessionSettingsFlag.AUTOSCALE,
                "ReportIsAutoscale");

            // Align UI with authoritative settings
            isAutoscaleActive = sessionService.SessionSettings.ReportIsAutoscale;

            // Optional notification from backend result
            if (!string.IsNullOrWhiteSpace(result.Reason))
            {
                NotificationService.AddNotification(result.Reason);
            }

            StateHasChanged();
        }
        finally
        {
            isAutoscaleToggling = false;
        }
    }


    /// <summary>
    /// Same order of steps as toggleShowReference, for the SCALE_TO_ACTIVE flag.
    /// </summary>
    private async void toggleScaleToActiveArea()
    {
        isScaleToActiveAreaToggling = true;

        try
        {
            // Update UI immediately so the switch reflects user intent
            isScaleToActiveAreaActive = !isScaleToActiveAreaActive;
            StateHasChanged();

            // Ask the backend to toggle & persist the setting
            var result = await StBackend.ToggleSessionSettingsHasFlag(
                SessionSettingsFlag.SCALE_TO_ACTIVE,
                "ReportIsScaleToActiveArea");

            // Align UI with authoritative settings
            isScaleToActiveAreaActive = sessionService.SessionSettings.ReportIsScaleToActiveArea;

            // Optional notification from backend result
            if (!string.IsNullOrWhiteSpace(result.Reason))
            {
                NotificationService.AddNotification(result.Reason);
            }

            StateHasChanged();
        }
        finally
        {
            isScaleToActiveAreaToggling = false;
        }
    }

    /// <summary>
    /// Same order of steps as toggleShowReference, for the SCALE_INDIVIDUALLY flag.
    /// </summary>
    private async void toggleScaleGraphsIndividually()
    {
        isScaleGraphsIndividuallyToggling = true;

        try
        {
            // Update UI immediately so the switch reflects user intent
            isScaleGraphsIndividuallyActive = !isScaleGraphsIndividuallyActive;
            StateHasChanged();

            // Ask the backend to toggle & persist the setting
            var result = await StBackend.ToggleSessionSettingsHasFlag(
                SessionSettingsFlag.SCALE_INDIVIDUALLY,
                "ReportIsScaleGraphsIndividually");

            // Align UI with authoritative settings
            isScaleGraphsIndividuallyActive = sessionService.SessionSettings.ReportIsScaleGraphsIndividually;

            // Optional notification from backend result
            if (!string.IsNullOrWhiteSpace(result.Reason))
            {
                NotificationService.AddNotification(result.Reason);
            }

            StateHasChanged();
        }
        finally
        {
            isScaleGraphsIndividuallyToggling = false;
        }
    }


    private void HandleValidationRequested(object sender, ValidationRequestedEventArgs args)
    {
        // Earlier messages are cleared on each validation pass, so an error disappears once the
        // name is filled in.
        messageStore?.Clear();

        // AutoPage and ML points are exempt. For every other point a blank name fails: "   " is
        // rejected and "Drill" passes.
        if (ActivePointOfInterest?.Source == PointOfInterestSource.AutoPage || ActivePointOfInterest?.Source == PointOfInterestSource.ML)
        {
            return;
        }

        // Validate Name
        if (string.IsNullOrWhiteSpace(poiName))
        {
            messageStore?.Add(() => poiName, R["Input_Required"]);
            return;
        }
    }

    private async Task ImportFileAsync()
    {
        // Counts machine-data entries that are tools (TOOL category or not a workpiece) and those
        // that are workpieces. Either count is null if any link of the chain is null.
        var tools = (this.DataModel?.ProcessIdentity?.MachineData?.Count(keyvalue => keyvalue.Value.Category == ToolEnvironment.TOOL || keyvalue.Value.IsWorkpiece == false));
        var workpieces = (this.DataModel?.ProcessIdentity?.MachineData?.Count(keyvalue => keyvalue.Value.IsWorkpiece == true));

        // Both actions end in OnModalExit, whose two branches each just remove the modal.
        var overwriteModal = ModalHelper.Create
        (
            ModalSubject: R["Modal_Import_Title"],
            ModalType: ModalType.Information,
            ModalActions: new[]
            {
                        new ModalAction(R["Modal_Action_Cancel"], Callback: () => OnModalExit(false)),
                        new ModalAction(R["Confirm"], Callback: () => OnModalExit(true))
            },
            ModalStringBuilder: StringBuilderHelper.BuildContent
            ((
                new ModalElement(R["Modal_Import_Description_1"]),
                new ModalElement(R["Modal_Import_Tools_Question"]),
                new ModalElement(R["Modal_Import_Tools_Q1"]),
                new ModalElement(tools, true),
                new ModalElement(R["Modal_Import_Tools_Q2"]),
                new ModalElement(workpieces, true)
            ))
        );

        await ModalService.AddModal(overwriteModal);
    }

    private async void DeletePoI()
    {
        // The modal closes first. The graph marker is removed only for points tied to a series,
        // the point always leaves the list, and the model is saved even when no point was active.
        ModalAddPOI?.Close();
        if (this.ActivePointOfInterest is not null)
        {
            Guid? usedGraphId = this.ActivePointOfInterest.DataSeriesId;
            if (usedGraphId is not null)
            {
                module?.InvokeVoidAsync($"PoiManager.remove", usedGraphId.ToString(), this.ActivePointOfInterest.Id);
            }

            this.PointsOfInterest!.Remove(this.ActivePointOfInterest);
        }

        await CutFileOperations.SaveAsync(DataModel!, null);
    }

    private async void OnModalExit(bool ShouldBeSaved)
    {
        switch (ShouldBeSaved)
        {
            case true:
                await ModalService.RemoveModal();
                break;

            case false:
                await ModalService.RemoveModal();
                break;
        }
    }

    /// <summary>
    /// Adds up the TimeSpan's components with nullable int arithmetic, so a null interval yields
    /// null. Example: 1 day 2 h 3 min 4 s 5 ms gives 86,400,000 + 7,200,000 + 180,000 + 4,000 + 5 =
    /// 93,784,005.
    /// </summary>
    private long? GetTotalMillisecondsFromTimespan(TimeSpan? interval)
    {
        var daysInMilliseconds = (interval?.Days * 24) * 60 * 60 * 1000;
        var hoursInMilliseconds = interval?.Hours * 60 * 60 * 1000;
        int? hoursAndDaysInMilliseconds = daysInMilliseconds + hoursInMilliseconds;

        var minutesIntervalInMilliseconds = interval?.Minutes * 60 * 1000;
        int? totalIntervalInMilliseconds = hoursAndDaysInMilliseconds + minutesIntervalInMilliseconds;

        var secondsIntervalInMilliseconds = interval?.Seconds * 1000;
        int? totalInterval = totalIntervalInMilliseconds + secondsIntervalInMilliseconds;

        int? result1 = totalInterval + interval?.Milliseconds;

        if (result1 != null)
        {
            return result1;
        }

        return null;
    }
    /// <summary>
    /// Exchange returns the previous flag, so only the caller that turns 0 into 1 starts a draw.
    /// The draw clears the flag as its first step, so a request arriving after that schedules a new
    /// draw.
    /// </summary>
    private Task ScheduleGraphDrawAsync()
    {
        // Already queued? Nothing to do.
        if (Interlocked.Exchange(ref _drawScheduled, 1) == 1)
            return Task.CompletedTask;

        return UpdateGraphFromDataModelInternalAsync();
    }

    private async Task UpdateGraphFromDataModelInternalAsync()
    {
        // Cleared before any await so that a data change arriving during this draw is not lost.
        Interlocked.Exchange(ref _drawScheduled, 0);

        if (DataModel is null || PointsOfInterest is null)
            return;

        // Waits until OnAfterRenderAsync has loaded and configured the module.
        await _moduleReadyTcs.Task;

        // graphPoints, graphUnits and graphData stay index-aligned: each index holds one time, its
        // series tag and its value.
        var graphPoints = new List<double>();
        var graphUnits = new List<string>();
        var graphLabels = new List<string>();
        var graphSubPlotIndices = new List<int>();
        var graphData = new List<double>();
        int activeSeriesCount = 0;

        // Keeps only the model's series that ActiveDataSeries contains, in AllData order.
        var series = DataModel.AllData
                              .Where(serie => ActiveDataSeries.Contains(new ReportDataSerie(serie)))
                              .ToList();

        if (_referenceDataModel is not null)
        {
            var refSeries = _referenceDataModel.AllData
                                               .Where(serie => ActiveDataSeries.Contains(new ReportDataSerie(serie)))
                                               .ToList();
            for (int k = 0; k < refSeries.Count; k++)
            {
                // Puts each reference series after its counterpart: A,B,C with references a,b,c
                // become A,a,B,b,C,c. Surplus references are appended, so A with a,b becomes
                // A,a,b.
                series.Insert(Math.Min(2 * k + 1, series.Count), refSeries[k]);
            }
        }

        // Find the overall end time across everything we’ll plot
        TimeSpan endTime = TimeSpan.Zero;
        // endTime is the latest last-point time across all plotted series, so every series is
        // resampled over the same 0..endTime span.
        foreach (var s in series)
        {
            var last = s.Points.LastOrDefault();
            if (last is not null && last.Time > endTime)
                endTime = last.Time;
        }

        for (int i = 0; i < series.Count; i++)
        {
            activeSeriesCount++;
            Data localDataSerie = series[i];
            String localLabel = ReportDataSerie.GetShortName(localDataSerie);
            Unit localUnit = localDataSerie.Unit;
            Double localUnitScalar = localUnit.GetScalar();
            string localUnitString = localUnit.ToCharString();

            String localSubPlot;
            if (_referenceDataModel is not null)
            {
                // With a reference, each model series and its reference share a subplot: counts 1
                // and 2 give Subplot1, and 3 and 4 give Subplot2.
                localSubPlot = "Subplot" + ((activeSeriesCount + 1) / 2).ToString();
            }
            else
            {
                localSubPlot = "Subplot" + activeSeriesCount.ToString();
            }

            // Whether or not we crop the data
            DataPoint? lastPoint = null;

            // Only the Symmetrical crop strategy sets lastPoint, and that decides the last
            // argument passed to Over below.
            if (cropStrategy == CropStrategy.Symmetrical)
            {
                lastPoint = localDataSerie.Points.LastOrDefault();
            }

            // Sampling-aware spacing: ensure each series is resampled to SampleRate Hz
            // Enforce a minimum visual spacing so even very high source rates reduce to ~SampleRate.
            TimeSpan minSpacing = TimeSpan.FromMilliseconds(1000.0 / SampleRate);

            // Estimate the series' native tick from its own timestamps; fall back to SampleRate if needed
            TimeSpan seriesTick = TimeSpan.Zero;
            // The tick comes from the first two points only. With fewer than two points it stays
            // zero, so the 100 ms minimum applies.
            if (localDataSerie.Points.Count >= 2)
            {
                TimeSpan t0 = localDataSerie.Points[0].Time;
                TimeSpan t1 = localDataSerie.Points[1].Time;
                seriesTick = t1 - t0;
                if (seriesTick < TimeSpan.Zero) seriesTick = -seriesTick; // in case sorted desc
            }

            // Pick the larger of: the series' own tick (never go finer than source) and the display cap
            TimeSpan stepSpacing = (seriesTick > minSpacing) ? seriesTick : minSpacing;

            // Resamples from zero to endTime: a 1 kHz source (1 ms tick) is drawn at 100 ms steps,
            // while a 0.5 Hz source (2 s tick) keeps its 2 s steps.
            localDataSerie = localDataSerie.Over(
                TimeSpan.Zero,
                endTime,
                stepSpacing,
                lastPoint == null ? false : true);

            foreach (var analogDataPoint in localDataSerie.Points)
            {
                // Values are multiplied by the unit's scalar, and each point is tagged "label
                // SubplotN", which ties it to its series and subplot.
                double pointInUnit = analogDataPoint.Value * localUnitScalar;
                String unitName = localLabel + " " + localSubPlot;
                graphPoints.Add((double)analogDataPoint.Time.ToNumber());
                graphUnits.Add(unitName);
                graphData.Add(pointInUnit);
            }

            graphLabels.Add(localLabel);
            graphSubPlotIndices.Add(activeSeriesCount);
        }

        // Handle process status in bottom plot
        Data localStatusSerie = new(PLC_PROCESS_STATUSES_SIGNAL_ID);
        // Status goes in the subplot after the last series: 3 series give "Process Status
        // Subplot4", and none gives Subplot1.
        String unitStatusName = "Process Status Subplot" + ((activeSeriesCount == 0) ? 1 : activeSeriesCount + 1).ToString();

        bool foundStatusSerie = false;
        // Picks the first sub-signal of the process status group that the model contains, else the
        // group's Default if the model has it. If neither exists, the Data created above for
        // PLC_PROCESS_STATUSES_SIGNAL_ID stays in use.
        SignalGroup statusSerieGroup = SIGNAL_GROUPS.Where(x => x.Id == PLC_PROCESS_STATUS_GROUP_ID).FirstOrDefault();
        if (statusSerieGroup is not null)
        {
            foreach (SubSignalId statusSerieId in statusSerieGroup.SubSignalIds)
            {
                if (DataModel.Contains(statusSerieId.Id))
                {
                    localStatusSerie = DataModel.Select(statusSerieId.Id);
                    foundStatusSerie = true;
                    break;
                }
            }

            if (!foundStatusSerie && statusSerieGroup.Default is not null && DataModel.Contains(statusSerieGroup.Default.Value))
            {
                localStatusSerie = DataModel.Select(statusSerieGroup.Default.Value);
                foundStatusSerie = true;
            }
        }

        // Whether or not we crop the data
        DataPoint? lastStatusPoint = null;

        if (cropStrategy == CropStrategy.Symmetrical)
        {
            lastStatusPoint = localStatusSerie.Points.LastOrDefault();
        }
        // Sampling-aware spacing for status series as well
        TimeSpan minSpacingStatus = TimeSpan.FromMilliseconds(1000.0 / SampleRate);
        TimeSpan seriesTickStatus = TimeSpan.Zero;
        if (localStatusSerie.Points.Count >= 2)
        {
            TimeSpan s0 = localStatusSerie.Points[0].Time;
            TimeSpan s1 = localStatusSerie.Points[1].Time;
            seriesTickStatus = s1 - s0;
            if (seriesTickStatus < TimeSpan.Zero) seriesTickStatus = -seriesTickStatus;
        }

        TimeSpan stepSpacingStatus = (seriesTickStatus > minSpacingStatus)
            ? seriesTickStatus
            : minSpacingStatus;

        localStatusSerie = localStatusSerie.Over(
            TimeSpan.Zero,
            endTime,
            stepSpacingStatus,
            lastStatusPoint == null ? false : true);

        foreach (var analogDataPoint in localStatusSerie.Points)
        {
            double pointInUnit = analogDataPoint.Value;

            // With a reference model, status points are dropped when the active series count plus
            // one exceeds zoomFactor: 3 series and zoom 3 give 4 > 3. zoomFactor still holds its
            // value from before this draw.
            if ((_referenceDataModel is not null) && (_activeDataSeries.Count() + 1 > zoomFactor))
            {
                continue;
            }

            graphPoints.Add((double)analogDataPoint.Time.ToNumber());
            graphUnits.Add(unitStatusName);
            graphData.Add(pointInUnit);
        }

        // Add/update pois if box selected
        for (int i = 0; i < PointsOfInterest.Count; i++)
        {
            // Hidden points are skipped, and only AutoPage, Status and ML points get markers here.
            if (!PointsOfInterest[i].IsVisible)
            {
                continue;
            }

            if (PointsOfInterest[i].Source == PointOfInterestSource.AutoPage || PointsOfInterest[i].Source == PointOfInterestSource.Status || PointsOfInterest[i].Source == PointOfInterestSource.ML)
            {
                Data localPoiSerie;
                PointOfInterest localPointOfInterest = PointsOfInterest[i];
                string localPoiLabel;
                if (PointsOfInterest[i].Source == PointOfInterestSource.AutoPage)
                {
                    // AutoPage markers sit on the job page selection signal; Status and ML markers
                    // sit on the status series chosen above.
                    localPoiSerie = DataModel.Select(JOB_PAGE_SELECTION_SIGNAL_ID);
                    localPoiLabel = "Auto Point " + (i + 1);
                }

                else
                {
                    localPoiSerie = localStatusSerie;
                    if (PointsOfInterest[i].Source == PointOfInterestSource.Status)
                    {
                        localPoiLabel = PointsOfInterest[i].Name!;
                    }
                    else
                    {
                        // ML names get their 1-based list position appended unless
                        // machine-learning mode is on, so "Tool" at index 2 shows as "Tool3".
                        localPoiLabel = (isMachineLearningModeOn == true) ? PointsOfInterest[i].Name! : PointsOfInterest[i].Name! + (i + 1);
                    }
                }

                String localPoiSubPlot;
                if (_referenceDataModel is not null)
                {
                    localPoiSubPlot = unitStatusName;
                }
                else
                {
                    localPoiSubPlot = unitStatusName;
                }

                string localPoiUnit;
                if (PointsOfInterest[i].PointOfInterestColor is not null)
                {
                    // The marker tag packs subplot, label and colour separated by slashes, and
                    // uses DefaultPoiColor when the point has no colour.
                    localPoiUnit = localPoiSubPlot + "/" + localPoiLabel + "/" + PointsOfInterest[i].PointOfInterestColor;
                }
                else
                {
                    localPoiUnit = localPoiSubPlot + "/" + localPoiLabel + "/" + PointOfInterest.DefaultPoiColor;
                }

                var localPoiTime = PointsOfInterest[i].Timestamp;
                if (localPoiTime.HasValue)
                {
                     var units = localPoiSerie.GetUnit().ToCharString();
                    // The marker's value is the signal at the sample nearest the POI time; points
                    // with no Timestamp get no marker.
                    double localPointValue = localPoiSerie.Map(localPoiTime.Value, units, DataElementStrategy.Nearest);

                    graphPoints.Add((double)localPoiTime.Value.ToNumber());
                    graphUnits.Add(localPoiUnit);
                    graphData.Add(localPointValue);
                }
            }
        }

        // The data arrays are sent before drawing. module is non-null here because _moduleReadyTcs
        // is only completed after a successful import.
        await module!.InvokeVoidAsync("Points.set", graphPoints.ToArray());
        await module.InvokeVoidAsync("Units.set", graphUnits.ToArray());
        await module.InvokeVoidAsync("Data.set", graphData.ToArray());
        await module.InvokeVoidAsync("Labels.set", graphLabels.ToArray());

        // Going through the setter clamps the count and also sends Subplot.set, so the drawn view
        // shows as many subplots as series were plotted, up to ActiveSeriesCount.
        zoomFactor = activeSeriesCount;

        await module.InvokeVoidAsync("DataViewer.draw", GraphId_List);
    }

}
