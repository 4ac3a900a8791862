/*
 * Shows a filterable, virtualized table of recording index entries from the record database, and
 * lets the user select, compare, import, export and delete them. Filter state (search text, date
 * range, sort order, and the name, serial number, reference-only and tool-check parameters) lives
 * in fields. Each filter setter goes through SetPropertyAndUpdateReportList, which refreshes the
 * Virtualize list; the list then calls LoadRecordsAsync to build a LiteDB query for the rows it
 * needs. Multi-selection is kept in selectedRecords together with an anchor and a last-selected
 * record, and click handlers reload the whole filtered list (up to 8000 rows) so shift ranges can
 * be found by position. Delete and export clear the selection and leave select mode when they
 * finish, and the compare modal does the same when it closes.
 */
using System.Linq.Expressions;
using LiteDB;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Group;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System.Diagnostics;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

/// <summary>
/// Extends SubscribingComponent; the database event subscription made in OnInitialized is removed
/// in the Dispose override before the base Dispose runs.
/// </summary>
public class ReportList : SubscribingComponent
{
    [Inject] private ReferenceCutProcessor ReferenceCutProcessor { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private INotificationService NotificationService { get; set; } = default!;
    [Inject] private IStoragePathProvider StoragePathProvider { get; set; } = default!;
    [Inject] private ISettingsManager settingsManager { get; set; } = default!;
    [Inject] private IExportFileProvider FileExporter { get; set; } = default!;
    [Inject] private IImportFileProvider FileImporter { get; set; } = default!;
    [Inject] private IRecordDatabase RecordDatabase { get; set; } = default!;

    [Parameter] public string CssClass { get; set; } = string.Empty;
    [Parameter] public bool IsToolCheckModeActive { get; set; }

    /// <summary>
    /// Used by LoadRecordsAsync only when neither empty nor whitespace: NameFilter must occur
    /// inside CustomerToolName, and SerialNoFilter must be the end of ToolSerialNumber.
    /// </summary>
    [Parameter] public string NameFilter { get; set; } = default!;
    [Parameter] public string SerialNoFilter { get; set; } = default!;
    /// <summary>
    /// Splits the list into two disjoint sets: true keeps records whose IsReference is true, false
    /// keeps those where it is false or null. It also chooses the message shown when nothing
    /// matches.
    /// </summary>
    [Parameter] public bool IsOnlyReference { get; set; }
    /// <summary>
    /// When true, the second toolbar row also shows the select-mode toggle and a Compare button;
    /// the Compare entry in the popover menu is rendered either way.
    /// </summary>
    [Parameter] public bool IsCompareAvailable { get; set; }

    /// <summary>
    /// Filled by the component reference capture in BuildRenderTree, so it is null before the first
    /// render; every caller uses the null-conditional operator.
    /// </summary>
    private Popover? SettingsPopover = default!;

    /// <summary>
    /// Set once in OnInitialized from the user's length unit and shown in the diameter and overhang
    /// column headers.
    /// </summary>
    private string unitString = string.Empty;

    /// <summary>
    /// Starts at newest first. The select offers only the two creation-date orders, but
    /// LoadRecordsAsync handles every value, and null or any unlisted value falls back to Id
    /// descending.
    /// </summary>
    private ReportListOrder? _Order = ReportListOrder.CreationDateDescending;

    /// <summary>
    /// Total number of matches from the most recent LoadRecordsAsync call, counted before paging. A
    /// value of zero makes the render show the empty message instead of the table.
    /// </summary>
    private int currentCount = 0;

    /// <summary>
    /// Range for the start date picker and for the values the Start setter accepts. startMin is the
    /// local date of the oldest recording, and startMax is End or today.
    /// </summary>
    private DateTime startMax = DateTime.MaxValue;
    private DateTime startMin = DateTime.MinValue;

    /// <summary>
    /// Range for the end date picker and the End setter: endMin is Start, or startMin when Start is
    /// null, and endMax is today.
    /// </summary>
    private DateTime endMax = DateTime.MaxValue;
    private DateTime endMin = DateTime.MinValue;

    /// <summary>
    /// Replaced by the user preference in OnInitialized. In inches, a numeric search is scaled to
    /// millimetres, and each row receives this unit.
    /// </summary>
    private LengthUnit lengthUnit = LengthUnit.mm;

    /// <summary>
    /// Local dates taken from the pickers; null leaves that side of the creation-time window open.
    /// </summary>
    private DateTime? _Start = null;
    private DateTime? _End = null;
    private string _Search = string.Empty;
    /// <summary>
    /// Captured only when the table branch renders, so it stays null while the first query finds
    /// nothing; every refresh call checks for null first.
    /// </summary>
    private Virtualize<RecordingIndex> ReportVirtualList { get; set; }

    /// <summary>
    /// Backing field for the single-selection property, which raises OnSelect.
    /// </summary>
    private RecordingIndex? _RecordingIndex = default;
    /// <summary>
    /// Multi-selection set. Every lookup compares Id rather than reference, because each
    /// LoadRecordsAsync call returns new objects from the query.
    /// </summary>
    private List<RecordingIndex> selectedRecords = [];
    /// <summary>
    /// Most recently added record. When a record is removed, this falls back to the last remaining
    /// entry, or null once the selection is empty.
    /// </summary>
    private RecordingIndex? lastSelectedRecord = null;
    /// <summary>
    /// Fixed end of shift and ctrl+shift ranges. It is moved by plain and ctrl clicks and left
    /// unchanged by range clicks.
    /// </summary>
    private RecordingIndex? anchorRecord = null;
    private bool isSelectMode = false;
    /// <summary>
    /// Latest fraction reported while imported files are read in ImportManyAsync.
    /// </summary>
    private double _dataModelLoadingProgress = 0;

    private Modal ReportCompareModal = default!;
    /// <summary>
    /// While true, the render adds the fullscreen compare modal.
    /// </summary>
    private bool IsReportCompareModalActive = false;

    private string ActiveUrl { get; set; }

    /// <summary>
    /// Paths handed to ReportCompareViewer. CompareAsync fills it after the modal is already shown,
    /// and the modal exit handler empties it.
    /// </summary>
    private List<string> cutFilesToCompare = [];
    [Parameter] public EventCallback<RecordingIndex> OnSelect { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private IRecordingGroupRepository GroupRepository { get; set; } = default!;
    /// <summary>
    /// The record ids of these groups are hidden from the list query. selectedGroups holds the
    /// groups whose members are all in selectedRecords.
    /// </summary>
    private List<RecordingGroup> recordingGroups = new();
    private List<RecordingGroup> selectedGroups = new();
    private RecordingGroup? draggedOverGroup = null;
    private bool isDragging = false;
    private RecordingIndex? currentlyDraggedRecord = null;

    /// <summary>
    /// Subscribes to database changes (removed again in Dispose), reads the length unit preference
    /// and sets the date picker limits. UpdateStartLimits runs first because UpdateEndLimits falls
    /// back to startMin when no start date is set.
    /// </summary>
    protected override async void OnInitialized()
    {
        RecordDatabase.RecordingsChanged += OnRecordingsChanged;
        UserPreferences settings = settingsManager.GetSettings<UserPreferences>();
        lengthUnit = settings.LengthUnit;
        unitString = lengthUnit == LengthUnit.mm
            ? R["Unit_Millimeter"]
            : R["Unit_Inch"];

        UpdateStartLimits();
        UpdateEndLimits();
        Log.Write(LogLevel.Debug, "ReportList OnInitialized");
        base.OnInitialized();
    }

    /// <summary>
    /// Does nothing until the table has rendered. The refresh and the re-render both go through the
    /// component's dispatcher, so the database event may be raised from any thread.
    /// </summary>
    private void OnRecordingsChanged(object? sender, EventArgs e)
    {
        if (ReportVirtualList != null)
        {
            InvokeAsync(ReportVirtualList.RefreshDataAsync);
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    protected override void OnParametersSet()
    {
        Log.Write(LogLevel.Debug, "ReportList OnParametersSet");
        base.OnParametersSet();
    }

    /// <summary>
    /// this is run when component stuff has "actually been initialized", so then we can 
    /// get all of the records loaded in the datalist
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        Log.Write(LogLevel.Debug, "ReportList - OnParametersSetAsync");
        // Runs the full query once for each new set of parameters so that currentCount matches the
        // new filters before rendering; that count decides whether the table, and so the
        // Virtualize list, exists at all. The returned rows are discarded.
        ItemsProviderRequest overLoad = new(0, 8000, default);
        await LoadRecordsAsync(overLoad);
    }

    /// <summary>
    /// Bound to the order select; a new value reloads the list through
    /// SetPropertyAndUpdateReportList.
    /// </summary>
    private ReportListOrder? Order
    {
        get => _Order;
        set => SetPropertyAndUpdateReportList(ref _Order, value);
    }
    /// <summary>
    /// A non-null date outside startMin..startMax is dropped without notice and the old value
    /// stays, while clearing to null is always applied. After an accepted change, the end picker
    /// limits are recomputed so endMin follows the new start.
    /// </summary>
    private DateTime? Start
    {
        get => _Start;
        set
        {
            if (value.HasValue)
            {
                if (value >= startMin && value <= startMax)
                {
                    SetPropertyAndUpdateReportList(ref _Start, value);
                    UpdateEndLimits();
                }
            }
            else
            {
                SetPropertyAndUpdateReportList(ref _Start, value);
                UpdateEndLimits();
            }
        }

    }

    /// <summary>
    /// Local picker date converted to UTC for comparison with CreationTime, which UpdateStartLimits
    /// treats as UTC by calling ToLocalTime on it.
    /// </summary>
    private DateTime? StartUtc => Start?.ToUniversalTime();

    /// <summary>
    /// Mirrors Start: a non-null date must lie within endMin..endMax, null always clears, and an
    /// accepted change recomputes the start limits so startMax follows the new end.
    /// </summary>
    private DateTime? End
    {
        get => _End;
        set
        {
            if (value.HasValue)
            {
                if (value >= endMin && value <= endMax)
                {
                    SetPropertyAndUpdateReportList(ref _End, value);
                    UpdateStartLimits();
                }
            }
            else
            {
                SetPropertyAndUpdateReportList(ref _End, value);
                UpdateStartLimits();
            }
        }

    }

    private DateTime? EndUtc => End?.ToUniversalTime();

    /// <summary>
    /// Bound to the input's oninput event, so every keystroke goes through
    /// SetPropertyAndUpdateReportList and reloads the list.
    /// </summary>
    private string Search
    {
        get => _Search;
        set
        {
            SetPropertyAndUpdateReportList(ref _Search, value);
        }
    }

    /// <summary>
    /// Public single-selection value. Setting a non-null record starts OnSelect without awaiting
    /// it; setting null only clears the field and raises nothing.
    /// </summary>
    public RecordingIndex? RecordingIndex
    {
        get => _RecordingIndex;
        set
        {
            _RecordingIndex = value;
            if (_RecordingIndex != null)
            {
                _ = OnSelect.InvokeAsync(_RecordingIndex);
            }
        }
    }

    /// <summary>
    /// Select toggle in the toolbar. Leaving select mode empties selectedRecords but keeps the
    /// anchor, the last-selected record and the group selection, unlike ToggleSelection.
    /// </summary>
    private void HandleSelectModeToggle()
    {
        if (isSelectMode)
        {
            selectedRecords.Clear();
        }
        isSelectMode = !isSelectMode;
    }

    /// <summary>
    /// Handles a click on a list item
    /// </summary>
    /// <param name="clickData">RecordingIndex recordingIndex and Ctrl, shift pressed</param>
    private async Task OnItemClicked((RecordingIndex recordingIndex, bool shiftPressed, bool ctrlPressed) clickData)
    {
        // Reloads the whole filtered and sorted list so the clicked record and the anchor can be
        // found by position in the current order; a shift range therefore follows the active sort.
        RecordingIndex record = clickData.recordingIndex;
        bool shiftPressed = clickData.shiftPressed;
        bool ctrlPressed = clickData.ctrlPressed;

        List<RecordingIndex> allRecords = await GetAllRecordsAsync();
        int clickedIndex = allRecords.FindIndex(r => r.Id == record.Id);

        // The record is missing from the reloaded list, for example when it lies beyond the first
        // 8000 rows. It is toggled as a single selection and the method returns before the group
        // state is updated.
        if (clickedIndex == -1)
        {
            // have to select the item
            await HandleSingleSelection(record);
            await InvokeAsyncWithCulture(StateHasChanged);
            return;
        }

        // Ctrl+Shift is tested before either key alone; otherwise the shift-only branch would
        // catch it and replace the selection instead of extending it.
        if (shiftPressed && ctrlPressed)
        {
            await HandleCtrlShiftClick(allRecords, clickedIndex, record);
        }
        else if (shiftPressed)
        {
            await HandleShiftClick(allRecords, clickedIndex, record);
        }
        else if (ctrlPressed)
        {
            await HandleCtrlClick(record);
        }
        else
        {
            await HandleNormalClick(record);
        }

        // then update the groups
        UpdateGroupSelectionState();
        await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// A group counts as selected only when it has at least one record and the Id of each of its
    /// records is in selectedRecords, so an empty group is never selected. The IsSelected flag of
    /// each group is kept in step with its membership in selectedGroups.
    /// </summary>
    private void UpdateGroupSelectionState()
    {
        foreach (RecordingGroup group in recordingGroups)
        {
            // first check that all items are selected
            bool allMemberRecordsSelected = group.Records.Count > 0 &&
                             group.Records.All(r => selectedRecords.Any(sr => sr.Id == r.Id));

            // then, check if its not already on the selected groups
            bool isCurrentlyInSelectedGroups = selectedGroups.Any(g => g.Id == group.Id);

            if (allMemberRecordsSelected && !isCurrentlyInSelectedGroups)
            {
                selectedGroups.Add(group);
                group.IsSelected = true;
            }
            else if (!allMemberRecordsSelected && isCurrentlyInSelectedGroups)
            {
                selectedGroups.RemoveAll(g => g.Id == group.Id);
                group.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// Clears the current record selection
    /// </summary>
    public void ClearSelections()
    {
        // Resets the records, the last-selected record and the anchor, but leaves select mode and
        // selectedGroups unchanged.
        selectedRecords.Clear();
        lastSelectedRecord = null;
        anchorRecord = null;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private async Task<List<RecordingIndex>> GetAllRecordsAsync()
    {
        // so we get all the records for selection.
        // load params
        ItemsProviderRequest overLoad = new(0, 8000, default);

        Log.Write(LogLevel.Debug, "ReportList GetAllRecords Once Only for later easier selection");
        // Goes through the same query as the Virtualize list with rows 0 to 7999. As a side effect
        // it also updates currentCount.
        ItemsProviderResult<RecordingIndex> result = await LoadRecordsAsync(overLoad);
        return result.Items.ToList();
    }

    /// <summary>
    /// Click : Toggle item selection in select mode, otherwise select the single item
    /// </summary>
    /// <param name="record"></param>
    private async Task HandleNormalClick(RecordingIndex record)
    {
        // In select mode a plain click toggles the record. Removing the anchor moves the anchor to
        // the last remaining selection, or null; adding a record makes it both anchor and last
        // selected.
        if (isSelectMode)
        {
            // normal click in select mode = multi selection

            int existingIndex = selectedRecords.FindIndex(r => r.Id == record.Id);
            if (existingIndex > -1)
            {
                selectedRecords.RemoveAt(existingIndex);
                lastSelectedRecord = selectedRecords.LastOrDefault();
                if (anchorRecord?.Id == record.Id)
                {
                    anchorRecord = lastSelectedRecord;
                }
            }
            else
            {
                selectedRecords.Add(record);
                lastSelectedRecord = record;
                anchorRecord = record;
            }
        }
        else
        {
            // normal click = single selection
            selectedRecords.Clear();
            RecordingIndex = record;
        }
    }

    /// <summary>
    /// Ctrl+Click : Toggle individual item selection
    /// </summary>
    /// <param name="record"></param>
    private async Task HandleCtrlClick(RecordingIndex record)
    {
        // Works whether or not select mode is on. The anchor moves to the clicked record even when
        // that click deselects it, so the next shift range starts from there.
        int existingIndex = selectedRecords.FindIndex(r => r.Id == record.Id);
        if (existingIndex > -1)
        {
            selectedRecords.RemoveAt(existingIndex);
            lastSelectedRecord = selectedRecords.LastOrDefault();
        }
        else
        {
            selectedRecords.Add(record);
            lastSelectedRecord = record;
        }
        anchorRecord = record; // Set new anchor

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            string action = existingIndex > -1 ? "Deselected" : "Selected";
            Log.Write(LogLevel.Debug, "HandleCtrlClick: {0} record {1}. Total selected: {2}", action, record.Id, selectedRecords.Count);
        }
    }

    /// <summary>
    /// Shift+Click : Select range from anchor to clicked item (clears others)
    /// </summary>
    private async Task HandleShiftClick(List<RecordingIndex> allRecords, int clickedIndex, RecordingIndex record)
    {
        // Without an anchor, or when the anchor is no longer in the filtered list, a shift click
        // falls back to a plain click.
        if (anchorRecord == null)
        {
            await HandleNormalClick(record); // No anchor, behave like normal click
            return;
        }

        int anchorIndex = allRecords.FindIndex(r => r.Id == anchorRecord.Id);
        if (anchorIndex == -1)
        {
            await HandleNormalClick(record); // Anchor not found, behave like normal click
            return;
        }

        // Replaces the selection with every row between anchor and click, inclusive, in list
        // order. For example, an anchor at index 7 and a click at index 3 select indexes 3 to 7,
        // five records; the anchor stays at 7 for the next shift click.
        selectedRecords.Clear(); // Shift without Ctrl always starts a new range

        int start = Math.Min(anchorIndex, clickedIndex);
        int end = Math.Max(anchorIndex, clickedIndex);

        for (int i = start; i <= end; i++)
        {
            selectedRecords.Add(allRecords[i]);
        }
        // Anchor remains, lastSelected is the one just clicked
        lastSelectedRecord = record;
    }

    /// <summary>
    /// Ctrl+Shift+Click : Add/Remove range from anchor to clicked item
    /// </summary>
    private async Task HandleCtrlShiftClick(List<RecordingIndex> allRecords, int clickedIndex, RecordingIndex record)
    {
        // Falls back to a ctrl click when there is no anchor, or when the anchor is not in the
        // current list.
        if (anchorRecord == null)
        {
            await HandleCtrlClick(record); // No anchor, behave like ctrl+click
            return;
        }

        int anchorIndex = allRecords.FindIndex(r => r.Id == anchorRecord.Id);
        if (anchorIndex == -1)
        {
            await HandleCtrlClick(record); // Anchor not found, behave like ctrl+click
            return;
        }

        int start = Math.Min(anchorIndex, clickedIndex);
        int end = Math.Max(anchorIndex, clickedIndex);

        // Determine if all items in the target range are already selected
        bool allInRangeCurrentlySelected = true;
        // The range is treated as a unit. If each row in it is already selected, the whole range
        // is removed; otherwise only the missing rows are added. For example, with anchor 2, click
        // 5 and rows 2 and 3 selected, rows 4 and 5 are added; a second identical click then
        // removes rows 2 to 5.
        for (int i = start; i <= end; i++)
        {
            if (!selectedRecords.Any(r => r.Id == allRecords[i].Id))
            {
                allInRangeCurrentlySelected = false;
                break;
            }
        }

        if (allInRangeCurrentlySelected)
        {
            // unselect the range
            for (int i = start; i <= end; i++)
            {
                RecordingIndex itemToRemove = allRecords[i];
                selectedRecords.RemoveAll(r => r.Id == itemToRemove.Id);
            }
        }
        else
        {
            for (int i = start; i <= end; i++)
            {
                RecordingIndex itemToAdd = allRecords[i];
                // no duplicates
                if (!selectedRecords.Any(r => r.Id == itemToAdd.Id))
                {
                    selectedRecords.Add(itemToAdd);
                }
            }
        }

        lastSelectedRecord = record;
        // Anchor remains
        if (selectedRecords.Any())
        {
            // When the range removal took out the clicked record itself, the last-selected record
            // falls back to the last remaining entry; an empty selection leaves it null.
            if (lastSelectedRecord != null && !selectedRecords.Any(r => r.Id == lastSelectedRecord.Id))
            {
                lastSelectedRecord = selectedRecords.LastOrDefault();
            }
        }
        else
        {
            lastSelectedRecord = null;
        }
    }

    /// <summary>
    /// A helper for non-multi-select single item selection logic
    /// </summary>
    private async Task HandleSingleSelection(RecordingIndex record)
    {
        // Used only for records missing from the reloaded list. Clicking a record that is already
        // selected removes it. Clicking any other record replaces the selection with that record
        // and makes it the anchor, without firing OnSelect.
        int existingIndex = selectedRecords.FindIndex(r => r.Id == record.Id);
        if (existingIndex > -1)
        {
            selectedRecords.RemoveAt(existingIndex);
            lastSelectedRecord = selectedRecords.LastOrDefault();
            if (anchorRecord?.Id == record.Id)
            {
                anchorRecord = lastSelectedRecord;
            }
        }
        else
        {
            selectedRecords.Clear();
            selectedRecords.Add(record);
            lastSelectedRecord = record;
            anchorRecord = record;
        }
    }


    /// <summary>
    /// Select-mode entry in the popover menu. Leaving select mode resets records, anchor, last
    /// selection and every group's IsSelected flag, so nothing stays marked once the row checkboxes
    /// are hidden.
    /// </summary>
    private void ToggleSelection()
    {
        if (isSelectMode)
        {
            selectedRecords.Clear();
            lastSelectedRecord = null;
            anchorRecord = null;
            selectedGroups.Clear();
            foreach (RecordingGroup group in recordingGroups)
            {
                group.IsSelected = false;
            }
        }
        isSelectMode = !isSelectMode;
    }

    /// <summary>
    /// Decides by count, not by identity: if the number of selected records equals the number of
    /// loaded rows, the selection is cleared; otherwise it is replaced by all loaded rows. With 3
    /// of 10 selected, all 10 become selected and a second call clears them; the anchor is the
    /// first row and the last selection is the last row.
    /// </summary>
    private async Task ToggleSelectAll()
    {
        ItemsProviderRequest overLoad = new(0, 8000, default);
        ItemsProviderResult<RecordingIndex> result = await LoadRecordsAsync(overLoad);

        IEnumerable<RecordingIndex> currentDisplayRecords = result.Items;
        bool allMatchingAreSelected = false;
        if (selectedRecords.Count == currentDisplayRecords.Count())
        {
            allMatchingAreSelected = true;
        }

        selectedRecords.Clear();
        lastSelectedRecord = null;
        anchorRecord = null;

        if (!allMatchingAreSelected)
        {
            selectedRecords.AddRange(currentDisplayRecords);
            lastSelectedRecord = currentDisplayRecords.LastOrDefault();
            anchorRecord = currentDisplayRecords.FirstOrDefault();
        }
    }

    /// <summary>
    /// Works in two passes. First, each picked .cut stream is copied into the data folder, and a
    /// failed copy is logged and skipped. Then each copied file is read, with progress, and
    /// upserted into the database. After that, the list is refreshed and both date limits are
    /// recomputed, because the oldest creation time may have changed.
    /// </summary>
    private async Task ImportManyAsync()
    {
        // Import into data folder can accept new as well as previously backed up files.
        IEnumerable<KeyValuePair<string, Stream>> filesToProcess = await FileImporter.ImportFilesAsNamedStreamsAsync(["*.cut"]);
        string targetPath = StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "data");

        List<string> importedFiles = new();
        // The extension test is an ordinal suffix match, so a key ending in, for example,
        // upper-case .CUT is not copied.
        foreach (KeyValuePair<string, Stream> fileInfo in filesToProcess.Where(fi => fi.Key.EndsWith(".cut")))
        {
            try
            {
                // Path.GetFileName drops any directory part of the key so the copy lands directly
                // in the data folder; File.Create overwrites an existing file with the same name.
                string filePath = Path.Combine(targetPath, Path.GetFileName(fileInfo.Key));
                using FileStream destinationStream = File.Create(filePath);
                await fileInfo.Value.CopyToAsync(destinationStream);
                importedFiles.Add(filePath);
            }
            catch (Exception e)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "ReportPage Could not create file: {0}", e.Message);
                }
            }
        }
        // Progress<double> captures the current synchronization context when constructed, so each
        // report is posted back there, stored and followed by a re-render.
        IProgress<double> LoadingProgress = new Progress<double>(p =>
        {
            _dataModelLoadingProgress = p;
            InvokeAsyncWithCulture(StateHasChanged);
        });

        foreach (string filePath in importedFiles)
        {
            BrameNiaDataModel dataModel = await CutFileOperations.ReadAllFromFileAsync(filePath, LoadingProgress);
            await RecordDatabase.UpsertDataModelAsync(dataModel);
        }

        if (ReportVirtualList != null)
        {
            await ReportVirtualList.RefreshDataAsync();
        }
        UpdateStartLimits();
        UpdateEndLimits();
    }

    /// <summary>
    /// Called both by a click on the modal background and by the viewer's exit event. It hides the
    /// modal, drops the path list and ends select mode with an empty selection, which leaves group
    /// selection as it was.
    /// </summary>
    private void OnReportCompareModalExit()
    {
        IsReportCompareModalActive = false;
        cutFilesToCompare.Clear();
        // clean up the selected records for the changes in the list
        selectedRecords.Clear();
        lastSelectedRecord = null;
        anchorRecord = null;
        isSelectMode = false;
        InvokeAsyncWithCulture(StateHasChanged);
    }
    private async Task CompareAsync()
    {
        // The render disables both Compare controls when fewer than 2 or more than 1500 records
        // are selected or any of them is a reference; this method itself checks only the minimum
        // of two.
        if (selectedRecords.Count < 2)
        {
            NotificationService.Notify(this, "Error", "Please select at least two records to compare.");
            return;
        }
        try
        {
            // The modal is shown and rendered first with the path list still empty; only after a
            // 100 ms pause are the selected paths assigned, and the next render hands them to the
            // viewer. The popover is closed in finally, on every path except the early return.
            IsReportCompareModalActive = true;

            await InvokeAsyncWithCulture(StateHasChanged);
            await Task.Delay(100);
            cutFilesToCompare = selectedRecords.Select(r => r.Path).ToList();

            Log.Write(LogLevel.Trace, "Starting comparison for {0} files", cutFilesToCompare.Count);
        }
        catch (Exception ex)
        {
            NotificationService.Notify(this, "Error", $"Failed to start comparison: {ex.Message}");
            Log.Write(LogLevel.Error, "Failed to start comparison: {0}", ex.Message);
        }
        finally
        {
            SettingsPopover?.ClosePopover();
        }
    }

    /// <summary>
    /// Unsubscribes from the database event so it no longer refers to this component once it is
    /// disposed.
    /// </summary>
    public override void Dispose()
    {
        RecordDatabase.RecordingsChanged -= OnRecordingsChanged;
        base.Dispose();
    }

    private async Task DeleteManyAsync()
    {
        // A single confirmation covers the whole selection; declining returns with the selection
        // and select mode unchanged.
        bool confirmed = await NotificationService.NotifyRequestBoolAsync(this,
            connectionId: null,
            title: "Delete Recordings",
            message: $"Are you sure you want to delete the selected {selectedRecords.Count} recording(s)? This action cannot be undone.",
            priority: NotificationPriority.CustomerConfirmation,
            trueButtonText: "Delete",
            falseButtonText: "Cancel");

        if (!confirmed)
            return;

        foreach (RecordingIndex record in selectedRecords)
        {
            try
            {
                // A reference recording used by others needs a second confirmation. If confirmed,
                // each dependant found by ReferenceDataModelId equal to this record's CutId has
                // that link cleared, and its cut file metadata is read, cleared and saved. If
                // declined, only this record is skipped and the loop continues.
                if (record.IsReference == true)
                {
                    List<RecordingIndex> referencingRecords = RecordDatabase.GetQuery(false).Where(r =>
                            r.ReferenceDataModelId == record.CutId)
                        .ToList();

                    int refCount = referencingRecords.Count;
                    if (refCount > 0)
                    {
                        bool deleteConfirmed = await NotificationService.NotifyRequestBoolAsync(this,
                            connectionId: null,
                            title: "Delete Reference",
                            message: $"You are about to delete a reference cut. It is currently used by {refCount} other recording(s).",
                            priority: NotificationPriority.CustomerConfirmation,
                            trueButtonText: "Delete",
                            falseButtonText: "Cancel");

                        if (deleteConfirmed)
                        {
                            foreach (RecordingIndex referencingRecord in referencingRecords)
                            {
                                referencingRecord.ReferenceDataModelId = null;

                                if (referencingRecord.Path != null)
                                {
                                    BrameNiaDataModel? referencingDataModel = await CutFileOperations.ReadMetadataFromFileAsync(referencingRecord.Path);
                                    if (referencingDataModel is not null)
                                    {
                                        referencingDataModel.ReferenceDataModelId = null;

                                        await CutFileOperations.SaveAsync(referencingDataModel);
                                    }
                                }
                            }
                        }
                        else
                            continue;
                    }
                }

                // The file is deleted before the index entry, so when File.Delete throws, the
                // catch logs it and the record remains in the database and in the list.
                File.Delete(record.Path);
                // after confirming deletion, delete from db as well
                RecordDatabase.DeleteRecordingIndex(record);
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, "Could not delete file: {0}", ex.Message);
            }
        }

        // Runs after the loop whether some deletes failed or not, then closes the menu and reloads
        // the list.
        selectedRecords.Clear();
        lastSelectedRecord = null;
        anchorRecord = null;
        isSelectMode = false;

        SettingsPopover?.ClosePopover();

        if (ReportVirtualList != null)
        {
            await ReportVirtualList.RefreshDataAsync();
        }
        await InvokeAsyncWithCulture(StateHasChanged);
    }

    private async Task ExportManyAsync()
    {
        // With nothing selected, nothing happens, and select mode is left as it is.
        if (selectedRecords.Count == 0)
        {
            return;
        }

        IEnumerable<string> recordsPathToExport = selectedRecords.Select(r => r.Path);
        int count = recordsPathToExport.Count();

        // One path goes to ExportFileAsync and more than one to ExportFilesAsync; the selection is
        // then cleared and select mode ends.
        if (count == 1)
        {
            await FileExporter.ExportFileAsync(recordsPathToExport.First());
        }
        else if (count > 1)
        {
            await FileExporter.ExportFilesAsync(recordsPathToExport);
        }

        selectedRecords.Clear();
        lastSelectedRecord = null;
        anchorRecord = null;
        isSelectMode = false;

        SettingsPopover?.ClosePopover();


        await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Loading records in component
    /// </summary>
    private async ValueTask<ItemsProviderResult<RecordingIndex>> LoadRecordsAsync(ItemsProviderRequest request)
    {
        // Serves as the Virtualize items provider and is also called with rows 0 to 7999 for
        // selection and counting. Filters are added to the query first, then the total is counted,
        // then sorting is applied, and finally the requested window is taken.
        ILiteQueryable<RecordingIndex> query = RecordDatabase.GetQuery(!IsToolCheckModeActive);

        int count = 0;

        // Tool-check mode keeps only records whose PurposeId equals this fixed id; normal mode
        // keeps all others, so the two modes never show the same record.
        if (IsToolCheckModeActive)
            query = query.Where(r => r.PurposeId == Guid.Parse("67c07442-da78-48d7-b8a7-99b11fa9c0c9"));
        else
            query = query.Where(r => r.PurposeId != Guid.Parse("67c07442-da78-48d7-b8a7-99b11fa9c0c9"));

        if (!string.IsNullOrWhiteSpace(NameFilter)) // Not empty or whitespace-only
        {
            query = query.Where(r => r.CustomerToolName.Contains(NameFilter));
        }
        if (!string.IsNullOrWhiteSpace(SerialNoFilter)) // Not empty or whitespace-only
        {
            query = query.Where(r => r.ToolSerialNumber.EndsWith(SerialNoFilter));
        }

        if (IsOnlyReference)
            query = query.Where(r => r.IsReference == true);
        else
            query = query.Where(r => r.IsReference != true);

        // This is a special treatment for the recordings that are added to the groups
        HashSet<Guid> groupedRecordIds = recordingGroups
                .SelectMany(g => g.RecordIds)
                .ToHashSet();

        // exclude recordings that belong to a group
        if (groupedRecordIds.Count > 0)
        {
            // Hides every record whose CutId is listed in any group. A null CutId is compared as
            // Guid.Empty, so such a record is hidden only if a group lists Guid.Empty.
            query = query.Where(r => !groupedRecordIds.Contains(r.CutId ?? Guid.Empty));
        }

        // End is made inclusive by adding a day: with start day S and end day E, a record matches
        // when S at local midnight is at or before CreationTime and CreationTime is before
        // midnight at the start of day E+1, both compared in UTC. With only End, the comparison is
        // less-than-or-equal against that same next midnight.
        if (Start != null)
        {
            if (End != null)
            {
                DateTime end = EndUtc?.AddDays(1) ?? DateTime.UtcNow;
                query = query.Where(r => r.CreationTime >= StartUtc && r.CreationTime < end);
            }
            else
            {
                query = query.Where(r => r.CreationTime >= StartUtc);
            }
        }
        else
        {
            if (End != null)
            {
                DateTime end = EndUtc?.AddDays(1) ?? DateTime.UtcNow;
                query = query.Where(r => r.CreationTime <= end);
            }
        }

        if (!string.IsNullOrEmpty(Search))
        {
            // Text that parses as a number under the current culture is matched exactly against
            // diameter or overhang in millimetres, and inch input is multiplied by 25.4, so 1
            // becomes 25.4. Because the match is exact, a search for 12 finds 12.0 but not 12.01.
            if (float.TryParse(Search, out float searchAsFloat))
            {
                searchAsFloat = lengthUnit == LengthUnit.mm
                    ? searchAsFloat
                    : searchAsFloat * 25.4f;
                query = query.Where(r =>
                    r.ToolDiameterMm == searchAsFloat ||
                    r.ToolOverhangMm == searchAsFloat
                );
            }
            else
            {
                // Any other text is lowercased and matched as a substring of the lowercased part
                // number, operation id, component, holder, machine or tool name.
                string search = Search.ToLower();
                query = query.Where(r =>
                     r.PartNumber.ToLower().Contains(search) ||
                     r.OperationId.ToLower().Contains(search) ||
                     r.ComponentName.ToLower().Contains(search) ||
                     r.CustomerHolderName.ToLower().Contains(search) ||
                     r.MachineName.ToLower().Contains(search) ||
                     r.CustomerToolName.ToLower().Contains(search) ||
                     r.OperationId.ToLower().Contains(search)
                );
            }
        }

        // The count is taken before Skip and Limit so Virtualize receives the total for sizing its
        // scroll area; the same number drives the empty-list message.
        count = query.Count();
        currentCount = count;

        switch (Order)
        {
            case ReportListOrder.IdAscending:
                query = query.OrderBy(r => r.Id);
                break;
            case ReportListOrder.IdDescending:
                query = query.OrderBy(r => r.Id, Query.Descending);
                break;
            case ReportListOrder.CreationDateAscending:
                query = query.OrderBy(r => r.CreationTime);
                break;
            case ReportListOrder.CreationDateDescending:
                query = query.OrderBy(r => r.CreationTime, Query.Descending);
                break;
            case ReportListOrder.NameAscending:
                query = query.OrderBy(r => r.Name);
                break;
            case ReportListOrder.NameDescending:
                query = query.OrderBy(r => r.Name, Query.Descending);
                break;
            default:
                query = query.OrderBy(r => r.Id, Query.Descending);
                break;
        }

        // StartIndex and Count come from Virtualize, or are 0 and 8000 for the full-list calls, so
        // a full-list call returns at most 8000 rows.
        List<RecordingIndex> ris
            = [.. query.Skip(request.StartIndex).Limit(request.Count).ToList()];
        return new ItemsProviderResult<RecordingIndex>(ris, count);
    }

    /// <summary>
    /// Nothing happens when the new value equals the stored one. Otherwise the Virtualize refresh
    /// is waited on synchronously, because property setters cannot be async, and a re-render is
    /// then queued.
    /// </summary>
    private void SetPropertyAndUpdateReportList<T>(ref T storage, T value)
    {
        if (!Equals(storage, value))
        {
            storage = value;
            ReportVirtualList?.RefreshDataAsync().Wait();
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    /// <summary>
    /// With no start date, endMin falls back to startMin, the oldest recording's date, so the end
    /// picker cannot go before the first record.
    /// </summary>
    private void UpdateEndLimits()
    {
        endMax = DateTime.Today;
        endMin = Start ?? startMin;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// The earliest record is found by ordering every record by CreationTime and taking the first,
    /// and the date part of its local time is kept; an empty database, or a null creation time,
    /// gives DateTime.MinValue. startMax follows End, or today when End is null.
    /// </summary>
    private void UpdateStartLimits()
    {
        if (RecordDatabase?.CountRecords() > 0)
        {
            RecordingIndex? firstRecord = RecordDatabase?.GetQuery(false)
                .OrderBy(r => r.CreationTime)
                .ToList()
                .FirstOrDefault();
            startMin = firstRecord?.CreationTime?.ToLocalTime().Date ?? DateTime.MinValue;
        }
        else
        {
            startMin = DateTime.MinValue;
        }

        startMax = End ?? DateTime.Today;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private string GetHtmlDateString(DateTime date)
    {
        // HTML date inputs expect min and max as four-digit year, two-digit month and two-digit
        // day joined by hyphens, which this format produces for both pickers.
        return date.ToString("yyyy-MM-dd", IAppCulture.PcCulture);
    }

    /// <summary>
    /// Renders a top bar with search, order select and the two date pickers, then a second row with
    /// the optional select toggle and Compare button plus the popover menu. Below that comes either
    /// an empty message or a virtualized table, followed by the compare modal while it is active.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "topBarContainer p-3 py-0 " + CssClass);
        __builder.AddAttribute(2, "b-imdh3n2iz1");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "d-flex flex-row gap-2");
        __builder.AddAttribute(5, "b-imdh3n2iz1");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "colContainer");
        __builder.AddAttribute(8, "b-imdh3n2iz1");
        __builder.OpenElement(9, "label");
        __builder.AddAttribute(10, "for", "searchInListInput");
        __builder.AddAttribute(11, "class", "text-muted small col-auto col-form-label ms-1 px-0");
        __builder.AddAttribute(12, "b-imdh3n2iz1");
        __builder.AddContent(13, (string?)(R["Search"]));
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n            ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "input-group");
        __builder.AddAttribute(17, "b-imdh3n2iz1");
        __builder.OpenElement(18, "input");
        __builder.AddAttribute(19, "type", "text");
        __builder.AddAttribute(20, "class", "form-control");
        __builder.AddAttribute(21, "id", "searchInListInput");
        __builder.AddAttribute(22, "value", BindConverter.FormatValue(Search));
        // The binder writes each keystroke into Search, whose setter reloads the list.
        __builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, __value => Search = __value, Search));
        __builder.SetUpdatesAttributeName("value");
        __builder.AddAttribute(24, "b-imdh3n2iz1");
        __builder.CloseElement();
        // A non-empty search shows a clear button that resets Search to an empty string; an empty
        // search shows a plain search icon instead.
        if (!string.IsNullOrEmpty(Search))
        {
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "type", "button");
            __builder.AddAttribute(27, "class", "btn btn-dark py-0");
            __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Search = string.Empty));
            __builder.AddAttribute(29, "b-imdh3n2iz1");
            __builder.AddMarkupContent(30, "<span class=\"material-icons d-flex\" b-imdh3n2iz1>clear</span>");
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(31, "<label class=\"input-group-text material-icons d-flex py-0\" for=\"searchInListInput\" b-imdh3n2iz1>search</label>");
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\r\n\r\n        ");
        __builder.OpenElement(33, "div");
        __builder.AddAttribute(34, "class", "colContainer ms-2");
        __builder.AddAttribute(35, "b-imdh3n2iz1");
        __builder.OpenElement(36, "label");
        __builder.AddAttribute(37, "for", "listDirection");
        __builder.AddAttribute(38, "class", "text-muted small ms-1 col-auto col-form-label px-0");
        __builder.AddAttribute(39, "b-imdh3n2iz1");
        __builder.AddContent(40, (string?)(R["Common_OrderBy"]));
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\r\n            ");
        __builder.OpenElement(42, "select");
        __builder.AddAttribute(43, "class", "form-select text-muted");
        __builder.AddAttribute(44, "id", "listDirection");
        __builder.AddAttribute(45, "title", (string?)R["Common_OrderBy"]);
        __builder.AddAttribute(46, "value", BindConverter.FormatValue(Order));
        // Changes go through the Order setter; only the two creation-date options are offered.
        __builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, __value => Order = __value, Order));
        __builder.SetUpdatesAttributeName("value");
        __builder.AddAttribute(48, "b-imdh3n2iz1");
        __builder.OpenElement(49, "option");
        __builder.AddAttribute(50, "value", ReportListOrder.CreationDateDescending);
        __builder.AddAttribute(51, "b-imdh3n2iz1");
        __builder.AddContent(52, (string?)(R["DateDescending"]));
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\r\n                ");
        __builder.OpenElement(54, "option");
        __builder.AddAttribute(55, "value", ReportListOrder.CreationDateAscending);
        __builder.AddAttribute(56, "b-imdh3n2iz1");
        __builder.AddContent(57, (string?)(R["DateAscending"]));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\r\n\r\n        ");
        __builder.OpenElement(59, "div");
        __builder.AddAttribute(60, "class", "colContainer");
        __builder.AddAttribute(61, "b-imdh3n2iz1");
        __builder.OpenElement(62, "label");
        __builder.AddAttribute(63, "for", "startInput");
        __builder.AddAttribute(64, "class", "small text-muted col-auto col-form-label ms-1  px-0");
        __builder.AddAttribute(65, "b-imdh3n2iz1");
        __builder.AddContent(66, (string?)(R["Common_DateFilterFirst"]));
        __builder.CloseElement();
        __builder.AddMarkupContent(67, "\r\n            ");
        __builder.OpenComponent<InputDate<DateTime?>>(68);
        __builder.AddAttribute(69, "Id", "startInput");
        __builder.AddAttribute(70, "Class", "form-control text-muted");
        // The picker limits come from startMin and startMax, which are recomputed whenever End
        // changes.
        __builder.AddAttribute(71, "Max", GetHtmlDateString(startMax));
        __builder.AddAttribute(72, "Min", GetHtmlDateString(startMin));
        __builder.AddAttribute(73, "Value", Start);
        // Goes through the Start setter, which ignores an out-of-range date, so the next render
        // shows the previous value again.
        __builder.AddAttribute(74, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, __value => Start = __value));
        __builder.AddAttribute(75, "ValueExpression", (Expression<Func<DateTime?>>)(() => Start));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(76, "\r\n\r\n        ");
        __builder.OpenElement(77, "div");
        __builder.AddAttribute(78, "class", "colContainer");
        __builder.AddAttribute(79, "b-imdh3n2iz1");
        __builder.OpenElement(80, "label");
        __builder.AddAttribute(81, "for", "endInput");
        __builder.AddAttribute(82, "class", "small text-muted col-auto col-form-label ms-1 px-0");
        __builder.AddAttribute(83, "b-imdh3n2iz1");
        __builder.AddContent(84, (string?)(R["Common_DateFilterLast"]));
        __builder.CloseElement();
        __builder.AddMarkupContent(85, "\r\n            ");
        __builder.OpenComponent<InputDate<DateTime?>>(86);
        __builder.AddAttribute(87, "Id", "endInput");
        __builder.AddAttribute(88, "Class", "form-control text-muted");
        __builder.AddAttribute(89, "Max", GetHtmlDateString(endMax));
        __builder.AddAttribute(90, "Min", GetHtmlDateString(endMin));
        __builder.AddAttribute(91, "Value", End);
        __builder.AddAttribute(92, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, __value => End = __value));
        __builder.AddAttribute(93, "ValueExpression", (Expression<Func<DateTime?>>)(() => End));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(94, "\r\n\r\n    ");
        __builder.AddMarkupContent(95, "<div class=\"d-flex justify-content-center gap-3\" b-imdh3n2iz1><div class=\"empty-placeholder\" b-imdh3n2iz1></div></div>\r\n\r\n    ");
        __builder.OpenElement(96, "div");
        __builder.AddAttribute(97, "class", "d-flex flex-row gap-2");
        __builder.AddAttribute(98, "b-imdh3n2iz1");
        // The select toggle and the Compare button are shown only when compare is available; the
        // menu below is always rendered.
        if (IsCompareAvailable)
        {
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "colContainer");
            __builder.AddAttribute(101, "b-imdh3n2iz1");
            __builder.AddMarkupContent(102, "<div class=\"empty-placeholder\" b-imdh3n2iz1></div>\r\n                ");
            __builder.OpenElement(103, "div");
            __builder.AddAttribute(104, "class", "d-flex place-items-center me-2");
            __builder.AddAttribute(105, "b-imdh3n2iz1");
            __builder.OpenComponent<InputToggle>(106);
            __builder.AddComponentParameter(107, "RemoveMarginEnd", true);
            __builder.AddComponentParameter(108, "TextStart", (string?)(R["Common_Select"]));
            __builder.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create(this, HandleSelectModeToggle));
            __builder.AddComponentParameter(110, "IsActive", isSelectMode);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(111, "div");
            __builder.AddAttribute(112, "class", "colContainer text-muted");
            __builder.AddAttribute(113, "b-imdh3n2iz1");
            __builder.AddMarkupContent(114, "<div class=\"empty-placeholder\" b-imdh3n2iz1></div>\r\n                ");
            __builder.OpenComponent<Button>(115);
            __builder.AddComponentParameter(116, "Color", ButtonColor.Light);
            __builder.AddComponentParameter(117, "class", "btn-sm");
            __builder.AddComponentParameter(118, "IsOutlined", true);
            __builder.AddComponentParameter(119, "Icon", "compare_arrows");
            __builder.AddComponentParameter(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompareAsync));
            // Disabled with fewer than 2 or more than 1500 records selected, or when any selected
            // record is a reference; a null IsReference counts as not a reference.
            __builder.AddComponentParameter(121, "IsDisabled", selectedRecords.Count < 2 || selectedRecords.Count > 1500 || selectedRecords.Any(r => r.IsReference.GetValueOrDefault()));
            __builder.AddAttribute(122, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(123, (string?)(R["Common_Compare"]));
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.OpenElement(124, "div");
        __builder.AddAttribute(125, "class", "colContainer");
        __builder.AddAttribute(126, "b-imdh3n2iz1");
        __builder.AddMarkupContent(127, "<div class=\"empty-placeholder\" b-imdh3n2iz1></div>\r\n            ");
        __builder.OpenElement(128, "div");
        __builder.AddAttribute(129, "class", "d-flex align-items-center position-relative");
        __builder.AddAttribute(130, "b-imdh3n2iz1");
        __builder.OpenElement(131, "span");
        __builder.AddAttribute(132, "class", "material-icons");
        // Opens or closes the popover menu through the captured reference, which is null only
        // before the first render.
        __builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            SettingsPopover?.ToggleActive();
        }));
        __builder.AddAttribute(134, "b-imdh3n2iz1");
        __builder.AddMarkupContent(135, "\r\n                    more_vert\r\n                ");
        __builder.CloseElement();
        __builder.AddMarkupContent(136, "\r\n                ");
        __builder.OpenComponent<Popover>(137);
        __builder.AddAttribute(138, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(139, "ul");
            __builder2.AddAttribute(140, "class", "dropdown-menu show");
            __builder2.AddAttribute(141, "b-imdh3n2iz1");
            __builder2.OpenComponent<PopoverListItem>(142);
            __builder2.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create(this, ImportManyAsync));
            __builder2.AddComponentParameter(144, "Icon", "import");
            __builder2.AddComponentParameter(145, "Title", (string?)R["Common_Import"]);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(146, "\r\n                        ");
            __builder2.AddMarkupContent(147, "<li b-imdh3n2iz1><hr class=\"dropdown-divider\" b-imdh3n2iz1></li>\r\n                        ");
            __builder2.OpenComponent<PopoverListItem>(148);
            __builder2.AddComponentParameter(149, "OnClick", EventCallback.Factory.Create(this, ToggleSelection));
            __builder2.AddComponentParameter(150, "Icon", "edit_note");
            // The label switches between the stop and start texts according to the current select
            // mode.
            __builder2.AddComponentParameter(151, "IsCloseOnClickDisabled", !isSelectMode);
            __builder2.AddComponentParameter(152, "IsActive", isSelectMode);
            __builder2.AddComponentParameter(153, "Title", (string?)(R[isSelectMode
                ? "Button_Stop_Selecting"
                : "Button_Select_Record"]));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(154, "\r\n                        ");
            __builder2.OpenComponent<PopoverListItem>(155);
            __builder2.AddComponentParameter(156, "OnClick", EventCallback.Factory.Create(this, ToggleSelectAll));
            __builder2.AddComponentParameter(157, "Icon", "checklist");
            __builder2.AddComponentParameter(158, "IsCloseOnClickDisabled", true);
            __builder2.AddComponentParameter(159, "Title", (string?)(R["Button_Select_All"]));
            __builder2.AddComponentParameter(160, "IsDisabled", !isSelectMode);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(161, "\r\n                        ");
            __builder2.AddMarkupContent(162, "<li b-imdh3n2iz1><hr class=\"dropdown-divider\" b-imdh3n2iz1></li>\r\n                        ");
            __builder2.OpenComponent<PopoverListItem>(163);
            __builder2.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create(this, CompareAsync));
            __builder2.AddComponentParameter(165, "Icon", "compare_arrows");
            __builder2.AddComponentParameter(166, "Title", (string?)R["Common_Compare"]);
            __builder2.AddComponentParameter(167, "IsDisabled", selectedRecords.Count < 2 || selectedRecords.Count > 1500 || selectedRecords.Any(r => r.IsReference.GetValueOrDefault()));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(168, "\r\n                        ");
            __builder2.OpenComponent<PopoverListItem>(169);
            __builder2.AddComponentParameter(170, "OnClick", EventCallback.Factory.Create(this, DeleteManyAsync));
            __builder2.AddComponentParameter(171, "Icon", "delete");
            __builder2.AddComponentParameter(172, "Title", (string?)R["Button_Delete"]);
            // Delete and Export are enabled only in select mode with at least one record selected.
            __builder2.AddComponentParameter(173, "IsDisabled", !isSelectMode || selectedRecords.Count == 0);
            __builder2.AddComponentParameter(174, "IsVerifyNeeded", true);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(175, "\r\n                        ");
            __builder2.OpenComponent<PopoverListItem>(176);
            __builder2.AddComponentParameter(177, "OnClick", EventCallback.Factory.Create(this, ExportManyAsync));
            __builder2.AddComponentParameter(178, "Icon", "export");
            __builder2.AddComponentParameter(179, "Title", (string?)R["Button_Export"]);
            __builder2.AddComponentParameter(180, "IsDisabled", !isSelectMode || selectedRecords.Count == 0);
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.AddComponentReferenceCapture(181, __value =>
        {
            SettingsPopover = (Popover)__value;
        });
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The table, and so the Virtualize list, exists only while the last query found records;
        // otherwise a message chosen by IsOnlyReference is shown.
        if (currentCount == 0)
        {
            __builder.OpenElement(182, "div");
            __builder.AddAttribute(183, "class", "d-flex flex-column h-100 justify-content-center");
            __builder.AddAttribute(184, "b-imdh3n2iz1");
            __builder.OpenElement(185, "div");
            __builder.AddAttribute(186, "class", "mx-auto");
            __builder.AddAttribute(187, "b-imdh3n2iz1");
            if (IsOnlyReference)
            {
                __builder.AddContent(188, (string?)(R["Report_NoReferences"]));
            }
            else
            {
                __builder.AddContent(189, (string?)(R["Report_NoItems"]));
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<ScrollControl>(190);
            __builder.AddComponentParameter(191, "CssClass", "ps-3 pe-1 py-0 mt-2 mb-3");
            __builder.AddComponentParameter(192, "UseCustomScrollbar", true);
            __builder.AddAttribute(193, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(194, "table");
                __builder2.AddAttribute(195, "class", "table table-hover text-start px-3 graphPageContainer");
                __builder2.AddAttribute(196, "b-imdh3n2iz1");
                __builder2.OpenElement(197, "thead");
                __builder2.AddAttribute(198, "class", "small");
                __builder2.AddAttribute(199, "b-imdh3n2iz1");
                __builder2.OpenElement(200, "tr");
                __builder2.AddAttribute(201, "b-imdh3n2iz1");
                // In select mode an empty header cell is added ahead of the other columns.
                if (isSelectMode)
                {
                    __builder2.AddMarkupContent(202, "<th scope=\"col\" b-imdh3n2iz1></th>");
                }
                // Tool-check mode shows tool, machine, holder, diameter, overhang, time and date
                // columns; otherwise the columns show component, operation, batch, tool name,
                // duration, preview, time and date.
                if (IsToolCheckModeActive)
                {
                    __builder2.OpenElement(203, "th");
                    __builder2.AddAttribute(204, "scope", "col");
                    __builder2.AddAttribute(205, "b-imdh3n2iz1");
                    __builder2.AddContent(206, (string?)(R["Common_Tool"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(207, "\r\n                        ");
                    __builder2.OpenElement(208, "th");
                    __builder2.AddAttribute(209, "scope", "col");
                    __builder2.AddAttribute(210, "b-imdh3n2iz1");
                    __builder2.AddContent(211, (string?)(R["Common_Machine"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(212, "\r\n                        ");
                    __builder2.OpenElement(213, "th");
                    __builder2.AddAttribute(214, "scope", "col");
                    __builder2.AddAttribute(215, "b-imdh3n2iz1");
                    __builder2.AddContent(216, (string?)(R["Common_ToolHolder"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(217, "\r\n                        ");
                    __builder2.OpenElement(218, "th");
                    __builder2.AddAttribute(219, "scope", "col");
                    __builder2.AddAttribute(220, "b-imdh3n2iz1");
                    __builder2.AddContent(221, (string?)(R["Common_Diameter"]));
                    __builder2.AddContent(222, " (");
                    __builder2.AddContent(223, (string?)(unitString));
                    __builder2.AddContent(224, ")");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(225, "\r\n                        ");
                    __builder2.OpenElement(226, "th");
                    __builder2.AddAttribute(227, "scope", "col");
                    __builder2.AddAttribute(228, "b-imdh3n2iz1");
                    __builder2.AddContent(229, (string?)(R["Common_Overhang"]));
                    __builder2.AddContent(230, " (");
                    __builder2.AddContent(231, (string?)(unitString));
                    __builder2.AddContent(232, ")");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(233, "\r\n                        ");
                    __builder2.OpenElement(234, "th");
                    __builder2.AddAttribute(235, "scope", "col");
                    __builder2.AddAttribute(236, "class", "text-center");
                    __builder2.AddAttribute(237, "b-imdh3n2iz1");
                    __builder2.AddContent(238, (string?)(R["Time"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(239, "\r\n                        ");
                    __builder2.OpenElement(240, "th");
                    __builder2.AddAttribute(241, "scope", "col");
                    __builder2.AddAttribute(242, "class", "text-center");
                    __builder2.AddAttribute(243, "b-imdh3n2iz1");
                    __builder2.AddContent(244, (string?)(R["Common_Date"]));
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(245, "th");
                    __builder2.AddAttribute(246, "scope", "col");
                    __builder2.AddAttribute(247, "b-imdh3n2iz1");
                    __builder2.AddContent(248, (string?)(R["Metadata_ComponentId"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(249, "\r\n                        ");
                    __builder2.OpenElement(250, "th");
                    __builder2.AddAttribute(251, "scope", "col");
                    __builder2.AddAttribute(252, "b-imdh3n2iz1");
                    __builder2.AddContent(253, (string?)(R["Metadata_ComponentName"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(254, "\r\n                        ");
                    __builder2.OpenElement(255, "th");
                    __builder2.AddAttribute(256, "scope", "col");
                    __builder2.AddAttribute(257, "b-imdh3n2iz1");
                    __builder2.AddContent(258, (string?)(R["Metadata_OperationIdLabel"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(259, "\r\n                        ");
                    __builder2.OpenElement(260, "th");
                    __builder2.AddAttribute(261, "scope", "col");
                    __builder2.AddAttribute(262, "b-imdh3n2iz1");
                    __builder2.AddContent(263, (string?)(R["Metadata_BatchNo"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(264, "\r\n                        ");
                    __builder2.OpenElement(265, "th");
                    __builder2.AddAttribute(266, "scope", "col");
                    __builder2.AddAttribute(267, "class");
                    __builder2.AddAttribute(268, "b-imdh3n2iz1");
                    __builder2.AddContent(269, (string?)(R["TooName"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(270, "\r\n                        ");
                    __builder2.OpenElement(271, "th");
                    __builder2.AddAttribute(272, "scope", "col");
                    __builder2.AddAttribute(273, "class", "text-center");
                    __builder2.AddAttribute(274, "b-imdh3n2iz1");
                    __builder2.AddContent(275, (string?)(R["Metadata_Duration"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(276, "\r\n                        ");
                    __builder2.OpenElement(277, "th");
                    __builder2.AddAttribute(278, "scope", "col");
                    __builder2.AddAttribute(279, "class", "text-center");
                    __builder2.AddAttribute(280, "b-imdh3n2iz1");
                    __builder2.AddContent(281, (string?)(R["Common_Preview"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(282, "\r\n                        ");
                    __builder2.OpenElement(283, "th");
                    __builder2.AddAttribute(284, "scope", "col");
                    __builder2.AddAttribute(285, "class", "text-center");
                    __builder2.AddAttribute(286, "b-imdh3n2iz1");
                    __builder2.AddContent(287, (string?)(R["Time"]));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(288, "\r\n                        ");
                    __builder2.OpenElement(289, "th");
                    __builder2.AddAttribute(290, "scope", "col");
                    __builder2.AddAttribute(291, "class", "text-center");
                    __builder2.AddAttribute(292, "b-imdh3n2iz1");
                    __builder2.AddContent(293, (string?)(R["Common_Date"]));
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(294, "\r\n            ");
                __builder2.OpenElement(295, "tbody");
                __builder2.AddAttribute(296, "b-imdh3n2iz1");
                __builder2.OpenComponent<Virtualize<RecordingIndex>>(297);
                // Virtualize calls LoadRecordsAsync for each visible window and again after
                // RefreshDataAsync.
                __builder2.AddAttribute(298, "ItemsProvider", new ItemsProviderDelegate<RecordingIndex>(LoadRecordsAsync));
                __builder2.AddAttribute(299, "ChildContent", (RenderFragment<RecordingIndex>)(record => __builder3 =>
                {
                    __builder3.OpenComponent<ReportListElement>(300);
                    __builder3.AddComponentParameter(301, "Record", record);
                    // The row reports the clicked record with its shift and ctrl state, and
                    // OnItemClicked turns these into a selection change.
                    __builder3.AddComponentParameter(302, "OnClick_Event", EventCallback.Factory.Create<(RecordingIndex recordingIndex, bool shiftPressed, bool ctrlPressed)>(this, OnItemClicked));
                    __builder3.AddComponentParameter(303, "IsEditModeActive", isSelectMode);
                    // Each row scans selectedRecords by Id to decide whether it is shown as
                    // selected.
                    __builder3.AddComponentParameter(304, "Selected", selectedRecords.Any(r => r.Id == record.Id));
                    __builder3.AddComponentParameter(305, "IsToolCheckModeActive", IsToolCheckModeActive);
                    __builder3.AddComponentParameter(306, "LengthUnit", lengthUnit);
                    __builder3.AddComponentParameter(307, "IsGroupedRecord", false);
                    // Keying by record Id lets each row component follow its record across
                    // refreshes and reordering.
                    __builder3.SetKey($"ungrouped-{record.Id}");
                    __builder3.CloseComponent();
                }));
                __builder2.AddComponentReferenceCapture(308, __value =>
                {
                    ReportVirtualList = (Virtualize<RecordingIndex>)__value;
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
        // Rendered only while IsReportCompareModalActive is true, and the viewer receives the
        // current path list on each render.
        if (IsReportCompareModalActive)
        {
            __builder.OpenComponent<Modal>(309);
            __builder.AddComponentParameter(310, "BackgroundClickEvent", EventCallback.Factory.Create(this, OnReportCompareModalExit));
            __builder.AddComponentParameter(311, "IsLightDismissEnabled", true);
            __builder.AddComponentParameter(312, "ModalSize", ModalSize.Fullscreen);
            __builder.AddComponentParameter(313, "CssClass", "fullscreenspacer");
            __builder.AddAttribute(314, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<ReportCompareViewer>(315);
                __builder2.AddComponentParameter(316, "FilePaths", cutFilesToCompare);
                __builder2.AddComponentParameter(317, "ExitEvent", EventCallback.Factory.Create(this, OnReportCompareModalExit));
                __builder2.CloseComponent();
            }));
            __builder.AddComponentReferenceCapture(318, __value =>
            {
                ReportCompareModal = (Modal)__value;
            });
            __builder.CloseComponent();
        }
    }
}
