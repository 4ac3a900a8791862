/*
 * A Blazor panel that lists the newest local recordings from the record database, lets the user
 * pick rows, and uploads the picked ones through the orchestrator. LoadLocalAsync fills
 * LocalRecordings and passes the same list to ConflictManagementService; until something calls it
 * (the Refresh button or a caller holding a reference), the table stays empty. Clicking a row
 * toggles its CutId in _selectedRecordingIds and hands that live set to the parent. The Upload
 * button runs UploadSelectedAsync, which first checks for conflicts and either hands them to the
 * parent or batch-uploads, then clears the selection and reloads. _isBusy, _operationStatus and
 * the two progress counters drive the spinner overlay and disable the buttons.
 */
using LiteDB;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Components;

/// <summary>
/// Local Recordings Panel - Shows local LiteDB recordings
/// REUSABLE: Contains all local recording logic and UI
/// </summary>
public class LocalRecordingsPanel : ComponentBase
{
	/// <summary>
	/// Caps the load at the 200 newest records by CreationTime, so older recordings are never
	/// listed or selectable here.
	/// </summary>
	private const int LocalFetchLimit = 200;

	// Service injection
	[Inject]
	private IRecordingOrchestrator Orchestrator { get; set; } = default!;

	[Inject]
	private ConflictManagementService ConflictManagementService { get; set; } = default!;

	[Inject]
	private INotificationService NotificationService { get; set; } = default!;

	[Inject]
	private IRecordDatabase RecordDatabase { get; set; } = default!;

	// Selection state - exposed via callback
	private readonly HashSet<Guid> _selectedRecordingIds = new();

	/// <summary>
	/// Set for the whole upload. It makes a second click return early, disables both buttons and
	/// makes BuildRenderTree draw the busy overlay.
	/// </summary>
	private bool _isBusy;

	// Operation status for spinner overlay
	private string _operationStatus = string.Empty;
	/// <summary>
	/// The progress bar appears only when _totalProgress is above zero. Both counters are reset to
	/// 0 in the upload's finally block.
	/// </summary>
	private int _currentProgress;
	private int _totalProgress;

	// Local recordings
	public List<RecordingIndex> LocalRecordings { get; set; } = [];

	/// <summary>
	/// The parent receives the component's own HashSet, not a copy, so later toggles and clears are
	/// visible through the reference it holds.
	/// </summary>
	[Parameter]
	public EventCallback<HashSet<Guid>> OnSelectionChanged { get; set; }

	[Parameter]
	public EventCallback<List<ConflictItem>> OnConflictsDetected { get; set; }

	[Parameter]
	public EventCallback OnOperationCompleted { get; set; }

	/// <summary>
	/// Optional callback to check if a recording exists in remote storage.
	/// </summary>
	[Parameter]
	public Func<Guid, bool> OnCheckExistsInRemote { get; set; } = _ => false;

	#region LifecycleEvents

	protected override void OnInitialized()
	{
		base.OnInitialized();
	}

	#endregion LifecycleEvents

	#region LoadingMethods

