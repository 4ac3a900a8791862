namespace Eldatix.Mitedor.BrameNia.Blazor.Components;

/// <summary>
/// Graphics performance the user prefers (cascaded as "GraphicsPerformance"): animations and update rates grow with the level.
/// </summary>
public enum PerformanceLevel
{
    Low,
    Medium,
    High
}
