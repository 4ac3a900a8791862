using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare;

public partial class ReportCompareViewer : SubscribingComponent, IAsyncDisposable
{
    /// <summary>
    /// Stores the configuration for displaying a specific data type lane in the chart.
    /// Defines the data type, display name, unit, and color for a single lane.
    /// </summary>
    /// <param name="DataTypeId">The unique identifier for the data type (e.g., "823", "2631").</param>
    /// <param name="DisplayName">The human-readable name to display on the chart (e.g., "Net Power").</param>
    /// <param name="UnitType">The unit of measurement for this data type.</param>
    /// <param name="ReportColor">The color to render for this data type's line.</param>
    /// <param name="IsDisplayAbsoluteValues">The option to display the absolute values on the graph</param>
    public record DataTypeDisplayConfig(
        string DataTypeId,
        string DisplayName,
        UnitType UnitType,
        ReportColor ReportColor,
        bool IsDisplayAbsoluteValues = false);

    [Inject] private IExportFileProvider FileExporter { get; set; } = default!;
    [Inject] private ReferenceCutProcessor ReferenceCutProcessor { get; set; } = default!;
    [Inject] private IStoragePathProvider StoragePathProvider { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    bool IsSelectedField((string Key, string Label, Func<BrameNiaDataModel, string> Getter) d)
        => d.Key == _selectedDisplayFieldKey;

    private bool IsDatamodelSelected(BrameNiaDataModel? dm) => dm is not null && _selectedDataModelIds.Contains(dm.Id.ToString());
    /// <summary>
    /// Single data point with timestamp and value
    /// </summary>
    public record SingleDataPoint
    {
        /// <summary>
        /// Timestamp in milliseconds
        /// </summary>
        public long Time { get; init; }

        /// <summary>
        /// Numeric value for the data point
        /// </summary>
        public double Value { get; init; }
    }

    private record MetaItem(string Label, string Value);
    private record MetaSections(
        List<MetaItem> Process,
        List<MetaItem> Tool,
        List<MetaItem> System,
        List<MetaItem> Model,
        List<MetaItem> CustomFields);

    private sealed class ComparisonTable
    {
        public List<ComparisonHeader> Headers { get; } = [];
        public List<ComparisonRow> Rows { get; } = [];
    }

    private sealed class ComparisonHeader
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
    }

    private sealed class ComparisonRow
    {
        public required string Label { get; init; }
        public required Dictionary<string, string> Values { get; init; } = new();
    }

    private readonly record struct DataProcessingResult(
        int Index,
        string DataModelId,
        List<double> ResampledData,
        double? MinValue,
        double? MaxValue,
        string InCutTimestampMs);
}
