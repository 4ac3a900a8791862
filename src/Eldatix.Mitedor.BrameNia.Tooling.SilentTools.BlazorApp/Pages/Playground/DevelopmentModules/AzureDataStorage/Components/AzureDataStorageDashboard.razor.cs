using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Components;

/// <summary>
///     Code-behind for AzureDataStorageDashboard
///     Contains all C# logic and state management for the Azure Data Storage Manager dashboard
/// </summary>
public partial class AzureDataStorageDashboard : IDisposable
{
	#region Fields

	/// <summary>
	///     Flag to track if remote data has been initialized
	/// </summary>
	private bool _isInitialized;

	/// <summary>
	///     Visibility flag for the audit log modal
	/// </summary>
	private bool _showAuditLogModal;

	/// <summary>
	///     Visibility flag for the conflict summary modal
	/// </summary>
	private bool _showConflictSummaryModal;

	/// <summary>
	///     Visibility flag for the conflict resolution modal
	/// </summary>
	private bool _showConflictResolutionModal;

	/// <summary>
	///     Tracks whether the current conflict operation is an upload (local -> remote) or download (remote -> local)
	/// </summary>
	private bool _isUploadOperation;

	/// <summary>
	///     Index of the currently displayed conflict in the resolution modal
	/// </summary>
	private int _currentConflictIndex;

	/// <summary>
	///     The currently displayed conflict being resolved
	/// </summary>
	private ConflictItem? _currentConflict;

	/// <summary>
	///     Flag indicating whether to apply "Apply to All" decision to remaining conflicts
	/// </summary>
	private bool _applyToAllConflicts;

	/// <summary>
	///     The resolution to apply to all remaining conflicts when _applyToAllConflicts is true
	/// </summary>
	private ConflictResolution? _applyToAllResolution;

	/// <summary>
	///     Flag indicating if audit logs are being loaded from the backend
	/// </summary>
	private bool _isLoadingAuditLogs;

	/// <summary>
	///     List of conflicts detected during upload or download operations
	/// </summary>
	private readonly List<ConflictItem> _conflicts = [];

	/// <summary>
	///     List of loaded audit log entries for display
	/// </summary>
	private readonly List<AuditLog> _auditLogs = [];

	/// <summary>
	///     Flag indicating if overwrite operations are currently being processed
	/// </summary>
	private bool _isProcessingOverwrites;

	/// <summary>
	///     Current progress of overwrite operations (number processed so far)
	/// </summary>
	private int _overwriteProgress;

	/// <summary>
	///     Total number of entries to process during overwrite operations
	/// </summary>
	private int _overwriteTotal;

	/// <summary>
	///     Current status message being displayed during overwrite operations
	/// </summary>
	private string _overwriteStatus = string.Empty;

	/// <summary>
	///     Reference to the conflict summary modal component
	/// </summary>
	private Modal? _conflictSummaryModal;

	/// <summary>
	///     Reference to the conflict resolution modal component
	/// </summary>
	private Modal? _conflictResolutionModal;

	/// <summary>
	///     Reference to the audit log modal component
	/// </summary>
	private Modal? _auditLogModal;

	/// <summary>
	///     Reference to the local recordings panel component
	/// </summary>
	private LocalRecordingsPanel? _localPanel;

	/// <summary>
	///     Reference to the remote recordings panel component
	/// </summary>
	private RemoteRecordingsPanel? _remotePanel;

	#endregion

	#region Inject

	/// <summary>
	///     Provides access to Azure Authentication
	/// </summary>
	[Inject]
	private AzureAuthenticationService AuthService { get; set; } = null!;

	/// <summary>
	///     Provides access to the recording orchestration operations
	/// </summary>
	[Inject]
	private IRecordingOrchestrator Orchestrator { get; set; } = null!;

	/// <summary>
	///     Provides access to Azure Cosmos DB backend for audit log queries
	/// </summary>
	[Inject]
	private IAuditLogCosmosService AuditLogService { get; set; } = null!;

	/// <summary>
	///     Provides access to the recording database
	/// </summary>
	[Inject]
	private Eldatix.Mitedor.BrameNia.ClientBackend.Recording.IRecordDatabase RecordDatabase { get; set; } = null!;

