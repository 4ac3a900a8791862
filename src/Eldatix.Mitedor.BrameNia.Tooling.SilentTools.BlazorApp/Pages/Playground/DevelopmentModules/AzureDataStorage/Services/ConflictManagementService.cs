using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Service for managing and resolving conflicts between local and remote data during sync operations
/// </summary>
public class ConflictManagementService
{
    private readonly object _remoteLock = new object();
    private readonly object _localLock = new object();

    private Dictionary<Guid, RemoteRecordingIndex> _remoteLookup = new();
    private Dictionary<Guid, RecordingIndex> _localLookup = new();
    private bool _remoteInitialized;
    private bool _localInitialized;

    /// <summary>
    /// Checks if the remote lookup dictionary has been initialized
    /// </summary>
    public bool IsRemoteInitialized
    {
        get
        {
            lock (_remoteLock)
            {
                return _remoteInitialized;
            }
        }
    }

    /// <summary>
    /// Checks if the local lookup dictionary has been initialized
    /// </summary>
    public bool IsLocalInitialized
    {
        get
        {
            lock (_localLock)
            {
                return _localInitialized;
            }
        }
    }

    /// <summary>
    /// Updates the local lookup dictionary
    /// </summary>
    /// <param name="localRecordings">List of local recording indices</param>
    public void UpdateLocalLookUp(List<RecordingIndex> localRecordings)
    {
        if (localRecordings == null) return;

        var newLookup = new Dictionary<Guid, RecordingIndex>();
        foreach (var recording in localRecordings.Where(r => r.CutId.HasValue))
        {
            newLookup[recording.CutId.Value] = recording;
        }

        lock (_localLock)
        {
            _localLookup = newLookup;
            _localInitialized = true;
        }
    }

    /// <summary>
    /// Updates the remote lookup dictionary
    /// </summary>
    /// <param name="remoteRecordings">List of remote recording indices</param>
    public void UpdateRemoteLookUp(List<RemoteRecordingIndex> remoteRecordings)
    {
        if (remoteRecordings == null) return;

        var newLookup = new Dictionary<Guid, RemoteRecordingIndex>();
        foreach (var recording in remoteRecordings)
        {
            if (System.Guid.TryParse(recording.CutId, out var cutId))
            {
                newLookup[cutId] = recording;
            }
        }

        lock (_remoteLock)
        {
            _remoteLookup = newLookup;
            _remoteInitialized = true;
        }
    }

    /// <summary>
    /// Checks if a cut ID exists in the remote lookup
    /// </summary>
    /// <param name="cutId">Cut ID to check</param>
    /// <returns>True if exists in remote</returns>
    public bool ExistsInRemote(Guid cutId)
    {
        lock (_remoteLock)
        {
            return _remoteLookup.ContainsKey(cutId);
        }
    }

    /// <summary>
    /// Checks if a cut ID exists in the local lookup
    /// </summary>
    /// <param name="cutId">Cut ID to check</param>
    /// <returns>True if exists locally</returns>
    public bool ExistsInLocal(Guid cutId)
    {
        lock (_localLock)
        {
            return _localLookup.ContainsKey(cutId);
        }
    }

    /// <summary>
    /// Detects conflicts for upload operations (items to be uploaded that already exist remotely)
    /// </summary>
    /// <param name="cutIdsToUpload">List of cut IDs to be uploaded</param>
    /// <returns>List of conflict items</returns>
    public Task<List<ConflictItem>> DetectUploadConflicts(List<Guid> cutIdsToUpload)
    {
        var conflicts = new List<ConflictItem>();

        lock (_remoteLock)
        lock (_localLock)
        {
            foreach (var cutId in cutIdsToUpload)
            {
                if (_remoteLookup.TryGetValue(cutId, out var remoteRecording) &&
                    _localLookup.TryGetValue(cutId, out var localRecording))
                {
                    conflicts.Add(new ConflictItem
                    {
                        CutId = cutId,
                        LocalRecording = localRecording,
                        RemoteRecording = remoteRecording,
                        Resolution = ConflictResolution.Pending
                    });
                }
            }
        }

        return Task.FromResult(conflicts);
    }

    /// <summary>
    /// Detects conflicts for download operations (items to be downloaded that already exist locally)
    /// </summary>
    /// <param name="cutIdsToDownload">List of cut IDs to be downloaded</param>
    /// <returns>List of conflict items</returns>
    public Task<List<ConflictItem>> DetectDownloadConflicts(List<Guid> cutIdsToDownload)
    {
        var conflicts = new List<ConflictItem>();

        lock (_remoteLock)
        {
            lock (_localLock)
            {
                foreach (var cutId in cutIdsToDownload)
                {
                    if (_localLookup.TryGetValue(cutId, out var localRecording) &&
                        _remoteLookup.TryGetValue(cutId, out var remoteRecording))
                    {
                        conflicts.Add(new ConflictItem
                        {
                            CutId = cutId,
                            LocalRecording = localRecording,
                            RemoteRecording = remoteRecording,
                            Resolution = ConflictResolution.Pending
                        });
                    }
                }
            }
        }

        return Task.FromResult(conflicts);
    }
}
