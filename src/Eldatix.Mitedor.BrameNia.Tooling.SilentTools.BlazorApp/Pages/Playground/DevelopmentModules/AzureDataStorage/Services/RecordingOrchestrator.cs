/*
 * Keeps recordings in step between local files, a remote document store and a blob container,
 * writing an audit entry for each single upload, download and delete. An upload validates and maps
 * a local index entry, pushes the file to a blob, fills in file and audit metadata, then upserts
 * the document, deleting the blob again if a step between those two fails. A download fetches the
 * blob to disk and, when the CutId parses as a GUID, upserts it into the caller's local database.
 * The batch methods call the single-item methods in list order, count successes and failures, and
 * write one summary audit entry at the end. EnsureInitializedAsync is meant to run before the
 * other operations and throws if either storage service reports it is unconfigured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Orchestrates recording synchronization between the local recording database and remote CosmosDB+Blob storage
/// </summary>
public class RecordingOrchestrator : IRecordingOrchestrator
{
    /// <summary>
    /// Document store for recording metadata: upserted on upload, deleted by id with the tool name
    /// as partition key, and used for listing and searching.
    /// </summary>
    private readonly ICosmosDbService _cosmosService;
    /// <summary>
    /// Blob store for the recording file bytes, addressed by the path that
    /// RecordingMapper.GetBlobPath builds.
    /// </summary>
    private readonly IAzureBlobStorageService _blobService;
    /// <summary>
    /// Supplies audit metadata for uploads and records one entry per operation, plus one summary
    /// entry per batch.
    /// </summary>
    private readonly IAuditService _auditService;

    /// <summary>
    /// Indicates whether all required services are configured
    /// </summary>
    public bool IsConfigured => _cosmosService.IsConfigured && _blobService.IsConfigured;

    /// <summary>
    /// Creates a new RecordingOrchestrator
    /// </summary>
    public RecordingOrchestrator(
        ICosmosDbService cosmosService,
        IAzureBlobStorageService blobService,
        IAuditService auditService)
    {
        // Null checks run here so that IsConfigured and every method can use the three services
        // without further checks.
        _cosmosService = cosmosService ?? throw new ArgumentNullException(nameof(cosmosService));
        _blobService = blobService ?? throw new ArgumentNullException(nameof(blobService));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    /// <summary>
    /// Initializes all underlying services
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // Checked before any initialization starts, so an unconfigured cosmos or blob service
        // starts nothing. The audit service is not part of IsConfigured.
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Services are not configured");
        }

        // The three initializations run concurrently. If one fails, awaiting WhenAll throws its
        // exception, and the others may already have finished.
        await Task.WhenAll(
            _cosmosService.EnsureInitializedAsync(cancellationToken),
            _blobService.EnsureContainerAsync(cancellationToken),
            _auditService.EnsureInitializedAsync(cancellationToken)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads a recording to Azure (file + metadata)
    /// </summary>
    public async Task<RemoteRecordingIndex> UploadRecordingAsync(
        RecordingIndex recordingIndex,
        CancellationToken cancellationToken = default)
    {
        // Validate parameters first, before any other operations
        ArgumentNullException.ThrowIfNull(recordingIndex);

        // Check if file exists
        if (!File.Exists(recordingIndex.Path))
        {
            // This check, the type check and the mapping below all run before startTime, so these
            // failures throw without writing any audit entry.
            throw new FileNotFoundException($"File not found: {recordingIndex.Path}");
        }

        // Validate file is a valid CutFile
        if (!RecordingMapper.IsValidCutFile(recordingIndex.Path))
        {
            // Validation happens before anything remote is touched, so a rejected file never
            // reaches the blob or the document store.
            throw new InvalidOperationException(
                $"Invalid file type. Only .cut files are supported. File: {recordingIndex.Path}");
        }

        // Convert to remote format
        RemoteRecordingIndex recording;
        // Only InvalidOperationException from the mapper is rewrapped with an upload-specific
        // message. Any other exception type propagates unchanged and is not logged here.
        try
        {
            recording = RecordingMapper.ToRecording(recordingIndex);
        }
        catch (InvalidOperationException ex)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, $"Failed to map RecordingIndex to Recording: {ex.Message}");
            throw new InvalidOperationException(
                $"Cannot upload recording: {ex.Message}", ex);
        }

        // Generate blob path
        var fileName = Path.GetFileName(recordingIndex.Path);
        // The blob path depends only on the tool name and the bare file name. Two files with the
        // same name under one tool therefore map to the same blob.
        var blobPath = RecordingMapper.GetBlobPath(recording.ToolName, fileName);

        // Track operation start time for audit
        var startTime = DateTime.UtcNow;
        // Non-null only while a blob exists that no stored document yet references. The catch
        // block deletes the blob exactly in that window.
        string? uploadedBlobPath = null; // For rollback scenario

        try
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, $"Uploading file to blob: {blobPath}");
            // If the upload itself throws, uploadedBlobPath is still null, so the catch block
            // attempts no delete.
            await _blobService.UploadAsync(recordingIndex.Path, blobPath, true, cancellationToken)
                .ConfigureAwait(false);
            // From here on, a failure in the file metadata, audit metadata or upsert steps makes
            // the catch block delete this blob.
            uploadedBlobPath = blobPath;

            // Update file metadata
            var fileInfo = new FileInfo(recordingIndex.Path);
            // File metadata is filled in only after a successful blob upload. FileSizeBytes is
            // read from the local file, and UploadedAt is taken after the transfer finished.
            recording.FileMetadata = new FileMetadata
            {
                FileName = fileName,
                BlobPath = blobPath,
                BlobUrl = blobPath ?? "",
                FileSizeBytes = fileInfo.Length,
                ContentType = "application/octet-stream",
                UploadedAt = DateTime.UtcNow
            };

            // Add audit metadata
            recording.Audit = await _auditService.GetAuditMetadataAsync("Manual Upload", cancellationToken)
                .ConfigureAwait(false);

            // Use Upsert in case recording already exists
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, $"Upserting recording to Cosmos DB: {recording.Id}");
            // The document the store returns from the upsert, not the locally built one, is what
            // this method hands back.
            var upsertedRecording = await _cosmosService.UpsertAsync(recording, cancellationToken)
                .ConfigureAwait(false);
            // Cleared right after the upsert, so a failure in the success audit below leaves both
            // blob and document in place while still reporting the upload as failed.
            uploadedBlobPath = null; // Record now references the blob; keep it

            // Reached only once both the blob and the document are written.
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, $"Successfully uploaded recording: {recording.Name}");

            // Log audit event
            var duration = DateTime.UtcNow - startTime;
            // Duration is truncated to whole milliseconds: 1234.9 ms is recorded as 1234. If this
            // call throws, the catch below writes a failure entry for the same upload.
            await _auditService.LogOperationAsync(
                operationType: "Upload",
                targetType: "Recording",
                targetId: recording.CutId,
                targetName: recording.Name,
                success: true,
                durationMs: (long)duration.TotalMilliseconds,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            // Returns the upserted document, including the FileMetadata and Audit set above, when
            // the store echoes them back.
            return upsertedRecording;
        }
        catch (Exception ex)
        {
            // Log failed audit event
            var duration = DateTime.UtcNow - startTime;
            // The failure is audited before the rollback runs, with the message of the exception
            // that ended the try block.
            await _auditService.LogOperationAsync(
                operationType: "Upload",
                targetType: "Recording",
                targetId: recording.CutId,
                targetName: recording.Name,
                success: false,
                errorMessage: ex.Message,
                durationMs: (long)duration.TotalMilliseconds,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            // Rollback - Delete uploaded blob if a later step failed
            if (uploadedBlobPath != null)
            {
                // A failed rollback is only logged, so the caller still receives the original
                // failure and not the delete error.
                try
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                        Log.Write(LogLevel.Warning, $"Rolling back: Deleting blob {uploadedBlobPath}");
                    // Uses the same cancellation token as the failed operation.
                    await _blobService.DeleteAsync(uploadedBlobPath, cancellationToken).ConfigureAwait(false);
                    if (Log.CheckLogLevel(LogLevel.Debug))
                        Log.Write(LogLevel.Debug, "Rollback successful: Blob deleted");
                }
                catch (Exception rollbackEx)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, $"Rollback failed: {rollbackEx.Message}");
                }
            }

            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, $"Failed to upload recording {recording.Name}: {ex.Message}");
            // Every failure in this block is wrapped in InvalidOperationException with the
            // original exception as InnerException. Callers therefore see one exception type from
            // upload.
            throw new InvalidOperationException($"Failed to upload recording: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Downloads a recording from Azure to local storage
    /// </summary>
    public async Task DownloadRecordingAsync(
        RemoteRecordingIndex recording,
        string destinationPath,
        IRecordDatabase recordDatabase,
        bool overwrite = false,
        bool generatePreview = true,
        CancellationToken cancellationToken = default)
    {
        // Both null checks and the BlobPath check come before startTime, so these rejections are
        // not audited.
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(recordDatabase);

        // The ?. operator also covers a null FileMetadata: with no metadata or no blob path,
        // nothing is downloaded.
        if (recording.FileMetadata?.BlobPath == null)
        {
            throw new InvalidOperationException($"Recording {recording.Name} has no associated file");
        }

        // Track operation start time for audit
        var startTime = DateTime.UtcNow;

        // The file is written to destinationPath before the local database is touched. A database
        // failure therefore leaves the downloaded file on disk while the download is audited as
        // failed.
        try
        {
            // Download file from blob
            await _blobService.DownloadAsync(
                recording.FileMetadata.BlobPath,
                destinationPath,
                overwrite,
                cancellationToken
            ).ConfigureAwait(false);

            // Logged right after the file transfer, even if the database step later fails.
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, $"Downloaded recording {recording.Name} to {destinationPath}");

            // Validate CutId with TryParse
            // CutId should contain the LocalRecordingId from the RemoteRecordingIndex
            if (!Guid.TryParse(recording.CutId, out var localRecordingId))
            {
                // Reached for a null CutId or one that is not a GUID, for example "abc". The file
                // stays downloaded, the database upsert is skipped, and the operation is still
                // audited as a success.
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, $"Invalid CutId format: {recording.CutId}. Skipping database upsert.");
            }
            else
            {
                // Upsert into local database using the existing RecordingId from remote
                // Map remote metadata to local RecordingIndex
                await recordDatabase.UpsertFromRemoteAsync(
                    localRecordingId,
                    destinationPath,
                    index => RecordingMapper.PopulateFromRemote(index, recording),
                    generatePreview
                ).ConfigureAwait(false);

                // The lambda passed above captures the remote recording, so PopulateFromRemote can
                // copy its metadata onto the local index that the database supplies.
                if (Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, $"Upserted recording {recording.Name} to local database");
            }

            // Log audit event
            var duration = DateTime.UtcNow - startTime;
            // Written only after the file step and, when the CutId is valid, the database step
            // both succeeded.
            await _auditService.LogOperationAsync(
                operationType: "Download",
                targetType: "Recording",
                targetId: recording.CutId,
                targetName: recording.Name,
                success: true,
                durationMs: (long)duration.TotalMilliseconds,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Log failed audit event
            var duration = DateTime.UtcNow - startTime;
            // Failure audit for any error after startTime, including the transfer, the database
            // upsert or the success audit call itself.
            await _auditService.LogOperationAsync(
                operationType: "Download",
                targetType: "Recording",
                targetId: recording.CutId,
                targetName: recording.Name,
                success: false,
                errorMessage: ex.Message,
                durationMs: (long)duration.TotalMilliseconds,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, $"Failed to download recording {recording.Name}: {ex.Message}");
            // Rethrows the original exception unchanged, unlike UploadRecordingAsync, which wraps
            // its failures.
            throw;
        }
    }

    /// <summary>
    /// Deletes a recording from Azure (both database and blob)
    /// </summary>
    public async Task<bool> DeleteRecordingAsync(
        RemoteRecordingIndex recording,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);

        // Both flags stay false if the document delete throws. blobDeleted is only reported in the
        // debug log.
        bool dbDeleted = false;
        bool blobDeleted = false;

        // Track operation start time for audit
        var startTime = DateTime.UtcNow;

        // The document is deleted first. If that throws, the blob is left untouched. If it returns
        // false, the blob is still deleted whenever a blob path is present.
        try
        {
            // Delete from Cosmos DB (using tool name as partition key)
            dbDeleted = await _cosmosService.DeleteAsync(
                recording.Id, 
                recording.ToolName,
                cancellationToken
            ).ConfigureAwait(false);

            // Delete blob file
            if (recording.FileMetadata?.BlobPath != null)
            {
                await _blobService.DeleteAsync(recording.FileMetadata.BlobPath, cancellationToken)
                    .ConfigureAwait(false);
                // Set only after DeleteAsync returns without throwing, since the blob service's
                // result is not inspected.
                blobDeleted = true;
            }

            // For example, "DB: False, Blob: True" means no document was removed but the blob
            // delete call completed.
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, $"Deleted recording {recording.Name} (DB: {dbDeleted}, Blob: {blobDeleted})");

            // Log audit event
            var duration = DateTime.UtcNow - startTime;
            await _auditService.LogOperationAsync(
                operationType: "Delete",
                targetType: "Recording",
                targetId: recording.CutId,
                targetName: recording.Name,
                success: true,
                durationMs: (long)duration.TotalMilliseconds,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            // Only the document result is returned, so a false here can coexist with a deleted
            // blob. BatchDeleteAsync counts a false as "Not found".
            return dbDeleted;
        }
        catch (Exception ex)
        {
            // Log failed audit event
            var duration = DateTime.UtcNow - startTime;
            await _auditService.LogOperationAsync(
                operationType: "Delete",
                targetType: "Recording",
                targetId: recording.CutId,
                targetName: recording.Name,
                success: false,
                errorMessage: ex.Message,
                durationMs: (long)duration.TotalMilliseconds,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, $"Failed to delete recording {recording.Name}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Batch uploads multiple recordings
    /// </summary>
    public async Task<BatchOperationResult> BatchUploadAsync(
        IEnumerable<RecordingIndex> recordings,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The input is enumerated exactly once. Count and indexing then use this fixed list, so
        // progress totals stay stable.
        var result = new BatchOperationResult();
        var recordingsList = recordings.ToList();
        var total = recordingsList.Count;

        // Generate a batch operation ID for grouping related audit logs
        var batchOperationId = Guid.NewGuid().ToString();
        // The batch duration spans every item, including the audit entry each UploadRecordingAsync
        // call writes for itself.
        var startTime = DateTime.UtcNow;

        for (int i = 0; i < recordingsList.Count; i++)
        {
            var recording = recordingsList[i];
            var current = i + 1;

            try
            {
                // Reported before each attempt with a 1-based position: three items report 1/3,
                // 2/3, 3/3. The label falls back from PartNumber to the file name, then to an
                // empty name.
                progress?.Report((current, total, recording.PartNumber ?? Path.GetFileName(recording.Path ?? string.Empty)));

                // Each item runs sequentially and writes its own Upload audit entry, separate from
                // the summary written after the loop.
                var uploaded = await UploadRecordingAsync(recording, cancellationToken)
                    .ConfigureAwait(false);

                result.SuccessCount++;
                // Records the returned document's name, or its Id when the name is null.
                result.SuccessItems.Add(uploaded.Name ?? uploaded.Id);
            }
            catch (Exception ex)
            {
                // Every exception is caught here, including one caused by cancellation, so the
                // loop moves on to the next item instead of stopping.
                result.FailureCount++;
                var errorMsg = $"{recording.Name ?? Path.GetFileName(recording.Path)}: {ex.Message}";
                result.ErrorMessages.Add(errorMsg);

                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, $"Batch upload failed for item {current}/{total}: {errorMsg}");
            }
        }

        if (Log.CheckLogLevel(LogLevel.Debug))
            Log.Write(LogLevel.Debug, $"Batch upload completed: {result.SuccessCount} succeeded, {result.FailureCount} failed");

        // Log batch operation summary
        var duration = DateTime.UtcNow - startTime;
        // One summary entry per batch. For three items with one failure, success is false and the
        // message is "1 items failed". An empty batch logs success with itemCount 0.
        await _auditService.LogOperationAsync(
            operationType: "BatchUpload",
            targetType: "Recording",
            success: result.FailureCount == 0,
            errorMessage: result.FailureCount > 0 ? $"{result.FailureCount} items failed" : null,
            durationMs: (long)duration.TotalMilliseconds,
            itemCount: total,
            isBatchSummary: true,
            batchOperationId: batchOperationId,
            cancellationToken: cancellationToken
        ).ConfigureAwait(false);

        // The counts always add up to the number of items in the input list.
        return result;
    }

    /// <summary>
    /// Batch downloads multiple recordings
    /// </summary>
    public async Task<BatchOperationResult> BatchDownloadAsync(
        IEnumerable<RemoteRecordingIndex> recordings,
        string destinationFolder,
        IRecordDatabase recordDatabase,
        bool overwrite = false,
        bool generatePreview = true,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before the folder is created and before any item runs, so a null database fails
        // the whole batch with no audit entry.
        ArgumentNullException.ThrowIfNull(recordDatabase);

        var result = new BatchOperationResult();
        var recordingsList = recordings.ToList();
        var total = recordingsList.Count;

        // Generate a batch operation ID for grouping related audit logs
        var batchOperationId = Guid.NewGuid().ToString();
        var startTime = DateTime.UtcNow;

        // Ensure destination folder exists
        Directory.CreateDirectory(destinationFolder);

        // Directory.CreateDirectory above runs once. It does nothing if the folder already exists,
        // and if it throws, no item is tried and no summary is written.
        for (int i = 0; i < recordingsList.Count; i++)
        {
            var recording = recordingsList[i];
            var current = i + 1;

            try
            {
                // The progress label falls back from the recording's name to its Id.
                progress?.Report((current, total, recording.Name ?? recording.Id));

                // FileName is needed to build the local path. This throw is counted as an item
                // failure, but since DownloadRecordingAsync is never reached, no per-item audit
                // entry is written.
                if (recording.FileMetadata?.FileName == null)
                {
                    throw new InvalidOperationException("Recording has no file metadata");
                }

                // All files land flat in one folder: Path.Combine("out", "a.cut") gives "out", the
                // separator, then "a.cut". Two recordings with the same file name target the same
                // path.
                var destinationPath = Path.Combine(destinationFolder, recording.FileMetadata.FileName);

                // The overwrite and generatePreview flags pass unchanged to every item, along with
                // the shared database.
                await DownloadRecordingAsync(
                    recording,
                    destinationPath,
                    recordDatabase,
                    overwrite,
                    generatePreview,
                    cancellationToken
                ).ConfigureAwait(false);

                // Counted as a success even when the CutId was not a GUID and the database step
                // was skipped.
                result.SuccessCount++;
                result.SuccessItems.Add(recording.Name ?? recording.Id);
            }
            catch (Exception ex)
            {
                // Catches every exception, including those from cancellation, so one failing item
                // never stops the remaining downloads.
                result.FailureCount++;
                var errorMsg = $"{recording.Name ?? recording.Id}: {ex.Message}";
                result.ErrorMessages.Add(errorMsg);

                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, $"Batch download failed for item {current}/{total}: {errorMsg}");
            }
        }

        if (Log.CheckLogLevel(LogLevel.Debug))
            Log.Write(LogLevel.Debug, $"Batch download completed: {result.SuccessCount} succeeded, {result.FailureCount} failed");

        // Log batch operation summary
        var duration = DateTime.UtcNow - startTime;
        // Same summary shape as BatchUploadAsync, with operation type BatchDownload and the same
        // batch id scheme.
        await _auditService.LogOperationAsync(
            operationType: "BatchDownload",
            targetType: "Recording",
            success: result.FailureCount == 0,
            errorMessage: result.FailureCount > 0 ? $"{result.FailureCount} items failed" : null,
            durationMs: (long)duration.TotalMilliseconds,
            itemCount: total,
            isBatchSummary: true,
            batchOperationId: batchOperationId,
            cancellationToken: cancellationToken
        ).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Batch deletes multiple recordings
    /// </summary>
    public async Task<BatchOperationResult> BatchDeleteAsync(
        IEnumerable<RemoteRecordingIndex> recordings,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The list is materialized once, so total matches the items actually processed.
        var result = new BatchOperationResult();
        var recordingsList = recordings.ToList();
        var total = recordingsList.Count;

        // Generate a batch operation ID for grouping related audit logs
        var batchOperationId = Guid.NewGuid().ToString();
        var startTime = DateTime.UtcNow;

        for (int i = 0; i < recordingsList.Count; i++)
        {
            var recording = recordingsList[i];
            var current = i + 1;

            try
            {
                // Position and label are reported before each delete attempt.
                progress?.Report((current, total, recording.Name ?? recording.Id));

                // Each call writes its own Delete audit entry before the outcome is classified
                // here.
                var deleted = await DeleteRecordingAsync(recording, cancellationToken)
                    .ConfigureAwait(false);

                // A false from the document store becomes a failure labelled "Not found", even
                // though the blob may already be deleted.
                if (deleted)
                {
                    result.SuccessCount++;
                    result.SuccessItems.Add(recording.Name ?? recording.Id);
                }
                else
                {
                    result.FailureCount++;
                    result.ErrorMessages.Add($"{recording.Name ?? recording.Id}: Not found");
                }
            }
            catch (Exception ex)
            {
                // Thrown errors count as failures too, and the loop continues with the next item.
                result.FailureCount++;
                var errorMsg = $"{recording.Name ?? recording.Id}: {ex.Message}";
                result.ErrorMessages.Add(errorMsg);

                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, $"Batch delete failed for item {current}/{total}: {errorMsg}");
            }
        }

        if (Log.CheckLogLevel(LogLevel.Debug))
            Log.Write(LogLevel.Debug, $"Batch delete completed: {result.SuccessCount} succeeded, {result.FailureCount} failed");

        // Log batch operation summary
        var duration = DateTime.UtcNow - startTime;
        // FailureCount here includes both "Not found" results and thrown errors.
        await _auditService.LogOperationAsync(
            operationType: "BatchDelete",
            targetType: "Recording",
            success: result.FailureCount == 0,
            errorMessage: result.FailureCount > 0 ? $"{result.FailureCount} items failed" : null,
            durationMs: (long)duration.TotalMilliseconds,
            itemCount: total,
            isBatchSummary: true,
            batchOperationId: batchOperationId,
            cancellationToken: cancellationToken
        ).ConfigureAwait(false);

        // The result lists successes by name or Id and failures by message, in input order.
        return result;
    }

    /// <summary>
    /// Lists all recordings from remote storage
    /// </summary>
    public async Task<List<RemoteRecordingIndex>> ListAllRecordingsAsync(
        int maxItemCount = 100,
        CancellationToken cancellationToken = default)
    {
        // Passes straight through to the document store with no audit entry. The limit's meaning
        // is defined by the store.
        return await _cosmosService.ListAllAsync(maxItemCount, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Searches recordings with filters
    /// </summary>
    public async Task<List<RemoteRecordingIndex>> SearchRecordingsAsync(
        string? toolName = null,
        string? machineName = null,
        bool? isReference = null,
        string? nameContains = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        List<string>? tags = null,
        CancellationToken cancellationToken = default)
    {
        // Null filters are forwarded as null. How they are combined is decided entirely by the
        // document store, and no audit entry is written.
        return await _cosmosService.SearchAsync(
            toolName,
            machineName,
            isReference,
            nameContains,
            startDate,
            endDate,
            tags,
            cancellationToken
        ).ConfigureAwait(false);
    }
}