	/// <summary>
	///     Provides access to the notification service for displaying alerts
	/// </summary>
	[Inject]
	private INotificationService NotificationService { get; set; } = null!;

	#endregion

	#region Init

	/// <summary>
	///     Component initialization
	/// </summary>
	protected override void OnInitialized()
	{
		AuthService.OnAuthenticationStateChanged += OnAuthStateChanged;
	}

	/// <summary>
	///     Handles component initialization after first render
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await base.OnAfterRenderAsync(firstRender);

		if (firstRender && !_isInitialized)
		{
			_isInitialized = true;
			await EnsureRemoteDataLoadedAsync();
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	///     Ensures both remote and local data are loaded when the dashboard initializes.
	///     Loads remote data first so the conflict management service has complete remote context,
	///     then loads local data to enable proper conflict detection and resolution.
	/// </summary>
	/// <returns><see cref="Task" />.</returns>
	private async Task EnsureRemoteDataLoadedAsync()
	{
		if (_remotePanel != null && _localPanel != null)
		{
			// Load remote first to establish complete remote context in ConflictManagementService
			// This ensures conflicts can be properly detected when local is loaded
			await _remotePanel.LoadRemoteAsync();

			// Then load local to enable conflict detection
			await _localPanel.LoadLocalAsync();

			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, "Dashboard: Initialized panels - remote loaded first, then local. ConflictManagementService lookup ready.");
			}
		}
	}

	/// <summary>
	///     Handles authentication state changes
	/// </summary>
	private void OnAuthStateChanged()
	{
		InvokeAsync(StateHasChanged);
	}

	#endregion

	#region Audit Log

	/// <summary>
	///     Handles requests to load and display the audit log modal
	/// </summary>
	private async Task LoadAuditLogsAsync()
	{
		// Check authentication
		if (!AuthService.IsAuthenticated)
		{
			NotificationService.Notify(
				this,
				"Authentication Required",
				"Please sign in to view audit logs.");
			return;
		}

		_showAuditLogModal = true;
		await InvokeAsync(StateHasChanged);

		// Trigger initial load with empty filters
		await HandleLoadAuditLogsAsync(new AuditLogFilters());
	}

	/// <summary>
	///     Handles the modal close event for the audit log modal
	/// </summary>
	private void OnAuditLogModalClose()
	{
		_showAuditLogModal = false;
		_auditLogs.Clear();
		StateHasChanged();
	}

	/// <summary>
	///     Queries audit logs from Azure Cosmos DB with the specified filters
	/// </summary>
	/// <param name="filters">Filter criteria including user, operation type, target, and date range.</param>
	private async Task HandleLoadAuditLogsAsync(AuditLogFilters filters)
	{
		_isLoadingAuditLogs = true;
		await InvokeAsync(StateHasChanged);

		try
		{
			List<AuditLog> logs = await AuditLogService.QueryAsync(
				filters.User,
				filters.OperationType,
				filters.Target,
				filters.StartDate,
				filters.EndDate,
				200).ConfigureAwait(false);

			_auditLogs.Clear();
			_auditLogs.AddRange(logs.OrderByDescending(log => log.Timestamp));

			if (Log.CheckLogLevel(LogLevel.Debug))
				Log.Write(LogLevel.Debug, $"Loaded {_auditLogs.Count} audit log entries");
		}
		catch (Exception ex)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
				Log.Write(LogLevel.Error, $"Failed to load audit logs: {ex}");

			await InvokeAsync(() => NotificationService.Notify(
				this,
				"Error",
				"Failed to load audit logs: " + ex.Message));
		}
		finally
		{
			_isLoadingAuditLogs = false;
			await InvokeAsync(StateHasChanged);
		}
	}

	#endregion

	#region Conflict Resolution

	/// <summary>
	///     Handles exit from the conflict summary modal by hiding it
	/// </summary>
	private void OnConflictSummaryModalExit()
	{
		_showConflictSummaryModal = false;
		StateHasChanged();
	}

	/// <summary>
	///     Handles proceed button from conflict summary - starts resolution process
	/// </summary>
	private void OnConflictSummaryProceed()
	{
		_showConflictSummaryModal = false;
		_showConflictResolutionModal = true;
		_currentConflictIndex = 0;
		_currentConflict = _conflicts.FirstOrDefault();
		StateHasChanged();
	}

	/// <summary>
	///     Handles cancel button from conflict summary - clears conflicts
	/// </summary>
	private void OnConflictSummaryCancel()
	{
		_showConflictSummaryModal = false;
		_conflicts.Clear();
		NotificationService.Notify(this, "Cancelled", "Operation cancelled by user.");
		StateHasChanged();
	}

	/// <summary>
	///     Processes conflict resolution decisions from the resolution modal.
	///     Handles individual conflicts and "Apply to All" logic.
	/// </summary>
	/// <param name="decision">The user's resolution decision including Apply to All flag</param>
	/// <returns>Task representing async operation</returns>
	private async Task HandleConflictResolutionAsync(ConflictResolutionDecision decision)
	{
		if (_currentConflict == null) return;

		// Apply decision to current conflict
		_currentConflict.Resolution = decision.Decision;

		// Check if Apply to All was selected (for individual conflicts)
		if (decision.ApplyToAll)
		{
			_applyToAllConflicts = true;
			_applyToAllResolution = decision.Decision;

			// Apply this decision to all remaining unprocessed conflicts
			for (var i = _currentConflictIndex + 1; i < _conflicts.Count; i++)
			{
				_conflicts[i].Resolution = decision.Decision;
			}

			// Close the resolution modal and proceed to final processing
			_showConflictResolutionModal = false;
			await ProcessConflictResolutionsAsync();
		}
		else
		{
			// Move to next conflict (don't apply to others)
			_currentConflictIndex++;

			if (_currentConflictIndex < _conflicts.Count)
			{
				_currentConflict = _conflicts[_currentConflictIndex];
				// Update current conflict and trigger UI refresh for next decision
				await InvokeAsync(StateHasChanged);
			}
			else
			{
				// All conflicts resolved, close modal and process with individual decisions
				_showConflictResolutionModal = false;
				await ProcessConflictResolutionsAsync();
			}
		}
	}

	/// <summary>
	///     Processes all conflict resolutions and performs overwrite operations.
	///     Called after all conflicts have been decided upon.
	///     Handles bidirectional overwrites: upload conflicts overwrite remote
	///     download conflicts overwrite local.
	/// </summary>
	/// <returns>Task representing async operation</returns>
	private async Task ProcessConflictResolutionsAsync()
	{
		var resolved = _conflicts.Count(c => c.Resolution != ConflictResolution.Cancel);
		var skipped = _conflicts.Count(c => c.Resolution == ConflictResolution.Skip);
		var overwritten = _conflicts.Count(c => c.Resolution == ConflictResolution.Overwrite);

		_isProcessingOverwrites = true;
		_overwriteProgress = 0;
		_overwriteTotal = overwritten;
		_overwriteStatus = "Processing overwrites...";
		await InvokeAsync(StateHasChanged);

		try
		{
			var overwriteConflicts = _conflicts.Where(c => c.Resolution == ConflictResolution.Overwrite).ToList();

			if (overwriteConflicts.Any())
			{
				if (_isUploadOperation)
				{
					// Upload conflicts: delete remote, then upload local
					await ProcessUploadOverwritesAsync(overwriteConflicts);
				}
				else
				{
					// Download conflicts: delete local, then download remote
					await ProcessDownloadOverwritesAsync(overwriteConflicts);
				}
			}

			NotificationService.Notify(
				this,
				"Conflicts Resolved",
				$"Resolved {resolved} conflicts: {overwritten} overwritten, {skipped} skipped");
		}
		catch (Exception ex)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
				Log.Write(LogLevel.Error, $"Failed to process conflict resolutions: {ex}");

			NotificationService.Notify(
				this,
				"Error",
				"Failed to process overwrites: " + ex.Message);
		}
		finally
		{
			_isProcessingOverwrites = false;
			_overwriteStatus = string.Empty;
			_overwriteProgress = 0;
			_overwriteTotal = 0;
			_conflicts.Clear();
			_currentConflict = null;
			_currentConflictIndex = 0;
			_applyToAllConflicts = false;
			_applyToAllResolution = null;
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	///     Processes overwrite operations for upload conflicts (local -> remote).
	///     First deletes the conflicting remote recordings, then uploads local recordings.
	/// </summary>
	/// <param name="conflicts">List of conflicts with Overwrite resolution for upload direction</param>
	/// <returns>Task representing async operation</returns>
	private async Task ProcessUploadOverwritesAsync(List<ConflictItem> conflicts)
	{
		if (Log.CheckLogLevel(LogLevel.Debug))
			Log.Write(LogLevel.Debug, $"Processing {conflicts.Count} upload overwrites");

		_overwriteStatus = "Deleting remote entries...";
		await InvokeAsync(StateHasChanged);

		// Step 1: Delete the conflicting remote recordings
		for (var i = 0; i < conflicts.Count; i++)
		{
			ConflictItem conflict = conflicts[i];
			_overwriteProgress = i + 1;
			_overwriteStatus = $"Deleting remote entry {i + 1}/{conflicts.Count}: {conflict.RemoteRecording?.Name ?? "Unknown"}";
			await InvokeAsync(StateHasChanged);

			if (conflict.RemoteRecording != null)
			{
				try
				{
					// Delete the remote recording
					await Orchestrator.DeleteRecordingAsync(conflict.RemoteRecording, CancellationToken.None);

					if (Log.CheckLogLevel(LogLevel.Debug))
						Log.Write(LogLevel.Debug, $"Deleted remote recording before overwrite: {conflict.RemoteRecording.Name}");
				}
				catch (Exception ex)
				{
					if (Log.CheckLogLevel(LogLevel.Error))
						Log.Write(LogLevel.Error, $"Failed to delete remote recording {conflict.RemoteRecording.Name}: {ex}");

					// Re-throw to stop the entire operation
					throw;
				}
			}
		}

		// Step 2: Upload local recordings
		var localRecordings = conflicts
			.Where(c => c.LocalRecording != null)
			.Select(c => c.LocalRecording!)
			.ToList();

		if (localRecordings.Any())
		{
			_overwriteProgress = 0;
			_overwriteStatus = "Uploading local recordings...";
			await InvokeAsync(StateHasChanged);

			var progressReporter = new Progress<(int Current, int Total, string CurrentItem)>(p =>
			{
				_overwriteProgress = p.Current;
				_overwriteTotal = p.Total;
				_overwriteStatus = $"Uploading {p.Current}/{p.Total}: {p.CurrentItem}";
				InvokeAsync(StateHasChanged);

				if (Log.CheckLogLevel(LogLevel.Trace))
					Log.Write(LogLevel.Trace, $"Upload overwrite progress: {p.Current}/{p.Total} - {p.CurrentItem}");
			});

			BatchOperationResult result = await Orchestrator.BatchUploadAsync(
				localRecordings,
				progressReporter,
				CancellationToken.None);

			if (Log.CheckLogLevel(LogLevel.Debug))
				Log.Write(LogLevel.Debug, $"Upload overwrite completed: {result.SuccessCount} succeeded, {result.FailureCount} failed");

			await HandleLocalOperationCompleted();

			// Refresh panels
			if (_localPanel != null) await _localPanel.LoadLocalAsync();
		}
	}

	/// <summary>
	///     Processes overwrite operations for download conflicts (remote -> local).
	///     First deletes the conflicting local recordings, then downloads remote recordings.
	/// </summary>
	/// <param name="conflicts">List of conflicts with Overwrite resolution for download direction</param>
	/// <returns>Task representing async operation</returns>
	private async Task ProcessDownloadOverwritesAsync(List<ConflictItem> conflicts)
	{
		if (Log.CheckLogLevel(LogLevel.Debug))
			Log.Write(LogLevel.Debug, $"Processing {conflicts.Count} download overwrites");

		_overwriteStatus = "Deleting local entries...";
		await InvokeAsync(StateHasChanged);

		// Step 1: Delete the conflicting local recordings
		for (var i = 0; i < conflicts.Count; i++)
		{
			ConflictItem conflict = conflicts[i];
			_overwriteProgress = i + 1;
			_overwriteStatus = $"Deleting local entry {i + 1}/{conflicts.Count}: {conflict.LocalRecording?.PartNumber ?? "Unknown"}";
			await InvokeAsync(StateHasChanged);

			if (conflict.LocalRecording != null)
			{
				// Only delete if CutId exists
				if (conflict.LocalRecording.CutId.HasValue)
				{
					try
					{
						RecordDatabase.DeleteRecordingIndex(conflict.LocalRecording);

						if (Log.CheckLogLevel(LogLevel.Debug))
							Log.Write(LogLevel.Debug, $"Deleted local recording before overwrite: {conflict.LocalRecording.PartNumber}");
					}
					catch (Exception ex)
					{
						if (Log.CheckLogLevel(LogLevel.Error))
							Log.Write(LogLevel.Error, $"Failed to delete local recording {conflict.LocalRecording.PartNumber}: {ex}");

						// Re-throw to stop the entire operation
						throw;
					}
				}
			}
		}

		// Step 2: Download remote recordings
		var remoteRecordings = conflicts
			.Where(c => c.RemoteRecording != null)
			.Select(c => c.RemoteRecording!)
			.ToList();

		if (remoteRecordings.Any() && _remotePanel != null)
		{
			var outputPath = _remotePanel.OutputPath; // Get from remote panel

			_overwriteProgress = 0;
			_overwriteStatus = "Downloading remote recordings...";
			await InvokeAsync(StateHasChanged);

			var progressReporter = new Progress<(int Current, int Total, string CurrentItem)>(p =>
			{
				_overwriteProgress = p.Current;
				_overwriteTotal = p.Total;
				_overwriteStatus = $"Downloading {p.Current}/{p.Total}: {p.CurrentItem}";
				InvokeAsync(StateHasChanged);

				if (Log.CheckLogLevel(LogLevel.Trace))
					Log.Write(LogLevel.Trace, $"Download overwrite progress: {p.Current}/{p.Total} - {p.CurrentItem}");
			});

			// Download remote to local
			BatchOperationResult result = await Orchestrator.BatchDownloadAsync(
				remoteRecordings,
				outputPath,
				RecordDatabase,
				true,
				true,
				progressReporter,
				CancellationToken.None);

			if (Log.CheckLogLevel(LogLevel.Debug))
				Log.Write(LogLevel.Debug, $"Download overwrite completed: {result.SuccessCount} succeeded, {result.FailureCount} failed");

			await HandleRemoteOperationCompleted();

			// Refresh panels
			if (_remotePanel != null) await _remotePanel.LoadRemoteAsync();
		}
	}

	/// <summary>
	///     Handles conflicts detected during upload operation (local -> remote)
	/// </summary>
	private async Task HandleUploadConflictsDetected(List<ConflictItem> conflicts)
	{
		_conflicts.Clear();
		_conflicts.AddRange(conflicts);
		_isUploadOperation = true;
		_showConflictSummaryModal = true;
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	///     Handles conflicts detected during download operation (remote -> local)
	/// </summary>
	private async Task HandleDownloadConflictsDetected(List<ConflictItem> conflicts)
	{
		_conflicts.Clear();
		_conflicts.AddRange(conflicts);
		_isUploadOperation = false;
		_showConflictSummaryModal = true;
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	///     Handles local operation completion by refreshing the remote panel
	/// </summary>
	private async Task HandleLocalOperationCompleted()
	{
		// Local operations (delete/download/upload) trigger remote refresh
		if (_remotePanel != null) await _remotePanel.LoadRemoteAsync();
	}

	/// <summary>
	///     Handles remote operation completion by refreshing the local panel
	/// </summary>
	private async Task HandleRemoteOperationCompleted()
	{
		// Remote operations (delete/download/upload) trigger local refresh
		if (_localPanel != null) await _localPanel.LoadLocalAsync();
	}

	#endregion

	#region Components

	/// <summary>
	///     Handles sign out from the dropdown menu
	/// </summary>
	private async Task HandleLogoutAsync()
	{
		await AuthService.LogoutAsync();
		await InvokeAsync(StateHasChanged);
	}

	#endregion

	#region Dispose

	/// <summary>
	///     Component cleanup
	/// </summary>
	public void Dispose()
	{
		AuthService.OnAuthenticationStateChanged -= OnAuthStateChanged;
	}

	#endregion
}