	/// <summary>
	/// If the query fails before Clear, the old list stays. If enumeration fails after Clear, the
	/// list is left empty or partial, and the error is shown as a notification instead of being
	/// thrown to the caller.
	/// </summary>
	public async Task LoadLocalAsync()
	{
		try
		{
			// Use RecordingIndex directly - no need to map to obsolete Recording class
			var localQuery = RecordDatabase.GetQuery()
				.OrderByDescending(r => r.CreationTime);

			// Use Limit(...).ToEnumerable() to avoid materializing the entire query result.
			LocalRecordings.Clear();
			// Limit is applied inside the LiteDB query before enumeration, so at most
			// LocalFetchLimit records are read.
			LocalRecordings.AddRange(localQuery.Limit(LocalFetchLimit).ToEnumerable());

			// Update ConflictManagementService local lookup for ExistsInLocal propagation
			ConflictManagementService.UpdateLocalLookUp(LocalRecordings);

			if (Log.CheckLogLevel(LogLevel.Trace))
			{
				Log.Write(LogLevel.Trace, $"LocalRecordingsPanel: Loaded {LocalRecordings.Count} local recordings");
			}
			// Goes through InvokeAsync because this method can run from a parent or after awaits,
			// not only from a UI event.
			await InvokeAsync(StateHasChanged);
		}
		catch (Exception ex)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, $"LocalRecordingsPanel: Failed to load local recordings: {ex}");
			}
			NotificationService.Notify(this, "Error", $"Failed to load local recordings: {ex.Message}");
		}
	}

	#endregion LoadingMethods

	#region UploadMethods

	/// <summary>
	/// Called from the Upload button. Exceptions from initialization, conflict detection, the batch
	/// upload or the parent callbacks all end in the catch block, and the finally block always
	/// clears the busy state.
	/// </summary>
	private async Task UploadSelectedAsync()
	{
		if (_isBusy)
		{
			return;
		}

		// Snapshot of the selected ids, so conflict detection and the counts see a fixed list even
		// if the set changes during the awaits.
		var selectedRecordings = _selectedRecordingIds.ToList();

		if (selectedRecordings.Count == 0)
		{
			NotificationService.Notify(this, "Warning", "Please select recordings to upload");
			return;
		}

		_isBusy = true;
		_operationStatus = "Initializing...";
		_currentProgress = 0;
		_totalProgress = selectedRecordings.Count;
		await InvokeAsync(StateHasChanged);

		try
		{
			// Ensure orchestrator is initialized
			await Orchestrator.EnsureInitializedAsync();

			// Step 1: Check for conflicts BEFORE uploading
			_operationStatus = "Checking for conflicts...";
			await InvokeAsync(StateHasChanged);

			var conflicts = await ConflictManagementService.DetectUploadConflicts(selectedRecordings);

			// When conflicts exist, nothing is uploaded and the selection is kept so the parent
			// can resolve them. Returning from inside try still runs the finally block, which also
			// zeroes the progress counters.
			if (conflicts is not null && conflicts.Any())
			{
				// Notify parent component with conflicts
				await OnConflictsDetected.InvokeAsync(conflicts);

				// Close spinner and exit - the parent component will show the conflict dialog
				_isBusy = false;
				_operationStatus = string.Empty;
				await InvokeAsync(StateHasChanged);
				return;
			}

			// Step 2: No conflicts, proceed with upload
			_operationStatus = $"Uploading {selectedRecordings.Count} recording(s)...";
			await InvokeAsync(StateHasChanged);

			// Progress<T> captures the current synchronization context when it is built and posts
			// each report there. For (3, 10, "a.rec") the status becomes "Uploading 3/10...
			// (a.rec)"; with an empty file name it is "Uploading 3/10...".
			var progress = new Progress<(int current, int total, string fileName)>(progress =>
			{
				_currentProgress = progress.current;
				_totalProgress = progress.total;
				_operationStatus = $"Uploading {progress.current}/{progress.total}...{(string.IsNullOrEmpty(progress.fileName) ? "" : $" ({progress.fileName})")}";
				InvokeAsync(StateHasChanged);
			});

			// Use new batch upload via Orchestrator
			// Filter local recordings to only selected ones and upload directly
			var recordingsToUpload = LocalRecordings
				.Where(r => r.CutId.HasValue && _selectedRecordingIds.Contains(r.CutId.Value))
				.ToList();
			// Only records still in LocalRecordings whose CutId is selected are sent. A selected
			// id whose record is no longer in the loaded list is silently skipped.
			var result = await Orchestrator.BatchUploadAsync(recordingsToUpload, progress);

			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, $"LocalRecordingsPanel: Uploaded {result.SuccessCount} recordings successfully");
			}
			// Only SuccessCount is reported, so a partial batch still shows a success notification
			// with the smaller count.
			NotificationService.Notify(this, "Success", $"Uploaded {result.SuccessCount} recording(s) successfully");

			_selectedRecordingIds.Clear();
			await OnOperationCompleted.InvokeAsync();

			// LoadLocalAsync catches its own errors, so a failed refresh shows its own
			// notification instead of "Upload failed".
			await LoadLocalAsync(); // Refresh local list
		}
		catch (Exception ex)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, $"LocalRecordingsPanel: Upload failed: {ex}");
			}
			NotificationService.Notify(this, "Error", $"Upload failed: {ex.Message}");
		}
		finally
		{
			_isBusy = false;
			_operationStatus = string.Empty;
			_currentProgress = 0;
			_totalProgress = 0;
			await InvokeAsync(StateHasChanged);
		}
	}

	#endregion UploadMethods

	#region SelectionMethods

	/// <summary>
	/// Rows without a CutId cannot be selected. For a row with id X, the first click adds X, the
	/// second removes it, and each click notifies the parent.
	/// </summary>
	private async Task HandleToggleSelection(RecordingIndex record)
	{
		if (!record.CutId.HasValue)
		{
			return;
		}

		var id = record.CutId.Value;
		if (_selectedRecordingIds.Contains(id))
		{
			_selectedRecordingIds.Remove(id);
		}
		else
		{
			_selectedRecordingIds.Add(id);
		}

		await OnSelectionChanged.InvokeAsync(_selectedRecordingIds);
	}

	/// <summary>
	/// Does not raise OnSelectionChanged, and calls StateHasChanged directly, so it must run on the
	/// renderer's context.
	/// </summary>
	public void ClearSelection()
	{
		_selectedRecordingIds.Clear();
		StateHasChanged();
	}

	private bool IsSelected(RecordingIndex record)
	{
		return record.CutId.HasValue && _selectedRecordingIds.Contains(record.CutId.Value);
	}

	#endregion SelectionMethods

	#region DisplayHelpers

	private static string GetRowClass(bool isSelected)
	{
		if (isSelected)
		{
			return "table-active azure-selected";
		}

		return string.Empty;
	}

	/// <summary>
	/// Whitespace-only part numbers count as missing, just like null ones.
	/// </summary>
	private static string GetDisplayName(RecordingIndex record)
	{
		if (!string.IsNullOrWhiteSpace(record.PartNumber))
		{
			return record.PartNumber;
		}

		return "Unnamed Recording";
	}

	private static string GetDurationDisplay(RecordingIndex record)
	{
		// The "hh" specifier shows only the hours part of the TimeSpan, from 0 to 23, without
		// days; a duration of 26:05:09 prints as "02:05:09".
		return record.Duration?.ToString(@"hh\:mm\:ss") ?? "N/A";
	}

	private static string GetCreatedDisplay(RecordingIndex record)
	{
		// Uses the invariant culture, so the text does not change with the user's locale.
		return record.CreationTime?.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "N/A";
	}

	#endregion DisplayHelpers

	#region Rendering

	/// <summary>
	/// The sequence numbers are fixed literals so Blazor's diff can match frames between renders;
	/// changing them changes how updates are applied. The helpers run inside regions, which lets
	/// their own numbering restart at 0.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "card shadow-sm h-100");

		// Header with refresh button and item count
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "card-header d-flex justify-content-between align-items-center");
		builder.AddMarkupContent(4, "<span>Local Recordings</span>");
		builder.OpenElement(5, "div");
		builder.OpenElement(6, "button");
		builder.AddAttribute(7, "class", "btn btn-sm btn-outline-primary me-2");
		builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLocalAsync));
		builder.AddAttribute(9, "disabled", _isBusy);
		builder.AddAttribute(10, "title", "Refresh");
		builder.AddMarkupContent(11, "<span class=\"material-icons\" style=\"font-size: 18px;\">refresh</span>");
		builder.CloseElement();
		builder.OpenElement(12, "small");
		builder.AddContent(13, LocalRecordings.Count);
		builder.AddContent(14, " item(s)");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(15, "<div class=\"card-body border-bottom pb-2\" style=\"min-height: 80px;\"></div>");

		// Recordings table with optional busy overlay
		builder.OpenElement(16, "div");
		builder.AddAttribute(17, "class", "card-body p-0 position-relative scrollable");
		builder.AddAttribute(18, "style", "max-height: 50vh;");
		// The overlay sits absolutely over the table inside this relatively positioned container
		// and exists only while busy.
		if (_isBusy)
		{
			builder.OpenRegion(19);
			RenderBusyOverlay(builder);
			builder.CloseRegion();
		}
		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class");
		builder.OpenElement(22, "table");
		builder.AddAttribute(23, "class", "table table-hover table-sm align-middle mb-0");
		builder.AddMarkupContent(24,
			"<thead class=\"table-light\"><tr>" +
			"<th scope=\"col\" style=\"width: 40px;\"></th>" +
			"<th scope=\"col\">Name</th>" +
			"<th scope=\"col\" class=\"text-center\">Duration</th>" +
			"<th scope=\"col\" class=\"text-center\">Created</th>" +
			"</tr></thead>");
		builder.OpenElement(25, "tbody");
		if (LocalRecordings.Count == 0)
		{
			builder.AddMarkupContent(26, "<tr><td colspan=\"4\" class=\"text-center text-muted py-4\">No local recordings found.</td></tr>");
		}
		else
		{
			// Every row shares region sequence 27 and has no key, so rows are matched by position
			// when the list changes.
			foreach (var record in LocalRecordings)
			{
				builder.OpenRegion(27);
				RenderRecordingRow(builder, record);
				builder.CloseRegion();
			}
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Data source footer
		builder.OpenElement(28, "div");
		builder.AddAttribute(29, "class", "card-footer text-muted small");
		builder.AddContent(30, "Data source: local ");
		builder.AddMarkupContent(31, "<code>data</code>");
		builder.AddContent(32, " folder.");
		builder.CloseElement();

		// Upload footer
		builder.OpenElement(33, "div");
		builder.AddAttribute(34, "class", "card-footer d-flex justify-content-center gap-2");
		builder.OpenElement(35, "button");
		builder.AddAttribute(36, "class", "btn btn-success");
		builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadSelectedAsync));
		// Mirrors the guards in UploadSelectedAsync: disabled while busy or when nothing is
		// selected.
		builder.AddAttribute(38, "disabled", _isBusy || _selectedRecordingIds.Count == 0);
		builder.AddMarkupContent(39, "<span class=\"material-icons align-middle me-1\">cloud_upload</span>\n\t\t\tUpload ");
		// Adds "(n)" to the label only when n is above zero.
		builder.AddContent(40, _selectedRecordingIds.Count > 0 ? $"({_selectedRecordingIds.Count})" : "");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	private void RenderBusyOverlay(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "position-absolute top-0 start-0 w-100 h-100 d-flex flex-column justify-content-center align-items-center bg-white bg-opacity-75");
		builder.AddAttribute(2, "style", "z-index: 1000;");
		builder.AddMarkupContent(3, "<div class=\"spinner-border text-primary mb-3\" role=\"status\" style=\"width: 3rem; height: 3rem;\"><span class=\"visually-hidden\">Loading...</span></div>");
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "text-center");
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "fw-semibold mb-2");
		builder.AddContent(8, _operationStatus);
		builder.CloseElement();
		if (_totalProgress > 0)
		{
			// Uses floating-point division, e.g. 3 of 8 gives 37.5. The invariant culture keeps
			// the decimal point in the CSS width ("37.5%").
			var percent = _currentProgress * 100d / _totalProgress;
			builder.OpenElement(9, "div");
			builder.AddAttribute(10, "class", "progress mt-2");
			builder.AddAttribute(11, "style", "width: 300px; height: 25px;");
			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "progress-bar progress-bar-striped progress-bar-animated");
			builder.AddAttribute(14, "role", "progressbar");
			builder.AddAttribute(15, "style", "width: " + percent.ToString(CultureInfo.InvariantCulture) + "%;");
			builder.AddAttribute(16, "aria-valuenow", _currentProgress);
			builder.AddAttribute(17, "aria-valuemin", "0");
			builder.AddAttribute(18, "aria-valuemax", _totalProgress);
			builder.AddContent(19, _currentProgress);
			builder.AddContent(20, " / ");
			builder.AddContent(21, _totalProgress);
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// The cloud cell has three states: cloud_done if the remote lookup has the id, cloud_sync
	/// while the remote data is not initialized, and empty when it is initialized but the id is
	/// absent or missing.
	/// </summary>
	private void RenderRecordingRow(RenderTreeBuilder builder, RecordingIndex record)
	{
		var isSelected = IsSelected(record);
		var existsInRemote = record.CutId.HasValue
			&& ConflictManagementService.IsRemoteInitialized
			&& ConflictManagementService.ExistsInRemote(record.CutId.Value);

		builder.OpenElement(0, "tr");
		builder.AddAttribute(1, "class", GetRowClass(isSelected));
		// The lambda captures this row's record, so a click toggles that record even after the
		// list is re-rendered.
		builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleToggleSelection(record)));
		builder.AddAttribute(3, "style", "cursor: pointer;");

		// Cloud status indicator
		builder.OpenElement(4, "td");
		builder.AddAttribute(5, "class", "text-center");
		if (existsInRemote)
		{
			builder.AddMarkupContent(6, "<span class=\"material-icons text-primary\" style=\"font-size: 18px;\" title=\"Already exists in cloud\">cloud_done</span>");
		}
		else if (!ConflictManagementService.IsRemoteInitialized)
		{
			builder.AddMarkupContent(7, "<span class=\"material-icons text-muted\" style=\"font-size: 18px;\" title=\"Checking cloud status...\">cloud_sync</span>");
		}
		builder.CloseElement();

		builder.OpenElement(8, "td");
		builder.AddAttribute(9, "class", "fw-semibold");
		builder.AddContent(10, GetDisplayName(record));
		builder.CloseElement();

		builder.OpenElement(11, "td");
		builder.AddAttribute(12, "class", "text-center");
		builder.AddContent(13, GetDurationDisplay(record));
		builder.CloseElement();

		builder.OpenElement(14, "td");
		builder.AddAttribute(15, "class", "text-center");
		builder.AddContent(16, GetCreatedDisplay(record));
		builder.CloseElement();

		builder.CloseElement();
	}

	#endregion Rendering
}
