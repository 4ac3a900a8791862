namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

/// <summary>
/// The action chosen for a single conflict.
/// Pending means the conflict has been detected but no resolution has been picked yet.
/// </summary>
public enum ConflictResolution
{
    Pending = 0,
    Overwrite = 1,
    Skip = 2,
    Cancel = 3,
}
