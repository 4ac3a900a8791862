using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield.LowFrequency;

/// <summary>
/// A class that is the payload for a low-frequency data set.
/// </summary>
public class BfcLowFrequencyData
{
    /// <summary>
    /// LF data set wrapper class.
    /// </summary>
    [JsonPropertyName("set")]
    public LfSet Set { get; set; }
    /// <summary>
    /// Source wrapper class.
    /// </summary>
    [JsonPropertyName("source")]
    public BfcSource Source { get; set; }
}
/// <summary>
/// An LF dataset data point.
/// </summary>
public class LfData
{
    /// <summary>
    /// Low-freq dataset name.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }
    /// <summary>
    /// DataType identifier in string format.
    /// </summary>
    [JsonPropertyName("type")]
    public string DataType { get; set; }
    /// <summary>
    /// The data point's value.
    /// </summary>
    [JsonPropertyName("value")]
    public object Value { get; set; }
}
/// <summary>
/// LF data set wrapper class.
/// </summary>
public class LfSet
{
    /// <summary>
    /// The LF data set name.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }
    /// <summary>
    /// The LF data set timestamp.
    /// <remarks>
    /// Example: "2022-09-06T12:51:52.943225+02:00"
    /// </remarks>
    /// </summary>
    [JsonPropertyName("timestamp")]
    public string Time { get; set; }
    /// <summary>
    /// The Data collection.
    /// </summary>
    [JsonPropertyName("datapoints")]
    public LfData[] Data { get; set; }  = [];
}
