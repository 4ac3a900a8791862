/*
 * Describes one data series by its position, name and color, along with an identifier that never
 * changes.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;

public class DataseriesMetadata
(
    int index,
    string name,
    Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.ReportColor color,
    Guid? id = null
)
{
    /// <summary>
    /// Without an id, a new random Guid is generated once at construction.
    /// </summary>
    public Guid Id { get; } = id ?? Guid.NewGuid();

    public int Index { get; private set; } = index;

    public string Name { get; private set; } = name;

    public Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.ReportColor Color { get; set; } = color;
}
