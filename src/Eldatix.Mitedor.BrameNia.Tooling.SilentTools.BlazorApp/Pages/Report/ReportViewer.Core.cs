/*
 * Holds the report viewer's parameters, state, life cycle, point-of-interest handling and
 * hand-built render tree. Incoming data models and loading progress are copied into private fields
 * only when they change, and toggle flags are reread from the session settings on every parameter
 * set. After the first render the graph JavaScript module is imported and given a .NET reference,
 * element ids, units and toggle states, and then _moduleReadyTcs is completed. Points of interest
 * travel both ways: JavaScript calls AddPOI and OnPointOfInterestClicked, which set the active
 * point and open the modal, while C# sends highlight, unhighlight and remove calls back to the
 * module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Progress;
using Math = System.Math;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

// The parameters, state, life cycle, point-of-interest handling and the view of the report viewer, against the data model of
// Eldatix.Mitedor.BrameNia.Tooling.DataModel (the copy in ReportViewer.SignalGroupModel.razor.cs is written against another data model and stays out).
public partial class ReportViewer
{
    [Inject]
    public required INotificationService NotificationService { get; set; }

    [Inject]
    public required IRecordDatabase RecordDatabase { get; set; }

    [Inject]
    public required ISessionService sessionService { get; set; }

    [Parameter]
    public EventCallback ExitEvent { get; set; }

    [Parameter]
    public BrameNiaDataModel? DataModel { get; set; }
    /// <summary>
    /// Last DataModel taken over in OnParametersSetAsync; a reference comparison against it decides
    /// whether a new model needs the managed lookup and a graph draw.
    /// </summary>
    private BrameNiaDataModel? _dataModel;

    [Parameter]
    public BrameNiaDataModel? ReferenceDataModel { get; set; }
    private BrameNiaDataModel? _referenceDataModel;

    [Parameter]
    public double DataModelLoadingProgress { get; set; }
    /// <summary>
    /// Holds the parent's 0..1 loading progress already mapped onto 0..PROGRESS_CROSSOVER.
    /// </summary>
    private double _dataModelLoadingProgress;

    [Parameter]
    public EventCallback DeleteEvent { get; set; }

    [Parameter]
    public EventCallback ReferenceUpdateEvent { get; set; }

    [Parameter]
    public EventCallback<(TimeSpan start, TimeSpan end)> CropEvent { get; set; }

    /// <summary>
    /// Both lists are null until a data model has arrived.
    /// </summary>
    private IList<PointOfInterest>? PointsOfInterest => _dataModel?.PointsOfInterests;

    private IList<PointOfInterest>? ProcessStatuses => _dataModel?.ProcessStatuses;

    private EditContext? editPoiContext;

    private ValidationMessageStore? messageStore;

    private IJSObjectReference? module;

    private DotNetObjectReference<ReportViewer>? dotNetReference;

    private ModalGeneric? ModalAddPOI;

    private ModalGeneric? SelectorModal;

    private bool isDeleteVisible;

    private bool isMachineLearningModeOn;

    private PointOfInterest? _ActivePointOfInterest;

    /// <summary>
    /// The setter copies name and description into poiName and poiDescription, so the modal edits
    /// those copies; setting null clears both.
    /// </summary>
    private PointOfInterest? ActivePointOfInterest
    {
        get => _ActivePointOfInterest;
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

    /// <summary>
    /// The setter clamps to 1..ActiveSeriesCount and pushes the value to JavaScript without
    /// awaiting it; for example, with 3 active series, setting 5 stores 3.
    /// </summary>
    private int zoomFactor
    {
        get => _zoomFactor;
        set
        {
            _zoomFactor = Math.Clamp(value, 1, ActiveSeriesCount);
            module?.InvokeVoidAsync("Subplot.set", _zoomFactor);
        }
    }
    private int _zoomFactor = 1;

    /// <summary>
    /// Combines two phases into one percentage. Local transfer (0..100) is scaled onto 0..100 -
    /// PROGRESS_CROSSOVER, and model loading already fills 0..PROGRESS_CROSSOVER, so both finished
    /// gives 100. Half the transfer with no loading yields half of 100 - PROGRESS_CROSSOVER.
    /// </summary>
    private double DataTransferProgress => _localDataTransferProgress.Map(0, 100, 0, 100 - PROGRESS_CROSSOVER) + _dataModelLoadingProgress;

    private double LocalDataTransferProgress
    {
        get => _localDataTransferProgress;
        set
        {
            // Clamps to 0..100, for example 120 becomes 100, and re-renders only on a real change,
            // so repeated identical progress reports cause no renders.
            double clampedValue = Math.Min(100, Math.Max(0, value));
            if (Math.Abs(_localDataTransferProgress - clampedValue) > double.Epsilon)
            {
                _localDataTransferProgress = clampedValue;
                InvokeAsyncWithCulture(StateHasChanged);
            }
        }
    }
    private double _localDataTransferProgress;

    private bool isShowReferenceToggling;

    private bool isAutoscaleToggling;

    private bool isScaleToActiveAreaToggling;

    private bool isScaleGraphsIndividuallyToggling;

    /// <summary>
    /// Read and set only through Interlocked.Exchange in ScheduleGraphDrawAsync; while it is 1,
    /// further draw requests return at once.
    /// </summary>
    private int _drawScheduled; // 0 = idle, 1 = already queued

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // The edit context wraps the pointOfInterest model, and its validation requests are routed
        // to HandleValidationRequested, which fills messageStore.
        editPoiContext = new(pointOfInterest);
        editPoiContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
        editPoiContext.OnValidationRequested += HandleValidationRequested;
    }

    protected override async Task OnInitializedAsync()
    {
        // Blazor runs OnParametersSet and OnParametersSetAsync only after this completes, so the
        // SessionSettings they read are already initialized.
        await sessionService.Initialization;
        await base.OnInitializedAsync();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Created once, and it needs the edit context made in OnInitialized.
        messageStore ??= new(editPoiContext!);
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!ReferenceEquals(ReferenceDataModel, _referenceDataModel))
        {
            _referenceDataModel = ReferenceDataModel;
        }

        if (DataModelLoadingProgress != _dataModelLoadingProgress)
        {
            // Maps the parent's 0..1 range onto 0..PROGRESS_CROSSOVER; for example, 0.5 becomes
            // half of PROGRESS_CROSSOVER.
            _dataModelLoadingProgress = DataModelLoadingProgress.Map(0.0, 1.0, 0, PROGRESS_CROSSOVER);
        }

        // Reloaded on every parameter set, so the saved session values are the source of truth for
        // the toggles.
        isAutoscaleActive = sessionService.SessionSettings.ReportIsAutoscale;
        isScaleGraphsIndividuallyActive = sessionService.SessionSettings.ReportIsScaleGraphsIndividually;
        isScaleToActiveAreaActive = sessionService.SessionSettings.ReportIsScaleToActiveArea;
        showReference = sessionService.SessionSettings.ReportShowReference;

        // Only a different model instance triggers the check whether the record database already
        // holds it (which hides the Save button) and a graph draw. The draw task is discarded
        // rather than awaited. When the model becomes null, isManaged keeps its old value.
        if (!ReferenceEquals(DataModel, _dataModel))
        {
            _dataModel = DataModel;
            if (_dataModel is not null)
            {
                isManaged = RecordDatabase.Contains(_dataModel);
                _ = ScheduleGraphDrawAsync();
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Imported once, after the first render. The ids sent below name the elements that
            // BuildRenderTree writes into the middle grid column.
            module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/javascript/reportGraph/main.js");

            dotNetReference = DotNetObjectReference.Create(this);
            await module.InvokeVoidAsync("DotNetManager.set", dotNetReference);
            await module.InvokeVoidAsync("GraphIDManager.setId", "global", GUID);
            await module.InvokeVoidAsync("GraphIDManager.setId", "graphList", GraphId_List);
            await module.InvokeVoidAsync("GraphIDManager.setId", "graphStatus", GraphId_Status);
            await module.InvokeVoidAsync("Length.set", UnitHelper.CurrentLengthUnit.ToString());
            await module.InvokeVoidAsync("Temperature.set", UnitHelper.CurrentTemperatureUnit.ToString());

            var settings = sessionService.SessionSettings;
            // Starts the JavaScript toggles from the same states as the session, so later toggle
            // calls flip from matching values.
            await module.InvokeVoidAsync("ToggleManager.initialize", settings.ReportIsAutoscale, settings.ReportIsScaleGraphsIndividually, settings.ReportIsScaleToActiveArea, settings.ReportShowReference);

            // Completes the readiness signal; TrySetResult does not throw if it was already
            // completed.
            _moduleReadyTcs.TrySetResult();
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
        SelectorModal?.Activate();
    }

    [JSInvokable("AddPOI")]
    public void AddPOI(long timeStamp, string graphId)
    {
        // A graph id that parses as a Guid and is not GuidStringForMLPOI marks a series point
        // (ManuallyAddedAfter, tied to that series). Any other id produces a machine-learning
        // classification point with no series. timeStamp is read as milliseconds.
        bool isSeries = Guid.TryParse(graphId, out var seriesId) && !graphId.Equals(GuidStringForMLPOI);
        ActivePointOfInterest = new PointOfInterest
        {
            Timestamp = TimeSpan.FromMilliseconds(timeStamp),
            Source = isSeries ? PointOfInterestSource.ManuallyAddedAfter : PointOfInterestSource.ClassificationForMachineLearningTraining,
            DataSeriesId = isSeries ? seriesId : null
        };

        // New points hide the delete button. The explicit re-render is needed because methods
        // invoked from JavaScript do not trigger one on their own.
        isDeleteVisible = false;
        ModalAddPOI?.Activate();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public string GetAutoPoiDisplayName(PointOfInterest? pointOfInterest)
    {
        // Returns the localized text for a TypeId found in the key-phrase table; returns an empty
        // string for a null point, a null TypeId or an unknown id.
        if (pointOfInterest?.TypeId is Guid typeId && ToolingPointOfInterestGuids.PointOfInterestKeyPhrase.TryGetValue(typeId, out string? keyPhrase))
        {
            return R[keyPhrase];
        }

        return string.Empty;
    }

    [JSInvokable("OnPointOfInterestClicked")]
    public void OnPointOfInterestClicked(string pointOfInterestId)
    {
        // Guid.Parse throws FormatException when JavaScript passes an id that is not a Guid.
        HandlePoiOnClick(Guid.Parse(pointOfInterestId));
    }

    private void HandlePoiOnClick(Guid? pointOfInterestId)
    {
        // If no point matches the id, the active point becomes null, delete stays hidden, and the
        // modal still opens.
        ActivePointOfInterest = PointsOfInterest?.FirstOrDefault(point => point.Id == pointOfInterestId);
        // Delete is offered only for manually added, machine-learning classification and
        // process-status points; automatically detected points cannot be deleted here.
        isDeleteVisible = ActivePointOfInterest?.Source is PointOfInterestSource.ManuallyAddedAfter
            or PointOfInterestSource.ClassificationForMachineLearningTraining
            or PointOfInterestSource.ProcessStatus;

        ModalAddPOI?.Activate();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void HandlePoiOnMouseOver(Guid? pointOfInterestId)
    {
        // A null id becomes an empty string through ToString.
        module?.InvokeVoidAsync("PoiManager.highlight", pointOfInterestId.ToString());
    }

    private void HandlePoiOnMouseLeave(Guid? pointOfInterestId)
    {
        module?.InvokeVoidAsync("PoiManager.unhighlight", pointOfInterestId.ToString());
    }

    private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        messageStore?.Clear();

        // Automatically detected and machine-learning points skip the name requirement; for all
        // others a blank or whitespace name adds Input_Required to the poiName field.
        if (ActivePointOfInterest?.Source is PointOfInterestSource.DetectedAutomaticallyAfter or PointOfInterestSource.ClassificationForMachineLearningTraining)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(poiName))
        {
            messageStore?.Add(() => poiName!, R["Input_Required"]);
        }
    }

    private async void DeletePoI()
    {
        // Order: close the modal, remove the point from the JavaScript graph, remove it from the
        // model list, then save through CutFileOperations. The active point is cleared even when
        // nothing was removed.
        ModalAddPOI?.Close();
        if (ActivePointOfInterest is not null && PointsOfInterest is not null)
        {
            module?.InvokeVoidAsync("PoiManager.remove", ActivePointOfInterest.DataSeriesId?.ToString(), ActivePointOfInterest.Id);
            PointsOfInterest.Remove(ActivePointOfInterest);
            await CutFileOperations.SaveAsync(DataModel!);
        }
        ActivePointOfInterest = null;
    }

    private long? GetTotalMillisecondsFromTimespan(TimeSpan? interval)
    {
        // Fractional milliseconds are truncated by the cast, and null passes through unchanged.
        return interval is null ? null : (long)interval.Value.TotalMilliseconds;
    }

    private Task ScheduleGraphDrawAsync()
    {
        // Already queued? Nothing to do.
        if (Interlocked.Exchange(ref _drawScheduled, 1) == 1)
        {
            return Task.CompletedTask;
        }

        return UpdateGraphFromLiveDataAsync();
    }

    /// <summary>
    /// Shows a progress bar while loading. Once a model exists it adds a toolbar and a three-column
    /// grid: selector panel, graph host and selection/reference panels. Save appears only for
    /// models not already in the database, and Close only when ExitEvent has a handler. Both modals
    /// are rendered outside the model check, so their references are captured before any data
    /// arrives. Sequence numbers are fixed literals so that diffing matches elements across
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-grid h-100 w-100 reportViewer");
        builder.AddAttribute(2, CssScope);

        if (isLoading)
        {
            builder.OpenComponent<LocalProgressBar>(3);
            builder.AddComponentParameter(4, "Progress", DataTransferProgress);
            builder.AddComponentParameter(5, "Description", (string)R["Progress_LoadingReport"]);
            builder.CloseComponent();
        }

        if (_dataModel is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex gap-2 mb-2");
            builder.OpenComponent<Button>(8);
            builder.AddComponentParameter(9, "Icon", "edit");
            builder.AddComponentParameter(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEditMetadata));
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Metadata_Description"])));
            builder.CloseComponent();
            if (!isManaged)
            {
                builder.OpenComponent<Button>(12);
                builder.AddComponentParameter(13, "Icon", "save");
                builder.AddComponentParameter(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOpenFile));
                builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Save"])));
                builder.CloseComponent();
            }
            if (ExitEvent.HasDelegate)
            {
                builder.OpenComponent<Button>(16);
                builder.AddComponentParameter(17, "Icon", "close");
                builder.AddComponentParameter(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitedEvent));
                builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Close"])));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "d-grid reportGrid");
            builder.AddAttribute(22, "style", "grid-template-columns: 18rem 1fr 18rem;");
            builder.OpenElement(23, "div");
            BuildSelectorPanel(builder);
            builder.CloseElement();
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "id", GUID);
            builder.AddAttribute(26, "class", "h-100 w-100");
            // These ids match the values given to GraphIDManager in OnAfterRenderAsync, which tie
            // the JavaScript graphs to these elements.
            builder.AddMarkupContent(27, $"<div id=\"{GraphId_List}\"></div><div id=\"{GraphId_Status}\"></div>");
            builder.CloseElement();
            builder.OpenElement(28, "div");
            BuildSelectionList(builder);
            BuildReferenceLeftPanel(builder);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        RenderPoiModal(builder);

        builder.OpenComponent<ModalGeneric>(29);
        builder.AddComponentParameter(30, "TextTitle", (string)R["Metadata_Description"]);
        builder.AddComponentParameter(31, "IsModalBodyNotUsed", true);
        builder.AddComponentParameter(32, "ModalSize", ModalSize.Large);
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)BuildMetadataEditor);
        // The captured reference fills SelectorModal, which OpenEditMetadata and CloseEditMetadata
        // use.
        builder.AddComponentReferenceCapture(34, CaptureSelectorModal);
        builder.CloseComponent();
    }
}
