/*
 * Serializable description of a high-frequency data block, written and read with System.Text.Json
 * under the names given by JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield.HighFrequency;

/// <summary>
/// Data information
/// </summary>
public class HfDataInfo
{
    /// <summary>
    /// The block number of the data set.
    /// </summary>
    [JsonPropertyName("blockNo")]
    public int BlockNo { get; set; }
    /// <summary>
    /// Config, Id and MoreData start with fixed defaults, while the other reference properties have
    /// no initializer and stay null until assigned.
    /// </summary>
    [JsonPropertyName("config")]
    public string Config { get; set; } = "PMON1";
    [JsonPropertyName("context")]
    public HfContext Context { get; set; }
    [JsonPropertyName("id")]
    public string Id { get; set; } = "xxxyyy";
    [JsonPropertyName("moreData")]
    public bool MoreData { get; set; } = true;
    [JsonPropertyName("signalNames")]
    public string[] SignalNames { get; set; }
    [JsonPropertyName("signalTypes")]
    public string[] SignalTypes { get; set; }
    [JsonPropertyName("startTime")]
    public string StartTime { get; set; }
}
