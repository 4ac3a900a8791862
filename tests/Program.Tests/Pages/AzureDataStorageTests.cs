/*
 * Checks ConflictManagementService. A cut counts as a download conflict only when both the local
 * and the remote lookups hold it, and upload and download detection can run at the same time on
 * one service.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

namespace Program.Tests.Pages;

public class AzureDataStorageTests
{
    [Fact]
    public async Task DownloadConflictsAreTheCutsThatAreAlsoLocal()
    {
        Guid both = Guid.NewGuid(), remoteOnly = Guid.NewGuid(), localOnly = Guid.NewGuid();
        var conflicts = new ConflictManagementService();
        // Local entries are keyed by Guid, remote ones by the Guid's string form, so the matching
        // has to bridge the two.
        conflicts.UpdateLocalLookUp([new RecordingIndex { CutId = both, Name = "local" }, new RecordingIndex { CutId = localOnly }]);
        conflicts.UpdateRemoteLookUp([new RemoteRecordingIndex { CutId = both.ToString(), Name = "remote" }, new RemoteRecordingIndex { CutId = remoteOnly.ToString() }]);

        // Only the cut present on both sides conflicts: remoteOnly has no local copy, and
        // localOnly was not asked for.
        var conflict = Assert.Single(await conflicts.DetectDownloadConflicts([both, remoteOnly]));

        Assert.Equal((both, "local", "remote", ConflictResolution.Pending), (conflict.CutId, conflict.LocalRecording!.Name, conflict.RemoteRecording!.Name, conflict.Resolution));
        Assert.False(conflicts.ExistsInLocal(remoteOnly));
    }

    [Fact]
    public async Task UploadAndDownloadConflictDetectionCanRunSideBySide()
    {
        var conflicts = new ConflictManagementService();
        List<Guid> cutIds = [Guid.NewGuid()];

        // 200,000 calls on each of two pool threads against one service. The test passes if both
        // loops finish within 10 s without throwing.
        var upload = Task.Run(() => { for (var i = 0; i < 200_000; i++) conflicts.DetectUploadConflicts(cutIds); });
        var download = Task.Run(() => { for (var i = 0; i < 200_000; i++) conflicts.DetectDownloadConflicts(cutIds); });

        await Task.WhenAll(upload, download).WaitAsync(TimeSpan.FromSeconds(10));
    }
}
