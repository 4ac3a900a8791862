/*
 * Holds receive data stream settings keyed by string, and can copy another configuration into a
 * new one.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

public class ReceiveDataStreamConfiguration()
{
  public Dictionary<string, ReceiveDataStreamSettings> ReceiveDataStreams { get; private set; } = new();

  public ReceiveDataStreamConfiguration(ReceiveDataStreamConfiguration other) : this()
  {
    foreach (var (key, value) in other.ReceiveDataStreams)
    {
      // Each entry becomes a new settings object under the same key, so editing the copy's
      // settings leaves the source's untouched.
      ReceiveDataStreams[key] = new(value.StreamId) { Name = value.Name, DataStreamType = value.DataStreamType, Unit = value.Unit, ClockSourceId = value.ClockSourceId };
    }
  }
}

public class ReceiveDataStreamSettings
{
  /// <summary>
  /// StreamId has a private setter, so outside code can set it only here; the parameterless
  /// constructor leaves it null.
  /// </summary>
  public ReceiveDataStreamSettings(string id):this()
  {
    this.StreamId = id;
  }

  public ReceiveDataStreamSettings()
  {
  }

  public string Name { get; set; } = "";
  public string StreamId { get; private set; }
  public ReceiveDataStreamType DataStreamType { get; set; }
  public string? Unit { get; set; }
  public string? ClockSourceId { get; set; }
}
