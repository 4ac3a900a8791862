/*
 * Manages the compare view's lifecycle, series preparation and selection state. Each parameter set
 * copies `FilePaths` into `_cutFilesToCompare` and runs `Initialize`. The first render imports the
 * JS graph module and registers the .NET reference, ids and units with it. `ProcessDataModelAsync`
 * reads one data type's series per model, can make it absolute, takes its min and max, resamples
 * it onto shared timestamps with `Interpolate`, and adds to the loading progress under a lock.
 * Click, Ctrl, Shift and Ctrl+Shift selection edit `_selectedDataModelIds` around an anchor id,
 * and every change is pushed to the JS graph. Hover, outlier and display-field state drive the
 * table's CSS classes and column names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare;

public partial class ReportCompareViewer : SubscribingComponent, IAsyncDisposable
{
    [Inject] public required ISessionService sessionService { get; set; }
    [Inject] public required INotificationService NotificationService { get; set; }

    [Parameter] public List<string> FilePaths { get; set; } = new();
    [Parameter] public EventCallback ExitEvent { get; set; }

    /// <summary>
    /// The expanded metadata pane takes a quarter of the height; collapsed, the graph gets ten
    /// parts to the pane's one.
    /// </summary>
    private string GridTemplateRows => _isMetadataExpanded ? "1fr 25%" : "10fr 1fr";

    public List<BrameNiaDataModel> DataModels { get; set; } = new();
    private bool _loading = true;

    public bool IsLoading => _loading;

    /// <summary>
    /// Each assignment queues a re-render, so progress added by `ProcessDataModelAsync` shows up as
    /// it accumulates.
    /// </summary>
    public double DataModelLoadingProgress
    {
        get
        {
            return _dataModelLoadingProgress;
        }
        set
        {
            _dataModelLoadingProgress = value;
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    /// <summary>
    /// A per-instance id passed to the JS module, so several viewers on one page do not share graph
    /// state.
    /// </summary>
    private readonly string _guid = $"guid_{Guid.NewGuid()}";
    public string InfoURL { get; set; } = "report";
    public ModalGeneric InfoModal { get; set; } = null!;

    private readonly List<string> _cutFilesToCompare = new();

    private List<DataTypeDisplayConfig> _dataTypeDisplayConfigs = new();

    /// <summary>
    /// Ids are stored as GUID strings, the same form the JS side and the table pass back.
    /// </summary>
    private readonly HashSet<string> _selectedDataModelIds = new();

    /// <summary>
    /// Each entry is one removal group; `originalIndex` is the model's position in `DataModels`
    /// before it was removed.
    /// </summary>
    private readonly Stack<List<(BrameNiaDataModel Model, int originalIndex)>> _deletedDataModelsHistory = new();

    private readonly Stack<List<(BrameNiaDataModel Model, int originalIndex)>> _redoHistory = new();

    /// <summary>
    /// The column header value shown by default; keys with a "Custom." prefix select a process
    /// custom field instead.
    /// </summary>
    private string _selectedDisplayFieldKey = "Model.CreationTime";
    private List<(string Key, string DisplayName)> _availableDisplayFields = new();

    private Guid[] _outlierIds = Array.Empty<Guid>();

    /// <summary>
    /// Builds the outlier detection service once per component with fixed settings: 500 target
    /// samples, sampling rate 2.0, 2 clusters, at most 300 iterations, threshold 2.5 and seed 42.
    /// </summary>
    public ReportCompareViewer()
    {
        var config = new OutlierDetectionConfiguration
        {
            TargetSampleCount = 500,
            SamplingRate = 2.0,
            NumberOfClusters = 2,
            MaxIterations = 300,
            OutlierThreshold = 2.5,
            RandomSeed = 42
        };
        _outlierDetectionService = new OutlierDetectionService(config);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The units are read once here and sent to the JS module on the first render.
        _lengthUnit = UnitHelper.CurrentLengthUnit;
        _temperatureUnit = UnitHelper.CurrentTemperatureUnit;
    }

    /// <summary>
    /// Runs on every parameter update, so the file list is replaced rather than appended to before
    /// reinitialising.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _cutFilesToCompare.Clear();
        _cutFilesToCompare.AddRange(FilePaths);
        await Initialize();
    }

    /// <summary>
    /// Turns any metadata value into display text. Null and blank strings become "", which
    /// `IsEmptyValue` checks; dates use a sortable 24-hour format, for example 2024-03-05 14:07:09.
    /// </summary>
    private static string FormatOrNA(object? value) =>
   value switch
   {
       null => "",
       string s when string.IsNullOrWhiteSpace(s) => "",
       string s => s,
       DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss"),
       DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss"),
       _ => value.ToString() ?? ""
   };

    private static string FormatDateTime(DateTime? dt) => dt is null ? "" : dt.Value.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Blank tags are dropped from the list: ["a", " ", "b"] gives "a, b".
    /// </summary>
    private static string JoinTags(IList<string>? tags) =>
        tags is null || tags.Count == 0 ? "" : string.Join(", ", tags.Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>
    /// Returns "" when either end is missing or the end precedes the start. Spans of a day or more
    /// get a day prefix: 26 h 30 min 5 s becomes "1d 02:30:05".
    /// </summary>
    private static string FormatDuration(DateTime? start, DateTime? end)
    {
        if (start is not null && end is not null && end.Value >= start.Value)
        {
            var ts = end.Value - start.Value;

            if (ts.TotalDays >= 1)
                return $"{(int)ts.TotalDays}d {ts:hh\\:mm\\:ss}";

            return ts.ToString(@"hh\:mm\:ss");
        }

        return "";
    }

    /// <summary>
    /// Resamples a series onto the target timestamps by linear interpolation between neighbours,
    /// holding the first or last value outside the series' range. An empty series or empty target
    /// list gives zeros, one per target. Keys are truncated to whole milliseconds.
    /// </summary>
    private static List<double> Interpolate(
        IEnumerable<KeyValuePair<TimeSpan, double>> dataSeries,
        IList<long> targetTimeStamps)
    {
        var list = dataSeries
            .Select(kv => new { TimeMs = (long)kv.Key.TotalMilliseconds, Value = kv.Value })
            .OrderBy(dp => dp.TimeMs)
            .ToList();

        if (list.Count == 0 || targetTimeStamps.Count == 0)
            return new List<double>(new double[targetTimeStamps.Count]);

        var result = new List<double>(new double[targetTimeStamps.Count]);
        int j = 0;

        for (int i = 0; i < targetTimeStamps.Count; i++)
        {
            long targetTime = targetTimeStamps[i];

            // `j` only moves forward, so the targets must be in ascending order. After the loop,
            // left <= target < right, which means the divisor below is never zero.
            while (j < list.Count - 1 && list[j + 1].TimeMs <= targetTime)
                j++;

            if (j == list.Count - 1 && targetTime >= list[j].TimeMs)
            {
                result[i] = list[j].Value;
                continue;
            }
            if (j == 0 && targetTime <= list[j].TimeMs)
            {
                result[i] = list[j].Value;
                continue;
            }

            var left = list[j];
            var right = list[j + 1];
            // Example: points (0 ms, 10) and (100 ms, 20) with target 50 give t = 0.5 and a result
            // of 15. A target of 150 hits the last-point branch and gives 20.
            double t = (double)(targetTime - left.TimeMs) / (right.TimeMs - left.TimeMs);
            result[i] = left.Value + t * (right.Value - left.Value);
        }

        return result;
    }

    /// <summary>
    /// Runs only on the first render, because the JS module and the canvas it draws on exist only
    /// after the component has rendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        await base.OnInitializedAsync();

        const string moduleUrl = "./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/javascript/reportCompareGraph/main.js";

        _jsModule = await JS.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>("import", moduleUrl);

        if (_jsModule == null)
            return;

        // Lets JS call back into this component, for example for selection changes. The reference
        // is released in `DisposeAsync`.
        _dotNetReference = DotNetObjectReference.Create(this);
        await _jsModule.InvokeVoidAsync("DotNetManager.set", _dotNetReference);
        await _jsModule.InvokeVoidAsync("GraphIDManager.setId", "guid", _guid);
        await _jsModule.InvokeVoidAsync("GraphIDManager.setId", "graph", graphId);
        await _jsModule.InvokeVoidAsync("Length.set", _lengthUnit.ToString());
        await _jsModule.InvokeVoidAsync("Temperature.set", _temperatureUnit.ToString());

        var _ = sessionService.SessionSettings;

        await _jsModule.InvokeVoidAsync("ToggleManager.initialize", true, true, true);
    }

    private async Task<DataProcessingResult> ProcessDataModelAsync(Guid dataTypeId, long[] baseTimeStamps, BrameNiaDataModel dataModel, 
        int index, float progressIncrement, object progressLock, bool isDisplayAbsoluteValues)
    {
        try
        {
            // `ConfigureAwait(false)` lets the rest of the method run off the renderer context.
            // That is why the progress update in `finally` is guarded by a lock.
            var dataSeriesResult = await dataModel.GetDataSeriesValuesByDataTypeIdAsync(dataTypeId).ConfigureAwait(false);
            // Only the first series returned for the data type is used.
            var series = dataSeriesResult.FirstOrDefault();

            if (series.Item2 == null || !series.Item2.Any())
            {
                return new DataProcessingResult(
                    index, dataModel.Id.ToString(), null, null, null, null);
            }

            double mi, ma;
            IEnumerable<KeyValuePair<TimeSpan, double>> enumerableProcessedData;

            // For absolute display, negatives are flipped before min and max are taken: values -3
            // and 2 give min 2 and max 3.
            if (!isDisplayAbsoluteValues)
            {
                enumerableProcessedData = series.Item2;
            }
            else
            {
                var processedData = new List<KeyValuePair<TimeSpan, double>>();
                processedData.AddRange(series.Item2.Select(kv => new KeyValuePair<TimeSpan, double>(kv.Key, Math.Abs(kv.Value))));

                enumerableProcessedData = processedData;
            }

            mi = enumerableProcessedData.Min(kv => kv.Value);
            ma = enumerableProcessedData.Max(kv => kv.Value);

            var data = Interpolate(enumerableProcessedData, baseTimeStamps);

            string? firstCutTotalMs = null;
            // The earliest point of interest whose type id equals the fixed GUID. Its timestamp
            // becomes a millisecond string in the result, or null if there is none.
            var firstCutPOI = dataModel.PointsOfInterests
                                        .Where(poi => poi.TypeId.ToString() == "399dbd91-fe46-4a22-b58f-046cf603dae7")
                                        .OrderBy(poi => poi.Timestamp)
                                        .FirstOrDefault();
            if (firstCutPOI != null)
                firstCutTotalMs = GetTotalMillisecondsFromTimespan(firstCutPOI.Timestamp).ToString();

            return new DataProcessingResult(
                index, dataModel.Id.ToString(), data, mi, ma, firstCutTotalMs);
        }
        catch
        {
            return new DataProcessingResult(
                index, dataModel.Id.ToString(), null, null, null, null);
        }
        finally
        {
            // Progress is added on success and on failure alike, so the total can still reach its
            // end. The lock serialises the read-add-write done by concurrent calls.
            if (progressIncrement > 0)
            {
                lock (progressLock)
                {
                    DataModelLoadingProgress += progressIncrement;
                }
            }
        }
    }

    /// <summary>
    /// The JS module is told to exit before it is disposed. The .NET reference is handed to a JS
    /// function before it is disposed on the .NET side.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_jsModule is not null)
        {
            await _jsModule.InvokeVoidAsync("exit");
            await _jsModule.DisposeAsync();
        }

        if (_dotNetReference is not null)
        {
            await JS.InvokeVoidAsync("addDisposedDotNetObject", _dotNetReference);
            _dotNetReference.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Ctrl+Shift is checked first. Shift alone needs an anchor; without one, a Shift click is
    /// handled as a plain click.
    /// </summary>
    public async Task OnDataModelSelectionChanged(string dataModelId, bool isCtrlPressed, bool isShiftPressed)
    {
        if (isShiftPressed && isCtrlPressed)
        {
            await HandleCtrlShiftSelection(dataModelId);
        }
        else if (isShiftPressed && _lastSelectedDataModelId != null)
        {
            await HandleShiftSelection(dataModelId);
        }
        else if (isCtrlPressed)
        {
            await HandleCtrlSelection(dataModelId);
        }
        else
        {
            await HandleSingleSelection(dataModelId);
        }
    }

    /// <summary>
    /// A plain click toggles one id and leaves the rest of the selection alone. When an id is
    /// removed, the anchor falls back to another selected id, or null if none remain.
    /// </summary>
    private async Task HandleSingleSelection(string dataModelId)
    {
        if (_selectedDataModelIds.Contains(dataModelId))
        {
            _selectedDataModelIds.Remove(dataModelId);
            _lastSelectedDataModelId = _selectedDataModelIds.LastOrDefault();
        }
        else
        {
            _selectedDataModelIds.Add(dataModelId);
            _lastSelectedDataModelId = dataModelId;
        }

        await NotifySelectionChanged();
    }

    private async Task HandleCtrlSelection(string dataModelId)
    {
        if (_selectedDataModelIds.Contains(dataModelId))
        {
            _selectedDataModelIds.Remove(dataModelId);
            _lastSelectedDataModelId = _selectedDataModelIds.LastOrDefault();
        }
        else
        {
            _selectedDataModelIds.Add(dataModelId);
            _lastSelectedDataModelId = dataModelId;
        }

        await NotifySelectionChanged();
    }

    /// <summary>
    /// Replaces the selection with the contiguous range between the anchor and the clicked model,
    /// in `DataModels` order with nulls skipped. With the anchor at index 4 and a click at 1,
    /// indices 1 to 4 end up selected. An unknown id changes nothing.
    /// </summary>
    private async Task HandleShiftSelection(string dataModelId)
    {
        if (_lastSelectedDataModelId == null)
        {
            await HandleSingleSelection(dataModelId);

            return;
        }

        var allDataModels = DataModels.Where(dm => dm != null).ToList();
        var lastIndex = allDataModels.FindIndex(dm => dm.Id.ToString() == _lastSelectedDataModelId);
        var currentIndex = allDataModels.FindIndex(dm => dm.Id.ToString() == dataModelId);

        if (lastIndex == -1 || currentIndex == -1)
        {
            return;
        }

        var startIndex = Math.Min(lastIndex, currentIndex);
        var endIndex = Math.Max(lastIndex, currentIndex);

        _selectedDataModelIds.Clear();

        for (int i = startIndex; i <= endIndex; i++)
            _selectedDataModelIds.Add(allDataModels[i].Id.ToString());

        _lastSelectedDataModelId = dataModelId;
        await NotifySelectionChanged();
    }

    /// <summary>
    /// If every model in the range is already selected, the range is deselected; otherwise the
    /// missing ones are added. Selections outside the range are kept either way.
    /// </summary>
    private async Task HandleCtrlShiftSelection(string dataModelId)
    {
        if (_lastSelectedDataModelId == null)
        {
            await HandleCtrlSelection(dataModelId);

            return;
        }

        var allDataModels = DataModels.Where(dm => dm != null).ToList();
        var lastIndex = allDataModels.FindIndex(dm => dm.Id.ToString() == _lastSelectedDataModelId);
        var currentIndex = allDataModels.FindIndex(dm => dm.Id.ToString() == dataModelId);

        if (lastIndex == -1 || currentIndex == -1)
        {
            await HandleCtrlSelection(dataModelId);
            return;
        }

        var startIndex = Math.Min(lastIndex, currentIndex);
        var endIndex = Math.Max(lastIndex, currentIndex);

        bool allRangeSelected = true;
        for (int i = startIndex; i <= endIndex; i++)
        {
            var index = i;
            var currentId = allDataModels[index].Id.ToString();
            if (!_selectedDataModelIds.Contains(currentId))
            {
                allRangeSelected = false;
                break;
            }
        }

        if (allRangeSelected)
        {
            for (int i = startIndex; i <= endIndex; i++)
            {
                var index = i;
                var currentId = allDataModels[index].Id.ToString();
                _selectedDataModelIds.Remove(currentId);
            }
        }
        else
        {
            for (int i = startIndex; i <= endIndex; i++)
            {
                var index = i;
                var currentId = allDataModels[index].Id.ToString();
                if (!_selectedDataModelIds.Contains(currentId))
                    _selectedDataModelIds.Add(currentId);
            }
        }

        // The anchor follows the click but must remain a selected id. It falls back to another
        // selected id, or to null once nothing is selected.
        _lastSelectedDataModelId = dataModelId;

        if (_selectedDataModelIds.Any())
        {
            if (_lastSelectedDataModelId != null && !_selectedDataModelIds.Contains(_lastSelectedDataModelId))
                _lastSelectedDataModelId = _selectedDataModelIds.LastOrDefault();
        }
        else
        {
            _lastSelectedDataModelId = null;
        }

        await NotifySelectionChanged();
    }

    /// <summary>
    /// Sends the full current selection, not a delta. JS errors are swallowed so the C# selection
    /// stays authoritative.
    /// </summary>
    private async Task NotifySelectionChanged()
    {
        if (_jsModule != null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("ActiveStates.select", _selectedDataModelIds.ToArray());
            }
            catch (Exception)
            {
                // Don't let JS errors break the selection
            }
        }
    }

    /// <summary>
    /// Re-renders only when the hovered column actually changes, which avoids a render for every
    /// mouse move within one column.
    /// </summary>
    private void OnColumnHover(int index)
    {
        if (_hoveredColumnIndex != index)
        {
            _hoveredColumnIndex = index;
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    private void OnColumnHoverExit()
    {
        if (_hoveredColumnIndex != null)
        {
            _hoveredColumnIndex = null;
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    /// <summary>
    /// Combines hover and outlier state into a class string, for example "col-hover outlier".
    /// </summary>
    private string GetColumnHeaderClass(int index, string modelId)
    {
        var classes = new List<string>();

        if (_hoveredColumnIndex == index)
            classes.Add("col-hover");

        if (IsOutlier(modelId))
            classes.Add("outlier");

        return string.Join(' ', classes);
    }

    private string GetColumnCellClass(int index, string modelId)
    {
        var classes = new List<string>();

        if (_hoveredColumnIndex == index)
            classes.Add("col-hover");

        if (_hoveredDataModelId == modelId)
            classes.Add("cell-hover");

        if (IsOutlier(modelId))
            classes.Add("outlier");

        return string.Join(' ', classes);
    }

    /// <summary>
    /// A hovered model takes precedence. Otherwise a model is returned only when exactly one is
    /// selected; with none or several selected, the result is null.
    /// </summary>
    private BrameNiaDataModel? FocusedDataModel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_hoveredDataModelId))
                return GetDataModelById(_hoveredDataModelId);

            try
            {
                if (_selectedDataModelIds != null && _selectedDataModelIds.Count == 1)
                {
                    var id = _selectedDataModelIds.First();
                    return GetDataModelById(id);
                }
            }
            catch { }

            return null;
        }
    }

    /// <summary>
    /// Uses the selected display field when it yields a non-empty value for this model, and
    /// otherwise falls back to "Model " plus the id as 32 hex digits without hyphens.
    /// </summary>
    private string GetDataModelDisplayName(BrameNiaDataModel? dataModel)
    {
        if (dataModel is null)
            return "Unknown Model";

        var staticFieldDescriptors = GetStaticFieldDescriptors().ToList();
        var displayFieldDescriptor = staticFieldDescriptors.FirstOrDefault(d => d.Category == _selectedDisplayFieldKey);

        // `FirstOrDefault` on a tuple returns a tuple with every part null when nothing matches,
        // so any non-null part means a static descriptor was found.
        if (displayFieldDescriptor.Category != null || displayFieldDescriptor.Label != null || displayFieldDescriptor.Getter != null)
        {
            var displayValue = displayFieldDescriptor.Getter(dataModel);
            if (!IsEmptyValue(displayValue))
                return displayValue;
        }
        else if (_selectedDisplayFieldKey.StartsWith("Custom."))
        {
            var fieldName = _selectedDisplayFieldKey["Custom.".Length..];
            if (dataModel.Process?.CustomFields is not null && dataModel.Process.CustomFields.TryGetValue(fieldName, out var value))
            {
                var displayValue = FormatOrNA(value);
                if (!IsEmptyValue(displayValue))
                    return displayValue;
            }
        }

        return $"Model {dataModel.Id:N}";
    }

    /// <summary>
    /// Expects a GUID string; the id is parsed and looked up in the latest outlier results.
    /// </summary>
    private bool IsOutlier(string dataModelId)
    {
        return _outlierIds.Contains(Guid.Parse(dataModelId));
    }

    private BrameNiaDataModel? GetDataModelById(string id) =>
        DataModels.FirstOrDefault(dm => dm.Id.ToString() == id);
}
