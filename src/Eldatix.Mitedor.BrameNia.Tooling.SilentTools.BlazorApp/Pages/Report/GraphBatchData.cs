/*
 * Defines the JSON shape of one graph batch: a root object with an optional pair of in-cut
 * timestamps, named series of timed values, an optional reference band per series, process status
 * entries, a points-of-interest string, a string dictionary and a zoom factor. Each property has
 * an explicit JSON name, so renaming a C# property leaves the wire format unchanged, while
 * changing a JsonPropertyName string breaks it for both sender and reader.
 */
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report {
public class GraphBatchData
{
    [JsonPropertyName("inCutData")]
    public InCutDataBatch? InCutData { get; set; }

    [JsonPropertyName("dataSeries")]
    public List<DataSeriesBatch> DataSeries { get; set; } = [];

    [JsonPropertyName("processStatuses")]
    public List<ProcessStatusBatch> ProcessStatuses { get; set; } = [];

    [JsonPropertyName("pointsOfInterest")]
    public string? PointsOfInterest { get; set; }

    [JsonPropertyName("dictionary")]
    public Dictionary<string, string> Dictionary { get; set; } = [];

    [JsonPropertyName("zoomFactor")]
    public int ZoomFactor { get; set; }
}

public class DataSeriesBatch
{
    [JsonPropertyName("dataTypeId")]
    public string DataTypeId { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("color")]
    public ColorBatch Color { get; set; } = new ColorBatch();

    [JsonPropertyName("dataPoints")]
    public List<DataPointBatch> DataPoints { get; set; } = [];

    [JsonPropertyName("referenceData")]
    public List<ReferencePointBatch>? ReferenceData { get; set; }

    [JsonPropertyName("unitType")]
    public string UnitType { get; set; } = string.Empty;
}

public class DataPointBatch
{
    [JsonPropertyName("time")]
    public long Time { get; set; }

    [JsonPropertyName("value")]
    public double Value { get; set; }
}

public class ReferencePointBatch
{
    [JsonPropertyName("time")]
    public long Time { get; set; }

    [JsonPropertyName("mean")]
    public double Mean { get; set; }

    [JsonPropertyName("lowerBound")]
    public double LowerBound { get; set; }

    [JsonPropertyName("upperBound")]
    public double UpperBound { get; set; }
}

public class ColorBatch
{
    [JsonPropertyName("r")]
    public int R { get; set; }

    [JsonPropertyName("g")]
    public int G { get; set; }

    [JsonPropertyName("b")]
    public int B { get; set; }

    /// <summary>
    /// Alpha is a double while r, g and b are ints, so a value such as 0.5 is accepted here but
    /// fails deserialization in any of the three channels.
    /// </summary>
    [JsonPropertyName("a")]
    public double A { get; set; }
}

public class InCutDataBatch
{
    [JsonPropertyName("cutTimestamp")]
    public string? CutTimestamp { get; set; }

    [JsonPropertyName("referenceCutTimestamp")]
    public string? ReferenceCutTimestamp { get; set; }
}


public class ProcessStatusBatch
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = string.Empty;

    [JsonPropertyName("warningState")]
    public string WarningState { get; set; } = string.Empty;

    [JsonPropertyName("text")]
    public string? Text { get; set; } = string.Empty;
}
}
