/*
 * Holds the compare view's cascading inputs and reloads the compared data models when they change.
 * These inputs are the selected entity, data types, filter thresholds, arc plane, progress
 * increment and minor-value suppression. Most setters record the previous data-type selection or
 * the first data model id, set `_skipOnDemandComputeStep`, and then queue `StateHasChanged` and
 * `LoadDataModelsAsync` on the renderer through `InvokeAsync` without awaiting. Startup loads the
 * instructions, then the data models, then turns a Markdown report found in the working directory
 * into HTML with Markdig. Disposal cancels the pending token sources before handing off to the
 * base class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare;

public partial class ReportCompareViewer : SubscribingComponent, IAsyncDisposable
{
    #region Properties
    /// <summary>
    /// Six lane configs, all selected by default. SpindleLoad is the only domain entry, which
    /// `DomainType` depends on. The two vibration entries keep signed values; the other four are
    /// shown as absolute values.
    /// </summary>
    private List<DataTypeDisplayConfig> DataTypeDisplayConfigs { get; set; } = new()
    {
        new() { DataTypeId = DataTypeDisplayConfig.SpindleLoad, Icon = Icons.Material.Rounded.DonutLarge, IconColor = DataTypeDisplayConfig.IconColorDefault, Shortname = DataTypeDisplayConfig.ShortnameLoad, IsDomain = true, IsDisplayAbsoluteValues = true, IsSelected = true, ComparisonHelpText = "To be used when comparing cutting sessions run with the same tool, pattern and material. Use when you want to see where the spindle load was higher and when. Nullify findings in one dataset with low load before comparing to compare only findings with a higher load" },
        new() { DataTypeId = DataTypeDisplayConfig.SpindleLoadCount, Icon = Icons.Material.Rounded.Speedometer, IconColor = DataTypeDisplayConfig.IconColorDefault, Shortname = DataTypeDisplayConfig.ShortnameLoadCount, IsDomain = false, IsDisplayAbsoluteValues = true, IsSelected = true, ComparisonHelpText = "To be used when comparing cutting sessions run with different tools. Use when you want to see where or if any tool was of better/worse condition as indicated by the spindle load" },
        new() { DataTypeId = DataTypeDisplayConfig.XLoad, Icon = Icons.Material.Rounded.ArrowRight, IconColor = DataTypeDisplayConfig.IconColorDefault, Shortname = DataTypeDisplayConfig.ShortnameXLoad, IsDomain = false, IsDisplayAbsoluteValues = true, IsSelected = true, ComparisonHelpText = "To be used when comparing cutting sessions run with the same tool, pattern and material. Use when you want to see where the forces on the x-axis was higher and when" },
        new() { DataTypeId = DataTypeDisplayConfig.ZLoad, Icon = Icons.Material.Rounded.ArrowUpward, IconColor = DataTypeDisplayConfig.IconColorDefault, Shortname = DataTypeDisplayConfig.ShortnameZLoad, IsDomain = false, IsDisplayAbsoluteValues = true, IsSelected = true, ComparisonHelpText = "To be used when comparing cutting sessions run with the same tool, pattern and material. Use when you want to see where the forces on the z-axis was higher and when" },
        new() { DataTypeId = DataTypeDisplayConfig.XVibration, Icon = Icons.Material.Rounded.Waves, IconColor = DataTypeDisplayConfig.IconColorDefault, Shortname = DataTypeDisplayConfig.ShortnameXVibration, IsDomain = false, IsDisplayAbsoluteValues = false, IsSelected = true, ComparisonHelpText = "To be used when comparing cutting sessions run with the same tool, pattern and material. Use when you want to see where the forces on the x-axis was higher and when" },
        new() { DataTypeId = DataTypeDisplayConfig.ZVibration, Icon = Icons.Material.Rounded.Waves, IconColor = DataTypeDisplayConfig.IconColorDefault, Shortname = DataTypeDisplayConfig.ShortnameZVibration, IsDomain = false, IsDisplayAbsoluteValues = false, IsSelected = true, ComparisonHelpText = "To be used when comparing cutting sessions run with the same tool, pattern and material. Use when you want to see where the forces on the z-axis was higher and when" },
    };

    /// <summary>
    /// Step sizes in millimetres offered for on-demand computation; `OnDemandComputeIncrements`
    /// turns each into a label, so 5 becomes "+ 5 mm".
    /// </summary>
    protected readonly List<int> ProgressIncrementsForOnDemandComputations = new() { 2, 5, 10, 20, 25, 50 };
    public List<string> OnDemandComputeIncrements => ProgressIncrementsForOnDemandComputations.Select(increment => $"+ {increment} mm").ToList();
    protected int SelectedOnDemandComputeIncrement { get; set; }


    [CascadingParameter]
    public ReportCompareTabChanged ReportCompareTabChanged { get; set; }
    /// <summary>
    /// The setter can be reached from any thread, so the re-render is marshalled through
    /// `InvokeAsync` rather than calling `StateHasChanged` directly.
    /// </summary>
    [CascadingParameter]
    protected double DataModelLoadingProgress
    {
        get => _dataModelLoadingProgress;
        set
        {
            _dataModelLoadingProgress = value;
            InvokeAsync(StateHasChanged);
        }
    }
    /// <summary>
    /// -1 is the start value; `ShowMenu` treats -1 and exactly 1 as "not loading", so any fraction
    /// in between, such as 0.4, hides the menu.
    /// </summary>
    private double _dataModelLoadingProgress { get; set; } = -1;
    protected bool HasUserEditableData { get; set; } = false;
    /// <summary>
    /// False when `ReportCompareTabChanged` is null, because the null-conditional yields null and
    /// the pattern fails; otherwise the tab must be ShowReport or Savepoint and loading must not be
    /// in progress.
    /// </summary>
    protected bool ShowMenu => ReportCompareTabChanged?.ReportCompareTabChangeInstructions is (ReportCompareTabChanged.ReportCompareTabChangedEnums.ShowReport or ReportCompareTabChanged.ReportCompareTabChangedEnums.Savepoint) && DataModelLoadingProgress is -1 or 1;
    /// <summary>
    /// With the default configs this is true whenever the tab is in ShowReport, because five
    /// non-domain entries start selected.
    /// </summary>
    protected bool HasSomeReadonlyData => (ReportCompareTabChanged.ReportCompareTabChangeInstructions is ReportCompareTabChanged.ReportCompareTabChangedEnums.ShowReport) && DataTypeDisplayConfigs.Any(x => x.IsSelected && !x.IsDomain);
    protected bool DataModelIsReportable => _dataModelCollection?.Any() ?? false;
    /// <summary>
    /// Builds a comma-separated list of domain short names, one per selected data type. The second
    /// Guid of each selected tuple must match the id of an entry flagged IsDomain, because `First`
    /// is used for the lookup.
    /// </summary>
    protected string? DomainType => _dataModelCollection != null && _dataModelCollection.Any() ?
        string.Join(", ", _selectedDataTypes.Select(x => DataTypeDisplayConfigs.First(y => y.IsDomain && y.DataTypeId == x.Item2.ToString()).Shortname)) :
        null;

    #region Marigins within the Mud Grid Rows should be fullwidth
    [Parameter]
    public string Height { get; set; } = string.Empty;
    [Parameter]
    public string Width { get; set; } = string.Empty;
    /// <summary>
    /// Adds 25px padding only when there is no compare request and the view is not a Savepoint;
    /// otherwise the grid runs to full width.
    /// </summary>
    protected string Padding => ReportCompareTabChanged?.CompareReportRequest == null && ReportCompareTabChanged?.ReportCompareTabChangeInstructions != ReportCompareTabChanged.ReportCompareTabChangedEnums.Savepoint ? "25px;" : "";
    #endregion

    #region CascadingProperties
    protected List<BrameNiaDataModel> _dataModelCollection { get; set; } = [];
    protected List<BrameNiaDataModel> _unalteredDataModelCollection { get; set; } = [];
    protected List<string> LastRemovedDataModel { get; set; } = [];
    protected List<string> RedoDataModel { get; set; } = [];
    /// <summary>
    /// There is no equality check, so assigning the same entity again still triggers a full reload.
    /// </summary>
    [CascadingParameter]
    protected string SelectedEntity
    {
        get => _selectedEntity;
        set
        {
            _selectedEntity = value;
            // Queued on the renderer's dispatcher and not awaited, so the setter returns before
            // the reload finishes.
            InvokeAsync(async () =>
            {
                StateHasChanged();
                await LoadDataModelsAsync();
            });
        }
    }
    private string _selectedEntity { get; set; } = string.Empty;

    /// <summary>
    /// The equality check below compares array references, so a new array with the same tuples
    /// still counts as a change and reloads.
    /// </summary>
    [CascadingParameter]
    protected (Guid, Guid)[] SelectedDataTypes
    {
        get => _selectedDataTypes;
        set
        {
            if (_selectedDataTypes == value)
            {
                return;
            }
            // The previous selection and the first model id are captured before
            // `_selectedDataTypes` is replaced, so the reload can compare old and new state. `?.`
            // guards the case where nothing was selected before.
            _skipOnDemandComputeStep = false;
            _previousDataTypes = _selectedDataTypes?.ToList();
            _previousDataModelId = DataModelIsReportable ? _dataModelCollection.First().Id : default;
            _selectedDataTypes = value;
            InvokeAsync(async () =>
            {
                StateHasChanged();
                await LoadDataModelsAsync();
            });
        }
    }

    /// <summary>
    /// Changing a threshold only re-renders; the models are not reloaded.
    /// </summary>
    [CascadingParameter]
    protected double FilterValueBelow
    {
        get => _filterValueBelow;
        set
        {
            if (_filterValueBelow == value)
            {
                return;
            }
            _filterValueBelow = value;
            InvokeAsync(StateHasChanged);
        }
    }

    private bool _isSuppressingMinorValuesInGraphs { get; set; } = false;
    /// <summary>
    /// Writes the backing field directly, so the `SelectedDataTypes` setter is bypassed. `ToArray`
    /// gives a new array with the same contents, which marks the types as changed for the reload.
    /// `_selectedDataTypes` must not be null here.
    /// </summary>
    [CascadingParameter]
    protected bool IsSuppressingMinorValuesInGraphs
    {
        get => _isSuppressingMinorValuesInGraphs;
        set
        {
            _isSuppressingMinorValuesInGraphs = value;
            ShowDataOnDemand = false;
            _previousDataTypes = _selectedDataTypes.ToList();
            _selectedDataTypes = _selectedDataTypes.ToArray();

            InvokeAsync(async () =>
            {
                StateHasChanged();
                await LoadDataModelsAsync();
            });
        }
    }
    /// <summary>
    /// The default lower filter threshold is 0.05, the same as the upper one.
    /// </summary>
    private double _filterValueBelow { get; set; } = 0.05;

    [CascadingParameter]
    protected double FilterValueAbove
    {
        get => _filterValueAbove;
        set
        {
            if (_filterValueAbove == value)
            {
                return;
            }
            _filterValueAbove = value;
            InvokeAsync(StateHasChanged);
        }
    }
    private double _filterValueAbove { get; set; } = 0.05;

    /// <summary>
    /// Tuples compare by value here, so reassigning the same four numbers returns early.
    /// </summary>
    [CascadingParameter]
    protected (double, double, double, double) SelectedArcPlane
    {
        get => _selectedArcPlane;
        set
        {
            if (_selectedArcPlane == value)
                return;

            // Only the tuple (-1, -1, -1, -1), the field's start value, sets the skip flag; any
            // other plane clears it.
            _skipOnDemandComputeStep = value == (-1, -1, -1, -1);
            _previousDataModelId = DataModelIsReportable ? _dataModelCollection.FirstOrDefault()?.Id : default;
            _selectedArcPlane = value;

            // Unlike the other setters, this awaits the reload before rendering, so the render
            // already shows the new plane's data.
            InvokeAsync(async () =>
            {
                await LoadDataModelsAsync();
                StateHasChanged();
            });
        }
    }
    private (double, double, double, double) _selectedArcPlane { get; set; } = (-1, -1, -1, -1);

    /// <summary>
    /// A value of 0 sets the skip flag. Like the suppression setter, it copies the selected-types
    /// array so the reload sees a changed selection.
    /// </summary>
    [CascadingParameter]
    protected int ProgressIncrement
    {
        get => _progressIncrement;
        set
        {
            if (_progressIncrement == value)
            {
                return;
            }
            _skipOnDemandComputeStep = value == 0;
            _previousDataTypes = _selectedDataTypes.ToList();
            _selectedDataTypes = _selectedDataTypes.ToArray();
            _progressIncrement = value;

            InvokeAsync(async () =>
            {
                await LoadDataModelsAsync();
                StateHasChanged();
            });
        }
    }
    private int _progressIncrement { get; set; } = 0;


    #endregion

    #region Events
    public event EventHandler<double>? DataModelLoadingProgressTrigger;
    #endregion


    #endregion

    #region Methods
    /// <summary>
    /// Order matters: the instructions are loaded before the data models are loaded from them. The
    /// cached report is read only after both.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadInstructions();

        await LoadDataModelsAsync();

        // `Path.Combine` inserts the platform's directory separator, so the same code works on
        // every OS.
        string osAgnosticFilePath = Path.Combine(WorkingDirectory, ReportConstants.CoroReportMD);
        if (File.Exists(osAgnosticFilePath))
        {
            string markDownReport = File.ReadAllText(osAgnosticFilePath);

            string htmlReport = Markdig.Markdown.ToHtml(markDownReport);
            // The fallback remark is used only if Markdig returns null. When the file is missing,
            // `_reportMarkup` and `_isCachedReport` keep their previous values.
            _reportMarkup = htmlReport ?? @"<p class=""remark initial-remark"">The report has not been initialized yet</p>";
            _isCachedReport = true;
        }

        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Requests cancellation of the background work tracked in `_cancellationInstances` before the
    /// base class disposes.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        if (_cancellationInstances.Any())
        {
            foreach (var (dictionaryIndex, cancellationTokenSource) in _cancellationInstances)
            {
                // Sources that already have cancellation requested are skipped, so `CancelAsync`
                // is not called twice on the same source.
                if (!(cancellationTokenSource?.IsCancellationRequested ?? false) == true)
                {
                    await cancellationTokenSource?.CancelAsync()!;
                }
            }
        }

        await base.DisposeAsyncCore();
    }
    #endregion
}
