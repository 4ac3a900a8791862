using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

/// <summary>
/// Provides default Y-axis limits based on unit type.
/// These defaults are used as fallback when data-driven limits calculation fails.
/// </summary>
public static class YAxisLimitsDefaults
{
    private static readonly Dictionary<UnitType, (double Min, double Max)> _defaults = new()
    {
        { UnitType.Percentage, (0, 1) },      // Normalized 0-1
        { UnitType.Force, (0, 7) },
        { UnitType.Temperature, (20, 30) },
        { UnitType.Length, (0, 5) },
        { UnitType.Unknown, (0, 1) },          // Safe default
    };

    public static (double Min, double Max) GetLimits(UnitType unitType)
    {
        return _defaults.TryGetValue(unitType, out var limits) ? limits : _defaults[UnitType.Unknown];
    }

    public static double GetMin(UnitType unitType) => GetLimits(unitType).Min;
    public static double GetMax(UnitType unitType) => GetLimits(unitType).Max;
}
