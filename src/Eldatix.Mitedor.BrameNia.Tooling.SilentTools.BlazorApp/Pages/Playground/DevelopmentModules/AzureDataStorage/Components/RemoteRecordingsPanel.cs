/*
 * Lists recordings from Cosmos DB and downloads or deletes the ones the user clicks.
 * LoadRemoteAsync fetches the list and hands it to ConflictManagementService, which the table then
 * uses for its "exists locally" icon. No lifecycle method calls LoadRemoteAsync, so the list stays
 * empty until it runs from the refresh button, after a delete, or from a caller. Download first
 * checks for conflicts and passes any it finds to OnConflictsDetected instead of downloading.
 * _isBusy lets one download or delete run at a time and disables the buttons meanwhile.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common;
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
/// Remote Recordings Panel - Shows the recordings indexed in Cosmos DB and downloads or deletes the selected ones.
/// The remote counterpart of <see cref="LocalRecordingsPanel"/>.
/// </summary>
public class RemoteRecordingsPanel : ComponentBase
{
	/// <summary>
	/// Passed to ListAllAsync as the fetch limit. The header count shows only what was fetched.
	/// </summary>
	private const int RemoteFetchLimit = 200;

	[Inject]
	private IRecordingOrchestrator Orchestrator { get; set; } = default!;

	[Inject]
	private ICosmosDbService CosmosDbService { get; set; } = default!;

	[Inject]
	private ConflictManagementService ConflictManagementService { get; set; } = default!;

	[Inject]
	private INotificationService NotificationService { get; set; } = default!;

	[Inject]
	private IRecordDatabase RecordDatabase { get; set; } = default!;

	[Inject]
	private IStoragePathProvider StoragePathProvider { get; set; } = default!;

	/// <summary>
	/// Selection is kept by Id rather than by object, so it survives a reload that replaces
	/// RemoteRecordings.
	/// </summary>
	private readonly HashSet<string> _selectedRecordingIds = new();

	/// <summary>
	/// True from the start of a download or delete until its finally block. It guards both methods
	/// against re-entry and disables all three buttons. LoadRemoteAsync does not check it.
	/// </summary>
	private bool _isBusy;

	/// <summary>
	/// Shown in a banner only while _isBusy is true.
	/// </summary>
	private string _operationStatus = string.Empty;

	// Remote recordings
	public List<RemoteRecordingIndex> RemoteRecordings { get; set; } = [];

	/// <summary>
	/// Folder the downloaded .cut files are written to.
	/// </summary>
	public string OutputPath => StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "data");

	[Parameter]
	public EventCallback<List<ConflictItem>> OnConflictsDetected { get; set; }

	[Parameter]
	public EventCallback OnOperationCompleted { get; set; }

	/// <summary>
	/// Returns without change when the orchestrator is not configured. On failure the error is
	/// logged and notified, and the previous list stays. Callers need no try/catch.
	/// </summary>
	public async Task LoadRemoteAsync()
	{
		if (!Orchestrator.IsConfigured)
		{
			return;
		}

		try
		{
			await CosmosDbService.EnsureInitializedAsync();
			RemoteRecordings = await CosmosDbService.ListAllAsync(RemoteFetchLimit);
			// Keeps the conflict service's remote lookup in step with the list shown here.
			ConflictManagementService.UpdateRemoteLookUp(RemoteRecordings);
			await InvokeAsync(StateHasChanged);
		}
		catch (Exception ex)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, $"RemoteRecordingsPanel: Failed to load remote recordings: {ex}");
			}
			NotificationService.Notify(this, "Error", $"Failed to load remote recordings: {ex.Message}");
		}
	}

	/// <summary>
	/// Builds a new list on each read, in RemoteRecordings order. Ids that are no longer in the
	/// list are dropped.
	/// </summary>
	private List<RemoteRecordingIndex> SelectedRecordings => RemoteRecordings.Where(r => _selectedRecordingIds.Contains(r.Id)).ToList();

	private async Task DownloadSelectedAsync()
	{
		// Read once so that the checks, the status text and the batch call all use the same
		// snapshot.
		var selected = SelectedRecordings;
		if (_isBusy || selected.Count == 0)
		{
			return;
		}

		_isBusy = true;
		_operationStatus = "Checking for conflicts...";
		// Renders the busy banner before the first await, so it is visible during the conflict
		// check.
		await InvokeAsync(StateHasChanged);

		try
		{
			// A CutId that does not parse, or that parses to Guid.Empty, is left out of the
			// conflict check. Example: CutId "abc" becomes Guid.Empty and is filtered, but that
			// recording is still downloaded.
			var cutIds = selected.Select(r => Guid.TryParse(r.CutId, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList();
			var conflicts = await ConflictManagementService.DetectDownloadConflicts(cutIds);
			if (conflicts.Any())
			{
				await OnConflictsDetected.InvokeAsync(conflicts);
				// Nothing is downloaded and the selection is kept. The finally block still clears
				// the busy state.
				return;
			}

			_operationStatus = $"Downloading {selected.Count} recording(s)...";
			await InvokeAsync(StateHasChanged);
			var result = await Orchestrator.BatchDownloadAsync(selected, OutputPath, RecordDatabase);
			NotificationService.Notify(this, "Success", $"Downloaded {result.SuccessCount} recording(s) successfully");

			// The selection is cleared only on success. An exception leaves it for a retry.
			_selectedRecordingIds.Clear();
			await OnOperationCompleted.InvokeAsync();
		}
		catch (Exception ex)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, $"RemoteRecordingsPanel: Download failed: {ex}");
			}
			NotificationService.Notify(this, "Error", $"Download failed: {ex.Message}");
		}
		finally
		{
			_isBusy = false;
			_operationStatus = string.Empty;
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Unlike download, this runs no conflict check. It reloads the list afterwards so deleted
	/// entries disappear.
	/// </summary>
	private async Task DeleteSelectedAsync()
	{
		var selected = SelectedRecordings;
		if (_isBusy || selected.Count == 0)
		{
			return;
		}

		_isBusy = true;
		_operationStatus = $"Deleting {selected.Count} recording(s)...";
		await InvokeAsync(StateHasChanged);

		try
		{
			var result = await Orchestrator.BatchDeleteAsync(selected);
			NotificationService.Notify(this, "Success", $"Deleted {result.SuccessCount} recording(s)");
			_selectedRecordingIds.Clear();
			// LoadRemoteAsync catches its own errors, so a failed reload does not turn a completed
			// delete into "Delete failed".
			await LoadRemoteAsync();
			await OnOperationCompleted.InvokeAsync();
		}
		catch (Exception ex)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, $"RemoteRecordingsPanel: Delete failed: {ex}");
			}
			NotificationService.Notify(this, "Error", $"Delete failed: {ex.Message}");
		}
		finally
		{
			_isBusy = false;
			_operationStatus = string.Empty;
			await InvokeAsync(StateHasChanged);
		}
	}

	private void HandleToggleSelection(RemoteRecordingIndex record)
	{
		// Remove returns false when the id was not selected, so one click adds it and the next
		// removes it.
		if (!_selectedRecordingIds.Remove(record.Id))
		{
			_selectedRecordingIds.Add(record.Id);
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "card shadow-sm h-100");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "card-header d-flex justify-content-between align-items-center");
		builder.AddMarkupContent(4, "<span>Remote Recordings</span>");
		builder.OpenElement(5, "div");
		builder.OpenElement(6, "button");
		builder.AddAttribute(7, "class", "btn btn-sm btn-outline-primary me-2");
		builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRemoteAsync));
		builder.AddAttribute(9, "disabled", _isBusy);
		builder.AddAttribute(10, "title", "Refresh");
		builder.AddMarkupContent(11, "<span class=\"material-icons\" style=\"font-size: 18px;\">refresh</span>");
		builder.CloseElement();
		builder.OpenElement(12, "small");
		builder.AddContent(13, RemoteRecordings.Count);
		builder.AddContent(14, " item(s)");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "card-body p-0 position-relative scrollable");
		builder.AddAttribute(17, "style", "max-height: 50vh;");
		if (_isBusy)
		{
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "text-center fw-semibold py-2");
			builder.AddContent(20, _operationStatus);
			builder.CloseElement();
		}
		builder.OpenElement(21, "table");
		builder.AddAttribute(22, "class", "table table-hover table-sm align-middle mb-0");
		builder.AddMarkupContent(23,
			"<thead class=\"table-light\"><tr>" +
			"<th scope=\"col\" style=\"width: 40px;\"></th>" +
			"<th scope=\"col\">Name</th>" +
			"<th scope=\"col\">Tool</th>" +
			"<th scope=\"col\" class=\"text-center\">Created</th>" +
			"</tr></thead>");
		builder.OpenElement(24, "tbody");
		if (RemoteRecordings.Count == 0)
		{
			builder.AddMarkupContent(25, "<tr><td colspan=\"4\" class=\"text-center text-muted py-4\">No remote recordings found.</td></tr>");
		}
		foreach (var record in RemoteRecordings)
		{
			// The local-existence icon appears only when CutId parses and the conflict service's
			// local lookup is initialized.
			var existsInLocal = Guid.TryParse(record.CutId, out var cutId) && ConflictManagementService.IsLocalInitialized && ConflictManagementService.ExistsInLocal(cutId);
			builder.OpenElement(26, "tr");
			// Keying rows by Id lets the diff follow each row across reloads and reordering, even
			// though sequence numbers 26-40 repeat each iteration.
			builder.SetKey(record.Id);
			builder.AddAttribute(27, "class", _selectedRecordingIds.Contains(record.Id) ? "table-active azure-selected" : string.Empty);
			// The foreach variable is fresh in each iteration, so each row's lambda captures its
			// own record.
			builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleToggleSelection(record)));
			builder.AddAttribute(29, "style", "cursor: pointer;");
			builder.OpenElement(30, "td");
			builder.AddAttribute(31, "class", "text-center");
			if (existsInLocal)
			{
				builder.AddMarkupContent(32, "<span class=\"material-icons text-primary\" style=\"font-size: 18px;\" title=\"Already exists locally\">download_done</span>");
			}
			builder.CloseElement();
			builder.OpenElement(33, "td");
			builder.AddAttribute(34, "class", "fw-semibold");
			// The Name column prefers the part number, then the name, then a placeholder.
			builder.AddContent(35, record.Process.PartNumber ?? record.Name ?? "Unnamed Recording");
			builder.CloseElement();
			builder.OpenElement(36, "td");
			builder.AddContent(37, record.ToolName);
			builder.CloseElement();
			builder.OpenElement(38, "td");
			builder.AddAttribute(39, "class", "text-center");
			builder.AddContent(40, record.CreationTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(41, "div");
		builder.AddAttribute(42, "class", "card-footer d-flex justify-content-center gap-2");
		builder.OpenElement(43, "button");
		builder.AddAttribute(44, "class", "btn btn-success");
		builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSelectedAsync));
		// Disabled when busy or when nothing is selected, which matches the early return in both
		// handlers.
		builder.AddAttribute(46, "disabled", _isBusy || _selectedRecordingIds.Count == 0);
		builder.AddMarkupContent(47, "<span class=\"material-icons align-middle me-1\">cloud_download</span>Download ");
		builder.AddContent(48, _selectedRecordingIds.Count > 0 ? $"({_selectedRecordingIds.Count})" : "");
		builder.CloseElement();
		builder.OpenElement(49, "button");
		builder.AddAttribute(50, "class", "btn btn-outline-danger");
		builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelectedAsync));
		builder.AddAttribute(52, "disabled", _isBusy || _selectedRecordingIds.Count == 0);
		builder.AddMarkupContent(53, "<span class=\"material-icons align-middle me-1\">delete</span>Delete");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}
}
