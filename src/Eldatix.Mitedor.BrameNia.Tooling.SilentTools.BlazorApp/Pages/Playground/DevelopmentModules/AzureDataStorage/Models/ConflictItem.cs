/*
 * Holds a cut id with its local and remote recording indexes, either of which may be null, and the
 * chosen resolution; the decision type carries one choice plus an apply-to-all flag.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

public class ConflictItem
{
    public Guid CutId { get; set; }
    public RecordingIndex? LocalRecording { get; set; }
    public RemoteRecordingIndex? RemoteRecording { get; set; }
    public ConflictResolution Resolution { get; set; }
}

public class ConflictResolutionDecision
{
    public ConflictResolution Decision { get; set; }
    public bool ApplyToAll { get; set; }
}
