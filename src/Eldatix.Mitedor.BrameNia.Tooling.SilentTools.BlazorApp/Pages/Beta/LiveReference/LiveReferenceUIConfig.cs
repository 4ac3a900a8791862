/*
 * Display settings for one Live Reference data type: its id, name and line colour, plus y-axis
 * limits that fall back to defaults for the unit.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public class LiveReferenceUIConfig
{
    public required string DataTypeId { get; init; }
    public required string DisplayName { get; init; }
    public required double[] LineColor { get; init; }

    // Variables to override default values
    private UnitType _unit = UnitType.Unknown;
    private double? _minValue = null;
    private double? _maxValue = null;

    public UnitType Unit
    {
        get => _unit;
        set
        {
            _unit = value;

            // Only set defaults if they haven't been explicitly set
            if (!_minValue.HasValue || !_maxValue.HasValue)
            {
                // Fills only the limits still null, so explicitly set ones survive. The filled
                // values are stored, so a later Unit change keeps them.
                var defaults = YAxisLimitsDefaults.GetLimits(value);
                _minValue ??= defaults.Min;
                _maxValue ??= defaults.Max;
            }
        }
    }

    public double? MinValue
    {
        // When null, falls back to the current unit's default, for example after MinValue is set
        // to null.
        get => _minValue ?? YAxisLimitsDefaults.GetMin(_unit);
        set => _minValue = value;
    }
    public double? MaxValue
    {
        get => _maxValue ?? YAxisLimitsDefaults.GetMax(_unit);
        set => _maxValue = value;
    }
}
