using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Orchestrator service that coordinates uploads, downloads, and deletes across CosmosDB and Blob Storage.
/// </summary>
public interface IRecordingOrchestrator
{
    /// <summary>
    /// Gets whether the orchestrator is configured and ready for use.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Ensures all underlying services are initialized.
    /// </summary>
    Task EnsureInitializedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a recording: saves to blob storage and creates/updates CosmosDB metadata.
    /// </summary>
    /// <param name="recordingIndex">The recording to upload.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<RemoteRecordingIndex> UploadRecordingAsync(
        Eldatix.Mitedor.BrameNia.ClientBackend.Recording.RecordingIndex recordingIndex,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a recording: retrieves from blob storage.
    /// </summary>
    /// <param name="recording">The recording metadata (with storage path).</param>
    /// <param name="destinationPath">Local destination path.</param>
    /// <param name="recordDatabase">Record database for preview generation.</param>
    /// <param name="overwrite">Whether to overwrite if exists.</param>
    /// <param name="generatePreview">Whether to generate preview after download.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DownloadRecordingAsync(
        RemoteRecordingIndex recording,
        string destinationPath,
        Eldatix.Mitedor.BrameNia.ClientBackend.Recording.IRecordDatabase recordDatabase,
        bool overwrite = false,
        bool generatePreview = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a recording: removes from both CosmosDB and blob storage.
    /// </summary>
    /// <param name="recording">The recording to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<bool> DeleteRecordingAsync(
        RemoteRecordingIndex recording,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads multiple recordings in batch.
    /// </summary>
    /// <param name="recordings">Recordings to upload.</param>
    /// <param name="progress">Optional progress reporter (current, total, message).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<BatchOperationResult> BatchUploadAsync(
        IEnumerable<Eldatix.Mitedor.BrameNia.ClientBackend.Recording.RecordingIndex> recordings,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads multiple recordings in batch.
    /// </summary>
    /// <param name="recordings">Recordings to download.</param>
    /// <param name="destinationFolder">Destination folder.</param>
    /// <param name="recordDatabase">Record database for preview generation.</param>
    /// <param name="overwrite">Whether to overwrite existing files.</param>
    /// <param name="generatePreview">Whether to generate previews after download.</param>
    /// <param name="progress">Optional progress reporter (current, total, message).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<BatchOperationResult> BatchDownloadAsync(
        IEnumerable<RemoteRecordingIndex> recordings,
        string destinationFolder,
        Eldatix.Mitedor.BrameNia.ClientBackend.Recording.IRecordDatabase recordDatabase,
        bool overwrite = false,
        bool generatePreview = false,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes multiple recordings in batch.
    /// </summary>
    /// <param name="recordings">Recordings to delete.</param>
    /// <param name="progress">Optional progress reporter (current, total, message).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<BatchOperationResult> BatchDeleteAsync(
        IEnumerable<RemoteRecordingIndex> recordings,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists all recordings with pagination.
    /// </summary>
    Task<List<RemoteRecordingIndex>> ListAllRecordingsAsync(
        int maxItemCount = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches recordings with filters.
    /// </summary>
    Task<List<RemoteRecordingIndex>> SearchRecordingsAsync(
        string? toolName = null,
        string? machineName = null,
        bool? isReference = null,
        string? nameContains = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        List<string>? tags = null,
        CancellationToken cancellationToken = default);
}
